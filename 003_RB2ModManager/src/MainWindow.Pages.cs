/*
 * Builds the main window's shell and its pages, loads GameBanana results into the Browse page, and
 * matches those results to what is already installed. BuildShell makes the title row, the tab
 * buttons that call ShowPage, the running banner, a page host holding all four pages at once, the
 * status line and the question overlay. Refresh rescans the game folder, then reshows the page and
 * rebuilds both lists. On the first visit to Browse, LoadBrowse cancels any older request and
 * fetches categories once, then one page of mods, their files, and what each archive holds. Each
 * of those steps updates the shared browse fields and rebuilds the list, so results appear as they
 * arrive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Avalonia.Threading;
using RB2ModCore;

namespace RB2ModManager;

public sealed partial class MainWindow : Window
{
    // ===== services & data =====
    readonly GameBananaClient banana = new();
    Control? browsePage;
    Button? browseTab;
    readonly StackPanel browseList = new() { Spacing = 4, Margin = new Thickness(6) };
    readonly Border browseDetail = new();
    readonly TextBox browseSearch = new();
    readonly ComboBox browseCategory = new(), browseSort = new();
    readonly CheckBox browseOther = new();
    readonly TextBlock browseCount = new();
    /// <summary>
    /// Mods from every page loaded since the last reset, in arrival order; LoadBrowse appends only
    /// ids not already present, so overlapping pages add no duplicate rows.
    /// </summary>
    readonly List<GbMod> browseMods = [];
    /// <summary>
    /// File lists keyed by GameBanana mod id, filled after each page for that page's mods only.
    /// </summary>
    readonly Dictionary<int, List<GbFile>> browseFiles = [];
    /// <summary>
    /// The .rb2mod names found in each mod's files, keyed by mod id; a mod with no entry has not
    /// been checked yet, while an empty list means it was checked and none were found.
    /// </summary>
    readonly Dictionary<int, List<string>> browseRb2 = [];
    /// <summary>
    /// Ids of mods with at least one archive holding replacement assets.
    /// </summary>
    readonly HashSet<int> browseReplace = [];
    readonly Dictionary<string, Bitmap> webImages = new();
    List<GbCategory> categories = [];
    GbMod? browseSelected;
    GbProfile? browseProfile;
    /// <summary>
    /// Pages loaded so far; the next request asks for browsePageNumber + 1, so after a reset (0) it
    /// asks for page 1.
    /// </summary>
    int browsePageNumber;
    /// <summary>
    /// browseLoaded gates the category and sort handlers, and together with browseLoading it keeps
    /// BrowseShown from starting a second first load; a reset sets browseComplete to true until the
    /// page says otherwise.
    /// </summary>
    bool browseComplete, browseLoaded, browseLoading;
    string? browseError;
    /// <summary>
    /// The newest request's token source; an older LoadBrowse compares against it in its finally
    /// block to learn it has been superseded.
    /// </summary>
    CancellationTokenSource? browseCancel;
    readonly Dictionary<int, int> browseImageIndex = [];   // which screenshot each mod shows
    readonly Dictionary<int, List<string>> inside = [];    // .rb2mod names found inside an archive
    readonly HashSet<int> insideAsked = [];
    readonly StackPanel idRows = new();
    readonly TextBlock idSummary = new();
    Button? organizeButton;
    readonly bool preview;
    GameInstall? game;
    ModLibrary? library;
    List<CharacterSlot>? map;
    InstalledMod? selected;
    /// <summary>
    /// The current page key; Refresh passes it to ShowPage again so a rescan keeps the user on the
    /// same tab.
    /// </summary>
    string page = "installed";
    bool gameRunning, rebuilding;
    readonly Dictionary<string, Bitmap> previews = new();
    Dictionary<string, List<(ReplaceMod, List<string>)>>? replaceClashes;
    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    List<ModUpdate>? updates = [];
    bool checkingUpdates;
    Button? updatesButton;

    // ===== ui =====
    readonly StackPanel modList = new() { Spacing = 6, Margin = new Thickness(6) };
    readonly TextBox search = new();
    readonly TextBlock modCount = new();
    readonly Dictionary<string, IImage> faces = new();   // character flag art, cached for the session
    readonly Border detailHost = new();
    readonly ComboBox sortBox = new();
    readonly TextBlock statusText = new(), gameText = new();
    readonly Border runningBanner = new();
    readonly Grid overlay = new();
    readonly Panel pageHost = new();
    Control? installedPage, idsPage, noGamePage;
    Button? installedTab, idsTab;
    Button? addButton, playButton;
    TaskCompletionSource<bool>? dialogResult;
    readonly CancellationTokenSource closing = new();

    /// <summary>
    /// The whole window: the title with the game folder, the tabs and the main buttons, the
    /// running banner, the pages, the status line, and the layer the questions show on.
    /// </summary>
    Control BuildShell()
    {
        // Four rows: title and tabs, running banner, pages (taking the leftover height), status
        // line.
        Grid root = new()
        {
            RowDefinitions = new() { new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto) },
            Margin = new Thickness(18)
        };

        Grid top = new()
        {
            ColumnDefinitions = new() { new(GridLength.Star), new(GridLength.Auto) },
            RowDefinitions = new() { new(GridLength.Auto), new(GridLength.Auto) },
            Margin = new Thickness(0, 0, 0, 14)
        };
        gameText.FontSize = 12;
        gameText.Foreground = MutedBrush;
        gameText.TextTrimming = TextTrimming.CharacterEllipsis;
        top.Children.Add(new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = "Raging Blast 2 Mod Manager", FontSize = 22, FontWeight = FontWeight.SemiBold },
                gameText
            }
        });
        StackPanel tabs = new() { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 14, 0, 0) };
        // Local helper that adds a tab to the row and wires it to ShowPage with the given key; the
        // key is the only thing that ties a tab to its page.
        Button Tab(string text, string key)
        {
            Button tab = new() { Content = text, Height = 38, Padding = new Thickness(16, 6), CornerRadius = new CornerRadius(8, 8, 0, 0), FontSize = 14 };
            tab.Click += (_, _) => ShowPage(key);
            tabs.Children.Add(tab);
            return tab;
        }
        installedTab = Tab("Installed", "installed");
        idsTab = Tab("IDs", "ids");
        browseTab = Tab("Browse GameBanana", "browse");
        Grid.SetRow(tabs, 1);
        Grid.SetColumnSpan(tabs, 2);
        top.Children.Add(tabs);
        StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        actions.Children.Add(BuildUpdatesButton());
        Button modsFolder = GhostButton("Mods Folder", Icons.Folder, (_, _) => OpenModsFolder());
        ToolTip.SetTip(modsFolder, "Opens the game's Mods folder");
        actions.Children.Add(modsFolder);
        Button addFolder = GhostButton("Add Folder", Icons.Folder, (_, _) => AddFolderClicked());
        ToolTip.SetTip(addFolder, "Adds every mod in a folder: .rb2mod files, archives and model files");
        actions.Children.Add(addFolder);
        addButton = PrimaryButton("Add Mod", Icons.Add, (_, _) => AddClicked());
        ToolTip.SetTip(addButton, "A .rb2mod file or an archive (Ctrl+O), or drop it on the window");
        actions.Children.Add(addButton);
        playButton = PrimaryButton("Play", Icons.Play, (_, _) => PlayClicked());
        actions.Children.Add(playButton);
        Grid.SetColumn(actions, 1);
        top.Children.Add(actions);
        root.Children.Add(top);

        // Hidden at start; it only takes space in row 1 once something makes it visible.
        runningBanner.IsVisible = false;
        runningBanner.Background = new SolidColorBrush(Color.FromArgb(60, 255, 196, 92));
        runningBanner.BorderBrush = WarningBrush;
        runningBanner.BorderThickness = new Thickness(0.8);
        runningBanner.CornerRadius = new CornerRadius(8);
        runningBanner.Padding = new Thickness(14, 8);
        runningBanner.Margin = new Thickness(0, 0, 0, 12);
        runningBanner.Child = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                IconPath(Icons.Warning, 16, WarningBrush),
                Text("Raging Blast 2 is running: mods can't be added, turned on or off, removed or renumbered until it is closed.", 13, WarningBrush)
            }
        };
        Grid.SetRow(runningBanner, 1);
        root.Children.Add(runningBanner);

        // All four pages are built once and kept; the Panel lays them over the same area, so only
        // their visibility decides which one shows.
        installedPage = BuildInstalledPage();
        idsPage = BuildIdsPage();
        browsePage = BuildBrowsePage();
        noGamePage = BuildNoGamePage();
        pageHost.Children.Add(installedPage);
        pageHost.Children.Add(idsPage);
        pageHost.Children.Add(browsePage);
        pageHost.Children.Add(noGamePage);
        Grid.SetRow(pageHost, 2);
        root.Children.Add(pageHost);

        statusText.FontSize = 12.5;
        statusText.Foreground = MutedBrush;
        statusText.TextTrimming = TextTrimming.CharacterEllipsis;
        statusText.Margin = new Thickness(2, 10, 0, 0);
        Grid.SetRow(statusText, 3);
        root.Children.Add(statusText);

        // The question layer covers the whole window, above everything else.
        overlay.IsVisible = false;
        overlay.Background = new SolidColorBrush(Color.FromArgb(170, 0, 0, 0));
        // The negative margin cancels the root's 18 margin so the dim layer reaches the window
        // edges.
        overlay.Margin = new Thickness(-18);
        // Spanning all four rows and being added last puts the layer above every other child of
        // the root.
        Grid.SetRowSpan(overlay, 4);
        root.Children.Add(overlay);
        return root;
    }

    /// <summary>The installed list with its search box, sort box and count, and the detail pane of the selected mod.</summary>
    Control BuildInstalledPage()
    {
        // The list takes whatever width remains; the detail pane is fixed at 400.
        Grid page = new() { ColumnDefinitions = new() { new(GridLength.Star), new(new GridLength(400)) } };
        Grid left = new() { RowDefinitions = new() { new(GridLength.Auto), new(GridLength.Star) } };
        Grid bar = new()
        {
            ColumnDefinitions = new() { new(GridLength.Star), new(GridLength.Auto), new(GridLength.Auto) },
            Margin = new Thickness(0, 0, 0, 8)
        };
        search.Watermark = "Search mods…";
        search.Height = 36;
        search.FontSize = 14;
        search.VerticalContentAlignment = VerticalAlignment.Center;
        // Each keystroke rebuilds the installed list, so filtering is live.
        search.TextChanged += (_, _) => RebuildInstalled();
        bar.Children.Add(search);
        // Items are shown with a "Sort: " prefix, but their order follows SortChoices, so
        // SelectedIndex still lines up with it.
        sortBox.ItemsSource = SortChoices.Select(s => "Sort: " + s).ToList();
        sortBox.SelectedIndex = 0;
        sortBox.Height = 36;
        sortBox.MinWidth = 170;
        sortBox.Margin = new Thickness(8, 0, 0, 0);
        sortBox.SelectionChanged += (_, _) => RebuildInstalled();
        Grid.SetColumn(sortBox, 1);
        bar.Children.Add(sortBox);
        modCount.FontSize = 13;
        modCount.Opacity = 0.7;
        modCount.VerticalAlignment = VerticalAlignment.Center;
        modCount.Margin = new Thickness(14, 0, 4, 0);
        Grid.SetColumn(modCount, 2);
        bar.Children.Add(modCount);
        left.Children.Add(bar);

        Grid heading = ModRowGrid();
        heading.Margin = new Thickness(9, 8, 6, 2);
        // Only columns 2 to 5 get titles; the leading columns stay blank above the row's own
        // controls.
        foreach (var (column, title) in new[] { (2, "MOD"), (3, "IDS"), (4, "AUTHOR"), (5, "VERSION") })
            AddCell(heading, column, new TextBlock { Text = title, FontSize = 10.5, LetterSpacing = 1.2, FontWeight = FontWeight.SemiBold, Foreground = MutedBrush });
        Grid list = new() { RowDefinitions = new() { new(GridLength.Auto), new(GridLength.Star) } };
        list.Children.Add(heading);
        ScrollViewer scroll = new() { Content = modList };
        Grid.SetRow(scroll, 1);
        list.Children.Add(scroll);
        Border listHost = new() { Background = PanelBrush, BorderBrush = PanelBorderBrush, BorderThickness = new Thickness(0.65), CornerRadius = new CornerRadius(10), ClipToBounds = true, Child = list };
        Grid.SetRow(listHost, 1);
        left.Children.Add(listHost);
        page.Children.Add(left);
        detailHost.Margin = new Thickness(14, 0, 0, 0);
        Grid.SetColumn(detailHost, 1);
        page.Children.Add(detailHost);
        return page;
    }

    /// <summary>What shows when no game folder was found: a way to pick it.</summary>
    Control BuildNoGamePage()
    {
        StackPanel stack = new() { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 520 };
        stack.Children.Add(IconPath(Icons.Folder, 44, AccentHotBrush));
        stack.Children.Add(new TextBlock { Text = "Where is Raging Blast 2?", FontSize = 22, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
        stack.Children.Add(new TextBlock
        {
            Text = "The Mod Manager works on the game's own folder, the one with Raging Blast 2.exe and the Modloader folder. Put it there, or choose the folder.",
            Opacity = 0.7,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        });
        Button choose = PrimaryButton("Choose Folder", Icons.Folder, (_, _) => ChooseGameClicked());
        choose.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(choose);
        return stack;
    }

    /// <summary>
    /// Reads the game folder again: the library, the ID map and the replacement clashes, then
    /// every list. The selected mod stays selected, found again by its path.
    /// </summary>
    void Refresh()
    {
        // Kept as a path because the rescan creates new mod objects, so the old reference would no
        // longer match anything.
        string? keep = selected?.Path;
        // Without a game folder, the library and map are both null, and every list below rebuilds
        // from nothing.
        library = game == null ? null : ModLibrary.Scan(game);
        map = library == null ? null : CharacterIds.Map(library);
        ReadReplaceClashes();
        // Found case-insensitively; if the mod was removed from disk, selected becomes null and
        // the detail pane is cleared on rebuild.
        selected = library?.Mods.FirstOrDefault(m => string.Equals(m.Path, keep, StringComparison.OrdinalIgnoreCase));
        gameText.Text = game?.Root ?? "No game folder";
        ShowPage(page);
        ShowUpdatesButton();
        RebuildInstalled();
        RebuildIds();
    }

    Control BuildBrowsePage()
    {
        Grid page = new() { ColumnDefinitions = new() { new(GridLength.Star), new(new GridLength(400)) } };
        Grid left = new() { RowDefinitions = new() { new(GridLength.Auto), new(GridLength.Star) } };
        Grid bar = new()
        {
            ColumnDefinitions = new() { new(GridLength.Star), new(GridLength.Auto), new(GridLength.Auto) },
            Margin = new Thickness(0, 0, 0, 6)
        };
        browseSearch.Watermark = "Search GameBanana…";
        browseSearch.Height = 36;
        browseSearch.VerticalAlignment = VerticalAlignment.Top;
        browseSearch.FontSize = 14;
        browseSearch.VerticalContentAlignment = VerticalAlignment.Center;
        // LostFocus wants to fire on plain clicking around, so it stays off: a
        // wrong filter costs a second of waiting, an unwanted load costs a call
        // to GameBanana every time the field is clicked away from
        browseSearch.KeyDown += (_, e) =>
        {
            // Enter is the only way the typed search is applied; marking the key handled keeps it
            // from reaching anything else.
            if (e.Key == Key.Enter) { e.Handled = true; _ = LoadBrowse(reset: true); }
        };
        bar.Children.Add(browseSearch);
        // A one-item placeholder until LoadBrowse fetches the real categories; index 0 always
        // means no category filter.
        browseCategory.ItemsSource = new[] { "All categories" };
        browseCategory.SelectedIndex = 0;
        browseCategory.Height = 36;
        browseCategory.VerticalAlignment = VerticalAlignment.Top;
        browseCategory.MinWidth = 150;
        browseCategory.Margin = new Thickness(8, 0, 0, 0);
        // Before the first load finishes this does nothing, so the placeholder swap in LoadBrowse
        // cannot trigger a second request.
        browseCategory.SelectionChanged += (_, _) => { if (browseLoaded) _ = LoadBrowse(reset: true); };
        Grid.SetColumn(browseCategory, 1);
        bar.Children.Add(browseCategory);
        // Labels come from GameBananaClient.Sorts in order, so the selected index maps straight
        // back to a Sort key in LoadBrowse.
        browseSort.ItemsSource = GameBananaClient.Sorts.Select(s => s.Label).ToList();
        browseSort.SelectedIndex = 0;
        browseSort.Height = 36;
        browseSort.VerticalAlignment = VerticalAlignment.Top;
        browseSort.MinWidth = 160;
        browseSort.Margin = new Thickness(8, 0, 0, 0);
        browseSort.SelectionChanged += (_, _) => { if (browseLoaded) _ = LoadBrowse(reset: true); };
        Grid.SetColumn(browseSort, 2);
        bar.Children.Add(browseSort);
        Grid under = new() { ColumnDefinitions = new() { new(GridLength.Star), new(GridLength.Auto) } };
        browseCount.FontSize = 13;
        browseCount.Opacity = 0.7;
        browseCount.VerticalAlignment = VerticalAlignment.Center;
        under.Children.Add(browseCount);
        browseOther.Content = "Show mods the Mod Manager can't install";
        browseOther.FontSize = 13;
        ToolTip.SetTip(browseOther, "Mods with no .rb2mod and no model file the game loads from a mod folder (sound packs, old PS3 dumps).");
        // Only redraws from data already held; toggling makes no network call.
        browseOther.IsCheckedChanged += (_, _) => RebuildBrowseList();
        Grid.SetColumn(browseOther, 1);
        under.Children.Add(browseOther);
        StackPanel top = new();
        top.Children.Add(bar);
        top.Children.Add(under);
        top.Margin = new Thickness(0, 0, 0, 8);
        left.Children.Add(top);
        Border listHost = new() { Background = PanelBrush, BorderBrush = PanelBorderBrush, BorderThickness = new Thickness(0.65), CornerRadius = new CornerRadius(10), ClipToBounds = true, Child = new ScrollViewer { Content = browseList } };
        Grid.SetRow(listHost, 1);
        left.Children.Add(listHost);
        page.Children.Add(left);
        browseDetail.Margin = new Thickness(14, 0, 0, 0);
        Grid.SetColumn(browseDetail, 1);
        page.Children.Add(browseDetail);
        return page;
    }

    void BrowseShown()
    {
        // Loads once, on the first visit, rather than the instant the app
        // opens: a modder comparing two mods shouldn't have to wait on
        // GameBanana answering a request they never asked to make
        if (browseLoaded || browseLoading) return;
        _ = LoadBrowse(reset: true);
    }

    async Task LoadBrowse(bool reset)
    {
        // One request at a time. The category and sort lists ask again every
        // time the selection moves, so the old request is dropped rather than
        // left running, which would let two of them race to fill in the same list
        browseCancel?.Cancel();
        // A fresh source for each call, so cancelling this request never touches a later one.
        CancellationTokenSource cancel = new();
        browseCancel = cancel;
        browseLoading = true;
        browseError = null;
        // With reset false the call appends the next page to the current results instead of
        // starting over.
        if (reset)
        {
            browseMods.Clear();
            browsePageNumber = 0;
            browseComplete = true;   // until this page says otherwise
        }
        // Redraws at once so the cleared list and the loading state show before any network wait.
        RebuildBrowseList();
        try
        {
            // Categories are fetched once; if that call fails the list stays empty and the next
            // LoadBrowse tries again.
            if (categories.Count == 0)
            {
                categories = await banana.Categories(cancel.Token);
                // Cleared while the items are swapped, because replacing ItemsSource changes the
                // selection, and the handler would otherwise start a nested load.
                browseLoaded = false;
                int chosen = browseCategory.SelectedIndex;
                browseCategory.ItemsSource = new[] { "All categories" }
                    .Concat(categories.Select(c => $"{c.Name} ({c.Count})"))
                    .ToList();
                // Keeps the category the user had picked; an index of -1 falls back to "All
                // categories".
                browseCategory.SelectedIndex = Math.Max(0, chosen);
            }
            // Math.Max guards the -1 index an empty selection would give.
            string sort = GameBananaClient.Sorts[Math.Max(0, browseSort.SelectedIndex)].Key;
            // Combo index n is categories[n - 1], since item 0 is "All categories"; for example,
            // index 3 gives categories[2].Id, and an index past the list gives no filter.
            int? category = browseCategory.SelectedIndex > 0 && browseCategory.SelectedIndex - 1 < categories.Count
                ? categories[browseCategory.SelectedIndex - 1].Id : null;
            string? search = browseSearch.Text?.Trim();
            GbPage page = await banana.Browse(browsePageNumber + 1, sort, category, search, cancel.Token);
            // After the await, a newer request may own the list; this one stops without touching
            // shared state.
            if (cancel.IsCancellationRequested) return;
            browsePageNumber++;
            // Only with both a category and a search text are the results filtered again by
            // category name; otherwise the page is used as returned.
            List<GbMod> mods = category == null || string.IsNullOrEmpty(search) ? page.Mods
                : page.Mods.Where(m => m.Category == categories[browseCategory.SelectedIndex - 1].Name).ToList();
            browseMods.AddRange(mods.Where(m => browseMods.All(o => o.Id != m.Id)));
            // An empty page also ends paging, so a server that never reports completion cannot
            // loop on empty pages.
            browseComplete = page.Complete || page.Mods.Count == 0;
            browseCount.Text = string.IsNullOrEmpty(search)
                ? $"{page.Total} mods on GameBanana"
                : $"{page.Total} found for \"{search}\"";
            browseLoaded = true;
            browseLoading = false;
            // Picks the first mod only when nothing is selected, so loading more pages keeps the
            // user's choice.
            browseSelected ??= browseMods.FirstOrDefault();
            RebuildBrowseList();
            // The detail is reloaded only when the shown profile belongs to a different mod.
            if (browseSelected != null && browseProfile?.Mod.Id != browseSelected.Id)
                SelectBrowse(browseSelected);
            // Files per mod
            foreach ((int id, List<GbFile> files) in await banana.Files(mods.Select(m => m.Id), cancel.Token))
            {
                browseFiles[id] = files;
            }
            // Which .rb2mod packs and replacement assets each mod's files hold,
            // which the mods list badges
            SemaphoreSlim gate = new(4);
            try
            {
                await Task.WhenAll(mods.Select(async mod =>
                {
                    // Throws once cancelled; that unwinds WhenAll and is caught by the outer
                    // filter that returns quietly.
                    await gate.WaitAsync(cancel.Token);
                    try
                    {
                        List<string> found = [];
                        bool replace = false;
                        foreach (GbFile file in browseFiles.GetValueOrDefault(mod.Id) ?? [])
                        {
                            // One unreadable archive shouldn't blank the badge
                            // on every other mod
                            try
                            {
                                found.AddRange(await banana.Rb2ModsIn(file, cancel.Token));
                                // Archive contents are fetched only for archives; any file can
                                // still add .rb2mod names.
                                if (file.IsArchive && ReplaceMods.HasAssets(await banana.ArchiveContents(file.Id, cancel.Token)))
                                    replace = true;
                            }
                            catch (Exception e) when (e is HttpRequestException
                                || e is TaskCanceledException && !cancel.IsCancellationRequested) { }
                        }
                        // The dictionaries and the list belong to the UI thread, so results from
                        // the worker continuations are written there.
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            browseRb2[mod.Id] = found;
                            if (replace) browseReplace.Add(mod.Id);
                            // Rebuild every time rather than waiting for all of
                            // them: this is what lets the first mods show their
                            // badges while the others are still being checked
                            RebuildBrowseList();
                        });
                    }
                    finally { gate.Release(); }
                }));
            }
            finally { gate.Dispose(); }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { return; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidDataException or System.Text.Json.JsonException)
        {
            // A timeout gets a plain message; other errors show their own text.
            browseError = ex is TaskCanceledException ? "GameBanana took too long to answer." : ex.Message;
        }
        finally
        {
            // Only the newest request gets to say it's finished. A cancelled
            // one returning late would clear "loading" out from under the
            // request doing the actual work
            if (ReferenceEquals(browseCancel, cancel)) { browseLoading = false; RebuildBrowseList(); }
        }
    }

    // Which GameBanana mods are already installed, so the page can reflect it:
    // its archives by their file, replace mods by their folder. Matched by the
    // recorded source, so an unrelated mod that happens to share a name isn't
    // counted as installed
    HashSet<int> InstalledFromBanana()
    {
        // With no game or library there is nothing installed to match, so every mod shows as not
        // installed.
        if (game == null || library == null) return [];
        var files = library.Mods.Where(m => m.Source == ModSource.Package)
            .Select(m => Path.GetFileName(m.Path)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var folders = library.Mods.Where(m => m.Source == ModSource.Replace)
            .Select(m => m.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each recorded download is checked by its kind: a replace source's File is compared with
        // installed replace-mod names, and any other with package file names, both
        // case-insensitively.
        return ModDownloads.Sources(game).Where(s => s.Kind == "replace" ? folders.Contains(s.File) : files.Contains(s.File))
            .Select(s => s.ModId).ToHashSet();
    }
}
