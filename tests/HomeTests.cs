/*
 * Drives the launcher's main window headlessly through the Ui helpers and checks what each Home
 * action leaves on screen and on disk: save backups, network mode, config values, logs and patch
 * files. Most tests build a game folder with Standin, open a window with Ui.Window, click a button
 * and then poll with Ui.Until, because launching, installing and updating finish asynchronously.
 * WaitForTheGame is shared by the tests that launch the game. It waits for the game to start and
 * then to exit, so later asserts see the state left after the run. Tests that set environment
 * variables or replace the packaged patchset undo that in finally blocks, since those changes are
 * visible to every test in the same process.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Xunit;

namespace BriroVex.Tests;

/// <summary>Home and the two play buttons, on the stand-in game and hosts.</summary>
public class HomeTests
{
    /// <summary>
    /// Text and buttons are searched in whatever control PageHost currently holds, so asserts
    /// follow page changes instead of keeping a stale control.
    /// </summary>
    private static Control Page(MainWindow window) => (Control)window.PageHost.Content!;

    /// <summary>
    /// Returns only after a full game run. It first waits until the game runs or the error bar
    /// shows, and fails with the error text as its message if the bar showed. It then checks that
    /// Offline is disabled while the game runs, and finally waits until the game is gone and the
    /// button is enabled again. The disabled check must sit between the two waits, because the
    /// button re-enables after exit.
    /// </summary>
    private static async Task WaitForTheGame(MainWindow window)
    {
        await Ui.Until(() => GameLayout.GameRunning() || window.ErrorBar.IsVisible);
        Assert.False(window.ErrorBar.IsVisible, window.ErrorText.Text);
        Assert.False(window.PlayOfflineButton.IsEnabled);
        await Ui.Until(() => !GameLayout.GameRunning() && window.PlayOfflineButton.IsEnabled);
    }

    [AvaloniaFact]
    public async Task PlayOfflineStartsTheGameAfterABackup()
    {
        string game = Standin.InstalledGame();
        // The preferred mode starts as Steam, so the later assert shows that playing Offline
        // rewrote it.
        var window = Ui.Window(game, config => { config.PlayerName = "Marcus"; config.PreferredConfigurationMode = "Steam"; });
        string backups = Path.Combine(Standin.Root, "home", ".local", "share", "GOW3BriroVex", "save-backups");
        // The backup folder may not exist before the first backup, so the count then starts at
        // zero.
        int before = Directory.Exists(backups) ? Directory.GetDirectories(backups, "saves-*").Length : 0;

        Ui.Click(window.PlayOfflineButton);
        await WaitForTheGame(window);

        // Exactly one new saves-* folder shows that a backup was taken for this launch.
        Assert.Equal(before + 1, Directory.GetDirectories(backups, "saves-*").Length);
        Assert.Equal("Offline", NetworkMode.Read(game).Describe());
        Assert.Contains("PlayerName=Marcus", File.ReadAllText(PlayerIdentity.SeraIni(game)));
        // Launch.log in the game folder shows that the -language=INT argument reached the game.
        Assert.Contains("-language=INT", File.ReadAllText(Path.Combine(game, "GearGame", "Logs", "Launch.log")));
        Assert.Equal("Offline", LauncherConfig.Load(Standin.ExeDir).PreferredConfigurationMode);
        // The primary style follows the mode that was last played, here Offline.
        Assert.True(window.PlayOfflineButton.Classes.Contains("primary"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task PlayOnSteamNeedsTheSteamClient()
    {
        string game = Standin.InstalledGame();
        // The game starts in Offline mode, so a successful Steam play has to switch the mode to
        // Steam.
        NetworkMode.Apply(game, "Offline");
        var window = Ui.Window(game);

        // Without a running Steam client, the play is refused with an error and the Steam button
        // stays usable for a retry.
        await window.Play("Steam");
        await Ui.Until(() => window.ErrorBar.IsVisible);
        Assert.Equal("Steam is not running.", window.ErrorText.Text);
        Assert.True(window.PlaySteamButton.IsEnabled);
        // The bar is closed first so that the error check in WaitForTheGame starts from a hidden
        // bar.
        Ui.Click(Ui.Button(window.ErrorBar, "Close"));

        // The client started here is shut down with -shutdown in finally, even when the launch
        // fails, so it does not outlive the test.
        using var steam = Process.Start("steam")!;
        try
        {
            // The second click waits until the client can be detected.
            await Ui.Until(GameRunner.IsSteamClientRunning);
            Ui.Click(window.PlaySteamButton);
            await WaitForTheGame(window);
        }
        finally { Standin.Run("steam", ["-shutdown"]); }

        Assert.Equal("Steam", NetworkMode.Read(game).Describe());
        // A finished Steam play hides NewBadge and stores JacintoNetSeen in the saved config.
        Assert.False(window.NewBadge.IsVisible);
        Assert.NotNull(LauncherConfig.Load(Standin.ExeDir).JacintoNetSeen);
        window.Close();
    }

    [AvaloniaFact]
    public async Task DiscordShowsTheRunningGame()
    {
        // A fresh file name per run keeps records from earlier runs from satisfying the asserts.
        string record = Path.Combine(Standin.Root, "discord-" + Guid.NewGuid().ToString("N")[..8] + ".jsonl");
        using var discord = Process.Start("python3", [Path.Combine(Standin.Repo, "stubs", "discord.py"), "--record", record])!;
        try
        {
            // The window opens only once discord-ipc-0 exists under the run folder, so the
            // launcher can connect when the game starts.
            await Ui.Until(() => File.Exists(Path.Combine(Standin.Root, "run", "discord-ipc-0")));
            var window = Ui.Window(Standin.InstalledGame());
            Ui.Click(window.PlayOfflineButton);
            await WaitForTheGame(window);

            // SET_ACTIVITY arrives in the record asynchronously, so it is polled; client_id and
            // the log line are checked only after that.
            await Ui.Until(() => File.Exists(record) && File.ReadAllText(record).Contains("SET_ACTIVITY"));
            Assert.Contains("\"client_id\"", File.ReadAllText(record));
            Assert.Contains("Discord presence: set to", File.ReadAllText(LauncherDiagnostics.LatestLog()!));
            window.Close();
        }
        finally { discord.Kill(); }
    }

    [AvaloniaFact]
    public async Task AGameCrashIsReportedOnHomeAfterTheGameExits()
    {
        var window = Ui.Window(Standin.InstalledGame());
        // The variable is set before the click so the launched game process inherits it. It is
        // cleared in finally because environment variables are shared by the whole test process.
        Environment.SetEnvironmentVariable("STANDIN_GAME_CRASH", "1");
        try
        {
            Ui.Click(window.PlayOfflineButton);
            await WaitForTheGame(window);
        }
        finally { Environment.SetEnvironmentVariable("STANDIN_GAME_CRASH", null); }

        // The crash report reaches Home only after the game has exited, so it is polled after
        // WaitForTheGame ends.
        await Ui.Until(() => Ui.Shows(Page(window), "THE GAME CRASHED"));
        Assert.True(Ui.Shows(Page(window), "Critical: appError called: stand-in crash"));
        // The time of the crash check is saved in the config.
        Assert.NotNull(LauncherConfig.Load(Standin.ExeDir).GameCrashCheckedUtc);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheMultipatchInstallsFromHomeWithItsLog()
    {
        // A clean game has neither mode ready, and the status line says so before the install.
        string game = Standin.Make("clean");
        var window = Ui.Window(game);
        Assert.True(Ui.Shows(Page(window), "Offline unavailable • Steam/JacintoNet unavailable"));

        Ui.Click(Ui.Button(Page(window), "Install the Multipatch"));
        // The install counts as finished when an Uninstall the Multipatch button appears among the
        // page's logical descendants.
        await Ui.Until(() => Page(window).GetLogicalDescendants().OfType<Button>().Any(button => button.Content as string == "Uninstall the Multipatch"));

        Assert.True(MultipatchInstaller.Managed(game));
        // The install log stays shown on the page, and the status line now reports both modes
        // ready.
        Assert.True(Ui.Shows(Page(window), "Installing the launcher..."));
        Assert.True(Ui.Shows(Page(window), "Offline ready • Steam/JacintoNet ready"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheMultipatchUpdatesFromHome()
    {
        string game = Standin.InstalledGame();
        string patched = Standin.Make("patched");
        // The patched layout gets a new readme.txt and is built into a patchset from clean to
        // patched. The readme's text later shows whether the update reached the game.
        File.WriteAllText(Path.Combine(patched, "tools", "multipatch", "readme.txt"), "Newer.\n");
        string newer = Path.Combine(Standin.Root, Guid.NewGuid().ToString("N") + ".jcpatch");
        MultipatchInstaller.BuildPatchset(Standin.Make("clean"), patched, newer);
        string packaged = Path.Combine(Standin.ExeDir, MultipatchInstaller.PatchsetName);
        // The Update button installs this packaged copy next to the launcher. The finally block
        // copies Standin.PatchSet.Value back so later tests get the usual patchset.
        File.Copy(newer, packaged, true);
        try
        {
            var window = Ui.Window(game);
            Ui.Click(Ui.Button(Page(window), "Update the Multipatch"));
            await Ui.Until(() => Ui.Shows(Page(window), "Multipatch updated."));

            Assert.Equal("Newer.\n", File.ReadAllText(Path.Combine(game, "tools", "multipatch", "readme.txt")));
            window.Close();
        }
        finally { File.Copy(Standin.PatchSet.Value, packaged, true); }
    }

    [AvaloniaFact]
    public async Task TheMultipatchUninstallsFromHomeOnlyOnceConfirmed()
    {
        string game = Standin.Make("tool");
        // The Multipatch is installed directly and Steam mode is applied, so the uninstall also
        // has to reset the network mode.
        MultipatchInstaller.Install(game, Standin.PatchSet.Value, Standin.ExeDir, _ => { }, createShortcut: false);
        NetworkMode.Apply(game, "Steam");
        var window = Ui.Window(game);

        Ui.Click(Ui.Button(Page(window), "Uninstall the Multipatch"));
        // Declining the confirmation leaves the identity file in place, which shows nothing was
        // removed.
        await Ui.Answer(window, false);
        Assert.True(File.Exists(MultipatchInstaller.IdentityPath(game)));

        Ui.Click(Ui.Button(Page(window), "Uninstall the Multipatch"));
        await Ui.Answer(window, true);
        await Ui.Until(() => Ui.Shows(Page(window), "Uninstall complete."));

        Assert.False(File.Exists(MultipatchInstaller.IdentityPath(game)));
        // After the uninstall the mode reads LAN, not the Steam mode applied before.
        Assert.Equal("LAN", NetworkMode.Read(game).Describe());
        window.Close();
    }

    [AvaloniaFact]
    public async Task MissingDirectXIsOfferedAndInstalledBeforeTheLaunch()
    {
        string prefix = Path.Combine(Standin.Root, "prefix-" + Guid.NewGuid().ToString("N")[..8]);
        // The Wine prefix has an empty system32, so both DirectX files are missing and are listed
        // in the overlay before the game starts.
        string system = Directory.CreateDirectory(Path.Combine(prefix, "drive_c", "windows", "system32")).FullName;
        var window = Ui.Window(Standin.InstalledGame(), config => config.WinePrefix = prefix);

        Ui.Click(window.PlayOfflineButton);
        await Ui.Until(() => Ui.Shows(window.OverlayCard, "D3DCOMPILER_43.dll, d3dx9_43.dll"));
        // Accepting installs both files into the prefix and lets the launch continue.
        await Ui.Answer(window, true);
        await WaitForTheGame(window);

        Assert.True(File.Exists(Path.Combine(system, "D3DCOMPILER_43.dll")));
        Assert.True(File.Exists(Path.Combine(system, "d3dx9_43.dll")));
        window.Close();
    }

    [AvaloniaFact]
    public async Task OversizeMoviesWarnBeforeTheLaunchUntilTurnedOff()
    {
        string game = Standin.InstalledGame();
        string movies = Directory.CreateDirectory(Path.Combine(game, "GearGame", "Movies")).FullName;
        // The movie is set to 4294967297 bytes, one byte over 4 GiB, which is the smallest size
        // the oversize check flags.
        using (var movie = File.Create(Path.Combine(movies, "Tower_Outro.bik"))) movie.SetLength(4294967297L);
        var window = Ui.Window(game);

        // Play is not awaited yet because it waits on the overlay answer; it is awaited after the
        // answer.
        var playing = window.Play("Offline");
        await Ui.Until(() => Ui.Shows(window.OverlayCard, "Tower_Outro.bik"));
        // Ticking the box and then declining stops this launch and saves HideHdMoviesWarning for
        // later launches.
        Ui.Find<CheckBox>(window.OverlayCard).IsChecked = true;
        await Ui.Answer(window, false);
        await playing;

        Assert.False(GameLayout.GameRunning());
        Assert.True(LauncherConfig.Load(Standin.ExeDir).HideHdMoviesWarning);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TelemetryReachesTheStandInServer()
    {
        using var server = new Standin.Server();
        // Every endpoint set by these variables points at the local server, so all telemetry lands
        // in server.Recorded.
        var variables = new Dictionary<string, string>
        {
            ["JACINTO_SENTRY_DSN"] = $"http://key@127.0.0.1:{server.Port}/1",
            ["JACINTO_APTABASE_KEY"] = "A-EU-0000000000",
            ["JACINTO_APTABASE_URL"] = server.Url,
            ["JACINTO_PRESENCE_URL"] = server.Url + "/presence",
        };
        foreach (var (name, value) in variables) Environment.SetEnvironmentVariable(name, value);
        try
        {
            var window = Ui.Window(Standin.InstalledGame());
            // The player count on Home is fetched from the presence endpoint.
            await Ui.Until(() => Ui.Shows(Page(window), "1 players online"));
            Ui.Click(window.PlayOfflineButton);
            await WaitForTheGame(window);
            window.Close();

            // The launch event and the presence leave are sent around the close, so both are
            // polled; the sentry record is awaited on its own.
            await Ui.Until(() => server.Recorded.Contains("\"eventName\": \"game_launch\"") && server.Recorded.Contains("\"leave\": true"));
            await Ui.Until(() => server.Recorded.Contains("\"kind\": \"sentry\""));
            Assert.Contains("\"key\": \"A-EU-0000000000\"", server.Recorded);
        }
        finally
        {
            // Stopping telemetry and clearing the variables keeps later tests from sending to a
            // server that has already been disposed.
            Telemetry.Stop();
            foreach (var name in variables.Keys) Environment.SetEnvironmentVariable(name, null);
        }
    }

    [AvaloniaFact]
    public async Task ALauncherUpdateIsDownloadedCheckedAndStarted()
    {
        using var server = new Standin.Server();
        string record = Path.Combine(Standin.Root, "incoming-" + Guid.NewGuid().ToString("N")[..8] + ".txt");
        // The asset name carries this machine's architecture, because an archive for another
        // platform is not offered.
        string asset = "Gears3_Multipatch_Launcher_v9.0.0_Linux_" + (RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64") + ".zip";
        using (var zip = ZipFile.Open(Path.Combine(server.Releases, asset), ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("Launcher/GoW3Jacinto_Launcher").Open()))
            writer.Write($"#!/bin/sh\necho \"$@\" > '{record}'\n");
        // The sums line is lowercase hex, then two spaces, then the asset name. It matches the
        // zip, so the checksum check passes.
        File.WriteAllText(Path.Combine(server.Releases, "SHA256SUMS.txt"), Standin.Hash(Path.Combine(server.Releases, asset)).ToLowerInvariant() + "  " + asset + "\n");
        File.WriteAllText(Path.Combine(server.Releases, "notes.txt"), "Stand-in release notes.");
        Environment.SetEnvironmentVariable("JACINTO_RELEASES_URL", server.Url + "/releases/latest");
        // The archive is unpacked into the launcher folder's path plus .update, and the finally
        // block removes that folder.
        string incoming = Standin.ExeDir + ".update";
        try
        {
            // No game folder is given; the update offer appears without one.
            var window = Ui.Window(null);
            bool closed = false;
            window.Closed += (_, _) => closed = true;
            await Ui.Until(() => Ui.Shows(Page(window), "Stand-in release notes."));

            Ui.Click(Ui.Button(Page(window), "Update now"));
            // The update runs the new launcher and closes this window, so the test waits for both
            // the record and the Closed event.
            await Ui.Until(() => File.Exists(record) && closed);

            // The new launcher receives --finish-update with this process's id and path.
            Assert.Equal($"--finish-update {Environment.ProcessId} {Environment.ProcessPath}\n", File.ReadAllText(record));
            Assert.True(File.Exists(Path.Combine(incoming, "GoW3Jacinto_Launcher")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("JACINTO_RELEASES_URL", null);
            if (Directory.Exists(incoming)) Directory.Delete(incoming, true);
        }
    }

    [AvaloniaFact]
    public void TheSetupGuideHidesAndComesBackFromSettings()
    {
        // HideSetupGuide is forced off so the guide shows at start.
        var window = Ui.Window(null, config => config.HideSetupGuide = false);
        Assert.True(Ui.Shows(Page(window), "SETUP GUIDE"));

        Ui.Click(Ui.Button(Page(window), "Hide the guide"));
        Assert.False(Ui.Shows(Page(window), "SETUP GUIDE"));
        Assert.True(LauncherConfig.Load(Standin.ExeDir).HideSetupGuide);

        // The Show install guide button in the General settings brings the guide back on Home.
        Ui.Click(Ui.Button(Ui.General(window), "Show install guide"));
        Assert.True(Ui.Shows(Page(window), "SETUP GUIDE"));
        window.Close();
    }

    [AvaloniaFact]
    public void TheTelemetryNoticeCanTurnTheReportsOff()
    {
        // With TelemetryNoticeShown false, Home shows the PRIVACY notice.
        var window = Ui.Window(null, config => config.TelemetryNoticeShown = false);
        Assert.True(Ui.Shows(Page(window), "PRIVACY"));

        Ui.Click(Ui.Button(Page(window), "Turn them off"));

        // Turning reports off saves TelemetryEnabled as false and TelemetryNoticeShown as true,
        // hides the notice and unchecks TelemetryCheck.
        var saved = LauncherConfig.Load(Standin.ExeDir);
        Assert.False(saved.TelemetryEnabled);
        Assert.True(saved.TelemetryNoticeShown);
        Assert.False(Ui.Shows(Page(window), "PRIVACY"));
        Assert.False(Ui.Named<CheckBox>(Ui.General(window), "TelemetryCheck").IsChecked);
        window.Close();
    }
}
