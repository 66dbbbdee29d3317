/*
 * Runs the main window's page switching and its installed-mods page: which page shows, whether the
 * game is running, and the list of installed mods with its rows, badges, sort order and
 * right-click menu. RebuildInstalled clears and refills modList from library.Mods whenever
 * something changes, such as a new selection, a search, or the game starting or stopping. Rows
 * read the shared fields gameRunning, selected and rebuilding, so any change to those needs a
 * rebuild to show. Deleting asks for confirmation, runs the work through RunBusy, then calls
 * Refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RB2ModCore;
using Path = System.IO.Path;

namespace RB2ModManager
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Remembers the target even when no game is set, but then only noGamePage shows and every
        /// tab and button is disabled, so the remembered page appears once a game exists.
        /// </summary>
        private void ShowPage(string target)
        {
            page = target;
            installedPage.IsVisible = game != null && page == "installed";
            idsPage.IsVisible = game != null && page == "ids";
            browsePage.IsVisible = game != null && page == "browse";
            // BrowseShown runs on every call that leaves the browse page visible, not only when
            // switching to it.
            if (browsePage.IsVisible)
                BrowseShown();
            noGamePage.IsVisible = game == null;

            foreach (var (tab, key) in new[] { (installedTab, "installed"), (idsTab, "ids"), (browseTab, "browse") })
            {
                var active = key == page;
                // The active tab gets a nearly opaque background (alpha 230) and an accent
                // underline; inactive tabs get a faint one (alpha 110) and no underline.
                tab.Background = active ? new SolidColorBrush(Color.FromArgb(230, 52, 22, 24)) : new SolidColorBrush(Color.FromArgb(110, 18, 12, 16));
                tab.Foreground = active ? Brushes.White : MutedBrush;
                tab.BorderThickness = new Thickness(0, 0, 0, active ? 2 : 0);
                tab.BorderBrush = AccentBrush;
                tab.IsEnabled = game != null;
            }

            addButton.IsEnabled = game != null;
            // Play stays off while the game runs, the same rule CheckRunning applies.
            playButton.IsEnabled = game != null && !gameRunning;
        }

        /// <summary>The game running or closing changes what can be done to the mods.</summary>
        private void CheckRunning()
        {
            // With no game set, this counts as not running.
            var running = game?.GameRunning() ?? false;
            // Acts only when the state flips, so polling this often rebuilds the lists only on a
            // real change.
            if (running == gameRunning)
                return;
            gameRunning = running;
            runningBanner.IsVisible = running;
            playButton.IsEnabled = game != null && !running;
            // Both lists are rebuilt because their check boxes and menu entries are disabled while
            // gameRunning is true.
            RebuildInstalled();
            RebuildIds();
        }

        private void SetStatus(string text, IBrush brush)
        {
            statusText.Text = text;
            statusText.Foreground = brush;
        }

        /// <summary>The character slots owned by the given mod.</summary>
        private IEnumerable<CharacterSlot> SlotsOf(InstalledMod mod) => map.Where(s => s.Owner == mod);

        /// <summary>The mod's preview image, decoded and cached.</summary>
        private Bitmap Preview(InstalledMod mod)
        {
            var bytes = mod.Info?.Preview;
            if (bytes == null)
                return null;

            // The key joins path, preview size and the file's last write time (0 if the file is
            // gone), so an edited or replaced mod file is decoded afresh instead of reusing an old
            // image.
            var key = mod.Path + "|" + bytes.Length + "|" + (File.Exists(mod.Path) ? File.GetLastWriteTimeUtc(mod.Path).Ticks : 0);
            if (previews.TryGetValue(key, out var cached))
                return cached;

            Bitmap image = null;
            try
            {
                // If decoding throws, image stays null, and that null is cached too, so the same
                // bad bytes are not decoded again.
                image = new Bitmap(new MemoryStream(bytes));
            }
            catch (Exception)
            {
            } // authored metadata, never trusted

            return previews[key] = image;
        }

        private void RebuildInstalled()
        {
            // Check box handlers look at this flag and ignore any change made while the list is
            // being rebuilt.
            rebuilding = true;
            modList.Children.Clear();

            if (library != null)
            {
                var all = library.Mods;
                // Only Package mods go into the main count and the disk total; replacements are
                // counted on their own and working folders appear in neither.
                var listed = all.Where(m => m.Source == ModSource.Package).ToList();
                long bytesUsed = 0;
                foreach (var mod in listed)
                    try
                    {
                        // A missing file throws FileNotFoundException, an IOException, so it adds
                        // nothing to the total.
                        bytesUsed += new FileInfo(mod.Path).Length;
                    }
                    catch (IOException)
                    {
                    }

                var replacements = all.Count(m => m.Source == ModSource.Replace);
                // For example 1 package, 2 replacements, 2 of them enabled, 5 MB used: "1 mod + 2
                // replacements  ·  2 on  ·  5 MB".
                modCount.Text = $"{listed.Count} mod{(listed.Count == 1 ? "" : "s")}" + (replacements > 0 ? $" + {replacements} replacement{(replacements == 1 ? "" : "s")}" : "") +
                                $"  ·  {all.Count(m => m.Enabled && m.Source is ModSource.Package or ModSource.Replace)} on" +
                                $"  ·  {Size(bytesUsed)}";

                // The placeholder shows only when the library has no mods at all; a search with no
                // hits is handled after the sections.
                if (all.Count == 0)
                {
                    var empty = new StackPanel { Spacing = 10, Margin = new Thickness(0, 70), HorizontalAlignment = HorizontalAlignment.Center };
                    empty.Children.Add(IconPath(Icons.Puzzle, 40, AccentHotBrush));
                    empty.Children.Add(new TextBlock { Text = "No mods yet", FontSize = 20, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
                    empty.Children.Add(new TextBlock { Text = "Add a .rb2mod file, or drop one on this window.", Opacity = 0.7, HorizontalAlignment = HorizontalAlignment.Center });
                    modList.Children.Add(empty);
                }

                var query = search.Text?.Trim() ?? "";
                int index = 0;
                // Keeps the mods whose name or author contains the search text, ignoring case; a
                // section with no match adds nothing, not even its heading.
                void Add(string section, IEnumerable<InstalledMod> mods)
                {
                    var matching = mods.Where(m =>
                        query.Length == 0 ||
                        m.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                        (m.Info?.Author?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)).ToList();
                    if (matching.Count == 0)
                        return;
                    if (section != null)
                    {
                        modList.Children.Add(new Border { Margin = new Thickness(6, 14, 0, 4), Child = Text(section, 10.5, MutedBrush, bold: true) });
                        // Each heading restarts the row index, so row striping begins afresh under
                        // it.
                        index = 0;
                    }
                    // index++ runs as AddRange enumerates, so rows are numbered in their sorted
                    // order.
                    modList.Children.AddRange(Sorted(matching).Select(mod => ModRow(mod, index++)));
                }

                Add(null, listed);
                Add("REPLACEMENTS", all.Where(m => m.Source == ModSource.Replace));
                Add("ENGINE WORKING FOLDERS", all.Where(m => m.Source == ModSource.WorkingFolder));

                // index is still 0 only when no section added a row, because a section resets it
                // only just before adding rows.
                if (query.Length > 0 && index == 0)
                    modList.Children.Add(new TextBlock { Text = "No mod matches \"" + query + "\".", Opacity = 0.6, Margin = new Thickness(14, 16) });
            }

            // The detail pane is rebuilt from the current selection on every rebuild; no selection
            // empties it.
            detailHost.Child = selected == null ? null : Detail(selected);
            rebuilding = false;
        }

        /// <summary>The installed list in the chosen order.</summary>
        private IEnumerable<InstalledMod> Sorted(IEnumerable<InstalledMod> mods)
        {
            // Smallest form ID across all the mod's packages; a mod with no forms gets
            // int.MaxValue and sorts after all others.
            int FirstId(InstalledMod mod) => mod.Packages.SelectMany(i => i.Forms).Select(l => l.Id).DefaultIfEmpty(int.MaxValue).Min();
            // The default order: lowest form ID, then name ignoring case.
            var ordered = mods.OrderBy(FirstId).ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase);
            // The clamp turns a selection index of -1 or one past the end into a valid choice.
            // OrderBy is stable, so the "first" orders keep the ID-then-name order inside each
            // group.
            return SortChoices[Math.Clamp(sortBox.SelectedIndex, 0, SortChoices.Length - 1)] switch
            {
                "Name" => mods.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ThenBy(FirstId),
                "Enabled first" => ordered.OrderByDescending(m => m.Enabled),
                "Disabled first" => ordered.OrderBy(m => m.Enabled),
                "Author" => mods.OrderBy(m => m.Info?.Author is { Length: > 0 } a ? a : "\uFFFF", StringComparer.OrdinalIgnoreCase).ThenBy(FirstId).ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase),
                _ => ordered,
            };
        }

        /// <summary>
        /// Below 1 GiB shows whole megabytes, from there one decimal of gigabytes: 524288000 bytes
        /// gives "500 MB", 1610612736 gives "1.5 GB".
        /// </summary>
        private static string Size(long bytes) => bytes < (1 << 30) ? $"{bytes / 1048576.0:0} MB" : $"{bytes / 1073741824.0:0.0} GB";

        /// <summary>One row of the installed list: checkbox, picture, name and what it does,
        /// then the form range, author and version. Owner of the right-click menu.</summary>
        private Control ModRow(InstalledMod mod, int index)
        {
            var row = ModRowGrid();
            row.MinHeight = 50;

            // Only Package and Replace mods can be switched on or off; working folders get a
            // folder icon in that column.
            if (mod.Source is ModSource.Package or ModSource.Replace)
            {
                var check = new CheckBox { IsChecked = mod.Enabled, IsEnabled = !gameRunning, MinWidth = 0, Padding = new Thickness(0) };
                ToolTip.SetTip(check, mod.Enabled ? "On: the game loads it" : "Off: the game doesn't load it");
                // Reports the box's new state; changes during a rebuild are skipped through the
                // rebuilding flag.
                check.IsCheckedChanged += (_, _) => { if (!rebuilding) SetEnabledClicked(mod, check.IsChecked == true); };
                AddCell(row, 0, check);
            }
            else
            {
                var work = IconPath(Icons.Folder, 15, MutedBrush);
                ToolTip.SetTip(work, "Engine working folder: the game always reads it");
                AddCell(row, 0, work);
            }

            AddCell(row, 1, Face(mod, 40));

            var left = new StackPanel { Spacing = 1, Opacity = mod.Enabled ? 1 : 0.5 };
            var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            line.Children.Add(new TextBlock { Text = mod.Name, FontSize = 14, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
            // The worst issue level among the character slots this mod owns.
            var worst = SlotsOf(mod).Select(s => s.Worst).Max();
            // The update badge is independent of the status badges below it.
            if (UpdateFor(mod) != null)
                line.Children.Add(Badge("Update", AccentHotBrush));
            // At most one status badge shows, in this priority: Broken, Same files, ID clash,
            // Check IDs; the two ID badges appear only on enabled mods.
            if (mod.Error != null)
                line.Children.Add(Badge("Broken", ErrorBrush));
            else if (ClashesOf(mod).Count > 0)
                line.Children.Add(Badge("Same files", ErrorBrush));
            else if (mod.Enabled && worst == IssueLevel.Error)
                line.Children.Add(Badge("ID clash", ErrorBrush));
            else if (mod.Enabled && worst == IssueLevel.Warning)
                line.Children.Add(Badge("Check IDs", WarningBrush));
            left.Children.Add(line);
            // The second line shows the error if there is one, else what a replacement swaps (or
            // that it holds no model file the game loads), else the file name.
            left.Children.Add(new TextBlock
            {
                Text = mod.Error ?? (mod.Replacement is { } swap ? (swap.Keys.Count > 0 ? "Replaces " + ReplaceMods.Describe(swap.Keys) : "No model file the game loads") : Path.GetFileName(mod.Path)),
                FontSize = 11.5,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = mod.Error == null ? MutedBrush : ErrorBrush
            });
            AddCell(row, 2, left);

            // One short label per package, joined by two spaces; a character package that edits a
            // retail one shows the ID it edits.
            var what = string.Join("  ", mod.Packages.Select(p => p.Kind switch
            {
                "character" when !p.RetailEdit => CharacterIds.Span(p),
                "character" => $"edits {p.Id}",
                "maps" => "stages",
                "replace" => "—",
                _ => "game files"
            }));
            AddCell(row, 3, Text(what, 13, (worst == IssueLevel.Error && mod.Enabled) ? ErrorBrush : null));
            AddCell(row, 4, Text(mod.Info?.Author is { Length: > 0 } a ? a : "—", 13, MutedBrush));
            AddCell(row, 5, Text(mod.Info?.Version is { Length: > 0 } v ? v : "—", 13, MutedBrush));

            // This local hides the field; this.selected below is the window's selection.
            var selected = mod == this.selected;
            var host = new Border
            {
                Child = row,
                Background = selected ? new SolidColorBrush(Color.FromArgb(100, 241, 84, 50)) : RowBrush(index),
                BorderBrush = selected ? AccentHotBrush : Brushes.Transparent,
                BorderThickness = new Thickness(3, 0, 0, 0),
                Cursor = new Cursor(StandardCursorType.Hand),
                Padding = new Thickness(0, 4)
            };
            // Hover colouring applies only to unselected rows, and rest keeps the striped
            // background so leaving the row restores it.
            if (!selected)
            {
                var rest = host.Background;
                host.PointerEntered += (_, _) => host.Background = new SolidColorBrush(Color.FromArgb(70, 255, 129, 90));
                host.PointerExited += (_, _) => host.Background = rest;
            }

            host.PointerPressed += (_, e) =>
            {
                // Clicks on the checkbox toggle it, they do not select the row.
                if (e.Source is Visual source && source.FindAncestorOfType<CheckBox>(true) != null)
                    return;
                if (e.GetCurrentPoint(host).Properties.IsRightButtonPressed)
                    return; // The right button opens the row's context menu.
                this.selected = mod;
                // A full rebuild moves the highlight and refreshes the detail pane.
                RebuildInstalled();
            };

            // The menu is built with the row, so its enabled states reflect gameRunning at rebuild
            // time; CheckRunning rebuilds when that changes.
            host.ContextMenu = RowMenu(mod);
            return host;
        }

        /// <summary>The columns of the installed list: check box, picture, name, IDs, author, version.
        /// The rows and the heading above them share it, so they line up.</summary>
        private static Grid ModRowGrid()
        {
            var grid = new Grid();
            // Fixed widths for the check box and picture columns; only the name column (star)
            // grows with the window.
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(44)));
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(52)));
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(110)));
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(120)));
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(70)));
            return grid;
        }

        /// <summary>Puts a control in one column of a row, centred in its height.</summary>
        private static void AddCell(Grid row, int column, Control cell)
        {
            cell.VerticalAlignment = VerticalAlignment.Center;
            // Columns 0 and 1 are centred in their fixed width; the text columns instead get a
            // 10-pixel gap on their right.
            if (column < 2)
                cell.HorizontalAlignment = HorizontalAlignment.Center;
            else
                cell.Margin = new Thickness(0, 0, 10, 0);
            Grid.SetColumn(cell, column);
            row.Children.Add(cell);
        }

        /// <summary>Right-click menu of one row. Only mod folders can be removed: the
        /// engine's own working folders are not the manager's to delete.</summary>
        private ContextMenu RowMenu(InstalledMod mod)
        {
            var items = new List<Control>();
            // Working folders get only "Show in Folder"; switching and removal are offered just
            // for Package and Replace mods.
            var movable = mod.Source is ModSource.Package or ModSource.Replace;
            if (movable)
                items.Add(MenuEntry(mod.Enabled ? "Turn Off" : "Turn On", mod.Enabled ? Icons.Close : Icons.Check, () => SetEnabledClicked(mod, !mod.Enabled), enabled: !gameRunning));
            items.Add(MenuEntry("Show in Folder", Icons.Folder, () => ShowInFolder(mod.Path)));
            if (movable)
            {
                items.Add(new Separator());
                items.Add(MenuEntry("Remove (keep a copy)", Icons.Trash, () => RemoveClicked(mod), enabled: !gameRunning));
                items.Add(MenuEntry("Delete", Icons.Trash, () => DeleteClicked(mod), enabled: !gameRunning, danger: true));
            }

            return new ContextMenu { ItemsSource = items };
        }

        private async Task DeleteClicked(InstalledMod mod)
        {
            // Without a game there is nothing to delete from.
            if (game == null)
                return;
            var body = new TextBlock { Text = mod.Name + " is deleted from the game and goes to the Recycle Bin.", TextWrapping = TextWrapping.Wrap, FontSize = 14, MaxWidth = 560 };
            if (!await ShowDialog("Delete Mod", body, "Delete", Icons.Trash, danger: true))
                return;
            // The game is captured before RunBusy, so the work uses the game that was set when the
            // user confirmed.
            var modGame = game;
            var done = await RunBusy("Deleting…", () =>
            {
                ModActions.Delete(modGame, mod);
                return "deleted";
            });
            // The selection is cleared before Refresh so the detail pane does not show the deleted
            // mod.
            if (selected == mod)
                selected = null;
            Refresh();
            // The status message appears only when RunBusy returns a non-null result; the list is
            // refreshed either way.
            if (done != null)
                SetStatus(mod.Name + " deleted (it is in the Recycle Bin).", MutedBrush);
        }

        /// <summary>A small outlined label.</summary>
        private static Border Badge(string text, IBrush brush) => new()
        {
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(6, 1),
            BorderBrush = brush,
            BorderThickness = new Thickness(0.8),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = text, FontSize = 10.5, Foreground = brush }
        };
    }
}
