/*
 * Builds the window's buttons and runs mod installs from GameBanana, whether they come from a
 * clicked one-click link, an archive or an update. Archives are unpacked into a throwaway work
 * folder. They are first tried as .rb2mod packages and otherwise scanned as model replacements,
 * and each outcome goes to its own install routine. CheckUpdates fills the shared `updates` list,
 * which PendingUpdates counts and ShowUpdatesButton reflects. UpdateOne installs a newer file and
 * then drops every lead that pointed at it. The `checkingUpdates`, `gameRunning` and `game` fields
 * decide which buttons are enabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using RB2ModCore;

namespace RB2ModManager;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Large call-to-action button filled with a left-to-right three-stop gradient.
    /// </summary>
    private static Button PrimaryButton(string text, Geometry icon, EventHandler<RoutedEventArgs> click)
    {
        var fill = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0.0, 0.5, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1.0, 0.5, RelativeUnit.Relative),
        };
        fill.GradientStops.Add(new GradientStop(Color.FromArgb(255, 187, 40, 32), 0));
        fill.GradientStops.Add(new GradientStop(Color.FromArgb(255, 244, 77, 42), 0.55));
        fill.GradientStops.Add(new GradientStop(Color.FromArgb(255, 255, 126, 61), 1));
        var button = new Button
        {
            Content = ButtonContent(icon, text, 16),
            Height = 42,
            Padding = new Thickness(18, 8),
            Background = fill,
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(10),
            FontWeight = FontWeight.SemiBold,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        // The pointer-over and pressed background resources are set to the same gradient so the
        // theme's own hover and press brushes don't replace it.
        button.Resources["ButtonBackgroundPointerOver"] = fill;
        button.Resources["ButtonBackgroundPressed"] = fill;
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Compact toolbar button with a translucent dark fill and a thin border; ShowUpdatesButton
    /// restores these exact brush and thickness values when no update is pending.
    /// </summary>
    private static Button SmallButton(string text, Geometry icon, EventHandler<RoutedEventArgs> click)
    {
        var button = new Button
        {
            Content = ButtonContent(icon, text, 13),
            Height = 32,
            Padding = new Thickness(10, 4),
            FontSize = 12.5,
            Background = new SolidColorBrush(Color.FromArgb(200, 44, 22, 27)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(60, 255, 129, 90)),
            BorderThickness = new Thickness(0.65),
            CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Center,
        };
        button.Click += click;
        return button;
    }

    private static Button DialogButton(string text, Geometry icon, bool primary, bool danger = false)
    {
        // Danger wins over primary: danger with primary false still gives the dark red fill, but
        // the hover brush below is only set for primary buttons, so such a button keeps the
        // theme's hover look and a 1-pixel border.
        var background = new SolidColorBrush(
            danger ? Color.FromArgb(255, 150, 34, 30)
            : primary ? App.Accent
            : Color.FromArgb(255, 48, 19, 25));
        var button = new Button
        {
            Content = ButtonContent(icon, text, 15),
            MinWidth = 130,
            Height = 36,
            CornerRadius = new CornerRadius(6),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Background = background,
            Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromArgb(120, 0xF1, 0x54, 0x32)),
            BorderThickness = new Thickness(primary ? 0 : 1),
            FontWeight = primary ? FontWeight.SemiBold : FontWeight.Normal,
        };
        if (primary)
        {
            var hover = new SolidColorBrush(danger
                ? Color.FromArgb(255, 180, 44, 38) : App.AccentHot);
            button.Resources["ButtonBackgroundPointerOver"] = hover;
            button.Resources["ButtonBackgroundPressed"] = background;
        }
        return button;
    }

    /// <summary>
    /// Registers the one-click link handler only when no game folder was given through
    /// Program.GameFolder and a valid install is found from the application's own folder; listening
    /// for links happens in every case.
    /// </summary>
    private void StartOneClick()
    {
        if (Program.GameFolder is null)
        {
            var found = GameInstall.Find(AppContext.BaseDirectory);
            if (found is not null && found.Valid)
            {
                OneClick.Register();
            }
        }
        OneClick.Listen(link => OneClickInstall(link), closing.Token);
        // Cancelling the shared token on close ends the link listener together with the window.
        Closed += (_, _) => closing.Cancel();
    }

    private async Task OneClickInstall(string link)
    {
        // The window is restored and brought forward so the messages and prompts below are seen
        // when a link arrives while it is in the background.
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();

        if (game is null)
        {
            await ShowMessage("Choose the game folder first",
                "The Mod Manager needs the Raging Blast 2 folder to install mods.");
            return;
        }

        var target = OneClick.Parse(link);
        if (target is null)
        {
            await ShowMessage("Not a mod link", "This link isn't a GameBanana mod download:\n" + link);
            return;
        }

        SetStatus("Reading the mod on GameBanana…", MutedBrush);
        GbProfile profile;
        try
        {
            // The mod profile is fetched fresh so the file id from the link can be checked against
            // the files GameBanana lists now.
            profile = await banana.Profile(target.Value.Mod);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
            or InvalidDataException or JsonException)
        {
            await ShowMessage("Not installed", "Couldn't read the mod on GameBanana: " + e.Message);
            return;
        }

        // A link names one file of the mod; if it was removed from the mod's file list since,
        // nothing is installed.
        var file = profile.Files.FirstOrDefault(f => f.Id == target.Value.File);
        if (file is null)
        {
            await ShowMessage("Not installed",
                $"{profile.Mod.Name} has no file {target.Value.File} any more on GameBanana.");
            return;
        }
        if (!file.Clean)
        {
            await ShowMessage("Not installed",
                $"GameBanana's virus check flagged {file.Name}.");
            return;
        }

        // Nothing installed is replaced: a clicked link isn't a request to
        // delete what's there.
        int added = await InstallFromBanana(profile.Mod, file, null, ask: true);
        // The page only switches to the installed list when at least one mod was actually added.
        if (added > 0)
        {
            ShowPage("installed");
        }
    }

    /// <summary>
    /// Maps each replacement mod's path to the other replacement mods it shares game files with;
    /// with no library it is an empty case-insensitive map, so later lookups find nothing.
    /// </summary>
    private void ReadReplaceClashes() =>
        replaceClashes = library is null
            ? new(StringComparer.OrdinalIgnoreCase)
            : ReplaceMods.Clashes(library.Mods.Where(m => m.Replacement != null).Select(m => m.Replacement!));

    /// <summary>
    /// Mods that aren't replacements get an empty list even if their path happens to be in the map.
    /// </summary>
    private List<(ReplaceMod Other, List<string> Shared)> ClashesOf(InstalledMod mod) =>
        mod.Replacement != null && replaceClashes.TryGetValue(mod.Path, out var found) ? found : [];

    // GameBanana doesn't say whether an archive holds anything the game loads;
    // reading its file list costs a request per file.
    private async Task<bool> ReplaceInstallable(GbFile file)
    {
        // Only archives can have their file list read, so any other file counts as not
        // installable.
        if (!file.IsArchive)
        {
            return false;
        }
        try
        {
            return ReplaceMods.HasAssets(await banana.ArchiveContents(file.Id));
        }
        catch (HttpRequestException)
        {
            // A network failure here counts as not installable rather than stopping the whole
            // update check.
            return false;
        }
    }

    private async Task<int> InstallArchive(string archive, string name,
        (GbMod Mod, GbFile File)? source = null,
        IReadOnlyCollection<string>? replacing = null,
        IReadOnlyCollection<InstalledMod>? replacingPackages = null,
        bool ask = true)
    {
        if (game is null)
        {
            return 0;
        }

        // The work folder name is "x" followed by the first 12 hex digits of a new GUID, 13
        // characters in all, so concurrent installs don't share a folder.
        string work = Path.Combine(ModDownloads.Folder(game),
            ("x" + Guid.NewGuid().ToString("N"))[..13]);
        try
        {
            // The archive's format is only known once the .rb2mod extraction
            // has failed on it.
            List<string>? packages = null;
            ReplaceScan? scan = null;
            // A null result from RunBusy ends the install with nothing added; the lambda returns
            // an empty string on both successful paths.
            if (await RunBusy("Opening the archive…", () =>
            {
                try
                {
                    // If the archive holds .rb2mod packages, `packages` is set and the replacement
                    // scan is skipped; an InvalidDataException falls through to a full extraction.
                    packages = ModDownloads.ExtractRb2Mods(archive, Path.Combine(work, "rb2mod"));
                    return "";
                }
                catch (InvalidDataException)
                {
                }
                ReplaceMods.ExtractAll(archive, Path.Combine(work, "all"));
                // `scan` is only assigned on this path, which is why the `scan!` below is reached
                // only when `packages` stayed null.
                scan = ReplaceMods.Scan(Path.Combine(work, "all"), name, false);
                return "";
            }) is null)
            {
                return 0;
            }
            if (packages is not null)
            {
                // `replacingPackages` and `ask` only reach the package path, and `replacing` only
                // reaches the replacement path.
                return await InstallFiles(packages, source, replacingPackages, ask);
            }
            return await InstallReplacer(scan!, source, replacing);
        }
        finally
        {
            // The work folder is removed whether the install succeeded, failed or threw; a folder
            // still locked or protected is left behind rather than failing the install.
            try { if (Directory.Exists(work)) Directory.Delete(work, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    private async Task<int> InstallReplaceFromBanana(GbMod mod, GbFile file,
        IReadOnlyCollection<string>? replacing = null)
    {
        // A null download ends the update or install with nothing added.
        var download = await DownloadWithProgress(file);
        if (download is null)
        {
            return 0;
        }
        try
        {
            // The folder and its file list are the mod's own; the file name is
            // whatever version happened to be uploaded.
            return await InstallArchive(download, ReplaceMods.FolderName(mod.Name), (mod, file), replacing);
        }
        finally
        {
            // The downloaded archive is deleted after the install attempt, successful or not;
            // delete errors are ignored.
            try { File.Delete(download); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    private Control ReplaceDetail(InstalledMod mod)
    {
        var panel = new StackPanel { Spacing = 5 };
        panel.Children.Add(new TextBlock { Text = "Replaces", FontSize = 15, FontWeight = FontWeight.SemiBold });
        // A mod without replacement data shows zero keys and the "no model file" text instead of
        // throwing.
        var keys = mod.Replacement?.Keys ?? [];
        panel.Children.Add(new TextBlock
        {
            Text = keys.Count == 0 ? "No model file the game can load." : ReplaceMods.Describe(keys),
            FontSize = 12.5,
            Opacity = 0.8,
            TextWrapping = TextWrapping.Wrap,
        });
        // The path shown follows the enabled state: a disabled mod named Goku shows
        // Modloader\ModManager\Disabled\Characters\Goku, and one key reads "1 game file".
        panel.Children.Add(Text($"{keys.Count} game file{(keys.Count == 1 ? "" : "s")}  ·  Modloader\\{(mod.Enabled ? "Characters" : @"ModManager\Disabled\Characters")}\\{mod.Name}",
            11.5, MutedBrush));
        // Each clashing mod gets its own error line listing the files the two share.
        foreach (var (other, shared) in ClashesOf(mod))
        {
            panel.Children.Add(IssueLine(new IdIssue(IssueLevel.Error,
                $"Same files as {other.Name} ({ReplaceMods.Describe(shared)}): the game loads neither. Turn one of them off.")));
        }

        return new Border
        {
            Child = panel,
            Padding = new Thickness(12, 10),
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)),
        };
    }

    private Button BuildUpdatesButton()
    {
        // The button is kept in a field because ShowUpdatesButton rewrites its content, colours
        // and enabled state later; this must run before that method is first called.
        updatesButton = SmallButton("Check for Updates", Icons.Sync, (_, _) => _ = UpdatesClicked());
        updatesButton.Height = 36;
        updatesButton.Margin = new Thickness(10, 0, 0, 0);
        ToolTip.SetTip(updatesButton, "Looks on GameBanana for newer files of the mods installed from there");
        return updatesButton;
    }

    /// <summary>
    /// Counts distinct (mod, file) pairs, so three installed packages that all lead to the same new
    /// file count as one update.
    /// </summary>
    private int PendingUpdates => updates.Select(u => (u.Installed.ModId, u.File.Id)).Distinct().Count();

    private void ShowUpdatesButton()
    {
        updatesButton.Content = ButtonContent(
            PendingUpdates > 0 ? Icons.Download : Icons.Sync,
            checkingUpdates ? "Checking…"
            : PendingUpdates > 0 ? $"Update All ({PendingUpdates})" : "Check for Updates", 13);
        // Checking is allowed while the game runs, but once updates are pending the button turns
        // into Update All and is disabled while the game is running.
        updatesButton.IsEnabled = !checkingUpdates && game != null && (PendingUpdates <= 0 || !gameRunning);
        if (PendingUpdates > 0)
        {
            updatesButton.Background = new SolidColorBrush(App.Accent);
            updatesButton.BorderThickness = new Thickness(0);
        }
        else
        {
            updatesButton.Background = new SolidColorBrush(Color.FromArgb(200, 44, 22, 27));
            updatesButton.BorderThickness = new Thickness(0.65);
        }
    }

    private async Task UpdatesClicked()
    {
        if (PendingUpdates > 0)
        {
            await UpdateAll();
            return;
        }
        await CheckUpdates(manual: true);
    }

    private async Task CheckUpdates(bool manual)
    {
        // The `checkingUpdates` flag keeps a second check from starting while one is in flight.
        if (game is null || checkingUpdates)
        {
            return;
        }
        checkingUpdates = true;
        ShowUpdatesButton();
        try
        {
            var installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // File names of installed .rb2mod packages are gathered from all three folders,
            // case-insensitively, so disabled packages still count as installed.
            foreach (string folder in new[] { game.Modloader, game.Mods, game.Disabled })
            {
                if (Directory.Exists(folder))
                {
                    foreach (string file in Directory.EnumerateFiles(folder, "*.rb2mod"))
                    {
                        installed.Add(Path.GetFileName(file));
                    }
                }
            }
            // `current` holds the install as it was when the check began, so the callbacks keep
            // using it even if `game` changes during the awaits.
            GameInstall current = game;
            updates = await ModUpdates.Check(banana, current,
                r => r.Kind == "rb2mod" ? installed.Contains(r.File) : ReplaceMods.Exists(current, r.File),
                async (r, f, cancel) =>
                {
                    // The second callback decides whether a newer file is installable: for
                    // packages, whether it contains any .rb2mod; for replacements, whether its
                    // archive holds loadable assets.
                    if (r.Kind == "rb2mod")
                    {
                        return (await banana.Rb2ModsIn(f, cancel)).Count > 0;
                    }
                    return await ReplaceInstallable(f);
                });
            // Only a manual check reports its result; the automatic check stays silent on success
            // and on failure.
            if (manual)
            {
                string message = PendingUpdates == 0
                    ? "Every mod installed from GameBanana is up to date."
                    : $"{PendingUpdates} update{(PendingUpdates == 1 ? "" : "s")} on GameBanana.";
                SetStatus(message, PendingUpdates == 0 ? SuccessBrush : AccentHotBrush);
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidDataException or JsonException)
        {
            if (manual)
            {
                SetStatus("Couldn't check GameBanana: " + (e is TaskCanceledException ? "it took too long to answer." : e.Message),
                    WarningBrush);
            }
        }
        finally
        {
            // The flag is cleared and the button and installed list rebuilt even when the check
            // failed, so the button can't stay stuck on "Checking…".
            checkingUpdates = false;
            ShowUpdatesButton();
            RebuildInstalled();
        }
    }

    /// <summary>
    /// An update is matched to an installed mod by kind and by the file name of the mod's path,
    /// case-insensitively; the first matching lead wins, and other sources never have updates.
    /// </summary>
    private ModUpdate? UpdateFor(InstalledMod mod) => mod.Source switch
    {
        ModSource.Package => updates.FirstOrDefault(u => u.Installed.Kind == "rb2mod"
            && string.Equals(u.Installed.File, Path.GetFileName(mod.Path), StringComparison.OrdinalIgnoreCase)),
        ModSource.Replace => updates.FirstOrDefault(u => u.Installed.Kind == "replace"
            && string.Equals(u.Installed.File, Path.GetFileName(mod.Path), StringComparison.OrdinalIgnoreCase)),
        _ => null,
    };

    private Control UpdateBanner(ModUpdate update)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        var labels = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        labels.Children.Add(Text("Update on GameBanana", 13, AccentHotBrush, bold: true));
        labels.Children.Add(Text($"{update.File.Name}  ·  {update.File.Added.LocalDateTime:yyyy-MM-dd}  ·  {Size(update.File.Size)}",
            11.5, MutedBrush));
        grid.Children.Add(labels);

        var button = DialogButton("Update", Icons.Download, primary: true);
        button.MinWidth = 96;
        button.Height = 32;
        // The banner's button is disabled while the game is running, the same rule the Update All
        // button follows.
        button.IsEnabled = !gameRunning;
        button.Click += (_, _) => UpdateOne(update);
        Grid.SetColumn(button, 1);
        grid.Children.Add(button);

        return new Border
        {
            Child = grid,
            Padding = new Thickness(12, 8),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.FromArgb(90, 0xF1, 0x54, 0x32)),
        };
    }

    private async Task<bool> UpdateOne(ModUpdate update)
    {
        if (game is null || library is null)
        {
            return false;
        }
        GbProfile profile;
        try
        {
            // The profile is fetched again because the install routines need the full mod record,
            // not just the id stored with the lead.
            profile = await banana.Profile(update.Installed.ModId);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidDataException or JsonException)
        {
            await ShowMessage("Not updated", "Couldn't read the mod on GameBanana: " + e.Message);
            return false;
        }

        // Every lead that refers to the same GameBanana file, so a mod uploaded
        // as three packages is still one update and one replacement.
        var same = updates.Where(u => u.Installed.ModId == update.Installed.ModId
                                      && u.File.Id == update.File.Id).ToList();
        int added;
        // Replacements pass every matching lead's file name as the set to replace; packages
        // instead look up the matching installed library entries and install without asking.
        if (update.Installed.Kind == "replace")
        {
            added = await InstallReplaceFromBanana(profile.Mod, update.File,
                same.Select(u => u.Installed.File).ToList());
        }
        else
        {
            var previous = library.Mods.Where(m => m.Source == ModSource.Package
                && same.Any(u => string.Equals(u.Installed.File, Path.GetFileName(m.Path), StringComparison.OrdinalIgnoreCase))).ToList();
            added = await InstallFromBanana(profile.Mod, update.File, previous, ask: false);
        }
        // When nothing was added the leads stay in `updates`, so the banner and the Update All
        // count remain and the update can be retried.
        if (added == 0)
        {
            return false;
        }
        // Every lead for this file is removed at once, which keeps PendingUpdates and the per-mod
        // banners consistent with the single install that covered them.
        updates.RemoveAll(u => same.Contains(u));
        Refresh();
        ShowUpdatesButton();
        SetStatus(profile.Mod.Name + " updated.", SuccessBrush);
        return true;
    }
}
