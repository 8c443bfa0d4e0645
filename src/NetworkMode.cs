using System.Security.Cryptography;

namespace BriroVex;

/// <summary>
/// The game's network mode, which lives in two places that must agree: the campaign setting inside
/// the game script GearGame.u, and whether the JacintoNet files sit in Binaries\Win64. Offline keeps
/// the JacintoNet files parked in the launcher's folder; Steam puts them back.
/// </summary>
internal static class NetworkMode
{
    // The campaign setting is one byte run of GearGame.u: the flag's name, then the script's true
    // (0x27) or false (0x28) token. Both runs have one length, so switching never changes the file
    // size.
    private static readonly byte[] OnlineCampaign = Convert.FromHexString("10000000624F6E6C696E6543616D706169676E0027");
    private static readonly byte[] OfflineCampaign = Convert.FromHexString("10000000624F6E6C696E6543616D706169676E0028");

    /// <summary>The JacintoNet files that carry online co-op through Steam.</summary>
    internal static readonly string[] JacintoNetFiles = ["wsock32.dll", "steam_api64.dll"];

    /// <summary>
    /// What was found: the campaign form, and the JacintoNet files in Binaries\Win64.
    /// </summary>
    internal sealed record State(bool Online, string[] Present)
    {
        /// <summary>
        /// "Offline", "Steam", "LAN" (the online campaign without any JacintoNet file, as the older
        /// Multi Patch Tool left it), or a short text naming the disagreement.
        /// </summary>
        internal string Describe()
        {
            if (!Online)
                return Present.Length == 0 ? "Offline" : "Offline campaign with " + string.Join(", ", Present) + " in place";
            if (Present.Length == JacintoNetFiles.Length) return "Steam";
            return Present.Length == 0 ? "LAN" : "Steam campaign without " + string.Join(", ", JacintoNetFiles.Except(Present));
        }
    }

    /// <summary>GearGame.u, the game's compiled script.</summary>
    internal static string ScriptPath(string game) => Path.Combine(game, "GearGame", "Script", "GearGame.u");

    /// <summary>Where Offline keeps the JacintoNet files, inside the launcher's folder in the game.</summary>
    internal static string ParkingDir(string game) => Path.Combine(MultipatchInstaller.LayoutDir(game), "JacintoNet");

    private static string Installed(string game, string name) => Path.Combine(game, "Binaries", "Win64", name);

    /// <summary>
    /// The copy a JacintoNet file comes back from: the parked one, else the Multipatch tool's own
    /// copy; null when there is neither.
    /// </summary>
    internal static string? SteamSource(string game, string name)
    {
        string parked = Path.Combine(ParkingDir(game), name);
        if (File.Exists(parked)) return parked;
        string? tool = GameLayout.ToolFilesDir(game) is { } files ? Path.Combine(files, name) : null;
        return tool is not null && File.Exists(tool) ? tool : null;
    }

    /// <summary>The campaign form of a script: true for online, false for offline, null when it holds no campaign setting.</summary>
    private static bool? Campaign(byte[] script) =>
        script.AsSpan().IndexOf(OnlineCampaign) >= 0 ? true
        : script.AsSpan().IndexOf(OfflineCampaign) >= 0 ? false : null;

    internal static State Read(string game)
    {
        bool online = Campaign(File.ReadAllBytes(ScriptPath(game)))
            ?? throw new InvalidDataException("Campaign setting not found in " + ScriptPath(game) + ".");
        return new State(online, JacintoNetFiles.Where(name => File.Exists(Installed(game, name))).ToArray());
    }

    /// <summary>Changes nothing; refuses, saying what is missing, when Apply(mode) could not succeed.</summary>
    internal static void Validate(string game, string mode)
    {
        if (mode is not ("Offline" or "Steam"))
            throw new ArgumentException("Unknown network mode: " + mode + ". Use Offline or Steam.");
        if (Campaign(File.ReadAllBytes(ScriptPath(game))) is null)
            throw new UserActionException("GearGame.u holds no campaign setting, so this Multipatch version is not supported. Install the Multipatch on the Home screen.");
        if (mode == "Steam")
            foreach (string name in JacintoNetFiles)
                if (!File.Exists(Installed(game, name)) && SteamSource(game, name) is null)
                    throw new UserActionException(name + " is missing from Binaries\\Win64 and no copy of it was found. Repair or install the Multipatch again.");
    }

    /// <summary>Sets the campaign form in GearGame.u and parks or puts back the JacintoNet files.</summary>
    internal static void Apply(string game, string mode)
    {
        Validate(game, mode);
        bool online = mode == "Steam";
        string script = ScriptPath(game);
        byte[] content = File.ReadAllBytes(script);
        (byte[] from, byte[] to) = online ? (OfflineCampaign, OnlineCampaign) : (OnlineCampaign, OfflineCampaign);
        int at = content.AsSpan().IndexOf(from);
        // The script is changed in memory and replaced through a temporary file beside it.
        if (at >= 0)
        {
            to.CopyTo(content, at);
            string temporary = script + MultipatchInstaller.TempTag + Guid.NewGuid().ToString("N");
            try { File.WriteAllBytes(temporary, content); MultipatchInstaller.ReplaceFile(temporary, script); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        foreach (string name in JacintoNetFiles)
        {
            string installed = Installed(game, name);
            if (!online && File.Exists(installed))
            {
                Directory.CreateDirectory(ParkingDir(game));
                File.Move(installed, Path.Combine(ParkingDir(game), name), true);
            }
            else if (online && !File.Exists(installed))
                File.Copy(SteamSource(game, name)!, installed);
        }
        LauncherDiagnostics.Info("Network mode set to " + mode + ".");
    }

    /// <summary>
    /// The SHA-256 of a GearGame.u in the form the patch set carries, computed in memory, in
    /// upper-case hex: the online campaign and the keyboard menus, so neither an Offline nor a
    /// gamepad choice reads as damage.
    /// </summary>
    internal static string HashAsSteam(string path)
    {
        byte[] content = File.ReadAllBytes(path);
        int at = content.AsSpan().IndexOf(OfflineCampaign);
        if (at >= 0) OnlineCampaign.CopyTo(content, at);
        InputProfile.ToKeyboard(content);
        return Convert.ToHexString(SHA256.HashData(content));
    }
}
