using System.Diagnostics;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace BriroVex;

/// <summary>
/// The window's own behaviour: the collapsible sidebar, close to tray, the show request of a second
/// launch, gamepad navigation, and picking up changes made outside while the window was away.
/// </summary>
public partial class MainWindow
{
    private readonly GamepadReader pad = new();
    private readonly PadMapper mapper = new();
    private readonly Stopwatch padClock = Stopwatch.StartNew();
    private DispatcherTimer? padTimer;
    private TrayIcon? tray;
    /// <summary>Set when closing must end the launcher rather than hide it in the tray.</summary>
    private bool exiting;

    private void StartBehaviour()
    {
        Sidebar.Classes.Set("collapsed", config.SidebarCollapsed);
        // Raised on a background thread by the second launch.
        Program.ShowRequested = () => Dispatcher.UIThread.Post(Reveal);
        padTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(50), DispatcherPriority.Input, (_, _) =>
        {
            int elapsed = (int)padClock.ElapsedMilliseconds;
            padClock.Restart();
            // The pad drives the launcher only while it is the active window, not the game.
            if (IsActive) Pad(pad.Read(), elapsed);
        });
        padTimer.Start();
        Activated += (_, _) => PickUpOutsideChanges();
        Closing += OnClosing;
    }

    private void Collapse_Click(object? sender, RoutedEventArgs e)
    {
        bool collapsed = !Sidebar.Classes.Contains("collapsed");
        Sidebar.Classes.Set("collapsed", collapsed);
        config.SidebarCollapsed = collapsed;
        SaveConfig();
    }

    private void Reveal()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>Closes the window even when the tray setting would keep it running.</summary>
    internal void CloseForGood()
    {
        exiting = true;
        Close();
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (!exiting && config.CloseToTray && e.CloseReason == WindowCloseReason.WindowClosing)
        {
            e.Cancel = true;
            tray ??= Tray();
            Hide();
            return;
        }
        padTimer?.Stop();
        launchTimer?.Stop();
        pad.Dispose();
        tray?.Dispose();
        Telemetry.LeaveOnline();
        DiscordPresence.Stop();
    }

    /// <summary>The logo in the tray, with Show and Exit.</summary>
    private TrayIcon Tray()
    {
        var show = new NativeMenuItem(L.T("Show"));
        show.Click += (_, _) => Reveal();
        var exit = new NativeMenuItem(L.T("Exit"));
        exit.Click += (_, _) => CloseForGood();
        var icon = new TrayIcon
        {
            Icon = new WindowIcon(InfoUi.Asset("logo.png")),
            ToolTipText = Title,
            Menu = new NativeMenu { Items = { show, exit } },
        };
        icon.Clicked += (_, _) => Reveal();
        TrayIcon.SetIcons(Application.Current!, [icon]);
        return icon;
    }

    /// <summary>
    /// Turns one gamepad snapshot into navigation: the D-pad and stick move the focus, A presses the
    /// focused control, B closes an open card or goes back to Home, and the shoulders change page.
    /// While a key is being captured on the Controls page, the pad does nothing.
    /// </summary>
    internal void Pad(PadState state, int elapsedMilliseconds)
    {
        foreach (PadAction action in mapper.Step(state, elapsedMilliseconds))
        {
            if (PageHost.Content is ControlsView { Capturing: true }) return;
            var focus = FocusManager;
            IInputElement? focused = focus?.GetFocusedElement();
            switch (action)
            {
                case PadAction.Previous or PadAction.Next or PadAction.Left or PadAction.Right:
                    var direction = action switch
                    {
                        PadAction.Previous => NavigationDirection.Previous,
                        PadAction.Next => NavigationDirection.Next,
                        PadAction.Left => NavigationDirection.Left,
                        _ => NavigationDirection.Right,
                    };
                    // With nothing focused yet, the pad starts at the first sidebar button.
                    if (focused is null) Nav.Children[0].Focus(NavigationMethod.Directional);
                    else focus?.TryMoveFocus(direction);
                    break;
                case PadAction.Accept:
                    // Enter presses a button, ticks a box and opens a list, as the keyboard does.
                    focused?.RaiseEvent(new KeyEventArgs { RoutedEvent = KeyDownEvent, Key = Key.Enter, Source = focused });
                    break;
                case PadAction.Back:
                    if (Overlay.IsVisible) ShowOverlay(null);
                    else ShowPage("home");
                    break;
                default:
                    int index = Array.FindIndex(PageList, page => page.Key == current);
                    index = (index + (action == PadAction.PageNext ? 1 : PageList.Length - 1)) % PageList.Length;
                    ShowPage(PageList[index].Key);
                    Nav.Children[index].Focus(NavigationMethod.Directional);
                    break;
            }
        }
    }

    /// <summary>
    /// On activation: a settings file changed outside is read again, with the theme, language and
    /// launcher settings following it, and the game's settings and controls pick up their files.
    /// </summary>
    internal void PickUpOutsideChanges()
    {
        try
        {
            if (config.Reload(exeDir))
            {
                LauncherTheme.Apply(config.Theme, config.ThemeMode);
                string language = L.Current;
                L.Initialize(config.LauncherLanguage!);
                if (L.Current != language) Refresh();
                settings?.ReloadLauncher();
                UpdatePlayButtons();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            LauncherDiagnostics.Info("Launcher settings were not read again: " + ex.Message);
        }
        settings?.Reload();
        (pages.GetValueOrDefault("controls") as ControlsView)?.Reload();
    }
}
