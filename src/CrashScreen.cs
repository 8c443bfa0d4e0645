/*
 * Records an unhandled failure and shows its details to the player. Report builds a details text,
 * tries to send a crash report, and writes the result to a temp file. It then reruns the same
 * executable with Arg and that file so a separate process can show the Avalonia window. That
 * process's Show loads the file into CrashApp's static fields before Avalonia starts, because
 * Build reads them. When the child process cannot be started or does not exit with code zero, a
 * native message box shows the same text instead.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Themes.Fluent;

namespace BriroVex;

/// <summary>
/// A readable "something crashed" window.
///
/// A crash report is sent to Sentry first, then this window opens with the same details in case there is
/// no internet, the player turned reporting off, or a report did not arrive. The window is a separate
/// process on purpose: if the launcher itself is what crashed, its own window cannot be the thing that
/// explains the crash.
/// </summary>
internal static class CrashScreen
{
    /// <summary>
    /// Passed to the child process together with the temp file path as two separate arguments.
    /// </summary>
    internal const string Arg = "--crash-report";

    /// <summary>
    /// Shown at the end of the manual-report summary and opened by the bug reports button.
    /// </summary>
    internal const string BugsUrl = "https://www.nexusmods.com/gearsofwar3/mods/27?tab=bugs";

    /// <summary>Catches any exception from an unhandled handler, records it, and shows the crash screen.</summary>
    internal static void Report(string operation, Exception exception)
    {
        // Produces one line with the launcher version and OS, then a timestamp and the operation
        // name, then the exception's full ToString with its stack trace.
        string details = $"v{LauncherUpdate.Current.ToString(3)}  {RuntimeInformation.OSDescription}"
                         + Environment.NewLine + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                         + "  " + operation + Environment.NewLine + exception;

        bool sent = false;
        try
        {
            // Any exception from loading the config or sending the report is only logged, so the
            // window is still shown.
            LauncherConfig config = LauncherConfig.Load(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
            sent = Telemetry.SendCrash(config, exception);
        }
        catch (Exception sendFailure) { LauncherDiagnostics.Info($"Crash report not sent: {sendFailure.Message}"); }

        try
        {
            // A fresh GUID per crash keeps two crashes from sharing a file; Show deletes the file
            // after reading it.
            string file = Path.Combine(Path.GetTempPath(), "jacinto-crash-" + Guid.NewGuid().ToString("N") + ".txt");
            // The first line holds "sent" or "manual" and everything after the first newline is
            // the details text, which is how Show splits it.
            File.WriteAllText(file, (sent ? "sent" : "manual") + "\n" + details);
            // UseShellExecute false lets ArgumentList pass the flag and path as separate
            // arguments, so spaces in the temp path need no quoting.
            using var child = Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = false,
                ArgumentList = { Arg, file }
            });
            if (child != null)
            {
                // Blocks until the player closes the window, so Report returns only after that.
                child.WaitForExit();
                // Zero is taken as the window having been shown; any other exit code, a null
                // process, or an exception falls through to the native box.
                if (child.ExitCode == 0)
                    return;
            }
        }
        catch (Exception windowFailure)
        {
            LauncherDiagnostics.Info($"Crash window did not start: {windowFailure.Message}");
        }

        Native(Summary(sent) + "\n\n" + details, sent);
    }

    private static string Summary(bool sent)
    {
        return sent
            ? T("The launcher closed because of an error. An anonymous error report was sent automatically, so there is nothing else you need to do.")
            : T("The launcher closed because of an error. Nothing was sent: error reports are turned off in Settings, or there is no internet connection. Please copy the details below and report them on the NexusMods bug page:") + " " + BugsUrl;
    }

    /// <summary>Translates crash-window text. Each caller supplies an English value which doubles as the catalog key.</summary>
    internal static string T(string text)
    {
        // Any exception from the lookup returns the English text unchanged, so the crash window
        // keeps its wording when translation cannot load.
        try { return L.T(text); } catch { return text; }
    }

    internal static int Show(string file)
    {
        try
        {
            // Splits only at the first newline, so newlines inside the details stay intact; for
            // example, "sent\nv1.2.3 ..." gives Sent true and the rest as Details.
            string[] parts = File.ReadAllText(file).Split('\n', 2);
            CrashApp.Sent = parts[0].Trim() == "sent";
            CrashApp.Details = parts.Length > 1 ? parts[1] : "";
            // Returns the desktop lifetime's exit code, which Report checks; any exception returns
            // 1 instead.
            return AppBuilder.Configure<CrashApp>()
                .UsePlatformDetect().WithInterFont()
                .StartWithClassicDesktopLifetime([]);
        }
        catch { return 1; }
        finally { try { File.Delete(file); } catch { } }
    }

    /// <summary>Native message boxes for the case where Avalonia cannot even start.</summary>
    private static void Native(string message, bool sent)
    {
        // The full, untruncated text goes to standard error before the dialog text is shortened.
        Console.Error.WriteLine(message);
        // Caps dialog text, for example a 2500-character message becomes its first 1800 characters
        // plus "...".
        string text = message.Length > 1800 ? message[..1800] + "..." : message;
        try
        {
            if (OperatingSystem.IsWindows())
                MessageBoxW(0, text, "Gears of War 3 BriroVex", 0x10u);
            else if (OperatingSystem.IsMacOS())
                Run("osascript", "-e", "display dialog \"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"")
                                                             + "\" with title \"Gears of War 3 BriroVex\" buttons {\"OK\"} with icon stop");
            // Linux: try the dialog tool that is actually installed.
            else if (!Run("zenity", "--error", "--no-markup", "--title", "Gears of War 3 BriroVex", "--text", text)
                     && !Run("kdialog", "--error", text, "--title", "Gears of War 3 BriroVex"))
                Run("xmessage", "-center", text);
        }
        catch (Exception e) { LauncherDiagnostics.Info($"Crash message box failed: {e.Message}"); }
    }

    /// <summary>
    /// Returns false only when the program could not be found or started; other exceptions
    /// propagate to Native's catch.
    /// </summary>
    private static bool Run(string program, params string[] arguments)
    {
        try
        {
            var info = new ProcessStartInfo(program) { UseShellExecute = false };
            foreach (string argument in arguments) info.ArgumentList.Add(argument);
            using var process = Process.Start(info);
            process?.WaitForExit();
            return process != null;
        }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint window, string text, string caption, uint type);

    internal sealed class CrashApp : Application
    {
        /// <summary>
        /// Both fields are set by Show before Avalonia starts and read once by Build.
        /// </summary>
        internal static string Details = "";
        internal static bool Sent;

        public override void Initialize()
        {
            RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
            // Without a theme in Styles, Avalonia controls have no templates and render nothing.
            Styles.Add(new FluentTheme());
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // Show always starts with the classic desktop lifetime, so this branch sets the main
            // window.
            if (ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
                desktop.MainWindow = Build();
            base.OnFrameworkInitializationCompleted();
        }

        private static Window Build()
        {
            var window = new Window
            {
                Title = "Gears of War 3 BriroVex",
                Width = 680, Height = 560, MinWidth = 420, MinHeight = 380,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };

            var details = new TextBox
            {
                Text = Details, IsReadOnly = true, AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.NoWrap,
                FontFamily = new Avalonia.Media.FontFamily("Consolas,Menlo,monospace"), FontSize = 12, Margin = new Avalonia.Thickness(0, 12, 0, 12)
            };
            // Details uses NoWrap, so long stack trace lines need horizontal scrolling.
            ScrollViewer.SetHorizontalScrollBarVisibility(details, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
            ScrollViewer.SetVerticalScrollBarVisibility(details, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);

            var copy = new Button { Content = T("Copy details"), Margin = new Avalonia.Thickness(0, 0, 8, 0) };
            copy.Click += async (_, _) =>
            {
                // Clipboard access is skipped when the window has none.
                if (window.Clipboard is { } clipboard)
                    await ClipboardExtensions.SetTextAsync(clipboard, Details);
                copy.Content = T("Copied");
            };
            var reportsButton = new Button { Content = T("Open bug reports"), Margin = new Avalonia.Thickness(0, 0, 8, 0) };
            // Failures are swallowed so a button cannot bring down the crash window itself.
            reportsButton.Click += (_, _) => { try { LauncherDiagnostics.Open(CrashScreen.BugsUrl); } catch (Exception) { } };
            var openLogs = new Button { Content = T("Open log folder"), Margin = new Avalonia.Thickness(0, 0, 8, 0) };
            openLogs.Click += (_, _) => { try { LauncherDiagnostics.OpenFolder(); } catch (Exception) { } };
            var close = new Button { Content = T("Close") };
            close.Click += (_, _) => window.Close();

            var actions = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
            foreach (Button button in new[] { copy, reportsButton, openLogs, close })
            {
                // Replaces the margins set in the initializers, adding bottom spacing for rows
                // that wrap.
                button.Margin = new Avalonia.Thickness(0, 0, 8, 8);
                actions.Children.Add(button);
            }

            var summary = new TextBlock { Text = Summary(Sent), TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 14 };
            var heading = new TextBlock
            {
                Text = T("The launcher stopped"), FontSize = 22, FontWeight = Avalonia.Media.FontWeight.Bold, Margin = new Avalonia.Thickness(0, 0, 0, 10),
                Foreground = Avalonia.Media.Brushes.IndianRed
            };

            // The order of adding matters: the two top-docked blocks stack in order, the actions
            // sit at the bottom, and details, added last, fills the remaining space.
            var panel = new DockPanel { Margin = new Avalonia.Thickness(24) };
            DockPanel.SetDock(heading, Avalonia.Controls.Dock.Top);
            DockPanel.SetDock(summary, Avalonia.Controls.Dock.Top);
            DockPanel.SetDock(actions, Avalonia.Controls.Dock.Bottom);
            panel.Children.Add(heading);
            panel.Children.Add(summary);
            panel.Children.Add(actions);
            panel.Children.Add(details);
            window.Content = panel;
            return window;
        }
    }
}
