// Runtime accent recolour. The launcher's chrome is Avalonia theme *variables*
// referenced from Styles.xaml (TextBrush, ...) and resolved live through
// DynamicResource, so re-setting the Application-level values below repaints
// every open window. No restart, no per-control rebinding.
//
// The surfaces (ink, sidebar, panel, field, line) take the accent's hue at
// their own fixed saturation and lightness for each mode.

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;

namespace BriroVex;

/// <summary>
/// All state is static and applies to the whole application's resources.
/// </summary>
internal static class LauncherTheme
{
    internal sealed record Option(string Id, string Name, Color Accent);

    /// The seven accent themes. The surfaces of each are derived from its
    /// accent at apply time.
    internal static readonly Option[] Options =
    {
        new("blue",   "Blue",   Color.Parse("#16809F")),
        new("red",    "Red",    Color.Parse("#C22A30")),
        new("green",  "Green",  Color.Parse("#3B8238")),
        new("amber",  "Amber",  Color.Parse("#B5650F")),
        new("purple", "Purple", Color.Parse("#7B4FB5")),
        new("pink",   "Pink",   Color.Parse("#C2357E")),
        new("yellow", "Yellow", Color.Parse("#A88600"))
    };

    internal static string Current { get; private set; } = "blue";
    /// <summary>
    /// Anything other than "dark" or "light" resolves like auto below. Only the exact "auto"
    /// re-applies on OS changes.
    /// </summary>
    internal static string Mode { get; private set; } = "auto";   // auto | light | dark

    /// Fires after a theme is applied.
    internal static event Action? Changed;

    /// <summary>
    /// The OS-appearance handler is subscribed once per process. Later Apply calls add no more
    /// handlers.
    /// </summary>
    static bool watching;

    /// Builds a vertical gradient brush.
    static LinearGradientBrush Gradient(params (Color, double)[] stops)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = RelativePoint.TopLeft,
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative)
        };
        foreach (var (color, offset) in stops)
            brush.GradientStops.Add(new GradientStop(color, offset));
        return brush;
    }

    /// Applies an accent. mode: "dark" | "light" | "auto" (follow the OS).
    internal static void Apply(string id, string? mode = null)
    {
        // An unknown id falls back to the first option, and Current records that. For example,
        // "teal" becomes "blue".
        var option = Array.Find(Options, o => o.Id == id) ?? Options[0];
        Current = option.Id;
        // A null mode keeps the previous one, so the OS watcher's Apply(Current) stays on Auto.
        Mode = mode ?? Mode;

        // Requires the Avalonia application to be running. Before that, Application.Current is
        // null.
        var resources = Application.Current!.Resources;
        var ps = Application.Current.PlatformSettings;
        // Without platform settings there is no watcher, and Auto resolves to dark below.
        if (!watching && ps is not null)
        {
            // Follow the OS appearance while a theme is on Auto.
            watching = true;
            ps.ColorValuesChanged += (_, _) =>
            {
                // Mode is read when the event fires, so switching to light or dark silences the
                // handler without unsubscribing it.
                if (Mode == "auto")
                {
                    Apply(Current);
                }
            };
        }

        // Sidebar + panels are near-white in light mode, so the surfaces
        // below track the variant instead of staying dark-only.
        var dark = Mode == "dark" || (Mode != "light"
            && ps?.GetColorValues().ThemeVariant != PlatformThemeVariant.Light);

        // Fluent's own controls follow the same variant.
        Application.Current.RequestedThemeVariant =
            dark ? ThemeVariant.Dark : ThemeVariant.Light;

        // S and L are in 0..1 and H is in degrees. Blue #16809F gives about H 194°, S 0.76, L
        // 0.36, so Light3 is L 0.58 and Dark3 is L 0.16. Shade clamps L to 0..1.
        var accentHsl = option.Accent.ToHsl();
        var hue = accentHsl.H;
        var saturation = accentHsl.S;
        var lightness = accentHsl.L;

        // Surface returns the accent's hue at the given saturation/lightness.
        Color Surface(double s, double l) =>
            new HslColor(1, hue, s, l).ToRgb();

        // Shade returns the accent with only its lightness moved by `shift`.
        Color Shade(double shift) =>
            new HslColor(1, hue, saturation,
                Math.Clamp(lightness + shift, 0, 1)).ToRgb();

        // The accent family Fluent binds: plain, hover/pressed (Light*) and
        // the darker steps (Dark*).
        var tokens = new[]
        {
            ("SystemAccentColor", option.Accent),
            ("SystemAccentColorLight1", Shade(0.07)),
            ("SystemAccentColorLight2", Shade(0.14)),
            ("SystemAccentColorLight3", Shade(0.22)),
            ("SystemAccentColorDark1", Shade(-0.07)),
            ("SystemAccentColorDark2", Shade(-0.14)),
            ("SystemAccentColorDark3", Shade(-0.2))
        };
        // Fluent's accent keys hold Colors, not brushes.
        foreach (var (key, color) in tokens)
            resources[key] = color;

        // Shared values, reused below so the ComboBox, TextBox and Expander keys match the
        // launcher's own field and line brushes.
        var fieldBack = dark ? Surface(0.11, 0.125) : Surface(0.14, 0.925);
        var fieldHover = dark ? Surface(0.11, 0.16) : Surface(0.18, 0.84);
        var lineBack = dark ? Surface(0.11, 0.205) : Surface(0.14, 0.8);
        var lineBackHover = dark ? Surface(0.18, 0.35) : Surface(0.18, 0.6);
        // In light mode the dim accent is the full accent.
        var accentDim = dark ? Surface(0.38, 0.165) : option.Accent;
        var disabledBorder = dark ? Surface(0.5, 0.24) : Shade(0.14);
        // Also the base colour for the home fade and scrim gradients.
        var ink = dark ? Surface(0.1, 0.04) : Surface(0.12, 0.965);

        foreach (var (key, color) in new[]
        {
            ("InkBrush", ink),
            ("SidebarBrush", dark ? Surface(0.12, 0.063) : Surface(0.14, 0.925)),
            ("PanelBrush", dark ? Surface(0.11, 0.088) : Colors.White),
            ("FieldBrush", fieldBack),
            ("FieldHoverBrush", fieldHover),
            ("LineBrush", lineBack),
            ("LineHoverBrush", lineBackHover),
            ("TextBrush", dark ? Surface(0.12, 0.93) : Surface(0.2, 0.1)),
            ("MutedBrush", dark ? Surface(0.07, 0.67) : Surface(0.1, 0.36)),
            ("StatusBrush", dark ? Surface(0.1, 0.83) : Surface(0.14, 0.22)),
            ("AccentBrush", option.Accent),
            ("AccentHoverBrush", Shade(0.07)),
            ("AccentTextBrush", new HslColor(1, hue, Math.Min(saturation + 0.1, 1), dark ? 0.68 : 0.32).ToRgb()),
            ("AccentDimBrush", accentDim),
            ("AccentDisabledBorderBrush", disabledBorder),
            ("AccentDisabledTextBrush", dark ? Surface(0.15, 0.66) : Colors.White),
            ("DisabledBrush", dark ? Surface(0.1, 0.09) : Surface(0.1, 0.88)),
            ("DisabledTextBrush", dark ? Surface(0.05, 0.52) : Surface(0.05, 0.58)),
            ("ComboBoxBackground", fieldBack),
            ("ComboBoxBackgroundPointerOver", fieldHover),
            ("ComboBoxBackgroundPressed", fieldHover),
            ("ComboBoxBackgroundFocused", fieldHover),
            ("ComboBoxBorderBrush", lineBack),
            ("ComboBoxBorderBrushPointerOver", lineBackHover),
            ("ComboBoxDropDownBackground", fieldBack),
            ("ComboBoxDropDownBorderBrush", lineBack),
            ("ComboBoxItemBackgroundPointerOver", dark ? accentDim : fieldHover),
            ("ComboBoxItemBackgroundSelected", dark ? disabledBorder : lineBack),
            ("ComboBoxItemBackgroundSelectedPointerOver", dark ? Shade(-0.14) : lineBackHover),
            ("TextControlBackground", fieldBack),
            ("TextControlBackgroundPointerOver", fieldHover),
            ("TextControlBackgroundFocused", fieldHover),
            ("TextControlBorderBrush", lineBack),
            ("TextControlBorderBrushPointerOver", lineBackHover),
            ("TextControlBorderBrushFocused", option.Accent),
            ("ExpanderHeaderBackground", dark ? Surface(0.11, 0.088) : Colors.White),
            ("ExpanderHeaderBackgroundPointerOver", fieldBack),
            ("ExpanderHeaderBackgroundPressed", fieldHover),
            ("ExpanderHeaderBorderBrush", lineBack),
            ("ExpanderHeaderBorderBrushPointerOver", lineBackHover),
            ("ExpanderHeaderBorderBrushPressed", lineBackHover),
            ("ExpanderContentBackground", dark ? Surface(0.11, 0.088) : Colors.White),
            ("ExpanderContentBorderBrush", lineBack)
        })
        {
            // Replacing the value makes every DynamicResource reference repaint.
            resources[key] = new SolidColorBrush(color);
        }

        // Same RGB as fieldHover at alpha 0, so a blend toward fieldHover changes only opacity and
        // does not pass through transparent black.
        resources["HoverClearBrush"] = new SolidColorBrush(
            Color.FromArgb(0, fieldHover.R, fieldHover.G, fieldHover.B));

        // The home picture fades into the ink surface.
        resources["HomeFadeBrush"] = Gradient(
            (Color.FromArgb(0, ink.R, ink.G, ink.B), 0),
            (ink, 1));
        // Alpha 235/255 is about 92% opacity at 40% of the height.
        resources["HomeScrimBrush"] = Gradient(
            (Color.FromArgb(0, ink.R, ink.G, ink.B), 0),
            (Color.FromArgb(235, ink.R, ink.G, ink.B), 0.4),
            (ink, 1));

        // Raised after every resource is set, so handlers see the new Current, Mode and brushes.
        Changed?.Invoke();
    }
}
