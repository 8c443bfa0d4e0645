/*
 * Unit tests of the rules the launcher's jobs depend on, run without a window. Each test builds
 * its input in memory, in a Standin game folder or on a local Standin.Server, calls one helper or
 * small class, and checks the result. Many also cover the failure path: the exception type and
 * message, and that a refused operation leaves files, saves and backups as they were. Rules that
 * depend on time take explicit times offset from Start instead of reading the clock.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace BriroVex.Tests;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
public class RulesTests
{
    /// <summary>
    /// A fixed UTC base, so deadlines and seen marks in the asserts are exact offsets from it.
    /// </summary>
    private static readonly DateTime Start = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void TheLaunchStaysBusyUntilTheGameIsSeenOrTheDeadlinePasses()
    {
        var launch = new LaunchLifecycle();
        launch.Begin(Start);
        // Before the game is seen, the launch stays busy for less than 30 seconds: it is busy at
        // 29 s and done at 30 s.
        Assert.True(launch.Observe(false, Start.AddSeconds(29)));
        Assert.False(launch.Observe(false, Start.AddSeconds(30)));

        launch.Begin(Start);
        // Once the game has been seen there is no deadline; the launch is still busy 90 minutes
        // in.
        Assert.True(launch.Observe(true, Start.AddSeconds(1)));
        Assert.True(launch.Observe(true, Start.AddMinutes(90)));
        // Once the game was seen, its exit ends the launch at once.
        Assert.False(launch.Observe(false, Start.AddMinutes(91)));

        launch.Begin(Start);
        // Failed ends the launch at once, whatever the time.
        launch.Failed();
        Assert.False(launch.Busy);
    }

    [Fact]
    public void TheModeStatusHasAnAnswerForEachReadiness()
    {
        // Each of the four readiness pairs gets its own text, and both false gives the not-found
        // headline.
        Assert.Equal(new MultipatchBridge.ModeStatus("Ready to play", "Offline ready • Steam/JacintoNet ready"), MultipatchBridge.BuildModeStatus(true, true));
        Assert.Equal("Offline ready • Steam/JacintoNet unavailable", MultipatchBridge.BuildModeStatus(true, false).Detail);
        Assert.Equal("Offline unavailable • Steam/JacintoNet ready", MultipatchBridge.BuildModeStatus(false, true).Detail);
        Assert.Equal("Game installation not found", MultipatchBridge.BuildModeStatus(false, false).Headline);
    }

    [Fact]
    public void ACrashIsFoundOnceAndTheSeenMarkAdvancesPastANormalExit()
    {
        string game = Standin.Make("clean");
        string logs = Directory.CreateDirectory(Path.Combine(game, "GearGame", "Logs")).FullName;
        string log = Path.Combine(logs, "Launch.log");
        // The log holds a Critical line, and its write time one minute after Start makes it newer
        // than the mark.
        File.WriteAllText(log, "Log: open\nCritical: 12 objects leaked\nLog: more\n");
        File.SetLastWriteTimeUtc(log, Start.AddMinutes(1));

        var report = GameCrash.Find(game, Start, out var seen);
        Assert.Equal("Critical: 12 objects leaked", report!.Title);
        // The fingerprint drops digits, so "Critical: 12 objects leaked" becomes "Critical:
        // objects leaked" with two spaces, and leaks with other counts share one fingerprint.
        Assert.Equal("Critical:  objects leaked", report.Fingerprint);
        Assert.Equal(Start.AddMinutes(1), seen);
        // Passing the returned mark back finds nothing, because the log is not newer than it, and
        // the mark stays the same.
        Assert.Null(GameCrash.Find(game, seen, out var again));
        Assert.Equal(seen, again);

        // A log ending in "Exiting." counts as a normal exit: there is no report, but the mark
        // still advances to the new write time.
        File.WriteAllText(log, "Log: open\nLog: Exiting.\n");
        File.SetLastWriteTimeUtc(log, Start.AddMinutes(2));
        Assert.Null(GameCrash.Find(game, seen, out var later));
        Assert.Equal(Start.AddMinutes(2), later);
    }

    [Fact]
    public void ACrashDumpGivesTheExceptionCodeAndAddress()
    {
        string game = Standin.Make("clean");
        string logs = Directory.CreateDirectory(Path.Combine(game, "GearGame", "Logs")).FullName;
        var dump = new MemoryStream();
        var writer = new BinaryWriter(dump);
        // Header: signature, version, one stream, its directory at 32; the exception stream at 44.
        writer.Write(0x504D444Du); writer.Write(0u); writer.Write(1u); writer.Write(32u);
        // Pads the header to 32 bytes, where the stream directory starts.
        writer.Write(new byte[16]);
        // The single directory entry gives type 6, size 32 and offset 44, the offset just after
        // this 12-byte entry.
        writer.Write(6u); writer.Write(32u); writer.Write(44u);
        // The exception stream holds a thread id and padding, then the record's code, flags,
        // nested record and address; the code and the address appear in hex in the title.
        writer.Write(0u); writer.Write(0u); writer.Write(0xC0000005u); writer.Write(0u); writer.Write(0ul); writer.Write(0x1A2Bul);
        File.WriteAllBytes(Path.Combine(logs, "crash.dmp"), dump.ToArray());

        var report = GameCrash.Find(game, Start, out _);

        Assert.Equal("Game crash 0xC0000005 at 0x1A2B", report!.Title);
    }

    [Fact]
    public async Task AnUpdateFailingItsChecksumIsRefusedAndRemoved()
    {
        using var server = new Standin.Server();
        string asset = "Gears3_Multipatch_Launcher_v9.0.0_Linux_x64.zip";
        File.WriteAllBytes(Path.Combine(server.Releases, asset), [1, 2, 3]);
        // The sums line uses the " *" marker and still matches the asset, so the failure comes
        // from the digest mismatch and not from a missing entry.
        File.WriteAllText(Path.Combine(server.Releases, "SHA256SUMS.txt"), new string('0', 64) + " *" + asset + "\n");
        var release = new LauncherUpdate.Release(new Version(9, 0), "", server.Url + "/releases/download/" + asset,
            server.Url + "/releases/download/SHA256SUMS.txt", asset);
        string exeDir = Directory.CreateDirectory(Path.Combine(Standin.Root, "launcher-" + Guid.NewGuid().ToString("N")[..8])).FullName;

        var refusal = await Assert.ThrowsAsync<InvalidDataException>(() => LauncherUpdate.DownloadAndStartAsync(release, exeDir, _ => { }));

        Assert.Equal("The downloaded update failed its SHA-256 check.", refusal.Message);
        // A refused download leaves neither .update.zip nor the .update folder beside exeDir.
        Assert.False(File.Exists(exeDir + ".update.zip"));
        Assert.False(Directory.Exists(exeDir + ".update"));
        // A copy with another AssetName has no line in the sums file and is refused with its own
        // message.
        var unlisted = await Assert.ThrowsAsync<InvalidDataException>(() => LauncherUpdate.DownloadAndStartAsync(release with { AssetName = "other.zip" }, exeDir, _ => { }));
        Assert.Equal("The release has no checksum for other.zip.", unlisted.Message);
    }

    [Fact]
    public void OnlyAPublishedReleaseWithThisPlatformsArchiveIsOffered()
    {
        string platform = "Linux_" + (RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64");
        // Builds a release JSON with the given tag and prerelease flag, one archive asset and a
        // SHA256SUMS asset.
        string Json(string tag, bool prerelease, string asset) => new JsonObject
        {
            ["tag_name"] = tag, ["prerelease"] = prerelease, ["body"] = "notes",
            ["assets"] = new JsonArray(
                new JsonObject { ["name"] = asset, ["browser_download_url"] = "https://example.invalid/a.zip" },
                new JsonObject { ["name"] = "SHA256SUMS.txt", ["browser_download_url"] = "https://example.invalid/sums" }),
        }.ToJsonString();

        // A -beta tag that is not flagged as a prerelease is still offered, and its version is
        // 2.1.0 without the suffix.
        var release = LauncherUpdate.Parse(Json("v2.1.0-beta", false, $"Gears3_Multipatch_Launcher_v2.1.0-beta_{platform}.zip"))!;
        Assert.Equal(new Version(2, 1, 0), release.Version);
        Assert.True(LauncherUpdate.IsNewer(release));
        // A release flagged as a prerelease is not parsed at all. An archive for another platform,
        // or an older version, is parsed but does not count as newer.
        Assert.Null(LauncherUpdate.Parse(Json("v2.1.0", true, $"Gears3_Multipatch_Launcher_v2.1.0_{platform}.zip")));
        Assert.False(LauncherUpdate.IsNewer(LauncherUpdate.Parse(Json("v2.1.0", false, "Gears3_Multipatch_Launcher_v2.1.0_Windows_x64.zip"))!));
        Assert.False(LauncherUpdate.IsNewer(LauncherUpdate.Parse(Json("v0.9.0", false, $"Gears3_Multipatch_Launcher_v0.9.0_{platform}.zip"))!));
    }

    [Fact]
    public void ThePadRaisesPressesOnceAndRepeatsHeldDirections()
    {
        var mapper = new PadMapper();
        var idle = new PadState();
        // A press fires once, and holding A gives nothing more; the idle step then releases it.
        Assert.Equal([PadAction.Accept], mapper.Step(idle with { A = true }, 100));
        Assert.Empty(mapper.Step(idle with { A = true }, 100));
        mapper.Step(idle, 100);

        var fired = new List<int>();
        // Each step counts as 100 ms. Holding Down from time 0 fires Next at once, then again at
        // 500, 600, 800 and 900.
        for (int time = 0; time <= 1000; time += 100)
            if (mapper.Step(idle with { Down = true }, 100).Contains(PadAction.Next)) fired.Add(time);
        Assert.Equal([0, 500, 600, 800, 900], fired);

        // With Up, Down and Left all held, the expected result is Previous alone.
        Assert.Equal([PadAction.Previous], mapper.Step(idle with { Up = true, Down = true, Left = true }, 100));
        Assert.Empty(mapper.Step(idle, 100));
        // Several new presses in one step come out in the order Back, PageNext, Right.
        Assert.Equal([PadAction.Back, PadAction.PageNext, PadAction.Right], mapper.Step(idle with { B = true, Rb = true, Right = true }, 100));
    }

    [Fact]
    public void AFailedApplyRestoresEveryFileAndARollbackRefusesLaterEdits()
    {
        string game = Standin.InstalledGame();
        string engine = Path.Combine(game, "GearGame", "Config", "GearEngine.ini");
        string script = Path.Combine(game, "Gears3_Start_Game.bat");
        string before = File.ReadAllText(engine);
        // The start script has no start line, so the apply fails and GearEngine.ini must come back
        // unchanged.
        File.WriteAllText(script, "@echo off\r\nrem no start line\r\n");

        var failure = Assert.Throws<InvalidOperationException>(() =>
            MultipatchBridge.ApplyGraphicsThroughMultipatch(game, new JsonObject { ["VSync"] = true }));
        Assert.StartsWith("Apply failed and was rolled back", failure.Message);
        Assert.Equal(before, File.ReadAllText(engine));

        // With a valid start line the apply succeeds. An edit to GearEngine.ini made afterwards
        // makes the rollback refuse.
        File.WriteAllText(script, "start \"\" GearGame.exe -FULLSCREEN -NOVSYNC -ResX=1280 -ResY=720 -language=INT\r\n");
        MultipatchBridge.ApplyGraphicsThroughMultipatch(game, new JsonObject { ["VSync"] = true });
        File.AppendAllText(engine, "; an edit after the apply\r\n");
        Assert.Throws<InvalidOperationException>(() => MultipatchBridge.RollbackSettingsThroughMultipatch(game));
    }

    [Fact]
    public void AnIniValueIsSetInItsOwnSectionOnly()
    {
        string text = "[A]\r\nKey=1\r\n\r\n[B]\r\nKey=2\r\n";

        // Key in B changes while Key in A stays. A new key in A goes after A's last key, and an
        // unknown section is appended after a blank line. The value $1 is written literally.
        Assert.Equal("[A]\r\nKey=1\r\n\r\n[B]\r\nKey=3\r\n", SettingsEngine.SetIniValue(text, "B", "Key", "3"));
        Assert.Equal("[A]\r\nKey=1\r\nOther=$1\r\n[B]\r\nKey=2\r\n", SettingsEngine.SetIniValue(text, "A", "Other", "$1"));
        Assert.Equal(text.TrimEnd() + "\r\n\r\n[C]\r\nKey=4\r\n", SettingsEngine.SetIniValue(text, "C", "Key", "4"));
        Assert.Equal("2", SettingsEngine.GetIniValue(text, "B", "Key"));
    }

    [Fact]
    public void ADeltaRebuildsShiftedAndChangedData()
    {
        byte[] before = new byte[64 * 1024];
        new Random(3).NextBytes(before);
        // The new data has 8 bytes inserted at the front and 100 zero bytes at offset 30000 of the
        // old data, so most of the old bytes appear shifted.
        byte[] after = [.. "inserted"u8.ToArray(), .. before[..30000], .. new byte[100], .. before[30000..]];

        byte[] delta = MultipatchInstaller.BuildDelta(before, after);
        string original = Path.Combine(Standin.Root, Guid.NewGuid().ToString("N"));
        File.WriteAllBytes(original, before);
        var output = new MemoryStream();
        MultipatchInstaller.ApplyDelta(new MemoryStream(delta), original, output);

        Assert.Equal(after, output.ToArray());
        // The delta stays under 1000 bytes for 64 KiB of data, so the shifted blocks are not
        // stored again in it.
        Assert.True(delta.Length < 1000);
        // A delta cut 5 bytes short ends in EndOfStreamException.
        Assert.Throws<EndOfStreamException>(() => MultipatchInstaller.ApplyDelta(new MemoryStream(delta[..^5]), original, new MemoryStream()));
    }

    [Fact]
    public void ATamperedSaveBackupIsRefusedBeforeAnythingChanges()
    {
        string game = Standin.Make("clean");
        string root = Path.Combine(Standin.Root, "backups-" + Guid.NewGuid().ToString("N")[..8]);
        string save = Path.Combine(game, "GearGame", "SaveData", "Checkpoint.sav");
        var backup = MultipatchBridge.BackupAllSaves(game, root);
        // The backup's copy is altered after the backup is made, and the live save gets different
        // text.
        File.WriteAllText(Path.Combine(backup.Directory, "Checkpoint.sav"), "tampered");
        File.WriteAllText(save, "current");

        // The restore is refused while the live save keeps its text, and the backup list still
        // holds a single entry.
        Assert.Throws<InvalidDataException>(() => MultipatchBridge.RestoreSaves(game, backup.Directory, root));

        Assert.Equal("current", File.ReadAllText(save));
        Assert.Single(MultipatchBridge.ListSaveBackups(root));
    }

    [Fact]
    public void TheSteamShortcutReplacesItsOwnEntryAndKeepsTheOthers()
    {
        // Merge with null existing data builds a new file. Latin1 maps each byte to one char, so
        // the text replace renames the entry without changing any other byte.
        byte[] first = SteamShortcut.Merge(null!, "/games/other", null!);
        byte[] renamed = Encoding.Latin1.GetBytes(Encoding.Latin1.GetString(first).Replace(SteamShortcut.AppName, "Another Game"));
        // Merging twice replaces this launcher's entry: the old path is gone, the new path is
        // quoted, and Another Game is kept.
        byte[] merged = SteamShortcut.Merge(SteamShortcut.Merge(renamed, "/old/launcher", null!), "/new/launcher", null!);

        string text = Encoding.Latin1.GetString(merged);
        Assert.Contains("Another Game", text);
        Assert.Contains("\"/new/launcher\"", text);
        Assert.DoesNotContain("/old/launcher", text);
        // Bytes that are not a shortcut file are refused.
        Assert.Throws<InvalidDataException>(() => SteamShortcut.Merge([1, 2, 3], "/x", null!));
    }

    [Fact]
    public void TheSettingsFileIsReloadedOnlyWhenItChanged()
    {
        string folder = Directory.CreateDirectory(Path.Combine(Standin.Root, "config-" + Guid.NewGuid().ToString("N")[..8])).FullName;
        var config = new LauncherConfig();
        config.Save(folder);

        // Right after Save, Reload sees no change and returns false.
        Assert.False(config.Reload(folder));
    }

    [Fact]
    public void TheLanguageTableKeepsQuotedCommasAndLineBreaks()
    {
        var rows = L.ParseCsv("\uFEFFen,de\r\nEnglish,Deutsch\r\n\"Yes, now\",\"Ja, \"\"jetzt\"\"\nneu\"\r\n");

        Assert.Equal(["en", "de"], rows[0]);
        Assert.Equal(["Yes, now", "Ja, \"jetzt\"\nneu"], rows[2]);
        Assert.Equal(3, rows.Count);
    }

    [Fact]
    public void CrashTextIsScrubbedOfIdentity()
    {
        // The input covers a 17-digit Steam id, an IPv4 address, a quoted path with a space, a
        // bare path and the current user name.
        string text = Telemetry.Scrub($"76561197960287930 at 192.168.1.20 in 'C:\\My Games\\a' and D:\\Games\\x.exe for {Environment.UserName}");

        Assert.Equal("<steamid> at <ip> in '<path>' and <path> for <user>", text);
    }

    [Fact]
    public void SkipIntroMarksOnlyTheMovieSectionAndIsUndone()
    {
        string text = "[Engine]\r\n+StartupMovies=Open_Logos\r\n[FullScreenMovie]\r\n+StartupMovies=Open_Logos\r\n";

        string skipped = IntroSettings.Transform(text, true);

        // Only the line in FullScreenMovie gets the ;JacintoSkipIntro: prefix. Applying it again
        // changes nothing, and false removes the prefix exactly.
        Assert.Equal("[Engine]\r\n+StartupMovies=Open_Logos\r\n[FullScreenMovie]\r\n;JacintoSkipIntro:+StartupMovies=Open_Logos\r\n", skipped);
        Assert.Equal(skipped, IntroSettings.Transform(skipped, true));
        Assert.Equal(text, IntroSettings.Transform(skipped, false));
    }

    [Fact]
    public void TheGameIsFoundUpToFourFoldersAbove()
    {
        string game = Standin.Make("clean");
        string four = Directory.CreateDirectory(Path.Combine(game, "a", "b", "c", "d")).FullName;

        // A game four folders up still resolves, while a fifth level and a blank path give null.
        Assert.Equal(game, GameLayout.ResolveGameDir(four));
        Assert.Null(GameLayout.ResolveGameDir(Directory.CreateDirectory(Path.Combine(four, "e")).FullName));
        Assert.Null(GameLayout.ResolveGameDir(" "));
    }

    [Fact]
    public void FailuresAreShownWithAdviceAndOnlyBugsAreReported()
    {
        Exception? shown = null;
        var before = LauncherDiagnostics.ErrorShown;
        // ErrorShown is a static hook, so it is swapped to capture the shown error and put back in
        // finally.
        LauncherDiagnostics.ErrorShown = (_, error) => shown = error;
        try
        {
            var blocked = new IOException("Could not open wsock32.dll");
            LauncherDiagnostics.Error("Install", blocked);

            // An IOException that names wsock32.dll is shown as antivirus advice that wraps the
            // original exception.
            Assert.StartsWith("Your antivirus program most likely blocked", shown!.Message);
            Assert.Same(blocked, shown.InnerException);
        }
        finally { LauncherDiagnostics.ErrorShown = before; }
        // A UserActionException is not reported, while a NullReferenceException is.
        Assert.False(LauncherDiagnostics.Reportable(new UserActionException("Close the game.")));
        Assert.True(LauncherDiagnostics.Reportable(new NullReferenceException()));
    }

    [Fact]
    public void OnlyAFolderNamedFor112WithoutAnInstallationIsWarnedAbout()
    {
        // The folder is named "Jacinto 1.1.2" plus a suffix. "Jacinto 1.1.21" does not match, and
        // after an install the warning no longer applies.
        string game = Standin.Make("clean", Path.Combine(Standin.Root, "Jacinto 1.1.2-" + Guid.NewGuid().ToString("N")[..8]));

        Assert.True(MultipatchInstaller.NamedOneOneTwo(game));
        Assert.False(MultipatchInstaller.NamedOneOneTwo(Path.Combine(Standin.Root, "Jacinto 1.1.21")));
        MultipatchInstaller.Install(game, Standin.PatchSet.Value, Standin.ExeDir, _ => { }, createShortcut: false);
        Assert.False(MultipatchInstaller.NamedOneOneTwo(game));
    }

    [Fact]
    public void TheGamepadFormLeavesStockBindingsAsKeyboard()
    {
        byte[] keyboard = Convert.FromHexString("0700000045736361706500" + "00" + "212BB0000000000000" + "1616180D00812D01DB29");

        // ToGamepad changes the array in place, and the asserts read that same array.
        InputProfile.ToGamepad(keyboard);

        Assert.True(InputProfile.IsGamepad(keyboard));
        // The trailing bytes stay unchanged after the conversion.
        Assert.EndsWith("212BB0000000000000" + "1616180D00812D01DB29", Convert.ToHexString(keyboard));
    }

    [Fact]
    public void HdTextureCapsRiseOnlyWhereThePackServesThem()
    {
        string game = Standin.Make("clean");
        string content = Path.Combine(game, "GearGame", "Content");
        // Only the first texture pack phase is marked installed, with version 1.3.
        File.WriteAllText(Path.Combine(content, "HD_TexturePack_Phase1.version"), "1.3\n");
        string engine = Path.Combine(game, "GearGame", "Config", "GearEngine.ini");

        HdTextureCaps.Apply(game, Standin.Documents, "1");

        string text = File.ReadAllText(engine);
        Assert.Contains("TEXTUREGROUP_Character=(MinLODSize=256,MaxLODSize=4096,LODBias=1)", text);
        // World groups also need the second phase.
        Assert.Contains("TEXTUREGROUP_World=(MinLODSize=256,MaxLODSize=1024,LODBias=1)", text);
        Assert.Contains("TEXTUREGROUP_WorldSpecular=(MinLODSize=256,MaxLODSize=512,LODBias=1)", text);
    }

    [Fact]
    public void CheatHotkeysKeepTheFilesEncoding()
    {
        string game = Standin.Make("patched");
        string input = Path.Combine(game, "GearGame", "Config", "GearInput.ini");
        // The file is rewritten as UTF-16 little-endian with its FF FE mark.
        File.WriteAllBytes(input, [0xFF, 0xFE, .. Encoding.Unicode.GetBytes(File.ReadAllText(input))]);

        // Turning the hotkeys off comments out the God binding with ";", and the file keeps its
        // mark and encoding.
        CheatKeys.Set(game, null, false);

        byte[] bytes = File.ReadAllBytes(input);
        Assert.Equal([0xFF, 0xFE], bytes[..2]);
        Assert.Contains(";Bindings=(Name=\"G\",Command=\"God\")", Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2));
        Assert.False(CheatKeys.On(game, null));
    }

    [Fact]
    public void OnlyMoviesAbove4GiBAreTooLarge()
    {
        string game = Standin.Make("clean");
        string movies = Directory.CreateDirectory(Path.Combine(game, "GearGame", "Movies")).FullName;
        // A movie of exactly 4 GiB is allowed and one byte more is flagged; the upper-case .BIK
        // extension still counts.
        using (var exact = File.Create(Path.Combine(movies, "Exact.bik"))) exact.SetLength(4294967296L);
        using (var over = File.Create(Path.Combine(movies, "OVER.BIK"))) over.SetLength(4294967297L);

        Assert.Equal(["OVER.BIK"], PreLaunchCheck.OversizeMovies(game));
    }

    [Fact]
    public void SubtitleFontsFollowTheLanguage()
    {
        // chn takes both fonts from extra. rus with big has no first source and patch as the
        // second, and FontName gives Stock for RUS with big. INT with default uses original and
        // patch.
        Assert.Equal(("extra/WarfareFonts_cn.upk", "extra/WarfareFonts2x_cn.upk"), SubtitleFonts.Sources("chn", "default", false));
        Assert.Equal((null, "patch"), SubtitleFonts.Sources("rus", "big", false));
        Assert.Equal(SubtitleFonts.Stock, SubtitleFonts.FontName("RUS", "big", false));
        Assert.Equal(("original", "patch"), SubtitleFonts.Sources("INT", "default", false));
    }

    [Fact]
    public void GameLanguagesAddTheCodesFoundOnDisk()
    {
        string game = Standin.Make("clean");
        // Of the three folders, only fra is added, as FRA after the Known list; esm and LONG are
        // not added.
        foreach (string code in new[] { "fra", "esm", "LONG" }) Directory.CreateDirectory(Path.Combine(game, "GearGame", "Localization", code));

        var all = GameLanguages.All(game);

        Assert.Equal(GameLanguages.Known, all[..GameLanguages.Known.Length]);
        Assert.Equal(["FRA"], all[GameLanguages.Known.Length..].Select(item => item.Code));
        // Code trims the input, drops the hyphen and the digit, and upper-cases the rest, so "
        // f-r4a " becomes FRA.
        Assert.Equal("FRA", GameLanguages.Code(" f-r4a "));
    }
}
