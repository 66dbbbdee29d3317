/*
 * Drives MainWindow headlessly over a GameFolder and checks each mod action by its effect on disk
 * or in the shown text. Open builds the window with command-line files and runs pending UI jobs.
 * The lookup helpers (Texts, Button, Row, Menu, Box) search the logical tree for visible controls,
 * and clicks are raised as routed events rather than pointer input. Until pumps the dispatcher
 * while background work finishes. Open must run before any lookup helper, and Dispose closes the
 * window before deleting the folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using RB2ModCore;
using RB2ModManager;

/// <summary>Each mod action run from the window, through its buttons, checked on the game folder.</summary>
public sealed class ActionTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a game folder of its own.
    /// </summary>
    readonly GameFolder folder = new();
    /// <summary>
    /// Assigned by Open; the null-conditional in Dispose covers a test that fails before Open runs.
    /// </summary>
    MainWindow window = null!;

    public void Dispose()
    {
        // Closed first, so the window is gone before the folder it shows is deleted.
        window?.Close();
        folder.Dispose();
    }

    void Open(params string[] files)
    {
        // Spreads the params array into the collection the constructor takes; a call with no
        // arguments opens the window with nothing to install.
        window = new MainWindow(folder.Game, [.. files]);
        window.Show();
        // Runs the queued dispatcher work so the first load is done before any test reads the
        // tree.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// IsVisible is only the control's own flag, so a control inside a hidden panel still reports
    /// true; every logical ancestor is checked as well.
    /// </summary>
    static bool Shown(Control c) => c.IsVisible && c.GetLogicalAncestors().OfType<Control>().All(a => a.IsVisible);

    /// <summary>
    /// A null Text becomes "", so Contains and StartsWith checks never meet a null.
    /// </summary>
    List<string> Texts() => window.GetLogicalDescendants().OfType<TextBlock>().Where(Shown).Select(t => t.Text ?? "").ToList();

    /// <summary>The shown button whose text, or tooltip, this is; the newest when there are several.</summary>
    Button Button(string text) => window.GetLogicalDescendants().OfType<Button>().Where(Shown).Last(b =>
        b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text) || ToolTip.GetTip(b) as string == text);

    /// <summary>
    /// MenuItem and Button raise different click events, so the event is chosen by type; raising it
    /// runs the click handlers without layout or pointer input.
    /// </summary>
    static void Click(Control control) =>
        control.RaiseEvent(new RoutedEventArgs(control is MenuItem ? MenuItem.ClickEvent : Avalonia.Controls.Button.ClickEvent));

    /// <summary>The row of a mod in the installed list.</summary>
    Border Row(string mod) => window.GetLogicalDescendants().OfType<Border>()
        .Where(b => b.ContextMenu != null).First(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == mod));

    /// <summary>
    /// Matches the header string exactly; First throws when the row's menu has no such entry, which
    /// fails the test.
    /// </summary>
    MenuItem Menu(string mod, string entry) => Row(mod).ContextMenu!.Items.OfType<MenuItem>().First(m => m.Header as string == entry);

    /// <summary>
    /// The first check box in a row is its on/off box; clearing it turns the mod off, as the test
    /// of check box and menu shows.
    /// </summary>
    CheckBox RowBox(string mod) => Row(mod).GetLogicalDescendants().OfType<CheckBox>().First();

    /// <summary>
    /// Unlike Button, this takes the first shown match, and only by text, not by tooltip.
    /// </summary>
    CheckBox Box(string text) => window.GetLogicalDescendants().OfType<CheckBox>().Where(Shown)
        .First(c => c.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text));

    /// <summary>Lets the window work (background installs, dialogs) until the condition holds.</summary>
    static async Task Until(Func<bool> done)
    {
        // Polls for up to 15 seconds; each round runs dispatcher jobs, then yields 20 ms so
        // background tasks can post their results.
        for (var wait = Stopwatch.StartNew(); !done() && wait.Elapsed.TotalSeconds < 15;)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        // Checking once more after the loop makes a timeout fail as an assertion instead of
        // returning quietly.
        Assert.True(done());
    }

    /// <summary>
    /// The name can hold a subfolder, as in "Disabled/Goku_Black.rb2mod".
    /// </summary>
    string Mod(string name) => Path.Combine(folder.Mods, name);
    /// <summary>
    /// Reads the installed file's first package id, which shows whether a character was moved to
    /// another ID.
    /// </summary>
    int IdOf(string file) => Rb2ModFile.Read(Mod(file)).Packages[0].Id;

    [AvaloniaFact]
    public async Task Files_from_the_command_line_install_after_one_confirmation()
    {
        // GameFolder.Mod returns the path it wrote, so it goes straight in as a command-line file;
        // forms 150 and 151 are given, and the expected text says 150 is taken.
        Open(GameFolder.Mod(folder.In("Frieza.rb2mod"), "Frieza", "150_Frieza", 150, 151));
        await Until(() => Texts().Contains("Install Mod"));
        Assert.Contains("Frieza: ID 150 is taken: goes to 101", Texts());
        Click(Button("Install"));
        await Until(() => File.Exists(Mod("Frieza.rb2mod")));
        // The file in Mods must itself carry 101, not only the message.
        Assert.Equal(101, IdOf("Frieza.rb2mod"));
        await Until(() => Texts().Contains("Frieza installed. Frieza: ID 150 was taken, installed as 101."));
    }

    [AvaloniaFact]
    public async Task An_archive_of_mods_installs_them_all_each_on_its_own_ids()
    {
        // Jiren and Toppo both claim 190; one keeps it and the other moves to 101, and Order makes
        // the check independent of which one moves.
        string pack = folder.In("pack");
        GameFolder.Mod(Path.Combine(pack, "Jiren.rb2mod"), "Jiren", "190_Jiren", 190);
        GameFolder.Mod(Path.Combine(pack, "Toppo.rb2mod"), "Toppo", "190_Toppo", 190, 191);
        Open(GameFolder.Zip(pack, folder.In("Pride Troopers.zip")));
        await Until(() => Texts().Contains("Install 2 Mods"));
        Click(Button("Install"));
        // The status line comes once both are in: a file moved to a free ID exists under its old ID first.
        await Until(() => Texts().Any(t => t.Contains("Toppo installed.")));
        Assert.Equal([101, 190], new[] { IdOf("Jiren.rb2mod"), IdOf("Toppo.rb2mod") }.Order());
    }

    [AvaloniaFact]
    public async Task Dropped_files_are_installed()
    {
        // The window opens first and the file is made afterwards, so the install can only come
        // from the drop.
        Open();
        string hit = GameFolder.Mod(folder.In("Hit.rb2mod"), "Hit", "180_Hit", 180);
        var data = new DataTransfer();
        // The path becomes a storage file through the window's provider; the ! expects the lookup
        // to succeed.
        data.Add(DataTransferItem.CreateFile((await window.StorageProvider.TryGetFileFromPathAsync(new Uri(hit)))!));
        window.RaiseEvent(new DragEventArgs(DragDrop.DropEvent, data, window, default, KeyModifiers.None));
        await Until(() => Texts().Contains("Install Mod"));
        Click(Button("Install"));
        await Until(() => File.Exists(Mod("Hit.rb2mod")));
    }

    /// <summary>
    /// Text in a .rb2mod is refused as not a mod, while the same text in a .zip fails as an
    /// archive.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("notes.rb2mod", "Not a mod")]
    [InlineData("notes.zip", "Could not finish")]
    public async Task A_file_that_is_not_a_mod_gives_its_message(string name, string title)
    {
        Directory.CreateDirectory(folder.In());
        File.WriteAllText(folder.In(name), "hello");
        Open(folder.In(name));
        await Until(() => Texts().Contains(title));
        Click(Button("Close"));
        // The Mods folder still holds only the two mods the folder had before the test.
        Assert.Equal(["Goku_Black.rb2mod", "Vegito.rb2mod"], Directory.GetFiles(folder.Mods).Select(Path.GetFileName).Order());
    }

    [AvaloniaFact]
    public async Task The_replacement_dialog_keeps_parts_sharing_a_file_apart_and_turns_off_the_clashing_mods()
    {
        GameFolder.Asset(Path.Combine(folder.Characters, "Piccolo", "041_piccolo_1_1p.pak"));
        Open(folder.Costumes());
        await Until(() => Texts().Contains("Install Replacement Mod"));
        // These are the dialog's default choices: Blue and Vegeta on, Red off.
        Assert.Equal((true, false, true), (Box("Blue").IsChecked, Box("Red").IsChecked, Box("Vegeta").IsChecked));
        Assert.Contains(Texts(), t => t.StartsWith("Same files as Goku Costume, Goku Other"));
        Assert.Contains(Texts(), t => t.StartsWith("Left out:\nEBOOT.BIN"));
        // Blue and Red share a file, so turning Red on has to turn Blue off.
        Box("Red").IsChecked = true;
        Assert.False(Box("Blue").IsChecked);
        Click(Button("Install"));
        // The existing mods that clash with the chosen parts are expected to be moved into this
        // folder.
        string disabled = Path.Combine(folder.Game, "Modloader", "ModManager", "Disabled", "Characters");
        await Until(() => Directory.Exists(Path.Combine(folder.Characters, "Vegeta")));
        Assert.True(Directory.Exists(Path.Combine(folder.Characters, "Red")));
        Assert.False(Directory.Exists(Path.Combine(folder.Characters, "Blue")));
        Assert.Equal(["Goku Costume", "Goku Other"], Directory.GetDirectories(disabled).Select(Path.GetFileName).Order());
    }

    [AvaloniaFact]
    public async Task The_check_box_and_the_menu_turn_mods_off_and_on()
    {
        Open();
        RowBox("Goku Black").IsChecked = false;
        await Until(() => File.Exists(Mod("Disabled/Goku_Black.rb2mod")));
        Click(Menu("Broly", "Turn On"));
        await Until(() => File.Exists(Mod("Broly.rb2mod")));
        Click(Menu("Goku Other", "Turn Off"));
        await Until(() => Directory.Exists(Path.Combine(folder.Game, "Modloader", "ModManager", "Disabled", "Characters", "Goku Other")));
    }

    [AvaloniaFact]
    public async Task Remove_from_the_detail_pane_keeps_a_copy()
    {
        Open();
        await window.PrepareForPreview("replace");   // selects a replacement that shares its files
        // The first Remove opens a confirmation, and the second click, in that dialog, carries it
        // out.
        Click(Button("Remove"));
        await Until(() => Texts().Contains("Remove Mod"));
        Click(Button("Remove"));
        await Until(() => !Directory.Exists(Path.Combine(folder.Characters, "Goku Costume")));
        // Exactly one kept copy must appear under Removed.
        Assert.Single(Directory.GetDirectories(Path.Combine(folder.Game, "Modloader", "ModManager", "Removed")));
    }

    [AvaloniaFact]
    public async Task Delete_from_the_menu_sends_the_mod_to_the_trash()
    {
        string trash = Path.Combine(folder.Root, "data");
        // Under the freedesktop trash layout, trashed files go to $XDG_DATA_HOME/Trash/files, so
        // the trash lands inside the test folder; finally clears the variable again.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", trash);
        try
        {
            Open();
            Click(Menu("Vegito", "Delete"));
            await Until(() => Texts().Contains("Delete Mod"));
            Click(Button("Delete"));
            await Until(() => File.Exists(Path.Combine(trash, "Trash", "files", "Vegito.rb2mod")));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", null); }
        // Checked after the variable is restored: the mod's file has left Mods.
        Assert.False(File.Exists(Mod("Vegito.rb2mod")));
    }

    [AvaloniaFact]
    public async Task Change_id_checks_the_typed_id_then_moves_the_character()
    {
        Open();
        Click(Button("IDs"));
        Click(Button("Pick its ID yourself"));
        await Until(() => Texts().Contains("Change Character ID"));
        // The dialog is the newest content, so its ID box is the last TextBox in the tree.
        var box = window.GetLogicalDescendants().OfType<TextBox>().Last();
        // One case each: a base-game ID under 101, an ID already taken, a free ID past 255, and a
        // free ID in range.
        foreach (var (typed, says) in new[] { ("50", "0..100 are Raging Blast 2's own characters: use 101 or more."),
                     ("151", "ID 151 is taken by Goku Black."), ("256", "ID 256 is free, but past 255: no other character can transform into it."),
                     ("120", "ID 120 is free.") })
        {
            box.Text = typed;
            // Running the jobs lets the message follow the typed text without awaiting.
            Dispatcher.UIThread.RunJobs();
            Assert.Contains(says, Texts());
        }
        Click(Button("Change ID"));
        await Until(() => IdOf("Vegito.rb2mod") == 120);
    }

    [AvaloniaFact]
    public async Task Organize_all_ids_applies_the_planned_moves()
    {
        Open();
        Click(Button("IDs"));
        // The starting state has three mod characters, two of which share an ID.
        Assert.Contains("3 mod characters  ·  2 share an ID", Texts());
        Click(Button("Organize All IDs"));
        await Until(() => Texts().Contains("2 characters get new IDs:"));
        Click(Button("Organize"));
        await Until(() => Texts().Contains("3 mod characters  ·  every ID is its own"));
        // Organize moves Goku Black to 101 and Vegito to 103.
        Assert.Equal((101, 103), (IdOf("Goku_Black.rb2mod"), IdOf("Vegito.rb2mod")));
    }

    [AvaloniaFact]
    public async Task While_the_game_runs_the_banner_shows_and_mods_stay_as_they_are()
    {
        string exe = Path.Combine(folder.Game, "Raging Blast 2.exe");
        // Builds an executable named like the game from stubs/game.c, which needs gcc on the PATH.
        using (var gcc = Process.Start("gcc", ["-O2", "-o", exe, GameSource()])) gcc.WaitForExit();
        // Read by the launched program; the test expects the run to end on its own within Until's
        // 15 seconds, and finally clears the variable.
        Environment.SetEnvironmentVariable("RB2_GAME_SECONDS", "4");
        try
        {
            Open();
            Click(Button("Play"));
            await Until(() => Texts().Any(t => t.StartsWith("Raging Blast 2 is running")));
            // While the game runs, the row's check box and its Remove menu entry are disabled, and
            // they come back once the banner goes.
            Assert.False(RowBox("Goku Black").IsEnabled);
            Assert.False(Menu("Goku Black", "Remove (keep a copy)").IsEnabled);
            await Until(() => !Texts().Any(t => t.StartsWith("Raging Blast 2 is running")));
            Assert.True(RowBox("Goku Black").IsEnabled);
        }
        finally { Environment.SetEnvironmentVariable("RB2_GAME_SECONDS", null); }
    }

    /// <summary>The game stand-in's source, two folders above this file.</summary>
    static string GameSource([System.Runtime.CompilerServices.CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "stubs", "game.c"));
}
