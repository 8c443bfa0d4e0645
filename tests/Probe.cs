using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Xunit;
namespace BriroVex.Tests;
public class Probe
{
    [Fact]
    public void Cli() { var (code, output) = Standin.Launch("--verify", Standin.Make("clean")); Assert.Equal(2, code); }

    [AvaloniaFact]
    public async Task Window()
    {
        string game = Standin.InstalledGame();
        Standin.Settings(c => c.InstallDirOverride = game);
        var window = new MainWindow(Path.Combine(Standin.Root, "nowarn.ini"));
        window.Show();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        int ticks = 0; var t = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Normal, (_, _) => ticks++); t.Start();
        await Task.Delay(1000);
        Assert.True(ticks > 3, "ticks " + ticks);
        await window.Play("Offline");
        await Task.Delay(1500);
        Assert.True(GameLayout.GameRunning());
        Assert.False(window.PlayOfflineButton.IsEnabled);
        window.Close();
    }
}
