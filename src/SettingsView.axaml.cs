/*
 * Settings panel for the launcher. It loads a LauncherConfig into its controls, writes each change
 * back, and saves the config to the executable directory. It also runs maintenance actions: save
 * backup and restore, file verification and repair, desktop and Steam shortcuts. The constructor
 * receives the game directory, the config and callbacks; refresh runs after a successful save, and
 * showGuide and pickFolder are invoked from buttons. Verify_Click fills the damaged list that
 * Repair_Click later consumes. The constructor calls Reload before subscribing Language_Changed,
 * so the initial selection does not trigger a language change or a save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace BriroVex;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// The order must match the items in ThemeModeBox, because the selected index is used directly
    /// as an index into this array; entry 0 is the fallback for unknown or missing values.
    /// </summary>
    private static readonly string[] ThemeModes = { "auto", "light", "dark" };

    /// <summary>
    /// Null means no installation is known, and most actions then return early or throw.
    /// Browse_Click can replace the value after construction.
    /// </summary>
    private string? gameDir;
    private readonly LauncherConfig config;
    private readonly string executableDirectory;
    private readonly Action refresh;
    private readonly Func<Task<string?>> pickFolder;
    private readonly Action showGuide;
    /// <summary>
    /// Index-aligned with BackupBox items, so BackupBox.SelectedIndex picks the backup to restore.
    /// </summary>
    private MultipatchBridge.SaveBackup[] backups = Array.Empty<MultipatchBridge.SaveBackup>();
    /// <summary>
    /// Filled by Verify_Click and read by Repair_Click, so a repair only acts on files from the
    /// most recent verification.
    /// </summary>
    private List<MultipatchInstaller.Entry> damaged = new();
    /// <summary>
    /// Built once in the constructor from the gameDir given at that time.
    /// </summary>
    private readonly GameLanguages.Item[] gameLanguages;
    internal ComboBox GameLanguage => GameLanguageBox;
    internal TextBox CustomLanguage => CustomLanguageBox;
    /// <summary>
    /// The combo holds one entry per known language plus a final "Custom" entry, so with 5 known
    /// languages, index 5 means custom.
    /// </summary>
    private bool CustomGameLanguage => GameLanguageBox.SelectedIndex == this.gameLanguages.Length;

    internal GameLanguages.Item? SelectedGameLanguage
    {
        get
        {
            // A custom entry is built on the fly from the typed text, normalized by
            // GameLanguages.Code and used for both of the first two arguments.
            if (CustomGameLanguage) return new GameLanguages.Item(GameLanguages.Code(CustomLanguageBox.Text), GameLanguages.Code(CustomLanguageBox.Text), null, false);
            // SelectedIndex -1 (nothing selected) yields null.
            return GameLanguageBox.SelectedIndex < 0 ? null : this.gameLanguages[GameLanguageBox.SelectedIndex];
        }
    }

    /// <summary>
    /// Parameterless form passes no game directory, a fresh config, an empty directory and no-op
    /// callbacks.
    /// </summary>
    public SettingsView() : this(null, new LauncherConfig(), "", () => { }, () => Task.FromResult<string?>(null), () => { }) { }

    public SettingsView(string? gameDir, LauncherConfig config, string executableDirectory, Action refresh, Func<Task<string?>> pickFolder, Action showGuide)
    {
        InitializeComponent();
        this.gameDir = gameDir;
        this.config = config;
        this.executableDirectory = executableDirectory;
        this.refresh = refresh;
        this.pickFolder = pickFolder;
        this.showGuide = showGuide;
        ThemeHost.Content = new ThemePicker(config, executableDirectory);
        L.Apply(this);
        LanguageBox.ItemsSource = L.Languages.Select(l => l.NativeName).ToArray();
        gameLanguages = GameLanguages.All(gameDir);
        // "Custom" is appended last, which is what CustomGameLanguage relies on when it compares
        // the index to the array length.
        GameLanguageBox.ItemsSource = gameLanguages.Select(l => l.Name).Append(L.T("Custom")).ToArray();
        GameLanguageBox.SelectionChanged += (_, _) => ShowGameLanguageNote();
        CustomLanguageBox.TextChanged += (_, _) => ShowGameLanguageNote();
        // Runs before Language_Changed is attached, so setting LanguageBox here does not save or
        // re-apply the language.
        Reload();
        GamePathText.Text = gameDir ?? L.T("The installation is detected automatically.");
        ShortcutButton.IsVisible = OperatingSystem.IsWindows() || OperatingSystem.IsLinux();
        CompatibilityCard.IsVisible = GameRunner.NeedsCompatibilityLayer;
        // The layer search and its message only apply when the platform needs a compatibility
        // layer; otherwise the card stays hidden.
        if (GameRunner.NeedsCompatibilityLayer)
        {
            var layer = GameRunner.FindLayer(config);
            LayerText.Text = layer is null
                ? L.T("No Windows compatibility layer found. Install Proton, umu-launcher or Wine, or set it in Settings.")
                : L.F("Using {0}: {1}", layer.Kind, layer.Path);
        }
        SteamButton.IsVisible = SteamShortcut.SteamRoot() is not null;
        ApplyManagedState();
        LoadBackups();
        LanguageBox.SelectionChanged += Language_Changed;
    }

    internal void Reload()
    {
        // The handler is detached while the index is set from config, so loading values does not
        // write them back and save; reattached right after.
        ThemeModeBox.SelectionChanged -= ThemeMode_Changed;
        // An unknown ThemeMode gives IndexOf -1, which Math.Max turns into 0 ("auto").
        ThemeModeBox.SelectedIndex = Math.Max(0, Array.IndexOf(ThemeModes, config.ThemeMode));
        ThemeModeBox.SelectionChanged += ThemeMode_Changed;
        // When Reload runs again after construction, Language_Changed fires but returns early
        // because the code equals L.Current.
        LanguageBox.SelectedIndex = Array.FindIndex(L.Languages, l => l.Code == L.Current);
        SkipIntroCheck.IsChecked = config.SkipIntro;
        BackupCheck.IsChecked = config.BackupSaveOnLaunch;
        CloseToTrayCheck.IsChecked = config.CloseToTray;
        MultipleInstancesCheck.IsChecked = config.AllowMultipleInstances;
        TelemetryCheck.IsChecked = config.TelemetryEnabled;
        RunnerBox.Text = config.WineRunner;
        PrefixBox.Text = config.WinePrefix;
    }

    private void Guide_Click(object? sender, RoutedEventArgs e) => showGuide();

    private void ThemeMode_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Math.Max guards against SelectedIndex -1 while the selection is cleared.
        config.ThemeMode = ThemeModes[Math.Max(0, ThemeModeBox.SelectedIndex)];
        LauncherTheme.Apply(LauncherTheme.Current, config.ThemeMode);
        Save("Settings saved.");
    }

    /// <summary>
    /// A known code selects its entry. Any other code, such as "POL" when absent from the list,
    /// goes into the custom text box and selects the custom entry. The text is set before the index
    /// so the note refreshed by SelectionChanged already sees the code.
    /// </summary>
    internal void SelectGameLanguage(string code)
    {
        int index = Array.FindIndex(this.gameLanguages, l => l.Code == code);
        if (index < 0) CustomLanguageBox.Text = code;
        GameLanguageBox.SelectedIndex = index < 0 ? this.gameLanguages.Length : index;
    }

    private void ShowGameLanguageNote()
    {
        CustomLanguageRow.IsVisible = CustomGameLanguage;
        if (CustomGameLanguage)
        {
            string code = GameLanguages.Code(CustomLanguageBox.Text);
            LanguageModButton.IsVisible = false;
            GameLanguageNote.IsVisible = true;
            // The error style applies only when the code is complete (three letters), a game
            // directory is known and that language is not installed.
            GameLanguageNote.Classes.Set("error", code.Length == 3 && gameDir is not null && !GameLanguages.Installed(gameDir, code));
            // Three cases: an incomplete code asks for input, a missing language names the folder
            // path it expects, and otherwise the code is confirmed as installed.
            GameLanguageNote.Text = code.Length != 3 ? L.T("Type the game's three-letter language code, such as FRA or POL.")
                : gameDir is not null && !GameLanguages.Installed(gameDir, code) ? L.F("This game has no {0} language: {1} is missing. Install the language pack first.", code, Path.Combine("GearGame", "Localization", code))
                : L.F("{0} is installed. Press Apply settings to use it.", code);
            return;
        }
        // Known-language path: the error style from the custom path is cleared first.
        GameLanguageNote.Classes.Remove("error");
        var item = SelectedGameLanguage;
        LanguageModButton.IsVisible = item?.ModUrl is not null;
        var missing = item is not null && gameDir is not null && !GameLanguages.Installed(gameDir, item.Code);
        // The note and the mod button appear only for entries that carry a ModUrl; built-in
        // languages show nothing.
        GameLanguageNote.IsVisible = item?.ModUrl is not null;
        GameLanguageNote.Text = item is null ? "" : item.ReplacesEnglish ? L.T("This pack replaces the English files. Install it from Nexus Mods, then install the Multipatch again so the fixes for the text stay.")
            : missing ? L.T("This pack is not installed. Download it from Nexus Mods and put it in the game folder, then press Apply settings.")
            : L.T("Community translation. Press Apply settings to use it. The launcher sets up the subtitle font for this language.");
    }

    private async void LanguageMod_Click(object? sender, RoutedEventArgs e)
    {
        string? url = SelectedGameLanguage?.ModUrl;
        // Opens the URL through the top-level's launcher; nothing happens if the view is not
        // attached to a window or the item has no URL.
        if (url is not null && TopLevel.GetTopLevel(this) is { } top) await top.Launcher.LaunchUriAsync(new Uri(url));
    }

    private void Language_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Skips a cleared selection and a reselection of the current language, which also happens
        // when L.Apply or refresh rebuilds the selection.
        if (LanguageBox.SelectedIndex < 0 || L.Languages[LanguageBox.SelectedIndex].Code == L.Current) return;
        try
        {
            // The order is: switch the language, persist it, re-translate this view, then let the
            // host refresh its own text.
            L.Set(L.Languages[LanguageBox.SelectedIndex].Code);
            config.LauncherLanguage = L.Current;
            config.Save(executableDirectory);
            L.Apply(this);
            refresh();
            GamePathText.Text = L.T("Launcher language changed.");
        }
        catch (Exception error)
        {
            LauncherDiagnostics.Error("Launcher language change failed", error);
            GamePathText.Text = L.T("Settings could not be saved. See Diagnostics.");
        }
    }

    private void SkipIntro_Click(object? sender, RoutedEventArgs e)
    {
        // Kept so the config and the checkbox can be rolled back if applying fails.
        bool previous = config.SkipIntro;
        try
        {
            if (gameDir is null) throw new InvalidOperationException("Game installation was not detected.");
            bool enabled = SkipIntroCheck.IsChecked == true;
            // The config update and save are done in the callback handed to IntroSettings.Apply,
            // not directly here.
            IntroSettings.Apply([gameDir], enabled, () => { config.SkipIntro = enabled; config.Save(executableDirectory); });
            GamePathText.Text = L.T("Skip Intro updated. Applies on the next game launch.");
        }
        catch (Exception error)
        {
            // Both the stored value and the checkbox revert, so the UI matches the config after a
            // failure.
            config.SkipIntro = previous;
            SkipIntroCheck.IsChecked = previous;
            LauncherDiagnostics.Error("Skip Intro failed", error);
            GamePathText.Text = L.T("Skip Intro was not changed. ") + error.Message;
        }
    }

    /// <summary>
    /// Shared save path: it translates doneMessage through L.T, and calls refresh only when saving
    /// succeeded; failures are logged and a generic message is shown.
    /// </summary>
    private void Save(string doneMessage)
    {
        try
        {
            config.Save(executableDirectory);
            GamePathText.Text = L.T(doneMessage);
            refresh();
        }
        catch (Exception error)
        {
            LauncherDiagnostics.Error("Settings save failed", error);
            GamePathText.Text = L.T("Settings could not be saved. See Diagnostics.");
        }
    }

    private void Save_Click(object? sender, RoutedEventArgs e)
    {
        // Blank or whitespace input is stored as null; other input is trimmed.
        config.WineRunner = string.IsNullOrWhiteSpace(RunnerBox.Text) ? null : RunnerBox.Text.Trim();
        config.WinePrefix = string.IsNullOrWhiteSpace(PrefixBox.Text) ? null : PrefixBox.Text.Trim();
        Save("Settings saved.");
    }

    private void Backup_Toggle(object? sender, RoutedEventArgs e)
    {
        config.BackupSaveOnLaunch = BackupCheck.IsChecked == true;
        Save("Settings saved.");
    }

    private void MultipleInstances_Click(object? sender, RoutedEventArgs e)
    {
        config.AllowMultipleInstances = MultipleInstancesCheck.IsChecked == true;
        Save("Settings saved.");
    }

    private void CloseToTray_Click(object? sender, RoutedEventArgs e)
    {
        config.CloseToTray = CloseToTrayCheck.IsChecked == true;
        Save("Settings saved.");
    }

    private void Telemetry_Click(object? sender, RoutedEventArgs e)
    {
        config.TelemetryEnabled = TelemetryCheck.IsChecked == true;
        // Any change to this checkbox also marks the telemetry notice as already shown.
        config.TelemetryNoticeShown = true;
        Save("Settings saved.");
    }

    private async void Browse_Click(object? sender, RoutedEventArgs e)
    {
        string? selected = await pickFolder();
        // A cancelled picker returns null and leaves the current directory.
        if (selected is not null) { gameDir = selected; GamePathText.Text = selected; }
    }

    private void Shortcut_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            string executable = Environment.ProcessPath ?? throw new InvalidOperationException("Launcher executable was not detected.");
            // The Create option makes the desktop folder if it does not exist yet.
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.Create);
            DesktopShortcut.Create(desktop, executable, "Gears of War 3 - Jacinto");
            GamePathText.Text = L.T("Desktop shortcut created or updated.");
        }
        catch (Exception error)
        {
            LauncherDiagnostics.Error("Desktop shortcut failed", error);
            GamePathText.Text = L.T("Shortcut could not be created. See Diagnostics.");
        }
    }

    private void Backup_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // UserActionException messages are shown to the user translated; every other error
            // shows a generic message.
            if (GameLayout.GameRunning()) throw new UserActionException("Close the game before backing up saves.");
            if (gameDir is null) throw new InvalidOperationException("Game installation was not detected.");
            var backup = MultipatchBridge.BackupAllSaves(gameDir);
            LauncherDiagnostics.Info("Save backup completed: " + backup);
            LoadBackups();
            BackupStatusText.Text = L.T("Saves backed up. Offline and Steam use the same saves.");
        }
        catch (Exception error)
        {
            LauncherDiagnostics.Error("Save backup failed", error);
            BackupStatusText.Text = error is UserActionException ? L.T(error.Message) : L.T("An error occurred. See Diagnostics.");
        }
    }

    private void ApplyManagedState()
    {
        // Verify is offered only for a managed install. Audit is offered only when a tool-files
        // folder exists.
        bool managed = gameDir is not null && MultipatchInstaller.Managed(gameDir);
        VerifyButton.IsVisible = managed;
        AuditButton.IsVisible = gameDir is not null && GameLayout.ToolFilesDir(gameDir) is not null;
        // The &= can only hide the Repair button, never show it; Verify_Click is what makes it
        // visible.
        RepairButton.IsVisible &= managed;
    }

    private void LoadBackups()
    {
        backups = MultipatchBridge.ListSaveBackups();
        // Each entry shows the creation time converted to local time in the culture's short
        // date/time format, plus the file count.
        BackupBox.ItemsSource = backups.Select(b => L.F("{0} ({1} file(s))", b.CreatedUtc.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture), b.Files)).ToArray();
        // Selects the first backup when any exist, otherwise leaves nothing selected so the
        // placeholder shows.
        BackupBox.SelectedIndex = backups.Length == 0 ? -1 : 0;
        BackupBox.PlaceholderText = L.T("No save backups yet.");
        RestoreButton.IsEnabled = backups.Length != 0;
    }

    private async void Restore_Click(object? sender, RoutedEventArgs e)
    {
        if (gameDir is null || BackupBox.SelectedIndex < 0) return;
        // Proceeds only inside a MainWindow and after the user confirms; a declined or failed
        // dialog returns without changes.
        if (TopLevel.GetTopLevel(this) is not MainWindow window || !await window.ConfirmAsync(L.T("RESTORE BACKUP"), L.T("Your current saves are backed up first, then this backup replaces them."), L.T("Restore Selected Backup"))) return;
        try
        {
            // The backup is chosen by the index-aligned backups array.
            MultipatchBridge.RestoreSaves(gameDir, backups[BackupBox.SelectedIndex].Directory);
            LoadBackups();
            BackupStatusText.Text = L.T("Saves restored. The previous saves were backed up first.");
        }
        catch (Exception error)
        {
            LauncherDiagnostics.Error("Save restore failed", error);
            BackupStatusText.Text = L.T("An error occurred. See Diagnostics.");
        }
    }

    private async void Steam_Click(object? sender, RoutedEventArgs e)
    {
        // When Steam must be restarted to pick up the shortcut, the game must be closed and the
        // user must confirm first.
        bool restart = SteamShortcut.MustRestart;
        if (restart && GameLayout.GameRunning()) { GamePathText.Text = L.T("Close the game first."); return; }
        if (restart && (TopLevel.GetTopLevel(this) is not MainWindow window
            || !await window.ConfirmAsync(L.T("ADD TO STEAM"), L.T("Steam reads its library only when it starts, so it will close and reopen."), L.T("Add to Steam")))) return;

        // Disabled for the duration so repeated clicks cannot start overlapping writes; every
        // exception is caught, so it is always re-enabled at the end.
        SteamButton.IsEnabled = false;
        string? executable = Environment.ProcessPath;
        try
        {
            if (executable is null) throw new InvalidOperationException("Launcher executable was not detected.");
            if (restart) GamePathText.Text = L.T("Closing Steam...");
            // Runs off the UI thread because closing and reopening Steam can block. The launcher
            // path is passed for both arguments.
            int accounts = await Task.Run(() => SteamShortcut.AddRestarting(executable, executable));
            LauncherDiagnostics.Info($"Steam shortcut written for {accounts} account(s).");
            GamePathText.Text = L.T(restart ? "Added to Steam. Steam is starting again." : "Added to Steam. Start Steam to see it in your library.");
        }
        catch (Exception error)
        {
            LauncherDiagnostics.Error("Add to Steam failed", error);
            // A TimeoutException gets its own message asking the user to close Steam manually.
            GamePathText.Text = error is TimeoutException ? L.T("Steam did not close. Close it yourself, then try again.") : L.T("An error occurred. See Diagnostics.");
        }
        SteamButton.IsEnabled = true;
    }

    private async void Audit_Click(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is MainWindow window) await window.ShowAuditAsync();
    }

    private async void Verify_Click(object? sender, RoutedEventArgs e)
    {
        if (gameDir is null) return;
        VerifyButton.IsEnabled = false;
        // The directory is copied so the background work uses the path as it was at click time,
        // even if Browse changes the field meanwhile.
        string directory = gameDir;
        try
        {
            damaged = await Task.Run(() => MultipatchInstaller.Verify(directory, (done, total) =>
            {
                // Progress arrives on the worker thread, so label updates are posted to the UI
                // thread.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    GamePathText.Text = L.F("Verifying... {0}/{1}", done, total));
            }));
            await Task.Delay(50);
            RepairButton.IsVisible = damaged.Count != 0;
            GamePathText.Text = damaged.Count == 0
                ? L.T("All game files are intact.")
                : L.F("{0} damaged file(s) found. First: {1}", damaged.Count, damaged[0].Path);
        }
        catch (Exception error)
        {
            LauncherDiagnostics.Error("Verification failed", error);
            GamePathText.Text = L.T("An error occurred. See Diagnostics.");
        }
        finally { VerifyButton.IsEnabled = true; }
    }

    private async void Repair_Click(object? sender, RoutedEventArgs e)
    {
        if (gameDir is null) return;
        RepairButton.IsEnabled = false;
        string directory = gameDir;
        // A snapshot of the files to repair; the field is replaced by the re-verification result
        // below.
        var files = damaged;
        try
        {
            damaged = await Task.Run(() =>
            {
                MultipatchInstaller.Repair(directory, files, line =>
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => GamePathText.Text = line));
                // The result after repair is a fresh verification, so damaged reflects what is
                // still broken.
                return MultipatchInstaller.Verify(directory);
            });
            await Task.Delay(50);
            // Leftover damage is treated as a failure: it is logged and the Repair button stays
            // visible for another attempt.
            if (damaged.Count != 0) throw new IOException(damaged.Count + " file(s) are still damaged after the repair.");
            RepairButton.IsVisible = false;
            GamePathText.Text = L.T("Repair complete. All game files are intact.");
        }
        catch (Exception error)
        {
            LauncherDiagnostics.Error("Repair failed", error);
            GamePathText.Text = L.T("An error occurred. See Diagnostics.");
        }
        finally { RepairButton.IsEnabled = true; }
    }
}
