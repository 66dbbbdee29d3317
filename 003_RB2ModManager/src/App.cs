/*
 * Sets up the Avalonia application with the dark Fluent theme, shared colours and a main window
 * built from the game folder and files that Program passes in. When Program.PreviewPath is set,
 * the app waits for the window to open and prepare the requested page, renders the window into an
 * image at that path, then shuts down.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;

namespace RB2ModManager;

/// <summary>The application: the dark Fluent theme, the colours the window is drawn in, and the main window.</summary>
public sealed class App : Application
{
    public static readonly Color Accent = Color.FromRgb(0xF1, 0x54, 0x32);
    public static readonly Color AccentHot = Color.FromRgb(0xFF, 0x81, 0x5A);
    public static readonly Color Panel = Color.FromArgb(0xCC, 0x19, 0x09, 0x0E);
    public static readonly Color PanelBorder = Color.FromArgb(0x46, 0xF1, 0x54, 0x32);

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = ThemeVariant.Dark;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            bool preview = Program.PreviewPath != null;
            var window = new MainWindow(Program.GameFolder, Program.OpenFiles, preview);
            desktop.MainWindow = window;
            // A preview shows the page asked for, writes the window as a picture and leaves.
            if (preview)
                window.Opened += async (_, _) =>
                {
                    await window.PrepareForPreview(Program.PreviewPage);
                    // Awaiting an empty job at Background priority lets queued higher-priority
                    // work, such as layout, run first, so the picture shows the prepared page.
                    await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
                    // Bounds may be fractional and are truncated, so a width of 1280.6 becomes
                    // 1280 pixels.
                    var size = new PixelSize((int)window.Bounds.Width, (int)window.Bounds.Height);
                    using (var bitmap = new RenderTargetBitmap(size))
                    {
                        bitmap.Render(window);
                        bitmap.Save(Program.PreviewPath!);
                    }
                    // Shutdown comes after the using block, so the image is saved before the app
                    // ends.
                    desktop.Shutdown();
                };
        }
        base.OnFrameworkInitializationCompleted();
    }
}
