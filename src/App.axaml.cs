/*
 * Builds the main window at startup, passing it an ini path beside the executable, and makes it
 * the desktop main window under a classic desktop lifetime. If construction throws, the exception
 * is traced, sent to telemetry, logged to a file beside the executable and shown in an error
 * window. Message reuses that error window for plain text.
 */
using System;
using System.Diagnostics;
using System.IO;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace BriroVex;

public partial class App : Avalonia.Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        Exception? startupFailure = null;
        MainWindow? window = null;
        try
        {
            window = new MainWindow(WarningsFile());
        }
        catch (Exception e)
        {
            startupFailure = e;
        }

        if (window != null)
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                desktop.MainWindow = window;
            window.Show();
        }
        else
        {
            // The exception is non-null here because the window stays null only when its
            // constructor threw.
            Trace.WriteLine("Main window construction failed: " + startupFailure!.ToString());
            Telemetry.CaptureFatal(startupFailure);
            string path = Path.Combine(FileLocations.ExeDir, "MainWindow_Log.txt");
            // Any write failure is swallowed so that the error window still opens.
            try { File.WriteAllText(path, startupFailure!.ToString()); } catch { }
            new ErrorWindow(
                "BriroVex couldn\u2019t start",
                startupFailure.ToString(),
                path).Show();
        }

        base.OnFrameworkInitializationCompleted();
    }

    static string WarningsFile() => Path.Combine(FileLocations.ExeDir, "Warnings_Disable.ini");

    public static void Message(string text) =>
        new ErrorWindow(text, null, WarningsFile()).Show();
}
