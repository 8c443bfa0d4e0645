using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Xunit;

namespace BriroVex.Tests;

/// <summary>Drives the launcher's views the way a click does.</summary>
internal static class Ui
{
    /// <summary>A window over an installed stand-in game, as App builds it.</summary>
    internal static MainWindow Window(string? game, Action<LauncherConfig>? change = null)
    {
        Standin.Settings(config =>
        {
            config.InstallDirOverride = game;
            // A Wine prefix of its own, which no earlier launch has set up.
            config.WinePrefix = Path.Combine(Standin.Root, "prefix-" + Guid.NewGuid().ToString("N")[..8]);
            change?.Invoke(config);
        });
        var window = new MainWindow(Path.Combine(Standin.Root, "Warnings_Disable.ini"));
        window.Show();
        return window;
    }

    /// <summary>The launcher's own settings, inside the General page.</summary>
    internal static SettingsView General(MainWindow window)
    {
        window.ShowPage("general");
        return Find<SettingsView>((Control)window.PageHost.Content!);
    }

    internal static T Named<T>(Control root, string name) where T : Control =>
        root.FindControl<T>(name) ?? throw new InvalidOperationException(name + " was not found.");

    /// <summary>The first control of the type under root that passes the test.</summary>
    internal static T Find<T>(ILogical root, Func<T, bool>? test = null) where T : class =>
        root.GetLogicalDescendants().OfType<T>().FirstOrDefault(c => test?.Invoke(c) ?? true)
        ?? throw new InvalidOperationException(typeof(T).Name + " was not found.");

    internal static Button Button(ILogical root, string text) =>
        Find<Button>(root, b => b.Content as string == text || b.Content as string == L.T(text));

    /// <summary>Clicks a button once its window has laid it out, so it knows its window.</summary>
    internal static void Click(Button button)
    {
        button.GetLogicalAncestors().OfType<Window>().FirstOrDefault()?.UpdateLayout();
        button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
    }

    /// <summary>Ticks or clears a box and clicks it, as the pointer does.</summary>
    internal static void Tick(ToggleButton box, bool on)
    {
        box.IsChecked = on;
        Click(box);
    }

    internal static bool Shows(ILogical root, string text) =>
        root.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains(text, StringComparison.Ordinal) == true);

    /// <summary>Waits, letting the window run, until the condition holds.</summary>
    internal static async Task Until(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "The condition did not hold within " + seconds + " seconds.");
            await Task.Delay(50);
        }
    }

    /// <summary>Answers the question open in the window's overlay.</summary>
    internal static async Task Answer(MainWindow window, bool confirm)
    {
        await Until(() => window.Overlay.IsVisible);
        var buttons = window.OverlayCard.GetLogicalDescendants().OfType<Button>().ToList();
        Click(confirm ? buttons.Last() : buttons.First(b => b.Content as string == L.T("Cancel")));
    }
}
