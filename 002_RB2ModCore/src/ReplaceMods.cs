using System.Text;
using System.Text.RegularExpressions;

namespace RB2ModCore;

/// <summary>
/// "Replace" mods: a folder of .zpak/.pak files that stand in for the game's
/// own, kept in the Mod Manager's character folder when switched on and in its
/// Disabled folder when switched off.
/// </summary>
public static class ReplaceMods
{
    /// <summary>
    /// Install writes this as the manifest's first line, and the content_root rewrite in
    /// WritePs3Manifest only touches a manifest that starts with it exactly.
    /// </summary>
    const string ManifestHeader =
        "# Written by the Raging Blast 2 Mod Manager: these are PS3 model files, the game converts them.";

    /// <summary>The Mod Manager's root: what the game scans for characters.</summary>
    public static string Root(GameInstall game) =>
        game.WorkingFolders;
    /// <summary>Where a switched-off replacement lives.</summary>
    public static string DisabledRoot(GameInstall game) =>
        Path.Combine(game.Modloader, "ModManager", "Disabled", "Characters");
    /// <summary>Where replaced originals are kept.</summary>
    public static string RemovedRoot(GameInstall game) =>
        Path.Combine(game.Modloader, "ModManager", "Removed");
    /// <summary>Where preview images are kept.</summary>
    public static string PreviewsRoot(GameInstall game) =>
        Path.Combine(game.Modloader, "ModManager", "Previews");

    /// <summary>Is this replacement already installed (switched on or off)?</summary>
    public static bool Exists(GameInstall game, string name) =>
        Directory.Exists(Path.Combine(Root(game), name)) ||
        Directory.Exists(Path.Combine(DisabledRoot(game), name));

    /// <summary>
    /// Only these two extensions are ever grouped, copied or keyed; anything else in a download is
    /// left behind even when no skip reason names it.
    /// </summary>
    public static bool IsAsset(string name) =>
        name.EndsWith(".zpak", StringComparison.OrdinalIgnoreCase) ||
        name.EndsWith(".pak", StringComparison.OrdinalIgnoreCase);

    /// <summary>An old PS3 file the PC port doesn't read.</summary>
    public static bool IsRawPs3(string name) =>
        name.EndsWith(".spr", StringComparison.OrdinalIgnoreCase) ||
        name.EndsWith(".ioram", StringComparison.OrdinalIgnoreCase) ||
        name.EndsWith(".vram", StringComparison.OrdinalIgnoreCase);


    /// <summary>Does this pile contain anything the game can apply?</summary>
    public static bool HasAssets(IEnumerable<string> paths) =>
        paths.Any(p => IsAsset(p) && SkipReason(p.Replace('\\', '/')) is null);

    /// <summary>What counts as the same replaced file: the normalized name
    /// without a six-digit "000000__" prefix, in lower case, with its platform
    /// tag dropped.</summary>
    public static string Key(string fileName)
    {
        // The "000000__" prefix goes before NormalName, since a six-digit prefix would block its
        // anchored slot-digit rule and the "^\d{3}_" costume pattern in Describe.
        string s = NormalName(Regex.Replace(fileName, @"^\d{6}__", ""));
        s = s.ToLowerInvariant();
        // Two files differing only by platform tag count as one replaced file, so "x_ps3_a.pak"
        // and "x_pc_a.pak" clash.
        foreach (string m in new[] { "_ps3_", "_x360_", "_pc_" })
            s = s.Replace(m, "_");
        return s;
    }

    /// <summary>The file name with its junk stripped off: a "-i" style platform
    /// tag, a " - Copy (2)" suffix and spent colour-slot digits.</summary>
    public static string NormalName(string fileName)
    {
        // "039_x_PS3-i.pak" becomes "039_x_PS3_i.pak"; only a tag right before the extension is
        // rewritten.
        string s = Regex.Replace(fileName, @"_(PS3|X360|PC)-([isv])(\.z?pak)$", "_$1_$2$3", RegexOptions.IgnoreCase);
        // "a - Copy (2).zpak" becomes "a.zpak", so a copied file lands under the name the game
        // looks for.
        s = Regex.Replace(s, @"\s+-\s+(Copia|Copy|Cópia)(\s*\(\d+\))?(\.z?pak)$", "$3", RegexOptions.IgnoreCase);
        // "039_son-goku_1_3_2p_" keeps "039_son-goku_1_2p_": the extra digit after the slot number
        // is dropped.
        s = Regex.Replace(s, @"^(\d{3}_[a-z-]+_\d)_\d(_\d+p_)", "$1$2", RegexOptions.IgnoreCase);
        return s;
    }

    /// <summary>The character's readable name for the replacements it replaces.
    /// "039_son-goku_1_3_2p_d_s.pak" is Son Goku's costume 3, and what the card
    /// lists is worth far more than that raw name.</summary>
    public static string Describe(IEnumerable<string> keys)
    {
        var labels = new List<string>();
        foreach (string k in keys.Distinct())
        {
            // Keys arrive lower-cased from Key, which is why the character part allows only
            // "[a-z0-9-]" ("son-goku").
            var m = Regex.Match(k, @"^(\d{3}_[a-z0-9-]+(?:_\d+)?)_(\d)p(?:_d)?(?:_[isv])?\.z?pak$");
            string label = m.Success
                ? m.Groups[1].Value + " costume " + m.Groups[2].Value
                : Path.GetFileNameWithoutExtension(k);
            // Several keys per costume (the "_i", "_s", "_v" pieces) collapse to one label, in
            // first-seen order.
            if (!labels.Contains(label)) labels.Add(label);
        }
        return string.Join(", ", labels);
    }

    /// <summary>Why a file can't be installed, or null if it can.</summary>
    public static string? SkipReason(string relative)
    {
        string[] parts = relative.Split('/');
        string name = parts[^1];
        string lower = relative.ToLowerInvariant();
        // Checked before the asset test, so a save inside any folder is reported even if it has a
        // .pak name.
        if (name.Equals("DB_SAVE", StringComparison.OrdinalIgnoreCase) ||
            lower.Contains("savedata/"))
            return $"{relative}: a save file (your save is never replaced)";
        // Matches "assets/" only as a whole path segment, so a folder like "myassets/" is not
        // skipped.
        if (lower.StartsWith("assets/") || lower.Contains("/assets/"))
            return $"{relative}: one of the game's own files (never replaced)";
        if (Rb2ModFile.Refused.Contains(Path.GetExtension(name).ToLowerInvariant()))
            return $"{relative}: a program";
        if (name.Equals("EBOOT.BIN", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith(".self", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith(".sprx", StringComparison.OrdinalIgnoreCase))
            return $"{relative}: a patch of the PS3 game's program, which the PC port can't use";
        if (IsRawPs3(name))
            return $"{relative}: an old PS3 file the PC port can't load";
        if (name.EndsWith(".afs", StringComparison.OrdinalIgnoreCase))
            return $"{relative}: a sound pack the Mod Manager can't place";
        return null;
    }

    /// <summary>Group the .zpak/.pak files under a folder into replacements,
    /// one per folder; a CharacterSelect/Archives folder belongs to the folder
    /// above it. Files that can't be installed are listed with their reason.</summary>
    public static ReplaceScan Scan(string root, string fallbackName, bool prefixGeneric = false)
    {
        var skipped = new List<string>();
        var byFolder = new Dictionary<string, List<(string File, string Target)>>(StringComparer.OrdinalIgnoreCase);
        // Sorted so the file order within each replacement, and the skip list, is the same on
        // every run.
        foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Order(StringComparer.OrdinalIgnoreCase))
        {
            string relative = Path.GetRelativePath(root, file).Replace('\\', '/');
            string? reason = SkipReason(relative);
            if (reason is not null)
            {
                skipped.Add(reason);
                continue;
            }
            if (!IsAsset(relative)) continue;
            // A file at the root has folder "", which becomes the replacement named after
            // fallbackName.
            string folder = relative.Contains('/') ? relative[..relative.LastIndexOf('/')] : "";
            string target = NormalName(relative.Split('/')[^1]);
            // "X/CharacterSelect/Archives/a.pak" joins replacement "X" with target
            // "CharacterSelect/Archives/a.pak", keeping that subpath on install.
            var select = Regex.Match(folder, @"^(.*?)/?CharacterSelect/Archives$", RegexOptions.IgnoreCase);
            if (select.Success)
            {
                folder = select.Groups[1].Value;
                target = "CharacterSelect/Archives/" + target;
            }
            if (!byFolder.TryGetValue(folder, out var list)) byFolder[folder] = list = new();
            list.Add((file, target));
        }
        var units = new List<ReplaceUnit>();
        foreach (var (key, files) in byFolder.OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            // Strip the obvious "Characters" prefix; for the content folder
            // itself, name the replacement after the download.
            string name = Regex.Replace(key, @"^(Modloader/)?Characters/?", "",
                RegexOptions.IgnoreCase).Trim('/');
            // "Characters/Goku/Base" is displayed as "Goku - Base".
            string display = name.Length == 0 ? fallbackName
                : string.Join(" - ", name.Split('/'));
            // Folders called just "with skin" or "normal" say nothing on their
            // own: name them after where they come from.
            if (prefixGeneric && name.Length > 0 && IsGenericName(name.Split('/')[0]))
                display = fallbackName + " - " + display;
            units.Add(new ReplaceUnit(FolderName(display), files,
                files.Select(f => Key(f.Target.Split('/')[^1])).Distinct().ToList()));
        }
        return new ReplaceScan(units, skipped);
    }

    /// <summary>A folder or an archive entry that never says what it is, only
    /// which number colour it is.</summary>
    public static bool IsGenericName(string name) =>
        new Regex(@"^(base|normal|default|main|ssj|ssg|ssb|super\s*saiyan|form\b|costume\b|colou?r\b|with\b|without\b|v\d|\d)",
            RegexOptions.IgnoreCase).IsMatch(name.Trim());

    /// <summary>The folder name for a local file or folder: the file's own name,
    /// or where it comes from for a generic one, because two courses are never
    /// helpfully called "with skin" both.</summary>
    public static string LocalFolderName(GameInstall game, string folder)
    {
        string clean = Path.GetFullPath(folder).TrimEnd('\\', '/');
        string name = Path.GetFileName(clean);
        string parent = Path.GetFileName(Path.GetDirectoryName(clean) ?? "");
        bool generic = IsGenericName(name);
        string result = FolderName(name);
        // Also takes the parent when the plain name is already installed, so a second "Goku" does
        // not replace the first; with no parent the plain name stays.
        if (generic || Exists(game, result))
            if (parent.Length > 0) result = FolderName(parent + " - " + name);
        return result;
    }

    public static string FolderName(string name)
    {
        name = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? ' ' : c).ToArray())
            .Trim().TrimEnd('.');
        name = Regex.Replace(name, @"\s+", " ");
        if (name.Length == 0) name = "Replacement";
        // A name shaped like a raw "000_" game file gets "Mod " in front; RepairPs3Manifests skips
        // folders named that way.
        if (Regex.IsMatch(name, @"^\d{3}_")) name = "Mod " + name;
        // Cut to 80 characters, then trimmed again in case the cut ends on a space.
        return name.Length > 80 ? name[..80].Trim() : name;
    }

    /// <summary>Unpack a download into a folder with SharpCompress, skipping
    /// entries that would land outside it and stopping past 8 GB.</summary>
    public static void ExtractAll(string archivePath, string folder)
    {
        Directory.CreateDirectory(folder);
        string prefix = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
        long total = 0;
        using var archive = SharpCompress.Archives.ArchiveFactory.OpenArchive(archivePath);
        foreach (var entry in archive.Entries.Where(e => !e.IsDirectory && e.Key is not null))
        {
            string key = entry.Key!.Replace('\\', '/').TrimStart('/');
            // Entries with ".." or a drive colon are dropped before resolving; the prefix check
            // then catches anything else that resolves outside.
            if (key.Split('/').Any(p => p == "..") || key.Contains(':')) continue;
            string target = Path.GetFullPath(Path.Combine(folder, key));
            if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            total += entry.Size;
            // Counts declared sizes of kept entries only; MaxTotalBytes is 8 GiB, and files already
            // written stay when it throws.
            if (total > Rb2ModFile.MaxTotalBytes) throw new InvalidDataException("The download is larger than 8 GB.");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using var input = entry.OpenEntryStream();
            using var output = File.Create(target);
            input.CopyTo(output);
        }
    }

    // --- The Mod Manager's own list ------------------------------------

    public static List<ReplaceMod> Installed(GameInstall game)
    {
        var mods = new List<ReplaceMod>();
        void Read(string root, bool enabled)
        {
            if (!Directory.Exists(root)) return;
            foreach (string folder in Directory.EnumerateDirectories(root).Order(StringComparer.OrdinalIgnoreCase))
            {
                // Folders with a character.json, or a mod.toml of another kind, belong to other
                // mod types.
                if (File.Exists(Path.Combine(folder, "character.json"))) continue;
                string manifest = Path.Combine(folder, "mod.toml");
                if (File.Exists(manifest) &&
                    !Regex.IsMatch(File.ReadAllText(manifest), @"(?m)^\s*kind\s*=\s*""override""")) continue;
                // A link is not a mod.
                if (new DirectoryInfo(folder).Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                var keys = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                    .Where(f => IsAsset(f))
                    .Select(f => Key(Path.GetFileName(f)))
                    .Distinct().ToList();
                mods.Add(new ReplaceMod(folder, Path.GetFileName(folder), enabled, keys));
            }
        }
        Read(Root(game), true);
        Read(DisabledRoot(game), false);
        return mods;
    }

    /// <summary>Enabled mods that replace the same files, keyed by the mod's
    /// path, with each other mod and the files they share.</summary>
    public static Dictionary<string, List<(ReplaceMod other, List<string> keys)>> Clashes(
        IEnumerable<ReplaceMod> mods)
    {
        // Disabled mods never clash; each clash is listed under both mods, once from each side.
        var on = mods.Where(m => m.Enabled).ToList();
        var found = new Dictionary<string, List<(ReplaceMod, List<string>)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var mod in on)
            foreach (var other in on.Where(o => o != mod))
            {
                var shared = mod.Keys.Intersect(other.Keys).ToList();
                if (shared.Count > 0)
                {
                    if (!found.TryGetValue(mod.Path, out var list)) found[mod.Path] = list = new();
                    list.Add((other, shared));
                }
            }
        return found;
    }

    // --- Install --------------------------------------------------------

    /// <summary>Write a finished mod into the Mod Manager root, switched on.
    /// A mod of the same name, on or off, is moved aside first.</summary>
    public static string Install(GameInstall game, ReplaceUnit unit)
    {
        string target = Path.Combine(Root(game), unit.Name);
        foreach (string dir in new[] { target, Path.Combine(DisabledRoot(game), unit.Name) })
            if (Directory.Exists(dir)) MoveAside(game, dir);
        // Files are copied into a side folder and moved into place last, so a failed copy never
        // leaves a half mod under the real name; a leftover from an earlier failure is deleted
        // first.
        string work = target + ".installing";
        if (Directory.Exists(work)) Directory.Delete(work, true);
        foreach (var (source, relative) in unit.Files)
        {
            string copy = Path.Combine(work, relative.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(source, copy, true);
        }
        // Written before the move so the mod appears already carrying its manifest.
        WritePs3Manifest(work, unit.Name);
        Directory.Move(work, target);
        return target;
    }

    static bool IsPs3Name(string name) =>
        name.Contains("_ps3_", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("_ps3.", StringComparison.OrdinalIgnoreCase);

    // The platform a .pak / .zpak was made for, read off the platform tags in
    // its first 64 KB: 'X' for Xbox 360, 'P' for PS3, '?' for both, null for none.
    static char? ContentMarker(string path)
    {
        var chunk = new byte[1 << 16];
        int n;
        using (var stream = File.OpenRead(path))
            n = stream.ReadAtLeast(chunk, chunk.Length, throwOnEndOfStream: false);
        var text = Encoding.Latin1.GetString(chunk, 0, n).ToLowerInvariant();
        bool x360 = text.Contains("_x360_") || text.Contains("_x360.");
        bool ps3 = text.Contains("_ps3_") || text.Contains("_ps3.");
        if (x360 && !ps3) return 'X';
        if (ps3 && !x360) return 'P';
        // Both tags give '?', neither gives null; '?' then fails the all-PS3 test below.
        return x360 ? '?' : null;
    }

    /// <summary>Give a finished PS3 mod its manifest. Never overwrites a
    /// manifest it didn't write, and leaves folders with a character.json
    /// untouched.</summary>
    public static bool WritePs3Manifest(string folder, string name)
    {
        string manifest = Path.Combine(folder, "mod.toml");
        if (File.Exists(manifest))
        {
            string existing = File.ReadAllText(manifest);
            // An older manifest of this tool that still carries a content_root
            // is written anew.
            if (existing.StartsWith(ManifestHeader) && existing.Contains("content_root"))
                File.Delete(manifest);
        }
        if (File.Exists(manifest) || File.Exists(Path.Combine(folder, "character.json"))) return false;
        var pieces = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Where(IsAsset).Select(f => (name: Path.GetFileName(f), kind: ContentMarker(f))).ToList();
        // Any file without a PS3 marker, or untagged without a PS3 name, keeps the whole mod off
        // the manifest.
        if (pieces.Count == 0 || pieces.All(p => p.kind == 'X')) return false;
        // Only a mod whose every file is PS3 gets the PS3 manifest.
        if (!pieces.All(p => p.kind == 'P' || (p.kind is null && IsPs3Name(p.name)))) return false;
        string id = Regex.Replace(
            name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        string toml = string.Join("\n",
            ManifestHeader,
            "schema_version = 1",
            $"id = \"replace.{(id.Length == 0 ? "mod" : id)}\"",
            $"name = \"{name.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"",
            "kind = \"override\"",
            "platform = \"ps3\"",
            "");
        // No byte-order mark, so the file begins exactly with ManifestHeader.
        File.WriteAllText(Path.Combine(folder, "mod.toml"), toml, new UTF8Encoding(false));
        return true;
    }

    /// <summary>Give every existing PS3 replacement the manifest it needs.
    /// Returns how many folders were repaired.</summary>
    public static int RepairPs3Manifests(GameInstall game)
    {
        int repaired = 0;
        foreach (string root in new[] { Root(game), DisabledRoot(game) })
        {
            if (!Directory.Exists(root)) continue;
            foreach (string folder in Directory.EnumerateDirectories(root))
            {
                string name = Path.GetFileName(folder);
                if (Regex.IsMatch(name, @"^\d{3}_")) continue;
                if (new DirectoryInfo(folder).Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                try { if (WritePs3Manifest(folder, name)) repaired++; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        return repaired;
    }

    /// <summary>Switch a replacement on or off by moving its folder between the
    /// two roots. Returns where it is now.</summary>
    public static string SetEnabled(GameInstall game, ReplaceMod mod, bool enabled)
    {
        string target = Path.Combine(enabled ? Root(game) : DisabledRoot(game), mod.Name);
        // Already in place: returns without moving anything.
        if (string.Equals(Path.GetFullPath(target), Path.GetFullPath(mod.Path), StringComparison.OrdinalIgnoreCase))
            return target;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Whatever already holds the name is moved to Removed, not overwritten.
        if (Directory.Exists(target)) MoveAside(game, target);
        Directory.Move(mod.Path, target);
        return target;
    }

    /// <summary>Remove a replacement by moving it into the Removed folder.</summary>
    public static string Remove(GameInstall game, ReplaceMod mod) =>
        MoveAside(game, mod.Path);

    static string MoveAside(GameInstall game, string folder)
    {
        Directory.CreateDirectory(RemovedRoot(game));
        // The time stamp, plus "_2", "_3"… on a collision, keeps every removed copy.
        string aside = Path.Combine(RemovedRoot(game), $"{Path.GetFileName(folder)}_{DateTime.Now:yyyyMMdd_HHmmss}");
        int n = 2;
        while (Directory.Exists(aside))
            aside = Path.Combine(RemovedRoot(game), $"{Path.GetFileName(folder)}_{DateTime.Now:yyyyMMdd_HHmmss}_{n++}");
        Directory.Move(folder, aside);
        return aside;
    }

    /// <summary>The replacement's preview image, or null if there is none.</summary>
    public static string? Preview(GameInstall game, string name)
    {
        // Named through FolderName so a preview matches its mod folder's name.
        string path = Path.Combine(PreviewsRoot(game), FolderName(name) + ".jpg");
        return File.Exists(path) ? path : null;
    }

    public static void SavePreview(GameInstall game, string name, byte[] image)
    {
        Directory.CreateDirectory(PreviewsRoot(game));
        File.WriteAllBytes(Path.Combine(PreviewsRoot(game), FolderName(name) + ".jpg"), image);
    }
}
