/*
 * Records where installed mods came from in a JSON list under the modloader's ModManager folder,
 * and turns downloads into .rb2mod files. Sources reads that list and returns an empty one when
 * the file is absent or unreadable. Record reads the list, replaces the entry for the same file
 * and kind, and writes it back. ExtractRb2Mods does not touch the list: it returns a bare .rb2mod
 * as it is, or copies each .rb2mod entry of an archive into a folder.
 */
using SharpCompress.Archives;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RB2ModCore;

/// <summary>Remembers where each mod came from: which archive, which GameBanana file.</summary>
public static class ModDownloads
{
    public static string Folder(GameInstall game) =>
        Path.Combine(game.Modloader, "ModManager", "Downloads");

    private static string SourcesFile(GameInstall game) =>
        Path.Combine(game.Modloader, "ModManager", "gamebanana.json");

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static List<GbInstall> Sources(GameInstall game)
    {
        try
        {
            var file = SourcesFile(game);
            // A file holding the JSON literal null deserializes to null, which also becomes an
            // empty list.
            return File.Exists(file)
                ? JsonSerializer.Deserialize<List<GbInstall>>(File.ReadAllText(file), Options) ?? []
                : [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>One record per .rb2mod: an archive bringing several of them must say so, or
    /// only the last one extracted would have a GameBanana id and the other ones none.</summary>
    public static void Record(GameInstall game, string installedFile, string name, GbMod mod, GbFile file, string kind = "rb2mod")
    {
        // The file name is compared ignoring case but the kind exactly, so the same file recorded
        // under another kind is kept.
        var all = Sources(game)
            .Where(s => !s.File.Equals(installedFile, StringComparison.OrdinalIgnoreCase) ||
                        s.Kind != kind)
            .ToList();
        all.Add(new GbInstall(installedFile, name, mod.Id, file.Id,
                              file.Md5, mod.Version, file.Added, DateTimeOffset.Now, kind));
        Directory.CreateDirectory(Path.GetDirectoryName(SourcesFile(game))!);
        // The list is written to a .tmp file first and then moved over the real one, so a write
        // that throws leaves the previous list untouched.
        var temp = SourcesFile(game) + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(all, Options));
        File.Move(temp, SourcesFile(game), overwrite: true);
    }

    /* Extracts the .rb2mod files of an archive, renaming the ones that would clash -
     * a shared library pack may carry "color.rb2mod" twice. */
    public static List<string> ExtractRb2Mods(string download, string folder)
    {
        if (download.EndsWith(".rb2mod", StringComparison.OrdinalIgnoreCase))
            return [download];

        Directory.CreateDirectory(folder);
        var extracted = new List<string>();
        long size = 0;

        using var archive = ArchiveFactory.OpenArchive(download);
        foreach (var entry in archive.Entries.Where(e => !e.IsDirectory && e.Key is not null))
        {
            // Both separators are split on so that only the entry's file name is kept and the
            // archive's folders are flattened.
            var parts = entry.Key!.Replace('\\', '/').Split('/');
            var name = parts[^1];
            if (!name.EndsWith(".rb2mod", StringComparison.OrdinalIgnoreCase)) continue;

            // Only .rb2mod entries count toward the total, and it is checked before each copy, so
            // files already extracted stay in the folder when it throws.
            size += entry.Size;
            if (size > Rb2ModFile.MaxTotalBytes)
                throw new InvalidDataException("The download is larger than 8 GB.");

            name = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            var path = Path.Combine(folder, name);
            // A second "color.rb2mod" becomes "color_2.rb2mod" and a third "color_3.rb2mod";
            // clashes are checked only against this call's own outputs.
            for (var i = 2; extracted.Contains(path, StringComparer.OrdinalIgnoreCase); i++)
                path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(name)}_{i}.rb2mod");

            using var input = entry.OpenEntryStream();
            using var output = File.Create(path);
            input.CopyTo(output);
            extracted.Add(path);
        }

        if (extracted.Count == 0)
            throw new InvalidDataException("The download has no .rb2mod file: it isn't made for the Mod Manager.");
        return extracted;
    }
}
