namespace RB2Launcher;

using System.Linq;
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Win32;

/// <summary>
/// Entry point: the test and setup modes, the preview options, then the launcher window.
/// </summary>
public static class Program
{
    public static string? PreviewPath { get; private set; }
    public static bool PreviewAbout { get; private set; }
    public static bool PreviewUpdate { get; private set; }
    public static bool PreviewInstall { get; private set; }
    public static bool PreviewInput { get; private set; }
    public static bool PreviewController { get; private set; }
    public static bool PreviewPlayStation { get; private set; }

    /// <summary>
    /// Set when the launcher was started right after its own update was applied.
    /// </summary>
    public static bool JustUpdated { get; private set; }

    [STAThread]
    public static int Main(string[] args)
    {
        // The test and tool modes are checked before anything else and return without opening a
        // window; their argument counts must match exactly.
        if (args.Length == 3 && args[0] == UpdaterKeygenFlag)
            return UpdateService.MakeKeys(args[1], args[2]);
        // Read before the mode checks, so it is set even when a later mode returns early.
        JustUpdated = args.Contains(JustUpdatedFlag, StringComparer.OrdinalIgnoreCase);
        // The updater's own test path.
        if (args.Length >= 2 && args[0] == UpdaterTestFlag)
            return UpdateService.Test(args[1], args[2..]);
        if (args.Length == 4 && args[0] == InstallTestFlag)
            return GameInstaller.Test(args[1], args[2], args[3]);
        if (args.Length == 2 && args[0] == ContentTestFlag)
            return ContentService.Test(args[1]);
        // The download idle behaviour, against a server the test controls.
        if (args.Length == 4 && args[0] == DownloadIdleTestFlag)
            return ContentService.IdleTest(args[1], args[2], args[3]);
        // Signing a launcher release.
        if (args.Length == 3 && args[0] == UpdaterSignFlag)
            return UpdateService.Sign(args[1], args[2]);
        // The verification paths, all without starting the game.
        if (args.Length == 4 && args[0] == VerifyTestFlag)
            return UpdateService.VerifyTest(args[1], args[2], args[3]);
        // The native shell's headless first-run setup.
        if (args.Length >= 1 && args[0].Equals("--prepare", StringComparison.OrdinalIgnoreCase))
            return Prepare.Run(args[1..]);
        if (args.Contains(SelfTestFlag, StringComparer.OrdinalIgnoreCase))
            return SelfTest.Run();

        // A preview needs a path after the flag; the flag alone at the end turns preview mode on
        // nowhere.
        int previewIndex = Array.FindIndex(args, a => a.Equals(RenderPreviewFlag, StringComparison.OrdinalIgnoreCase));
        if (previewIndex >= 0 && previewIndex + 1 < args.Length)
        {
            // Made absolute here, so a relative path keeps meaning the folder it was started from.
            PreviewPath = Path.GetFullPath(args[previewIndex + 1]);
            PreviewAbout = args.Contains(AboutFlag, StringComparer.OrdinalIgnoreCase);
            PreviewUpdate = args.Contains(UpdateFlag, StringComparer.OrdinalIgnoreCase);
            PreviewInstall = args.Contains(InstallFlag, StringComparer.OrdinalIgnoreCase);
            PreviewInput = args.Contains(InputFlag, StringComparer.OrdinalIgnoreCase);
            PreviewController = args.Contains(ControllerFlag, StringComparer.OrdinalIgnoreCase);
            PreviewPlayStation = args.Contains(PlayStationFlag, StringComparer.OrdinalIgnoreCase);
        }

        try
        {
            // Any exception that escapes the launcher ends up in a crash log the user can attach.
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception error)
        {
            WriteCrashLog(error);
            return 1;
        }
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        AppBuilder builder = AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont();
        // Popups are drawn inside the launcher window instead of as windows of their own.
        Win32PlatformOptions platformOptions = new() { OverlayPopups = true };
        // Wine gets software rendering and a redirection surface in place of the platform
        // defaults.
        if (LauncherEnvironment.IsWine)
        {
            // Under Wine: software rendering into a redirection surface.
            platformOptions.RenderingMode = [Win32RenderingMode.Software];
            platformOptions.CompositionMode = [Win32CompositionMode.RedirectionSurface];
        }
        return builder.With(platformOptions);
    }

    private const string SelfTestFlag = "--self-test";

    private const string UpdaterKeygenFlag = "--updater-keygen";

    private const string JustUpdatedFlag = "--just-updated";

    private const string UpdaterTestFlag = "--updater-test";

    private const string InstallTestFlag = "--install-test";

    private const string ContentTestFlag = "--content-test";

    private const string DownloadIdleTestFlag = "--download-idle-test";

    private const string UpdaterSignFlag = "--updater-sign";

    private const string VerifyTestFlag = "--verify-test";

    private const string RenderPreviewFlag = "--render-preview";

    private const string AboutFlag = "--about";

    private const string UpdateFlag = "--update";

    private const string InstallFlag = "--install";

    private const string InputFlag = "--input";

    private const string ControllerFlag = "--controller";

    private const string PlayStationFlag = "--ps";

    /// <summary>
    /// Written into the Logs folder of the installed files.
    /// </summary>
    public static void WriteCrashLog(Exception exception)
    {
        try
        {
            // The log goes under the install root, not under the profile, and each crash replaces
            // the previous log.
            string directory = Path.Combine(LauncherEnvironment.InstallRoot, "Logs");
            Directory.CreateDirectory(directory);
            File.WriteAllText(
                Path.Combine(directory, "launcher-crash.log"),
                $"Raging Blast 2 Launcher {typeof(Program).Assembly.GetName().Version}\n"
                    + $"Platform: {LauncherEnvironment.PlatformLabel}\n\n"
                    + Redact(exception.ToString()));
        }
        catch
        {
            // A crash log that cannot be written must not replace the crash being reported.
        }
    }

    /// <summary>
    /// Hides the user's own paths in a report that gets shared: the installed game's own path, and
    /// anything under the profile folder.
    /// </summary>
    private static string Redact(string text)
    {
        // Paths of three characters or fewer, such as a bare drive root, are not replaced, because
        // that would blank out every path on that drive.
        string installParent = LauncherEnvironment.InstallRoot.TrimEnd('\\', '/');
        // The install path is replaced before the profile path, so an install under the profile
        // shows as "<game>" rather than "<profile>" followed by the rest of the path.
        if (installParent.Length > 3) text = text.Replace(installParent, "<game>", StringComparison.OrdinalIgnoreCase);
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (profile.Length > 3) text = text.Replace(profile, "<profile>", StringComparison.OrdinalIgnoreCase);
        return text;
    }
}
