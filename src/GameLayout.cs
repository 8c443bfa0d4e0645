using System.Diagnostics;

namespace BriroVex;

/// <summary>Where the game and its companion files are, and whether it runs.</summary>
internal static class GameLayout
{
    /// <summary>The game folder at <paramref name="start"/> or up to four levels
    /// above it, recognised by its executable.</summary>
    internal static string? ResolveGameDir(string? start)
    {
        // Null, empty or whitespace input yields null without touching the disk.
        if (string.IsNullOrWhiteSpace(start)) return null;
        // A malformed or inaccessible path is treated the same as no game found.
        try
        {
            var dir = new DirectoryInfo(start);
            // Checks start and at most four parents, and stops early at the root, whose Parent is
            // null.
            for (int depth = 0; dir != null && depth < 5; depth++, dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "Binaries", "Win64", "GearGame.exe")))
                    return dir.FullName;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>The patch tool's data folder, found by its <c>graphics.json</c>.</summary>
    internal static string? ToolFilesDir(string gameDir)
    {
        // The first folder that has graphics.json wins, so the order decides when both exist.
        foreach (string candidate in new[] { Path.Combine("tools", "multipatch", "_files"), Path.Combine("Gears3_Multipatch_Tool", "_files") })
        {
            string dir = Path.Combine(gameDir, candidate);
            if (File.Exists(Path.Combine(dir, "graphics.json")))
                return dir;
        }
        return null;
    }

    /// <summary>
    /// When both scripts exist, the .bat is returned.
    /// </summary>
    internal static string? StartScript(string gameDir) =>
        new[] { "Gears3_Start_Game.bat", "Gears3_Start_Game.sh" }
            .Select(name => Path.Combine(gameDir, name))
            .FirstOrDefault(File.Exists);

    internal static bool GameRunning()
    {
        Process[] processes = Process.GetProcesses();
        try
        {
            // Names are compared exactly and case-sensitively.
            return processes.Any(process => process.ProcessName is "GearGame" or "GearGame.exe" or "GearsOfWar3" or "GearsOfWar3.exe");
        }
        finally
        {
            // Every Process is disposed, including after Any returns early.
            foreach (Process process in processes)
                process.Dispose();
        }
    }
}
