/*
 * Routes launcher actions for the game folder to a settings engine, the game runner and a set of
 * save and launch helpers. Graphics and control reads, writes and rollbacks go through Logged,
 * which records success with its transaction id or records failure and rethrows. Save backups copy
 * both save folders into a staging folder, verify each copy by SHA-256, write a manifest and
 * rename the folder into place. Restores check every file against that manifest before backing up
 * the live saves and replacing them. StartGame validates the install, allow-lists the start-script
 * arguments, applies settings fixes and starts the game. The static Config is shared by engine
 * construction and launch.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BriroVex;

/// <summary>Thin compatibility bridge over SettingsEngine and GameRunner.</summary>
internal static class MultipatchBridge
{
    /// <summary>
    /// Shared, possibly null launcher settings; Engine passes it to DocumentsRoot unchanged, while
    /// StartGame substitutes a default LauncherConfig when it is null.
    /// </summary>
    internal static LauncherConfig? Config;

    internal sealed record ModeStatus(string Headline, string Detail);

    /// <summary>
    /// Four cases from two flags: with offline true and Steam false the headline is still "Ready to
    /// play" and only the detail marks Steam unavailable; only both false gives the not-found
    /// headline.
    /// </summary>
    internal static ModeStatus BuildModeStatus(bool offlineReady, bool steamReady)
    {
        if (offlineReady && steamReady)
            return new("Ready to play", "Offline ready • Steam/JacintoNet ready");
        if (offlineReady)
            return new("Ready to play", "Offline ready • Steam/JacintoNet unavailable");
        if (steamReady)
            return new("Ready to play", "Offline unavailable • Steam/JacintoNet ready");
        return new("Game installation not found", "Offline unavailable • Steam/JacintoNet unavailable. See Diagnostics.");
    }

    /// <summary>
    /// A fresh SettingsEngine is built on every call, so no engine state carries from one bridge
    /// call to the next.
    /// </summary>
    private static SettingsEngine Engine(string gameDir) =>
        new(gameDir, SettingsTransactionRoot, GameRunner.DocumentsRoot(Config));

    private static string SettingsTransactionRoot
    {
        get
        {
            // A non-blank environment override wins and is made absolute; otherwise transactions
            // live under StateRoot in "settings-transactions".
            var root = Environment.GetEnvironmentVariable("JACINTO_SETTINGS_TRANSACTION_ROOT");
            return !string.IsNullOrWhiteSpace(root)
                ? Path.GetFullPath(root)
                : Path.Combine(StateRoot, "settings-transactions");
        }
    }

    /// <summary>
    /// Folder under local application data, created if missing by SpecialFolderOption.Create; it
    /// holds settings transactions and save backups.
    /// </summary>
    private static string StateRoot => Path.Combine(
        Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create),
        "GOW3BriroVex");

    /// <summary>
    /// Logs the result's TransactionId, or "read-only" when the result has none, as reads such as
    /// GetGraphics do; on failure it logs and rethrows with "throw;" so the original stack trace
    /// survives.
    /// </summary>
    private static JsonObject Logged(string action, Func<JsonObject> operation)
    {
        try
        {
            var result = operation();
            LauncherDiagnostics.Info(
                $"Settings action {action} succeeded. Transaction: {result["TransactionId"]?.GetValue<string>() ?? "read-only"}.");
            return result;
        }
        catch (Exception ex)
        {
            LauncherDiagnostics.Error($"Settings action {action} failed", ex);
            throw;
        }
    }
    /// <summary>
    /// Only I/O, access, JSON and invalid-data failures are logged and swallowed, so a launch
    /// carries on without updated caps; any other exception propagates to StartGame.
    /// </summary>
    internal static void ApplyHdCaps(string gameDir)
    {
        try { HdTextureCaps.Apply(gameDir, GameRunner.DocumentsRoot(Config),
            Engine(gameDir).CurrentTextureLod()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException or InvalidDataException)
        { LauncherDiagnostics.Error("HD texture caps were not updated", ex); }
    }

    internal static JsonObject LoadSettingsFromMultipatch(string gameDir) =>
        Logged("GetGraphics", () => Engine(gameDir).GetGraphics());

    internal static JsonObject LoadControlsFromMultipatch(string gameDir) =>
        Logged("GetControls", () => Engine(gameDir).GetControls());

    /// <summary>
    /// Unlike its neighbours this is not wrapped in Logged, so neither success nor failure is
    /// recorded.
    /// </summary>
    internal static JsonArray ControlProblems(string gameDir) =>
        Engine(gameDir).ControlProblems();

    internal static JsonObject ApplyGraphicsThroughMultipatch(string gameDir, JsonObject request) =>
        Logged("ApplyGraphics", () => Engine(gameDir).ApplyGraphics(request));

    internal static JsonObject ApplyControlsThroughMultipatch(
        string gameDir,
        JsonObject bindings,
        string? sensitivity = null) =>
        Logged("ApplyControls", () => Engine(gameDir).ApplyControls(bindings, sensitivity));

    /// <summary>
    /// The transaction id, null by default, goes to the engine unchanged together with the
    /// "Graphics" scope; the controls variant below differs only in scope and log label.
    /// </summary>
    internal static JsonObject RollbackSettingsThroughMultipatch(
        string gameDir,
        string? transactionId = null) =>
        Logged("RollbackGraphics", () => Engine(gameDir).Rollback(transactionId, "Graphics"));

    internal static JsonObject RollbackControlsThroughMultipatch(
        string gameDir,
        string? transactionId = null) =>
        Logged("RollbackControls", () => Engine(gameDir).Rollback(transactionId, "Controls"));
    /// <summary>
    /// Copy `GearGame\SaveData` and the `Binaries\GearGame\SaveData` profile mirror into a verified backup.
    /// The source folders are untouched.
    /// </summary>
    public static SaveBackupResult BackupAllSaves(string gameDir, string? backupRoot = null)
    {
        (string Kind, string Directory)[] sources =
        [
            ("SaveData", Path.GetFullPath(Path.Combine(gameDir, "GearGame", "SaveData"))),
            ("Profile", Path.GetFullPath(Path.Combine(gameDir, "Binaries", "GearGame", "SaveData"))),
        ];
        // Missing folders are dropped; the method fails only when both are absent, and the message
        // then names the SaveData path alone.
        sources = sources.Where(item => Directory.Exists(item.Directory)).ToArray();
        if (sources.Length == 0)
            throw new DirectoryNotFoundException("SaveData directory not found: " + Path.Combine(gameDir, "GearGame", "SaveData"));

        var root = backupRoot is null
            ? Path.Combine(StateRoot, "save-backups")
            : Path.GetFullPath(backupRoot);
        Directory.CreateDirectory(root);
        // UTC time to the millisecond plus a GUID keeps two backups in the same millisecond apart;
        // the "saves-" prefix is what ListSaveBackups matches, so ".partial-" staging folders are
        // never listed.
        var name = $"saves-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}";
        var destination = Path.Combine(root, name);
        var staging = Path.Combine(root, ".partial-" + name);
        Directory.CreateDirectory(staging);
        var files = new List<object>();
        try
        {
            foreach (var source in sources)
            foreach (var file in Directory.EnumerateFiles(source.Directory, "*", SearchOption.AllDirectories))
            {
                var inner = Path.GetRelativePath(source.Directory, file);
                // A relative path starting with ".." would lie outside the source folder; refusing
                // it keeps every copy inside staging.
                if (inner.StartsWith("..", StringComparison.Ordinal))
                    throw new InvalidOperationException("A save path escaped SaveData.");

                // SaveData files stay at the backup root; the profile mirror goes under Profile/*
                // so the two never collide.
                var rel = source.Kind == "SaveData" ? inner : Path.Combine(source.Kind, inner);
                var target = Path.Combine(staging, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Overwrite is off, so a second file mapped to the same relative path throws
                // rather than replacing the first.
                File.Copy(file, target, false);
                // The source hash is compared with a fresh hash of the copy; a mismatch aborts the
                // whole backup, and the source hash goes into the manifest for RestoreSaves to
                // check.
                var hash = Hash(file);
                if (!string.Equals(hash, Hash(target), StringComparison.Ordinal))
                    throw new IOException("Save hash mismatch after copy: " + rel);
                files.Add(new { RelativePath = rel, Bytes = new FileInfo(file).Length, SHA256 = hash });
            }

            File.WriteAllText(Path.Combine(staging, "manifest.json"),
                JsonSerializer.Serialize(new
                {
                    CreatedUtc = DateTime.UtcNow,
                    Source = sources.Select(item => item.Directory).ToArray(),
                    Files = files,
                },
                new JsonSerializerOptions { WriteIndented = true }));
            // The rename happens only after all copies and the manifest exist, so a folder named
            // "saves-…" is complete; on failure the data stays under the ".partial-" name.
            Directory.Move(staging, destination);
            return new SaveBackupResult(
                destination,
                files.Count,
                Path.Combine(destination, "manifest.json"));
        }
        catch (Exception ex)
        {
            // Every failure is rewrapped as an IOException naming the staging folder, which is
            // deliberately left in place.
            throw new IOException(
                "Save backup did not complete. Partial data, if any, was retained for inspection at: " + staging,
                ex);
        }
    }

    internal static SaveBackup[] ListSaveBackups(string? backupRoot = null)
    {
        var root = backupRoot is null
            ? Path.Combine(StateRoot, "save-backups")
            : Path.GetFullPath(backupRoot);
        // No backup folder yet means an empty list rather than an error.
        if (!Directory.Exists(root)) return [];
        var backups = new List<SaveBackup>();
        foreach (var directory in Directory.GetDirectories(root, "saves-*"))
        {
            try
            {
                // A folder with an unreadable manifest or missing CreatedUtc or Files fields is
                // logged and skipped, so one damaged backup does not hide the others.
                var manifest = JsonNode.Parse(
                    File.ReadAllText(Path.Combine(directory, "manifest.json")))!;
                backups.Add(new SaveBackup(
                    directory,
                    manifest["CreatedUtc"]!.GetValue<DateTime>(),
                    manifest["Files"]!.AsArray().Count));
            }
            catch (Exception ex) when (ex is IOException or JsonException
                or NullReferenceException or InvalidOperationException)
            {
                LauncherDiagnostics.Info("Save backup skipped: " + directory + ": " + ex.Message);
            }
        }
        // Newest first, ordered by the manifest time rather than the folder name.
        return [.. backups.OrderByDescending(static b => b.CreatedUtc)];
    }

    internal static void RestoreSaves(string gameDir, string backupDirectory, string? backupRoot = null)
    {
        // Restoring while the game runs is refused before anything is read or changed.
        if (GameLayout.GameRunning())
            throw new UserActionException("Close the game before restoring saves.");
        var saveData = Path.GetFullPath(Path.Combine(gameDir, "GearGame", "SaveData"));
        var profile = Path.GetFullPath(Path.Combine(gameDir, "Binaries", "GearGame", "SaveData"));
        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(backupDirectory, "manifest.json")))!;
        var restoreMap = new List<(string Source, string Target)>();
        foreach (var file in manifest["Files"]!.AsArray())
        {
            // Backslashes become the local separator, so a manifest entry such as
            // "Profile\slot1.sav" resolves as "Profile/slot1.sav" on Linux.
            var rel = file!["RelativePath"]!.GetValue<string>().Replace('\\', Path.DirectorySeparatorChar);
            var src = Path.GetFullPath(Path.Combine(backupDirectory, rel));
            // After full-path resolution the source must sit inside the backup folder; an entry
            // like "..\other.sav" resolves outside it and stops the restore.
            if (!src.StartsWith(Path.GetFullPath(backupDirectory) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new InvalidDataException("A backup path escaped its folder: " + rel);
            // Comparison ignores case; Hash returns lowercase hex, while the stored value may be
            // either case.
            if (!File.Exists(src) || !string.Equals(Hash(src), file["SHA256"]!.GetValue<string>(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Save backup failed verification: " + rel);
            var profilePrefix = "Profile" + Path.DirectorySeparatorChar;
            // Entries under "Profile" go back to the profile mirror with that prefix removed, so
            // "Profile/a/b.dat" becomes profile/a/b.dat; every other entry goes under
            // GearGame\SaveData.
            var target = rel.StartsWith(profilePrefix, StringComparison.Ordinal)
                ? Path.Combine(profile, rel[profilePrefix.Length..])
                : Path.Combine(saveData, rel);
            // Every entry is verified before any live file is touched, so one bad entry leaves the
            // current saves as they were.
            restoreMap.Add((src, target));
        }

        // Back up the current saves, if any, before overwriting anything.
        if (Directory.Exists(saveData) || Directory.Exists(profile))
            BackupAllSaves(gameDir, backupRoot);

        // Live files not named in the manifest are deleted, compared case-insensitively, so after
        // the copy both folders hold exactly the backup's files; empty subfolders are left behind.
        var desired = new HashSet<string>(restoreMap.Select(p => p.Target), StringComparer.OrdinalIgnoreCase);
        foreach (var root in new[] { saveData, profile }.Where(Directory.Exists))
            foreach (var existing in Directory.GetFiles(
                         root, "*", SearchOption.AllDirectories))
                if (!desired.Contains(existing))
                {
                    // Clearing attributes first lets read-only save files be deleted.
                    File.SetAttributes(existing, FileAttributes.Normal);
                    File.Delete(existing);
                }
        foreach (var (src, target) in restoreMap)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Same reason as above: a read-only target would block the overwrite.
            if (File.Exists(target)) File.SetAttributes(target, FileAttributes.Normal);
            File.Copy(src, target, true);
        }
    }

    /// <summary>
    /// Result of a completed backup; its ToString text is what StartGame logs for a pre-launch
    /// backup.
    /// </summary>
    internal sealed record SaveBackupResult(
        string Directory,
        int Files,
        string ManifestPath)
    {
        public override string ToString() =>
            $"Save backup created outside the game: {Directory} ({Files} file(s), manifest: {ManifestPath})";
    }

    internal sealed record SaveBackup(string Directory, DateTime CreatedUtc, int Files);

    /// <summary>
    /// Checks run in order (executable, start script, multipatch data, Steam client, network mode)
    /// and the first failure throws; the start script's path is returned.
    /// </summary>
    internal static string ValidateLaunch(string gameDir, string mode, bool requireSteamClient = true)
    {
        var root = Path.GetFullPath(gameDir);
        var exe = Path.Combine(root, "Binaries", "Win64", "GearGame.exe");
        if (!File.Exists(exe)) throw new FileNotFoundException("GearGame.exe not found.", exe);
        var script = GameLayout.StartScript(root)
            ?? throw new UserActionException("Gears3_Start_Game.bat is missing from the game folder. Install the Multipatch on the Home screen.");
        if (GameLayout.ToolFilesDir(root) is null)
            throw new DirectoryNotFoundException(
                "Multipatch data (graphics.json) was not found in tools\\multipatch\\_files or Gears3_Multipatch_Tool\\_files.");
        if (mode == "Steam" && requireSteamClient && !GameRunner.IsSteamClientRunning())
            throw new InvalidOperationException("Steam is not running.");
        NetworkMode.Validate(root, mode);
        return script;
    }

    /// <summary>
    /// Matches a batch line that may begin with "rem" or 'start ""' before GearGame.exe, capturing
    /// everything from -FULLSCREEN or -WINDOWED to the end of the line.
    /// </summary>
    private static readonly Regex LaunchLine = new(
        @"(?im)^[ \t]*(?:rem[ \t]+)?(?:start[ \t]+""""[ \t]+)?GearGame\.exe[ \t]+(-(?:FULLSCREEN|WINDOWED)[^\r\n]*)");

    // The .sh launchers quote the arguments on their own line instead:
    // ARGS="-FULLSCREEN -NOVSYNC -ResX=540 -ResY=800 -language=EN"
    private static readonly Regex ShellArguments = new(
        @"(?m)^ARGS=""(-(?:FULLSCREEN|WINDOWED)[^""\r\n]*)""");

    // Only what the shipped scripts pass: window mode, vsync, resolution, language and an
    // optional audio exec.
    private static readonly Regex SafeArguments = new(
        @"^-(FULLSCREEN|WINDOWED) -(NOVSYNC|VSYNC) -ResX=\d+ -ResY=\d+ -language=[A-Za-z]+( -exec=Gears3_Audio\.txt)?$");

    /// <summary>
    /// The script extension picks the pattern, and the trimmed capture must match SafeArguments in
    /// full: "-WINDOWED -VSYNC -ResX=1920 -ResY=1080 -language=INT" passes, while any extra flag is
    /// rejected.
    /// </summary>
    internal static string LaunchArguments(string gameDir)
    {
        var script = GameLayout.StartScript(gameDir)
            ?? throw new FileNotFoundException("Multipatch launch script not found.");
        var text = File.ReadAllText(script);

        var pattern = script.EndsWith(".sh", StringComparison.OrdinalIgnoreCase) ? ShellArguments : LaunchLine;
        var match = pattern.Match(text);
        if (!match.Success)
            throw new InvalidDataException("No GearGame.exe line was found in " + Path.GetFileName(script) + ".");
        var args = match.Groups[1].Value.Trim();
        if (!SafeArguments.IsMatch(args))
            throw new InvalidDataException("Unsupported startup arguments in " + Path.GetFileName(script) + ": " + args);
        return args;
    }

    /// <summary>
    /// Validation and argument parsing come first, so a broken install throws before any settings
    /// file is changed.
    /// </summary>
    internal static void StartGame(string gameDir, string mode, bool backupSaves)
    {
        ValidateLaunch(gameDir, mode);
        var args = LaunchArguments(gameDir);

        var config = Config ?? new LauncherConfig();
        // A compatibility layer is looked up only when the runner reports one is needed; otherwise
        // the log shows "direct".
        var layer = GameRunner.NeedsCompatibilityLayer ? GameRunner.FindLayer(config) : null;
        var info = GameRunner.BuildStart(gameDir, args, mode, config, layer);

        // Apply the network mode immediately before launch.
        NetworkMode.Apply(gameDir, mode);
        // These fixes rewrite settings before the process starts, since the game reads them at
        // startup.
        ApplyHdCaps(gameDir);
        TurnOffTemporalAA(gameDir);
        LimitAudioChannelsForVulkan(gameDir);
        MultipatchInstaller.ShareHudGuid(gameDir);
        PlayerIdentity.Apply(gameDir, config.PlayerName, GameRunner.DocumentsRoot(config));
        if (backupSaves)
        {
            var hasSaves = Directory.Exists(Path.Combine(gameDir, "GearGame", "SaveData"))
                || Directory.Exists(Path.Combine(gameDir, "Binaries", "GearGame", "SaveData"));
            // A backup failure here throws and stops the launch before the game starts.
            if (hasSaves) LauncherDiagnostics.Info("Pre-launch " + BackupAllSaves(gameDir));
        }
        Process process;
        try
        {
            // A null Process from Process.Start is treated as a failed start.
            process = Process.Start(info) ?? throw new InvalidOperationException("GearGame.exe did not start.");
        }
        // ERROR_ELEVATION_REQUIRED: "Run this program as an administrator" is ticked in
        // GearGame.exe's or GearsOfWar3.exe's Compatibility settings; with UseShellExecute off
        // that hard-fails instead of prompting for elevation.
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 740)
        {
            throw new UserActionException(
                "Windows wants administrator rights for the game, usually because "
                + "\"Run this program as an administrator\" is ticked in the Compatibility "
                + "tab of GearGame.exe or GearsOfWar3.exe. Untick it, or start the launcher "
                + "as administrator.");
        }
        // Only the Process handle is disposed when the method returns; the game keeps running, and
        // its pid feeds the presence and borderless watchers.
        using var started = process;
        LauncherDiagnostics.Info(
            $"GearGame.exe started in {mode} mode (pid {process.Id}, {layer?.Kind ?? "direct"}) with: {args}");
        DiscordPresence.Start(process.Id);

        var toolDir = GameLayout.ToolFilesDir(gameDir);
        // graphics.json is read again after the launch-time fixes, and only an explicit true
        // Borderless value starts the window watcher.
        var borderless = toolDir is not null
            && JsonNode.Parse(File.ReadAllText(Path.Combine(toolDir, "graphics.json")))?["Borderless"]?.GetValue<bool>() == true;
        if (borderless) BorderlessWindow.Watch(process.Id);
    }

    // Render fixes, run at launch time against the saved graphics.json.

    /// <summary>
    /// Switches FXAA anti-aliasing off before launch.
    /// The game reads this setting only at startup, which is what this runs before.
    /// </summary>
    internal static void TurnOffTemporalAA(string gameDir)
    {
        // Without multipatch data there is no graphics.json, so nothing changes.
        var toolDir = GameLayout.ToolFilesDir(gameDir);
        var settings = toolDir is null ? null : Path.Combine(toolDir, "graphics.json");
        if (settings is null) return;
        var current = JsonNode.Parse(File.ReadAllText(settings))?["AntiAliasing"]?.GetValue<string>();
        // Only "fxaa", in any case, triggers a write, and that write is a single-key ApplyGraphics
        // call logged and recorded as a transaction.
        if (string.Equals(current, "fxaa", StringComparison.OrdinalIgnoreCase))
            ApplyGraphicsThroughMultipatch(gameDir, new JsonObject { ["AntiAliasing"] = "off" });
    }

    /// <summary>
    /// With DXVK installed, caps the audio channels at 32. A value at or below 32 is kept.
    /// </summary>
    internal static void LimitAudioChannelsForVulkan(string gameDir)
    {
        var toolDir = GameLayout.ToolFilesDir(gameDir);
        var settings = toolDir is null ? null : Path.Combine(toolDir, "graphics.json");
        // Does nothing unless DXVK is present; the value is read as a double, so 64 becomes 32,
        // while 32, 24 or a non-numeric value are left alone.
        if (settings is null || !Dxvk.Installed(gameDir)) return;
        if (JsonNode.Parse(File.ReadAllText(settings))?["AudioChannels"] is JsonValue value
            && value.TryGetValue<double>(out var channels) && channels > 32)
            ApplyGraphicsThroughMultipatch(gameDir, new JsonObject { ["AudioChannels"] = 32 });
    }

    /// <summary>
    /// Streams the file through SHA-256 and returns lowercase hex, the form stored in manifests and
    /// compared after each copy.
    /// </summary>
    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
    }
}
