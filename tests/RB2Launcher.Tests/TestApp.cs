using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(RB2Launcher.Tests.TestApp))]

namespace RB2Launcher.Tests;

/// <summary>The launcher's own App on the headless platform, drawn with Skia so windows can be rendered.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
        .WithInterFont();
}
