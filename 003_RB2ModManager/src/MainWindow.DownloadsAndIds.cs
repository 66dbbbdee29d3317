/*
 * Builds the GameBanana side of the main window and the IDs page. FileCard decides from a file's
 * flags and its cached archive listing whether it can be installed. On a cache miss it starts
 * CheckInside, which fills the `inside` dictionary and calls RebuildBrowseList so the list can be
 * drawn again with the answer. Install clicks go through InstallFromBanana, which gets a temporary
 * file from DownloadWithProgress, hands it to InstallFiles or InstallArchive, then deletes it.
 * WebImage caches decoded bitmaps by URL in `webImages`, and RebuildIds fills the shared `idRows`
 * panel using ModSlots and SameId over `map`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using RB2ModCore;

namespace RB2ModManager;

public sealed partial class MainWindow : Window
{
    /// <summary>One file in a mod's GameBanana file list.</summary>
    private Control FileCard(GbMod mod, GbFile file)
    {
        // The text takes the remaining width and the second column sizes to the Install button,
        // which is only added when the file can be installed.
        Grid row = new();
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        StackPanel text = new() { Spacing = 2 };
        text.Children.Add(new TextBlock
        {
            Text = file.Name, FontSize = 13, FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // With Version "1.2" the line ends in "  ·  v1.2"; an empty version adds nothing.
        text.Children.Add(Text(
            $"{Size(file.Size)}  ·  {file.Added.LocalDateTime:yyyy-MM-dd}" +
            (file.Version.Length > 0 ? $"  ·  v{file.Version}" : ""),
            11.5, MutedBrush));

        // The virus flag is checked first, so a flagged file never gets an Install button, even if
        // it is a .rb2mod or an archive.
        bool installBtn = false;
        if (!file.Clean)
            text.Children.Add(Text("GameBanana's virus check flagged this file.", 11.5, ErrorBrush));
        else if (file.IsRb2Mod)
        {
            installBtn = true;
            text.Children.Add(Text("A .rb2mod", 11.5, SuccessBrush));
        }
        else if (file.IsArchive)
        {
            // Null means the contents are not known yet; an empty list means they were looked up,
            // or the look-up failed.
            List<string>? cached = InsideCache(file);
            // Keeps only .rb2mod entries, cut to the part after the last '/', so
            // "pack/chars/A.rb2mod" becomes "A.rb2mod". It is null when `cached` is null, which is
            // why the next branch uses `!`.
            List<string>? packaged = cached?.Where(f => f.EndsWith(".rb2mod", StringComparison.OrdinalIgnoreCase))
                                       .Select(f => f.Split('/', StringSplitOptions.None)[^1]).ToList();
            if (cached == null)
            {
                text.Children.Add(Text("Checking what's inside…", 11.5, MutedBrush));
                // This is not awaited. CheckInside ignores ids already in `insideAsked`, so
                // redrawing the card while it waits does not start a second look-up.
                _ = CheckInside(file);
            }
            else if (packaged!.Count > 0)
            {
                installBtn = true;
                text.Children.Add(Text("Has " + string.Join(", ", packaged), 11.5, SuccessBrush));
            }
            else if (ReplaceMods.HasAssets(cached))
            {
                installBtn = true;
                text.Children.Add(Text("Replacement mod: takes the place of game models, in its own folder " +
                                               "(the game's files stay as they are).", 11.5, WarningBrush));
            }
            else if (cached.Any(ReplaceMods.IsRawPs3))
                text.Children.Add(Text("Old PS3 files (.spr / .ioram / .vram): the PC port can't load them.", 11.5, MutedBrush));
            else
                text.Children.Add(Text("Nothing the Mod Manager can install.", 11.5, MutedBrush));
        }
        else
        {
            text.Children.Add(Text("Not a .rb2mod.", 11.5, MutedBrush));
        }
        if (file.Description.Length > 0)
            text.Children.Add(new TextBlock { Text = file.Description, FontSize = 11.5, Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
        row.Children.Add(text);

        if (installBtn)
        {
            Button install = DialogButton("Install", Icons.Download, primary: true);
            install.MinWidth = 100;
            install.Height = 32;
            install.VerticalAlignment = VerticalAlignment.Center;
            // This state is fixed when the card is built; InstallFromBanana checks
            // game.GameRunning() again before downloading.
            install.IsEnabled = !gameRunning;
            install.Margin = new Thickness(8, 0, 0, 0);
            install.Click += (_, _) => InstallFromBanana(mod, file);
            Grid.SetColumn(install, 1);
            row.Children.Add(install);
        }

        return new Border
        {
            Child = row, Padding = new Thickness(10, 8), CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.FromArgb(120, 0, 0, 0))
        };
    }

    private List<string>? InsideCache(GbFile file) => inside.GetValueOrDefault(file.Id);

    private async Task CheckInside(GbFile file)
    {
        // HashSet.Add returns false for an id already present, so each file id is looked up at
        // most once while it stays in `insideAsked`.
        if (!insideAsked.Add(file.Id))
            return;
        try
        {
            inside[file.Id] = [.. await banana.ArchiveContents(file.Id)];
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // On failure an empty list is stored, and the id stays marked as asked. The card then
            // shows the archive as having no entries instead of waiting forever.
            inside[file.Id] = [];
        }
        // Cards drawn while the look-up was running still show "Checking…" until the list is
        // rebuilt.
        RebuildBrowseList();
    }

    /// <summary>Downloads a GameBanana file (with progress) and installs it. Returns the characters added.</summary>
    private async Task<int> InstallFromBanana(GbMod mod, GbFile file, IReadOnlyCollection<InstalledMod>? replacing = null, bool ask = true)
    {
        if (game == null)
        {
            SetStatus("Choose the game folder first.", WarningBrush);
            return 0;
        }
        if (game.GameRunning())
        {
            await ShowMessage("Close the game first", "The game is using the mods: close it, then install.");
            return 0;
        }
        // Null covers both a cancel and a failure; DownloadWithProgress has already told the user,
        // so this returns quietly.
        string? download = await DownloadWithProgress(file);
        if (download == null)
            return 0;
        int added;
        try
        {
            // A .rb2mod is installed as a file as is. Any other file goes through InstallArchive,
            // with a folder name taken from the mod's name. The (mod, file) pair is passed along
            // as the source.
            added = file.IsRb2Mod
                ? await InstallFiles([download], (mod, file), replacing, ask)
                : await InstallArchive(download, ReplaceMods.FolderName(mod.Name), (mod, file), null, replacing, ask);
        }
        finally
        {
            // The temporary download is removed whether the install returned or threw. Delete
            // errors are swallowed so they cannot replace the install's own result or exception.
            try { File.Delete(download); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        RebuildBrowseList();
        if (added > 0)
            SetStatus($"{mod.Name} installed from GameBanana.", SuccessBrush);
        return added;
    }

    /// <summary>Downloads a file from GameBanana with a cancellable progress overlay; local path, or null.</summary>
    private async Task<string?> DownloadWithProgress(GbFile file)
    {
        if (game == null)
            return null;
        CancellationTokenSource cancel = new();
        TextBlock heading = new()
        {
            Text = $"Downloading {file.Name}…", FontSize = 15, FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        ProgressBar bar = new()
        {
            Minimum = 0, Maximum = 1, Height = 6, Foreground = AccentBrush,
            Background = new SolidColorBrush(Color.FromArgb(50, 255, 255, 255))
        };
        TextBlock detail = Text(Size(file.Size), 12, MutedBrush);
        Button button = DialogButton("Cancel", null, false);
        button.HorizontalAlignment = HorizontalAlignment.Right;
        button.Click += (_, _) => cancel.Cancel();

        overlay.Children.Clear();
        overlay.Children.Add(new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Width = 460, Background = new SolidColorBrush(Color.FromArgb(255, 25, 9, 14)),
            BorderBrush = new SolidColorBrush(App.PanelBorder), BorderThickness = new Thickness(0.65),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(24, 20),
            Child = new StackPanel { Spacing = 12, Children = { heading, bar, detail, button } }
        });
        overlay.IsVisible = true;

        string? failure = null;
        string? download = null;
        try
        {
            // The progress value is the fraction done, matching the bar's 0–1 range. At p = 0.25
            // of a 4,000,000-byte file, the detail shows Size(1000000) of Size(4000000).
            // Progress<T> runs the callback on the context captured here, so the controls are
            // updated from the UI thread.
            download = await banana.Download(file, ModDownloads.Folder(game),
                new Progress<double>(p =>
                {
                    bar.Value = p;
                    detail.Text = $"{Size((long)(file.Size * p))} of {Size(file.Size)}";
                }), cancel.Token);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // An empty string marks a user cancel: it gives a status line instead of a message
            // box. Null means success.
            failure = "";
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidDataException
                                       or IOException or UnauthorizedAccessException)
        {
            failure = e is TaskCanceledException ? "GameBanana took too long to answer." : e.Message;
        }
        overlay.IsVisible = false;
        overlay.Children.Clear();
        if (failure != null)
        {
            if (failure.Length > 0)
                await ShowMessage("Not downloaded", failure);
            else
                SetStatus("Download cancelled.", MutedBrush);
            return null;
        }
        return download;
    }

    private Image WebImage(string url, int decodeWidth, Stretch stretch)
    {
        Image image = new() { Stretch = stretch };
        // On a hit the source is set before returning; on a miss an empty Image is returned and
        // filled in later.
        if (webImages.TryGetValue(url, out Bitmap? bitmap))
        {
            image.Source = bitmap;
            return image;
        }
        _ = LoadWebImage();
        return image;

        async Task LoadWebImage()
        {
            try
            {
                byte[] data = await banana.Image(url);
                // Nothing is cached for empty data, so a later call for the same URL tries again.
                if (data.Length == 0)
                    return;
                using MemoryStream stream = new(data);
                // A decodeWidth above 0 decodes scaled to that width; 0 or less decodes at full
                // size.
                Bitmap loaded = decodeWidth > 0 ? Bitmap.DecodeToWidth(stream, decodeWidth) : new Bitmap(stream);
                webImages[url] = loaded;
                image.Source = loaded;
            }
            catch (Exception e) when (e is HttpRequestException or InvalidDataException or IOException or TaskCanceledException)
            {
                // Leave the placeholder.
            }
        }
    }

    private static string Ago(DateTimeOffset time)
    {
        // MinValue stands for an unknown date.
        if (time == DateTimeOffset.MinValue)
            return "—";
        TimeSpan span = DateTimeOffset.Now - time;
        if (span.TotalDays < 1)
            return "today";
        if (span.TotalDays < 2)
            return "yesterday";
        // For example, 45 days gives 45/30 = 1, so "1 month ago"; 364 days gives "12 months ago";
        // 400 days gives "1 year ago".
        if (span.TotalDays < 31)
            return $"{(int)span.TotalDays} days ago";
        if (span.TotalDays < 365)
            return $"{(int)(span.TotalDays / 30)} month{((int)(span.TotalDays / 30) == 1 ? "" : "s")} ago";
        return $"{(int)(span.TotalDays / 365)} year{((int)(span.TotalDays / 365) == 1 ? "" : "s")} ago";
    }

    /// <summary>
    /// 999 stays "999", 1000 gives "1k", 1500 gives "1.5k", and 12345 gives "12.3k". The decimal
    /// separator follows the current culture.
    /// </summary>
    private static string Compact(int value) => value >= 1000 ? $"{value / 1000.0:0.#}k" : value.ToString();

    private Control BuildIdsPage()
    {
        Grid page = new();
        page.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        page.RowDefinitions.Add(new RowDefinition(GridLength.Star));

        Grid bar = new() { Margin = new Thickness(0, 0, 0, 12) };
        bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        bar.Children.Add(new StackPanel
        {
            Spacing = 3, VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                idSummary,
                new TextBlock { Text = "IDs 0–100 and the Raging Blast 1 roster (120–192) belong to the game: " +
                                       "mods never get them.", FontSize = 12, Foreground = MutedBrush,
                                       TextWrapping = TextWrapping.Wrap }
            }
        });
        // Kept in a field because RebuildIds toggles it with `!`, so this page must be built
        // before RebuildIds runs.
        organizeButton = PrimaryButton("Organize All IDs", Icons.Hash, (_, _) => OrganizeClicked());
        organizeButton.Height = 44;
        organizeButton.Margin = new Thickness(16, 0, 0, 0);
        ToolTip.SetTip(organizeButton, "Gives every mod character its own IDs, in order from 101, skipping the game's.");
        Grid.SetColumn(organizeButton, 1);
        bar.Children.Add(organizeButton);
        page.Children.Add(bar);

        Border listBox = new()
        {
            Background = PanelBrush, BorderBrush = PanelBorderBrush, BorderThickness = new Thickness(0.65),
            CornerRadius = new CornerRadius(12), ClipToBounds = true,
            Child = new ScrollViewer { Content = idRows }
        };
        Grid.SetRow(listBox, 1);
        page.Children.Add(listBox);
        return page;
    }

    /// <summary>The characters the mods add: every slot not from the game.</summary>
    private List<CharacterSlot> ModSlots() => map!.Where(s => !s.FromGame).ToList();

    /// <summary>Every other character that uses one of this character's IDs.</summary>
    private List<CharacterSlot> SameId(CharacterSlot slot)
    {
        // All form IDs of this character are gathered, and any other slot in `map` with at least
        // one of them is returned. That includes game slots, since `map` is not filtered here. The
        // slot itself is skipped by reference.
        HashSet<int> ids = slot.Package.Forms.Select(f => f.Id).ToHashSet();
        return map!.Where(o => o != slot && o.Package.Forms.Any(f => ids.Contains(f.Id))).ToList();
    }

    private void RebuildIds()
    {
        idRows.Children.Clear();
        // Organize is only possible when the game is not running and a library is loaded.
        organizeButton!.IsEnabled = !gameRunning && library != null;
        // Without a library the rows stay empty and `idSummary` keeps its old text.
        if (library == null)
            return;
        List<CharacterSlot> mods = ModSlots();
        // This counts characters, not pairs. Two mods sharing ID 105 give 2, and a mod sharing
        // only with a game slot gives 1.
        int clashes = mods.Count(s => SameId(s).Count > 0);
        idSummary.Text = mods.Count == 0
            ? "No mod characters installed."
            : $"{mods.Count} mod character{(mods.Count == 1 ? "" : "s")}  ·  " +
              (clashes == 0 ? "every ID is its own" : $"{clashes} share an ID");
        idSummary.Foreground = clashes > 0 ? ErrorBrush : Brushes.White;
        int index = 0;
        foreach (CharacterSlot slot in mods)
            idRows.Children.Add(SlotRow(slot, index++));
        if (mods.Count == 0)
            idRows.Children.Add(new TextBlock
            {
                Text = "Characters from .rb2mod files show here with their IDs.",
                Opacity = 0.6, Margin = new Thickness(18), HorizontalAlignment = HorizontalAlignment.Center
            });
    }
}
