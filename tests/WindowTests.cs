using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Styling;
using Xunit;

namespace BriroVex.Tests;

/// <summary>The window as App builds it: its pages, overlay, errors and its own behaviour.</summary>
public class WindowTests
{
    /// <summary>
    /// Finds a sidebar toggle by its Tag key; Single throws when a key is missing or appears twice,
    /// so either case fails the test.
    /// </summary>
    private static ToggleButton NavButton(MainWindow window, string key) =>
        window.Nav.Children.OfType<ToggleButton>().Single(button => (string?)button.Tag == key);

    [AvaloniaFact]
    public void EveryPageOpensFromTheSidebar()
    {
        var window = Ui.Window(Standin.InstalledGame());
        // Home and Diagnostics both host a plain Grid, so the type check alone cannot tell them
        // apart; the text check after the loop expects the last key here, diagnostics, to still be
        // shown.
        var expected = new Dictionary<string, Type>
        {
            ["general"] = typeof(GameSettingsView), ["display"] = typeof(GameSettingsView), ["graphics"] = typeof(GameSettingsView),
            ["audio"] = typeof(GameSettingsView), ["controls"] = typeof(ControlsView), ["cheats"] = typeof(CheatsPage),
            ["features"] = typeof(FeaturesPage), ["recommended"] = typeof(RecommendedPage), ["faq"] = typeof(TextPage),
            ["changelog"] = typeof(TextPage), ["credits"] = typeof(TextPage), ["home"] = typeof(Grid), ["diagnostics"] = typeof(Grid),
        };
        foreach (var (key, type) in expected)
        {
            Ui.Click(NavButton(window, key));
            Assert.IsType(type, window.PageHost.Content);
            // The button is looked up again after the click, so this checks that the clicked entry
            // ends up checked.
            Assert.True(NavButton(window, key).IsChecked);
        }
        Assert.True(Ui.Shows((Control)window.PageHost.Content!, "DIAGNOSTICS"));

        // The version button in the window opens a page that shows the version text.
        Ui.Click(window.VersionButton);
        Assert.True(Ui.Shows((Control)window.PageHost.Content!, "v1.0.0"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheAuditListsAFindingPerArea()
    {
        var window = Ui.Window(Standin.InstalledGame());
        Ui.Click(Ui.Named<Button>(Ui.General(window), "AuditButton"));
        // The audit fills the overlay card asynchronously, so Ui.Until polls for its heading
        // before the areas are checked.
        await Ui.Until(() => Ui.Shows(window.OverlayCard, "INSTALLATION AUDIT"));

        foreach (var area in new[] { "Game files", "Game settings", "Controls", "Network mode", "Launcher" })
            Assert.True(Ui.Shows(window.OverlayCard, area), area);
        Assert.True(Ui.Shows(window.OverlayCard, "✓ Steam co-op"));
        window.Close();
    }

    [AvaloniaFact]
    public void SwitchingTheLanguageTranslatesTheWindow()
    {
        var window = Ui.Window(Standin.InstalledGame());
        var languages = Ui.Named<ComboBox>(Ui.General(window), "LanguageBox");
        // The language is switched only through the combo box selection, so the window's own
        // handler does the translating and saving; the finally block restores English for later
        // tests.
        try
        {
            languages.SelectedIndex = Array.FindIndex(L.Languages, language => language.Code == "de");

            Assert.True(Ui.Shows(window.Nav, "Start"));
            Assert.True(Ui.Shows(window.Sidebar, "Offline spielen"));
            Assert.Equal("de", LauncherConfig.Load(Standin.ExeDir).LauncherLanguage);
        }
        finally { L.Set("en"); }
        window.Close();
    }

    [AvaloniaFact]
    public void TheThemeColourAndAppearanceRecolourTheWindow()
    {
        // No game folder is needed, because theme colour and appearance live in launcher config
        // and app resources.
        var window = Ui.Window(null);
        var page = Ui.General(window);

        // Swatches carry no name, so the red one is found by its "swatch" class and its tooltip
        // text.
        Ui.Click(Ui.Find<Button>(page, swatch => swatch.Classes.Contains("swatch") && ToolTip.GetTip(swatch) as string == "Red"));
        // Index 2 of this box is the mode the asserts below expect to come out as dark.
        Ui.Named<ComboBox>(page, "ThemeModeBox").SelectedIndex = 2;

        Assert.Equal(Color.Parse("#C22A30"), ((SolidColorBrush)Application.Current!.Resources["AccentBrush"]!).Color);
        Assert.Equal(ThemeVariant.Dark, Application.Current.RequestedThemeVariant);
        var saved = LauncherConfig.Load(Standin.ExeDir);
        Assert.Equal(("red", "dark"), (saved.Theme, saved.ThemeMode));
        window.Close();
        // AccentBrush and the requested theme variant belong to the shared Application, so the
        // defaults are put back for the other tests.
        LauncherTheme.Apply("blue", "auto");
    }

    [AvaloniaFact]
    public void AChosenGameFolderMovesEveryPage()
    {
        var window = Ui.Window(Standin.Make("clean"));
        window.ShowPage("general");
        string other = Standin.InstalledGame();

        window.UseGame(other);

        Assert.Equal(other, LauncherConfig.Load(Standin.ExeDir).InstallDirOverride);
        Assert.True(Ui.Shows((Control)window.PageHost.Content!, other));
        window.ShowPage("controls");
        Assert.True(((ControlsView)window.PageHost.Content!).IsEnabled);
        window.Close();
    }

    [AvaloniaFact]
    public void AnErrorShowsItsOperationAndAdviceWithoutAStackTrace()
    {
        var window = Ui.Window(null);

        // Throwing and catching gives the exception a real stack trace, so the " at " check below
        // proves the trace is kept out of the bar.
        try { throw new UnauthorizedAccessException("Access to the path is denied."); }
        catch (UnauthorizedAccessException denied) { LauncherDiagnostics.Error("Save backup failed", denied); }
        // Runs the work queued on the UI thread before the asserts read the error bar.
        Dispatcher().RunJobs();

        Assert.True(window.ErrorBar.IsVisible);
        Assert.Equal("Save backup failed", window.ErrorTitle.Text);
        Assert.StartsWith("The launcher is not allowed to change a file or folder", window.ErrorText.Text);
        Assert.DoesNotContain(" at ", window.ErrorText.Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task DiagnosticsShowsWhyNoModeIsReadyAndOpensTheLogFolder()
    {
        // A game without the Multipatch has no start script, so Home finds neither mode ready.
        var window = Ui.Window(Standin.Make("clean"));
        Assert.True(Ui.Shows(window, "See Diagnostics."));

        Ui.Click(NavButton(window, "diagnostics"));
        var page = (Control)window.PageHost.Content!;
        Ui.Click(Ui.Button(page, "Open log folder"));

        Assert.True(Ui.Shows(page, "Steam unavailable: Gears3_Start_Game.bat is missing from the game folder."));
        // The path from the last open request, followed by a newline, must be the log folder.
        await Ui.Until(() => Standin.Opened.EndsWith(LauncherDiagnostics.DirectoryPath + "\n"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task AFolderNamedFor112IsWarnedAboutInAWindowThatOpensItsFolder()
    {
        ErrorWindow? warning = null;
        // The class handler records any ErrorWindow that opens; disposing it at the end of the
        // test removes the handler.
        using var opened = Window.WindowOpenedEvent.AddClassHandler<ErrorWindow>((shown, _) => warning = shown);
        // The random suffix keeps each run's folder distinct under Standin.Root.
        var window = Ui.Window(Standin.Make("clean", Path.Combine(Standin.Root, "Jacinto 1.1.2-" + Guid.NewGuid().ToString("N")[..8])));
        string file = Path.Combine(Standin.ExeDir, "Warnings_Disable.ini");

        // The warning must already be open once the window is built, since nothing is awaited in
        // between.
        Assert.True(Ui.Shows(warning!, "which the Multipatch does not support"));
        Assert.True(Ui.Shows(warning!, file));
        // The Open button in the warning window opens the folder or the file named in the warning.
        Ui.Click(Ui.Button(warning!, "Open"));

        // The file is not there yet, so its folder opens.
        await Ui.Until(() => Standin.Opened.EndsWith(Path.GetDirectoryName(file) + "\n"));
        warning!.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task ClosingWithTheTraySettingHidesAndExitCloses()
    {
        var window = Ui.Window(null, config => config.CloseToTray = true);
        bool closed = false;
        window.Closed += (_, _) => closed = true;

        window.Close();

        // With CloseToTray set, Close only hides the window, so Closed has not fired.
        Assert.False(closed);
        Assert.False(window.IsVisible);
        var menu = TrayIcon.GetIcons(Application.Current!)!.Single().Menu!.Items.OfType<NativeMenuItem>().Select(item => item.Header);
        Assert.Equal(["Show", "Exit"], menu);

        // A second launch asks from a background thread.
        await Task.Run(() => Program.ShowRequested!.Invoke());
        await Ui.Until(() => window.IsVisible);

        // CloseForGood skips the tray behaviour and really closes, which raises Closed.
        window.CloseForGood();
        Assert.True(closed);
    }

    [AvaloniaFact]
    public void TheCollapsedSidebarIsSavedAndRestored()
    {
        var window = Ui.Window(null);
        Ui.Click(window.CollapseButton);
        window.Close();

        Assert.True(LauncherConfig.Load(Standin.ExeDir).SidebarCollapsed);
        // A fresh window reads the saved flag and must start with the "collapsed" class.
        var again = new MainWindow(Path.Combine(Standin.Root, "Warnings_Disable.ini"));
        Assert.True(again.Sidebar.Classes.Contains("collapsed"));
        again.Close();
    }

    [AvaloniaFact]
    public async Task TheGamepadMovesThroughTheSidebarAndPressesPlay()
    {
        var window = Ui.Window(Standin.InstalledGame());
        var idle = new PadState();
        var down = idle with { Down = true };
        // Each Down press is followed by an idle state, so the next one counts as a new press. The
        // cap of 30 presses ends the loop, so the assert below fails instead of spinning when
        // focus never reaches Play.
        for (int press = 0; press < 30 && window.FocusManager!.GetFocusedElement() != window.PlayOfflineButton; press++)
        {
            window.Pad(down, 50);
            window.Pad(idle, 50);
        }
        Assert.Same(window.PlayOfflineButton, window.FocusManager!.GetFocusedElement());

        // A presses the focused Play offline button, which starts the game.
        window.Pad(idle with { A = true }, 50);

        await Ui.Until(GameLayout.GameRunning);
        // The game has to exit again and the button has to be re-enabled before the window is
        // closed.
        await Ui.Until(() => !GameLayout.GameRunning() && window.PlayOfflineButton.IsEnabled);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheGamepadChangesPagesGoesBackAndWaitsForAKeyCapture()
    {
        var window = Ui.Window(Standin.InstalledGame());
        var idle = new PadState();

        // RB moves one page forward from Home to a settings page, and LB goes back to Home; each
        // press is released with an idle state.
        window.Pad(idle with { Rb = true }, 50);
        window.Pad(idle, 50);
        Assert.IsType<GameSettingsView>(window.PageHost.Content);
        window.Pad(idle with { Lb = true }, 50);
        window.Pad(idle, 50);
        Assert.True(NavButton(window, "home").IsChecked);

        window.ShowPage("controls");
        var controls = (ControlsView)window.PageHost.Content!;
        Ui.Named<ListBox>(controls, "BindingsList").SelectedIndex = 0;
        Ui.Click(Ui.Button(controls, "Change key"));
        // While a key capture is waiting, B must not leave the controls page.
        window.Pad(idle with { B = true }, 50);
        window.Pad(idle, 50);
        Assert.Same(controls, window.PageHost.Content);

        // Escape ends the capture, so the next B can answer the confirm dialog.
        Ui.Named<Border>(controls, "CaptureOverlay").RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
        var confirming = window.ConfirmAsync("TITLE", "Text", "Go");
        window.Pad(idle with { B = true }, 50);
        // B cancels the dialog, so the confirm task completes with false.
        Assert.False(await confirming);
        window.Pad(idle, 50);
        // With no dialog or capture open, B goes back to Home.
        window.Pad(idle with { B = true }, 50);
        Assert.True(NavButton(window, "home").IsChecked);
        window.Close();
    }

    [AvaloniaFact]
    public void OutsideChangesArePickedUpWhenTheWindowIsActivated()
    {
        string game = Standin.InstalledGame();
        var window = Ui.Window(game);
        window.ShowPage("display");
        var settings = (GameSettingsView)window.PageHost.Content!;

        var config = LauncherConfig.Load(Standin.ExeDir);
        config.Theme = "green";
        config.Save(Standin.ExeDir);
        // Both the launcher config and the game's graphics.json are changed on disk behind the
        // window's back.
        string file = Path.Combine(game, "tools", "multipatch", "_files", "graphics.json");
        var graphics = JsonNode.Parse(File.ReadAllText(file))!;
        graphics["FpsLimit"] = 60;
        File.WriteAllText(file, graphics.ToJsonString());
        // What the window's Activated event runs; the headless platform never activates a window.
        window.PickUpOutsideChanges();

        // Both the theme and the FPS value shown on the open settings page come from the re-read
        // files.
        Assert.Equal("green", LauncherTheme.Current);
        Assert.Equal("60", Ui.Named<ComboBox>(settings, "FpsBox").Text);
        window.Close();
        LauncherTheme.Apply("blue", "auto");
    }

    /// <summary>
    /// Shortcut to the UI thread dispatcher, whose RunJobs drains queued work inside a test.
    /// </summary>
    private static Avalonia.Threading.Dispatcher Dispatcher() => Avalonia.Threading.Dispatcher.UIThread;
}
