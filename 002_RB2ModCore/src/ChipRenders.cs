using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace RB2ModCore;

// The chip renders the game loads from CharacterSelect\Chips\Addons, named
// chara_chips_<id>.png after the form ids of the characters that shipped them.
// A render whose id no character in the game is using is stale, and Tidy files it away.
public static class ChipRenders
{
    private const string Manifest = "chips_generated.tsv";

    public static string Folder(GameInstall game) =>
        Path.Combine(game.Root, "CharacterSelect", "Chips", "Addons");

    /// <summary>Where <see cref="Tidy"/> files away the <see cref="Find">stale</see> renders — next to ReplaceMods' removed files.</summary>
    public static string RemovedRoot(GameInstall game) => Path.Combine(ReplaceMods.RemovedRoot(game), "Chips");

    /// <summary>The chip renders in the game's folder that no character in the game accounts for.</summary>
    public static List<Stale> Find(ModLibrary library)
    {
        string folder = Folder(library.Game);
        var stale = new List<Stale>();
        if (!Directory.Exists(folder)) return stale;

        // The mods-folder mod that shipped each id — the first one found on a tie.
        var owner = new Dictionary<int, (InstalledMod Mod, PackageInfo Package)>();
        // Every id a character in the game could be using right now — a render tied to one of
        // those is never stale.
        var live = new HashSet<int>();

        // Characters from the mods folder own their ids; characters from anywhere else and the
        // game roster's are live.
        foreach (InstalledMod mod in library.Mods)
            foreach (PackageInfo package in mod.Packages.Where(p => p.Kind == "character"))
                foreach (FormInfo form in package.Forms)
                {
                    // TryAdd keeps the first mods-folder character found for an id, so a later mod
                    // claiming the same id never becomes its owner.
                    if (mod.Source == ModSource.Package)
                        owner.TryAdd(form.Id, (mod, package));
                    else
                        live.Add(form.Id);
                }
        // Roster forms are added after the mod loop, so an id the game itself uses counts as live
        // even when a mods-folder mod also owns it.
        foreach (FormInfo form in library.GameRoster.SelectMany(m => m.Packages).SelectMany(p => p.Forms))
            live.Add(form.Id);

        foreach (string path in Directory.EnumerateFiles(folder, "chara_chips_*.png"))
        {
            // Only the digits after the prefix are parsed, so a name like chara_chips_007.png
            // reads as 7 and a name with non-numeric text after the prefix is skipped rather than
            // listed.
            if (!int.TryParse(Path.GetFileNameWithoutExtension(path)["chara_chips_".Length..], out int id)) continue;
            if (live.Contains(id)) continue;
            if (!owner.TryGetValue(id, out var installer))
            {
                stale.Add(new Stale(path, id, "no installed character has this ID"));
                continue;
            }
            // A render no older than the owner's mod file is taken to be its own.
            if (File.GetLastWriteTimeUtc(path) >= File.GetLastWriteTimeUtc(installer.Mod.Path)) continue;

            byte[]? own = OwnChip(installer.Mod.Path, installer.Package, id);
            // When the mod ships no chip or cannot be read, there is nothing to compare against,
            // so the render is kept rather than filed away.
            if (own is null || own.SequenceEqual(File.ReadAllBytes(path))) continue;
            stale.Add(new Stale(path, id, $"another picture than {installer.Mod.Info?.FileName}'s own, and older"));
        }
        return stale;
    }

    /// <summary>Moves every <see cref="Find">stale</see> render out of the game's chips folder.</summary>
    public static List<string> Tidy(ModLibrary library)
    {
        var moves = new List<string>();
        var stale = Find(library);
        if (stale.Count == 0) return moves;

        string removed = RemovedRoot(library.Game);
        Directory.CreateDirectory(removed);

        // Which renders were moved away this time; their manifest rows are dropped further down.
        var moved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var render in stale)
        {
            string name = Path.GetFileNameWithoutExtension(render.File);
            // Local time is used for the stamp, e.g. chara_chips_12_20240102_030405.png.
            string target = Path.Combine(removed, $"{name}_{DateTime.Now:yyyyMMdd_HHmmss}.png");
            // Both names take a fresh DateTime.Now, so a suffixed name may carry a later second
            // than the first try; the loop stops at the first name that does not exist yet.
            for (int n = 2; File.Exists(target); n++)
                target = Path.Combine(removed, $"{name}_{DateTime.Now:yyyyMMdd_HHmmss}_{n}.png");
            try
            {
                File.Move(render.File, target);
                // The name is recorded without its extension, matching the first tab-separated
                // field of the manifest rows that are dropped below.
                moved.Add(name);
                moves.Add($"{Path.GetFileName(render.File)}: {render.Reason}");
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        // A render that was just taken away loses its row in the manifest too.
        string manifest = Path.Combine(Folder(library.Game), Manifest);
        // The manifest is rewritten only when something was actually moved, so a run where every
        // move failed leaves it untouched.
        if (moved.Count > 0 && File.Exists(manifest))
        {
            try
            {
                string[] kept = File.ReadAllLines(manifest)
                    .Where(line => !moved.Contains(line.Split('\t')[0]))
                    .ToArray();
                File.WriteAllLines(manifest, kept);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return moves;
    }

    /// <summary>
    /// What the character's own mod ships as its chip render for the form &lt;id&gt;, preferring
    /// charsel_chip_&lt;id&gt;.png, then any charsel_chip_*, then chara_chips_&lt;NNN&gt;.png, then
    /// any chara_chips_*; null when the mod ships none of them or cannot be read.
    /// </summary>
    private static byte[]? OwnChip(string rb2mod, PackageInfo package, int id)
    {
        try
        {
            using ZipArchive archive = ZipFile.OpenRead(rb2mod);
            string prefix = "Characters/" + package.Folder + "/Forms/";
            var candidates = new List<(int Rank, ZipArchiveEntry Entry)>();
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string name = entry.FullName.Replace('\\', '/');
                if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                string[] parts = name[prefix.Length..].Split('/');
                // Only entries exactly three levels below Forms count: a form folder starting with
                // "<id>_", a CharacterSelect folder, then a png.
                if (parts.Length != 3 || !parts[0].StartsWith($"{id}_", StringComparison.Ordinal) ||
                    !parts[1].Equals("CharacterSelect", StringComparison.OrdinalIgnoreCase) ||
                    !parts[2].EndsWith(".png", StringComparison.OrdinalIgnoreCase)) continue;
                string file = parts[2];
                int rank = file.Equals($"charsel_chip_{id}.png", StringComparison.OrdinalIgnoreCase) ? 0
                         : file.StartsWith("charsel_chip_", StringComparison.OrdinalIgnoreCase) ? 1
                         : file.Equals($"chara_chips_{id:000}.png", StringComparison.OrdinalIgnoreCase) ? 2
                         : file.StartsWith("chara_chips_", StringComparison.OrdinalIgnoreCase) ? 3 : -1;
                if (rank >= 0) candidates.Add((rank, entry));
            }
            if (candidates.Count == 0) return null;
            using Stream stream = candidates.OrderBy(c => c.Rank).First().Entry.Open();
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { return null; }
    }

    /// <param name="File">The render file on disk.</param>
    /// <param name="Id">The id from its file name — chara_chips_&lt;NNN&gt;.png.</param>
    /// <param name="Reason">Why it is taken for stale.</param>
    public sealed record Stale(string File, int Id, string Reason);
}
