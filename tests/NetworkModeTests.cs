/*
 * Checks NetworkMode against game folders from Standin.Make. Read reports the mode from the
 * campaign script together with which DLLs sit in Binaries/Win64, and Apply switches modes by
 * editing the script and moving DLLs to and from ParkingDir. Apply is also checked to restore
 * exact bytes on a round trip, and to refuse without changing anything when a file it needs cannot
 * be found.
 */
using Xunit;

namespace BriroVex.Tests;

/// <summary>The network mode: the campaign setting in GearGame.u and where the JacintoNet files are.</summary>
public class NetworkModeTests
{
    private static string Script(string game) => NetworkMode.ScriptPath(game);
    /// <summary>
    /// Path of a DLL in the game's Win64 folder, where Read looks for it.
    /// </summary>
    private static string Installed(string game, string name) => Path.Combine(game, "Binaries", "Win64", name);

    [Fact]
    public void ReadDescribesEachStateAndTheirDisagreement()
    {
        string game = Standin.Make("patched");
        Assert.Equal("Steam", NetworkMode.Read(game).Describe());

        // Each step changes one thing, so the description shows how script and files disagree.
        // First comes a Steam script without wsock32.dll, then LAN once steam_api64.dll is gone
        // too, then an Offline script with steam_api64.dll back in place.
        File.Delete(Installed(game, "wsock32.dll"));
        Assert.Equal("Steam campaign without wsock32.dll", NetworkMode.Read(game).Describe());

        File.Delete(Installed(game, "steam_api64.dll"));
        Assert.Equal("LAN", NetworkMode.Read(game).Describe());

        NetworkMode.Apply(game, "Offline");
        Assert.Equal("Offline", NetworkMode.Read(game).Describe());

        File.WriteAllText(Installed(game, "steam_api64.dll"), "");
        Assert.Equal("Offline campaign with steam_api64.dll in place", NetworkMode.Read(game).Describe());

        // A script overwritten with 4096 zero bytes makes Read throw InvalidDataException.
        File.WriteAllBytes(Script(game), new byte[4096]);
        Assert.Throws<InvalidDataException>(() => NetworkMode.Read(game));
    }

    [Fact]
    public void OfflineThenSteamPutsBackTheFilesAndTheBytes()
    {
        string game = Standin.Make("patched");
        // Hashes of the script and both DLLs are taken before any change and compared after
        // switching to Offline and back.
        var before = new[] { Script(game), Installed(game, "wsock32.dll"), Installed(game, "steam_api64.dll") }.Select(Standin.Hash).ToArray();

        NetworkMode.Apply(game, "Offline");
        Assert.False(File.Exists(Installed(game, "wsock32.dll")));
        Assert.True(File.Exists(Path.Combine(NetworkMode.ParkingDir(game), "wsock32.dll")));
        // The edited script keeps the size of a fresh patched copy, so the switch rewrites bytes
        // without growing or shrinking the file.
        Assert.Equal(new FileInfo(Standin.Make("patched") + "/GearGame/Script/GearGame.u").Length, new FileInfo(Script(game)).Length);

        NetworkMode.Apply(game, "Steam");
        Assert.Equal(before, new[] { Script(game), Installed(game, "wsock32.dll"), Installed(game, "steam_api64.dll") }.Select(Standin.Hash));
    }

    [Fact]
    public void SteamTakesTheToolCopyWhenNothingIsParked()
    {
        // The tool layout has nothing parked, so Steam takes wsock32.dll from
        // Gears3_Multipatch_Tool/_files.
        string game = Standin.Make("tool");

        NetworkMode.Apply(game, "Steam");

        Assert.Equal(Standin.Hash(Path.Combine(game, "Gears3_Multipatch_Tool", "_files", "wsock32.dll")), Standin.Hash(Installed(game, "wsock32.dll")));
    }

    [Fact]
    public void ValidateRefusesWhatApplyCannotDoAndChangesNothing()
    {
        string game = Standin.Make("patched");
        NetworkMode.Apply(game, "Offline");
        // With steam_api64.dll gone from both ParkingDir and tools/multipatch/_files, Steam cannot
        // be restored. The unchanged script hash and the still missing wsock32.dll show that the
        // refusal came before any change.
        File.Delete(Path.Combine(NetworkMode.ParkingDir(game), "steam_api64.dll"));
        File.Delete(Path.Combine(game, "tools", "multipatch", "_files", "steam_api64.dll"));
        string script = Standin.Hash(Script(game));

        var refusal = Assert.Throws<UserActionException>(() => NetworkMode.Apply(game, "Steam"));

        Assert.Contains("steam_api64.dll", refusal.Message);
        Assert.Equal(script, Standin.Hash(Script(game)));
        Assert.False(File.Exists(Installed(game, "wsock32.dll")));
    }
}
