using System.Diagnostics;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Xunit;

namespace BriroVex.Tests;

/// <summary>The Settings sections, the Controls page and the Cheats switch, on an installed stand-in game.</summary>
public class SettingsTests
{
    /// <summary>
    /// Parses graphics.json fresh on each call, so a value shows up only after Apply has written
    /// it. A missing file throws rather than yielding null.
    /// </summary>
    private static JsonNode Graphics(string game) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(game, "tools", "multipatch", "_files", "graphics.json")))!;

    /// <summary>
    /// Reads the whole file, so assertions can match single key=value lines with Contains.
    /// </summary>
    private static string Config(string game, string file) => File.ReadAllText(Path.Combine(game, "GearGame", "Config", file));

    /// <summary>
    /// ShowPage swaps the PageHost content, and the cast requires the section name to open a
    /// GameSettingsView; any other page throws InvalidCastException here.
    /// </summary>
    private static GameSettingsView Section(MainWindow window, string section)
    {
        window.ShowPage(section);
        return (GameSettingsView)window.PageHost.Content!;
    }

    /// <summary>
    /// The default status is the success message. Passing another text waits for that instead,
    /// which is how a refused Apply is checked. Until fails the test if the text does not appear
    /// within its 30 second default.
    /// </summary>
    private static async Task Apply(GameSettingsView view, string status = "Settings saved and verified. Restart the game.")
    {
        Ui.Click(Ui.Named<Button>(view, "ApplyButton"));
        await Ui.Until(() => Ui.Named<TextBlock>(view, "StatusText").Text == status);
    }

    [AvaloniaFact]
    public async Task ApplyingDisplaySettingsWritesTheGameFiles()
    {
        string game = Standin.InstalledGame();
        var window = Ui.Window(game);
        // On a 1920x1080 panel, a size larger in either dimension is not offered.
        SettingsEngine.Screens = () => [(0, 0, 1920, 1080, true)];
        var view = Section(window, "display");
        // ItemsSource must be a string array of WxH entries. 1920x1200 is taller than the panel
        // and 2560x1080 is wider, so each excluded size exceeds it in one dimension only.
        var sizes = (string[])Ui.Named<ComboBox>(view, "ResolutionBox").ItemsSource!;
        Assert.Contains("1920x1080", sizes);
        Assert.DoesNotContain("1920x1200", sizes);
        Assert.DoesNotContain("2560x1080", sizes);
        // The FPS box takes typed text, and after Apply the "60" is stored as an integer FpsLimit
        // in graphics.json.
        Ui.Named<ComboBox>(view, "FpsBox").Text = "60";
        Ui.Named<CheckBox>(view, "VsyncCheck").IsChecked = true;
        // The run shake and Horde switches sit on General but go through the same Apply.
        var general = Ui.Find<SettingsView>(view);
        Ui.Named<CheckBox>(general, "RunShakeCheck").IsChecked = true;
        Ui.Named<CheckBox>(general, "HordeBeastCheck").IsChecked = true;
        // Revert is enabled while edits are pending, and the last assertion checks that a
        // successful Apply disables it again.
        Assert.True(Ui.Named<Button>(view, "RevertButton").IsEnabled);

        await Apply(view);

        // Each changed control lands in a different file: FPS in graphics.json, vsync in
        // GearEngine.ini and in the start script's arguments, run shake in GearPawn.ini, and the
        // Horde switch in DefaultUI.ini.
        Assert.Equal(60, Graphics(game)["FpsLimit"]!.GetValue<int>());
        Assert.Contains("UseVsync=True", Config(game, "GearEngine.ini"));
        Assert.Contains("-FULLSCREEN -VSYNC -ResX=", File.ReadAllText(Path.Combine(game, "Gears3_Start_Game.bat")));
        Assert.Contains("RoadieRunShakyCamDampeningFactor=0.6f", Config(game, "GearPawn.ini"));
        Assert.Contains("Next=MAINMENUOP_Horde,bIsDisabled=false", Config(game, "DefaultUI.ini"));
        Assert.False(Ui.Named<Button>(view, "RevertButton").IsEnabled);
    }

    [AvaloniaFact]
    public async Task RevertAndResetAskFirst()
    {
        var window = Ui.Window(Standin.InstalledGame());
        var view = Section(window, "graphics");
        var aa = Ui.Named<ComboBox>(view, "AaBox");
        // Index 2 is a non-default choice; the confirmed revert below must bring it back to the
        // saved index 0.
        aa.SelectedIndex = 2;

        Ui.Click(Ui.Named<Button>(view, "RevertButton"));
        // Cancelling the question must leave the pending index 2 in place; only the second,
        // confirmed revert resets it.
        await Ui.Answer(window, false);
        Assert.Equal(2, aa.SelectedIndex);
        Ui.Click(Ui.Named<Button>(view, "RevertButton"));
        await Ui.Answer(window, true);
        Assert.Equal(0, aa.SelectedIndex);

        // Shadow quality is moved off its default so that Reset has something to change; the
        // default turns out to be index 2.
        Ui.Named<ComboBox>(view, "ShadowQualityBox").SelectedIndex = 0;
        Ui.Click(Ui.Named<Button>(view, "ResetButton"));
        await Ui.Answer(window, true);
        Assert.Equal(2, Ui.Named<ComboBox>(view, "ShadowQualityBox").SelectedIndex);
        // Reset only selects defaults. The status tells the user nothing is saved until Apply is
        // pressed.
        Assert.Equal("Defaults selected. Press Apply settings to save them.", Ui.Named<TextBlock>(view, "StatusText").Text);
    }

    [AvaloniaFact]
    public async Task HudScalingSwitchesTheExecutable()
    {
        string game = Standin.InstalledGame();
        var view = Section(Ui.Window(game), "display");

        // This switch acts without Apply. The test polls instead of checking at once, so the
        // executable swap may finish after the click returns.
        Ui.Tick(Ui.Named<CheckBox>(view, "HudCheck"), false);

        await Ui.Until(() => !MultipatchInstaller.UsesHudScaling(game));
    }

    [AvaloniaFact]
    public async Task AGameLanguageMustBeInstalledBeforeItIsApplied()
    {
        string game = Standin.InstalledGame();
        var window = Ui.Window(game);
        var view = Section(window, "general");
        Ui.Named<ComboBox>(Ui.Find<SettingsView>(view), "GameLanguageBox").SelectedIndex = 1;

        await Apply(view, "Settings were not applied. This language pack is not installed. Download it from Nexus Mods first.");
        // Creating the Localization/ESM folder is enough for the second Apply to pass, which shows
        // the check looks for that folder.
        Directory.CreateDirectory(Path.Combine(game, "GearGame", "Localization", "ESM"));
        await Apply(view);

        Assert.Equal("ESM", Graphics(game)["Language"]!.GetValue<string>());
        Assert.Contains("-language=ESM", File.ReadAllText(Path.Combine(game, "Gears3_Start_Game.bat")));
    }

    [AvaloniaFact]
    public async Task ApplyingGraphicsWritesTheEngineSettingsAndClearsTheChangeMark()
    {
        string game = Standin.InstalledGame();
        // An engine file without ResX and ResY lines is left without them, and still verifies.
        Directory.CreateDirectory(Path.Combine(game, "Engine", "Config"));
        File.WriteAllText(Path.Combine(game, "Engine", "Config", "BaseEngine.ini"), "[Engine.Engine]\r\nLanguage=INT\r\n");
        var view = Section(Ui.Window(game), "graphics");
        // The label is found by its text. Its "changed" class marks an unsaved edit: it must
        // appear after the edits and disappear after Apply.
        var shadows = Ui.Find<TextBlock>(view, label => label.Text == "Shadows");
        Ui.Named<ComboBox>(view, "ShadowQualityBox").SelectedIndex = 0;
        Ui.Named<CheckBox>(view, "MotionBlurCheck").IsChecked = false;
        Assert.True(shadows.Classes.Contains("changed"));

        await Apply(view);

        string engine = Config(game, "GearEngine.ini");
        // Shadow quality index 0 is written as MaxShadowResolution=512.
        Assert.Contains("MaxShadowResolution=512", engine);
        Assert.Contains("MotionBlur=False", engine);
        Assert.False(shadows.Classes.Contains("changed"));
    }

    [AvaloniaFact]
    public async Task ApplyingTheAudioWritesItsFileAndAddsItToTheStartScript()
    {
        string game = Standin.InstalledGame();
        var view = Section(Ui.Window(game), "audio");
        // Music at 50 becomes Vol=0.525 in the audio file, and the unticked filter becomes a
        // leading DisableLPF line; StartsWith pins both the values and their order.
        Ui.Named<Slider>(view, "MusicSlider").Value = 50;
        Ui.Named<CheckBox>(view, "AudioFilterCheck").IsChecked = false;

        await Apply(view);

        string audio = File.ReadAllText(Path.Combine(game, "Binaries", "Gears3_Audio.txt"));
        Assert.StartsWith("DisableLPF\r\nModifySoundClass GameMusic Vol=0.525\r\n", audio);
        // The audio file only takes effect once the start script names it through -exec.
        Assert.Contains("-exec=Gears3_Audio.txt", File.ReadAllText(Path.Combine(game, "Gears3_Start_Game.bat")));
    }

    [AvaloniaFact]
    public void SkipIntroMarksTheStartupMovie()
    {
        string game = Standin.InstalledGame();
        var general = Ui.General(Ui.Window(game));

        // The switch writes immediately, without Apply. The same marked line must appear in both
        // engine ini files, and the launcher config must record SkipIntro.
        Ui.Tick(Ui.Named<CheckBox>(general, "SkipIntroCheck"), true);

        Assert.Contains(";JacintoSkipIntro:+StartupMovies=Open_Logos", Config(game, "GearEngine.ini"));
        Assert.Contains(";JacintoSkipIntro:+StartupMovies=Open_Logos", Config(game, "DefaultEngine.ini"));
        Assert.True(LauncherConfig.Load(Standin.ExeDir).SkipIntro);
    }

    [AvaloniaFact]
    public void TheLauncherSwitchesAreSaved()
    {
        // Ui.Window(null) opens with no game folder, so only launcher-wide switches are involved.
        // Each Tick saves at once, and the values are read back through LauncherConfig.Load.
        var general = Ui.General(Ui.Window(null));

        Ui.Tick(Ui.Named<CheckBox>(general, "BackupCheck"), false);
        Ui.Tick(Ui.Named<CheckBox>(general, "CloseToTrayCheck"), true);
        Ui.Tick(Ui.Named<CheckBox>(general, "MultipleInstancesCheck"), true);
        Ui.Tick(Ui.Named<CheckBox>(general, "TelemetryCheck"), false);

        var saved = LauncherConfig.Load(Standin.ExeDir);
        Assert.Equal((false, true, true, false), (saved.BackupSaveOnLaunch, saved.CloseToTray, saved.AllowMultipleInstances, saved.TelemetryEnabled));
    }

    [AvaloniaFact]
    public void TheCompatibilityRunnerAndPrefixAreSaved()
    {
        var general = Ui.General(Ui.Window(null));
        string wine = Path.Combine(Standin.Repo, "stubs", "wine");
        Assert.True(Ui.Named<Border>(general, "CompatibilityCard").IsVisible);
        Assert.Equal("Using wine: " + wine, Ui.Named<TextBlock>(general, "LayerText").Text);

        // Surrounding spaces on the runner must be trimmed, and an empty prefix must be stored as
        // null, as the tuple assertion below shows.
        Ui.Named<TextBox>(general, "RunnerBox").Text = " " + wine + " ";
        Ui.Named<TextBox>(general, "PrefixBox").Text = "";
        Ui.Click(Ui.Button(general, "Save Settings"));

        var saved = LauncherConfig.Load(Standin.ExeDir);
        Assert.Equal((wine, null), (saved.WineRunner, saved.WinePrefix));
    }

    [AvaloniaFact]
    public void TheDesktopShortcutStartsTheLauncher()
    {
        var general = Ui.General(Ui.Window(null));

        Ui.Click(Ui.Named<Button>(general, "ShortcutButton"));

        // The desktop folder resolves from the HOME that Standin sets, and the entry must start
        // the current process path in quotes.
        string entry = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "gears-of-war-3-jacinto.desktop");
        Assert.Contains("Exec=\"" + Environment.ProcessPath + "\"", File.ReadAllText(entry));
    }

    [AvaloniaFact]
    public async Task AddingToSteamRestartsTheClient()
    {
        string home = Path.Combine(Standin.Root, "home");
        Standin.Make("steam-home", home);
        var window = Ui.Window(null);
        var general = Ui.General(window);
        using var steam = Process.Start("steam")!;
        try
        {
            // The button is clicked only once the client is seen running, because adding a
            // shortcut restarts it.
            await Ui.Until(GameRunner.IsSteamClientRunning);
            Ui.Click(Ui.Named<Button>(general, "SteamButton"));
            await Ui.Answer(window, true);
            // The wait is 60 seconds here instead of the default 30, to cover the client's
            // restart.
            await Ui.Until(() => Ui.Named<TextBlock>(general, "GamePathText").Text == "Added to Steam. Steam is starting again.", 60);

            // The shortcuts.vdf path is fixed by the steam-home layout, and localconfig.vdf sits
            // in the same config folder.
            string shortcuts = Path.Combine(home, ".steam", "steam", "userdata", "10000001", "config", "shortcuts.vdf");
            Assert.Contains(SteamShortcut.AppName, File.ReadAllText(shortcuts));
            Assert.Contains("UseSteamControllerConfig", File.ReadAllText(Path.Combine(Path.GetDirectoryName(shortcuts)!, "localconfig.vdf")));
            // Waiting for the client again checks that the restart brought it back up.
            await Ui.Until(GameRunner.IsSteamClientRunning);
        }
        finally { Standin.Run("steam", ["-shutdown"]); }
    }

    [AvaloniaFact]
    public async Task VerifyAndRepairFromSettings()
    {
        string game = Standin.InstalledGame();
        // File.OpenWrite does not truncate, so writing one byte at a fixed offset damages the
        // executable in place.
        using (var exe = File.OpenWrite(Path.Combine(game, "Binaries", "Win64", "GearGame.exe"))) { exe.Position = 0x3000; exe.WriteByte(1); }
        var general = Ui.General(Ui.Window(game));
        var status = Ui.Named<TextBlock>(general, "GamePathText");

        Ui.Click(Ui.Named<Button>(general, "VerifyButton"));
        // The status counts the damaged files and names the first one with a backslash-separated
        // relative path.
        await Ui.Until(() => status.Text == @"1 damaged file(s) found. First: Binaries\Win64\GearGame.exe");
        Ui.Click(Ui.Named<Button>(general, "RepairButton"));
        await Ui.Until(() => status.Text == "Repair complete. All game files are intact.");

        // Once repair leaves every file intact, the Repair button is hidden.
        Assert.False(Ui.Named<Button>(general, "RepairButton").IsVisible);
    }

    [AvaloniaFact]
    public async Task ASaveBackupIsRestoredOnceConfirmed()
    {
        string game = Standin.InstalledGame();
        string save = Path.Combine(game, "GearGame", "SaveData", "Checkpoint.sav");
        // The hash is taken before the backup, so the restore can be checked by the file's
        // content.
        string original = Standin.Hash(save);
        var window = Ui.Window(game);
        var general = Ui.General(window);

        Ui.Click(Ui.Button(general, "Create Save Backup"));
        Assert.Equal("Saves backed up. Offline and Steam use the same saves.", Ui.Named<TextBlock>(general, "BackupStatusText").Text);
        // Overwriting the save after the backup gives the restore something to undo.
        File.WriteAllText(save, "a later save");
        Ui.Click(Ui.Named<Button>(general, "RestoreButton"));
        await Ui.Answer(window, true);
        await Ui.Until(() => Ui.Named<TextBlock>(general, "BackupStatusText").Text == "Saves restored. The previous saves were backed up first.");

        Assert.Equal(original, Standin.Hash(save));
    }

    /// <summary>
    /// Selects a row, opens capture with "Change key", then raises KeyDown on the capture overlay
    /// as a real key press would. The view reports its verdict in StatusText and in the row itself.
    /// </summary>
    private static void Capture(ControlsView view, int row, Key key)
    {
        Ui.Named<ListBox>(view, "BindingsList").SelectedIndex = row;
        Ui.Click(Ui.Button(view, "Change key"));
        Ui.Named<Border>(view, "CaptureOverlay").RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key });
    }

    [AvaloniaFact]
    public async Task ARebindAndTheSensitivityAreAppliedToTheInputFiles()
    {
        string game = Standin.InstalledGame();
        var window = Ui.Window(game);
        window.ShowPage("controls");
        var view = (ControlsView)window.PageHost.Content!;

        // Row 0 is Move forward, bound to W by default. After Apply, its rebinding to U and
        // sensitivity 80 must both appear in GearInput.ini.
        Capture(view, 0, Key.U);
        Ui.Named<Slider>(view, "SensitivitySlider").Value = 80;
        Ui.Click(Ui.Named<Button>(view, "ApplyButton"));
        await Ui.Until(() => Ui.Named<TextBlock>(view, "StatusText").Text == "Controls saved and verified. Restart the game.");

        string input = Config(game, "GearInput.ini");
        Assert.Contains("Bindings=(Name=\"U\",Command=\"GBA_MoveForward\")", input);
        Assert.Contains("MouseSensitivity=80", input);
    }

    [AvaloniaFact]
    public void ACapturedKeyMustBeFreeAndAllowed()
    {
        var window = Ui.Window(Standin.InstalledGame());
        window.ShowPage("controls");
        var view = (ControlsView)window.PageHost.Content!;
        var status = Ui.Named<TextBlock>(view, "StatusText");
        var rows = (IList<ControlBindingRow>)Ui.Named<ListBox>(view, "BindingsList").ItemsSource!;

        // S is already taken by Move backward and F8 is reserved, so both are refused with a
        // message. After Escape, G is accepted with a warning that it is also a cheat hotkey, and
        // rows[0] changes before any Apply.
        Capture(view, 0, Key.S);
        Assert.Equal("S is already assigned to Move backward.", status.Text);
        Capture(view, 0, Key.F8);
        Assert.Equal("F8 is reserved for pause or built-in Multipatch/Steam behavior.", status.Text);
        Capture(view, 0, Key.Escape);
        Capture(view, 0, Key.G);
        Assert.StartsWith("Pending change: Move forward → G.", status.Text);
        Assert.Contains("G is also a cheat hotkey", status.Text);
        Assert.Equal("G", rows[0].Key);
    }

    [AvaloniaFact]
    public async Task DefaultsAndRevertOfTheControlsAskFirst()
    {
        var window = Ui.Window(Standin.InstalledGame());
        window.ShowPage("controls");
        var view = (ControlsView)window.PageHost.Content!;
        var rows = (IList<ControlBindingRow>)Ui.Named<ListBox>(view, "BindingsList").ItemsSource!;

        // A confirmed revert restores the saved W. A confirmed Reset to Defaults gives row 1 its
        // default S and leaves Revert disabled.
        Capture(view, 0, Key.U);
        Ui.Click(Ui.Named<Button>(view, "RevertButton"));
        await Ui.Answer(window, true);
        Assert.Equal("W", rows[0].Key);

        Capture(view, 1, Key.U);
        Ui.Click(Ui.Button(view, "Reset to Defaults"));
        await Ui.Answer(window, true);
        Assert.Equal("S", rows[1].Key);
        Assert.False(Ui.Named<Button>(view, "RevertButton").IsEnabled);
    }

    [AvaloniaFact]
    public async Task TheGamepadMenusAreChosenAndItsLayoutShown()
    {
        string game = Standin.InstalledGame();
        var window = Ui.Window(game);
        window.ShowPage("controls");
        var view = (ControlsView)window.PageHost.Content!;

        // Choosing index 1 saves immediately, without Apply, and UsesGamepad confirms the choice
        // on disk.
        Ui.Named<ComboBox>(view, "InputBox").SelectedIndex = 1;
        await Ui.Until(() => Ui.Named<TextBlock>(view, "StatusText").Text == "Saved. It applies the next time the game starts.");
        Ui.Click(Ui.Named<Avalonia.Controls.Primitives.ToggleButton>(view, "GamepadTab"));

        Assert.True(MultipatchInstaller.UsesGamepad(game));
        Assert.True(Ui.Named<Border>(view, "GamepadCard").IsVisible);
        Assert.IsType<GamepadDiagram>(Ui.Named<ContentControl>(view, "DiagramHost").Content);

        // A failed switch whose stored choice cannot be read either leaves the box working.
        var input = Ui.Named<ComboBox>(view, "InputBox");
        // Moving the NetworkMode script away makes the switch to index 0 fail; waiting for
        // IsEnabled shows the box is re-enabled. Moving the script back lets a later switch save
        // again.
        string script = NetworkMode.ScriptPath(game);
        File.Move(script, script + ".away");
        input.SelectedIndex = 0;
        await Ui.Until(() => input.IsEnabled);
        File.Move(script + ".away", script);
        input.SelectedIndex = 1;
        await Ui.Until(() => Ui.Named<TextBlock>(view, "StatusText").Text == "Saved. It applies the next time the game starts.");
    }

    [AvaloniaFact]
    public void TheCheatHotkeysSwitchOff()
    {
        string game = Standin.InstalledGame();
        var window = Ui.Window(game);
        window.ShowPage("cheats");
        // The first CheckBox on the Cheats page is the hotkey switch, which is on after install.
        var hotkeys = Ui.Find<CheckBox>((Control)window.PageHost.Content!);
        Assert.True(hotkeys.IsChecked);

        Ui.Tick(hotkeys, false);

        // Switching off takes effect at once: CheatKeys reports off for this game and documents
        // folder, and the God binding line is kept but prefixed with a semicolon.
        Assert.False(CheatKeys.On(game, Standin.Documents));
        Assert.Contains(";Bindings=(Name=\"G\",Command=\"God\")", Config(game, "GearInput.ini"));
    }
}
