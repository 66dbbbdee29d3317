/*
 * Backs the Change Character ID dialog and small handler objects for the main window: overlapping
 * replacement-part checkboxes, name matching, web image loading, drag-and-drop, activation and
 * startup. Each handler class keeps its fields as state that its methods, attached as event
 * handlers, read when they fire. ShowChangeId gathers the taken IDs, proposes a free first ID,
 * hands validation to an IdChange object through the box's TextChanged event, then runs the move
 * while busy and reselects the moved mod.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using RB2ModCore;

namespace RB2ModManager
{
    public sealed partial class MainWindow : Window
    {
        private sealed class ReplaceBoxToggle
        {
            public CheckBox box;
            public UnitRow row;

            /// <summary>
            /// Checking one box unchecks every other box whose part shares a key with this row's
            /// part; the updating flag stops those unchecks from re-entering this handler, and the
            /// confirm button is refreshed once at the end.
            /// </summary>
            internal void OnCheckedChanged(object? sender, RoutedEventArgs e)
            {
                if (row.picker.updating) return;
                row.picker.updating = true;
                if (box.IsChecked == true)
                    foreach (var p in row.picker.boxes.Where(Overlaps))
                        p.box.IsChecked = false;
                row.picker.updating = false;
                row.picker.UpdateConfirm();
            }

            /// <summary>
            /// A box overlaps when it is not this row's own box and its part shares at least one
            /// key with this row's part.
            /// </summary>
            internal bool Overlaps((ReplaceUnit, CheckBox) b) =>
                b.Item2 != box && b.Item1.Keys.Intersect(row.unit.Keys).Any();
        }

        /// <summary>One part's box in the replacement install dialog.</summary>
        private sealed class UnitRow
        {
            public ReplaceState picker;
            public ReplaceUnit unit;
        }

        private sealed class NameFilter
        {
            public string old;

            /// <summary>
            /// Names match ignoring case, so "Foo" equals "foo".
            /// </summary>
            internal bool MatchesUnit(ReplaceUnit u) => u.Name.Equals(old, StringComparison.OrdinalIgnoreCase);

            internal bool MatchesMod(ReplaceMod m) => m.Name.Equals(old, StringComparison.OrdinalIgnoreCase);
        }

        private sealed class WebImageRequest
        {
            public MainWindow owner;

            public string url;

            public int decodeWidth;

            public Image image;

            /// <summary>
            /// Decodes at decodeWidth when it is positive, otherwise at full size, caches the
            /// bitmap by URL and shows it; any failure caches null for that URL instead.
            /// </summary>
            internal async Task Load()
            {
                try
                {
                    byte[] data = await owner.banana.Image(url);
                    Bitmap bitmap;
                    using (var stream = new MemoryStream(data)) bitmap = decodeWidth > 0 ? Bitmap.DecodeToWidth(stream, decodeWidth) : new Bitmap(stream);
                    owner.webImages[url] = bitmap;
                    image.Source = bitmap;
                }
                catch (Exception) { owner.webImages[url] = null; }
            }
        }

        private sealed class WindowHandlers
        {
            public MainWindow window;

            public List<string> openFiles;

            internal void OnActivated(object? sender, EventArgs e)
            {
                window.CheckRunning();
            }

            internal void OnDrop(object? sender, DragEventArgs e)
            {
                var files = DroppedMods(e);
                // Starts the install without awaiting it, and only when the drop yielded at least
                // one mod file.
                if (files != null && files.Count > 0) _ = window.InstallAny(files);
            }
        }

        private sealed class LifetimeHandlers
        {
            public DispatcherTimer timer;

            public WindowHandlers handlers;

            /// <summary>
            /// Files passed at launch are installed and awaited before the update check and the
            /// one-click link are handled.
            /// </summary>
            internal async void OnOpened(object? sender, EventArgs e)
            {
                timer.Start();
                handlers.window.CheckRunning();
                if (handlers.openFiles.Count > 0) await handlers.window.InstallAny(handlers.openFiles);
                handlers.window.CheckUpdates(false);
                var link = Program.OneClickLink;
                if (link != null) handlers.window.OneClickInstall(link);
            }

            internal void OnClosed(object? sender, EventArgs e)
            {
                // Stops the timer started when the window opened.
                timer.Stop();
            }
        }

        /// <summary>The pencil of the IDs page and the Change ID button of the detail pane.</summary>
        private Task ChangeIdClicked(InstalledMod mod, PackageInfo package) => ShowChangeId(package, mod);

        private async Task ShowChangeId(PackageInfo package, InstalledMod? mod)
        {
            // Without a loaded game and library no dialog is shown.
            if (game is null || library is null) return;
            var used = CharacterIds.Used(library, mod, package.Folder);
            var forms = package.Forms.Count;
            var taken = new HashSet<int>();
            foreach (var id in used) taken.Add(id);
            // The package's own form IDs are added to the taken set so the suggestion never lands
            // on an ID it already uses.
            foreach (var id in package.Forms.Select(f => f.Id)) taken.Add(id);
            var suggestion = CharacterIds.FreeStart(taken, package);
            // MaxLength 4 keeps the input to at most four characters.
            var box = new TextBox { Text = suggestion.ToString(), Width = 110, FontSize = 16, MaxLength = 4 };
            var check = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, MaxWidth = 560 };
            var confirm = DialogButton("Change ID", Icons.Edit, true, false);
            // The typed ID is checked as it is typed: a taken ID names its owner, below 101 is
            // refused, past 255 is allowed with a warning.
            var change = new IdChange { window = this, mod = mod!, path = mod!.Path, package = package, forms = forms, used = used, suggestion = suggestion, box = box, check = check, confirm = confirm };
            box.TextChanged += change.OnTextChanged;
            var panel = new StackPanel { Spacing = 12 };
            panel.Children.Add(new TextBlock { Text = $"{package.Name} uses {(forms == 1 ? $"ID {package.Id}" : $"IDs {CharacterIds.Span(package)} ({forms} forms)")}. Pick its new first ID:", TextWrapping = TextWrapping.Wrap, FontSize = 14, MaxWidth = 560 });
            panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { box, SmallButton($"First free: {suggestion}", Icons.Check, change.UseSuggestion) } });
            panel.Children.Add(check);
            panel.Children.Add(new TextBlock { Text = "Its forms, Character Select pictures and transformations move with it. The old file is kept in Mods\\Removed.", FontSize = 12, Opacity = .6, TextWrapping = TextWrapping.Wrap, MaxWidth = 560 });
            // Validates the prefilled suggestion once, since TextChanged fires only on later
            // edits.
            change.Check();
            // Focus is queued on the UI thread rather than set directly, so it runs once this
            // method yields to the dispatcher.
            Dispatcher.UIThread.Post(change.FocusBox, DispatcherPriority.Input);
            // Stops on cancel or when the text does not parse to a number.
            if (!await ShowDialog("Change Character ID", panel, confirm) || change.Parsed() is not int next) return;
            change.to = next;
            var newPath = await RunBusy($"Moving {package.Name} to {next}…", change.ChangeId);
            // The library is refreshed whether or not the move returned a new path.
            Refresh();
            if (newPath is not null)
            {
                change.path = newPath;
                // Reselects the mod now at the new path, keeping the old selection if none is
                // found there.
                selected = library?.Mods.FirstOrDefault(change.IsAtPath) ?? selected;
                RebuildInstalled();
                SetStatus($"{package.Name} now uses {(forms == 1 ? $"ID {next}" : $"IDs {Moved(package, next)}")}.", SuccessBrush);
            }
        }
    }
}
