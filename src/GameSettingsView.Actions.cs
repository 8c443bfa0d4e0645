/*
 * Handles the game settings page's buttons: applying the graphics settings, turning the Vulkan
 * renderer (DXVK) and HUD scaling on or off, and resetting the options to defaults. Each handler
 * disables its own control while it works, clears the error style on the status line, and
 * re-enables the control in a finally block, so a failure never leaves it disabled. Failures are
 * logged and shown through Fail, and the DXVK and HUD boxes then go back to the state found on
 * disk.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Text.Json.Nodes;


namespace BriroVex;

public partial class GameSettingsView : UserControl
{
    private async void Apply_Click(object? sender, RoutedEventArgs e)
    {
        // Disabled for the whole apply, so a second click cannot start an overlapping write.
        ApplyButton.IsEnabled = false;
        StatusText.Classes.Remove("error");
        try
        {
            // The request is built here on the UI thread from the controls, and the folder is
            // copied to a local, so the background task reads no controls or fields.
            JsonObject request = BuildRequest();
            string directory = gameDir;
            await Task.Run(() => MultipatchBridge.ApplyGraphicsThroughMultipatch(directory, request));
            // Reloading after success shows what the files now hold rather than what was typed.
            LoadCurrent();
            StatusText.Text = L.T("Settings saved and verified. Restart the game.");
            Telemetry.Track("settings_applied", new Dictionary<string, object> { ["kind"] = "graphics" });
        }
        catch (Exception ex)
        {
            LauncherDiagnostics.Error("Game Settings apply failed", ex);
            Fail(L.T("Settings were not applied. ") + ex.Message);
        }
        finally
        {
            ApplyButton.IsEnabled = true;
        }
    }

    private async void Dxvk_Click(object? sender, RoutedEventArgs e)
    {
        // The click has already flipped the box, so its new state is the one being asked for.
        bool on = DxvkCheck.IsChecked.GetValueOrDefault();
        DxvkCheck.IsEnabled = false;
        StatusText.Classes.Remove("error");
        string directory = gameDir;
        try
        {
            if (on)
            {
                StatusText.Text = L.T("Downloading DXVK...");
                await Dxvk.InstallAsync(directory);
            }
            else
            {
                Dxvk.Remove(directory);
                if (DisplayModeBox.SelectedIndex == 2) DisplayModeBox.SelectedIndex = 0;
            }
            UpdateBorderlessLock();
            UpdateChannelLock();
            StatusText.Text = L.T(on
                ? "Vulkan renderer on. It applies the next time the game starts."
                : "Vulkan renderer off. The game uses DirectX 9 again.");
            Telemetry.Track("dxvk", new Dictionary<string, object> { ["enabled"] = on });
        }
        catch (Exception ex)
        {
            LauncherDiagnostics.Error("DXVK change failed", ex);
            // On failure the box follows whether DXVK is actually installed, not what was clicked.
            DxvkCheck.IsChecked = Dxvk.Installed(directory);
            // HttpClient reports timeouts as TaskCanceledException, so both count as a download
            // problem.
            bool network = ex is HttpRequestException or TaskCanceledException;
            Fail(network
                ? L.T("DXVK could not be downloaded. Check your connection.")
                : L.T("An error occurred. See Diagnostics."));
        }
        finally
        {
            DxvkCheck.IsEnabled = true;
        }
    }

    private async void Hud_Click(object? sender, RoutedEventArgs e)
    {
        bool on = HudCheck.IsChecked.GetValueOrDefault();
        string directory = gameDir;
        HudCheck.IsEnabled = false;
        StatusText.Classes.Remove("error");
        try
        {
            await Task.Run(() => MultipatchInstaller.SetHudScaling(directory, on));
            StatusText.Text = L.T("Saved. It applies the next time the game starts.");
        }
        catch (Exception ex)
        {
            LauncherDiagnostics.Error("HUD scaling change failed", ex);
            HudCheck.IsChecked = MultipatchInstaller.UsesHudScaling(directory);
            // Only an InvalidOperationException's message is shown, translated; any other error
            // gets the generic text.
            Fail(ex is InvalidOperationException ? L.T(ex.Message) : L.T("An error occurred. See Diagnostics."));
        }
        finally
        {
            HudCheck.IsEnabled = true;
        }
    }

    private async void Reset_Click(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not MainWindow window) return;
        bool confirmed = await window.ConfirmAsync(
            L.T("RESET TO DEFAULTS"),
            L.T("Every option in General, Display, Graphics and Audio goes back to its default. Nothing is saved until you press Apply settings."),
            L.T("Reset to Defaults"));
        if (!confirmed) return;
        // The game language and drive type are read before the reset and put back inside the same
        // batch, so the defaults leave them as they were and the change marks are worked out once,
        // on the final values.
        int language = languages?.GameLanguage.SelectedIndex ?? -1;
        int drive = DriveTypeBox.SelectedIndex;
        marks.Batch(() =>
        {
            Fill(new JsonObject());
            if (languages is not null) languages.GameLanguage.SelectedIndex = language;
            DriveTypeBox.SelectedIndex = drive;
        });
        StatusText.Classes.Remove("error");
        StatusText.Text = L.T("Defaults selected. Press Apply settings to save them.");
    }
}
