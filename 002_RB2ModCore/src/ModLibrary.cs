using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RB2ModCore;

/// <summary>One mod of the library.</summary>
public sealed class InstalledMod
{
    /// <summary>The .rb2mod.</summary>
    public required string Path { get; init; }
    public required ModSource Source { get; init; }
    public required bool Enabled { get; init; }
    /// <summary>The metadata the authors entered: name, author, image.</summary>
    public ModInfo? Info { get; init; }
    /// <summary>The read error: the file exists and the game ignores it, we must say so.</summary>
    public string? Error { get; init; }

    public string Name => Info?.Name ?? System.IO.Path.GetFileNameWithoutExtension(Path);
    /// <summary>What it overrides, for the view.</summary>
    public IReadOnlyList<PackageInfo> Packages => Info?.Packages ?? [];
    /// <summary>For <see cref="ModSource.Replace"/>: the replacement it stands for.</summary>
    public ReplaceMod? Replacement { get; init; }
}

/// <summary>Everything the launcher knows about the mods of an installation.</summary>
public sealed class ModLibrary
{
    public required GameInstall Game { get; init; }
    public List<InstalledMod> Mods { get; } = [];
    /// <summary>The roster folders the game ships with: not packaged.</summary>
    public List<InstalledMod> GameRoster { get; } = [];

    public static ModLibrary Scan(GameInstall game)
    {
        var library = new ModLibrary { Game = game };

        // Packages that fail to read are still listed, with the error, so the view can show a file
        // the game ignores instead of hiding it.
        void Packages(string folder, bool enabled)
        {
            if (!Directory.Exists(folder)) return;
            foreach (var file in Directory.EnumerateFiles(folder, "*" + Rb2ModFile.Extension)
                                          .Order(StringComparer.OrdinalIgnoreCase))
                try
                {
                    library.Mods.Add(new InstalledMod
                    {
                        Path = file, Source = ModSource.Package, Enabled = enabled,
                        Info = Rb2ModFile.Read(file),
                    });
                }
                catch (Exception ex) when (ex is InvalidDataException or IOException or
                                              UnauthorizedAccessException or JsonException)
                {
                    library.Mods.Add(new InstalledMod
                    {
                        Path = file, Source = ModSource.Package, Enabled = enabled, Error = ex.Message,
                    });
                }
        }

        // The order here sets the order of the list: loader folder, then mods, then disabled, each
        // sorted by name without case.
        Packages(game.Modloader, true);
        Packages(game.Mods, true);
        Packages(game.Disabled, false);

        /* Working folders: the Raging Blast Engine edits them; they're listed as enabled. */
        foreach (var (folder, info) in Folders(game.WorkingFolders))
            library.Mods.Add(new InstalledMod
            {
                Path = folder, Source = ModSource.WorkingFolder, Enabled = true,
                Info = new ModInfo(folder, info.Name, "", "",
                    "A working folder (Modloader\\Characters): the Raging Blast Engine edits it.",
                    "", [info], null),
            });

        /* A replacement has no metadata inside: its name is its own and its image is the
         * preview next to it. */
        foreach (var replacement in ReplaceMods.Installed(game))
            library.Mods.Add(new InstalledMod
            {
                Path = replacement.Path, Source = ModSource.Replace, Enabled = replacement.Enabled,
                Replacement = replacement,
                Info = new ModInfo(replacement.Path, replacement.Name, "", "", "", "",
                    [new PackageInfo("replace", replacement.Name, -1, replacement.Name, false, [])],
                    ReplaceMods.Preview(game, replacement.Name) is { } image ? File.ReadAllBytes(image) : null),
            });

        // The stock roster goes into its own list, so it never mixes with the mods the user
        // installed.
        foreach (var (folder, info) in Folders(game.Rb1Roster))
            library.GameRoster.Add(new InstalledMod
            {
                Path = folder, Source = ModSource.Game, Enabled = true,
                Info = new ModInfo(folder, info.Name, "Raging Blast 2 PC", "", "", "", [info], null),
            });

        return library;
    }

    /* Character folders ("NNN_Name"): the id of character.json wins, else the folder's first
     * three digits. */
    private static IEnumerable<(string Folder, PackageInfo Info)> Folders(string root)
    {
        if (!Directory.Exists(root)) yield break;
        foreach (var folder in Directory.EnumerateDirectories(root).Order(StringComparer.OrdinalIgnoreCase))
        {
            var name = Path.GetFileName(folder);
            // Only folders named like "NNN_Name" count: at least four characters, starting with a
            // digit. Names like "1ab_x" are skipped unless their character.json gives the id.
            if (name.Length < 4 || !char.IsAsciiDigit(name[0])) continue;
            var json = Path.Combine(folder, "character.json");

            if (!File.Exists(json))
            {
                /* No character.json: a tool's output, read from its mod.toml. */
                var toml = Path.Combine(folder, "mod.toml");
                // Without character.json the folder is listed only if it has a mod.toml and its
                // first three characters parse as a number.
                if (!File.Exists(toml) || !int.TryParse(name[..3], out var folderId)) continue;
                var content = File.ReadAllText(toml);
                var requested = Regex.Match(content, @"(?m)^\s*requested_id\s*=\s*(\d+)");
                var title = Regex.Match(content, @"(?m)^\s*name\s*=\s*""([^""]*)""");
                // A requested_id line in mod.toml wins over the folder's number: folder "012_Goku"
                // with "requested_id = 150" gets id 150.
                var id = requested.Success ? int.Parse(requested.Groups[1].Value) : folderId;
                var forms = new List<FormInfo> { new(id, title.Success ? title.Groups[1].Value : name, -1, []) };

                var formsFolder = Path.Combine(folder, "Forms");
                if (Directory.Exists(formsFolder))
                    foreach (var formFolder in Directory.EnumerateDirectories(formsFolder).Order(StringComparer.OrdinalIgnoreCase))
                    {
                        var formId = Path.GetFileName(formFolder);
                        // Sub-folders of Forms add forms by their three-digit prefix; one that
                        // repeats the character's own id is skipped, since forms[0] already stands
                        // for it.
                        if (formId is { Length: > 3 } && int.TryParse(formId[..3], out var number) && number != id)
                            forms.Add(new FormInfo(number, formId, -1, []));
                    }
                yield return (folder, new PackageInfo("character", name, id, forms[0].Name, false, forms));
                continue;
            }

            System.Text.Json.Nodes.JsonObject? meta;
            try
            {
                var text = File.ReadAllText(json);
                meta = System.Text.Json.Nodes.JsonNode.Parse(text, documentOptions: Rb2ModFile.Lenient)
                       as System.Text.Json.Nodes.JsonObject;
            }
            catch (Exception ex) when (ex is JsonException or IOException) { continue; }
            if (meta is null) continue;

            // The "id" in character.json wins; otherwise the folder's first three characters are
            // parsed.
            if ((Rb2ModFile.Int(meta["id"]) ?? (int.TryParse(name[..3], out var folderNumber) ? folderNumber : null)) is not { } characterId)
                continue;
            yield return (folder, new PackageInfo("character", name, characterId,
                Rb2ModFile.Text(meta["name"]) ?? name, false, Rb2ModFile.Forms(meta, characterId)));
        }
    }
}
