using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using Avalonia;

namespace BriroVex;

/// <summary>
/// A refusal whose message already tells the user what to do; Reportable leaves it out.
/// </summary>
internal sealed class UserActionException : InvalidOperationException
{
    internal UserActionException(string message) : base(message) { }
}

/// <summary>What the launcher writes about itself, and how a failure becomes a sentence instead of a stack
/// trace. A write-protected launcher folder makes the logs fall back to the user's local application data.</summary>
internal static class LauncherDiagnostics
{
    /// <summary>Windows' ERROR_VIRUS_INFECTED.</summary>
    private const int VirusBlocked = unchecked((int)0x800700E1);

    private static readonly object Sync = new();
    private static string? resolved;

    /// <summary>Which failures are worth reporting. Expected refusals, network, timeout and platform errors,
    /// and antivirus or permission problems say what to do by themselves.</summary>
    internal static bool Reportable(Exception exception)
    {
        return !(exception is ArgumentException or UserActionException or TimeoutException or HttpRequestException
            or TaskCanceledException or Win32Exception or COMException)
               && !LooksLikeAntivirus(exception)
               && !LooksLikePermission(exception);
    }

    /// <summary>Windows' ERROR_VIRUS_INFECTED on the exception or its inner one, or an IO or access failure
    /// that names a file antivirus programs are known to flag.</summary>
    internal static bool LooksLikeAntivirus(Exception exception)
        => exception.HResult == VirusBlocked
           || exception.InnerException?.HResult == VirusBlocked
           || (exception is IOException or UnauthorizedAccessException)
              && Flagged.Any(name => exception.Message.Contains(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Launcher and game files that antivirus programs have flagged by mistake.</summary>
    private static readonly string[] Flagged = ["wsock32.dll", "steam_api64.dll", "GOW3Helper.dll", "GearGame.exe", "GearsOfWar3.exe", "GoW3Jacinto_Launcher"];

    /// <summary>POSIX EACCES arrives as an IOException saying "Permission denied".</summary>
    internal static bool LooksLikePermission(Exception exception)
        => exception is UnauthorizedAccessException
           || (exception is IOException && exception.Message.Contains("Permission denied", StringComparison.OrdinalIgnoreCase));

    internal static string PermissionAdvice(Exception exception)
        => "The launcher is not allowed to change a file or folder: it is read-only, belongs to another user, or"
           + " is protected by the system (for example Program Files, OneDrive, or a game on an SD card or Windows"
           + " drive mounted read-only on Linux). Move the game or the launcher to a folder you own, such as"
           + " C:\\Games or your home folder, or fix the folder's permissions, then try again. " + exception.Message;

    internal static string AntivirusAdvice(Exception exception)
        => $"Your antivirus program most likely blocked or removed a launcher or game file (error code 0x{exception.HResult:X8})."
           + " The Multipatch files are not harmful: Kaspersky, Avast, AVG and Windows Security sometimes"
           + " flag the JacintoNet network file (wsock32.dll) by mistake. Open your antivirus, restore the"
           + " file from quarantine or protection history, add the game folder to its exclusions, then try again. "
           + exception.Message;

    /// <summary>Inside a macOS app bundle the launcher folder is read-only by design.</summary>
    internal static bool InAppBundle => OperatingSystem.IsMacOS() && AppContext.BaseDirectory.Contains(".app/Contents/", StringComparison.Ordinal);

    /// <summary>
    /// The environment variable is read on every call and wins; the resolved folder is cached after
    /// the first use.
    /// </summary>
    internal static string DirectoryPath => Environment.GetEnvironmentVariable("JACINTO_LOG_DIR") ?? (resolved ??= Resolve());

    private static string Resolve()
    {
        var beside = Path.Combine(AppContext.BaseDirectory, "logs");
        try
        {
            // Throwing here sends the bundle case to the same fallback as an unwritable folder.
            if (InAppBundle)
                throw new UnauthorizedAccessException("Inside the app bundle.");
            Directory.CreateDirectory(beside);
            // CreateDirectory succeeds on an existing read-only folder, so only an actual write
            // proves the folder can be used.
            var probe = Path.Combine(beside, ".write-test");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return beside;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // SpecialFolderOption.Create makes sure the local application data folder exists.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                "GOW3BriroVex", "logs");
        }
    }

    internal static void Info(string message) => Write("INFO", message);

    /// <summary>
    /// Receives every error with the unwrapped exception.
    /// </summary>
    internal static Action<string, Exception?>? ErrorReported;
    /// <summary>Receives failures to show; antivirus and permission problems arrive wrapped with advice.</summary>
    internal static Action<string, Exception>? ErrorShown;

    internal static void Error(string operation, Exception exception)
    {
        Write("ERROR", operation + Environment.NewLine + exception);
        ErrorReported?.Invoke(operation, exception);
        // Antivirus is tested first, because an access failure that names a flagged file matches
        // both tests; the wrapper keeps the original as its inner exception.
        ErrorShown?.Invoke(operation, LooksLikeAntivirus(exception)
            ? new IOException(AntivirusAdvice(exception), exception)
            : LooksLikePermission(exception) ? new IOException(PermissionAdvice(exception), exception) : exception);
    }

    internal static string? LatestLog()
    {
        if (!Directory.Exists(DirectoryPath))
            return null;
        // Newest by last write time; null when there are no logs.
        return new DirectoryInfo(DirectoryPath).EnumerateFiles("*.log")
            .OrderBy(f => f.LastWriteTimeUtc).LastOrDefault()?.FullName;
    }

    internal static void OpenFolder()
    {
        Directory.CreateDirectory(DirectoryPath);
        Open(DirectoryPath);
    }

    internal static void Open(string path)
    {
        // On Linux, xdg-open opens the path directly; elsewhere shell execute hands it to the
        // default handler.
        var opener = OperatingSystem.IsLinux()
            ? new ProcessStartInfo("xdg-open", [path]) { UseShellExecute = false }
            : new ProcessStartInfo(path) { UseShellExecute = true };
        Process.Start(opener)?.Dispose();
    }

    private static void Write(string level, string message)
    {
        // Logging failures are swallowed, so writing a log line never raises an error of its own.
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            // One file per UTC day, e.g. launcher-20240131.log.
            var day = Path.Combine(DirectoryPath, "launcher-" + DateTime.UtcNow.ToString("yyyyMMdd") + ".log");
            // Serializes appends within this process, so lines from different threads do not
            // interleave.
            lock (Sync)
                File.AppendAllText(day, $"{DateTime.UtcNow:O} [{level}] {message}{Environment.NewLine}");
        }
        catch { }
    }
}
