/*
 * Builds the recommended mods page: two cards, one for mods and one for community translations.
 * Each card is built by Section from a static table of name, description, image asset and link.
 * The finished stack goes to InfoUi.Titled under a heading.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace BriroVex;

internal sealed class RecommendedPage : UserControl
{
    /// <summary>
    /// Each tuple becomes one row: Name in bold, About as muted text, Image loaded through
    /// InfoUi.Asset as the thumbnail, and Url opened by that row's button.
    /// </summary>
    private static readonly (string Name, string About, string Image, string Url)[] Mods =
    [
        ("HD Textures Pack", "Sharper textures for the whole game. Install it before or after the Multipatch, in any order.", "mods/hd_textures.jpg", "https://www.nexusmods.com/gearsofwar3/mods/28"),
        ("HD Movies Pack", "Cinematics in high definition. Replace Tower_Outro.bik with the original file, or the game crashes at the final movie.", "mods/hd_movies.jpg", "https://www.nexusmods.com/gearsofwar3/mods/29?tab=files"),
    ];

    private static readonly (string Name, string About, string Image, string Url)[] Languages =
    [
        ("Türkçe", "Turkish translation.", "mods/turkish.jpg", "https://www.nexusmods.com/gearsofwar3/mods/26"),
        ("Português - Brasil", "Brazilian Portuguese translation. Install the Multipatch again after it.", "mods/ptbr.jpg", "https://www.nexusmods.com/gearsofwar3/mods/24"),
        ("繁體中文", "Traditional Chinese translation. Its larger subtitle font is already in the launcher, so mod 35 is not needed.", "mods/chinese.jpg", "https://www.nexusmods.com/gearsofwar3/mods/31"),
        ("Русский", "Russian translation.", "mods/russian.jpg", "https://www.nexusmods.com/gearsofwar3/mods/33"),
    ];

    internal RecommendedPage()
    {
        StackPanel body = new();
        body.Children.Add(Section("RECOMMENDED MODS", Mods));

        // Only this section passes the optional note and footer, so the mods card shows just its
        // heading and rows.
        body.Children.Add(Section(
            "COMMUNITY LANGUAGES",
            Languages,
            "Download these from Nexus Mods and install them yourself. Then choose the language in Settings > General > Game language: the launcher sets it up to work with the Multipatch.",
            "Made a translation? Upload it to Nexus Mods (nexusmods.com/games/gearsofwar3/mods) and contact ObbeNor. It will gladly be added here."));

        Content = InfoUi.Titled(L.T("RECOMMENDED"), body);
    }

    /// <summary>
    /// Adds children in a fixed order: heading, optional note, one row per item, optional footer. A
    /// null note or footer is skipped, and an empty items array leaves only the heading and any
    /// note or footer.
    /// </summary>
    private static Control Section(
        string title,
        (string Name, string About, string Image, string Url)[] items,
        string? note = null,
        string? footer = null)
    {
        StackPanel panel = new();
        panel.Children.Add(InfoUi.Heading(title));

        if (note != null)
        {
            TextBlock intro = InfoUi.Muted(note);
            // The 14 bottom margin matches the spacing between rows, so the note sits apart from
            // the first item.
            intro.Margin = new Thickness(0, 0, 0, 14);
            panel.Children.Add(intro);
        }

        foreach ((string name, string about, string image, string url) in items)
        {
            // A fixed 214 by 120 frame, with ClipToBounds cropping the UniformToFill overflow,
            // keeps every thumbnail the same size whatever the image's aspect ratio.
            Border thumb = new()
            {
                Width = 214,
                Height = 120,
                CornerRadius = new CornerRadius(4),
                ClipToBounds = true,
                Margin = new Thickness(0, 0, 18, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new Image { Source = InfoUi.Asset(image), Stretch = Stretch.UniformToFill },
            };

            Button open = InfoUi.Open("Open on Nexus Mods", url, false);
            open.Margin = new Thickness(0, 10, 0, 0);

            TextBlock aboutText = InfoUi.Muted(about);
            aboutText.Margin = new Thickness(0, 4, 0, 0);

            StackPanel info = new();
            info.Children.Add(InfoUi.Text(name, 15, FontWeight.SemiBold));
            info.Children.Add(aboutText);
            info.Children.Add(open);

            DockPanel row = new() { Margin = new Thickness(0, 0, 0, 14) };
            // Adds the "enter" style class to each item row.
            row.Classes.Add("enter");
            // The thumbnail docks left and the info stack, added last, fills the remaining width.
            DockPanel.SetDock(thumb, Dock.Left);
            row.Children.Add(thumb);
            row.Children.Add(info);
            panel.Children.Add(row);
        }

        if (footer != null)
        {
            panel.Children.Add(InfoUi.Muted(footer));
        }

        Border card = new() { Child = panel };
        card.Classes.Add("card");
        return card;
    }
}
