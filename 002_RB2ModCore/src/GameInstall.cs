using System.Diagnostics;

namespace RB2ModCore;

/// <summary>A game folder and the folders of it that the mods live in.</summary>
public sealed class GameInstall(string root)
{
    /// <summary>The game's program, which Play starts.</summary>
    public const string ExeName = "Raging Blast 2.exe";

    public string Root { get; } = Path.GetFullPath(root);
    public string Mods => Path.Combine(Root, "Mods");
    public string Disabled => Path.Combine(Mods, "Disabled");
    public string Removed => Path.Combine(Mods, "Removed");
    public string Modloader => Path.Combine(Root, "Modloader");
    /// <summary>The Raging Blast Engine's character folders.</summary>
    public string WorkingFolders => Path.Combine(Modloader, "Characters");
    /// <summary>The other game's roster, where the launcher's content download puts it.</summary>
    public string Rb1Roster => Path.Combine(Root, "assets", "rb1", "Characters");

    public bool Valid => File.Exists(Path.Combine(Root, ExeName)) || Directory.Exists(Modloader);

    /// <summary>Whether the game runs; on Linux the process name keeps its ".exe".</summary>
    public bool GameRunning()
    {
        foreach (string name in new[] { Path.GetFileNameWithoutExtension(ExeName), ExeName })
        {
            Process[] found = Process.GetProcessesByName(name);
            foreach (Process process in found) process.Dispose();
            if (found.Length > 0) return true;
        }
        return false;
    }

    /// <summary>The game folder holding <paramref name="start"/>, or one of the folders above it.</summary>
    public static GameInstall? Find(string start)
    {
        for (string? folder = Path.GetFullPath(start); folder is not null; folder = Path.GetDirectoryName(folder))
            if (new GameInstall(folder) is { Valid: true } game) return game;
        return null;
    }
}
