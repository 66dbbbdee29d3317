/*
 * Handles the main window's bulk update, its shared colours and context-menu builder, and the
 * filter that fills the mod list section by section. It also holds small state classes for the
 * character-ID, install, enable and replace dialogs. Each state class keeps its controls and data
 * in plain fields that its methods read, so those fields must be set before the methods run. The
 * replace state works out which installed mods share files with what is ticked, and turns mods
 * off, installs and removes in a fixed order.
 */
using RB2ModCore;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace RB2ModManager;

// ==================================================================
// Window
// ==================================================================

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Runs the updates one after another, counting those whose UpdateOne returned true; 0 gives a
    /// warning, 1 gives "1 mod updated." and 3 gives "3 mods updated."
    /// </summary>
    async Task UpdateAll()
    {
        int done = 0;
        // Grouping on (mod ID, file ID) keeps one update per pair, so a duplicated entry is
        // applied once; ToList makes a snapshot, so the loop is unaffected if updates changes
        // during an await.
        foreach (var u in updates
                 .GroupBy(u => (u.Installed.ModId, u.File.Id))
                 .Select(g => g.First()).ToList())
            if (await UpdateOne(u)) done++;
        SetStatus(done == 0 ? "Nothing was updated." :
                  $"{done} mod{(done == 1 ? "" : "s")} updated.",
                  done == 0 ? WarningBrush : SuccessBrush);
    }

    // ==============================================================
    // Theme and helpers
    // ==============================================================

    static readonly IBrush AccentBrush = new SolidColorBrush(App.Accent);
    static readonly IBrush AccentHotBrush = new SolidColorBrush(App.AccentHot);
    static readonly IBrush PanelBrush = new SolidColorBrush(App.Panel);
    static readonly IBrush PanelBorderBrush = new SolidColorBrush(App.PanelBorder);
    /// <summary>
    /// Fixed status colours for success, warning and error text.
    /// </summary>
    static readonly IBrush SuccessBrush = new SolidColorBrush(Color.FromArgb(255, 126, 224, 129));
    static readonly IBrush WarningBrush = new SolidColorBrush(Color.FromArgb(255, 255, 196, 92));
    static readonly IBrush ErrorBrush = new SolidColorBrush(Color.FromArgb(255, 255, 104, 88));
    /// <summary>
    /// White at alpha 150, so the text behind shows through slightly.
    /// </summary>
    static readonly IBrush MutedBrush = new SolidColorBrush(Color.FromArgb(150, 255, 255, 255));
    static readonly IBrush ChipBrush = new SolidColorBrush(Color.FromArgb(150, 44, 26, 31));
    static readonly FontFamily InterFont = new FontFamily("fonts:Inter#Inter");

    /// <summary>
    /// Labels offered for sorting the mod list.
    /// </summary>
    static readonly string[] SortChoices = { "ID", "Name", "Enabled first", "Disabled first", "Author" };

    // 14px icons for the context menus
    internal static MenuItem MenuEntry(string header, Geometry icon, Action click,
        bool enabled = true, bool danger = false)
    {
        // A danger entry shows both its icon and its text in the error colour; otherwise only the
        // icon is muted and the text keeps its default colour.
        var item = new MenuItem
        {
            Header = header,
            Icon = IconPath(icon, 14, danger ? ErrorBrush : MutedBrush),
            IsEnabled = enabled
        };
        if (danger) item.Foreground = ErrorBrush;
        // The handler drops sender and event args and just runs the given action.
        item.Click += (_, _) => click();
        return item;
    }

    /// <summary>
    /// Only replace-type mods can clash; package mods always give false here.
    /// </summary>
    bool HasClashes(InstalledMod m) => m.Source == ModSource.Replace && ClashesOf(m).Count > 0;

    // ==============================================================
    // List, filter, sort
    // ==============================================================

    sealed class ModFilter
    {
        /// <summary>
        /// Must not be null: Matches reads its Length, and an empty query matches every mod.
        /// </summary>
        public string query;
        /// <summary>
        /// Running row number handed to ModRow; it is not reset between Add calls, so numbering
        /// carries on across sections.
        /// </summary>
        public int index;

        /// <summary>
        /// All text tests ignore case; a mod with no Info fails the author test rather than
        /// throwing.
        /// </summary>
        internal bool Matches(InstalledMod mod) =>
            query.Length == 0
            || mod.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
            || Path.GetFileName(mod.Path).Contains(query, StringComparison.OrdinalIgnoreCase)
            || (mod.Info?.Author.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
            || mod.Packages.Any(MatchesPackage);

        internal bool MatchesPackage(PackageInfo p) =>
            p.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || p.Forms.Any(MatchesForm);

        /// <summary>
        /// Exact text equality, so query "105" matches form ID 105 but not 1050, and " 105" matches
        /// nothing here.
        /// </summary>
        internal bool MatchesForm(FormInfo f) => f.Id.ToString() == query;

        // one section of the list, under a heading `title`
        internal void Add(string title, IEnumerable<InstalledMod> list, MainWindow owner)
        {
            // A section with no matching mods is skipped, heading included.
            var shown = owner.Sorted(list.Where(Matches)).ToList();
            if (shown.Count == 0) return;

            // A null title adds the rows with no heading above them.
            if (title != null)
                owner.modList.Children.Add(new Border
                {
                    Padding = new Thickness(14, 12, 14, 6),
                    Child = new TextBlock
                    {
                        Text = $"{title}  ·  {shown.Count}",
                        FontSize = 11, LetterSpacing = 1.5, FontWeight = FontWeight.SemiBold,
                        Foreground = AccentHotBrush
                    }
                });
            foreach (var m in shown) owner.modList.Children.Add(owner.ModRow(m, index++));
        }
    }
}

// ==================================================================
// Character ID editing
// ==================================================================

public sealed partial class MainWindow
{
    /// <summary>
    /// Carries one character-ID dialog: the package being moved, the IDs already in use, and the
    /// controls that Check updates.
    /// </summary>
    sealed class IdChange
    {
        public TextBox box;
        public PackageInfo package;
        public int forms;
        public HashSet<int> used;
        public MainWindow window;
        public InstalledMod mod;
        public TextBlock check;
        public Button confirm;
        public int suggestion;
        public int to;
        public string path;

        /// <summary>
        /// Surrounding spaces are trimmed; empty or non-numeric text gives null.
        /// </summary>
        internal int? Parsed() => int.TryParse(box.Text?.Trim(), out int n) ? n : null;

        internal void Check()
        {
            var parsed = Parsed();
            var shifted = parsed == null ? new List<int>() : CharacterIds.Shifted(package, parsed.Value);
            // With one form, typing 120 gives "ID 120 is"; with several forms, the range text
            // comes from Moved.
            string moved = parsed == null ? "" :
                forms == 1 ? $"ID {parsed} is" : "IDs " + MainWindow.Moved(package, parsed.Value) + " are";

            string message; IBrush colour;
            bool ok = false;

            // Checks run in order: no number, unchanged ID, below the first add-on ID, an ID
            // already in use, then past the byte limit.
            if (parsed == null) { colour = WarningBrush; message = "Type a number."; }
            else if (parsed == package.Id) { colour = MutedBrush; message = "That is its ID now."; }
            // below 101 would overwrite the game's own characters
            else if (shifted.Min() < CharacterIds.FirstAddOn)
            {
                colour = ErrorBrush;
                message = "0..100 are Raging Blast 2's own characters: use 101 or more.";
            }
            else
            {
                // 0 means none of the shifted IDs is in use.
                int taken = shifted.FirstOrDefault(used.Contains);
                if (taken != 0)
                {
                    // Looks up who owns the clashing ID, skipping this package's own entry in this
                    // mod so it is not named as its own rival; if no owner is found, the message
                    // gives no name.
                    var owner = window.map.FirstOrDefault(s => s.Package.Forms.Any(f => f.Id == taken)
                                                     && (s.Owner != mod || s.Package != package));
                    colour = ErrorBrush;
                    message = $"ID {taken} is taken{(owner == null ? "" : " by " + owner.Package.Name)}.";
                }
                else
                {
                    ok = true;
                    // IDs past LastByte are still accepted, with a warning instead of success.
                    if (shifted.Max() <= CharacterIds.LastByte) { colour = SuccessBrush; message = moved + " free."; }
                    else { colour = WarningBrush; message = moved + " free, but past 255: no other character can transform into it."; }
                }
            }

            check.Text = message;
            check.Foreground = colour;
            // Confirm is enabled only when a free ID in the allowed range was typed.
            confirm.IsEnabled = ok;
        }

        internal void OnTextChanged(object? sender, TextChangedEventArgs e) => Check();

        internal void UseSuggestion(object? sender, RoutedEventArgs e) => box.Text = suggestion.ToString();

        internal void FocusBox()
        {
            box.Focus();
            box.SelectAll();
        }

        /// <summary>
        /// Uses the field to, not the box text, so to must be set before this runs.
        /// </summary>
        internal string ChangeId() =>
            ModActions.ChangeId(window.game, mod.Path, package.Folder, to, true);

        /// <summary>
        /// Finds a mod by its path, ignoring case.
        /// </summary>
        internal bool IsAtPath(InstalledMod m) => string.Equals(m.Path, path, StringComparison.OrdinalIgnoreCase);
    }
}

// ==================================================================
// Install and replace dialogs
// ==================================================================

public sealed partial class MainWindow
{
    sealed class InstallState
    {
        public string file;
        public ModInfo info;
        public List<InstallStep> steps;
        public string installedPath;
        public MainWindow window;

        /// <summary>
        /// Compares only the file name, not the folder, ignoring case, and only for package mods.
        /// </summary>
        internal bool IsSameFile(InstalledMod m) =>
            m.Source == ModSource.Package && string.Equals(Path.GetFileName(m.Path),
                                                info.FileName, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// installedPath is set through the out parameter of ModActions.Install.
        /// </summary>
        internal List<string> Install() => ModActions.Install(window.library, file, steps, out installedPath);

        /// <summary>
        /// Unlike IsSameFile, the name comparison here is case-sensitive.
        /// </summary>
        internal bool IsEnabledSameName(InstalledMod m) =>
            m.Source == ModSource.Package && m.Enabled && m.Name == info.Name;
    }
}
public sealed partial class MainWindow
{
    sealed class EnableState
    {
        public InstalledMod mod;
        public GameInstall game;
        public bool enabled;

        internal string Apply()
        {
            // Mods with no Replacement go through ModActions; replace mods refuse to change while
            // the game runs.
            if (mod.Replacement == null) return ModActions.SetEnabled(game, mod, enabled);

            if (game.GameRunning())
                throw new InvalidOperationException("Close the game first: it is using the mods.");
            return ReplaceMods.SetEnabled(game, mod.Replacement, enabled);
        }

        public string path;

        internal bool IsAtPath(InstalledMod m) => string.Equals(m.Path, path, StringComparison.OrdinalIgnoreCase);
    }
}
public sealed partial class MainWindow
{
    sealed class ReplaceState
    {
        public IReadOnlyCollection<string> replacing;
        public List<(ReplaceUnit unit, CheckBox box)> boxes;
        public List<ReplaceMod> installed;
        public TextBlock clashNote;
        public CheckBox turnOff;
        public Button confirm;
        public bool updating;
        public ReplaceScan scan;
        public HashSet<string> keysChosen;
        public List<ReplaceUnit> units;
        public GameInstall game;
        public List<ReplaceMod> off;

        /// <summary>
        /// A null replacing list means nothing is being replaced, so every mod passes.
        /// </summary>
        internal bool IsNotReplaced(ReplaceMod m) =>
            replacing == null || !replacing.Contains(m.Name, StringComparer.OrdinalIgnoreCase);

        internal void UpdateConfirm()
        {
            // Only boxes that are definitely checked count; an unset (null) state counts as
            // unticked.
            var chosen = boxes.Where(b => b.box.IsChecked == true).Select(b => b.unit).ToList();

            // installed mods sharing a file with what is ticked
            var keys = chosen.SelectMany(u => u.Keys).ToHashSet();
            // An installed mod sharing a key with a ticked unit counts as clashing, unless a
            // ticked unit has its name. If unit A carries key k, an installed B with k clashes,
            // but an installed A does not.
            var clashed = installed
                .Where(m => m.Keys.Any(keys.Contains)
                    && !chosen.Any(u => u.Name.Equals(m.Name, StringComparison.OrdinalIgnoreCase)))
                .ToList();

            // The note and the turn-off box are shown or hidden together.
            clashNote.IsVisible= turnOff.IsVisible = clashed.Count > 0;
            clashNote.Text = "Same files as " + string.Join(", ", clashed.Select(c => c.Name))
                + ": the game loads neither copy of a file two mods share.";

            confirm.IsEnabled = chosen.Count > 0;
        }

        internal bool IsReplaced(ReplaceUnit u) => replacing.Contains(u.Name, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Compares against every other unit in the scan by reference, looking for any shared key.
        /// </summary>
        internal bool SharesFiles(ReplaceUnit u) => scan.Units.Any(o => o != u && o.Keys.Intersect(u.Keys).Any());

        /// <summary>
        /// Uses the saved keysChosen and units, not the live checkboxes.
        /// </summary>
        internal bool IsClashing(ReplaceMod m) =>
            m.Keys.Any(keysChosen.Contains)
            && !units.Any(u => u.Name.Equals(m.Name, StringComparison.OrdinalIgnoreCase));

        // the game has to be off its feet first: it is reading these files
        internal List<string> Install()
        {
            // The order is: stop if the game runs, turn off the mods in off, install the chosen
            // units, then remove earlier ones that were not reinstalled.
            if (game.GameRunning())
                throw new InvalidOperationException("Close the game first: it is using the mods.");
            foreach (var mod in off) ReplaceMods.SetEnabled(game, mod, false);

            // Returned names keep the order of units.
            var names = units.Select(InstallUnit).ToList();

            // whatever went before what was chosen goes too
            if (replacing != null)
                foreach (var was in replacing)
                    if (!units.Any(u => u.Name.Equals(was, StringComparison.OrdinalIgnoreCase)))
                        if (ReplaceMods.Installed(game).FirstOrDefault(m =>
                            m.Name.Equals(was, StringComparison.OrdinalIgnoreCase))
                            is ReplaceMod old)
                            ReplaceMods.Remove(game, old);
            return names;
        }

        internal string InstallUnit(ReplaceUnit u) => ReplaceMods.Install(game, u);

        /// <summary>
        /// units must not be empty; only the first unit's name is compared, ignoring case.
        /// </summary>
        internal bool IsFirstUnit(InstalledMod m) =>
            m.Source == ModSource.Replace && m.Name.Equals(units[0].Name, StringComparison.OrdinalIgnoreCase);
    }
}
public sealed partial class MainWindow
{
    sealed class ClashCheck
    {
        public ReplaceUnit unit;
        public ReplaceState state;

        // ticked, and carrying a file this one carries too
        internal bool IsTickedClash((ReplaceUnit, CheckBox) b) =>
            b.Item2.IsChecked == true && b.Item1.Keys.Intersect(unit.Keys).Any();
    }
}
