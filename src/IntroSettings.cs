/*
 * Toggles Skip Intro by adding or stripping a marker on the Open_Logos StartupMovies line in the
 * [FullScreenMovie] section of each directory's two engine files. Apply snapshots every file's
 * bytes, rewrites them through Transform, then calls persist. Any failure restores each file that
 * differs from its snapshot and rethrows.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace BriroVex;

/// <summary>Skip Intro comments out the Open_Logos startup movie in the engine configuration with an exact
/// marker; disabling removes only that marker.</summary>
internal static class IntroSettings
{
    private const string Marker = ";JacintoSkipIntro:";

    internal static string Transform(string text, bool enabled)
    {
        var movieSection = false;
        // Each match is one non-empty line, and line breaks are left as they are. Matches are
        // handled in file order, so movieSection carries the current section from one line to the
        // next.
        return Regex.Replace(text, @"[^\r\n]+", match =>
        {
            var line = match.Value;
            if (Regex.IsMatch(line, @"^\s*\[.*\]\s*$"))
                movieSection = line.Trim().Equals("[FullScreenMovie]", StringComparison.OrdinalIgnoreCase);
            if (!movieSection)
                return line;
            if (!enabled && line.StartsWith(Marker, StringComparison.Ordinal))
                return line[Marker.Length..];
            // An already marked line starts with the semicolon and no longer matches, so enabling
            // twice changes nothing. +StartupMovies=Open_Logos becomes
            // ;JacintoSkipIntro:+StartupMovies=Open_Logos.
            if (enabled && Regex.IsMatch(line, @"^\s*\+?StartupMovies\s*=\s*Open_Logos\s*$", RegexOptions.IgnoreCase))
                return Marker + line;
            return line;
        });
    }

    internal static void Apply(string[] directories, bool enabled, Action persist)
    {
        if (GameLayout.GameRunning())
            throw new UserActionException("Close the game before changing Skip Intro.");

        var planned = directories.SelectMany(d => new[]
        {
            Path.Combine(d, "GearGame", "Config", "GearEngine.ini"),
            Path.Combine(d, "GearGame", "Config", "DefaultEngine.ini"),
        }).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var exact = new Dictionary<string, byte[]>();
        // Every file must exist and is read before any is written, so a missing one aborts with
        // nothing changed.
        foreach (var path in planned)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("Required engine configuration is missing.", path);
            exact[path] = File.ReadAllBytes(path);
        }
        try
        {
            foreach (var path in planned)
            {
                var bytes = exact[path];
                if (bytes.Length >= 2 && ((bytes[0] == 0xff && bytes[1] == 0xfe) || (bytes[0] == 0xfe && bytes[1] == 0xff)))
                    throw new InvalidDataException("UTF-16 INI requires explicit encoding support: " + path);
                // Throwing on invalid bytes makes a file that is not UTF-8 fail here, before
                // anything is written for it, which triggers the restore.
                var utf8 = new UTF8Encoding(false, true);
                var text = utf8.GetString(bytes);
                var rewritten = Transform(text, enabled);
                if (rewritten != text)
                    Write(path, utf8.GetBytes(rewritten));
            }
            // persist runs last, and if it throws, the files already rewritten are put back too.
            persist();
        }
        catch
        {
            foreach (var item in exact)
                if (!File.ReadAllBytes(item.Key).SequenceEqual(item.Value))
                    Write(item.Key, item.Value);
            throw;
        }
    }

    private static void Write(string path, byte[] bytes)
    {
        var temporary = path + ".intro-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }
}
