/*
 * Tests the mod manager's jobs on the temporary game folder of TestGame. The jobs are scanning,
 * planning and installing with ID moves, turning mods off and on, removing, renumbering and
 * organising ID clashes. They also cover replacement mods, stale chip renders and extracting
 * .rb2mod files from archives. Each test builds its files with TestGame helpers, runs a job and
 * then scans again, since the scan is what reports the state on disk. Each test instance has its
 * own TestGame, which Dispose disposes.
 */
using System.IO.Compression;
using RB2ModCore;

namespace RB2ModCore.Tests;

/// <summary>One test a job that 002 does for the mod manager.</summary>
public sealed class ModJobsTests : IDisposable
{
    readonly TestGame t = new();

    public void Dispose() => t.Dispose();

    [Fact]
    public void ScanListsPackagesWorkingFoldersReplacementsAndTheRoster()
    {
        // An enabled package whose character takes IDs 120 and 121.
        t.Mod("Goku", "120_Goku", 120, 121);
        // Written straight into the disabled folder, so the scan lists it as not enabled.
        TestGame.Rb2Mod(Path.Combine(t.Game.Disabled, "Vegeta.rb2mod"), "Vegeta", "130_Vegeta", [130]);
        // Not a zip: the scan still lists it, with an Error, and doesn't fail.
        File.WriteAllText(Path.Combine(t.Game.Mods, "Broken.rb2mod"), "not a zip");
        var working = Directory.CreateDirectory(Path.Combine(t.Game.WorkingFolders, "140_Gohan")).FullName;
        // The trailing comma in this JSON is accepted, since Gohan still appears in the list.
        File.WriteAllText(Path.Combine(working, "character.json"), """{ "id": 140, "name": "Gohan", }""");
        // A folder whose prefix isn't a number is left out of the list.
        var unnumbered = Directory.CreateDirectory(Path.Combine(t.Game.WorkingFolders, "1ab_x")).FullName;
        File.WriteAllText(Path.Combine(unnumbered, "character.json"), """{ "name": "X" }""");
        // A folder with a .zpak but no character.json counts as a replacement mod.
        var replacement = Directory.CreateDirectory(Path.Combine(t.Game.WorkingFolders, "Blue Goku")).FullName;
        File.WriteAllText(Path.Combine(replacement, "039_goku_1_2p.zpak"), "x");
        // Characters under Rb1Roster go to GameRoster, not to Mods.
        var roster = Directory.CreateDirectory(Path.Combine(t.Game.Rb1Roster, "150_Raditz")).FullName;
        File.WriteAllText(Path.Combine(roster, "character.json"), """{ "id": 150, "name": "Raditz" }""");

        var library = t.Scan();

        // Packages, including the broken and the disabled one, come before working folders, which
        // come before replacements.
        Assert.Equal(["Broken", "Goku", "Vegeta", "Gohan", "Blue Goku"], library.Mods.Select(m => m.Name));
        Assert.NotNull(library.Mods[0].Error);
        Assert.Equal([true, true, false, true, true], library.Mods.Select(m => m.Enabled));
        Assert.Equal([ModSource.Package, ModSource.Package, ModSource.Package, ModSource.WorkingFolder, ModSource.Replace],
            library.Mods.Select(m => m.Source));
        Assert.Equal([120, 121], library.Mods[1].Packages[0].Forms.Select(f => f.Id));
        Assert.Equal("Raditz", Assert.Single(library.GameRoster).Packages[0].Name);
    }

    [Fact]
    public void PlanAndInstallMoveATakenIdToTheFirstFreeRun()
    {
        // Broly wants 121 and 122, but 121 is Goku's, so the plan moves it to 101, where both 101
        // and 102 are free.
        t.Mod("Goku", "120_Goku", 120, 121);
        var file = TestGame.Rb2Mod(Path.Combine(t.Root, "in", "Broly.rb2mod"), "Broly", "121_Broly", [121, 122]);
        var library = t.Scan();

        var step = Assert.Single(ModActions.Plan(library, Rb2ModFile.Read(file)));
        Assert.Equal(101, step.TargetId);
        var notes = ModActions.Install(library, file, [step], out var installed);

        Assert.Equal("Broly installed.", notes[0]);
        Assert.Equal(Path.Combine(t.Game.Mods, "Broly.rb2mod"), installed);
        Assert.Equal([101, 102], Rb2ModFile.Read(installed).Packages[0].Forms.Select(f => f.Id));
        // Install copies: the source file outside the game stays where it was.
        Assert.True(File.Exists(file));

        // A character on the game's own IDs moves whole: its JSON, its forms and its file names.
        var cell = TestGame.Rb2Mod(Path.Combine(t.Root, "in", "Cell.rb2mod"), "Cell", "050_Cell", [50]);
        // ID 50 is one of the game's own, so Cell is moved above 100. The checks below show the ID
        // rewritten in the package, its forms and its entry paths.
        ModActions.Install(t.Scan(), cell, ModActions.Plan(t.Scan(), Rb2ModFile.Read(cell)), out var moved);
        var package = Rb2ModFile.Read(moved).Packages.Single();
        Assert.True(package.Id > 100);
        Assert.Equal([package.Id], package.Forms.Select(f => f.Id));
        using var zip = ZipFile.OpenRead(moved);
        Assert.Contains(zip.Entries, e => e.FullName == $"Characters/{package.Folder}/Forms/{package.Id}_Base/model_{package.Id}.zpak");
        // After the move, no ID in the map has an error.
        Assert.DoesNotContain(CharacterIds.Map(t.Scan()), s => s.Worst == IssueLevel.Error);
    }

    [Fact]
    public void TurnOffTurnOnAndRemoveMoveTheFile()
    {
        var file = t.Mod("Goku", "120_Goku", 120);
        var mod = t.Scan().Mods.Single();

        // Turning a mod off moves its file into Disabled under the same name and returns the new
        // path.
        var off = ModActions.SetEnabled(t.Game, mod, false);
        Assert.Equal(Path.Combine(t.Game.Disabled, "Goku.rb2mod"), off);
        var disabled = t.Scan().Mods.Single();
        Assert.False(disabled.Enabled);
        // Turning it back on returns the file to its first path.
        Assert.Equal(file, ModActions.SetEnabled(t.Game, disabled, true));

        var removed = ModActions.Remove(t.Game, t.Scan().Mods.Single());
        // Remove moves the file under Removed instead of deleting it.
        Assert.StartsWith(t.Game.Removed, removed);
        Assert.Empty(t.Scan().Mods);
    }

    [Fact]
    public void ChangeIdRenumbersTheCharacterAndRenamesItsFolder()
    {
        var file = t.Mod("120_Goku", "120_Goku", 120, 121);

        // Renumbering 120 to 150 shifts every form by the same 30, so 121 becomes 151. The folder
        // and file names take the new number.
        var moved = ModActions.ChangeId(t.Game, file, "120_Goku", 150);

        Assert.Equal(Path.Combine(t.Game.Mods, "150_Goku.rb2mod"), moved);
        var package = Rb2ModFile.Read(moved).Packages.Single();
        Assert.Equal(("150_Goku", 150), (package.Folder, package.Id));
        Assert.Equal([150, 151], package.Forms.Select(f => f.Id));
        using var zip = ZipFile.OpenRead(moved);
        Assert.Contains(zip.Entries, e => e.FullName == "Characters/150_Goku/Forms/150_Base/model_150.zpak");
        // The old file is kept in Removed, as its only file.
        Assert.Single(Directory.GetFiles(t.Game.Removed));
    }

    [Fact]
    public void OrganizeMovesTheClashingModAndClearsTheClash()
    {
        t.Mod("A", "120_A", 120, 121);
        t.Mod("B", "121_B", 121);
        var library = t.Scan();
        // A holds 120 and 121 and B holds 121, so 121 is an error in the map.
        Assert.Contains(CharacterIds.Map(library), s => s.Worst == IssueLevel.Error);

        // With pack: false only B moves, to 101, the first free ID.
        var move = Assert.Single(IdOrganizer.Plan(library, pack: false));
        Assert.Equal(("B", 101), (move.Mod.Name, move.To));
        ModActions.Organize(t.Game, [move]);

        var after = t.Scan();
        Assert.DoesNotContain(CharacterIds.Map(after), s => s.Worst == IssueLevel.Error);
        // A keeps its folder, and B's folder is renamed with the new number.
        Assert.Equal(["120_A", "101_B"], after.Mods.Select(m => m.Packages[0].Folder));
    }

    [Fact]
    public void ReplacementsAreScannedInstalledAndTheirClashesListed()
    {
        var download = Path.Combine(t.Root, "download");
        // Files a replacement can use, in the folders Goku and Vegeta, plus a program that has to
        // be skipped.
        foreach (var (folder, file) in new[] { ("Goku", "039_son-goku_1_2p_d.zpak"), ("Goku/CharacterSelect/Archives", "039_son-goku_1_2p_i.pak"),
                     ("Vegeta", "040_vegeta_1_1p.zpak"), ("Vegeta", "setup.exe") })
        {
            Directory.CreateDirectory(Path.Combine(download, folder));
            File.WriteAllText(Path.Combine(download, folder, file), "_ps3_");
        }

        // Each top-level folder becomes one unit, and skipped files are listed as folder/file with
        // a reason.
        var scan = ReplaceMods.Scan(download, "Download");
        Assert.Equal(["Goku", "Vegeta"], scan.Units.Select(u => u.Name));
        // Paths inside a unit keep their subfolders, relative to the unit and with forward
        // slashes.
        Assert.Contains("CharacterSelect/Archives/039_son-goku_1_2p_i.pak", scan.Units[0].Files.Select(f => f.Item2));
        // The summary comes from the file's key, and the 2p part is read as costume 2.
        Assert.Equal("039_son-goku_1 costume 2", scan.Units[0].Summary);
        Assert.Equal(["Vegeta/setup.exe: a program"], scan.Skipped);

        // Install returns the folder it created, with a mod.toml inside.
        var installed = ReplaceMods.Install(t.Game, scan.Units[0]);
        Assert.True(File.Exists(Path.Combine(installed, "mod.toml")));
        // A second copy under another name, so the two cover the same files.
        ReplaceMods.Install(t.Game, scan.Units[0] with { Name = "Goku copy" });
        var mods = ReplaceMods.Installed(t.Game);
        Assert.Equal(2, mods.Count);
        // Clashes is keyed by install folder, and the first copy's one clash is the second copy.
        var clash = Assert.Single(ReplaceMods.Clashes(mods)[installed]);
        Assert.Equal("Goku copy", clash.other.Name);

        // Disabling one copy moves it under DisabledRoot, and with only one copy enabled no clash
        // is left.
        var off = ReplaceMods.SetEnabled(t.Game, mods[0], false);
        Assert.StartsWith(ReplaceMods.DisabledRoot(t.Game), off);
        Assert.Empty(ReplaceMods.Clashes(ReplaceMods.Installed(t.Game)));
    }

    [Fact]
    public void ChipRendersOfNoCharacterAreFoundAndTidiedAway()
    {
        t.Mod("Goku", "120_Goku", 120);
        var chips = Directory.CreateDirectory(ChipRenders.Folder(t.Game)).FullName;
        File.WriteAllText(Path.Combine(chips, "chara_chips_120.png"), "live");
        File.WriteAllText(Path.Combine(chips, "chara_chips_199.png"), "stale");
        // The .tsv lists both renders; after tidying, only the line for the character that exists
        // remains.
        File.WriteAllText(Path.Combine(chips, "chips_generated.tsv"), "chara_chips_199\tx\nchara_chips_120\tx\n");

        // Only 199 matches no character, since 120 is Goku's.
        var stale = Assert.Single(ChipRenders.Find(t.Scan()));
        Assert.Equal(199, stale.Id);
        // Tidy moves the stale render to RemovedRoot and drops its line from the .tsv.
        Assert.Single(ChipRenders.Tidy(t.Scan()));

        Assert.Equal(["chara_chips_120.png"], Directory.GetFiles(chips, "*.png").Select(Path.GetFileName));
        Assert.Single(Directory.GetFiles(ChipRenders.RemovedRoot(t.Game)));
        Assert.Equal(["chara_chips_120\tx"], File.ReadAllLines(Path.Combine(chips, "chips_generated.tsv")));
    }

    [Fact]
    public void Rb2ModsAreExtractedFromAnArchiveAndTheirSourceRecorded()
    {
        var archive = Path.Combine(t.Root, "pack.zip");
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
        {
            // Two entries share a file name in different folders, so extraction has to rename one.
            TestGame.Text(zip, "a/color.rb2mod", "1");
            TestGame.Text(zip, "b/color.rb2mod", "2");
            TestGame.Text(zip, "readme.txt", "3");
        }

        var files = ModDownloads.ExtractRb2Mods(archive, ModDownloads.Folder(t.Game));
        // The second becomes color_2.rb2mod, and readme.txt is not extracted.
        Assert.Equal(["color.rb2mod", "color_2.rb2mod"], files.Select(Path.GetFileName));

        var mod = new GbMod(7, "Pack", "", "", "", "1.1", default, default, 0, 0, [], false);
        var file = new GbFile(9, "pack.zip", 3, "", "abc", DateTimeOffset.UnixEpoch, "", "", true, 0);
        foreach (var f in files) ModDownloads.Record(t.Game, f, "Pack", mod, file);
        // Recording a file a second time adds no second source, as the comparison below shows.
        ModDownloads.Record(t.Game, files[0], "Pack", mod, file);
        Assert.Equal(files.Order(), ModDownloads.Sources(t.Game).Select(s => s.File).Order());
        Assert.All(ModDownloads.Sources(t.Game), s => Assert.Equal((7, 9, "1.1"), (s.ModId, s.FileId, s.Version)));
    }
}
