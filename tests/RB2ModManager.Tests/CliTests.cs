/*
 * Drives the command-line entry point end to end against a throwaway game folder and checks its
 * exit code, its printed text and the files it leaves behind. Each test builds a fresh fixture,
 * runs one command through Run, which captures standard output and error around Cli.Run, and then
 * reads the Mods, Characters or chips folders back. The exit codes seen are 0 for success, 1 for a
 * command that fails, and 2 for bad arguments or a folder that is not the game.
 */
using RB2ModCore;
using RB2ModManager;

public sealed class CliTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own fixture folder, and
    /// Dispose deletes it afterwards.
    /// </summary>
    readonly GameFolder folder = new();

    public void Dispose() => folder.Dispose();

    /// <summary>Runs one --cli command, with what it printed.</summary>
    static (int Code, string Out, string Error) Run(params string[] args)
    {
        // The captured output is read only after Cli.Run returns, because tuple elements are
        // evaluated left to right. The finally block puts the real console writers back even if
        // the command throws.
        var (output, error) = (new StringWriter(), new StringWriter());
        var (oldOut, oldError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try { return (Cli.Run(args), output.ToString(), error.ToString()); }
        finally { Console.SetOut(oldOut); Console.SetError(oldError); }
    }

    string Mod(string name) => Path.Combine(folder.Mods, name);
    /// <summary>
    /// Only bare names are returned, so assertions compare against names like "170_Cell" rather
    /// than full paths. The ! silences the nullable result of GetFileName.
    /// </summary>
    IEnumerable<string> Files(string dir) => Directory.EnumerateFileSystemEntries(dir).Select(Path.GetFileName)!;

    [Fact]
    public void Map_shows_the_clash_and_the_free_ids()
    {
        var (code, output, _) = Run("map", folder.Game);
        Assert.Equal(0, code);
        Assert.Contains("ID 150 is also used by Vegito", output);
        // The free ranges leave out 150–151 (Goku Black), 160 (the turned-off Broly, which still
        // holds its ID) and 170 (the Cell working folder).
        Assert.Contains("Free: 101-149, 152-169, 171-255", output);
    }

    [Fact]
    public void List_shows_every_kind_with_its_state()
    {
        File.WriteAllText(Mod("broken.rb2mod"), "not a zip");
        var output = Run("list", folder.Game).Out;
        Assert.Contains("off Package       Broly", output);
        Assert.Contains("on  WorkingFolder Cell", output);
        Assert.Contains("on  Replace       Goku Other", output);
        Assert.Contains("broken  []  ERROR", output);
    }

    [Fact]
    public void Plan_says_where_a_taken_id_goes_and_writes_nothing()
    {
        // Frieza needs three IDs in a row, 150 to 152. They clash with Goku Black, and 101–103 is
        // the first free run.
        string frieza = GameFolder.Mod(folder.In("Frieza.rb2mod"), "Frieza", "150_Frieza", 150, 151, 152);
        Assert.Contains("150_Frieza: ID 150 is taken: goes to 101", Run("plan", folder.Game, frieza).Out);
        // Plan only reports; nothing may appear in Mods.
        Assert.False(File.Exists(Mod("Frieza.rb2mod")));
    }

    [Fact]
    public void Install_moves_a_taken_id_to_the_first_free_block()
    {
        string frieza = GameFolder.Mod(folder.In("Frieza.rb2mod"), "Frieza", "150_Frieza", 150, 151, 152);
        Assert.Equal(0, Run("install", folder.Game, frieza).Code);
        var package = Rb2ModFile.Read(Mod("Frieza.rb2mod")).Packages.Single();
        // Both the package folder prefix and the character ID are renumbered, and each form shifts
        // by the same offset: 150, 151, 152 become 101, 102, 103.
        Assert.Equal(("101_Frieza", 101), (package.Folder, package.Id));
        Assert.Equal([101, 102, 103], package.Forms.Select(f => f.Id));
    }

    [Fact]
    public void Install_of_a_file_that_is_not_a_mod_fails_with_its_reason()
    {
        Directory.CreateDirectory(folder.In());
        File.WriteAllText(folder.In("x.rb2mod"), "hello");
        var (code, _, error) = Run("install", folder.Game, folder.In("x.rb2mod"));
        // Exit code 1 is for a command that ran and failed, unlike 2 for usage errors, and the
        // reason goes to standard error.
        Assert.Equal(1, code);
        Assert.StartsWith("Error: ", error);
    }

    [Theory]
    [InlineData(true, null, "Blue,Vegeta")]   // the first of two parts that share a file wins
    [InlineData(true, "1", "Red")]
    [InlineData(false, null, "Blue,Vegeta")]
    [InlineData(false, "1,2", "Red,Vegeta")]
    public void Replace_install_takes_the_chosen_parts(bool archive, string? chosen, string expected)
    {
        string source = folder.Costumes();
        if (archive) source = GameFolder.Zip(source, folder.In("Goku Costumes.zip"));
        // Blue and Red in the source hold the same file name, Vegeta has its own file, and
        // EBOOT.BIN is not a part. The chosen list is passed as one argument, and the expected
        // results fit indexes counted from 0 over Blue, Red, Vegeta.
        var (code, output, _) = Run(chosen == null ? ["replace-install", folder.Game, source] : ["replace-install", folder.Game, source, chosen]);
        Assert.Equal(0, code);
        Assert.Contains("left out: EBOOT.BIN", output);
        // The Characters folder ends up with the installed parts beside the fixture's 170_Cell,
        // Goku Costume and Goku Other, and the names are compared in sorted order.
        Assert.Equal(expected.Split(',').Concat(["170_Cell", "Goku Costume", "Goku Other"]).Order(), Files(folder.Characters).Order());
        // The first installed part holds exactly its one model file.
        Assert.Single(Directory.GetFiles(Path.Combine(folder.Characters, expected.Split(',')[0])));
    }

    [Fact]
    public void Replace_repair_gives_a_ps3_replacement_its_manifest()
    {
        GameFolder.Asset(Path.Combine(folder.Characters, "PS3 Vegeta", "040_vegeta_ps3_1p.zpak"), "ps3");
        // Only the folder whose model carries the PS3 tag needs a manifest; Goku Costume and Goku
        // Other hold PC-tagged files.
        Assert.Contains("written to 1 folder(s)", Run("replace-repair", folder.Game).Out);
        Assert.Contains("kind = \"override\"", File.ReadAllText(Path.Combine(folder.Characters, "PS3 Vegeta", "mod.toml")));
    }

    [Fact]
    public void Replace_list_names_the_replacements_that_share_a_file()
    {
        var output = Run("replace-list", folder.Game).Out;
        Assert.Contains("on  Goku Costume: 1 keys (039_son-goku_1 costume 2)", output);
        // The clash line names both replacements and the file they both contain.
        Assert.Contains("CLASH Goku Costume vs Goku Other [039_son-goku_1_2p_d_s.zpak]", output);
    }

    [Theory]
    [InlineData(new string[0], "Vegito (Vegito.rb2mod): 150 -> 101", 150)]
    [InlineData(new[] { "pack" }, "Goku Black (Goku_Black.rb2mod): 150–151 -> 101", 150)]
    [InlineData(new[] { "apply" }, "Vegito: 150 → 101", 101)]
    public void Organize_plans_and_applies_the_moves(string[] words, string line, int vegito)
    {
        var output = Run(["organize", folder.Game, .. words]).Out;
        Assert.Contains(line, output);
        // Without "apply" the move is only printed, so Vegito stays at 150. With "apply" its
        // package really moves to 101.
        Assert.Equal(vegito, Rb2ModFile.Read(Mod("Vegito.rb2mod")).Packages[0].Id);
    }

    [Fact]
    public void Change_id_renumbers_the_character_and_keeps_the_old_file()
    {
        Assert.Equal(0, Run("change-id", folder.Game, Mod("Vegito.rb2mod"), "150_Vegito", "120").Code);
        Assert.Equal("120_Vegito", Rb2ModFile.Read(Mod("Vegito.rb2mod")).Packages[0].Folder);
        // The pre-change file is kept in Mods/Removed under a name that starts with the mod's
        // name.
        Assert.Single(Files(Path.Combine(folder.Mods, "Removed")), f => f.StartsWith("Vegito_"));
    }

    [Fact]
    public void Enable_moves_between_mods_and_disabled()
    {
        Run("enable", folder.Game, Mod("Goku_Black.rb2mod"), "off");
        Run("enable", folder.Game, Mod("Disabled/Broly.rb2mod"), "on");
        Assert.True(File.Exists(Mod("Disabled/Goku_Black.rb2mod")));
        // Turning a mod off moves it into Mods/Disabled, and turning it on moves it back to Mods.
        Assert.True(File.Exists(Mod("Broly.rb2mod")));
    }

    [Fact]
    public void Remove_keeps_the_mod_in_removed()
    {
        Assert.Contains("Removed", Run("remove", folder.Game, Mod("Vegito.rb2mod")).Out);
        Assert.False(File.Exists(Mod("Vegito.rb2mod")));
        Assert.Single(Files(Path.Combine(folder.Mods, "Removed")));
    }

    [Fact]
    public void Chips_lists_stale_renders_and_tidy_files_them_away()
    {
        string chips = Path.Combine(folder.Game, "CharacterSelect", "Chips", "Addons");
        Directory.CreateDirectory(chips);
        File.WriteAllText(Path.Combine(chips, "chara_chips_199.png"), "");
        File.WriteAllText(Path.Combine(chips, "chara_chips_170.png"), "");
        File.WriteAllLines(Path.Combine(chips, "chips_generated.tsv"), ["chara_chips_199\ta", "chara_chips_170\tb"]);
        // 170 belongs to Cell, so only the 199 render is reported.
        Assert.Equal("chara_chips_199.png: no installed character has this ID", Run("chips", folder.Game).Out.Trim());
        Assert.Contains("moved chara_chips_199.png", Run("chips", folder.Game, "tidy").Out);
        Assert.Equal(["chara_chips_170.png", "chips_generated.tsv"], Files(chips).Order());
        // Tidy moves the stale render out of the folder and drops its row from
        // chips_generated.tsv, keeping the other row as it was.
        Assert.Equal(["chara_chips_170\tb"], File.ReadAllLines(Path.Combine(chips, "chips_generated.tsv")));
    }

    [Fact]
    public void Delete_sends_a_mod_and_a_replacement_to_the_trash_but_never_an_engine_folder()
    {
        string trash = Path.Combine(folder.Root, "data");
        // Pointing XDG_DATA_HOME into the fixture makes the freedesktop trash land under
        // Root/data/Trash. The finally block clears it so later tests are unaffected.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", trash);
        try
        {
            Assert.Equal(0, Run("delete", folder.Game, Mod("Vegito.rb2mod")).Code);
            Assert.Equal(0, Run("delete", folder.Game, Path.Combine(folder.Characters, "Goku Other")).Code);
            // An Engine working folder is refused with code 1 and stays in place.
            Assert.Equal(1, Run("delete", folder.Game, Path.Combine(folder.Characters, "170_Cell")).Code);
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", null); }
        Assert.Equal(["Goku Other", "Vegito.rb2mod"], Files(Path.Combine(trash, "Trash", "files")).Order());
        Assert.True(Directory.Exists(Path.Combine(folder.Characters, "170_Cell")));
    }

    [Theory]
    [InlineData]
    [InlineData("list")]
    [InlineData("frob", "GAME")]
    [InlineData("install", "GAME")]
    [InlineData("change-id", "GAME", "x", "y")]
    [InlineData("enable", "GAME", "x")]
    public void Wrong_arguments_print_the_usage(params string[] args)
    {
        // InlineData needs constants, so "GAME" is swapped for the fixture path here. The cases
        // cover no arguments, a missing game folder, an unknown command, and commands short of
        // their required arguments.
        var (code, _, error) = Run(args.Select(a => a == "GAME" ? folder.Game : a).ToArray());
        Assert.Equal(2, code);
        Assert.StartsWith("--cli map|list GAME", error);
    }

    [Fact]
    public void A_folder_that_is_not_a_game_folder_is_refused()
    {
        // Mods has no game program in it, so it is rejected with code 2 before any command runs.
        var (code, _, error) = Run("list", folder.Mods);
        Assert.Equal(2, code);
        Assert.Equal("Not a game folder: " + folder.Mods, error.Trim());
    }

    [Fact]
    public void A_mod_that_is_not_installed_is_named()
    {
        var (code, _, error) = Run("remove", folder.Game, Mod("Nobody.rb2mod"));
        Assert.Equal(1, code);
        Assert.Contains("Not installed: ", error);
    }
}
