/*
 * Drives each command-line job of the launcher against disposable game folders from Standin.Make
 * or Standin.InstalledGame, either via Standin.Launch or by starting an executable with
 * Standin.Run, and judges the result by exit code, output text, file hashes and the installer's
 * own queries. The exit codes checked are 0 for success, 1 for the test crash, 2 for a refusal or
 * a failed final check, and 3 when verify finds damage. Most tests own their folder, but the
 * upgrade test swaps the packaged patch set in Standin.ExeDir and restores it in a finally block,
 * and two tests hold the launcher's named instance mutex while they run.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json.Nodes;
using Xunit;

namespace BriroVex.Tests;

/// <summary>The command-line jobs, through the program's own entry point or as a process of their own.</summary>
public class CommandLineTests
{
    /// <summary>
    /// The launcher in Standin.ExeDir, named without an extension; tests that start it as a
    /// separate process use this path.
    /// </summary>
    private static string Launcher => Path.Combine(Standin.ExeDir, "GoW3Jacinto_Launcher");
    /// <summary>
    /// Both helpers only build paths inside a game folder; they do not check that the files exist.
    /// </summary>
    private static string Exe(string game) => Path.Combine(game, "Binaries", "Win64", "GearGame.exe");
    private static string HudFile(string game) => Path.Combine(game, "GearGame", "Content", "Interface", "Warfare_HUD.upk");

    [Fact]
    public void BuildPatchsetPacksTheChangedFilesAndTheFonts()
    {
        // A fresh GUID name under Standin.Root keeps each run's patch set apart from every other.
        string output = Path.Combine(Standin.Root, Guid.NewGuid().ToString("N") + ".jcpatch");
        // The arguments go in this order: clean tree, patched tree, output file, fonts tree.
        var (code, text) = Standin.Launch("--build-patchset", Standin.Make("clean"), Standin.Make("patched"), output, Standin.Make("fonts"));

        Assert.True(code == 0, text);
        using var zip = ZipFile.OpenRead(output);
        // The manifest is a JSON array whose entries carry Path, Delta and Before.
        var manifest = JsonNode.Parse(zip.GetEntry("manifest.json")!.Open())!.AsArray();
        var paths = manifest.Select(entry => entry!["Path"]!.GetValue<string>()).ToList();
        // The patched exe must be packed as a delta, not as a whole file.
        Assert.True(manifest.Single(entry => entry!["Path"]!.GetValue<string>() == @"Binaries\Win64\GearGame.exe")!["Delta"]!.GetValue<bool>());
        // The indexer returns null whether Before is missing or JSON null, so either form passes.
        Assert.Null(manifest.Single(entry => entry!["Path"]!.GetValue<string>() == @"tools\multipatch\_files\graphics.json")!["Before"]);
        // Files the patch leaves as they are stay out of it.
        Assert.DoesNotContain(@"GearGame\Config\DefaultEngine.ini", paths);
        // The fonts tree's packages land under extra/ by file name.
        Assert.NotNull(zip.GetEntry("extra/WarfareFonts2x_cn.upk"));
    }

    [Fact]
    public void InstallPatchesACleanGameAndKeepsTheOriginals()
    {
        string game = Standin.Make("clean");
        // This hash is taken before the install, so it can be compared with the kept original
        // afterwards.
        string cleanExe = Standin.Hash(Exe(game));

        var (code, text) = Standin.Launch("--install", game);

        Assert.True(code == 0, text);
        Assert.Equal(Standin.Hash(Exe(Standin.Make("patched"))), Standin.Hash(Exe(game)));
        // Originals are kept under tools\jacinto-originals at the same relative path they had in
        // the game.
        Assert.Equal(cleanExe, Standin.Hash(Path.Combine(game, "tools", "jacinto-originals", "Binaries", "Win64", "GearGame.exe")));
        Assert.True(MultipatchInstaller.Managed(game));
        // Per Describe, Steam means the online campaign with every JacintoNet file in
        // Binaries\Win64.
        Assert.Equal("Steam", NetworkMode.Read(game).Describe());
    }

    [Fact]
    public void InstallRefusesAGameThatIsNotCleanAndChangesNothing()
    {
        string game = Standin.Make("clean");
        // The appended text makes GearGame.u differ from a clean copy; the exe hash taken next is
        // the one that must survive the refusal.
        File.AppendAllText(Path.Combine(game, "GearGame", "Script", "GearGame.u"), "changed");
        string exe = Standin.Hash(Exe(game));

        var (code, text) = Standin.Launch("--install", game);

        Assert.Equal(2, code);
        Assert.Contains("cannot be patched; nothing was changed", text);
        Assert.Equal(exe, Standin.Hash(Exe(game)));
        // No identity file means the install left no record of itself.
        Assert.False(File.Exists(MultipatchInstaller.IdentityPath(game)));
    }

    [Fact]
    public void VerifyExitsThreeOnlyForDamage()
    {
        string game = Standin.InstalledGame();
        // Offline, the gamepad menus and HUD scaling off are choices, not damage.
        NetworkMode.Apply(game, "Offline");
        MultipatchInstaller.SetInput(game, true);
        MultipatchInstaller.SetHudScaling(game, false);
        Assert.Equal(0, Standin.Launch("--verify", game).Code);

        // OpenWrite does not truncate, so this overwrites one byte at 0x2000 and the file keeps
        // its length.
        using (var exe = File.OpenWrite(Exe(game))) { exe.Position = 0x2000; exe.WriteByte(0x42); }
        var (code, text) = Standin.Launch("--verify", game);

        Assert.Equal(3, code);
        Assert.Contains(@"Damaged: Binaries\Win64\GearGame.exe", text);
    }

    [Fact]
    public void VerifyWithoutAnInstallationExitsTwo()
    {
        // A clean game has no installation, and the refusal names the patch set file.
        var (code, text) = Standin.Launch("--verify", Standin.Make("clean"));

        Assert.Equal(2, code);
        Assert.Contains("multipatch.jcpatch", text);
    }

    [Fact]
    public void RepairRewritesDamagedFilesAndKeepsTheChoices()
    {
        string game = Standin.InstalledGame();
        NetworkMode.Apply(game, "Offline");
        MultipatchInstaller.SetInput(game, true);
        // One byte of the HUD package is corrupted and a font package is deleted; repair must
        // restore both while the Offline and gamepad choices remain.
        using (var hud = File.OpenWrite(HudFile(game))) { hud.Position = 200; hud.WriteByte(0x42); }
        File.Delete(Path.Combine(game, "GearGame", "Content", "Interface", "WarfareFonts2x.upk"));

        var (code, text) = Standin.Launch("--repair", game);

        Assert.True(code == 0, text);
        // An empty result from Verify means no file is reported as damaged.
        Assert.Empty(MultipatchInstaller.Verify(game));
        Assert.Equal("Offline", NetworkMode.Read(game).Describe());
        Assert.True(MultipatchInstaller.UsesGamepad(game));
    }

    [Fact]
    public void InputSwitchesTheMenusAndBack()
    {
        string game = Standin.InstalledGame();
        string script = Path.Combine(game, "GearGame", "Script", "GearGame.u");
        // The keyboard-form hashes are taken before any switch, so the round trip can be checked
        // byte for byte.
        var (keyboardScript, keyboardHud) = (Standin.Hash(script), Standin.Hash(HudFile(game)));

        Assert.Equal(0, Standin.Launch("--input", game, "gamepad").Code);
        Assert.True(MultipatchInstaller.UsesGamepad(game));
        Assert.NotEqual(keyboardHud, Standin.Hash(HudFile(game)));
        // Gamepad also sets bViewAccelEnabled=TRUE in GearInput.ini.
        Assert.Contains("bViewAccelEnabled=TRUE", File.ReadAllText(Path.Combine(game, "GearGame", "Config", "GearInput.ini")));

        Assert.Equal(0, Standin.Launch("--input", game, "keyboard").Code);
        Assert.Equal(keyboardScript, Standin.Hash(script));
        Assert.Equal(keyboardHud, Standin.Hash(HudFile(game)));
    }

    [Fact]
    public void HudSwitchWritesTheOriginalBytesAndBack()
    {
        string game = Standin.InstalledGame();
        string patched = Standin.Hash(Exe(game));

        Assert.Equal(0, Standin.Launch("--hud", game, "off").Code);
        Assert.False(MultipatchInstaller.UsesHudScaling(game));
        byte[] exe = File.ReadAllBytes(Exe(game)), clean = File.ReadAllBytes(Exe(Standin.Make("clean")));
        // The range end is exclusive, so these are the six bytes from 0xC150A8 to 0xC150AD, which
        // must match the clean exe.
        Assert.Equal(clean[0xC150A8..0xC150AE], exe[0xC150A8..0xC150AE]);

        Assert.Equal(0, Standin.Launch("--hud", game, "on").Code);
        // Turning scaling back on must restore the whole patched file, not just those bytes.
        Assert.Equal(patched, Standin.Hash(Exe(game)));
    }

    [Fact]
    public void UpgradeInstallsTheNewerPatchSetAndKeepsTheChoices()
    {
        string game = Standin.InstalledGame();
        NetworkMode.Apply(game, "Offline");
        MultipatchInstaller.SetInput(game, true);
        MultipatchInstaller.SetHudScaling(game, false);
        string patched = Standin.Make("patched");
        // The extra readme makes the rebuilt patch set differ from the one already installed.
        File.WriteAllText(Path.Combine(patched, "tools", "multipatch", "readme.txt"), "A newer stand-in Multipatch.\n");
        string newer = Path.Combine(Standin.Root, Guid.NewGuid().ToString("N") + ".jcpatch");
        Assert.Equal(0, Standin.Launch("--build-patchset", Standin.Make("clean"), patched, newer, Standin.Make("fonts")).Code);
        // Overwriting the packaged patch set affects every test that reads Standin.ExeDir, so the
        // finally block puts Standin.PatchSet.Value back.
        string packaged = Path.Combine(Standin.ExeDir, MultipatchInstaller.PatchsetName);
        File.Copy(newer, packaged, true);
        try
        {
            Assert.True(MultipatchInstaller.UpgradeAvailable(game, Standin.ExeDir));
            var (code, text) = Standin.Launch("--upgrade", game);

            Assert.True(code == 0, text);
            Assert.Equal("A newer stand-in Multipatch.\n", File.ReadAllText(Path.Combine(game, "tools", "multipatch", "readme.txt")));
            Assert.Equal("Offline", NetworkMode.Read(game).Describe());
            Assert.True(MultipatchInstaller.UsesGamepad(game));
            Assert.False(MultipatchInstaller.UsesHudScaling(game));
            // Once the newer set is installed, it is no longer offered as an upgrade.
            Assert.False(MultipatchInstaller.UpgradeAvailable(game, Standin.ExeDir));
        }
        finally { File.Copy(Standin.PatchSet.Value, packaged, true); }
    }

    [Fact]
    public void UninstallOfALauncherOnlyInstallationPutsTheOriginalModeBack()
    {
        string game = Standin.Make("tool");
        // This folder starts as LAN: the online campaign with neither JacintoNet file present.
        Assert.Equal("LAN", NetworkMode.Read(game).Describe());
        Assert.Contains("existing-multipatch", Standin.Launch("--install", game).Output);
        // Switching to Steam first gives uninstall a changed mode to undo.
        NetworkMode.Apply(game, "Steam");

        var (code, text) = Standin.Launch("--uninstall", game);

        Assert.True(code == 0, text);
        Assert.Equal("LAN", NetworkMode.Read(game).Describe());
        Assert.False(Directory.Exists(Path.Combine(game, "BriroVex")));
    }

    [Fact]
    public void UninstallOfAFullInstallationPutsTheFilesBackButTheStandInFailsTheFinalProof()
    {
        string game = Standin.InstalledGame();
        string clean = Standin.Make("clean");

        var (code, text) = Standin.Launch("--uninstall", game);

        // The proof compares with the genuine game's checksums, which no stand-in has.
        Assert.Equal(2, code);
        Assert.Contains("still not the original", text);
        // The files are back even though the exit code is 2.
        Assert.Equal(Standin.Hash(Exe(clean)), Standin.Hash(Exe(game)));
        Assert.False(File.Exists(Path.Combine(game, "Binaries", "Win64", "wsock32.dll")));
        Assert.True(Directory.Exists(Path.Combine(game, "tools", "jacinto-originals")));
    }

    [Fact]
    public void ApplyModeSwitchesTheGameTheLauncherSitsIn()
    {
        string game = Standin.InstalledGame();
        // This copy sits inside the game under BriroVex\Launcher, and --apply-mode is given no
        // game folder, so it must act on the game around it.
        string installed = Path.Combine(game, "BriroVex", "Launcher", "GoW3Jacinto_Launcher");

        Assert.Equal(0, Standin.Run(installed, ["--apply-mode", "Offline"]).Code);
        Assert.Equal("Offline", NetworkMode.Read(game).Describe());

        // LAN is not a mode Validate accepts; the run exits 2, the mode is unchanged and the
        // message goes to the latest log.
        Assert.Equal(2, Standin.Run(installed, ["--apply-mode", "LAN"]).Code);
        Assert.Equal("Offline", NetworkMode.Read(game).Describe());
        Assert.Contains("Unknown network mode: LAN", File.ReadAllText(LauncherDiagnostics.LatestLog()!));
    }

    [Fact]
    public void TestCrashEndsInTheCrashReport()
    {
        var (code, text) = Standin.Run(Launcher, [], new() { ["JACINTO_TEST_CRASH"] = "1" });

        Assert.Equal(1, code);
        Assert.Contains("Test crash (JACINTO_TEST_CRASH=1).", text);
        Assert.Contains("Nothing was sent", text);
    }

    [Fact]
    public void CrashReportOpensTheCrashWindow()
    {
        string report = Path.Combine(Standin.Root, "crash-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(report, "manual\nv1.0.0  stand-in details");
        // xvfb-run -a supplies a virtual display, so the window can open on a machine with no
        // screen.
        var start = new ProcessStartInfo("xvfb-run", ["-a", Launcher, "--crash-report", report]);
        using var window = Process.Start(start)!;

        // The window stays open until it is closed, holding the report.
        bool ended = window.WaitForExit(5000);
        // xvfb-run starts child processes, so the whole tree is killed.
        if (!ended) window.Kill(entireProcessTree: true);

        Assert.False(ended);
        Assert.True(File.Exists(report));
    }

    [Fact]
    public void ASecondLaunchExitsWhileOneRuns()
    {
        // Holding the launcher's named mutex makes the new process see a running instance.
        using var running = new Mutex(false, @"Local\GoW3BriroVex.Instance");

        var (code, _) = Standin.Run(Launcher, []);

        Assert.Equal(0, code);
        Assert.Contains("Another launcher is open", File.ReadAllText(LauncherDiagnostics.LatestLog()!));
    }

    [Fact]
    public async Task FinishUpdateTakesTheOldPlaceAndTheCleanupRemovesTheUpdate()
    {
        // The update folder is a full copy of Standin.ExeDir, subfolders included.
        string incoming = Path.Combine(Standin.Root, "launcher-" + Guid.NewGuid().ToString("N")[..8] + ".update");
        foreach (string file in Directory.EnumerateFiles(Standin.ExeDir, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(incoming, Path.GetRelativePath(Standin.ExeDir, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        // The old launcher is a small shell script in a folder of its own, so its replacement is
        // easy to detect by hash.
        string old = Path.Combine(Directory.CreateDirectory(Path.Combine(Standin.Root, "old-" + Guid.NewGuid().ToString("N")[..8])).FullName, "GoW3Jacinto_Launcher");
        File.WriteAllText(old, "#!/bin/sh\necho old\n");
        // The restarted launcher finds this one running and leaves, so no window opens here.
        using var running = new Mutex(false, @"Local\GoW3BriroVex.Instance");

        var (code, text) = Standin.Run(Path.Combine(incoming, "GoW3Jacinto_Launcher"), ["--finish-update", "999999", old]);

        Assert.True(code == 0, text);
        Assert.Equal(Standin.Hash(Launcher), Standin.Hash(old));
        // The cleanup can finish after the process has exited, so the test polls every 100 ms for
        // up to 30 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while ((Directory.Exists(incoming) || File.Exists(old + ".old")) && DateTime.UtcNow < deadline) await Task.Delay(100);
        Assert.False(Directory.Exists(incoming));
        Assert.False(File.Exists(old + ".old"));
    }
}
