using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BriroVex;

/// <summary>
/// Starts the game the way the platform requires.
///
/// On Windows GearsOfWar3.exe is started directly. Elsewhere it runs as a Win32 process through a
/// compatibility layer (umu-run, Proton or Wine) inside the launcher's own prefix. umu-run is
/// preferred, then Proton, then plain Wine.
/// </summary>
internal static class GameRunner
{
    const string DirectXDownload = "https://www.microsoft.com/en-us/download/details.aspx?id=35";
    static readonly string[] DirectXFiles = ["D3DCOMPILER_43.dll", "d3dx9_43.dll"];
    static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// SpecialFolderOption.Create makes the local application data folder if it does not exist yet.
    /// </summary>
    static string DefaultPrefix => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create),
        "GOW3BriroVex", "prefix");

    /// <summary>
    /// An empty or whitespace-only setting falls back to the default prefix.
    /// </summary>
    static string Prefix(LauncherConfig config) =>
        string.IsNullOrWhiteSpace(config.WinePrefix) ? DefaultPrefix : config.WinePrefix;

    internal static bool NeedsCompatibilityLayer => !OperatingSystem.IsWindows();

    // A native Win64 launcher executed under Wine can already start GearsOfWar3.exe directly inside
    // that Wine process. Do not pass it back through umu/Proton.
    internal static bool InsideWine => OperatingSystem.IsWindows() &&
        NativeLibrary.TryLoad("ntdll.dll", out var ntdll) &&
        NativeLibrary.TryGetExport(ntdll, "wine_get_version", out _);

    internal sealed record Layer(string Kind, string Path);

    /// <summary>The Windows layer to run the game, or null if there isn't one installed.</summary>
    internal static Layer? FindLayer(LauncherConfig config)
    {
        // An explicit runner beats autodetection and is classified only by its file name. A
        // configured path that does not exist falls through to the search below.
        if (!string.IsNullOrWhiteSpace(config.WineRunner) && File.Exists(config.WineRunner))
            return Classify(config.WineRunner);

        var path = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        // The first PATH directory holding the name wins.
        string? OnPath(string name) => path.Select(dir => Path.Combine(dir, name)).FirstOrDefault(File.Exists);

        if (OnPath("umu-run") is { } umu) return new Layer("umu", umu);

        // Proton builds live in Steam's steamapps/common or compatibilitytools.d folders; take the
        // one whose path sorts last.
        var steamRoots = new[]
        {
            Path.Combine(Home, ".steam", "steam", "steamapps", "common"),
            Path.Combine(Home, ".local", "share", "Steam", "steamapps", "common"),
            Path.Combine(Home, ".steam", "root", "compatibilitytools.d"),
            Path.Combine(Home, ".local", "share", "Steam", "compatibilitytools.d"),
        };
        // Ordered as plain text, ignoring case, not by version number.
        var proton = steamRoots.Where(Directory.Exists)
            .SelectMany(Directory.GetDirectories)
            .Where(d => Path.GetFileName(d).Contains("Proton", StringComparison.OrdinalIgnoreCase))
            .Select(d => Path.Combine(d, "proton"))
            .Where(File.Exists)
            .OrderByDescending(p => p, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
        if (proton is not null) return new Layer("proton", proton);

        // wine is preferred over wine64.
        if ((OnPath("wine") ?? OnPath("wine64")) is { } wine) return new Layer("wine", wine);
        return null;
    }

    /// <summary>
    /// Any other file name, wine64 included, is treated as plain Wine.
    /// </summary>
    static Layer Classify(string runner) => Path.GetFileName(runner) switch
    {
        "umu-run" => new("umu", runner),
        "proton" => new("proton", runner),
        _ => new("wine", runner)
    };

    internal static string DocumentsRoot(LauncherConfig config)
    {
        // The environment override wins over everything and is made absolute against the current
        // directory.
        var documents = Environment.GetEnvironmentVariable("JACINTO_SETTINGS_DOCUMENTS");
        if (!string.IsNullOrWhiteSpace(documents)) return Path.GetFullPath(documents);
        // Windows, including a launcher running under Wine, uses the real Documents folder.
        if (!NeedsCompatibilityLayer) return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        config ??= new LauncherConfig();
        var layer = FindLayer(config);
        // Plain Wine uses the prefix itself. umu and Proton, and the case with no layer at all,
        // keep the Wine prefix in a pfx subfolder.
        var driveC = layer?.Kind == "wine"
            ? Path.Combine(Prefix(config), "drive_c")
            : Path.Combine(Prefix(config), "pfx", "drive_c");
        // umu/proton runs as steamuser; plain Wine as the host user.
        var account = layer?.Kind == "wine" ? Environment.UserName : "steamuser";
        return Path.Combine(driveC, "users", account, "Documents");
    }

    // ==== The Steam client requirement ===================================================

    // The Steam client must already be running. Inside Wine the check is skipped.
    internal static bool IsSteamClientRunning()
    {
        if (InsideWine) return true;
        foreach (var name in new[] { "steam", "steam_osx" })
        {
            var processes = Process.GetProcessesByName(name);
            // The finally disposes every returned Process, even when returning early.
            try { if (processes.Length > 0) return true; }
            finally { foreach (var process in processes) process.Dispose(); }
        }
        return false;
    }

    // ==== DirectX ========================================================================

    /// <summary>
    /// The DirectX files found neither in system32 nor in the game's binaries, comma separated,
    /// or null when none are missing or there is nothing to check.
    /// </summary>
    internal static string? MissingDirectX(string gameDir, LauncherConfig? config = null)
    {
        // Under Wine the check is skipped and reports nothing missing.
        if (InsideWine) return null;

        string system;
        if (OperatingSystem.IsWindows())
        {
            system = Environment.GetFolderPath(Environment.SpecialFolder.System);
        }
        else
        {
            config ??= new LauncherConfig();
            // With no layer, or a prefix not yet set up, there is nothing to check. This gives
            // null rather than reporting every file as missing.
            if (FindLayer(config) is not { } layer) return null;
            system = Path.Combine(Prefix(config), layer.Kind == "wine" ? "" : "pfx",
                "drive_c", "windows", "system32");
            if (!Directory.Exists(system)) return null;
        }

        var binaries = Path.Combine(gameDir, "Binaries", "Win64");
        // A file counts as present in either folder. The result keeps DirectXFiles order, e.g.
        // "D3DCOMPILER_43.dll, d3dx9_43.dll" when both are missing.
        var missing = DirectXFiles.Where(n => !Exists(system, n) && !Exists(binaries, n)).ToArray();
        return missing.Length == 0 ? null : string.Join(", ", missing);
    }

    /// <summary>
    /// Outside Windows, a file name that differs only in case also counts as present.
    /// </summary>
    static bool Exists(string directory, string name) =>
        File.Exists(Path.Combine(directory, name)) ||
        !OperatingSystem.IsWindows() && Directory.Exists(directory) &&
            Directory.EnumerateFiles(directory).Any(f => Path.GetFileName(f).Equals(name, StringComparison.OrdinalIgnoreCase));

    internal static bool InstallDirectX(LauncherConfig config)
    {
        if (OperatingSystem.IsWindows())
        {
            // Only opens the download page. It returns true without waiting for or checking the
            // install.
            Process.Start(new ProcessStartInfo(DirectXDownload) { UseShellExecute = true })?.Dispose();
            return true;
        }

        var path = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        var layer = FindLayer(config);
        var winetricks = path.Select(dir => Path.Combine(dir, "winetricks")).FirstOrDefault(File.Exists);
        ProcessStartInfo start;
        // umu runs winetricks itself, so no winetricks on PATH is needed. GAMEID and PROTONPATH
        // match BuildStart so both use the same runtime.
        if (layer?.Kind == "umu")
        {
            start = new ProcessStartInfo(layer.Path) { UseShellExecute = false };
            start.Environment["GAMEID"] = "umu-0";
            start.Environment["PROTONPATH"] = "GE-Proton";
            start.ArgumentList.Add("winetricks");
        }
        else if (winetricks is null)
        {
            // No umu and no winetricks: the caller gets false.
            return false;
        }
        else
        {
            start = new ProcessStartInfo(winetricks) { UseShellExecute = false };
            if (layer?.Kind == "proton")
            {
                // A Proton build keeps its wine under files or dist next to the proton script. If
                // neither exists, WINE stays unset.
                var parent = Path.GetDirectoryName(layer.Path)!;
                foreach (var directory in new[] { "files", "dist" })
                {
                    var wine = Path.Combine(parent, directory, "bin", "wine");
                    if (!File.Exists(wine)) continue;
                    start.Environment["WINE"] = wine;
                    break;
                }
            }
            else if (layer is not null)
            {
                start.Environment["WINE"] = layer.Path;
            }
        }

        // Same prefix mapping as BuildStart and DocumentsRoot, so the components land where the
        // game runs.
        start.Environment["WINEPREFIX"] = layer?.Kind == "wine"
            ? Prefix(config) : Path.Combine(Prefix(config), "pfx");
        // -q runs winetricks unattended.
        foreach (var verb in new[] { "-q", "d3dcompiler_43", "d3dx9_43" })
            start.ArgumentList.Add(verb);

        // Blocks until winetricks finishes. A failed start or a nonzero exit code throws.
        using var process = Process.Start(start) ?? throw new InvalidOperationException("winetricks did not start.");
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException($"winetricks exited with {process.ExitCode}.");
        return true;
    }

    // ==== The actual launch ==============================================================

    /// <summary>
    /// The path of GearsOfWar3.exe in Binaries\Win64. When <paramref name="create"/> is set, it is
    /// copied from GearGame.exe if missing or differing in size or write time.
    /// </summary>
    internal static string GameExecutable(string gameDir, bool create = true)
    {
        // Made absolute so the path does not depend on the current directory.
        var binaries = Path.Combine(Path.GetFullPath(gameDir), "Binaries", "Win64");
        var destination = Path.Combine(binaries, "GearsOfWar3.exe");
        // With create false, nothing on disk is touched.
        if (!create) return destination;

        var source = new FileInfo(Path.Combine(binaries, "GearGame.exe"));
        var copy = new FileInfo(destination);
        // Copies when the file is missing or its size or write time differs. A missing
        // GearGame.exe makes this throw.
        if (!copy.Exists || copy.Length != source.Length || copy.LastWriteTimeUtc != source.LastWriteTimeUtc)
            source.CopyTo(destination, true);
        return destination;
    }

    /// <summary>
    /// The fully configured process to start. Built and returned rather than started so the caller
    /// owns the launch. <paramref name="arguments"/> is the composed game command line; a Wine layer
    /// gets it word by word, Windows takes it as one string.
    /// </summary>
    internal static ProcessStartInfo BuildStart(string gameDir, string arguments, string mode,
        LauncherConfig config, Layer? layer)
    {
        var binaries = Path.Combine(Path.GetFullPath(gameDir), "Binaries", "Win64");
        var game = GameExecutable(gameDir);

        if (!NeedsCompatibilityLayer)
        {
            // Windows receives the arguments as one unsplit string.
            return new ProcessStartInfo(game, arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = binaries,
                Environment = { ["DXVK_LOG_LEVEL"] = "none" }
            };
        }

        if (layer is null)
            throw new InvalidOperationException("No Windows compatibility layer was found (umu-run, Proton or Wine). Install one, or set it in Settings.");

        var prefix = Prefix(config);
        Directory.CreateDirectory(prefix);

        var start = new ProcessStartInfo(layer.Path) { UseShellExecute = false, WorkingDirectory = binaries };

        var environment = new Dictionary<string, string>();
        // Steam mode loads the wsock32 proxy from the game folder before Wine's own.
        if (mode == "Steam") environment["WINEDLLOVERRIDES"] = "wsock32=n,b";

        switch (layer.Kind)
        {
            case "umu":
                environment["WINEPREFIX"] = Path.Combine(prefix, "pfx");
                environment["GAMEID"] = "umu-0";
                environment["PROTONPATH"] = "GE-Proton";
                start.ArgumentList.Add(game);
                break;
            case "proton":
                // Proton reads its prefix from STEAM_COMPAT_DATA_PATH, not WINEPREFIX.
                environment["STEAM_COMPAT_DATA_PATH"] = prefix;
                // Empty when neither Steam folder exists.
                environment["STEAM_COMPAT_CLIENT_INSTALL_PATH"] =
                    new[] { Path.Combine(Home, ".steam", "steam"), Path.Combine(Home, ".local", "share", "Steam") }
                        .FirstOrDefault(Directory.Exists) ?? "";
                // The proton script takes the run verb before the executable.
                start.ArgumentList.Add("run");
                start.ArgumentList.Add(game);
                break;
            default:
                environment["WINEPREFIX"] = prefix;
                start.ArgumentList.Add(game);
                break;
        }

        foreach (var (key, value) in environment) start.Environment[key] = value;
        // Appended after the executable (and run). Quotes are not honoured: each space-separated
        // word becomes its own argument, and repeated spaces give no empty ones.
        foreach (var argument in arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries)) start.ArgumentList.Add(argument);
        return start;
    }
}
