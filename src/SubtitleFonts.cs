namespace BriroVex;

/// <summary>Subtitle font choice and the font packages to install.</summary>
internal static class SubtitleFonts
{
    internal const string Stock = "WarfareFonts.Fonts.WarfareFonts_Euro20";
    internal const string Big = "WarfareFonts2x.Fonts.WarfareFonts_Euro20";

    internal const string NormalFile = "WarfareFonts.upk";
    internal const string BigFile = "WarfareFonts2x.upk";

    /// <summary>
    /// Codes are compared upper-cased, so "rus" counts too.
    /// </summary>
    private static readonly string[] OwnFont =
        { "RUS", "ZHO", "CHI", "CHT", "JPN", "JAP", "KOR", "ARA", "PER", "FAR", "HEB", "THA" };

    internal static bool KeepsOwnFont(string language, bool force) =>
        !force && OwnFont.Contains(language.ToUpperInvariant());

    /// <param name="size"><c>default</c>, <c>normal</c> or <c>big</c>.</param>
    internal static string FontName(string language, string size, bool force) =>
        KeepsOwnFont(language, force)
            ? Stock
            : size == "big" ? Big : Stock;

    /// <summary>What to copy in, and what to swap out; a null part is left alone.</summary>
    internal static (string? Normal, string? Big) Sources(string language, string size, bool force)
    {
        // CHN is checked before the own-font rule, so it gets its own packages whatever the size
        // or force.
        if (language.Equals("CHN", StringComparison.OrdinalIgnoreCase))
            return ("extra/WarfareFonts_cn.upk", "extra/WarfareFonts2x_cn.upk");

        if (KeepsOwnFont(language, force))
            return (null, "patch");

        // Only "default" keeps "original" for the normal slot. The "normal" and "big" sizes both
        // take the extra package.
        return (size == "default" ? "original" : "extra/WarfareFonts_normal.upk", "patch");
    }
}
