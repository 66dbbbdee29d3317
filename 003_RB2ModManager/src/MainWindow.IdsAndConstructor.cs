/*
 * Builds the main window's character-ID views and sets the window up. SlotRow turns one character
 * slot into a coloured row: its ID span, the owner's face, names, one status note and, for package
 * mods, an edit button. It reads the shared `map` and `gameRunning` fields. OrganizeClicked asks
 * IdOrganizer for a plan, previews each move in a dialog, runs the moves through ModActions and
 * then refreshes. The constructor resolves `game` before the shell is built and first refreshed,
 * then wires a polling timer, window events, key handling, one-click links and drag-and-drop
 * install.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using RB2ModCore;

namespace RB2ModManager;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Lays the row out in five columns: ID badge, 40-pixel face, names, status pill and an
    /// optional 52-pixel edit column; `index` only picks the background through RowBrush.
    /// </summary>
    private Control SlotRow(CharacterSlot slot, int index)
    {
        // Other slots sharing an ID with this one; a non-empty result both reddens the badge and
        // decides the note below.
        var same = SameId(slot);
        var grid = new Grid { MinHeight = 58 };
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(150)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(56)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(52)));

        // The badge turns red for a duplicate ID or an Error-level worst issue, and green
        // otherwise.
        bool clash = same.Count > 0 || slot.Worst == IssueLevel.Error;
        var idBadge = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 5),
            Margin = new Thickness(14, 0, 8, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(clash ? Color.FromArgb(70, 255, 104, 88) : Color.FromArgb(60, 126, 224, 129)),
            Child = new TextBlock
            {
                Text = CharacterIds.Span(slot.Package),
                FontSize = 15,
                FontWeight = FontWeight.SemiBold,
                Foreground = clash ? ErrorBrush : SuccessBrush,
            },
        };
        grid.Children.Add(idBadge);

        var face = Face(slot.Owner, 40);
        face.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(face, 1);
        grid.Children.Add(face);

        var names = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 10, 0) };
        names.Children.Add(new TextBlock
        {
            Text = slot.Package.Name, FontSize = 14.5, FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        int forms = slot.Package.Forms.Count;
        // Characters from the working folder have no file to name, so they show a fixed label
        // instead.
        string from = slot.Owner.Source == ModSource.WorkingFolder ? "Engine folder" : Path.GetFileName(slot.Owner.Path);
        // A package with 3 forms from "pack.rb2mod" shows "3 forms  ·  pack.rb2mod"; a single form
        // drops the count and shows only the source.
        names.Children.Add(Text((forms > 1 ? $"{forms} forms  ·  " : "") + from, 11.5, MutedBrush, false));
        Grid.SetColumn(names, 2);
        grid.Children.Add(names);

        // The note comes from the first case that matches, in this order: shared ID, Error issue,
        // retail edit, installed twice, Warning issue, OK. A shared ID therefore hides every later
        // note.
        string note;
        IBrush noteBrush;
        if (same.Count > 0)
        {
            noteBrush = ErrorBrush;
            // Each name appears once even when several clashing slots share it, and slots from the
            // game itself are tagged "(game)".
            note = "Same ID as " + string.Join(", ",
                same.Select(o => o.FromGame ? o.Package.Name + " (game)" : o.Package.Name).Distinct());
        }
        else if (slot.Worst == IssueLevel.Error)
        {
            noteBrush = ErrorBrush;
            note = "Uses one of the game's IDs";
        }
        else if (slot.Package.RetailEdit)
        {
            noteBrush = MutedBrush;
            note = "Edits a game character";
        }
        else
        {
            // Looks for another non-game slot whose folder name matches this one from the fourth
            // character on, ignoring case. Both names must be longer than four characters before
            // Substring(3) runs. For example, "101Goku" and "205goku" compare "Goku" with "goku"
            // and match.
            var twin = map.FirstOrDefault(o => o != slot && !o.FromGame
                                               && o.Package.Folder.Length > 4 && slot.Package.Folder.Length > 4
                                               && o.Package.Folder.Substring(3).Equals(slot.Package.Folder.Substring(3), StringComparison.OrdinalIgnoreCase));
            if (twin is not null)
            {
                noteBrush = WarningBrush;
                note = "Installed twice (also "
                       + (twin.Owner.Source == ModSource.WorkingFolder ? "an Engine folder" : Path.GetFileName(twin.Owner.Path)) + ")";
            }
            else if (slot.Issues.Any(i => i.Level == IssueLevel.Warning))
            {
                noteBrush = WarningBrush;
                note = "Transforms into a missing ID";
            }
            else
            {
                noteBrush = SuccessBrush;
                note = "OK";
            }
        }

        var pill = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10, 4),
            VerticalAlignment = VerticalAlignment.Center,
            BorderBrush = noteBrush,
            BorderThickness = new Thickness(0.8),
            MaxWidth = 300,
            Child = new TextBlock
            {
                Text = note, FontSize = 12, Foreground = noteBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
            },
        };
        // The pill is trimmed at 300 pixels, so the full text of every issue, one per line, goes
        // in its tooltip, and only when there are issues.
        if (slot.Issues.Count > 0)
            ToolTip.SetTip(pill, string.Join("\n", slot.Issues.Select(i => i.Text)));
        Grid.SetColumn(pill, 3);
        grid.Children.Add(pill);

        // Only package mods that do not edit a game character get the button, and it is disabled
        // while the game is running.
        if (slot.Owner.Source == ModSource.Package && !slot.Package.RetailEdit)
        {
            var edit = SmallButton("", Icons.Edit, (_, _) => ChangeIdClicked(slot.Owner, slot.Package));
            edit.Width = 34;
            edit.Padding = new Thickness(0);
            edit.HorizontalContentAlignment = HorizontalAlignment.Center;
            edit.HorizontalAlignment = HorizontalAlignment.Center;
            edit.IsEnabled = !gameRunning;
            ToolTip.SetTip(edit, "Pick its ID yourself");
            Grid.SetColumn(edit, 4);
            grid.Children.Add(edit);
        }

        return new Border { Child = grid, Background = RowBrush(index), Padding = new Thickness(0, 3) };
    }

    /// <summary>
    /// Does nothing without both a game install and a library; no dialog and no status are shown.
    /// </summary>
    private async Task OrganizeClicked()
    {
        if (game is null || library is null) return;
        var moves = IdOrganizer.Plan(library, true);
        // An empty plan means there is nothing to move, so a message replaces the confirmation
        // dialog.
        if (moves.Count == 0)
        {
            await ShowMessage("IDs are organized", "Every mod character already has its own IDs, in order from 101.");
            return;
        }

        var rows = new StackPanel { Spacing = 6 };
        foreach (var move in moves)
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(46)));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            // The face sits in the first 46-pixel column by default, because no column is set on
            // it.
            row.Children.Add(Face(move.Mod, 34));

            var names = new StackPanel { Spacing = 0, VerticalAlignment = VerticalAlignment.Center };
            names.Children.Add(new TextBlock
            {
                Text = move.Package.Name, FontSize = 14, FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            names.Children.Add(new TextBlock
            {
                Text = Path.GetFileName(move.Mod.Path), FontSize = 11, Foreground = MutedBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            Grid.SetColumn(names, 1);
            row.Children.Add(names);

            var ids = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            // The old ID span, an arrow and the new span computed from the target ID side by side,
            // with the new span highlighted.
            ids.Children.Add(Text(CharacterIds.Span(move.Package), 14, MutedBrush, false));
            ids.Children.Add(Text("→", 14, MutedBrush, false));
            ids.Children.Add(Text(Moved(move.Package, move.To), 15, AccentHotBrush, true));
            Grid.SetColumn(ids, 2);
            row.Children.Add(ids);

            rows.Children.Add(row);
        }

        // The suffix is reused in the dialog text, the busy message and the status line, so "1
        // character" and "3 characters" read correctly.
        string plural = moves.Count == 1 ? "" : "s";
        var body = new StackPanel { Spacing = 12, MaxWidth = 560 };
        body.Children.Add(new TextBlock { Text = $"{moves.Count} character{plural} get new IDs:", FontSize = 14 });
        // The list scrolls beyond 340 pixels, so long plans keep the dialog a usable size.
        body.Children.Add(new ScrollViewer { Content = rows, MaxHeight = 340 });
        body.Children.Add(new TextBlock
        {
            Text = "Their forms, pictures and transformations move with them. The old files are kept in Mods\\Removed.",
            FontSize = 12, Opacity = 0.6, TextWrapping = TextWrapping.Wrap,
        });
        // Captured before awaiting the dialog, so the moves run against the install the plan was
        // made for even if `game` changes while the dialog is open.
        var install = game;
        if (!await ShowDialog("Organize All IDs", body, "Organize", Icons.Hash, false)) return;

        // Refresh runs whatever the result, so the list shows what actually moved; the success
        // status appears only when RunBusy returns a non-null result.
        var moved = await RunBusy($"Moving {moves.Count} character{plural}…", () => ModActions.Organize(install, moves));
        Refresh();
        if (moved is not null)
            SetStatus($"IDs organized: {moves.Count} character{plural} moved.", SuccessBrush);
    }

    /// <summary>
    /// With `preview` set, the window stops after building its content and first refresh, so it
    /// starts no timer, event handlers, one-click handling or drag-and-drop.
    /// </summary>
    public MainWindow(string? gameFolder, List<string> openFiles, bool preview = false)
    {
        this.preview = preview;
        Title = "Dragon Ball: Raging Blast 2 Mod Manager";
        // One family everywhere, so no glyph falls back to whatever wide font it can find.
        FontFamily = InterFont;
        Background = new SolidColorBrush(Color.FromRgb(9, 4, 7));
        // The bundled icon, not the exe's embedded one.
        Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri(
                "avares://Raging Blast 2 Mod Manager/Assets/AppIcon.ico")));
        Width = 1180;
        Height = 760;
        MinWidth = 960;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // An explicit folder wins; otherwise the install is searched for from the app's base
        // directory. An install that is not Valid is dropped to null, the same state as not found.
        game = gameFolder is not null ? new GameInstall(gameFolder) : GameInstall.Find(AppContext.BaseDirectory);
        if (game is { Valid: false }) game = null;

        Content = BuildShell();
        // Refresh runs right after the shell is built, so the first view already reflects the
        // resolved install.
        Refresh();
        if (preview) return;

        // Polls whether the game is running every two seconds at background priority; it starts on
        // Opened and stops on Closed.
        var timer = new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Background, (_, _) => CheckRunning());
        Opened += async (_, _) =>
        {
            timer.Start();
            CheckRunning();
            // Files passed on the command line are installed only after the window is shown, so
            // install dialogs have an open owner, and before the update check and a waiting link.
            if (openFiles.Count > 0) await InstallAny(openFiles);
            // The update check runs only after any command-line installs have finished, because
            // the handler awaits them.
            CheckUpdates(false);
            // The app was already running when the browser handed it a GameBanana link.
            if (Program.OneClickLink is { } waiting) OneClickInstall(waiting);
        };
        Closed += (_, _) => timer.Stop();
        // Coming back to the window shows at once whether the game was started or closed meanwhile.
        Activated += (_, _) => CheckRunning();
        KeyDown += OnKeyDown;
        // Set up in the constructor, while a link already waiting at startup is handled in the
        // Opened handler above.
        StartOneClick();

        // Drag-and-drop install: a mod can be dropped on the window, whatever page it is on.
        DragDrop.SetAllowDrop(this, true);
        // The cursor shows a copy effect only when the drag holds at least one recognised mod, so
        // other drops are refused visibly.
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
            e.DragEffects = DroppedMods(e).Count > 0 ? DragDropEffects.Copy : DragDropEffects.None,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            var files = DroppedMods(e);
            // The install task is not awaited, so the drop handler returns at once while the
            // install goes on.
            if (files.Count > 0) _ = InstallAny(files);
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>Local files among a drop's items that are recognised mod downloads.</summary>
    private static List<string> DroppedMods(DragEventArgs e)
        => (e.Data.GetFiles() ?? [])
            .Select(f => f.TryGetLocalPath()).OfType<string>()
            .Where(p => Directory.Exists(p)
                        || p.EndsWith(".rb2mod", StringComparison.OrdinalIgnoreCase)
                        || GameBananaClient.Archives.Contains(Path.GetExtension(p).ToLowerInvariant()))
            .ToList();
}
