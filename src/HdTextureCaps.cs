/*
 * Raises or restores the TEXTUREGROUP_ entries of the [SystemSettings] section in up to four
 * engine files, depending on which texture pack phases carry a version marker of at least 1.3.
 * PhaseInstalled is checked once per Apply call. Safe maps each group to the phase it needs, and
 * Stock gives the values a group falls back to. Each file is edited line by line and is replaced
 * only when its text changed.
 */
using System.Text.RegularExpressions;

namespace BriroVex;

internal static class HdTextureCaps
{
    private const int RaisedSize = 4096;

    /// <summary>
    /// Only groups listed here are edited, and any other TEXTUREGROUP_ key is skipped. Lookup is
    /// case-sensitive, so a key spelled worldspecular is not matched.
    /// </summary>
    private static readonly Dictionary<string, (int MaxLODSize, int LOD)> Stock = new(StringComparer.Ordinal)
    {
        ["World"] = (1024, 0), ["WorldNormalMap"] = (1024, 0), ["WorldSpecular"] = (512, 1),
        ["Character"] = (1024, 0), ["CharacterNormalMap"] = (1024, 0), ["CharacterSpecular"] = (512, 0),
        ["Weapon"] = (1024, 0), ["WeaponNormalMap"] = (1024, 0), ["WeaponSpecular"] = (512, 0),
        ["Vehicle"] = (1024, 0), ["VehicleNormalMap"] = (1024, 0), ["VehicleSpecular"] = (512, 1),
    };

    private static bool PhaseInstalled(string game, int phase)
    {
        var marker = Path.Combine(game, "GearGame", "Content", $"HD_TexturePack_Phase{phase}.version");
        // Version.TryParse needs at least major.minor, so a first line of 1 or an empty file
        // counts as not installed. 1.3 and 1.3.2 pass, and 1.2.9 does not.
        return File.Exists(marker)
               && Version.TryParse(File.ReadLines(marker).FirstOrDefault()?.Trim(), out var version)
               && version >= new Version(1, 3);
    }

    /// <summary>Raises texture caps only where the installed HD texture pack serves them: world groups need
    /// both phases, the other groups phase 1. Groups the pack does not serve go back to their stock size,
    /// except in BaseEngine.ini, which is left alone for them. Specular groups take no quality LOD bias.</summary>
    internal static void Apply(string game, string documentsRoot, string qualityLodBias)
    {
        var phase1 = PhaseInstalled(game, 1);
        var world = phase1 && PhaseInstalled(game, 2);
        bool Safe(string group) => group.StartsWith("World", StringComparison.Ordinal) ? world : phase1;
        var configDir = Path.Combine(game, "GearGame", "Config");
        var targets = new (string Path, bool FromBaseEngineStock)[]
        {
            (Path.Combine(configDir, "GearEngine.ini"), false),
            (Path.Combine(configDir, "DefaultEngine.ini"), false),
            (Path.Combine(game, "Engine", "Config", "BaseEngine.ini"), true),
            (Path.Combine(documentsRoot, "My Games", "Gears of War 3", "GearGame", "Config", "GearEngine.ini"), false),
        };

        foreach (var (path, fromBaseEngineStock) in targets)
        {
            if (!File.Exists(path))
                continue;
            // Latin-1 maps every byte to one char, so bytes outside ASCII come back unchanged on
            // write.
            var original = File.ReadAllText(path, System.Text.Encoding.Latin1);
            // The capture group keeps the breaks in the result: even indexes hold lines and odd
            // ones hold their CR LF or LF, so Concat rebuilds the file byte for byte.
            var pieces = Regex.Split(original, @"(\r?\n)");
            var inSettings = false;
            for (var i = 0; i < pieces.Length; i += 2)
            {
                if (Regex.IsMatch(pieces[i], @"^\s*\["))
                    inSettings = pieces[i].Trim() == "[SystemSettings]";
                var key = inSettings ? Regex.Match(pieces[i], @"^TEXTUREGROUP_(\w+)=") : Match.Empty;
                if (!key.Success || !Stock.TryGetValue(key.Groups[1].Value, out var stock))
                    continue;
                var group = key.Groups[1].Value;
                var safe = Safe(group);
                if (fromBaseEngineStock && !safe)
                    continue;
                var safeLodBias = group.EndsWith("Specular", StringComparison.Ordinal) ? null : qualityLodBias;
                // When no bias is passed in, or for a specular group, a served group gets 0 and an
                // unserved one gets its stock LOD. WorldSpecular without phase 2 therefore gets
                // LODBias=1.
                var lodBias = safeLodBias ?? (safe ? "0" : stock.LOD.ToString());
                pieces[i] = Regex.Replace(pieces[i], @"LODBias=-?\d+", "LODBias=" + lodBias);
                // A served group at or below stock rises to 4096, so 1024 becomes 4096. A value
                // already above stock, such as 2048, is kept. An unserved group goes back to its
                // stock size.
                pieces[i] = Regex.Replace(pieces[i], @"MaxLODSize=(\d+)", m => "MaxLODSize=" +
                    (safe ? int.Parse(m.Groups[1].Value) <= stock.MaxLODSize ? RaisedSize : int.Parse(m.Groups[1].Value) : stock.MaxLODSize));
            }
            var rewritten = string.Concat(pieces);
            if (rewritten == original) continue;
            var temporary = path + ".caps-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(temporary, rewritten, System.Text.Encoding.Latin1);
            // The read-only flag is cleared first because an overwriting Move onto a read-only
            // file is refused on Windows.
            File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
            File.Move(temporary, path, true);
        }
    }
}
