namespace BriroVex;

/// <summary>
/// The offline player's name, which the game reads from its identity ini, the "Sera ini":
/// GearGame\Config\Sera.ini in the game folder, and the user's copy at the same place under
/// My Games\Gears of War 3, with the name as PlayerName in the [JacintoNet.Identity] section.
/// </summary>
internal static class PlayerIdentity
{
    private const string Section = "JacintoNet.Identity";
    private const string Key = "PlayerName";

    /// <summary>The Sera ini in the game folder, whether or not it exists.</summary>
    internal static string SeraIni(string game) => Path.Combine(game, "GearGame", "Config", "Sera.ini");

    /// <summary>
    /// Writes the player's name into the game's Sera ini, made when missing, and into the user's
    /// copy when one exists. Runs just before the game starts.
    /// </summary>
    internal static void Apply(string game, string playerName, string documentsRoot)
    {
        string user = Path.Combine(documentsRoot, "My Games", "Gears of War 3", "GearGame", "Config", "Sera.ini");
        foreach (string ini in new[] { SeraIni(game), user })
        {
            if (ini == user && !File.Exists(ini)) continue;
            string text = File.Exists(ini) ? File.ReadAllText(ini) : "";
            string updated = SettingsEngine.SetIniValue(text, Section, Key, playerName);
            if (updated != text) File.WriteAllText(ini, updated);
        }
    }
}
