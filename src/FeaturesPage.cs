/*
 * Builds the launcher's feature overview page from the static Groups table. A fixed banner image
 * with a darkening gradient holds the title and subtitle. Below it a scrolling area lays out one
 * card per group in a two-column grid, followed by a link button. Group turns each table entry
 * into a card with a round icon badge, a heading and one bulleted row per point.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace BriroVex;

internal sealed class FeaturesPage : UserControl
{
    /// <summary>
    /// Path data parsed once for every bullet that Group creates, so each point row repeats the
    /// same shape.
    /// </summary>
    private const string Star = "M12 17.27 18.18 21l-1.64-7.03L22 9.24l-7.19-.61L12 2 9.19 8.63 2 9.24l5.46 4.73L5.82 21z";

    /// <summary>
    /// Each entry becomes one card, in table order: Title is its heading, Icon is path data for
    /// StreamGeometry.Parse, and Points gives one bullet row each. With six entries and two grid
    /// columns, the cards fill three rows.
    /// </summary>
    private static readonly (string Title, string Icon, string[] Points)[] Groups =
    [
        ("CAMPAIGN CO-OP ONLINE", "M16 11a3 3 0 1 0 0-6 3 3 0 0 0 0 6zm-8 0a3 3 0 1 0 0-6 3 3 0 0 0 0 6zm0 2c-2.33 0-7 1.17-7 3.5V19h14v-2.5C15 14.17 10.33 13 8 13zm8 0c-.29 0-.62.02-.97.05A4.2 4.2 0 0 1 17 16.5V19h6v-2.5c0-2.33-4.67-3.5-7-3.5z", [
            "Play the whole campaign with Steam friends, with no port forwarding and no VPN.",
            "Press F8 in the game to invite. Your friend accepts and joins automatically.",
            "Split-screen on one PC keeps working."]),
        ("THE CAMPAIGN CAN BE FINISHED", "M14.4 6 14 4H5v17h2v-7h5.6l.4 2h7V6z", [
            "Soft-locks removed: the Homecoming razor wire, the Crater elevator and cable car, the Bon Voyage plates and last stage, the Tempest final boss.",
            "The Mother Corpser fight of Act 2 is restored, built almost from scratch.",
            "The Brumak fight now ends properly, even after a checkpoint reload.",
            "Coast stealth works, and its washed-out picture is gone.",
            "Dom's COG tags and Maria's necklace are back in the Act 3 cinematic."]),
        ("ANY SCREEN, ANY RESOLUTION", "M21 3H3a2 2 0 0 0-2 2v11a2 2 0 0 0 2 2h7v2H8v2h8v-2h-2v-2h7a2 2 0 0 0 2-2V5a2 2 0 0 0-2-2zm0 13H3V5h18v11z", [
            "Menus and the HUD fit ultrawide 21:9 and 32:9 and scale up to 4K.",
            "Field of view from 50 to 130.",
            "Fixed the crash on high and non-16:9 resolutions.",
            "Optional borderless window through the Vulkan renderer."]),
        ("FASTER AND MORE STABLE", "M13 2 3 14h9l-1 8 10-12h-9z", [
            "No more 18-second wait at every start for a server that no longer exists.",
            "Crash fixes for Ultra detail and for the bulk data of cooked textures.",
            "Texture streaming tuned, and the Alt-Tab freeze fixed.",
            "Audio channels up to 128, so fewer sounds cut off in big fights."]),
        ("YOUR CONTROLS", "M21 6H3a2 2 0 0 0-2 2v8a2 2 0 0 0 2 2h18a2 2 0 0 0 2-2V8a2 2 0 0 0-2-2zm-10 7H8v3H6v-3H3v-2h3V8h2v3h3v2zm4.5 2a1.5 1.5 0 1 1 0-3 1.5 1.5 0 0 1 0 3zm4-3a1.5 1.5 0 1 1 0-3 1.5 1.5 0 0 1 0 3z", [
            "ESC and Enter work in every menu, with keyboard key icons on screen.",
            "Prefer a gamepad? One switch brings its buttons and icons back.",
            "Rebind every keyboard and mouse action, including the Numpad.",
            "The inverted analog stick is fixed."]),
        ("ONE-CLICK LAUNCHER", "M10 20v-6h4v6h5v-8h3L12 3 2 12h3v8z", [
            "Install in seconds: every file is checked before and after it is written.",
            "Verify and repair game files, and return to the original game at any time.",
            "Automatic save backups, and updates that keep your settings.",
            "Windows, Linux, Steam Deck and macOS, with keyboard or gamepad navigation."]),
    ];

    internal FeaturesPage()
    {
        // Only this title and the subtitle pass through L.T; the group titles and points are shown
        // as written.
        TextBlock title = new() { Text = L.T("EVERY FIX IN ONE CLICK"), FontSize = 30, FontWeight = FontWeight.Bold, LetterSpacing = 1, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };

        TextBlock sub = new()
        {
            Text = L.T("Dozens of fixes for Gears of War 3 Jacinto 1.1.1: the campaign from start to end, online co-op, and any screen."),
            FontSize = 15,
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 620,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 6, 0, 0),
        };

        // A relative vertical axis, with (0,0) at the top edge and (0,1) at the bottom, so the
        // gradient follows the banner's height.
        LinearGradientBrush fade = new()
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
        };
        // Above offset 0.25 the first stop's color applies, so the top quarter of the image stays
        // fully clear. From there it darkens to alpha 225 at the bottom, behind the bottom-aligned
        // text.
        fade.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.25));
        fade.GradientStops.Add(new GradientStop(Color.FromArgb(225, 0, 0, 0), 1.0));

        // A Panel draws its children on top of each other, so the gradient border lies over the
        // image. ClipToBounds crops the part of the UniformToFill image that spills past the 210
        // height.
        Panel banner = new() { Height = 210, ClipToBounds = true };
        banner.Children.Add(new Image { Source = InfoUi.Asset("bg.jpg"), Stretch = Stretch.UniformToFill });
        banner.Children.Add(new Border
        {
            Background = fade,
            Padding = new Thickness(32, 20),
            Child = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                Children = { title, sub },
            },
        });

        StackPanel body = new();
        // UniformGrid gives every cell the same size, so cards in the same row line up even when
        // their point lists differ in length.
        UniformGrid grid = new()
        {
            Columns = 2,
            Margin = new Thickness(26, 22, 26, 10),
        };
        foreach ((string t, string icon, string[] pts) in Groups)
        {
            grid.Children.Add(Group(t, icon, pts));
        }

        body.Children.Add(grid);

        body.Children.Add(new StackPanel
        {
            Margin = new Thickness(32, 0, 32, 28),
            Children = { InfoUi.Open("Full list on Nexus Mods", "https://www.nexusmods.com/gearsofwar3/mods/27?tab=description", false) },
        });

        // Only the body scrolls; the banner sits outside the ScrollViewer and stays in place.
        ScrollViewer scroll = new() { Content = body };
        // Without this the ScrollViewer would default to row 0 and overlap the banner.
        Grid.SetRow(scroll, 1);

        // Row 0 ("Auto") takes the banner's 210 height, and row "*" gives the scroll area all the
        // remaining space.
        Grid layout = new()
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
        };

        layout.Children.Add(banner);
        layout.Children.Add(scroll);

        Content = layout;
    }

    /// <summary>
    /// Builds one card: a docked badge and heading on top, then a star bullet and text row for each
    /// point. An empty points array gives a card with only the header.
    /// </summary>
    private static Control Group(string title, string icon, string[] points)
    {
        PathIcon symbol = new()
        {
            Width = 20,
            Height = 20,
            Foreground = Brushes.White,
            Data = StreamGeometry.Parse(icon),
        };

        Border badge = InfoUi.Accented(symbol, "AccentBrush");
        // A 42 width and height with a corner radius of 21, half the side, turns the badge into a
        // circle.
        badge.Width = badge.Height = 42;
        badge.CornerRadius = new CornerRadius(21);
        badge.Margin = new Thickness(0, 0, 14, 0);

        TextBlock heading = InfoUi.Heading(title);
        // Sets the heading's margin to zero so that only the head panel's 12-unit bottom margin
        // spaces it from the points.
        heading.Margin = default;
        heading.VerticalAlignment = VerticalAlignment.Center;

        DockPanel head = new() { Margin = new Thickness(0, 0, 0, 12) };
        // The badge docks left and the heading, added last, fills what is left. The 14 right
        // margin on the badge separates them.
        DockPanel.SetDock(badge, Dock.Left);
        head.Children.Add(badge);
        head.Children.Add(heading);

        StackPanel content = new() { Children = { head } };
        foreach (string text in points)
        {
            // With Top alignment and a 5 top margin, the 9-unit bullet lines up with the first
            // line of its 13-size text and stays there when the text wraps.
            PathIcon star = new()
            {
                Width = 9,
                Height = 9,
                Margin = new Thickness(0, 5, 10, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Data = StreamGeometry.Parse(Star),
            };

            // Binds the bullet color to the "AccentTextBrush" resource instead of reading it once,
            // so the color follows the resource if it changes after the control is built.
            star.Bind(TemplatedControl.ForegroundProperty, star.GetResourceObservable("AccentTextBrush"));

            DockPanel row = new() { Margin = new Thickness(0, 0, 0, 7) };
            DockPanel.SetDock(star, Dock.Left);
            row.Children.Add(star);
            row.Children.Add(InfoUi.Text(text, 13, FontWeight.Normal));
            content.Children.Add(row);
        }

        Border card = new()
        {
            Child = content,
            Margin = new Thickness(6),
        };

        // The "card" class is the hook for styles, since the card itself only sets a margin.
        card.Classes.Add("card");
        return card;
    }
}
