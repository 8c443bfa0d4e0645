using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace BriroVex;

/// <summary>
/// The plain window App shows when the main window cannot be built, and for start-up warnings: the
/// title, the details when there are any, and a file with a way to open it.
/// </summary>
internal sealed class ErrorWindow : Window
{
    internal ErrorWindow(string title, string? details, string path)
    {
        Title = title;
        Width = 640;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var panel = new StackPanel { Margin = new Thickness(24), Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrEmpty(details))
            panel.Children.Add(new TextBox { Text = details, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 320 });
        var file = new TextBlock { Text = path, TextWrapping = TextWrapping.Wrap };
        file.Classes.Add("muted");
        panel.Children.Add(file);

        // A file that was never written is shown through its folder.
        var open = new Button { Content = "Open" };
        open.Click += (_, _) => LauncherDiagnostics.Open(File.Exists(path) ? path : Path.GetDirectoryName(path)!);
        var close = new Button { Content = "Close" };
        close.Click += (_, _) => Close();
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { open, close } });
        Content = panel;
        L.Apply(this);
    }
}
