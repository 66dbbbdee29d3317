/*
 * Builds the browse pane: a list of GameBanana mod rows, a footer that reflects loading, error and
 * empty states, and a detail panel for the selected mod. Nothing is patched in place. Every action
 * updates shared fields (browseMods, browseRb2, browseReplace, browseFiles, browseSelected,
 * browseProfile, browseImageIndex and the loading flags) and then calls RebuildBrowseList, which
 * redraws everything from them. SelectBrowse redraws once at once, then again when the mod's
 * profile arrives. BrowseRow and BrowseDetail only turn the current state into controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using RB2ModCore;

namespace RB2ModManager;

// Browse mods from GameBanana.
public sealed partial class MainWindow
{
  private void RebuildBrowseList()
  {
    // Clearing first makes each call a full rebuild, so any state that must survive a redraw has
    // to live in fields, not in the controls.
    browseList.Children.Clear();
    // Computed once per rebuild and used for both the row badges and the detail panel, so the two
    // always agree.
    HashSet<int> installed = InstalledFromBanana();
    bool showOther = browseOther.IsChecked == true;
    // Unless "show other" is ticked, mods whose files have been read and hold
    // nothing installable, and which aren't marked as replacements, are left out.
    List<GbMod> cards = browseMods.Where(m => showOther
      || !browseRb2.TryGetValue(m.Id, out List<string> rb2Mods)
      || rb2Mods.Count > 0
      || browseReplace.Contains(m.Id)).ToList();
    // Counts only the rows actually shown, so the index BrowseRow receives is the position in the
    // filtered list, not in browseMods.
    int card = 0;
    foreach (GbMod mod in cards)
    {
      browseList.Children.Add(BrowseRow(mod, card++, installed.Contains(mod.Id)));
    }
    // For example, with 12 mods loaded and 9 shown, hidden is 3; the empty-state message uses it.
    int hidden = browseMods.Count - cards.Count;

    StackPanel foot = new() { Spacing = 10, Margin = new Thickness(18), HorizontalAlignment = HorizontalAlignment.Center };
    // The footer states exclude each other in this order: an error wins over loading, and loading
    // wins over the empty-state message.
    if (browseError != null)
    {
      foot.Children.Add(new StackPanel
      {
        Orientation = Orientation.Horizontal,
        Spacing = 8,
        HorizontalAlignment = HorizontalAlignment.Center,
        Children =
        {
          IconPath(Icons.Warning, 16, WarningBrush),
          Text("Couldn't reach GameBanana: " + browseError, 13, WarningBrush)
        }
      });
      // The retry passes true only when no mod has been loaded yet, and false when some pages
      // already loaded.
      Button retry = SmallButton("Try again", Icons.Sync,
        (_, _) => LoadBrowse(browseMods.Count == 0));
      retry.HorizontalAlignment = HorizontalAlignment.Center;
      foot.Children.Add(retry);
    }
    else if (browseLoading)
    {
      foot.Children.Add(new StackPanel
      {
        Spacing = 8,
        Width = 260,
        Children =
        {
          Text("Reading GameBanana…", 13, MutedBrush),
          new ProgressBar { IsIndeterminate = true, Height = 4, Foreground = AccentBrush, Background = new SolidColorBrush(Color.FromArgb(50, 255, 255, 255)) }
        }
      });
    }
    else if (cards.Count == 0 && browseLoaded)
    {
      // Nothing to show once the list has loaded, said once below the list.
      foot.Children.Add(IconPath(Icons.Puzzle, 34, AccentHotBrush));
      foot.Children.Add(new TextBlock
      {
        Text = "No mod for the Mod Manager here yet",
        FontSize = 17,
        FontWeight = FontWeight.SemiBold,
        HorizontalAlignment = HorizontalAlignment.Center
      });
      // With hidden 1 this reads "1 mod the Mod Manager can't install…", with 3 it reads "3
      // mods…". With none hidden, it explains which uploads appear instead.
      foot.Children.Add(new TextBlock
      {
        Text = hidden > 0
          ? hidden + " mod" + (hidden == 1 ? "" : "s") + " the Mod Manager can't install: tick \"Show mods the Mod Manager can't install\" to see them."
          : "Mods posted as .rb2mod or as model files (inside a .zip, .7z or .rar) show here.",
        Opacity = 0.65,
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Center,
        MaxWidth = 460
      });
    }
    // "Load more" appears only when idle, error-free, not complete and with at least one mod
    // loaded. It can therefore sit under the empty-state message when every loaded mod was
    // filtered out.
    if (!browseLoading && browseError == null && !browseComplete && browseMods.Count > 0)
    {
      Button more = SmallButton("Load more", Icons.Download,
        (_, _) => LoadBrowse(false));
      more.HorizontalAlignment = HorizontalAlignment.Center;
      foot.Children.Add(more);
    }
    // Skipping an empty footer avoids a blank padded panel at the end of a fully loaded list.
    if (foot.Children.Count > 0)
    {
      browseList.Children.Add(foot);
    }

    // The detail pane is rebuilt on every list rebuild, so its badges, picture and files follow
    // the same state. No selection empties the pane.
    browseDetail.Child = browseSelected == null ? null : BrowseDetail(browseSelected, installed.Contains(browseSelected.Id));
  }

// One browse result. "index" is within the shown list.
  private Control BrowseRow(GbMod mod, int index, bool installed)
  {
    // The first column is 126 wide because the 100-wide thumbnail has margins of 14 and 12. The
    // text takes the rest, and the stats take what they need.
    Grid grid = new() { MinHeight = 66 };
    grid.ColumnDefinitions.Add(new(new GridLength(126)));
    grid.ColumnDefinitions.Add(new(GridLength.Star));
    grid.ColumnDefinitions.Add(new(GridLength.Auto));

    Border thumbFrame = new()
    {
      Width = 100,
      Height = 56,
      CornerRadius = new(6),
      ClipToBounds = true,
      Background = PictureBackground(),
      Margin = new(14, 0, 12, 0)
    };
    // The first image is the thumbnail. A mod with no images keeps just the placeholder
    // background.
    GbImage picture = mod.Images.FirstOrDefault();
    if (picture != null)
    {
      thumbFrame.Child = WebImage(picture.Small, 200, Stretch.UniformToFill);
    }
    grid.Children.Add(thumbFrame);

    // A mod whose files have been read and hold nothing installable, and which
    // isn't a replacement, is dimmed; the badge says what opening it would be.
    bool nothingToInstall = browseRb2.TryGetValue(mod.Id, out List<string> rb2Mods) && rb2Mods.Count == 0 && !browseReplace.Contains(mod.Id);

    StackPanel info = new() { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Opacity = nothingToInstall ? 0.55 : 1 };
    StackPanel nameLine = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
    nameLine.Children.Add(new TextBlock
    {
      Text = mod.Name,
      FontSize = 14,
      FontWeight = FontWeight.SemiBold,
      TextTrimming = TextTrimming.CharacterEllipsis,
      VerticalAlignment = VerticalAlignment.Center
    });
    // Badges are checked in order. Installed beats everything. A null rb2Mods (no entry yet in
    // browseRb2) shows "Checking…". After that come installable content, replacement, and finally
    // "Other setup".
    if (installed)
    {
      nameLine.Children.Add(Badge("Installed", SuccessBrush));
    }
    else if (rb2Mods == null)
    {
      nameLine.Children.Add(Badge("Checking…", MutedBrush));
    }
    else if (rb2Mods.Count > 0)
    {
      nameLine.Children.Add(Badge("Ready to install", AccentHotBrush));
    }
    else if (browseReplace.Contains(mod.Id))
    {
      nameLine.Children.Add(Badge("Replacement", WarningBrush));
    }
    else
    {
      nameLine.Children.Add(Badge("Other setup", MutedBrush));
    }
    info.Children.Add(nameLine);
    info.Children.Add(new TextBlock
    {
      Text = "by " + mod.Submitter + "  ·  " + mod.Category + "  ·  updated " + Ago(mod.Modified),
      FontSize = 12,
      Foreground = MutedBrush,
      TextTrimming = TextTrimming.CharacterEllipsis
    });
    Grid.SetColumn(info, 1);
    grid.Children.Add(info);

    // Likes and views.
    TextBlock stats = Text($"♥ {mod.Likes}    {Compact(mod.Views)} views", 12, MutedBrush);
    stats.Margin = new(8, 0, 16, 0);
    Grid.SetColumn(stats, 2);
    grid.Children.Add(stats);

    // Matching by Id, not by reference, keeps a row highlighted even if it is a different GbMod
    // instance with the same Id.
    bool selected = mod.Id == browseSelected?.Id;
    Border host = new()
    {
      Child = grid,
      Background = selected ? new SolidColorBrush(Color.FromArgb(100, 241, 84, 50)) : RowBrush(index),
      BorderBrush = selected ? AccentHotBrush : Brushes.Transparent,
      BorderThickness = new(3, 0, 0, 0),
      Padding = new Thickness(0, 5),
      Cursor = new(StandardCursorType.Hand)
    };
    // Hover colours are wired only on unselected rows, so the selected highlight never changes.
    // The captured rest brush restores the row's own background when the pointer leaves.
    if (!selected)
    {
      IBrush rest = host.Background;
      host.PointerEntered += (_, _) => host.Background = new SolidColorBrush(Color.FromArgb(70, 255, 129, 90));
      host.PointerExited += (_, _) => host.Background = rest;
    }
    // SelectBrowse's task is not awaited, so the handler returns at once while the profile loads.
    host.PointerPressed += (_, _) => SelectBrowse(mod);
    return host;
  }

  private async Task SelectBrowse(GbMod mod)
  {
    // The selection is set and the old profile cleared before the await. The first redraw then
    // shows the detail with cached files or "Reading…" and no download count.
    browseSelected = mod;
    browseProfile = null;
    RebuildBrowseList();
    try
    {
      GbProfile profile = await banana.Profile(mod.Id);
      // If another mod was selected while this request ran, the result is dropped, and neither the
      // profile nor the file cache is updated, so a slow reply can't overwrite a newer selection.
      if (browseSelected?.Id != mod.Id)
      {
        return;
      }
      browseProfile = profile;
      // Files are cached by mod id, so reopening this mod shows them before a new profile arrives.
      browseFiles[mod.Id] = profile.Files;
    }
    catch (Exception e) when (e is HttpRequestException
      || e is TaskCanceledException || e is InvalidDataException || e is JsonException)
    {
      // Only network, cancellation or timeout, invalid-data and JSON errors are handled here, and
      // they are reported in the status bar. Any other exception leaves the method.
      SetStatus("Couldn't read " + mod.Name + " on GameBanana: " + e.Message, WarningBrush);
      // Files already listed for the mod stay; otherwise the pane says "No files." instead of "Reading…".
      browseFiles.TryAdd(mod.Id, []);
    }
    // Runs after both success and a handled failure. A stale selection returns earlier and skips
    // it.
    RebuildBrowseList();
  }

  private Control BrowseDetail(GbMod mod, bool installed)
  {
    StackPanel stack = new() { Spacing = 10 };

    Border cover = new()
    {
      Height = 205,
      CornerRadius = new(8),
      ClipToBounds = true,
      Background = PictureBackground()
    };
    // The chosen picture large, with a strip of small ones below when there are several.
    IReadOnlyList<GbImage> images = mod.Images;
    // The stored index defaults to 0 and is clamped to the image count. For example, 5 with 3
    // images becomes 2. With no images the upper bound is 0, and images[picked] is only read when
    // Count > 0.
    int picked = Math.Clamp(browseImageIndex.GetValueOrDefault(mod.Id), 0, Math.Max(0, images.Count - 1));
    if (images.Count > 0)
    {
      cover.Child = WebImage(images[picked].Medium, 0, Stretch.Uniform);
    }
    stack.Children.Add(cover);

    if (images.Count > 1)
    {
      StackPanel strip = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
      // At most the first 8 thumbnails are shown, so only those can be picked from this strip.
      for (int index = 0; index < images.Count && index < 8; index++)
      {
        // A for-loop variable is shared across iterations, so the handler captures this
        // per-iteration copy. Capturing index would make every thumbnail store the final value.
        int thumbIndex = index;
        Border thumb = new()
        {
          Width = 40,
          Height = 24,
          CornerRadius = new(4),
          ClipToBounds = true,
          Background = PictureBackground(),
          BorderBrush = index == picked ? AccentHotBrush : Brushes.Transparent,
          BorderThickness = new(1.2),
          Child = WebImage(images[index].Small, 80, Stretch.UniformToFill),
          Cursor = new(StandardCursorType.Hand)
        };
        thumb.PointerPressed += (_, _) =>
        {
          // Storing the choice per mod id keeps each mod's picture when the user returns to it.
          // The rebuild moves the highlight border.
          browseImageIndex[mod.Id] = thumbIndex;
          RebuildBrowseList();
        };
        strip.Children.Add(thumb);
      }
      stack.Children.Add(strip);
    }

    stack.Children.Add(new TextBlock
    {
      Text = mod.Name,
      FontSize = 19,
      FontWeight = FontWeight.SemiBold,
      TextWrapping = TextWrapping.Wrap
    });
    List<string> subtitle = ["by " + mod.Submitter, mod.Category];
    if (mod.Version.Length > 0)
    {
      subtitle.Add("version " + mod.Version);
    }
    // The download count shows only when the loaded profile belongs to this mod, not to an earlier
    // selection.
    if (browseProfile?.Mod.Id == mod.Id)
    {
      subtitle.Add(Compact(browseProfile.Downloads) + " downloads");
    }
    stack.Children.Add(Text(string.Join("  ·  ", subtitle), 12.5, MutedBrush));
    if (installed)
    {
      stack.Children.Add(new StackPanel
      {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        Children =
        {
          IconPath(Icons.Check, 14, SuccessBrush),
          Text("Installed", 13, SuccessBrush)
        }
      });
    }

    // Each file gets its own card, newest first.
    stack.Children.Add(new TextBlock { Text = "FILES", FontSize = 11, LetterSpacing = 1.5, FontWeight = FontWeight.SemiBold, Foreground = AccentHotBrush, Margin = new(0, 4, 0, 0) });
    // Null means no file list yet, so it shows "Reading…". An empty list means it was fetched
    // empty or set empty after a failed read.
    List<GbFile> files = browseFiles.GetValueOrDefault(mod.Id);
    if (files == null)
    {
      stack.Children.Add(Text("Reading…", 12, MutedBrush));
    }
    else if (files.Count == 0)
    {
      stack.Children.Add(Text("No files.", 12, MutedBrush));
    }
    else
    {
      foreach (GbFile file in files.OrderByDescending(f => f.Added))
      {
        stack.Children.Add(FileCard(mod, file));
      }
    }

    if (browseProfile?.Mod.Id == mod.Id && browseProfile.Text.Length > 0)
    {
      stack.Children.Add(new TextBlock { Text = "ABOUT", FontSize = 11, LetterSpacing = 1.5, FontWeight = FontWeight.SemiBold, Foreground = AccentHotBrush, Margin = new(0, 4, 0, 0) });
      // Long descriptions are cut to their first 2400 characters plus an ellipsis. A
      // 3000-character text shows 2400.
      string about = browseProfile.Text.Length > 2400 ? browseProfile.Text.Substring(0, 2400) + "…" : browseProfile.Text;
      stack.Children.Add(new TextBlock { Text = about, FontSize = 12.5, Opacity = 0.82, TextWrapping = TextWrapping.Wrap });
    }

    Button openPage = SmallButton("Open on GameBanana", Icons.Info,
      (_, _) => OpenUrl(mod.Url));
    openPage.Margin = new(0, 4, 0, 0);
    stack.Children.Add(openPage);

    // The padded stack sits inside a ScrollViewer, so long file lists and descriptions scroll
    // within the rounded panel.
    return new Border
    {
      Background = PanelBrush,
      BorderBrush = PanelBorderBrush,
      BorderThickness = new(.65),
      CornerRadius = new(12),
      Child = new ScrollViewer { Content = new Border { Padding = new(14), Child = stack } }
    };
  }
}
