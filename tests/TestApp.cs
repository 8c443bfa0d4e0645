using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(BriroVex.Tests.TestApp))]

namespace BriroVex.Tests;

/// <summary>The launcher's own App on Avalonia's headless platform.</summary>
public sealed class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });
}
