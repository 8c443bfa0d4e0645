/*
 * Builds a horizontal row of colored buttons, one per theme option, that switch and save the
 * launcher theme when clicked. Each button is stored by theme id, and a handler on the theme
 * change event moves the "selected" class to the button that matches the current theme.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System.Collections.Generic;

namespace BriroVex;

/// <summary>
/// Inline swatch picker for the launcher themes. Clicking a swatch applies
/// the theme live, saves it to the launcher settings, and the whole window repaints.
/// </summary>
internal sealed class ThemePicker : StackPanel
{
    /// <summary>
    /// Keyed by option id. A repeated id would overwrite the earlier entry, and that button would
    /// never be marked.
    /// </summary>
    private readonly Dictionary<string, Button> swatches = new();

    internal ThemePicker(LauncherConfig config, string exeDir)
    {
        Orientation = Orientation.Horizontal;
        foreach (LauncherTheme.Option option in LauncherTheme.Options)
        {
            Button swatch = new()
            {
                Background = new SolidColorBrush(option.Accent)
            };
            swatch.Classes.Add("swatch");
            ToolTip.SetTip(swatch, L.T(option.Name));
            AutomationProperties.SetName(swatch, "Theme " + option.Name);
            swatch.Click += (_, _) =>
            {
                // The theme is applied before saving, so the window repaints even if the save
                // below throws. A failed save is only logged.
                LauncherTheme.Apply(option.Id);
                config.Theme = option.Id;
                try
                {
                    config.Save(exeDir);
                }
                catch (System.Exception ex)
                {
                    LauncherDiagnostics.Error("Settings save failed", ex);
                }
            };
            swatches[option.Id] = swatch;
            Children.Add(swatch);
        }

        LauncherTheme.Changed += Mark;
        // Marks right away so the starting theme shows before any change event fires.
        Mark();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        LauncherTheme.Changed -= Mark;
        base.OnDetachedFromVisualTree(e);
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // Removing the handler before adding it stops a second subscription, because the
        // constructor has already subscribed.
        LauncherTheme.Changed -= Mark;
        LauncherTheme.Changed += Mark;
        Mark();
        base.OnAttachedToVisualTree(e);
    }

    private void Mark()
    {
        foreach ((string id, Button swatch) in swatches)
        {
            // Set adds or removes the class based on the comparison, so only buttons whose id
            // equals the current theme keep it.
            swatch.Classes.Set("selected", id == LauncherTheme.Current);
        }
    }
}
