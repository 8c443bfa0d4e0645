using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace BriroVex;

/// <summary>
/// The launcher's window: the sidebar with a button per page and the two play buttons, the page on
/// show, the confirmation overlay and the error bar. It joins the settings, theme, language, screens,
/// game folder and telemetry at start.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The pages in sidebar order: the key, the label and the icon. The four settings sections share
    /// one GameSettingsView.
    /// </summary>
    private static readonly (string Key, string Label, string Icon)[] PageList =
    [
        ("home", "Home", "M10 20v-6h4v6h5v-8h3L12 3 2 12h3v8z"),
        ("general", "General", "M3 5h18v2H3zm0 6h18v2H3zm0 6h18v2H3z"),
        ("display", "Display", "M21 3H3a2 2 0 0 0-2 2v11a2 2 0 0 0 2 2h7v2H8v2h8v-2h-2v-2h7a2 2 0 0 0 2-2V5a2 2 0 0 0-2-2zm0 13H3V5h18v11z"),
        ("graphics", "Graphics", "M13 2 3 14h9l-1 8 10-12h-9z"),
        ("audio", "Audio", "M3 9v6h4l5 5V4L7 9H3z"),
        ("controls", "Controls", "M21 6H3a2 2 0 0 0-2 2v8a2 2 0 0 0 2 2h18a2 2 0 0 0 2-2V8a2 2 0 0 0-2-2zm-10 7H8v3H6v-3H3v-2h3V8h2v3h3v2zm4.5 2a1.5 1.5 0 1 1 0-3 1.5 1.5 0 0 1 0 3zm4-3a1.5 1.5 0 1 1 0-3 1.5 1.5 0 0 1 0 3z"),
        ("cheats", "Cheats", "M12 2 4 5v6c0 5 3.4 9.7 8 11 4.6-1.3 8-6 8-11V5z"),
        ("features", "Features", "M12 17.27 18.18 21l-1.64-7.03L22 9.24l-7.19-.61L12 2 9.19 8.63 2 9.24l5.46 4.73L5.82 21z"),
        ("recommended", "Recommended", "M14.4 6 14 4H5v17h2v-7h5.6l.4 2h7V6z"),
        ("faq", "FAQ", "M4 4h16v12H8l-4 4z"),
        ("changelog", "Changelog", "M6 2h9l5 5v15H6z"),
        ("credits", "Credits", "M12 12a4 4 0 1 0 0-8 4 4 0 0 0 0 8zm-8 8c0-4 4-6 8-6s8 2 8 6z"),
        ("diagnostics", "Diagnostics", "M3 13h4l3-8 4 14 3-6h4v2h-3l-4 8-4-14-2 6H3z"),
    ];

    private readonly string exeDir = FileLocations.ExeDir;
    private readonly LauncherConfig config;
    private readonly string warningsFile;
    private string? gameDir;
    /// <summary>Built pages by key, until the game folder or the language changes.</summary>
    private readonly Dictionary<string, Control> pages = [];
    private GameSettingsView? settings;
    private string current = "home";
    private TaskCompletionSource<bool>? answer;

    public MainWindow() : this(Path.Combine(FileLocations.ExeDir, "Warnings_Disable.ini")) { }

    public MainWindow(string warningsFile)
    {
        InitializeComponent();
        this.warningsFile = warningsFile;
        config = LauncherConfig.Load(exeDir);
        MultipatchBridge.Config = config;
        L.Initialize(config.LauncherLanguage!);
        LauncherTheme.Apply(config.Theme, config.ThemeMode);
        // A snapshot of the screens, so the settings engine can read it from any thread.
        var screens = (Screens?.All ?? []).Select(s => (s.Bounds.X, s.Bounds.Y, s.Bounds.Right, s.Bounds.Bottom, s.IsPrimary)).ToArray();
        SettingsEngine.Screens = () => screens;
        gameDir = new[] { config.InstallDirOverride, config.OfflineInstallDirOverride, config.SteamInstallDirOverride }
            .FirstOrDefault(dir => !string.IsNullOrWhiteSpace(dir)) ?? GameLayout.ResolveGameDir(exeDir);
        // Started again with the game folder, so crash text is scrubbed of it.
        Telemetry.Start(config, gameDir!);
        if (gameDir is not null) MultipatchInstaller.RemoveLeftoverLayout(gameDir);
        LauncherDiagnostics.ErrorShown = (operation, error) => Dispatcher.UIThread.Post(() => ShowError(operation, error.Message));

        Logo.Source = InfoUi.Asset("logo.png");
        VersionButton.Content = "v" + LauncherUpdate.Current.ToString(3);
        foreach (var (key, label, icon) in PageList)
        {
            var button = new ToggleButton
            {
                Tag = key,
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 12,
                    Children =
                    {
                        new PathIcon { Width = 16, Height = 16, Data = StreamGeometry.Parse(icon) },
                        new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center },
                    },
                },
            };
            button.Classes.Add("nav");
            ToolTip.SetTip(button, label);
            button.Click += (_, _) => ShowPage(key);
            Nav.Children.Add(button);
        }
        StartBehaviour();
        StartHome();
        L.Apply(this);
        ShowPage("home");
    }

    /// <summary>Shows a page by its key, building it on its first visit.</summary>
    internal void ShowPage(string key)
    {
        current = key;
        foreach (var button in Nav.Children.OfType<ToggleButton>())
            button.IsChecked = (string?)button.Tag == key;
        Control page;
        if (key is "general" or "display" or "graphics" or "audio")
        {
            settings ??= new GameSettingsView(gameDir!, new SettingsView(gameDir, config, exeDir, Refresh, PickFolder, ShowGuide));
            settings.ShowSection(key);
            page = settings;
        }
        // The log is read again on every visit.
        else if (key == "diagnostics") page = Diagnostics();
        else if (!pages.TryGetValue(key, out page!))
        {
            page = key switch
            {
                "home" => Home(),
                "controls" => new ControlsView(gameDir),
                "cheats" => new CheatsPage(gameDir),
                "features" => new FeaturesPage(),
                "recommended" => new RecommendedPage(),
                "faq" => new TextPage("FAQ", "assets/faq.txt"),
                "changelog" => new TextPage("CHANGELOG", "assets/changelog.txt"),
                _ => new TextPage("CREDITS", "assets/credits.txt"),
            };
            pages[key] = page;
        }
        PageHost.Content = page;
        Motion.Open(PageHost, key);
    }

    /// <summary>Drops every built page and shows the current one again, built anew.</summary>
    private void RebuildPages()
    {
        pages.Clear();
        settings = null;
        ShowPage(current);
    }

    /// <summary>
    /// SettingsView's callback after a saved change: telemetry follows the setting, the window is
    /// translated again, and every page but the one on show is built again on its next visit.
    /// </summary>
    private void Refresh()
    {
        Telemetry.Start(config, gameDir!);
        L.Apply(this);
        foreach (string key in pages.Keys.Where(key => pages[key] != PageHost.Content).ToList())
            pages.Remove(key);
        if (PageHost.Content != settings) settings = null;
    }

    /// <summary>
    /// SettingsView's folder picker: only a folder where the game is found is taken, saved as the
    /// game folder, and every page moves to it.
    /// </summary>
    private async Task<string?> PickFolder()
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = L.T("Choose game folder") });
        string? chosen = folders.FirstOrDefault()?.TryGetLocalPath();
        if (chosen is null) return null;
        string? game = GameLayout.ResolveGameDir(chosen);
        if (game is null)
        {
            ShowError(L.T("Choose game folder"), L.T("The game was not found there. Choose the folder that has Binaries and GearGame in it."));
            return null;
        }
        UseGame(game);
        return game;
    }

    /// <summary>Saves the game folder and moves every page to it.</summary>
    internal void UseGame(string game)
    {
        config.InstallDirOverride = game;
        config.Save(exeDir);
        gameDir = game;
        Telemetry.Start(config, game);
        MultipatchInstaller.RemoveLeftoverLayout(game);
        RebuildPages();
    }

    private Control Diagnostics()
    {
        string? log = LauncherDiagnostics.LatestLog();
        string tail = L.T("No log has been written yet.");
        if (log is not null)
        {
            // Shared reading, so the launcher can go on writing to the log meanwhile.
            using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            tail = string.Join("\n", reader.ReadToEnd().Split('\n').TakeLast(200));
        }
        var open = new Button { Content = L.T("Open log folder"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 16) };
        open.Click += (_, _) => LauncherDiagnostics.OpenFolder();
        var text = new SelectableTextBlock { Text = tail, FontFamily = new FontFamily("Consolas, Menlo, monospace"), FontSize = 12, TextWrapping = TextWrapping.Wrap };
        var card = new Border { Child = text };
        card.Classes.Add("card");
        return InfoUi.Titled(L.T("DIAGNOSTICS"), new StackPanel { Children = { InfoUi.Muted(log ?? LauncherDiagnostics.DirectoryPath), open, card } });
    }

    /// <summary>Shows a failure as its operation and message, never a stack trace.</summary>
    private void ShowError(string operation, string message)
    {
        ErrorTitle.Text = L.T(operation);
        ErrorText.Text = message;
        ErrorBar.IsVisible = true;
    }

    private void ErrorClose_Click(object? sender, RoutedEventArgs e) => ErrorBar.IsVisible = false;

    private void Version_Click(object? sender, RoutedEventArgs e) => ShowPage("changelog");

    /// <summary>Shows a card over the page; null closes it.</summary>
    private void ShowOverlay(Control? body)
    {
        OverlayCard.Child = body;
        Overlay.IsVisible = body is not null;
        if (body is null) answer?.TrySetResult(false);
    }

    /// <summary>Asks in an overlay card; true only for the confirm button.</summary>
    public Task<bool> ConfirmAsync(string title, string text, string confirmLabel) => Ask(title, text, confirmLabel, null);

    /// <summary>ConfirmAsync with an extra choice under the text, read by the caller afterwards.</summary>
    private Task<bool> Ask(string title, string text, string confirmLabel, Control? extra)
    {
        // A question still open counts as cancelled.
        answer?.TrySetResult(false);
        var asked = answer = new TaskCompletionSource<bool>();
        var cancel = new Button { Content = L.T("Cancel") };
        var confirm = new Button { Content = confirmLabel };
        confirm.Classes.Add("primary");
        cancel.Click += (_, _) => ShowOverlay(null);
        confirm.Click += (_, _) => { asked.TrySetResult(true); ShowOverlay(null); };
        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(InfoUi.Heading(title));
        body.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        if (extra is not null) body.Children.Add(extra);
        body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, confirm } });
        ShowOverlay(body);
        confirm.Focus();
        return asked.Task;
    }

    /// <summary>Runs the installation audit off the UI thread and shows its findings by area.</summary>
    public async Task ShowAuditAsync()
    {
        if (gameDir is null) return;
        string game = gameDir;
        ShowOverlay(new TextBlock { Text = L.T("Checking the installation...") });
        var findings = await Task.Run(() => InstallAudit.Run(game));
        var list = new StackPanel();
        foreach (var area in findings.GroupBy(finding => finding.Area))
        {
            list.Children.Add(new TextBlock { Text = area.Key, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 10, 0, 4) });
            foreach (var finding in area)
            {
                var line = new TextBlock
                {
                    Text = finding.Problem is null ? "✓ " + finding.Item : "✗ " + finding.Item + ": " + finding.Problem,
                    TextWrapping = TextWrapping.Wrap,
                };
                if (finding.Problem is not null) line.Classes.Add("error");
                list.Children.Add(line);
            }
        }
        var close = new Button { Content = L.T("Close"), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        close.Click += (_, _) => ShowOverlay(null);
        var heading = InfoUi.Heading("INSTALLATION AUDIT");
        DockPanel.SetDock(close, Dock.Bottom);
        DockPanel.SetDock(heading, Dock.Top);
        var body = new DockPanel { Children = { close, heading, new ScrollViewer { Content = list, MaxHeight = 440 } } };
        ShowOverlay(body);
    }
}
