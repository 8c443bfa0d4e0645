/*
 * Holds the launcher's settings as JSON, stored either beside the launcher or in a per-folder file
 * under local application data. PathOf chooses between the two on each Load, Reload and Save. Once
 * a Save has fallen back outside, that newer file keeps being read. Writes go through a temporary
 * file that replaces the target in one move.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace BriroVex;

public class LauncherConfig
{
    public string? InstallDirOverride { get; set; }
    public string? OfflineInstallDirOverride { get; set; }
    public string? SteamInstallDirOverride { get; set; }
    public string PlayerName { get; set; } = "Player";
    public string PreferredConfigurationMode { get; set; } = "Offline";
    public bool SkipIntro { get; set; }
    public bool BackupSaveOnLaunch { get; set; } = true;
    public bool SidebarCollapsed { get; set; }
    public bool HideSetupGuide { get; set; }
    public bool AllowMultipleInstances { get; set; }
    public string? LauncherLanguage { get; set; }
    public bool HideHdMoviesWarning { get; set; }
    public bool CloseToTray { get; set; } = OperatingSystem.IsWindows();
    public string Theme { get; set; } = "blue";
    public string ThemeMode { get; set; } = "auto";
    public DateTime? GameCrashCheckedUtc { get; set; }
    public string? JacintoNetSeen { get; set; }
    public bool TelemetryEnabled { get; set; } = true;
    public bool TelemetryNoticeShown { get; set; }
    public string? WineRunner { get; set; }
    public string? WinePrefix { get; set; }

    /// <summary>One file per installation outside the launcher folder, where it is writable; the hash of the
    /// launcher folder keeps installations apart.</summary>
    private static string Fallback(string exeDir)
    {
        var app = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Upper-casing the full path makes spellings of one folder that differ only in case share
        // a file. The 12 hex characters are the first 6 bytes of the SHA-256.
        var hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            Path.GetFullPath(exeDir).ToUpperInvariant()))).Substring(0, 12);
        return Path.Combine(app, "GOW3BriroVex", "config-" + hash + ".json");
    }

    private static string PathOf(string exeDir)
    {
        var beside = Path.Combine(exeDir, "GoW3Jacinto_Launcher.json");
        var outside = Fallback(exeDir);
        // Inside an app bundle the launcher folder is read-only; the fallback stays unique per bundle location.
        if (LauncherDiagnostics.InAppBundle)
            return outside;
        // Outside a bundle, the outside file wins when it exists and the file beside is missing or
        // older. Otherwise the file beside is used, even before it exists.
        return File.Exists(outside) && (!File.Exists(beside)
            || File.GetLastWriteTimeUtc(outside) > File.GetLastWriteTimeUtc(beside)) ? outside : beside;
    }

    public static LauncherConfig Load(string exeDir)
    {
        try
        {
            var path = PathOf(exeDir);
            // A file holding the JSON null yields defaults. Unreadable or malformed files end in
            // the catch below, so Load returns defaults rather than throwing.
            if (File.Exists(path))
                return JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(path)) ?? new LauncherConfig();
        }
        catch (Exception ex)
        {
            LauncherDiagnostics.Info("Launcher settings file not read, defaults are used: " + ex.Message);
        }

        return new LauncherConfig();
    }

    internal static string FilePath(string exeDir) => PathOf(exeDir);

    /// <summary>Picks up what was written to the settings file since Load. True when the file held something
    /// the running settings did not.</summary>
    public bool Reload(string exeDir)
    {
        var path = PathOf(exeDir);
        if (!File.Exists(path))
            return false;
        // Unlike in Load, read and parse errors are not caught here and reach the caller.
        var fresh = JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(path));
        // Equal serialized forms mean every property matches, so an unchanged file returns false
        // and leaves this instance untouched.
        if (fresh is null || JsonSerializer.Serialize(fresh) == JsonSerializer.Serialize(this))
            return false;
        // Every public property is copied onto this instance, so code holding a reference to it
        // sees the new values.
        foreach (var property in typeof(LauncherConfig).GetProperties())
            property.SetValue(this, property.GetValue(fresh));
        return true;
    }

    public void Save(string exeDir)
    {
        var options = new JsonSerializerOptions { WriteIndented = true };
        var destination = PathOf(exeDir);
        try
        {
            Write(destination, JsonSerializer.Serialize(this, options));
        }
        // A folder the launcher may not write to, such as one mounted read-only: the fallback then lets the
        // settings be remembered at all.
        catch (Exception error) when (error is UnauthorizedAccessException or IOException && destination != Fallback(exeDir))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Fallback(exeDir))!);
            Write(Fallback(exeDir), JsonSerializer.Serialize(this, options));
        }
    }

    private static void Write(string destination, string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var temporary = destination + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temporary, json);
            // If writing or moving fails, the finally block deletes the leftover temporary file
            // and the destination keeps its earlier content.
            File.Move(temporary, destination, true);
        }
        finally
        {
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

}
