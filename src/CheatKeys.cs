namespace BriroVex;

/// <summary>Debug command bindings in the game's input config files, switched
/// on and off by commenting them out.</summary>
internal static class CheatKeys
{
    // A binding line, commented out with a leading `;` or not, whose command is a debug one.
    private static readonly System.Text.RegularExpressions.Regex Line = new(
        @"^(;?)([ \t]*[.+]?Bindings=\(Name=""([^""]+)"",Command=""" +
        // `adjustfreecam` takes any suffix; the others must end at a quote, space or backslash.
        @"(?:god|badass|kill enemy|kill ai|loaded|debugai|debugaicycle|invis|"
            + @"show paths|show cover|show collision|show dynamicshadows|togglehandik|slomo|"
            + @"fly|ghost|walk|stat fps|stat engine|stat d3d|playersonly|servertravel|viewmode|camera|"
            + @"adjustfreecam\w*|switchtoweaponclass|togglephysicsmode|freezerendering|shot)(?=[""\s\\])"
            + @"[^\r\n]*?)(\r?)$",
        System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>The input config files that exist: the game's own two and, when
    /// documents are given, the user's copy under them.</summary>
    internal static string[] Files(string game, string? documents)
    {
        string cfg = Path.Combine(game, "GearGame", "Config");
        var files = new List<string>
        {
            Path.Combine(cfg, "GearInput.ini"),
            Path.Combine(cfg, "DefaultInput.ini"),
        };
        if (documents != null)
            files.Add(Path.Combine(documents, "My Games", "Gears of War 3", "GearGame", "Config", "GearInput.ini"));
        // Missing files are dropped silently, so the result may be empty.
        return files.Where(File.Exists).ToArray();
    }

    /// <summary>
    /// Returns null when no file holds a debug binding, commented out or not.
    /// </summary>
    internal static bool? On(string game, string? documents)
    {
        var matches = Files(game, documents)
            .SelectMany(f => Line.Matches(File.ReadAllText(f))).ToArray();
        if (matches.Length == 0) return null;
        // On when any of the bindings is not commented out.
        return matches.Any(m => m.Groups[1].Value.Length == 0);
    }

    /// <summary>The keys bound to an active debug command.</summary>
    internal static HashSet<string> Keys(string game, string? documents) =>
        Files(game, documents).SelectMany(f => Line.Matches(File.ReadAllText(f)))
            .Where(m => m.Groups[1].Value.Length == 0)
            .Select(m => m.Groups[3].Value).ToHashSet(StringComparer.OrdinalIgnoreCase);

    internal static void Set(string game, string? documents, bool on)
    {
        // This is checked before any file is read, so a running game leaves every file untouched.
        if (GameLayout.GameRunning())
            throw new UserActionException("Close the game before changing the cheat hotkeys.");

        foreach (string path in Files(game, documents))
        {
            byte[] bytes = File.ReadAllBytes(path);
            // The file's encoding and byte order mark are kept.
            (System.Text.Encoding enc, int skip) = bytes is [0xFF, 0xFE, ..] ? (System.Text.Encoding.Unicode, 2)
                : bytes is [0xEF, 0xBB, 0xBF, ..] ? (System.Text.Encoding.UTF8, 3)
                : (System.Text.Encoding.Latin1, 0);
            string text = enc.GetString(bytes, skip, bytes.Length - skip);
            // The old leading ";" is dropped and the line rebuilt from group 2. Group 4 restores
            // the "\r" of a CRLF line, because $ matches only before "\n".
            string rewritten = Line.Replace(text,
                m => (on ? "" : ";") + m.Groups[2].Value + m.Groups[4].Value);
            // Files with nothing to change are not rewritten, so their attributes and timestamps
            // stay.
            if (rewritten == text) continue;

            // A read-only file is made writable first.
            File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
            // The BOM comes from the original bytes. GetBytes emits none, and Latin-1 files have
            // none (skip is 0).
            File.WriteAllBytes(path, [.. bytes[..skip], .. enc.GetBytes(rewritten)]);
        }
    }
}
