/*
 * Keeps the settings form's linked controls in step, turns the form into the JSON request for the
 * helper, and reads values back out of JSON with fallbacks. The FOV slider follows its auto box,
 * the custom-size boxes follow the resolution dropdown, and the DXVK box locks Borderless and the
 * larger audio channel counts. BuildRequest checks the resolution, the limits and the language
 * before building anything, and throws ArgumentException with a message meant for the user on the
 * first bad value. Revert asks the user to confirm, reloads the saved settings through
 * LoadCurrent, and reports any failure through Fail.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace BriroVex;

/// <summary>
/// Multipatch settings: graphics, audio, launcher behavior and HUD page.
/// </summary>
public partial class GameSettingsView : UserControl
{
    /// <summary>Common display resolutions.</summary>
    private static readonly (int W, int H)[] CommonResolutions =
    [
        (1280, 720), (1280, 800), (1366, 768), (1600, 900), (1680, 1050),
        (1920, 1080), (1920, 1200), (2560, 1080), (2560, 1440), (2560, 1600),
        (3440, 1440), (3840, 1600), (3840, 2160), (5120, 1440), (5120, 2160),
        (5760, 1080), (7680, 1440), (7680, 4320),
    ];

    /// <summary>
    /// Subtitle size values the game understands, in the order of the dropdown's items.
    /// </summary>
    private static readonly string[] SubtitleSizes = ["big", "normal", "default"];

    private void OnValueChanged(object? sender, AvaloniaPropertyChangedEventArgs change)
    {
        // Only changes to the slider's Value refresh the FOV display; every other property change
        // is ignored.
        if (change.Property == RangeBase.ValueProperty) UpdateFov();
    }

    /// <summary>Auto mode disables the slider.</summary>
    private void FovAuto_Chosen(object? sender, RoutedEventArgs e)
    {
        // An indeterminate (null) check state counts as unticked, so the slider stays enabled.
        FovSlider.IsEnabled = !FovAutoCheck.IsChecked.GetValueOrDefault();
        UpdateFov();
    }

    private void Resolution_Changed(object? sender, SelectionChangedEventArgs e) => ShowCustomResolution();

    private void ShowCustomResolution()
    {
        CustomResolutionRow.IsVisible = CustomResolution;
        // When a preset is picked, its width and height are copied into the custom boxes, so
        // switching to custom starts from that size.
        if (CustomResolution || ResolutionBox.SelectedItem is not string selected) return;
        var parts = Plain(selected).Split('x');
        // Text that does not split into exactly two parts on 'x' leaves the boxes untouched.
        if (parts is not [var width, var height]) return;
        CustomWidthBox.Text = width;
        CustomHeightBox.Text = height;
    }

    /// <summary>Reads both sizes into a WxH value the game accepts.</summary>
    private string CustomSize()
    {
        // NumberStyles.None rejects signs, separators and decimals, so "-800" and "1,920" fail; a
        // null Text also fails. Outer spaces are trimmed first, and leading zeros are accepted.
        if (!int.TryParse(CustomWidthBox.Text?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture,
                out var width) ||
            !int.TryParse(CustomHeightBox.Text?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture,
                out var height))
        {
            throw new ArgumentException(L.T("Type the width and height of the custom resolution as whole numbers."));
        }

        // Either side alone can fail the check: 800x400 is rejected for its height.
        if (width < 640 || height < 480)
            throw new ArgumentException(L.F("{0}x{1} is not supported: the game needs at least 640x480.", width, height));

        // This check runs only when largestResolution splits into two parts. With "2560x1440", a
        // size of 3840x1080 is rejected for its width even though its height fits.
        if (largestResolution?.Split('x') is [var mw, var mh])
        {
            var maxWidth = int.Parse(mw, CultureInfo.InvariantCulture);
            var maxHeight = int.Parse(mh, CultureInfo.InvariantCulture);
            if (width > maxWidth || height > maxHeight)
                throw new ArgumentException(
                    L.F("{0}x{1} is not supported: it is larger than your main display ({2}). Turn on DSR (NVIDIA) or VSR (AMD) in the graphics driver for bigger sizes.",
                        width, height, largestResolution));
        }

        // The value is rebuilt from the parsed numbers, so a typed "01920" is sent as "1920".
        return width.ToString(CultureInfo.InvariantCulture) + "x" + height.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Unticking an effect writes a Disabled entry; ticking the box clears it.</summary>
    private IEnumerable<(string Value, CheckBox Box)> Effects() =>
    [
        ("MotionBlur", MotionBlurCheck),
        ("DepthOfField", DepthOfFieldCheck),
        ("Bloom", BloomCheck),
        ("LensFlares", LensFlaresCheck),
        ("LightShafts", LightShaftsCheck),
        ("Distortion", DistortionCheck),
        ("RadialBlur", RadialBlurCheck),
        ("Subsurface", SubsurfaceCheck),
        ("SeparateTranslucency", SeparateTranslucencyCheck),
    ];

    /// <summary>Reads the form into the helper's JSON request. May throw on a bad value.</summary>
    private JsonObject BuildRequest()
    {
        // A custom size may throw here. Otherwise the dropdown's text is used, or "native" when
        // nothing is selected.
        var resolution = CustomResolution
            ? CustomSize()
            : Plain(ResolutionBox.SelectedItem as string ?? "native");
        // A null result from LimitValue means the text was rejected, and it stops the whole
        // request.
        var fpsLimit = LimitValue(FpsBox.Text, "Unlimited") ??
                       throw new ArgumentException("FPS limit must be an integer from 0 to 500.");
        var refreshRate = LimitValue(RefreshBox.Text, "Default") ??
                          throw new ArgumentException("Refresh rate must be an integer from 0 to 1000.");

        // Only unticked boxes add their name, so an empty array means every effect stays on.
        var disabled = new JsonArray();
        foreach (var effect in Effects())
            if (!effect.Box.IsChecked.GetValueOrDefault()) disabled.Add(effect.Value);

        // With no selected language the code falls back to "INT", which must still pass both
        // checks below.
        var code = languages?.SelectedGameLanguage?.Code ?? "INT";
        if (code.Length != 3)
            throw new ArgumentException(L.T("Type the game's three-letter language code, such as FRA or POL."));
        // The message depends on the entry: when the selected language's Name equals its code, it
        // names the missing Localization folder; otherwise it points to the download.
        if (!GameLanguages.Installed(gameDir!, code))
            throw new ArgumentException(languages?.SelectedGameLanguage?.Name == code
                ? L.F("This game has no {0} language: {1} is missing. Install the language pack first.", code,
                    Path.Combine("GearGame", "Localization", code))
                : L.T("This language pack is not installed. Download it from Nexus Mods first."));

        // Display index 2 (Borderless) or a size equal to nativeResolution is sent as "native".
        // Fullscreen is true for indices 0 and 2. An Fov of 0 means auto. With no selection (-1),
        // anisotropy maps to 16, anti-aliasing to "off" and audio channels to 32. A subtitle index
        // of -1 is raised to 0, which gives "big". DisableRunShake is the inverse of its box.
        return new JsonObject
        {
            ["Resolution"] = DisplayModeBox.SelectedIndex == 2 || resolution == nativeResolution
                ? "native"
                : resolution,
            ["Language"] = code,
            ["Fullscreen"] = DisplayModeBox.SelectedIndex != 1, // Windowed
            ["Borderless"] = DisplayModeBox.SelectedIndex == 2,
            ["VSync"] = VsyncCheck.IsChecked.GetValueOrDefault(),
            ["FpsLimit"] = fpsLimit,
            ["RefreshRate"] = refreshRate,
            ["Fov"] = FovAutoCheck.IsChecked.GetValueOrDefault() ? 0 : (int)FovSlider.Value,
            ["FovAllModes"] = FovAllModesCheck.IsChecked.GetValueOrDefault(),
            ["AntiAliasing"] = AaBox.SelectedIndex switch { 1 => "msaa2x", 2 => "msaa4x", _ => "off" },
            ["Anisotropy"] = AnisotropyBox.SelectedIndex switch { 0 => 1, 1 => 2, 2 => 4, 3 => 8, _ => 16 },
            ["GraphicsQuality"] = QualityValue(GraphicsQualityBox),
            ["ShadowQuality"] = QualityValue(ShadowQualityBox),
            ["TextureQuality"] = QualityValue(TextureQualityBox),
            ["FoliageQuality"] = QualityValue(FoliageQualityBox),
            ["DriveType"] = DriveTypeBox.SelectedIndex == 1 ? "hdd" : "ssd",
            ["AmbientOcclusion"] = AmbientOcclusionCheck.IsChecked.GetValueOrDefault(),
            ["Disabled"] = disabled,
            ["AudioChannels"] = AudioChannelsBox.SelectedIndex switch { 1 => 64, 2 => 128, _ => 32 },
            ["AudioFilter"] = AudioFilterCheck.IsChecked.GetValueOrDefault(),
            ["MasterVolume"] = (int)MasterSlider.Value,
            ["MusicVolume"] = (int)MusicSlider.Value,
            ["EffectsVolume"] = (int)EffectsSlider.Value,
            ["DialogueVolume"] = (int)DialogueSlider.Value,
            ["DisableRunShake"] = !runShake.IsChecked.GetValueOrDefault(),
            ["SubtitleSize"] = SubtitleSizes[Math.Max(0, SubtitleBox.SelectedIndex)],
            ["HordeBeast"] = hordeBeast.IsChecked.GetValueOrDefault(),
        };
    }

    /// <summary>Borderless is DXVK-only: keep it off (with its tooltip) otherwise.</summary>
    private void UpdateBorderlessLock()
    {
        // With DXVK off, Borderless is greyed out and the tooltip explains why; with DXVK on, the
        // tooltip is cleared.
        var dxvk = DxvkCheck.IsChecked.GetValueOrDefault();
        BorderlessItem.IsEnabled = dxvk;
        ToolTip.SetTip(BorderlessItem, dxvk ? null : L.T("Turn on the Vulkan renderer (DXVK) below to use Borderless window."));
    }

    /// <summary>Every channel option but the first needs DXVK off; grey them out while it is on.</summary>
    private void UpdateChannelLock()
    {
        var dxvk = DxvkCheck.IsChecked.GetValueOrDefault();
        // Skip(1) leaves the first item, the 32-channel choice, always enabled. Only ComboBoxItem
        // entries are touched.
        foreach (var item in AudioChannelsBox.Items.OfType<ComboBoxItem>().Skip(1))
        {
            item.IsEnabled = !dxvk;
            ToolTip.SetTip(item, dxvk ? L.T("Not available with the Vulkan renderer (DXVK).") : null);
        }
        // The selection is moved back to the first item so that a greyed-out count doesn't stay
        // chosen.
        if (dxvk && AudioChannelsBox.SelectedIndex > 0) AudioChannelsBox.SelectedIndex = 0;
    }

    /// <summary>Reloads the last saved settings, dropping unsaved changes.</summary>
    private async void Revert_Click(object? sender, RoutedEventArgs e)
    {
        // The handler returns quietly when it is not hosted in a MainWindow or when the user
        // cancels the dialog.
        if (TopLevel.GetTopLevel(this) is not MainWindow window ||
            !await window.ConfirmAsync(L.T("REVERT SETTINGS"),
                L.T("Your unsaved changes will be lost, and the saved settings come back."),
                L.T("Revert settings"))) return;

        try
        {
            // The error style is removed only after LoadCurrent succeeds. A failure is logged and
            // shown through Fail instead.
            LoadCurrent();
            StatusText.Classes.Remove("error");
            StatusText.Text = L.T("Unsaved changes were reverted.");
        }
        catch (Exception ex)
        {
            LauncherDiagnostics.Error("Could not read Multipatch Game Settings", ex);
            Fail(L.T("Multipatch settings could not be read. See Diagnostics."));
        }
    }

    private void Fail(string message)
    {
        // The "error" class styles the status text, and a successful revert removes it.
        StatusText.Classes.Add("error");
        StatusText.Text = message;
    }

    /// <summary>
    /// Revert is only available while marks reports unsaved changes.
    /// </summary>
    private void UpdateRevert() => RevertButton.IsEnabled = marks.Dirty;

    /// <summary>
    /// Formats with the invariant culture, so (1920, 1080) becomes "1920x1080".
    /// </summary>
    internal static string ResolutionText((int Width, int Height) r) =>
        r.Width.ToString(CultureInfo.InvariantCulture) + "x" + r.Height.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A missing key or a JSON null gives the fallback, but a value that is not a string makes
    /// GetValue throw instead.
    /// </summary>
    private static string GetString(JsonObject obj, string name, string fallback) =>
        obj[name]?.GetValue<string>() ?? fallback;

    private static int GetInt(JsonObject obj, string name, int fallback)
    {
        if (obj[name] is JsonValue value)
        {
            // An int is read first, then a double is rounded: 90.6 gives 91, and 2.5 gives 2
            // because Math.Round rounds halves to even. Any other kind of value gives the
            // fallback.
            if (value.TryGetValue<int>(out var number)) return number;
            if (value.TryGetValue<double>(out var real)) return (int)Math.Round(real);
        }
        return fallback;
    }

    /// <summary>
    /// Any value that cannot be read as a bool gives the fallback.
    /// </summary>
    private static bool GetBool(JsonObject obj, string name, bool fallback) =>
        obj[name] is JsonValue value && value.TryGetValue<bool>(out var flag) ? flag : fallback;

    /// <summary>
    /// The match ignores case, so "Ultra" gives 3. "high" and any unknown text give 2.
    /// </summary>
    private static int QualityIndex(string value) => value.ToLowerInvariant() switch
    {
        "low" => 0,
        "medium" => 1,
        "ultra" => 3,
        _ => 2,
    };

    /// <summary>
    /// The index is clamped, so no selection (-1) sends "low". The order matches QualityIndex, so
    /// values survive a save and reload.
    /// </summary>
    private static string QualityValue(ComboBox box) =>
        new[] { "low", "medium", "high", "ultra" }[Math.Clamp(box.SelectedIndex, 0, 3)];
}
