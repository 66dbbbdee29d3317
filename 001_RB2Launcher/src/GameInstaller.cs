namespace RB2Launcher;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

/// <summary>
/// Installs the game's files from the player's own Xbox 360 disc image (.iso/.xiso) or from a
/// folder holding its default.xex, into the install root's assets folder.
/// </summary>
public static class GameInstaller
{
    /// <summary>How far the install is (0 to 1) and the step it is on.</summary>
    public sealed record Progress(double Share, string Stage);

    private const int SectorSize = 2048;

    // The volume descriptor that opens an XDVDFS volume, at sector 32 of the game partition.
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("MICROSOFT*XBOX*MEDIA");

    // Where the game partition starts: at 0 in a trimmed image, further in on a full disc image
    // (the three disc layouts).
    private static readonly long[] PartitionStarts = [0, 0xFD90000, 0x2080000, 0x18300000];

    /// <summary>
    /// The disc's files as installed, one "assets/..." path a line. Written last, so only a
    /// finished install counts as installed.
    /// </summary>
    private static string ListPath(string root) => Path.Combine(root, "assets", "disc_files.txt");

    public static bool IsInstalled(string? root = null) =>
        File.Exists(ListPath(root ?? LauncherEnvironment.InstallRoot));

    /// <summary>
    /// True when the path (relative to the install root, '/' or '\' separated) is one of the
    /// files the install copied from the disc.
    /// </summary>
    public static bool IsDiscFile(string relativePath)
    {
        string list = ListPath(LauncherEnvironment.InstallRoot);
        if (!File.Exists(list))
            return false;
        string wanted = relativePath.Replace('\\', '/');
        return File.ReadLines(list).Any(line => line.Equals(wanted, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Copies the disc's files into ROOT/assets and returns what was installed, as the text that
    /// follows "Game files". Anything that is neither a disc image nor a folder with default.xex
    /// is refused with <see cref="InvalidDataException"/>.
    /// </summary>
    public static Task<string> InstallAsync(string imageOrFolder, string root, IProgress<Progress> progress) =>
        Task.Run(() =>
        {
            progress.Report(new Progress(0, "Reading your copy of the game…"));
            // Each file's path on the disc, and where its bytes start in the image (0 for a file
            // of a folder, which is read on its own).
            List<(string Path, long Offset, long Size)> files = [];
            using FileStream? image = Directory.Exists(imageOrFolder) ? null : File.OpenRead(imageOrFolder);
            if (image is null)
            {
                if (!File.Exists(Path.Combine(imageOrFolder, "default.xex")))
                    throw new InvalidDataException("This folder does not hold the game's files: default.xex is not in it.");
                foreach (string file in Directory.EnumerateFiles(imageOrFolder, "*", SearchOption.AllDirectories))
                    files.Add((Path.GetRelativePath(imageOrFolder, file).Replace('\\', '/'), 0, new FileInfo(file).Length));
            }
            else
            {
                int found = Array.FindIndex(PartitionStarts, offset => HasVolume(image, offset));
                if (found < 0)
                    throw new InvalidDataException("This file is not an Xbox 360 disc image: pick the game's .iso, or the folder holding its default.xex.");
                long start = PartitionStarts[found];
                byte[] volume = ReadAt(image, start + 32L * SectorSize, SectorSize);
                ReadDirectory(image, start, BinaryPrimitives.ReadUInt32LittleEndian(volume.AsSpan(20)),
                    BinaryPrimitives.ReadUInt32LittleEndian(volume.AsSpan(24)), "", files);
            }
            long total = files.Sum(file => file.Size), done = 0;
            // An install that stops half-way must not count as installed.
            Directory.CreateDirectory(Path.Combine(root, "assets"));
            File.Delete(ListPath(root));
            foreach ((string relative, long offset, long size) in files)
            {
                using FileStream? own = image is null ? File.OpenRead(Path.Combine(imageOrFolder, relative)) : null;
                Stream source = own ?? image!;
                source.Position = offset;
                done = Copy(source, size, Path.Combine(root, "assets", relative), done, total, progress);
            }
            progress.Report(new Progress(1, "Finishing…"));
            File.WriteAllLines(ListPath(root), files.Select(file => "assets/" + file.Path));
            return $"installed ({files.Count} files, {done / 1048576.0:0.0} MB)";
        });

    private static bool HasVolume(FileStream image, long start)
    {
        long at = start + 32L * SectorSize;
        return image.Length >= at + SectorSize
            && ReadAt(image, at, Magic.Length).AsSpan().SequenceEqual(Magic);
    }

    private static byte[] ReadAt(FileStream image, long offset, int count)
    {
        byte[] data = new byte[count];
        image.Position = offset;
        image.ReadExactly(data);
        return data;
    }

    /// <summary>
    /// Lists one directory's files, and those of the folders below it. The directory's entries
    /// form a binary tree: each names its left and right neighbours by their offset in 4-byte
    /// steps from the start of the directory, 0 for none.
    /// </summary>
    private static void ReadDirectory(FileStream image, long start, uint sector, uint size, string folder,
        List<(string Path, long Offset, long Size)> files)
    {
        // An empty directory has no entries at all.
        if (size == 0)
            return;
        byte[] table = ReadAt(image, start + (long)sector * SectorSize, (int)size);
        Walk(0);

        void Walk(int at)
        {
            if (at + 14 > table.Length)
                throw new InvalidDataException("The disc image is damaged: a folder entry lies outside its folder.");
            ushort left = BinaryPrimitives.ReadUInt16LittleEndian(table.AsSpan(at));
            // An unused directory is filled with 0xFF.
            if (left == 0xFFFF)
                return;
            ushort right = BinaryPrimitives.ReadUInt16LittleEndian(table.AsSpan(at + 2));
            uint first = BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(at + 4));
            uint length = BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(at + 8));
            byte attributes = table[at + 12];
            string name = Encoding.ASCII.GetString(table, at + 14, table[at + 13]);
            if (left != 0)
                Walk(left * 4);
            string path = folder + name;
            // Attribute 0x10 marks a folder, whose sector and size are those of its own entries.
            if ((attributes & 0x10) != 0)
                ReadDirectory(image, start, first, length, path + "/", files);
            else
                files.Add((path, start + (long)first * SectorSize, length));
            if (right != 0)
                Walk(right * 4);
        }
    }

    private static long Copy(Stream source, long size, string target, long done, long total, IProgress<Progress> progress)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        using FileStream output = File.Create(target);
        byte[] buffer = new byte[1024 * 1024];
        for (long left = size; left > 0;)
        {
            int read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
            if (read == 0)
                throw new InvalidDataException("The disc image ends before its last file: the copy is incomplete.");
            output.Write(buffer, 0, read);
            left -= read;
            done += read;
            progress.Report(new Progress(total > 0 ? (double)done / total : 1, "Copying the game's files…"));
        }
        return done;
    }

    /// <summary>
    /// The install test (--install-test SOURCE ROOT REPORT): installs the image or folder into
    /// ROOT and writes what happened. 0 installed, 2 refused, 1 failed.
    /// </summary>
    public static int Test(string source, string root, string report)
    {
        List<string> lines = [$"installed before: {IsInstalled(root)}"];
        List<string> stages = [];
        int code = 0;
        try
        {
            string result = InstallAsync(source, root, new Prepare.SyncProgress<Progress>(p =>
            {
                if (!stages.Contains(p.Stage))
                    stages.Add(p.Stage);
            })).GetAwaiter().GetResult();
            lines.Add("result: " + result);
        }
        catch (InvalidDataException refused)
        {
            lines.Add("refused: " + refused.Message);
            code = 2;
        }
        catch (Exception error)
        {
            lines.Add("FAILED " + error.GetType().Name + ": " + error.Message);
            code = 1;
        }
        lines.Add("stages: " + string.Join(" | ", stages));
        lines.Add($"installed after: {IsInstalled(root)}");
        File.WriteAllLines(report, lines);
        return code;
    }
}
