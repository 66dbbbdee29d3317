/*
 * Runs the manager's operations from command-line arguments and prints the results to the console.
 * Run sends any first argument starting with "gb-" to GameBanana, which works without a game
 * folder. Every other command needs the game folder as its second argument and scans the mod
 * library once before the switch picks the command. Exit code 0 means success and 2 means bad
 * arguments or a folder that is not a game. The listed exception types print "Error:" and return
 * 1, and any other exception goes on to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using RB2ModCore;

namespace RB2ModManager;

/* The same operations the main window runs, from a shell. Argument problems
 * and mod errors print a message and leave with code 2/1; a clash that
 * needs a choice lists what to pick from. */

public static class Cli
{
    /* <returns>process exit code</returns> */
    public static int Run(string[] args)
    {
        try
        {
            // The GameBanana commands run asynchronously but are awaited here by blocking, so Run
            // stays synchronous and the exit code is an int.
            if (args.Length >= 1 && args[0].StartsWith("gb-"))
                return GameBanana(args).GetAwaiter().GetResult();
            // From here on args[0] is the command and args[1] the game folder, so fewer than two
            // arguments can only be a usage error.
            if (args.Length < 2) return Usage();
            var game = new GameInstall(args[1]);
            if (!game.Valid)
            {
                Console.Error.WriteLine("Not a game folder: " + game.Root);
                return 2;
            }
            var library = ModLibrary.Scan(game);
            // Matches a mod by comparing full paths without regard to case, so a relative or
            // differently cased path still finds it. An unknown path throws
            // InvalidOperationException, which the catch below turns into exit code 1.
            InstalledMod Find(string path) =>
                library.Mods.FirstOrDefault(m => string.Equals(Path.GetFullPath(m.Path),
                    Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("Not installed: " + path);
            switch (args[0])
            {
                case "map":
                    foreach (var slot in CharacterIds.Map(library))
                    {
                        // Each slot prints as its id span, its package name and either "game" or
                        // the owning mod, followed by that slot's issues indented beneath it.
                        // Owner is only read when the slot is not from the game.
                        Console.WriteLine(
                            $"{CharacterIds.Span(slot.Package),-9} {slot.Package.Name,-32} "
                            + $"{(slot.FromGame ? "game" : slot.Owner!.Name)}");
                        foreach (var issue in slot.Issues)
                            Console.WriteLine($"          {issue.Level}: {issue.Text}");
                    }

                    // The used ids are counted across the whole library, with no mod or package
                    // left out. Each free run prints as "First-Last", so a run with First 40 and
                    // Count 3 prints "40-42", and a run of one id prints just "40".
                    var free = CharacterIds.FreeRuns(
                        CharacterIds.Used(library, (InstalledMod?)null, null));
                    Console.WriteLine("Free: " + string.Join(", ", free.Select(
                        r => r.Count == 1 ? $"{r.First}" : $"{r.First}-{r.First + r.Count - 1}")));
                    return 0;
                case "list":
                    foreach (var installed in library.Mods)
                        Console.WriteLine($"{(installed.Enabled ? "on " : "off")} "
                            + $"{installed.Source,-13} {installed.Name}  [{string.Join(", ",
                                installed.Packages.Select(p => p.Kind + " " + p.Folder))}]"
                            + (installed.Error == null ? "" : "  ERROR " + installed.Error));
                    return 0;
                case "plan":
                case "install":
                    if (args.Length < 3) return Usage();
                    var mod = Rb2ModFile.Read(args[2]);
                    // The plan is printed for both commands, and install is given the same steps,
                    // so what it does is exactly the plan shown above it.
                    var steps = ModActions.Plan(library, mod);
                    foreach (var step in steps)
                        Console.WriteLine(step.Package.Folder + ": " + step.Note);
                    if (args[0] == "install")
                        foreach (var folder in ModActions.Install(library, args[2], steps))
                            Console.WriteLine(folder);
                    return 0;
                case "replace-install":
                    if (args.Length < 3) return Usage();
                    var archive = args[2];
                    // The source can be a folder that has already been unpacked, which is read in
                    // place and named from the game, or an archive, which is extracted into a
                    // fresh temp folder named "rb2mm_" plus the first eight hex digits of a GUID
                    // and named after the archive's file name.
                    var isAlreadyFolder = Directory.Exists(archive);
                    var folderSource = isAlreadyFolder ? Path.GetFullPath(archive)
                        : Path.Combine(Path.GetTempPath(), "rb2mm_" + Guid.NewGuid().ToString("N")[..8]);
                    try
                    {
                        if (!isAlreadyFolder) ReplaceMods.ExtractAll(args[2], folderSource);
                        var rscan = ReplaceMods.Scan(folderSource,
                            isAlreadyFolder ? ReplaceMods.LocalFolderName(game, folderSource)
                                            : ReplaceMods.FolderName(Path.GetFileNameWithoutExtension(args[2])), isAlreadyFolder);
                        for (var i = 0; i < rscan.Units.Count; i++)
                            Console.WriteLine($"  [{i}] {rscan.Units[i].Name}: "
                                + $"{rscan.Units[i].Files.Count} files, replaces {rscan.Units[i].Summary}");
                        foreach (var line in rscan.Skipped) Console.WriteLine("  left out: " + line);
                        // The fourth argument is a comma-separated list of unit indices. A
                        // non-number makes int.Parse throw FormatException, which gives exit code
                        // 1.
                        var chosen = args.Length > 3
                            ? args[3].Split(',').Select(int.Parse).ToList() : new();
                        // When no indices are given, units are taken in order, and each one is
                        // skipped if it shares a key with a unit already taken. For example, units
                        // with keys {a,b}, {b} and {c} give the indices 0 and 2.
                        if (chosen.Count == 0)
                            for (var i = 0; i < rscan.Units.Count; i++)
                                if (!chosen.Any(p => rscan.Units[p].Keys
                                    .Intersect(rscan.Units[i].Keys).Any())) chosen.Add(i);
                        // An index past the listed parts is refused before anything is installed.
                        if (chosen.Any(i => i < 0 || i >= rscan.Units.Count)) return Usage();
                        foreach (var i in chosen)
                            Console.WriteLine("installed " + ReplaceMods.Install(game, rscan.Units[i]));
                        return 0;
                    }
                    finally
                    {
                        // The temp folder is removed whether the install succeeded or not.
                        if (!isAlreadyFolder && Directory.Exists(folderSource)) Directory.Delete(folderSource, true);
                    }
                case "updates":
                {
                    var client = new GameBananaClient();
                    // The first delegate checks whether a recorded install is still there. For
                    // replace records that is a replace folder, and for anything else it is a
                    // library mod whose file name matches, without regard to case. The second
                    // delegate accepts a candidate file for a replace only if it is an archive
                    // with assets, and for anything else only if it holds at least one rb2 mod.
                    var updates = ModUpdates.Check(client, game,
                        r => r.Kind == "replace"
                            ? ReplaceMods.Exists(game, r.File)
                            : library.Mods.Any(m => Path.GetFileName(m.Path)
                                .Equals(r.File, StringComparison.OrdinalIgnoreCase)),
                        async (r, f, c) => r.Kind == "replace"
                            ? f.IsArchive && ReplaceMods.HasAssets(await client.ArchiveContents(f.Id, c))
                            : (await client.Rb2ModsIn(f, c)).Count > 0
                    ).GetAwaiter().GetResult();
                    foreach (var u in updates)
                        Console.WriteLine($"{u.Installed.File} ({u.Installed.Kind}, file {u.Installed.FileId}) -> "
                            + $"{u.File.Name} ({u.File.Id}, {u.File.Added:yyyy-MM-dd})");
                    if (updates.Count == 0) Console.WriteLine("No updates.");
                    return 0;
                }
                case "replace-repair":
                    Console.WriteLine($"PS3 mod.toml written to {ReplaceMods.RepairPs3Manifests(game)} folder(s)");
                    return 0;
                case "replace-list":
                    foreach (var replace in ReplaceMods.Installed(game))
                        Console.WriteLine($"{(replace.Enabled ? "on " : "off")} {replace.Name}: "
                            + $"{replace.Keys.Count} keys ({ReplaceMods.Describe(replace.Keys)})");
                    // Each clash line names a replace folder and lists every other installed
                    // replace that overlaps it, with the shared keys in brackets.
                    foreach (var (folder, list) in ReplaceMods.Clashes(ReplaceMods.Installed(game)))
                        Console.WriteLine($"CLASH {Path.GetFileName(folder)} vs "
                            + string.Join(", ", list.Select(l => l.other.Name + " [" + string.Join(",", l.keys) + "]")));
                    return 0;
                case "organize":
                {
                    // The "pack" and "apply" flags are found anywhere in the arguments. Without
                    // "apply" the command only lists the planned moves and changes nothing.
                    var moves = IdOrganizer.Plan(library, args.Contains("pack"));
                    foreach (var move in moves)
                        Console.WriteLine(
                            $"{move.Package.Name} ({Path.GetFileName(move.Mod.Path)}): "
                            + $"{CharacterIds.Span(move.Package)} -> {move.To}  ({move.Why})");
                    if (moves.Count == 0) Console.WriteLine("Nothing to move.");
                    if (args.Contains("apply"))
                        foreach (var line in ModActions.Organize(game, moves)) Console.WriteLine(line);
                    return 0;
                }
                case "change-id":
                    if (args.Length < 5) return Usage();
                    // The new id comes from int.Parse, so text that is not a number gives exit
                    // code 1 before anything is changed.
                    Console.WriteLine(ModActions.ChangeId(game, Find(args[2]).Path,
                        args[3], int.Parse(args[4]), true));
                    return 0;
                case "enable":
                    if (args.Length < 4) return Usage();
                    // Only the exact word "on" enables the mod, and any other fourth argument
                    // disables it.
                    Console.WriteLine(ModActions.SetEnabled(game, Find(args[2]), args[3] == "on"));
                    return 0;
                case "remove":
                    if (args.Length < 3) return Usage();
                    Console.WriteLine(ModActions.Remove(game, Find(args[2])));
                    return 0;
                case "chips":
                {
                    // The chip checks use a scan of their own rather than the library scanned
                    // above.
                    var chipLibrary = ModLibrary.Scan(game);
                    if (args.Length >= 3 && args[2] == "tidy")
                    {
                        foreach (var from in ChipRenders.Tidy(chipLibrary))
                            Console.WriteLine("moved " + from);
                        return 0;
                    }
                    foreach (var stale in ChipRenders.Find(chipLibrary))
                        Console.WriteLine(Path.GetFileName(stale.File) + ": " + stale.Reason);
                    return 0;
                }
                case "delete":
                    if (args.Length < 3) return Usage();
                    // The message is printed only after Delete returns, because an exception skips
                    // it and goes to the catch.
                    ModActions.Delete(game, Find(args[2]));
                    Console.WriteLine("deleted (Recycle Bin)");
                    return 0;
                default:
                    return Usage();
            }
        }
        catch (Exception e) when (e is InvalidOperationException or InvalidDataException or IOException
            or UnauthorizedAccessException or FormatException or SharpCompress.Common.SharpCompressException
            or HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Console.Error.WriteLine("Error: " + e.Message);
            return 1;
        }
    }

    /// <summary>
    /// Handles the GameBanana commands and builds one client for all of them. Its catch handles
    /// network, data, IO and JSON errors. FormatException from int.Parse, and
    /// InvalidOperationException when no file has the requested id, pass through to the catch in
    /// Run, which also returns 1.
    /// </summary>
    static async Task<int> GameBanana(string[] args)
    {
        var client = new GameBananaClient();
        try
        {
            switch (args[0])
            {
                case "gb-list":
                {
                    // Lists the first page in the first sort order, with the optional second
                    // argument as a filter. Files are then fetched for all of that page's mods in
                    // one call keyed by mod id.
                    var page = await client.Browse(1, GameBananaClient.Sorts[0].Key,
                        filter: args.Length > 1 ? args[1] : null);
                    Console.WriteLine(page.Total + " mods");
                    var files = await client.Files(page.Mods.Select(m => m.Id));
                    foreach (var mod in page.Mods)
                    {
                        var rb2 = new List<string>();
                        foreach (var file in files.GetValueOrDefault(mod.Id) ?? new())
                            rb2.AddRange(await client.Rb2ModsIn(file));
                        // A mod with no file entry prints "files=" with nothing after it, because
                        // the null count formats as an empty string.
                        Console.WriteLine($"{mod.Id} {mod.Name} by {mod.Submitter} [{mod.Category}] "
                            + $"images={mod.Images.Count} files={files.GetValueOrDefault(mod.Id)?.Count} "
                            + $"rb2mod={string.Join(",", rb2)}");
                    }
                    return 0;
                }
                case "gb-link":
                    if (args.Length > 1)
                    {
                        var link = OneClick.Parse(args[1]);
                        Console.WriteLine(link is { } l ? $"mod {l.Mod} file {l.File}" : "not a mod link");
                        return 0;
                    }
                    return Usage();
                case "gb-mod":
                    if (args.Length > 1)
                    {
                        var profile = await client.Profile(int.Parse(args[1]));
                        Console.WriteLine($"{profile.Mod.Name} v{profile.Mod.Version} downloads={profile.Downloads}\n"
                            + profile.Text[..Math.Min(400, profile.Text.Length)]);
                        foreach (var f in profile.Files)
                            Console.WriteLine($"  {f.Id} {f.Name} {f.Size} md5={f.Md5} clean={f.Clean}");
                        return 0;
                    }
                    return Usage();
                case "gb-extract":
                    if (args.Length > 2)
                    {
                        foreach (var installed in ModDownloads.ExtractRb2Mods(args[1], args[2]))
                            Console.WriteLine("  " + installed + " " + Rb2ModFile.Read(installed).Name);
                        return 0;
                    }
                    return Usage();
                case "gb-get":
                    if (args.Length > 3)
                    {
                        var profile = await client.Profile(int.Parse(args[1]));
                        var file = profile.Files.First(f => f.Id == int.Parse(args[2]));
                        // The arguments are mod id, file id and target directory. Download
                        // progress is given a handler that does nothing.
                        var got = await client.Download(file, args[3], new Progress<double>(_ => { }));
                        Console.WriteLine($"downloaded {got} ({new FileInfo(got).Length} bytes, MD5 ok)");
                        try
                        {
                            foreach (var installed in ModDownloads.ExtractRb2Mods(got,
                                         Path.Combine(args[3], "rb2mod")))
                                Console.WriteLine("  " + installed);
                        }
                        catch (InvalidDataException e) { Console.WriteLine("  " + e.Message); }
                        return 0;
                    }
                    return Usage();
                default:
                    return Usage();
            }
        }
        catch (Exception e) when (e is HttpRequestException or InvalidDataException
            or TaskCanceledException or IOException or System.Text.Json.JsonException)
        {
            Console.Error.WriteLine("Error: " + e.Message);
            return 1;
        }
    }

    static int Usage()
    {
        // The text goes to standard error, and the 2 returned becomes the exit code for every kind
        // of argument error.
        Console.Error.WriteLine("--cli map|list GAME | plan|install GAME FILE | "
            + "change-id GAME MODFILE FOLDER ID | enable GAME MODFILE on|off | remove GAME MODFILE");
        return 2;
    }
}
