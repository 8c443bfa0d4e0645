/*
 * Static helpers that build small Avalonia controls for information pages: wrapped text with style
 * classes, embedded asset bitmaps, a titled scrolling layout, resource-bound backgrounds and
 * buttons that open a link.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace BriroVex;

internal static class InfoUi
{
    internal static TextBlock Text(string text, double size = 13, FontWeight weight = FontWeight.Normal) =>
        new() { Text = L.T(text), FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap };

    internal static TextBlock Muted(string text)
    {
        TextBlock block = Text(text);
        block.Classes.Add("muted");
        return block;
    }

    internal static TextBlock Heading(string text)
    {
        TextBlock block = Text(text);
        block.Classes.Add("h2");
        return block;
    }

    internal static Uri Resource(string path) =>
        new($"avares://{typeof(InfoUi).Assembly.GetName().Name}/{path}");

    internal static Bitmap Asset(string path)
    {
        using Stream stream = AssetLoader.Open(Resource("assets/" + path));
        return new Bitmap(stream);
    }

    internal static Control Titled(string title, Control body)
    {
        var heading = new TextBlock { Text = title, Margin = new Thickness(32, 28, 32, 16) };
        heading.Classes.Add("h1");
        body.Margin = new Thickness(32, 0, 32, 28);
        ScrollViewer viewer = new() { Content = body };
        // The offset resets each time the viewer loads, so a reused page opens at its top.
        viewer.Loaded += (_, _) => viewer.Offset = default;
        // The heading sits in the Auto row and the viewer fills the star row below it.
        Grid.SetRow(viewer, 1);
        Grid grid = new() { RowDefinitions = new RowDefinitions("Auto,*") };
        grid.Children.Add(heading);
        grid.Children.Add(viewer);
        return grid;
    }

    internal static Border Accented(Control child, string resource)
    {
        Border border = new() { Child = child };
        // Binding to the resource observable keeps the background following resource changes
        // rather than fixing one value.
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable(resource));
        return border;
    }

    internal static Button Open(string text, string url, bool primary = false)
    {
        var button = new Button { Content = L.T(text), HorizontalAlignment = HorizontalAlignment.Left };
        if (primary) button.Classes.Add("primary");
        button.Click += async (_, _) =>
        {
            TopLevel? top = TopLevel.GetTopLevel(button);
            // Clicking a button that is not attached to a top-level does nothing.
            if (top is not null) await top.Launcher.LaunchUriAsync(new Uri(url));
        };
        return button;
    }
}
