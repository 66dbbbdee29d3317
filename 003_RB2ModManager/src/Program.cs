/*
 * Startup entry point that turns command-line arguments into static settings read later by the
 * app, sends "--cli" runs to a console path, and passes a one-click link to an already running
 * manager when there is one. Otherwise it starts the Avalonia desktop app, using Wine-specific
 * rendering options when Wine is detected. Any exception escaping startup goes to a crash log.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using System.Runtime.InteropServices;
using RB2ModCore;

namespace RB2ModManager;

public static class Program
{
    public static string? GameFolder { get; private set; }
    public static string? PreviewPath { get; private set; }
    public static string PreviewPage { get; private set; } = "installed";
    public static string? OneClickLink { get; private set; }
    public static List<string> OpenFiles { get; } = new();
    /// <summary>
    /// Evaluated once when the class initializes, so the value is already set before
    /// BuildAvaloniaApp reads it.
    /// </summary>
    public static bool IsWine { get; } = DetectWine();

    [STAThread]
    public static int Main(string[] args)
    {
        // Only the first argument can select CLI mode; the rest is passed on without it, so "--cli
        // list" becomes Cli.Run(["list"]).
        if (args.Length >= 1 && args[0] == "--cli")
            return Cli.Run(args[1..]);
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            // Value options consume the next argument with ++i only when one exists; a trailing
            // "--game" with nothing after it falls through to the link and file checks instead.
            if (arg.Equals("--game", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                GameFolder = args[++i];
            else if (arg.Equals("--render-preview", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                PreviewPath = Path.GetFullPath(args[++i]);
            else if (arg.Equals("--page", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                PreviewPage = args[++i].ToLowerInvariant();
            else if (OneClick.IsLink(arg))
                OneClickLink = arg;
            else if (arg.EndsWith(".rb2mod", StringComparison.OrdinalIgnoreCase)
                     || GameBananaClient.Archives.Contains(Path.GetExtension(arg).ToLowerInvariant()))
            {
                // Launched by a double-click / a shell "Open with" on a .rb2mod or an archive.
                if (File.Exists(arg))
                    OpenFiles.Add(Path.GetFullPath(arg));
            }
        }
        // A one-click link while a manager is already open is handed off to it.
        // No running instance: this process handles it.
        if (OneClickLink != null && PreviewPath == null && OneClick.SendToRunning(OneClickLink))
            return 0;
        try
        {
            // The full argument array, including options already parsed above, is passed to
            // Avalonia.
            return BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception exception)
        {
            WriteCrashLog(exception);
            return 1;
        }
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        // Win32PlatformOptions travel as a platform option on top of the Win32
        // defaults. Under Wine, fall back to software rendering and a
        // redirection surface.
        var options = new Win32PlatformOptions { OverlayPopups = true };
        // Under Wine, these lists replace the default rendering and composition choices with a
        // single option each.
        if (IsWine)
        {
            options.RenderingMode = new[] { Win32RenderingMode.Software };
            options.CompositionMode = new[] { Win32CompositionMode.RedirectionSurface };
        }
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .With(options);
    }

    private static bool DetectWine()
    {
        try
        {
            // Only Wine's ntdll exports wine_get_version, so finding that export identifies Wine;
            // load failures or exceptions yield false.
            return NativeLibrary.TryLoad("ntdll.dll", out var ntdll)
                   && NativeLibrary.TryGetExport(ntdll, "wine_get_version", out _);
        }
        catch
        {
            return false;
        }
    }

    public static void WriteCrashLog(Exception exception)
    {
        try
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "Logs");
            Directory.CreateDirectory(folder);
            string details = exception.ToString();
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Skips the replacement when the profile path is empty or as short as a drive root
            // like "C:\", which would otherwise mangle most paths.
            if (profile.Length > 3)
                details = details.Replace(profile, "<profile>", StringComparison.OrdinalIgnoreCase);
            // Each crash overwrites the same file, headed by the assembly version.
            File.WriteAllText(Path.Combine(folder, "modmanager-crash.log"),
                $"Raging Blast 2 Mod Manager {typeof(Program).Assembly.GetName().Version}\n\n{details}");
        }
        catch
        {
        }
    }
}
