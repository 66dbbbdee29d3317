namespace RB2Launcher;

using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;

/// <summary>
/// Where the launcher is installed and what it runs on.
/// </summary>
public static class LauncherEnvironment
{
    /// <summary>
    /// The folder holding the launcher, which is also the game's folder: the game exe, Config, Logs
    /// and assets sit beside it.
    /// </summary>
    public static string InstallRoot { get; } =
        Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);

    public static bool IsWine { get; } = DetectWine();

    /// <summary>
    /// Steam sets SteamDeck=1 for everything it starts on the Deck; outside Steam the board's
    /// vendor and name tell it.
    /// </summary>
    public static bool IsSteamDeck { get; } = DetectSteamDeck();

    public static string PlatformLabel =>
        IsSteamDeck ? "Steam Deck" : IsWine ? "Wine" : RuntimeInformation.OSDescription;

    /// <summary>The game needs SSE4.2.</summary>
    public static bool CpuSupported => Sse42.IsSupported;

    /// <summary>Probes the install folder (or another root) by writing and removing a file.</summary>
    public static bool IsInstallWritable(string? root = null)
    {
        string probe = Path.Combine(root ?? InstallRoot, ".write-probe-" + Guid.NewGuid().ToString("N"));
        try
        {
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static bool DetectWine()
    {
        try
        {
            // Only Wine's ntdll exports wine_get_version.
            return NativeLibrary.TryLoad("ntdll.dll", out var ntdll)
                   && NativeLibrary.TryGetExport(ntdll, "wine_get_version", out _);
        }
        catch
        {
            return false;
        }
    }

    private static bool DetectSteamDeck()
    {
        if (Environment.GetEnvironmentVariable("SteamDeck") == "1")
            return true;
        try
        {
            string board = "/sys/devices/virtual/dmi/id/";
            return File.Exists(board + "board_vendor")
                   && File.ReadAllText(board + "board_vendor").Trim() == "Valve"
                   && File.ReadAllText(board + "board_name").Trim() is "Jupiter" or "Galileo";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
