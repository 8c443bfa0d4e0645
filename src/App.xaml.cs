using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using GoW3Jacinto_Launcher.Views;

namespace BriroVex;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);

        var theme = new FluentTheme();

        Styles.Add(theme);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only desktop lifetimes get a main window here.
        if (ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static Border BuildAccentBorder()
    {
        var border = new Border();

        // Both brushes track resource lookups, so they follow changes to "TextBrush" and
        // "AccentBrush" or to the resource scope the border ends up in.
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("TextBrush"));
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("AccentBrush"));
        // Template priority lets local values on the border override these defaults.
        border.SetValue(Border.BorderThicknessProperty, new Thickness(2), BindingPriority.Template);
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(2), BindingPriority.Template);

        return border;
    }
}
