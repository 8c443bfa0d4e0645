/*
 * Lets the player edit the game's keyboard and mouse bindings and mouse sensitivity through
 * MultipatchBridge, and pick the menu input mode through MultipatchInstaller. LoadCurrent reads
 * the current controls, stores a snapshot string of them and rebuilds the rows. The capture
 * overlay's handlers turn a key, mouse button or wheel step into a key name; EndCapture checks
 * that name against the supported keys, the reserved keys and the keys already in use before
 * setting it on the row. Apply sends every row, plus the sensitivity only when it changed, then
 * reloads. Reload compares snapshots so that changes made outside this view show up without
 * interrupting a capture or a save in progress.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Linq;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BriroVex;

public partial class ControlsView : UserControl
{
    /// <summary>
    /// Null means no game installation. The control then shows a failure and disables itself.
    /// </summary>
    private readonly string? gameDir;
    private readonly ObservableCollection<ControlBindingRow> rows = [];
    /// <summary>
    /// Both key lists are replaced from the Multipatch response on each LoadCurrent and are used
    /// only by EndCapture.
    /// </summary>
    private string[] supportedKeys = [];
    private string[] reservedKeys = [];
    /// <summary>
    /// Tracks the sensitivity slider against the value captured at the end of each load; its Dirty
    /// flag feeds UpdateChanges.
    /// </summary>
    private readonly ChangeMarks marks = new();
    /// <summary>
    /// The rounded and clamped value from the last load. Apply compares the slider to it to decide
    /// whether to send a sensitivity at all.
    /// </summary>
    private double loadedSensitivity;
    /// <summary>
    /// The row being rebound. While it is non-null, Reload does nothing.
    /// </summary>
    private ControlBindingRow? capturing;
    /// <summary>
    /// Snapshot of the Actions and MouseSensitivity from the last successful load, or null after a
    /// failed Reload.
    /// </summary>
    private string? loaded;

    /// <summary>
    /// Passes a null game directory, so the control shows the "not found" message and is disabled.
    /// </summary>
    public ControlsView() : this(null) { }

    public ControlsView(string? gameDir)
    {
        InitializeComponent();
        L.Apply(this);
        this.gameDir = gameDir;
        BindingsList.ItemsSource = rows;
        DiagramHost.Content = new GamepadDiagram();
        // Runs before the null check below; LoadInput hides the input panel itself when gameDir is
        // null.
        LoadInput();
        SensitivitySlider.PropertyChanged += (_, change) =>
        {
            if (change.Property == RangeBase.ValueProperty)
                SensitivityValue.Text = ((int)SensitivitySlider.Value).ToString(CultureInfo.InvariantCulture);
        };
        marks.Add(SensitivitySlider, SensitivityLabel);
        marks.Changed += UpdateChanges;
        // Tunnel routing lets the overlay see keys, presses and wheel steps before any child does.
        CaptureOverlay.AddHandler(KeyDownEvent, Capture_KeyDown, RoutingStrategies.Tunnel);
        // Enter in the list starts a capture, the same as the Change button. It is marked handled
        // so the list does not also act on it.
        BindingsList.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Change_Click(BindingsList, e);
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
        CaptureOverlay.AddHandler(PointerPressedEvent, Capture_Pointer, RoutingStrategies.Tunnel);
        CaptureOverlay.AddHandler(PointerWheelChangedEvent, Capture_Wheel, RoutingStrategies.Tunnel);
        // Returning here leaves the rows empty and the control disabled, so none of the buttons
        // that assume gameDir is set can be used.
        if (gameDir is null)
        {
            Fail(L.T("Game installation not found. Controls are unavailable."));
            IsEnabled = false;
            return;
        }
        try
        {
            LoadCurrent();
        }
        catch (Exception error)
        {
            LauncherDiagnostics.Error("Could not read Multipatch controls", error);
            Fail(L.T("Controls could not be read. See Diagnostics."));
            IsEnabled = false;
        }
    }

    internal bool Capturing => capturing is not null;

    private void Tab_Click(object? sender, RoutedEventArgs e)
    {
        // Any sender other than GamepadTab is treated as the keyboard tab.
        bool gamepad = sender == GamepadTab;
        KeyboardTab.IsChecked = !gamepad;
        GamepadTab.IsChecked = gamepad;
        SensitivityRow.IsVisible = KeyboardButtons.IsVisible = KeyboardCard.IsVisible = !gamepad;
        GamepadCard.IsVisible = gamepad;
    }

    private void LoadInput()
    {
        // The short-circuit guarantees gameDir is non-null wherever it is dereferenced below.
        InputPanel.IsVisible = gameDir is not null && MultipatchInstaller.CanSwitchInput(gameDir);
        if (!InputPanel.IsVisible)
            return;
        // Index 1 is gamepad and 0 is keyboard, both here and in every other place that reads
        // SelectedIndex.
        InputBox.SelectedIndex = MultipatchInstaller.UsesGamepad(gameDir!) ? 1 : 0;
        ShowInputNote();
        // The handler is attached only after the first selection is set, so loading never fires
        // SetInput.
        InputBox.SelectionChanged += Input_Changed;
    }

    private void ShowInputNote() => InputNote.Text = L.T(InputBox.SelectedIndex == 1
        ? "Menus use the gamepad's buttons and the game shows gamepad icons. ESC and Enter do not work in some menus."
        : "ESC and Enter work in every menu and the game shows keyboard icons. The gamepad's B button does not work in some menus.");

    private async void Input_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Disabling the box also makes Reload skip while the save runs.
        InputBox.IsEnabled = false;
        StatusText.Classes.Remove("error");
        bool gamepad = InputBox.SelectedIndex == 1;
        string directory = gameDir!;
        try
        {
            // Runs off the UI thread; the directory and choice are copied into locals before the
            // call.
            await Task.Run(() => MultipatchInstaller.SetInput(directory, gamepad));
            ShowInputNote();
            StatusText.Text = L.T("Saved. It applies the next time the game starts.");
            Telemetry.Track("settings_applied", new Dictionary<string, object?> { ["kind"] = gamepad ? "input_gamepad" : "input_keyboard" });
        }
        catch (Exception error)
        {
            LauncherDiagnostics.Error("Input choice failed", error);
            // The handler is detached while the box is reset to the stored choice, so the reset
            // does not fire another SetInput. A stored choice that cannot be read either leaves the
            // box as it is; the failure is still shown below.
            InputBox.SelectionChanged -= Input_Changed;
            try { InputBox.SelectedIndex = MultipatchInstaller.UsesGamepad(directory) ? 1 : 0; }
            catch (Exception) { }
            finally { InputBox.SelectionChanged += Input_Changed; }
            // Only an InvalidOperationException has its own message translated and shown; every
            // other error gets a generic message.
            Fail(error is InvalidOperationException ? L.T(error.Message) : L.T("An error occurred. See Diagnostics."));
        }
        InputBox.IsEnabled = true;
    }

    // Actions plus the sensitivity.
    private static string Snapshot(JsonObject response)
        => response["Actions"]?.ToJsonString() + response["MouseSensitivity"]?.ToJsonString();

    // Picks up bindings changed in Multipatch since they were loaded. A key
    // capture or a save in progress is never disturbed.
    internal void Reload()
    {
        // ApplyButton and InputBox are disabled only while Apply_Click or Input_Changed is
        // running, so these checks mean no save is in flight.
        if (gameDir is null || !IsEnabled || Capturing || !ApplyButton.IsEnabled || !InputBox.IsEnabled)
            return;
        try
        {
            if (InputPanel.IsVisible)
            {
                InputBox.SelectionChanged -= Input_Changed;
                try { InputBox.SelectedIndex = MultipatchInstaller.UsesGamepad(gameDir) ? 1 : 0; }
                finally { InputBox.SelectionChanged += Input_Changed; }
                ShowInputNote();
            }
            // Any pending local edits survive when the stored controls are unchanged. When they
            // differ, LoadCurrent replaces the rows and discards those edits.
            if (Snapshot(MultipatchBridge.LoadControlsFromMultipatch(gameDir)) == loaded)
                return;
            int selected = BindingsList.SelectedIndex;
            LoadCurrent();
            StatusText.Classes.Remove("error");
            // Keeps the old selection in range if the list got shorter, for example index 5 with 3
            // rows becomes 2. No selection (-1) stays -1.
            BindingsList.SelectedIndex = Math.Min(selected, rows.Count - 1);
        }
        catch (Exception error)
        {
            LauncherDiagnostics.Error("Could not read Multipatch controls", error);
            // Snapshot never returns null, so the next successful Reload always reloads.
            loaded = null;
            Fail(L.T("Controls could not be read. See Diagnostics."));
        }
    }

    private void LoadCurrent()
    {
        var response = MultipatchBridge.LoadControlsFromMultipatch(gameDir!);
        loaded = Snapshot(response);
        // The sensitivity is read as a JSON string. For example "75.6" becomes 76 and "0" becomes
        // 1, while a missing or unparseable value becomes 60.
        string? sensitivity = response["MouseSensitivity"]?.GetValue<string>();
        loadedSensitivity = double.TryParse(sensitivity, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? Math.Clamp(Math.Round(value), 1, 200) : 60;
        SensitivitySlider.Value = loadedSensitivity;
        SensitivityValue.Text = ((int)loadedSensitivity).ToString(CultureInfo.InvariantCulture);
        // Taken after the slider is set, so the loaded value becomes the unchanged baseline.
        marks.Capture();
        supportedKeys = ReadStrings(response["SupportedKeys"] as JsonArray);
        reservedKeys = ReadStrings(response["ReservedKeys"] as JsonArray);
        // Cleared before the Actions check, so a response without Actions leaves an empty list and
        // throws.
        rows.Clear();
        if (response["Actions"] is not JsonArray actions)
            throw new InvalidOperationException("Multipatch returned no keyboard actions.");
        // Entries that are not objects are skipped, and missing fields become empty strings. Only
        // the Action text is translated.
        foreach (var item in actions.OfType<JsonObject>())
        {
            var row = new ControlBindingRow(
                item["Command"]?.GetValue<string>() ?? "",
                L.T(item["Action"]?.GetValue<string>() ?? ""),
                item["Key"]?.GetValue<string>() ?? "",
                item["Default"]?.GetValue<string>() ?? "");
            // Every change to a row's key refreshes whether Revert is enabled.
            row.PropertyChanged += (_, _) => UpdateChanges();
            rows.Add(row);
        }
        UpdateChanges();
        StatusText.Text = L.F("Loaded {0} bindings. Apply writes and verifies them; gamepad bindings are preserved.", rows.Count);
    }

    private void List_DoubleTapped(object? sender, TappedEventArgs e) => BeginCapture();
    private void Change_Click(object? sender, RoutedEventArgs e) => BeginCapture();
    private void BeginCapture()
    {
        if (BindingsList.SelectedItem is not ControlBindingRow row)
        {
            StatusText.Text = L.T("Select an action first.");
            return;
        }
        capturing = row;
        CaptureText.Text = L.F("Press a key or mouse button for\n\"{0}\"\n\nEsc cancels", row.Action);
        CaptureOverlay.IsVisible = true;
        // The overlay needs focus for its tunnel key handler to receive keys.
        CaptureOverlay.Focus();
    }

    private void Capture_KeyDown(object? sender, KeyEventArgs e)
    {
        // Every key is swallowed during capture, so none reaches the list or its Enter handler.
        e.Handled = true;
        if (e.Key == Key.Escape) { EndCapture(null); return; }
        string? key = ToUe3Key(e.Key);
        // An unmapped key keeps the overlay open so the player can try again.
        if (key is null) { CaptureText.Text = L.T("That key is not supported here.\nTry another one, or Esc to cancel."); return; }
        EndCapture(key);
    }

    private void Capture_Pointer(object? sender, PointerPressedEventArgs e)
    {
        e.Handled = true;
        // Any other pointer kind maps to null, so EndCapture closes the overlay without binding
        // anything.
        string? key = e.GetCurrentPoint(this).Properties.PointerUpdateKind switch
        {
            PointerUpdateKind.LeftButtonPressed => "LeftMouseButton",
            PointerUpdateKind.RightButtonPressed => "RightMouseButton",
            PointerUpdateKind.MiddleButtonPressed => "MiddleMouseButton",
            PointerUpdateKind.XButton1Pressed => "ThumbMouseButton",
            PointerUpdateKind.XButton2Pressed => "ThumbMouseButton2",
            _ => null
        };
        EndCapture(key);
    }

    private void Capture_Wheel(object? sender, PointerWheelEventArgs e)
    {
        e.Handled = true;
        // A delta of zero or below counts as scrolling down.
        EndCapture(e.Delta.Y > 0 ? "MouseScrollUp" : "MouseScrollDown");
    }

    private void EndCapture(string? key)
    {
        var row = capturing;
        // Cleared first, so every early return below still leaves capture mode ended.
        capturing = null;
        CaptureOverlay.IsVisible = false;
        (BindingsList.ContainerFromIndex(Math.Max(0, BindingsList.SelectedIndex)) ?? BindingsList).Focus(NavigationMethod.Directional);
        if (row is null || key is null) return;
        // The supported and reserved checks are case-sensitive, but the duplicate check below
        // ignores case.
        if (!supportedKeys.Contains(key, StringComparer.Ordinal)) { StatusText.Text = L.T("That key name is not supported by the Multipatch editor."); return; }
        if (reservedKeys.Contains(key, StringComparer.Ordinal)) { StatusText.Text = L.F("{0} is reserved for pause or built-in Multipatch/Steam behavior.", key); return; }
        // The row being edited is excluded, so picking its current key again is accepted.
        var existing = rows.FirstOrDefault(other => other != row && string.Equals(other.Key, key, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) { StatusText.Text = L.F("{0} is already assigned to {1}.", key, existing.Action); return; }
        // Setting Key raises PropertyChanged, which re-runs UpdateChanges.
        row.Key = key;
        StatusText.Text = L.F("Pending change: {0} → {1}. Apply to write and verify it.", row.Action, key);
        // A key also claimed as a cheat hotkey triggers both actions at once.
        // Tell the player so they can avoid the conflict, but never block.
        try
        {
            if (gameDir is not null && CheatKeys.Keys(gameDir, GameRunner.DocumentsRoot(MultipatchBridge.Config)).Contains(key))
                StatusText.Text += " " + L.F("{0} is also a cheat hotkey, so the game does both. Turn the cheat hotkeys off on the Cheats page to avoid that.", key);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            LauncherDiagnostics.Info("Cheat key check skipped: " + error.Message);
        }
    }

    private async void Defaults_Click(object? sender, RoutedEventArgs e)
    {
        // Without a MainWindow as the top level, nothing is confirmed and nothing changes.
        bool confirmed = TopLevel.GetTopLevel(this) is MainWindow w && await w.ConfirmAsync(
            L.T("RESET TO DEFAULTS"),
            L.T("Every key and the mouse sensitivity go back to their defaults. Nothing is saved until you press Apply."),
            L.T("Reset to Defaults"));
        if (!confirmed)
            return;
        foreach (var row in rows)
            row.Key = row.Default;
        // 60 is the same fallback LoadCurrent uses when no sensitivity can be read.
        SensitivitySlider.Value = 60;
        StatusText.Text = L.T("Default keyboard and mouse bindings selected. Apply to write them; gamepad bindings remain untouched.");
    }

    private async void Apply_Click(object? sender, RoutedEventArgs e)
    {
        // Disabling Apply also makes Reload skip until the save finishes.
        ApplyButton.IsEnabled = false;
        StatusText.Classes.Remove("error");
        try
        {
            var bindings = new JsonObject();
            // Every row is sent, not only changed ones. If two rows share a Command, the later
            // row's key is the one kept.
            foreach (var row in rows)
                bindings[row.Command] = row.Key;
            // Null tells the bridge to leave the sensitivity alone. The exact comparison works
            // because the slider is set from the rounded loaded value.
            string? sensitivity = SensitivitySlider.Value == loadedSensitivity
                ? null : ((int)SensitivitySlider.Value).ToString(CultureInfo.InvariantCulture);
            string directory = gameDir!;
            await Task.Run(() => MultipatchBridge.ApplyControlsThroughMultipatch(directory, bindings, sensitivity));
            // Re-reading resets the rows, the snapshot and the change baseline to what was
            // actually stored.
            LoadCurrent();
            StatusText.Text = L.T("Controls saved and verified. Restart the game.");
            Telemetry.Track("settings_applied", new Dictionary<string, object?> { ["kind"] = "controls" });
        }
        catch (Exception error)
        {
            LauncherDiagnostics.Error("Controls apply failed", error);
            // The raw exception message is appended after the translated prefix.
            Fail(L.T("Controls were not applied. ") + error.Message);
        }
        finally
        {
            ApplyButton.IsEnabled = true;
        }
    }

    private async void Revert_Click(object? sender, RoutedEventArgs e)
    {
        bool confirmed = TopLevel.GetTopLevel(this) is MainWindow w && await w.ConfirmAsync(
            L.T("REVERT SETTINGS"), L.T("Your unsaved changes will be lost, and the saved settings come back."), L.T("Revert settings"));
        if (!confirmed)
            return;
        try
        {
            // Reverting re-reads the stored controls rather than restoring values kept in memory.
            LoadCurrent();
            StatusText.Classes.Remove("error");
            StatusText.Text = L.T("Unsaved changes were reverted.");
        }
        catch (Exception error)
        {
            LauncherDiagnostics.Error("Could not read Multipatch controls", error);
            Fail(L.T("Controls could not be read. See Diagnostics."));
        }
    }

    /// <summary>
    /// Revert is enabled when either the slider or any row differs from its loaded value.
    /// </summary>
    private void UpdateChanges() => RevertButton.IsEnabled =
        marks.Dirty || rows.Any(row => row.Changed);

    private void Fail(string message)
    {
        StatusText.Classes.Add("error");
        StatusText.Text = message;
    }

    /// <summary>
    /// A null array gives an empty list, and null or empty entries are dropped.
    /// </summary>
    private static string[] ReadStrings(JsonArray? array)
        => array?.Select(node => node?.GetValue<string>() ?? "").Where(value => value.Length > 0).ToArray() ?? [];

    /// <summary>
    /// Maps an Avalonia key to the name the Multipatch editor uses, or to null when it has no
    /// mapping. The result is still checked against supportedKeys in EndCapture.
    /// </summary>
    private static string? ToUe3Key(Key key)
    {
        // Letters and F1 to F12 keep their enum names, for example Key.Q gives "Q" and Key.F5
        // gives "F5". This relies on each range being contiguous in the enum.
        if ((key >= Key.A && key <= Key.Z) || (key >= Key.F1 && key <= Key.F12)) return key.ToString();
        string[] digits = ["Zero", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine"];
        // The offset from D0 picks the word, so Key.D7 gives "Seven" and Key.NumPad3 below gives
        // "NumPadThree".
        if (key >= Key.D0 && key <= Key.D9) return digits[key - Key.D0];
        if (key >= Key.NumPad0 && key <= Key.NumPad9) return "NumPad" + digits[key - Key.NumPad0];
        return key switch
        {
            Key.Space => "SpaceBar",
            Key.Tab => "Tab",
            Key.Enter => "Enter",
            Key.Back => "BackSpace",
            Key.CapsLock => "CapsLock",
            Key.Up => "Up",
            Key.Down => "Down",
            Key.Left => "Left",
            Key.Right => "Right",
            Key.Home => "Home",
            Key.End => "End",
            Key.PageUp => "PageUp",
            Key.PageDown => "PageDown",
            Key.Insert => "Insert",
            Key.Delete => "Delete",
            Key.LeftShift => "LeftShift",
            Key.RightShift => "RightShift",
            Key.LeftCtrl => "LeftControl",
            Key.RightCtrl => "RightControl",
            Key.LeftAlt => "LeftAlt",
            Key.RightAlt => "RightAlt",
            Key.OemTilde => "Tilde",
            Key.OemMinus => "Underscore",
            Key.OemPlus => "Equals",
            Key.OemOpenBrackets => "LeftBracket",
            Key.OemCloseBrackets => "RightBracket",
            Key.OemPipe => "Backslash",
            Key.OemSemicolon => "Semicolon",
            Key.OemQuotes => "Quote",
            Key.OemComma => "Comma",
            Key.OemPeriod => "Period",
            Key.OemQuestion => "Slash",
            Key.Multiply => "Multiply",
            Key.Add => "Add",
            Key.Subtract => "Subtract",
            Key.Decimal => "Decimal",
            Key.Divide => "Divide",
            Key.NumLock => "NumLock",
            _ => null
        };
    }
}
