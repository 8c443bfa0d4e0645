/*
 * Starts the launcher by handling a crash-screen launch first, then adding a process-wide handler
 * that reports unhandled exceptions, and starting telemetry from the config in the base directory.
 * Run then tries the command-line modes in order (installer commands, update finishing, network
 * mode apply) before starting the desktop app. A named mutex and a named auto-reset event let a
 * later launch ask the first one to show its window through ShowRequested.
 */
using System;
using System.Threading;
using Avalonia;

namespace BriroVex;

internal static class Program
{
    /// <summary>Raised when another launch asks this one to show its window.</summary>
    internal static Action? ShowRequested;

    [STAThread]
    private static int Main(string[] args)
    {
        // The crash-screen launch returns before the exception handler and telemetry are set up,
        // so neither is active in that process.
        if (args.Length == 2 && args[0] == CrashScreen.Arg)
            return CrashScreen.Show(args[1]);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // ExceptionObject need not be an Exception, so anything else is wrapped with its text
            // as the message.
            var ex = e.ExceptionObject as Exception
                     ?? new InvalidOperationException(e.ExceptionObject?.ToString());
            LauncherDiagnostics.Error("Launcher crashed", ex);
            CrashScreen.Report("Launcher crashed", ex);
        };
        try
        {
            var boot = LauncherConfig.Load(System.IO.Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
            Telemetry.Start(boot, null);
        }
        catch (Exception te)
        {
            // If telemetry fails to start, the error is only logged and the launcher still runs.
            LauncherDiagnostics.Info("Error reporting did not start: " + te.Message);
        }
        try
        {
            return Run(args);
        }
        catch (Exception ex)
        {
            LauncherDiagnostics.Error("Launcher failed to start", ex);
            CrashScreen.Report("Launcher failed to start", ex);
            return 1;
        }
    }

    private static int Run(string[] args)
    {
        if (Environment.GetEnvironmentVariable("JACINTO_TEST_CRASH") == "1")
            throw new InvalidOperationException("Test crash (JACINTO_TEST_CRASH=1).");
        // A non-null exit code means the arguments were an installer command; null falls through
        // to the next mode.
        if (MultipatchInstaller.RunCommand(args) is { } code)
            return code;
        if (LauncherUpdate.FinishIfRequested(args))
            return 0;
        // Exit code 0 means success and 2 means any failure, including a game directory that was
        // not detected.
        if (args.Length == 2 && args[0] == "--apply-mode")
        {
            try
            {
                NetworkMode.Apply(GameLayout.ResolveGameDir(AppContext.BaseDirectory)
                                  ?? throw new System.IO.DirectoryNotFoundException("Game installation was not detected."),
                    args[1]);
                return 0;
            }
            catch (Exception ex)
            {
                LauncherDiagnostics.Error("--apply-mode " + args[1] + " failed", ex);
                return 2;
            }
        }
        // Single instance: a second launch just brings the first one forward (unless the
        // launcher is configured to allow several).
        using var instance = new Mutex(false, @"Local\GoW3BriroVex.Instance", out bool first);
        // A second launch signals the show event so the running launcher brings its window
        // forward. Windows-only.
        EventWaitHandle? show = null;
        // The show event is created only on Windows; elsewhere show stays null, so a second launch
        // exits without signalling.
        if (OperatingSystem.IsWindows())
        {
            try
            {
                show = new EventWaitHandle(false, EventResetMode.AutoReset,
                    @"Local\GoW3BriroVex.Show");
            }
            catch (Exception ex)
            {
                LauncherDiagnostics.Error("Show event unavailable", ex);
            }
        }
        // If multiple instances are allowed, a second launch opens its own window but starts no
        // show listener, because only the first instance starts one.
        if (!first && !LauncherConfig.Load(System.IO.Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory))
                .AllowMultipleInstances)
        {
            LauncherDiagnostics.Info("Another launcher is open; it was asked to show itself.");
            show?.Set();
            return 0;
        }
        if (first && show != null)
        {
            StartShowListener(show);
        }

        try
        {
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            LauncherDiagnostics.Error("Launcher crashed", ex);
            CrashScreen.Report("Launcher crashed", ex);
            return 1;
        }
        finally
        {
            // Telemetry is stopped whether the app exits normally or throws.
            Telemetry.Stop();
        }
    }

    /// <summary>Background thread that waits on the show event and raises
    /// <see cref="ShowRequested"/> each time it is signalled.</summary>
    private static void StartShowListener(EventWaitHandle show)
    {
        new Thread(() =>
        {
            // Because the event resets automatically, each Set from a second launch wakes this
            // loop once. ShowRequested runs on this background thread, not the UI thread.
            while (show.WaitOne())
                ShowRequested?.Invoke();
        })
        { IsBackground = true }.Start();
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
