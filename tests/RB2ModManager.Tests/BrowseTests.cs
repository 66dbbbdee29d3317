/*
 * Tests the GameBanana browsing, install, update and one-click link flows of the window, and the
 * CLI's GameBanana commands, against Site, a loopback HTTP server that answers from its Mods list.
 * The constructor points RB2_GAMEBANANA_URL at the server and seeds four mods plus thirteen filler
 * mods. Window tests open MainWindow, click or pick rows, and pump the dispatcher through Until;
 * CLI tests call Cli.Run with the console captured. Site's flags Stall, WrongMd5, Html and Down
 * make the server misbehave for the error paths. InstalledWithUpdates records two installs from
 * older files so that update checks find newer ones.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using RB2ModCore;
using RB2ModManager;

/// <summary>The GameBanana jobs of the window, the one-click links and the CLI, against a site on
/// loopback that RB2_GAMEBANANA_URL points the client at.</summary>
public sealed class BrowseTests : IDisposable
{
    /// <summary>
    /// A new instance per test gives each test its own folder and a server on a fresh port.
    /// </summary>
    readonly GameFolder folder = new();
    readonly Site site = new();
    MainWindow window = null!;

    public BrowseTests()
    {
        // Set before any window or CLI run creates a client, so every request goes to this server.
        Environment.SetEnvironmentVariable("RB2_GAMEBANANA_URL", site.Url);
        // The seeds are an installable .rb2mod, a replacement zip, a zip of sounds the manager
        // can't install, and a file marked infected (Clean: false). With the thirteen fillers this
        // makes the 17 mods the first test expects.
        site.Mods.Add(new(1, "Goku SSJ4", "Characters", 1, [new(101, "Goku_SSJ4.rb2mod", Rb2Mod("Goku SSJ4", 150))]));
        site.Mods.Add(new(2, "Red Costume", "Skins", 99, [new(201, "red.zip", Zip(("Characters/Red/039_son-goku_1_2p_d_s.zpak", "ZPAK model_pc_data"u8.ToArray())))]));
        site.Mods.Add(new(3, "Sound Pack", "Sounds", 0, [new(301, "sounds.zip", Zip(("bgm/track.ogg", [1])))]));
        site.Mods.Add(new(4, "Shady Broly", "Characters", 0, [new(401, "Broly.rb2mod", Rb2Mod("Shady Broly", 170), Clean: false)]));
        // Fillers get mod ids 100..112, file ids 10000..10012 and character IDs 110..122, so none
        // collides with the seeded mods.
        for (int i = 0; i < 13; i++)
            site.Mods.Add(new(100 + i, $"Filler {i:00}", "Characters", 0, [new(10000 + i, $"f{i}.rb2mod", Rb2Mod($"Filler {i:00}", 110 + i))]));
    }

    /// <summary>
    /// The variable is cleared so nothing after this test keeps calling a stopped server.
    /// </summary>
    public void Dispose()
    {
        window?.Close();
        Environment.SetEnvironmentVariable("RB2_GAMEBANANA_URL", null);
        site.Dispose();
        folder.Dispose();
    }

    /// <summary>
    /// Built anew on each use from the folder path.
    /// </summary>
    GameInstall Game => new(folder.Game);
    string Mod(string name) => Path.Combine(folder.Mods, name);

    /// <summary>
    /// Builds a real .rb2mod through GameFolder.Mod, for example ("Goku SSJ4", 150) with folder
    /// "150_GokuSSJ4". It goes to a unique temp file and returns the bytes; finally deletes the
    /// file even if the read throws.
    /// </summary>
    static byte[] Rb2Mod(string name, int id)
    {
        string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".rb2mod");
        GameFolder.Mod(temp, name, $"{id}_{name.Replace(" ", "")}", id);
        try { return File.ReadAllBytes(temp); }
        finally { File.Delete(temp); }
    }

    /// <summary>
    /// The archive's using block must end before ToArray, because ZipArchive writes its central
    /// directory when disposed.
    /// </summary>
    static byte[] Zip(params (string Path, byte[] Data)[] entries)
    {
        using var bytes = new MemoryStream();
        using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create))
            foreach (var (path, data) in entries)
                using (var entry = zip.CreateEntry(path).Open()) entry.Write(data);
        return bytes.ToArray();
    }

    /// <summary>Vegito (Mods/Vegito.rb2mod) and the Goku Costume replacement, recorded as installed from
    /// old files of two mods whose pages have a newer file each.</summary>
    void InstalledWithUpdates()
    {
        // The first file, with bytes [1] and Added 1600000000, is older than the second, which
        // takes the default 1700000000, so the second counts as the newer file.
        site.Mods.Add(new(20, "Vegito", "Characters", 0, [new(2001, "Vegito.rb2mod", [1], 1600000000),
            new(2002, "Vegito_v2.rb2mod", Rb2Mod("Vegito", 150))]));
        site.Mods.Add(new(21, "Goku Costume", "Skins", 0, [new(2101, "costume.zip", [1], 1600000000),
            new(2102, "costume2.zip", Zip(("Characters/Goku Costume/039_son-goku_1_1p.pak", "ZPAK model_pc_data"u8.ToArray())))]));
        // Every recorded date is the older timestamp, so the installs look made from the first
        // file of each page.
        var old = DateTimeOffset.FromUnixTimeSeconds(1600000000);
        // Each tuple is the installed file or folder name, the site's mod id, the installed file
        // id and the kind: Vegito as an .rb2mod, Goku Costume as a replacement folder.
        foreach (var (file, mod, id, kind) in new[] { ("Vegito.rb2mod", 20, 2001, "rb2mod"), ("Goku Costume", 21, 2101, "replace") })
            ModDownloads.Record(Game, file, file, new GbMod(mod, file, "", "", "", "", old, old, 0, 0, [], false),
                new GbFile(id, file, 1, "", "", old, "", "", true, 0), kind);
    }

    void Open()
    {
        // No command-line files.
        window = new MainWindow(folder.Game, []);
        window.Show();
        Dispatcher.UIThread.RunJobs();
    }

    async Task Browse()
    {
        Open();
        Click(Button("Browse GameBanana"));
        // The list counts as loaded when Goku SSJ4 is shown, no card still says "Checking…", and
        // an Install button is present.
        await Until(() => Texts().Contains("Goku SSJ4") && !Texts().Contains("Checking…") && HasButton("Install"));
    }

    static bool Shown(Control c) => c.IsVisible && c.GetLogicalAncestors().OfType<Control>().All(a => a.IsVisible);

    List<string> Texts() => window.GetLogicalDescendants().OfType<TextBlock>().Where(Shown).Select(t => t.Text ?? "").ToList();

    /// <summary>The mods the browse list shows, in its order.</summary>
    List<string> Rows() => window.GetLogicalDescendants().OfType<TextBlock>()
        .Where(t => Shown(t) && t.FontSize == 14 && site.Mods.Any(m => m.Name == t.Text)).Select(t => t.Text!).ToList();

    /// <summary>
    /// Unlike Button, this answers false instead of throwing when no such button is shown.
    /// </summary>
    bool HasButton(string text) => window.GetLogicalDescendants().OfType<Button>().Where(Shown)
        .Any(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text));

    /// <summary>The shown button with this text; the newest when there are several.</summary>
    Button Button(string text) => window.GetLogicalDescendants().OfType<Button>().Where(Shown)
        .Last(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text));

    /// <summary>
    /// Only buttons are clicked here, so the Button click event is enough.
    /// </summary>
    static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    /// <summary>Clicks a row of a list with the mouse.</summary>
    void Pick(string name)
    {
        // Layout must be current for TranslatePoint; (3,3) lies inside the text block and becomes
        // window coordinates, so the headless mouse press goes through real pointer handling and
        // selects the row.
        window.UpdateLayout();
        var at = window.GetLogicalDescendants().OfType<TextBlock>().First(t => Shown(t) && t.Text == name)
            .TranslatePoint(new Point(3, 3), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
    }

    /// <summary>
    /// Finds a combo box by an item it holds, such as "Skins (1)" or "Most liked".
    /// </summary>
    ComboBox Choice(string item) => window.GetLogicalDescendants().OfType<ComboBox>()
        .First(c => c.Items.OfType<string>().Contains(item));

    static async Task Until(Func<bool> done)
    {
        // Same polling as elsewhere: up to 15 seconds, dispatcher jobs and a 20 ms yield each
        // round, and a final assertion.
        for (var wait = Stopwatch.StartNew(); !done() && wait.Elapsed.TotalSeconds < 15;)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        Assert.True(done());
    }

    [AvaloniaFact]
    public async Task The_browse_page_loads_on_first_show_with_badges_and_hides_what_cannot_be_installed()
    {
        // A mod of the same file name that wasn't installed from GameBanana doesn't count as installed.
        File.WriteAllBytes(Mod("Goku_SSJ4.rb2mod"), Rb2Mod("Goku SSJ4", 150));
        Open();
        // Nothing was asked of /Mod/Index before the browse button, so the list loads only when
        // first shown.
        Assert.DoesNotContain(site.Asked, a => a.StartsWith("/Mod/Index"));
        Click(Button("Browse GameBanana"));
        await Until(() => Texts().Contains("Replacement") && !Texts().Contains("Checking…"));
        // 17 is the four seeded mods plus the thirteen fillers.
        Assert.Contains("17 mods on GameBanana", Texts());
        Assert.Contains("Ready to install", Texts());
        // The local Goku_SSJ4.rb2mod has no recorded source, so the only "Installed" text is the
        // tab's.
        Assert.Single(Texts(), "Installed");
        // Sound Pack is hidden until the check box shows the mods that can't be installed, and
        // then it carries "Other setup".
        Assert.DoesNotContain("Sound Pack", Rows());
        window.GetLogicalDescendants().OfType<CheckBox>().Single(c => c.Content as string == "Show mods the Mod Manager can't install").IsChecked = true;
        Assert.Contains("Sound Pack", Rows());
        Assert.Contains("Other setup", Texts());
    }

    [AvaloniaTheory]
    [InlineData("search")]
    [InlineData("category")]
    [InlineData("sort")]
    [InlineData("more")]
    public async Task Search_category_sort_and_load_more_list_what_the_site_answers(string how)
    {
        await Browse();
        // Without sorting every mod ranks equal, and the stable order keeps the insertion order,
        // so Goku SSJ4 comes first.
        Assert.Equal("Goku SSJ4", Rows()[0]);
        // Case-insensitive "red" matches only Red Costume, Skins holds only Red Costume, its 99
        // likes put it first when sorting by likes, and the last page brings Filler 12 and hides
        // Load more.
        Func<bool> done = how switch
        {
            "search" => () => Rows().SequenceEqual(["Red Costume"]) && Texts().Contains("1 found for \"red\""),
            "category" => () => Rows().SequenceEqual(["Red Costume"]),
            "sort" => () => Rows().FirstOrDefault() == "Red Costume" && Rows().Count == 14,
            _ => () => Rows().Contains("Filler 12") && !HasButton("Load more"),
        };
        if (how == "search")
        {
            var box = window.GetLogicalDescendants().OfType<TextBox>().Single(t => t.Watermark as string == "Search GameBanana…");
            box.Text = "red";
            // Submitting the search is a raised Enter KeyDown on the box.
            box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        }
        else if (how == "category")
            Choice("Skins (1)").SelectedItem = "Skins (1)";
        else if (how == "sort")
            Choice("Most liked").SelectedItem = "Most liked";
        else
            Click(Button("Load more"));
        await Until(done);
    }

    /// <summary>
    /// The columns are the mod to pick, a text on its detail card, the confirmation's title, the
    /// path the file lands at inside the game folder, the site's mod id and the recorded kind.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("Goku SSJ4", "A .rb2mod", "Install Mod", "Mods/Goku_SSJ4.rb2mod", 1, "rb2mod")]
    [InlineData("Red Costume", "Replacement mod: takes the place of game models, in its own folder (the game's files stay as they are).",
        "Install Red Costume", "Modloader/Characters/Red/039_son-goku_1_2p_d_s.zpak", 2, "replace")]
    public async Task Install_from_the_detail_records_the_source_and_marks_the_mod_installed(
        string mod, string card, string question, string lands, int id, string kind)
    {
        await Browse();
        Pick(mod);
        await Until(() => Texts().Contains(card));
        Click(Button("Install"));
        await Until(() => Texts().Contains(question));
        Click(Button("Install"));
        // Waits until exactly one source is recorded; the file id is id * 100 + 1, so 1 gives 101
        // and 2 gives 201.
        await Until(() => ModDownloads.Sources(Game).Count == 1);
        var source = ModDownloads.Sources(Game)[0];
        Assert.True(File.Exists(Path.Combine(folder.Game, lands)));
        Assert.Equal((id, id * 100 + 1, kind), (source.ModId, source.FileId, source.Kind));
        // The tab, the row's badge and the detail.
        await Until(() => Texts().Count(t => t == "Installed") == 3);
        // The download folder is left empty once the install is done.
        Assert.Empty(Directory.GetFileSystemEntries(ModDownloads.Folder(Game)));
    }

    [AvaloniaFact]
    public async Task The_download_shows_its_progress_and_cancel_leaves_nothing()
    {
        // Stall = 101 makes Goku SSJ4's download send half its bytes and then hang, so the
        // progress bar settles at 0.5, past the 0.4 checked.
        site.Stall = 101;
        await Browse();
        Click(Button("Install"));
        await Until(() => window.GetLogicalDescendants().OfType<ProgressBar>().Any(b => Shown(b) && b.Value > 0.4));
        Assert.Contains("Downloading Goku_SSJ4.rb2mod…", Texts());
        Click(Button("Cancel"));
        await Until(() => Texts().Contains("Download cancelled."));
        // Cancelling leaves neither a partial download nor an installed file.
        Assert.Empty(Directory.GetFileSystemEntries(ModDownloads.Folder(Game)));
        Assert.False(File.Exists(Mod("Goku_SSJ4.rb2mod")));
    }

    [AvaloniaTheory]
    [InlineData(401, "Shady Broly", "GameBanana's virus check flagged this file.")]
    [InlineData(101, "Goku SSJ4", "Not downloaded")]
    public async Task A_flagged_file_has_no_install_and_a_download_with_another_md5_is_refused(int file, string mod, string says)
    {
        // Goku SSJ4's listed MD5 becomes "00", which no download matches, while file 401 is listed
        // as infected.
        site.WrongMd5 = 101;
        await Browse();
        Pick(mod);
        await Until(() => Texts().Contains(file == 401 ? says : "A .rb2mod"));
        if (file == 401)
            Assert.False(HasButton("Install"));
        else
        {
            Click(Button("Install"));
            await Until(() => Texts().Contains(says));
            Assert.Contains(Texts(), t => t.Contains("MD5"));
        }
        // In both cases the file never reaches Mods.
        Assert.False(File.Exists(Mod(site.Mods.SelectMany(m => m.Files).Single(f => f.Id == file).Name)));
    }

    // An archive listing that times out costs that mod its badge only, and its card stops checking.
    [AvaloniaFact]
    public async Task A_listing_that_times_out_leaves_the_page_and_the_card_usable()
    {
        // Stall = 201 also stalls Red Costume's RawFileList answer, because the file lookup
        // matches /File/201 as well as /dl/201.
        site.Stall = 201;
        Open();
        // The private fields "banana" and "http" are read by reflection to cut the client's
        // timeout to 1 s, so the stalled listing fails fast; renaming either field breaks this
        // test.
        var banana = typeof(MainWindow).GetField("banana", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;
        ((HttpClient)typeof(GameBananaClient).GetField("http", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(banana)!)
            .Timeout = TimeSpan.FromSeconds(1);
        Click(Button("Browse GameBanana"));
        await Until(() => Texts().Contains("Ready to install") && !Texts().Contains("Checking…"));
        // The timeout costs one mod's listing only, not the page.
        Assert.DoesNotContain(Texts(), t => t.StartsWith("Couldn't reach GameBanana"));
        window.GetLogicalDescendants().OfType<CheckBox>().Single(c => c.Content as string == "Show mods the Mod Manager can't install").IsChecked = true;
        Pick("Red Costume");
        await Until(() => Texts().Contains("Nothing the Mod Manager can install."));
    }

    [AvaloniaFact]
    public async Task An_unreachable_site_says_so_and_try_again_loads_the_list()
    {
        // Down makes every request answer 404.
        site.Down = true;
        Open();
        Click(Button("Browse GameBanana"));
        await Until(() => Texts().Any(t => t.StartsWith("Couldn't reach GameBanana: ")));
        // No Load more is offered while the list failed.
        Assert.False(HasButton("Load more"));
        site.Down = false;
        Click(Button("Try again"));
        await Until(() => Rows().Contains("Goku SSJ4") && HasButton("Load more"));
    }

    [AvaloniaFact]
    public async Task The_update_banner_updates_one_mod()
    {
        InstalledWithUpdates();
        Open();
        // The check run on opening finds the newer file on both recorded pages.
        await Until(() => HasButton("Update All (2)"));   // the check on opening
        Pick("Vegito");
        await Until(() => Texts().Contains("Update on GameBanana"));
        Click(Button("Update"));
        await Until(() => File.Exists(Mod("Vegito_v2.rb2mod")));
        await Until(() => HasButton("Update All (1)") && Texts().Contains("Vegito updated."));
        Assert.False(File.Exists(Mod("Vegito.rb2mod")));
        // The replaced old file is kept as one copy under Mods/Removed.
        Assert.Single(Directory.GetFiles(Path.Combine(folder.Mods, "Removed")));
    }

    [AvaloniaFact]
    public async Task Update_all_updates_every_mod_with_an_update()
    {
        InstalledWithUpdates();
        Open();
        await Until(() => HasButton("Update All (2)"));
        Click(Button("Update All (2)"));
        // The replacement's update stops for the parts dialog before the count of updated mods
        // shows.
        await Until(() => Texts().Contains("Install Goku Costume"));   // a replacement asks which parts
        Click(Button("Install"));
        await Until(() => Texts().Contains("2 mods updated."));
        Assert.True(File.Exists(Mod("Vegito_v2.rb2mod")));
        Assert.True(File.Exists(Path.Combine(folder.Characters, "Goku Costume", "039_son-goku_1_1p.pak")));
        // With nothing left to update, the banner's button returns to Check for Updates.
        Assert.True(HasButton("Check for Updates"));
    }

    /// <summary>
    /// Link 101 of mod 1 installs, 401 of mod 4 is flagged infected, and 999 is no file of mod 1.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("rb2mm:https://gamebanana.com/mmdl/101,Mod,1", "Install Mod")]
    [InlineData("rb2mm:https://gamebanana.com/mmdl/401,Mod,4", "GameBanana's virus check flagged Broly.rb2mod.")]
    [InlineData("rb2mm:https://gamebanana.com/mmdl/999,Mod,1", "Goku SSJ4 has no file 999 any more on GameBanana.")]
    public async Task A_link_sent_by_a_second_start_reaches_the_window_and_installs_that_file(string link, string says)
    {
        Open();
        bool sent = false;
        // sent stays true once SendToRunning has succeeded, so the link is sent just once while
        // polling waits for the running window to accept it.
        await Until(() => sent = sent || OneClick.SendToRunning(link));
        await Until(() => Texts().Contains(says));
        // Only the installable link goes on to the install.
        if (says != "Install Mod") return;
        Click(Button("Install"));
        await Until(() => ModDownloads.Sources(Game).Count == 1);
        Assert.True(File.Exists(Mod("Goku_SSJ4.rb2mod")));
    }

    /// <summary>Runs one --cli command, with what it printed.</summary>
    static (int Code, string Out, string Error) Run(params string[] args)
    {
        // Console output and error go to StringWriters for the one call, and finally restores them
        // even if Run throws.
        var (output, error) = (new StringWriter(), new StringWriter());
        var (oldOut, oldError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try { return (RB2ModManager.Cli.Run(args), output.ToString(), error.ToString()); }
        finally { Console.SetOut(oldOut); Console.SetError(oldError); }
    }

    /// <summary>
    /// gb-list prints a summary line per mod, gb-mod lists a mod's files, and gb-link parses a
    /// one-click link into mod and file.
    /// </summary>
    [Theory]
    [InlineData("gb-list", "1 Goku SSJ4 by Tester [Characters] images=0 files=1 rb2mod=Goku_SSJ4.rb2mod")]
    [InlineData("gb-mod 4", "  401 Broly.rb2mod")]
    [InlineData("gb-link rb2mm:https://gamebanana.com/mmdl/101,Mod,1", "mod 1 file 101")]
    public void The_gamebanana_commands_print_what_the_site_lists(string command, string line)
    {
        var (code, output, _) = Run(command.Split(' '));
        Assert.Equal(0, code);
        Assert.Contains(line, output);
    }

    [Fact]
    public void Gb_get_downloads_checks_and_extracts_and_gb_extract_extracts()
    {
        // A pack whose two .rb2mod files sit under pack/ inside the zip.
        site.Mods.Add(new(5, "Saiyans", "Packs", 0, [new(501, "saiyans.zip", Zip(("pack/Nappa.rb2mod", Rb2Mod("Nappa", 160)), ("pack/Raditz.rb2mod", Rb2Mod("Raditz", 161))))]));
        string into = folder.In("get");
        var (code, output, _) = Run("gb-get", "5", "501", into);
        Assert.Equal(0, code);
        Assert.Contains("MD5 ok", output);
        // gb-get checks the MD5 and puts the extracted .rb2mod files under an rb2mod folder in the
        // target.
        Assert.True(File.Exists(Path.Combine(into, "rb2mod", "Raditz.rb2mod")));
        // gb-extract, given the downloaded zip, names Nappa among what it extracts.
        Assert.Contains(" Nappa", Run("gb-extract", Path.Combine(into, "saiyans.zip"), folder.In("out")).Out);
    }

    [Fact]
    public void Updates_lists_the_newer_file_of_a_mod_installed_from_gamebanana()
    {
        // With no recorded installs there is nothing to check.
        Assert.Equal("No updates.", Run("updates", folder.Game).Out.Trim());
        InstalledWithUpdates();
        var output = Run("updates", folder.Game).Out;
        Assert.Contains("Vegito.rb2mod (rb2mod, file 2001) -> Vegito_v2.rb2mod (2002,", output);
        Assert.Contains("Goku Costume (replace, file 2101) -> costume2.zip (2102,", output);
        // With the site down, updates exits with 1 and prints an error line.
        site.Down = true;
        var (code, _, error) = Run("updates", folder.Game);
        Assert.Equal(1, code);
        Assert.StartsWith("Error: ", error);
    }

    [Fact]
    public void A_site_answering_something_else_than_json_is_an_error()
    {
        // Every path then answers a web page with 200, so the client gets HTML where it expects
        // JSON.
        site.Html = true;
        var (code, _, error) = Run("gb-list");
        Assert.Equal(1, code);
        Assert.StartsWith("Error: ", error);
    }

    /// <summary>
    /// One mod of the site: id, name, root category, like count and its files.
    /// </summary>
    public sealed record Item(int Id, string Name, string Category, int Likes, Upload[] Files);

    /// <summary>
    /// Added is in Unix seconds; Clean false lists the file's virus check as "infected".
    /// </summary>
    public sealed record Upload(int Id, string Name, byte[] Data, long Added = 1700000000, bool Clean = true);

    /// <summary>GameBanana's API on 127.0.0.1 (port 0), answering from <see cref="Mods"/>: listing with
    /// category, sort, search and paging, categories, profiles, files of several mods, archive
    /// listings read from the zips, downloads.</summary>
    sealed class Site : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, and Url reads back the one bound.
        /// </summary>
        readonly TcpListener tcp = new(IPAddress.Loopback, 0);
        readonly CancellationTokenSource end = new();
        readonly List<string> asked = [];
        public readonly List<Item> Mods = [];
        public int Stall, WrongMd5;   // the file whose download and listing stop halfway, the file listed with another MD5
        public bool Html, Down;       // answers a web page instead of JSON; answers nothing but 404

        public Site()
        {
            tcp.Start();
            // The accept loop runs in the background for the server's lifetime.
            _ = Serve();
        }

        public string Url => $"http://127.0.0.1:{((IPEndPoint)tcp.LocalEndpoint).Port}";

        /// <summary>
        /// Handlers add to the list from pool threads, so a copy is returned under the lock.
        /// </summary>
        public List<string> Asked { get { lock (asked) return [.. asked]; } }

        async Task Serve()
        {
            while (!end.IsCancellationRequested)
            {
                TcpClient client;
                // Dispose cancels the token, which ends the accept and the loop.
                try { client = await tcp.AcceptTcpClientAsync(end.Token); }
                catch (Exception) { return; }
                // Each connection runs on its own task so a stalled answer can't hold up others;
                // any exception just closes that client.
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        try { await Answer(client.GetStream()); }
                        catch (Exception) { }
                    }
                });
            }
        }

        async Task Answer(NetworkStream stream)
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            // The request line reads "GET /path HTTP/1.1", so the second token is the target; the
            // headers are skipped up to the blank line and no body is read.
            var target = (await reader.ReadLineAsync())!.Split(' ')[1];
            while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
            lock (asked) asked.Add(target);
            // The target is prefixed with the server's own Url so Uri can split the path and the
            // query.
            var uri = new Uri(Url + target);
            var query = HttpUtility.ParseQueryString(uri.Query);
            var path = uri.AbsolutePath.Trim('/').Split('/');
            // A file is looked up only for /dl/{id} and /File/{id}/..., where path[1] is the file
            // id.
            var file = Mods.SelectMany(m => m.Files).FirstOrDefault(f => path is ["dl" or "File", ..] && f.Id.ToString() == path[1]);
            // Down wins over Html, and Html over everything else; a null body becomes a 404.
            byte[]? body = Down ? null : Html ? "<html></html>"u8.ToArray() : path switch
            {
                ["dl", _] => file?.Data,
                ["File", _, "RawFileList"] when file != null => Encoding.UTF8.GetBytes(string.Join("\n",
                    new ZipArchive(new MemoryStream(file.Data)).Entries.Select(e => e.FullName))),
                _ => Json(path, query),
            };
            var head = body == null ? "404 Not Found" : "200 OK";
            // Connection: close means each connection carries one request, and Content-Length is
            // the full body even when it stalls.
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {head}\r\nContent-Length: {body?.Length ?? 0}\r\nConnection: close\r\n\r\n"));
            if (body == null) return;
            // A stalled file sends half its bytes, then waits until Dispose cancels; the
            // cancellation throws, so the rest is never written and the client sees a short body.
            if (file?.Id == Stall)
            {
                await stream.WriteAsync(body.AsMemory(0, body.Length / 2));
                await Task.Delay(Timeout.Infinite, end.Token);
            }
            await stream.WriteAsync(body);
        }

        /// <summary>
        /// Sorted and distinct, so a category's row id is its index + 1: with the seeded mods
        /// Characters is 1, Skins 2 and Sounds 3.
        /// </summary>
        List<string> Categories => Mods.Select(m => m.Category).Distinct().Order().ToList();

        byte[]? Json(string[] path, System.Collections.Specialized.NameValueCollection query)
        {
            object? answer = path switch
            {
                ["Mod", "Categories"] => Categories.Select((c, i) => new { _idRow = i + 1, _sName = c, _nItemCount = Mods.Count(m => m.Category == c) }),
                ["Mod", "Index"] => Page(Mods.Where(m => query["_aFilters[Generic_Category]"] is not { } c || Categories.IndexOf(m.Category) + 1 == int.Parse(c))
                    .OrderByDescending(m => query["_sSort"] == "Generic_MostLiked" ? m.Likes : 0)),
                ["Util", "Search", "Results"] => Page(Mods.Where(m => m.Name.Contains(query["_sSearchString"]!, StringComparison.OrdinalIgnoreCase))),
                ["Mod", "Multi"] => query["_csvRowIds"]!.Split(',').Select(id => Mods.Single(m => m.Id.ToString() == id))
                    .Select(m => new { _idRow = m.Id, _aFiles = m.Files.Select(File) }),
                ["Mod", var id, "ProfilePage"] => Mods.FirstOrDefault(m => m.Id.ToString() == id) is { } mod
                    ? new Dictionary<string, object>(Record(mod)) { ["_sText"] = "", ["_aFiles"] = mod.Files.Select(File) } : null,
                _ => null,
            };
            return answer == null ? null : JsonSerializer.SerializeToUtf8Bytes(answer);

            object Page(IEnumerable<Item> found)
            {
                // Pages start at 1. For example, page 2 of size 10 over 17 mods skips 10, takes 7
                // and reports complete, since 20 >= 17.
                int page = int.Parse(query["_nPage"]!), size = int.Parse(query["_nPerpage"]!);
                var all = found.ToList();
                return new
                {
                    _aMetadata = new { _nRecordCount = all.Count, _bIsComplete = page * size >= all.Count },
                    _aRecords = all.Skip((page - 1) * size).Take(size).Select(Record),
                };
            }
        }

        /// <summary>
        /// The fields shared by listing records and the profile page.
        /// </summary>
        static Dictionary<string, object> Record(Item m) => new()
        {
            ["_idRow"] = m.Id, ["_sName"] = m.Name, ["_sProfileUrl"] = $"https://gamebanana.com/mods/{m.Id}",
            ["_aSubmitter"] = new { _sName = "Tester" }, ["_aRootCategory"] = new { _sName = m.Category },
            ["_tsDateModified"] = 1700000000, ["_nLikeCount"] = m.Likes,
        };

        /// <summary>
        /// The download URL points back at this server's /dl/{id}; the MD5 is lowercase hex of the
        /// data, except "00" for WrongMd5.
        /// </summary>
        object File(Upload f) => new
        {
            _idRow = f.Id, _sFile = f.Name, _nFilesize = f.Data.Length, _sDownloadUrl = $"{Url}/dl/{f.Id}",
            _sMd5Checksum = f.Id == WrongMd5 ? "00" : Convert.ToHexStringLower(MD5.HashData(f.Data)),
            _tsDateAdded = f.Added, _sClamAvResult = f.Clean ? "clean" : "infected",
        };

        public void Dispose()
        {
            // Cancelling ends the accept loop and any stalled answer, and Stop closes the
            // listener.
            end.Cancel();
            tcp.Stop();
        }
    }
}
