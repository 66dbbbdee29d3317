using System.Buffers.Binary;
using System.Text;
using RB2Launcher;

namespace RB2Launcher.Tests;

public sealed class GameInstallerTests : IDisposable
{
    private readonly string work = Directory.CreateTempSubdirectory("rb2-install-").FullName;
    private string Root => Path.Combine(work, "root");

    public void Dispose() => Directory.Delete(work, recursive: true);

    // The disc's files, with names whose sorted order puts entries both left and right of the
    // directory's first entry, and a folder below the root.
    private static readonly (string Path, string Text)[] DiscFiles =
    [
        ("a.bin", "first"), ("B.pak", "second"), ("c.pak", "third"), ("default.xex", "program"),
        ("sub/inner.pak", "nested"), ("sub/zz.pak", "last"),
    ];

    /// <summary>
    /// Writes an XDVDFS image of <see cref="DiscFiles"/> whose game partition starts at
    /// <paramref name="start"/>: the volume at sector 32, the root directory at 33, "sub" at 34,
    /// the files after it. Each directory is a balanced binary tree over its sorted names.
    /// </summary>
    private string Image(long start, int cut = 0)
    {
        string path = Path.Combine(work, "game.iso");
        using FileStream image = File.Create(path);
        void WriteAt(long sector, byte[] data)
        {
            image.Position = start + sector * 2048;
            image.Write(data);
        }
        var files = DiscFiles.Select((file, index) => (file.Path, Data: Encoding.ASCII.GetBytes(file.Text), Sector: 35 + index)).ToList();
        (string Name, int Sector, int Size, bool Folder)[] Entries(string folder) =>
            files.Where(f => Path.GetDirectoryName(f.Path) == folder)
                .Select(f => (Path.GetFileName(f.Path), f.Sector, f.Data.Length, false))
                .Concat(folder == "" ? [("sub", 34, 2048, true)] : Array.Empty<(string, int, int, bool)>())
                .OrderBy(e => e.Item1, StringComparer.OrdinalIgnoreCase).ToArray();
        byte[] volume = new byte[2048];
        Encoding.ASCII.GetBytes("MICROSOFT*XBOX*MEDIA").CopyTo(volume, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(volume.AsSpan(20), 33);
        BinaryPrimitives.WriteUInt32LittleEndian(volume.AsSpan(24), 2048);
        WriteAt(32, volume);
        WriteAt(33, Table(Entries("")));
        WriteAt(34, Table(Entries("sub")));
        foreach (var file in files)
            WriteAt(file.Sector, file.Data);
        image.SetLength(image.Length - cut);
        return path;
    }

    private static byte[] Table((string Name, int Sector, int Size, bool Folder)[] entries)
    {
        byte[] table = Enumerable.Repeat((byte)0xFF, 2048).ToArray();
        int end = 0;
        int Write(int low, int high)
        {
            if (low >= high)
                return 0;
            int middle = (low + high) / 2, at = end;
            byte[] name = Encoding.ASCII.GetBytes(entries[middle].Name);
            end += (14 + name.Length + 3) & ~3;
            int left = Write(low, middle), right = Write(middle + 1, high);
            BinaryPrimitives.WriteUInt16LittleEndian(table.AsSpan(at), (ushort)(left / 4));
            BinaryPrimitives.WriteUInt16LittleEndian(table.AsSpan(at + 2), (ushort)(right / 4));
            BinaryPrimitives.WriteUInt32LittleEndian(table.AsSpan(at + 4), (uint)entries[middle].Sector);
            BinaryPrimitives.WriteUInt32LittleEndian(table.AsSpan(at + 8), (uint)entries[middle].Size);
            table[at + 12] = (byte)(entries[middle].Folder ? 0x10 : 0x20);
            table[at + 13] = (byte)name.Length;
            name.CopyTo(table, at + 14);
            return at;
        }
        Write(0, entries.Length);
        return table;
    }

    private void AssertInstalled()
    {
        foreach ((string path, string text) in DiscFiles)
            Assert.Equal(text, File.ReadAllText(Path.Combine(Root, "assets", path)));
        Assert.True(GameInstaller.IsInstalled(Root));
    }

    // --install-test from the start command: a trimmed image (partition at 0) and a full disc
    // image (partition further in) both install every file of the tree walk.
    [Theory]
    [InlineData(0L)]
    [InlineData(0x2080000L)]
    public void InstallTestInstallsTheImage(long start)
    {
        string report = Path.Combine(work, "report.txt");
        Assert.Equal(0, Program.Main(["--install-test", Image(start), Root, report]));
        AssertInstalled();
        Assert.Contains("result: installed (6 files", File.ReadAllText(report));
    }

    // Select folder: a folder holding default.xex is copied as it is.
    [Fact]
    public async Task FolderWithDefaultXexInstalls()
    {
        string folder = Path.Combine(work, "disc");
        foreach ((string path, string text) in DiscFiles)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path))!);
            File.WriteAllText(Path.Combine(folder, path), text);
        }
        string result = await GameInstaller.InstallAsync(folder, Root, new Progress<GameInstaller.Progress>());
        Assert.StartsWith("installed (6 files", result);
        AssertInstalled();
    }

    // Anything that is no disc image, and a folder without default.xex, is refused.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task OtherInputIsRefused(bool folder)
    {
        string path = Path.Combine(work, "other");
        if (folder)
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(path).FullName, "game.exe"), "x");
        else
            File.WriteAllBytes(path, new byte[200_000]);
        await Assert.ThrowsAsync<InvalidDataException>(
            () => GameInstaller.InstallAsync(path, Root, new Progress<GameInstaller.Progress>()));
        Assert.False(GameInstaller.IsInstalled(Root));
    }

    // The installed marker is written last: an install that stops half-way leaves the game
    // uninstalled, even over an earlier install.
    [Fact]
    public async Task StoppedInstallIsNotInstalled()
    {
        await GameInstaller.InstallAsync(Image(0), Root, new Progress<GameInstaller.Progress>());
        Assert.True(GameInstaller.IsInstalled(Root));
        await Assert.ThrowsAsync<InvalidDataException>(
            () => GameInstaller.InstallAsync(Image(0, cut: 2048), Root, new Progress<GameInstaller.Progress>()));
        Assert.False(GameInstaller.IsInstalled(Root));
    }

    // --prepare without a game path on a root where nothing is installed yet: exit 3, before any
    // download. (The launcher's own folder is the root, and nothing installs into it here.)
    [Fact]
    public void PrepareWithoutGameOnNewRootExits3()
    {
        Assert.False(GameInstaller.IsInstalled());
        Assert.Equal(3, Program.Main(["--prepare"]));
    }
}
