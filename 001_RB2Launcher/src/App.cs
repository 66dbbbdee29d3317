namespace RB2Launcher;

using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

/// <summary>
/// The launcher's application: dark Fluent theme, the shared colours, and the main window, or with
/// --render-preview a picture of it.
/// </summary>
public sealed class App : Application
{
    public static readonly Color Accent = Color.FromRgb(232, 69, 44);
    public static readonly Color AccentHot = Color.FromRgb(255, 126, 61);
    public static readonly Color ControlFill = Color.FromArgb(255, 28, 20, 26);
    public static readonly Color Panel = Color.FromArgb(200, 16, 8, 12);
    public static readonly Color PanelBorder = Color.FromArgb(48, 255, 255, 255);

    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new FluentTheme());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            MainWindow window = new(Program.PreviewPath is not null);
            desktop.MainWindow = window;
            if (Program.PreviewPath is { } path)
            {
                if (Program.PreviewUpdate)
                    window.ShowUpdateForPreview();
                if (Program.PreviewInstall)
                    window.ShowInstallForPreview();
                if (Program.PreviewInput)
                    window.ShowInputForPreview(Program.PreviewController, Program.PreviewPlayStation);
                // The About dialog goes last: it is drawn over everything else.
                if (Program.PreviewAbout)
                    window.ShowAboutForPreview();
                // Rendered once the window has been laid out, then the program exits.
                window.Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    using RenderTargetBitmap bitmap = new(new PixelSize(
                        (int)window.Bounds.Width, (int)window.Bounds.Height));
                    bitmap.Render(window);
                    bitmap.Save(path);
                    desktop.Shutdown();
                }, Avalonia.Threading.DispatcherPriority.Background);
            }
        }
        base.OnFrameworkInitializationCompleted();
    }
}
