namespace BriroVex;

/// <summary>Game language codes and, for community translations, their mod-page URLs.</summary>
internal static class GameLanguages
{
    /// <summary>
    /// ModUrl is null for a stock language. A community entry may reuse another entry's Code; the
    /// Brazilian build shares "INT" with English and sets ReplacesEnglish.
    /// </summary>
    internal sealed record Item(string Code, string Name, string? ModUrl = null, bool ReplacesEnglish = false);

    /// <summary>The known set; a community build may share its code with another entry.</summary>
    internal static readonly Item[] Known =
    [
        new("INT", "English"),
        new("ESM", "Español"),
        new("ITA", "Italiano"),
        new("TUR", "Türkçe (community)", "https://www.nexusmods.com/gearsofwar3/mods/26"),
        new("INT", "Português - Brasil (community)", "https://www.nexusmods.com/gearsofwar3/mods/24", ReplacesEnglish: true),
        new("CHN", "繁體中文 (community)", "https://www.nexusmods.com/gearsofwar3/mods/31"),
        new("RUS", "Русский (community)", "https://www.nexusmods.com/gearsofwar3/mods/33"),
    ];

    internal static bool Installed(string gameDir, string code) =>
        Directory.Exists(Path.Combine(gameDir, "GearGame", "Localization", code));

    /// <summary>The typed code upper-cased, letters only.</summary>
    internal static string Code(string typed) =>
        new((typed ?? "").Trim().ToUpperInvariant().Where(char.IsAsciiLetter).ToArray());

    /// <summary>What the user can choose: the known set first, then a code found on disk that isn't.</summary>
    internal static Item[] All(string? gameDir)
    {
        var items = new List<Item>(Known);
        // With no game folder, only the known set is offered.
        string? localisation = gameDir is null ? null : Path.Combine(gameDir, "GearGame", "Localization");
        if (localisation is not null && Directory.Exists(localisation))
            foreach (string dir in Directory.GetDirectories(localisation))
            {
                // The folder name is upper-cased, so a folder "esm" matches the known "ESM".
                string code = Path.GetFileName(dir).ToUpperInvariant();
                // Only three-letter names are added, and only when no entry already has that code.
                // This keeps the shared "INT" entries from gaining a third copy.
                if (code.Length == 3 && !items.Exists(l => l.Code == code))
                    items.Add(new Item(code, code));
            }
        // The known entries always come first, in their declared order.
        return [.. items];
    }
}
