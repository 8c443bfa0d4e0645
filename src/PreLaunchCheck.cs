namespace BriroVex;

/// <summary>Checks made before the game is started.</summary>
internal static class PreLaunchCheck
{
    internal const string HdMoviesUrl = "https://www.nexusmods.com/gearsofwar3/mods/29";

    // 4 GiB.
    private const long MovieLimit = 4294967296L;

    /// <summary>The names of the movie files above the limit, sorted.</summary>
    internal static string[] OversizeMovies(string gameDir)
    {
        string movies = Path.Combine(gameDir, "GearGame", "Movies");
        if (!Directory.Exists(movies)) return [];

        // Matching ignores case, so ".BIK" is also caught on case-sensitive file systems.
        var options = new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive };
        // The test is strictly greater, so a file of exactly 4 GiB passes. Ordinal sorting keeps
        // the list the same on every run.
        return new DirectoryInfo(movies).GetFiles("*.bik", options)
            .Where(f => f.Length > MovieLimit)
            .Select(f => f.Name)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToArray();
    }
}
