/*
 * Checks the rules under the mod jobs one at a time. It covers which .rb2mod files Rb2ModFile.Read
 * refuses, what the ID map flags, how free IDs are found, and how replacement file names are
 * normalised and skipped. It also covers how the game folder is found and that jobs refuse to move
 * files while the game runs. Most tests are plain calls on small inputs. The last one starts a
 * real process under the game's program name and kills it whatever happens.
 */
using System.Diagnostics;
using System.IO.Compression;
using RB2ModCore;

namespace RB2ModCore.Tests;

/// <summary>The rules and error paths the mod jobs rest on.</summary>
public sealed class ModRulesTests : IDisposable
{
    readonly TestGame t = new();

    public void Dispose() => t.Dispose();

    [Theory]
    [InlineData("../evil.zpak", "Unsafe path")]
    [InlineData("Characters/tool.EXE", "contains a program")]
    [InlineData("", "rb2mod.json is missing")]
    [InlineData("version2", "newer Mod Manager")]
    [InlineData("badfolder", "Invalid package folder")]
    public void UnsafeOrUnreadableModsAreRefused(string entry, string message)
    {
        // Each case builds a zip that breaks one rule; the empty entry writes nothing, so that zip
        // has no rb2mod.json.
        var file = Path.Combine(t.Root, "bad.rb2mod");
        using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
        {
            if (entry is "version2")
                TestGame.Text(zip, "rb2mod.json", """{ "format": "rb2mod", "format_version": 2 }""");
            else if (entry is "badfolder")
                TestGame.Text(zip, "rb2mod.json", """{ "format": "rb2mod", "packages": [ { "folder": "Goku" } ] }""");
            else if (entry.Length > 0)
            {
                TestGame.Text(zip, "rb2mod.json", """{ "format": "rb2mod" }""");
                TestGame.Text(zip, entry, "x");
            }
        }
        // Every refusal is an InvalidDataException whose message contains the listed words.
        Assert.Contains(message, Assert.Throws<InvalidDataException>(() => Rb2ModFile.Read(file)).Message);
    }

    [Fact]
    public void TheMapFlagsGameIdsClashesAndMissingTransformations()
    {
        t.Mod("Low", "050_Low", 50);
        t.Mod("A", "120_A", 120);
        t.Mod("B", "120_B", 120);
        // Form 130 transforms into 200, which no mod provides; this counts as a warning, not an
        // error.
        TestGame.Rb2Mod(Path.Combine(t.Game.Mods, "T.rb2mod"), "T", "130_T", [130], character:
            """{ "id": 130, "forms": [ { "id": 130, "transformer": { "branches": [ { "destination_id": 200 } ] } } ] }""");

        var map = CharacterIds.Map(t.Scan());

        // 50 is one of the game's own IDs.
        Assert.Contains("one of Raging Blast 2's own", map.Single(s => s.Id == 50).Issues.Single().Text);
        // A and B both use 120, and each gets one clash issue.
        Assert.All(map.Where(s => s.Id == 120), s => Assert.Contains("also used by", s.Issues.Single().Text));
        Assert.Equal(IssueLevel.Warning, map.Single(s => s.Id == 130).Worst);
    }

    [Fact]
    public void FreeIdsSkipTheGameTheTakenAndKeepFormsTogether()
    {
        // 0 to 100 stand for the game's own IDs here, plus 101 and 103 taken.
        HashSet<int> used = [.. Enumerable.Range(0, 101), 101, 103];
        var package = new PackageInfo("character", "101_X", 101, "X", false,
            [new FormInfo(101, "", -1, []), new FormInfo(102, "", -1, [])]);

        // X needs two IDs in a row, and 102 is free but 103 isn't, so the run starts at 104.
        Assert.Equal(104, CharacterIds.FreeStart(used, package));
        Assert.Equal(102, CharacterIds.FreeRun(used, 1));
        Assert.False(CharacterIds.Fits(used, 100, 1));
        // Runs are (start, length): 102 alone, then 104 to 255, which is 152 IDs.
        Assert.Equal([(102, 1), (104, 152)], CharacterIds.FreeRuns(used));
        HashSet<int> full = [.. Enumerable.Range(0, 256)];
        // With every ID from 0 to 255 taken, the result is 256, one past the range.
        Assert.Equal(256, CharacterIds.FreeStart(full, package));
        // The span joins the first and last form IDs with an en dash.
        Assert.Equal("101–102", CharacterIds.Span(package));
    }

    [Theory]
    [InlineData("039_son-goku_1_3_2p_d_s.pak", "039_son-goku_1_2p_d_s.pak", "039_son-goku_1 costume 2")]
    [InlineData("039_x_PS3-i.pak", "039_x_PS3_i.pak", "039_x_i")]
    [InlineData("a - Copy (2).zpak", "a.zpak", "a")]
    public void ReplacementNamesAreNormalisedAndDescribed(string file, string normal, string description)
    {
        // Copy suffixes and extra numbers are dropped and -i becomes _i; the description is built
        // from the key of the given name.
        Assert.Equal(normal, ReplaceMods.NormalName(file));
        Assert.Equal(description, ReplaceMods.Describe([ReplaceMods.Key(file)]));
    }

    [Theory]
    [InlineData("x/DB_SAVE", "a save file")]
    [InlineData("assets/a.pak", "one of the game's own files")]
    [InlineData("EBOOT.BIN", "PS3 game's program")]
    [InlineData("a.vram", "old PS3 file")]
    [InlineData("b.afs", "sound pack")]
    [InlineData("myassets/a.pak", null)]
    public void FilesThatCantBeInstalledSayWhy(string relative, string? reason)
    {
        // Null means the file can be installed; myassets/ is not taken for the assets folder.
        var skip = ReplaceMods.SkipReason(relative);
        if (reason is null) Assert.Null(skip);
        else Assert.Contains(reason, skip);
    }

    [Fact]
    public void AGameFolderIsFoundFromBelowItAndNoneElsewhere()
    {
        var below = Directory.CreateDirectory(Path.Combine(t.Root, "Modloader", "Tools")).FullName;
        // Find walks up from Modloader/Tools to the test root.
        Assert.Equal(t.Root, GameInstall.Find(below)?.Root);

        var other = Directory.CreateTempSubdirectory("rb2none").FullName;
        try
        {
            // An empty folder holds no game, but one with an empty file under the game's program
            // name counts as valid.
            Assert.Null(GameInstall.Find(other));
            File.WriteAllText(Path.Combine(other, "Raging Blast 2.exe"), "");
            Assert.True(new GameInstall(other).Valid);
        }
        finally { Directory.Delete(other, true); }
    }

    [Fact]
    public void NothingMovesWhileTheGameRuns()
    {
        var file = t.Mod("Goku", "120_Goku", 120);
        // A program named like the game's keeps its ".exe" in the process name on Linux.
        var exe = Path.Combine(t.Root, "Raging Blast 2.exe");
        // Copies a waiting program under the game's program name: timeout.exe on Windows and sleep
        // elsewhere, each given 30 as its argument.
        File.Copy(OperatingSystem.IsWindows() ? Path.Combine(Environment.SystemDirectory, "timeout.exe") : "/bin/sleep", exe);
        // Execute permission is needed to start the copy on Unix.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var game = Process.Start(exe, "30");
        // The finally kills the process and waits for it, so it ends even when an assertion fails.
        try
        {
            Assert.True(t.Game.GameRunning());
            // Remove throws InvalidOperationException while the game runs, and the file stays in
            // place.
            Assert.Throws<InvalidOperationException>(() => ModActions.Remove(t.Game, t.Scan().Mods.Single()));
            Assert.True(File.Exists(file));
        }
        finally { game.Kill(); game.WaitForExit(); }
    }
}
