/*
 * Drives Home and the launch of the game. Play checks the movie files and DirectX, starts the game
 * in a mode off the UI thread and marks the launch as under way. A one-second timer feeds whether
 * the game runs into the launch lifecycle, and once a launch is no longer busy it looks for a
 * crash report. Home is rebuilt from fields such as the crash, the available update, the online
 * count and the Multipatch log: removing the cached "home" page makes the next ShowPage build it
 * again. Multipatch work runs off the UI thread, posts its log lines back, then rebuilds every
 * page.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace BriroVex;

/// <summary>
/// Home and play: starting the game in either mode and what happens around a launch, the state of
/// both modes, the Multipatch's install, update and uninstall, and the notices shown on Home.
/// </summary>
public partial class MainWindow
{
    private readonly LaunchLifecycle launch = new();
    /// <summary>
    /// Ticks every second from StartHome on, and is stopped when the window really closes.
    /// </summary>
    private DispatcherTimer? launchTimer;
    /// <summary>
    /// The start of the crash search when no earlier check time is saved.
    /// </summary>
    private DateTime launchedUtc;
    /// <summary>True from a launch until the game has exited, or was never seen before the deadline.</summary>
    private bool awaitingExit;
    /// <summary>
    /// Set the first time the game is seen running after a launch, so the launcher's memory is
    /// released only once per launch.
    /// </summary>
    private bool gameUp;
    /// <summary>
    /// Shows the setup guide on the next Home build even when the settings hide it.
    /// </summary>
    private bool guideRequested;
    private GameCrash.Report? crash;
    private LauncherUpdate.Release? update;
    private string? online;
    /// <summary>
    /// Kept outside the page so the log survives Home being rebuilt; logBlock points at the block
    /// of the latest build.
    /// </summary>
    private string multipatchLog = "";
    private SelectableTextBlock? logBlock;

    private void StartHome()
    {
        UpdatePlayButtons();
        launchTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => ObserveGame());
        launchTimer.Start();
        // The folder name warning is skipped once the warnings file exists.
        if (!File.Exists(warningsFile) && gameDir is not null && MultipatchInstaller.NamedOneOneTwo(gameDir))
            App.Message(L.T("This game folder is named for Jacinto 1.1.2, which the Multipatch does not support: it needs Jacinto 1.1.1. If the game is 1.1.1, rename the folder. To stop start-up warnings, create the file below."));
        // Both checks run without being awaited; each rebuilds Home only when it has something to
        // show.
        _ = CheckOnlineAsync();
        _ = CheckUpdateAsync();
    }

    private async Task CheckOnlineAsync()
    {
        if (await Telemetry.OnlineAsync() is not { } players) return;
        online = L.F("{0} players online", players.Online);
        RebuildHome();
    }

    private async Task CheckUpdateAsync()
    {
        if (await LauncherUpdate.LatestAsync() is not { } release || !LauncherUpdate.IsNewer(release)) return;
        update = release;
        RebuildHome();
    }

    /// <summary>Builds Home again, at once when it is on show.</summary>
    private void RebuildHome()
    {
        // Without the cached page, the next ShowPage("home") builds it again; when another page is
        // on show, that happens when Home is next chosen.
        pages.Remove("home");
        if (current == "home") ShowPage("home");
    }

    private void SaveConfig()
    {
        try { config.Save(exeDir); }
        catch (Exception ex) { LauncherDiagnostics.Error("Settings save failed", ex); }
    }

    private void ShowGuide()
    {
        guideRequested = true;
        pages.Remove("home");
        ShowPage("home");
    }

    private void PlayOffline_Click(object? sender, RoutedEventArgs e) => _ = Play("Offline");

    private void PlaySteam_Click(object? sender, RoutedEventArgs e) => _ = Play("Steam");

    /// <summary>
    /// The buttons stay disabled while a launch is under way or the game runs. The mode last played
    /// is the primary one, and Steam's NEW badge goes once JacintoNet was tried.
    /// </summary>
    private void UpdatePlayButtons()
    {
        // Both buttons share one enabled state, so only one launch can be under way.
        PlayOfflineButton.IsEnabled = PlaySteamButton.IsEnabled = !launch.Busy;
        PlayOfflineButton.Classes.Set("primary", config.PreferredConfigurationMode == "Offline");
        PlaySteamButton.Classes.Set("primary", config.PreferredConfigurationMode == "Steam");
        // Only ever hidden locally, so the collapsed sidebar's style can still hide it.
        if (config.JacintoNetSeen is not null) NewBadge.IsVisible = false;
    }

    /// <summary>Checks before the launch, then starts the game in the mode off the UI thread.</summary>
    internal async Task Play(string mode)
    {
        // Guards against a second click landing before the first launch has set the busy state.
        if (launch.Busy) return;
        if (gameDir is null)
        {
            ShowError(L.T("Game launch failed"), L.T("The game was not found. Choose the game folder in Settings > General."));
            return;
        }
        // The folder is copied once, so every later step and the background start use the same
        // folder.
        string game = gameDir;
        var movies = PreLaunchCheck.OversizeMovies(game);
        if (movies.Length > 0 && !config.HideHdMoviesWarning)
        {
            var stop = new CheckBox { Content = L.T("Don't show this warning again") };
            bool play = await Ask(L.T("MOVIE FILES TOO LARGE"),
                L.F("The game stops at movie files larger than 4 GB: {0}. The HD Movies Pack has files that fit: {1}", string.Join(", ", movies), PreLaunchCheck.HdMoviesUrl),
                L.T("Play anyway"), stop);
            // The box is honoured even when the player then declines to play.
            if (stop.IsChecked == true)
            {
                config.HideHdMoviesWarning = true;
                SaveConfig();
            }
            if (!play) return;
        }
        if (GameRunner.MissingDirectX(game, config) is { } missing
            && await ConfirmAsync(L.T("DIRECTX"), L.F("The game needs {0}, which the Windows compatibility layer does not have. Install it now?", missing), L.T("Install DirectX")))
        {
            try
            {
                // A false result means the installer found no winetricks; an exception is logged
                // and the launch stops without a dialog.
                if (!await Task.Run(() => GameRunner.InstallDirectX(config)))
                {
                    ShowError(L.T("DirectX was not installed"), L.T("winetricks was not found. Install winetricks, then try again."));
                    return;
                }
            }
            catch (Exception ex)
            {
                LauncherDiagnostics.Error("DirectX installation failed", ex);
                return;
            }
        }
        // The launch is marked busy and the mode saved before the game starts, so a failed start
        // still makes this mode the primary button.
        launch.Begin(DateTime.UtcNow);
        launchedUtc = DateTime.UtcNow;
        awaitingExit = true;
        gameUp = false;
        config.PreferredConfigurationMode = mode;
        // Recorded only on the first Steam launch, with the launcher's version at that time; this
        // hides the NEW badge for good.
        if (mode == "Steam") config.JacintoNetSeen ??= LauncherUpdate.Current.ToString();
        SaveConfig();
        UpdatePlayButtons();
        try
        {
            await Task.Run(() => MultipatchBridge.StartGame(game, mode, config.BackupSaveOnLaunch));
            Telemetry.Track("game_launch", "mode", mode);
        }
        catch (Exception ex)
        {
            // Clearing awaitingExit here keeps ObserveGame from running the crash check for a
            // launch that never started.
            launch.Failed();
            awaitingExit = false;
            UpdatePlayButtons();
            LauncherDiagnostics.Error("Game launch failed", ex);
        }
    }

    /// <summary>Runs every second: follows the game, and looks for a crash once it has exited.</summary>
    private void ObserveGame()
    {
        bool running = GameLayout.GameRunning();
        launch.Observe(running, DateTime.UtcNow);
        // The game counts as up at the first tick that sees it running after a launch.
        if (running && awaitingExit && !gameUp)
        {
            gameUp = true;
            LauncherMemory.Release();
        }
        // awaitingExit is cleared before AfterGame, so one launch leads to one crash check.
        if (awaitingExit && !launch.Busy)
        {
            awaitingExit = false;
            AfterGame();
        }
        UpdatePlayButtons();
    }

    private void AfterGame()
    {
        DiscordPresence.Stop();
        if (gameDir is null) return;
        try
        {
            // The search starts at the last check time, or at the launch when none is saved, and
            // the newest time seen is saved so a report is not found twice.
            var report = GameCrash.Find(gameDir, config.GameCrashCheckedUtc ?? launchedUtc, out var seen);
            config.GameCrashCheckedUtc = seen;
            SaveConfig();
            if (report is null) return;
            crash = report;
            Telemetry.CaptureGameCrash(report);
            // Home is rebuilt and shown at once, so the crash card appears even when another page
            // was open.
            pages.Remove("home");
            ShowPage("home");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LauncherDiagnostics.Error("Game crash check failed", ex);
        }
    }

    private Control Home()
    {
        string? game = gameDir;
        // Each mode's readiness comes from trying its launch checks: any exception makes it
        // unavailable, with the reason logged.
        bool Ready(string mode)
        {
            // Steam counts as ready without its client running; the launch itself checks that.
            try { MultipatchBridge.ValidateLaunch(game!, mode, requireSteamClient: false); return true; }
            catch (Exception reason) { LauncherDiagnostics.Info($"{mode} unavailable: {reason.Message}"); return false; }
        }
        var status = MultipatchBridge.BuildModeStatus(game is not null && Ready("Offline"), game is not null && Ready("Steam"));

        var headline = new TextBlock { Text = L.T(status.Headline), TextWrapping = TextWrapping.Wrap };
        headline.Classes.Add("h1");
        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Spacing = 4, Children = { headline } };
        words.Children.Add(new TextBlock { Text = L.T(status.Detail), TextWrapping = TextWrapping.Wrap });
        if (online is not null) words.Children.Add(new TextBlock { Text = online });
        var scrim = InfoUi.Accented(words, "HomeScrimBrush");
        scrim.Padding = new Thickness(32, 20);
        // The banner stacks the picture, the fade and the scrim in that order, so the text sits on
        // top of both.
        var banner = new Panel { Height = 210, ClipToBounds = true };
        var picture = new Image { Source = InfoUi.Asset("bg.jpg"), Stretch = Stretch.UniformToFill };
        banner.Children.Add(picture);
        banner.Children.Add(InfoUi.Accented(new Panel(), "HomeFadeBrush"));
        banner.Children.Add(scrim);
        Motion.Settle(picture);

        var cards = new StackPanel { Margin = new Thickness(32, 22, 32, 28) };
        // The cards appear in a fixed order: crash, update, privacy notice, setup guide, then the
        // Multipatch card last.
        if (crash is { } report)
            cards.Children.Add(Card("THE GAME CRASHED",
                InfoUi.Text(report.Title),
                InfoUi.Muted(Telemetry.CrashReportsOn ? "An anonymous crash report was sent." : "No crash report was sent: reports are off in Settings > General."),
                Action("Dismiss", false, () => { crash = null; RebuildHome(); })));
        if (update is { } release)
            cards.Children.Add(UpdateCard(release));
        // The privacy card stays until a choice is made, because TelemetryChoice sets the notice
        // as shown.
        if (!config.TelemetryNoticeShown)
            cards.Children.Add(Card("PRIVACY",
                InfoUi.Text("The launcher sends anonymous crash reports and usage statistics: launcher and game crash reports, with the end of the game log, and launch counts by mode, OS and language. Names, Steam IDs, IP addresses and file paths are removed before sending. Settings > General can change this later."),
                Row(Action("Keep them on", true, () => TelemetryChoice(true)), Action("Turn them off", false, () => TelemetryChoice(false)))));
        if (!config.HideSetupGuide || guideRequested)
            cards.Children.Add(Card("SETUP GUIDE",
                InfoUi.Text("1. If the launcher did not find the game, choose its folder in Settings > General."),
                InfoUi.Text("2. Install the Multipatch below. Every file it replaces is backed up first."),
                InfoUi.Text("3. Choose how to play: Play Offline for the campaign alone or in split-screen, Play on Steam for online co-op with Steam friends while Steam runs."),
                InfoUi.Text("4. Press Play. Your saves are backed up before every launch."),
                Action("Hide the guide", false, () =>
                {
                    config.HideSetupGuide = true;
                    guideRequested = false;
                    SaveConfig();
                    RebuildHome();
                })));
        cards.Children.Add(MultipatchCard(game));

        var scroll = new ScrollViewer { Content = cards };
        Grid.SetRow(scroll, 1);
        return new Grid { RowDefinitions = new RowDefinitions("Auto,*"), Children = { banner, scroll } };
    }

    private void TelemetryChoice(bool keep)
    {
        config.TelemetryEnabled = keep;
        config.TelemetryNoticeShown = true;
        SaveConfig();
        // Stops the reports at once when they were turned off.
        Telemetry.Start(config, gameDir!);
        // Every page is rebuilt, not just Home, so any page that shows the telemetry choice
        // follows it.
        RebuildPages();
    }

    private Control UpdateCard(LauncherUpdate.Release release)
    {
        var progress = new ProgressBar { Maximum = 100, IsVisible = false };
        var notes = new SelectableTextBlock { Text = release.Notes, TextWrapping = TextWrapping.Wrap, FontSize = 13 };
        // Action takes a plain callback, so the button gets an empty one and the awaited work is
        // attached as its own Click handler.
        Button start = Action("Update now", true, () => { });
        start.Click += async (_, _) =>
        {
            start.IsEnabled = false;
            progress.IsVisible = true;
            try
            {
                // Progress is posted to the UI thread so the callback may run on any thread.
                await LauncherUpdate.DownloadAndStartAsync(release, exeDir, percent => Dispatcher.UIThread.Post(() => progress.Value = percent));
                // The incoming launcher finishes the exchange once this one has exited.
                CloseForGood();
            }
            catch (Exception ex)
            {
                // On failure the button can be pressed again; the progress bar stays where it
                // stopped.
                start.IsEnabled = true;
                LauncherDiagnostics.Error("Launcher update failed", ex);
            }
        };
        return Card("LAUNCHER UPDATE",
            new TextBlock { Text = L.F("Version {0} is available. This is version {1}.", release.Version, LauncherUpdate.Current.ToString(3)), TextWrapping = TextWrapping.Wrap },
            notes, progress, start);
    }

    /// <summary>
    /// Install when the launcher carries a patch set, Update when a newer one is packaged, and
    /// Uninstall for an installation the launcher made; each with its log lines as they come.
    /// </summary>
    private Control MultipatchCard(string? game)
    {
        var parts = new List<Control>();
        // The branches are tried in order: no game folder, a missing game file, an identity file
        // that marks an installation, a packaged patch set, and otherwise nothing to install.
        if (game is null)
            parts.Add(InfoUi.Muted("The game was not found. Choose the game folder in Settings > General, or put the launcher in the game folder."));
        else if (MultipatchInstaller.MissingGameFile(game) is { } missing)
            parts.Add(InfoUi.Muted(L.F("{0} is missing, so the game is incomplete. Let Steam verify the game's files, or copy the game again.", missing)));
        else if (File.Exists(MultipatchInstaller.IdentityPath(game)))
        {
            parts.Add(InfoUi.Text(MultipatchInstaller.Managed(game)
                ? "The Multipatch was installed by the launcher."
                : "The launcher was installed over the Multi Patch Tool's Multipatch."));
            var buttons = new List<Control>();
            // The update button appears only when a newer patch set is packaged; uninstall is
            // always offered for an installation and asks first.
            if (MultipatchInstaller.UpgradeAvailable(game, exeDir))
                buttons.Add(Action("Update the Multipatch", true, () => RunMultipatch("Multipatch update", log => MultipatchInstaller.Upgrade(game, exeDir, log))));
            buttons.Add(Action("Uninstall the Multipatch", false, async () =>
            {
                if (await ConfirmAsync(L.T("UNINSTALL MULTIPATCH"), L.T("The original game files come back and the launcher's files leave the game folder. Your saves stay."), L.T("Uninstall")))
                    RunMultipatch("Multipatch uninstall", log => MultipatchInstaller.Uninstall(game, log));
            }));
            parts.Add(Row([.. buttons]));
        }
        else if (MultipatchInstaller.HasPackagedPatchset(exeDir))
        {
            parts.Add(InfoUi.Text("The Multipatch is not installed. Every file it replaces is backed up first, so it can be removed again."));
            parts.Add(Action("Install the Multipatch", true, () => RunMultipatch("Multipatch installation", log =>
            {
                string source = MultipatchInstaller.FindPackagedPatchset(exeDir)
                    ?? throw new FileNotFoundException("multipatch.jcpatch was not found next to the launcher.");
                // The packaged patch set is released whether the install succeeds or throws.
                try { MultipatchInstaller.Install(game, source, exeDir, log); }
                finally { MultipatchInstaller.ReleasePatchset(source, exeDir); }
            })));
        }
        else
            parts.Add(InfoUi.Muted("This copy of the launcher carries no Multipatch to install."));
        // A new block is made on each build, filled with the log so far, and hidden while the log
        // is empty.
        logBlock = new SelectableTextBlock { Text = multipatchLog, IsVisible = multipatchLog.Length > 0, FontFamily = new FontFamily("Consolas, Menlo, monospace"), FontSize = 12, TextWrapping = TextWrapping.Wrap };
        parts.Add(logBlock);
        return Card("MULTIPATCH", [.. parts]);
    }

    /// <summary>Runs an install, update or uninstall off the UI thread, then builds every page again.</summary>
    private async void RunMultipatch(string operation, Action<Action<string>> work)
    {
        // The page on show is disabled for the duration; the rebuild at the end replaces it.
        if (PageHost.Content is Control page) page.IsEnabled = false;
        multipatchLog = "";
        // Lines can come from the background task, so each one is posted to the UI thread and
        // written to whichever log block is current.
        void Log(string line) => Dispatcher.UIThread.Post(() =>
        {
            multipatchLog += line + "\n";
            if (logBlock is null) return;
            logBlock.Text = multipatchLog;
            logBlock.IsVisible = true;
        });
        try { await Task.Run(() => work(Log)); }
        catch (Exception ex)
        {
            LauncherDiagnostics.Error(operation + " failed", ex);
            // The error message joins the log, so it is shown in the card after the rebuild.
            Log(ex.Message);
        }
        // The queued log lines are shown before the pages are built again.
        await Dispatcher.UIThread.InvokeAsync(RebuildPages, DispatcherPriority.Background);
    }

    private static Border Card(string title, params Control[] body)
    {
        var panel = new StackPanel { Spacing = 8, Children = { InfoUi.Heading(title) } };
        panel.Children.AddRange(body);
        var card = new Border { Child = panel };
        card.Classes.Add("card");
        return card;
    }

    private static Button Action(string text, bool primary, Action click)
    {
        // Button text is translated here, so callers pass the untranslated wording.
        var button = new Button { Content = L.T(text), HorizontalAlignment = HorizontalAlignment.Left };
        if (primary) button.Classes.Add("primary");
        button.Click += (_, _) => click();
        return button;
    }

    private static StackPanel Row(params Control[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        row.Children.AddRange(buttons);
        return row;
    }
}
