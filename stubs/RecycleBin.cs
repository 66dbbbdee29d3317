// Stand-in for the two Recycle Bin calls of Microsoft.VisualBasic.FileIO.FileSystem that
// ModActions.Delete makes: on Linux the framework's versions throw. Compiled into 002 only when
// not building on Windows; it moves the file or folder to the freedesktop Trash
// ($XDG_DATA_HOME/Trash, else ~/.local/share/Trash) with its .trashinfo, so it can be restored.
namespace Microsoft.VisualBasic.FileIO;

internal enum UIOption { OnlyErrorDialogs = 2, AllDialogs = 3 }

internal enum RecycleOption { DeletePermanently = 2, SendToRecycleBin = 3 }

internal static class FileSystem
{
    public static void DeleteFile(string file, UIOption showUI, RecycleOption recycle)
    {
        if (!File.Exists(file)) throw new FileNotFoundException("Could not find the file.", file);
        if (recycle == RecycleOption.DeletePermanently) File.Delete(file);
        else File.Move(file, Trash(file));
    }

    public static void DeleteDirectory(string directory, UIOption showUI, RecycleOption recycle)
    {
        if (!Directory.Exists(directory)) throw new DirectoryNotFoundException($"Could not find the folder {directory}.");
        if (recycle == RecycleOption.DeletePermanently) Directory.Delete(directory, true);
        else Directory.Move(directory, Trash(directory));
    }

    /// <summary>Writes the .trashinfo and returns the free name under Trash/files.</summary>
    static string Trash(string path)
    {
        string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } xdg ? xdg
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        string files = Path.Combine(data, "Trash", "files"), info = Path.Combine(data, "Trash", "info");
        Directory.CreateDirectory(files);
        Directory.CreateDirectory(info);
        string full = Path.GetFullPath(path).TrimEnd('/'), name = Path.GetFileName(full);
        string target = name;
        for (int n = 2; File.Exists(Path.Combine(files, target)) || Directory.Exists(Path.Combine(files, target))
            || File.Exists(Path.Combine(info, target + ".trashinfo")); n++)
            target = $"{Path.GetFileNameWithoutExtension(name)}.{n}{Path.GetExtension(name)}";
        File.WriteAllText(Path.Combine(info, target + ".trashinfo"),
            $"[Trash Info]\nPath={Uri.EscapeDataString(full).Replace("%2F", "/")}\nDeletionDate={DateTime.Now:yyyy-MM-ddTHH:mm:ss}\n");
        return Path.Combine(files, target);
    }
}
