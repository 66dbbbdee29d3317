using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using RB2ModCore;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace RB2ModManager;

/// <summary>The manager window. Most of the mod work is in RB2ModCore; this is what the user sees and clicks.</summary>
public sealed partial class MainWindow : Window {
	#region Installing things

	/// <summary>Installs a whole mod folder, wherever it is: its .rb2mod files, zips and archives, and any folder left over is added by putting its files in place.</summary>
	private async Task InstallFolder(string folder) {
		if (game is null || library is null) {
			SetStatus("Choose the game folder first.", WarningBrush);
			return;
		}
		// Trailing separators are trimmed so "C:\Game\" and "C:\Game" compare as equal. The
		// separator added in the StartsWith test stops a sibling such as "C:\GameMods" from
		// counting as inside "C:\Game".
		var full = Path.GetFullPath(folder).TrimEnd('\\', '/');
		var root = Path.GetFullPath(game.Root).TrimEnd('\\', '/');
		// Both the game root itself and anything below it are turned away, and case is ignored as
		// Windows paths are.
		if (full.Equals(root, StringComparison.OrdinalIgnoreCase) || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
			await ShowMessage("Already in the game folder", "This folder is inside the game's own folder. Pick a mod folder from somewhere else (Downloads, a PS3 mods folder…).");
			return;
		}
		var name = ReplaceMods.LocalFolderName(game, full);
		List<string>? packages = null, archives = null;
		ReplaceScan? scan = null;
		// All disk reading happens in one background pass behind the busy layer. A null result
		// means it failed and a message has already been shown, so the install stops.
		if (await RunBusy("Reading the folder…", () => {
			packages = Directory.EnumerateFiles(full, "*.rb2mod", SearchOption.AllDirectories).ToList();
			// Every file is listed and filtered by its lower-cased extension against
			// GameBananaClient.Archives, so ".ZIP" matches the same as ".zip".
			archives = Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories)
				.Where(p => GameBananaClient.Archives.Contains(Path.GetExtension(p).ToLowerInvariant())).ToList();
			scan = ReplaceMods.Scan(full, name, prefixGeneric: true);
			return "";
		}) is null) return;

		if (packages!.Count > 0)
			await InstallFiles(packages!, null, null);
		foreach (var archive in archives!)
			await InstallArchive(archive, ReplaceMods.FolderName(Path.GetFileNameWithoutExtension(archive)), null, null, null);
		// A folder with no packages and no archives still goes through InstallReplace even when
		// the scan found no units, so an empty or unrecognised folder still reaches the user
		// instead of doing nothing silently.
		if (scan!.Units.Count > 0 || (packages.Count == 0 && archives.Count == 0))
			await InstallReplacer(scan, null, null);
	}

	/// <summary>Installs .rb2mod files after one confirmation that says what each does to the IDs; returns how many were installed.</summary>
	private async Task<int> InstallFiles(IReadOnlyList<string> files, (GbMod Mod, GbFile File)? source = null,
		IReadOnlyCollection<InstalledMod>? replacing = null, bool ask = true) {
		if (game is null || library is null) return 0;
		// A file that isn't a mod is named with its reason; the others still go in.
		var states = new List<InstallState>();
		var problems = new List<string>();
		foreach (var file in files) {
			try {
				var info = Rb2ModFile.Read(file);
				states.Add(new InstallState { file = file, info = info, steps = ModActions.Plan(library, info, replacing), window = this });
			} catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or JsonException) {
				problems.Add($"{Path.GetFileName(file)}: {ex.Message}");
			}
		}
		if (states.Count == 0) {
			await ShowMessage("Not a mod", string.Join("\n", problems));
			return 0;
		}
		if (ask) {
			var body = new StackPanel { Spacing = 6, MaxWidth = 560 };
			foreach (var state in states) {
				body.Children.Add(Text(state.info.Name + (state.info.Author.Length > 0 ? " by " + state.info.Author : ""), 15, null, bold: true));
				foreach (var step in state.steps)
					body.Children.Add(Text($"{step.Package.Name}: {step.Note}", 13, step.Moves ? WarningBrush : MutedBrush));
				foreach (var same in library.Mods.Where(state.IsSameFile))
					body.Children.Add(Text($"Takes the place of the installed {Path.GetFileName(same.Path)}, which is kept in Mods\\Removed.", 13, WarningBrush));
				foreach (var same in library.Mods.Where(m => state.IsEnabledSameName(m) && !state.IsSameFile(m)))
					body.Children.Add(Text($"A mod of the same name is on already: {Path.GetFileName(same.Path)}.", 13, WarningBrush));
			}
			foreach (var problem in problems) body.Children.Add(Text(problem, 13, ErrorBrush));
			var title = states.Count == 1 ? "Install Mod" : $"Install {states.Count} Mods";
			if (!await ShowDialog(title, new ScrollViewer { Content = body, MaxHeight = 420 }, "Install", Icons.Download)) return 0;
		}
		var installed = new List<string>();
		var notes = new List<string>();
		foreach (var state in states) {
			// Planned again on the mods as they are now, so two files bringing one ID don't both take it;
			// the window itself is refreshed once, below.
			if (installed.Count > 0) library = ModLibrary.Scan(game);
			state.steps = ModActions.Plan(library!, state.info, replacing);
			if (await RunBusy($"Installing {state.info.Name}…", state.Install) is not { } done) continue;
			notes.AddRange(done);
			installed.Add(state.installedPath);
			if (source is { } src)
				try { ModDownloads.Record(game, Path.GetFileName(state.installedPath), state.info.Name, src.Mod, src.File); }
				catch (IOException) { }
		}
		// What an update takes the place of goes to Mods\Removed once the new files are in.
		var currentGame = game;
		if (installed.Count > 0 && replacing is not null)
			foreach (var old in replacing.Where(m => File.Exists(m.Path) && !installed.Contains(m.Path, StringComparer.OrdinalIgnoreCase)))
				await RunBusy($"Removing {old.Name}…", () => ModActions.Remove(currentGame, old));
		if (installed.Count == 0) return 0;
		Refresh();
		selected = library?.Mods.FirstOrDefault(m => string.Equals(m.Path, installed[^1], StringComparison.OrdinalIgnoreCase)) ?? selected;
		RebuildInstalled();
		SetStatus(string.Join(" ", notes), SuccessBrush);
		return installed.Count;
	}

	/// <summary>Deletes a mod for good, after asking; keeping it is just turning it off.</summary>
	private async Task RemoveClicked(InstalledMod mod) {
		if (game is null) return;
		var warning = new TextBlock {
			Text = $"{mod.Name} is taken out of the game. It is kept in {(mod.Replacement is null ? "Mods\\Removed" : "Modloader\\ModManager\\Removed")}: delete it there when you are sure.",
			TextWrapping = TextWrapping.Wrap, FontSize = 14, MaxWidth = 560
		};
		if (!await ShowDialog("Remove Mod", warning, "Remove", Icons.Trash, danger: true)) return;
		// The lambda runs on a worker thread, so it takes a copy of the game field rather than
		// reading the field, which could change while the work is running.
		var currentGame = game;
		// Removing a replacement mod while the game runs is refused, while a package mod is
		// removed through ModActions with no such check here. The throw lands in RunBusy's
		// InvalidOperationException handler and shows up as a message.
		var movedTo = await RunBusy("Removing…", () => mod.Replacement is null
			? ModActions.Remove(currentGame, mod)
			: (currentGame.GameRunning()
				? throw new InvalidOperationException("Close the game first: it is using the mods.")
				: ReplaceMods.Remove(currentGame, mod.Replacement)));
		// The selection is cleared before Refresh so the view does not keep pointing at a mod that
		// is no longer in the library.
		if (ReferenceEquals(selected, mod)) selected = null;
		Refresh();
		// RunBusy gives null on failure, and its message has already been shown, so only a success
		// sets the status.
		if (movedTo is not null)
			SetStatus($"{mod.Name} removed (kept as {Path.GetFileName(movedTo)} in {Path.GetFileName(Path.GetDirectoryName(movedTo))}).", MutedBrush);
	}

	/// <summary>Describes the span a whole package's ids take once moved to start at a new number.</summary>
	private static string Moved(PackageInfo package, int start) =>
		CharacterIds.Span(package with {
			Id = start,
			Forms = package.Forms.Select(f => f with { Id = f.Id - package.Id + start }).ToList()
		});

	/// <summary>Picks the game's own folder if the manager was started somewhere else (an install messes up if the files are read from the install folder).</summary>
	private async Task ChooseGameClicked() {
		var picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "The Raging Blast 2 folder" });
		var folder = picked.FirstOrDefault()?.TryGetLocalPath();
		if (folder is null) return;
		// The picked folder only replaces the current game once it is valid, so a wrong pick keeps
		// the previous game.
		var chosen = new GameInstall(folder);
		if (!chosen.Valid) {
			await ShowMessage("Not the game folder", $"{folder} has no Raging Blast 2.exe and no Modloader folder.");
			return;
		}
		game = chosen;
		Refresh();
	}

	/// <summary>Starts the game from its own folder, unless it is already running.</summary>
	private async Task PlayClicked() {
		if (game is null || gameRunning) return;
		var exe = Path.Combine(game.Root, "Raging Blast 2.exe");
		if (!File.Exists(exe)) {
			await ShowMessage("Game not found", $"Raging Blast 2.exe is not in {game.Root}.");
			return;
		}
		try {
			// The working directory is the game root so the game finds its files relative to its
			// own folder. The process handle is disposed at once because it is not tracked here.
			Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = game.Root, UseShellExecute = false })?.Dispose();
			SetStatus("Starting Raging Blast 2…", MutedBrush);
		} catch (Exception ex) when (ex is Win32Exception or IOException or InvalidOperationException) {
			await ShowMessage("Unable to start the game", ex.Message);
		}
	}

	/// <summary>Opens the game's mods folder in Explorer, creating it first if needed.</summary>
	private void OpenModsFolder() {
		if (game is null) return;
		// The folder is created first so Explorer always has a folder to open, even before any mod
		// is installed.
		Directory.CreateDirectory(game.Mods);
		Open("explorer.exe", $"\"{game.Mods}\"");
	}

	/// <summary>Opens a folder in Explorer, or the folder holding a file with that file selected.</summary>
	private static void ShowInFolder(string path) =>
		Open("explorer.exe", Directory.Exists(path) ? $"\"{path}\"" : $"/select,\"{path}\"");

	/// <summary>Opens a web page in the browser; only https links are followed.</summary>
	private static void OpenUrl(string url) {
		// Any other scheme is dropped before it reaches shell execute, which would otherwise
		// launch whatever handler the system has for it.
		if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
		try {
			Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
		} catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) {
		}
	}

	/// <summary>Starts a program through the shell, ignoring it if that fails.</summary>
	private static void Open(string program, string arguments) {
		try {
			Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = true })?.Dispose();
		} catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) {
		}
	}
	#endregion

	#region Page actions

	/// <summary>Runs a long operation (install/remove) in the background behind a spinner covering the app; if it fails, says why and gives null.</summary>
	private async Task<T?> RunBusy<T>(string text, Func<T> work) where T : class {
		var card = new Border {
			HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
			Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x19, 0x09, 0x0E)),
			BorderBrush = new SolidColorBrush(App.PanelBorder), BorderThickness = new Thickness(0.65),
			CornerRadius = new CornerRadius(10), Padding = new Thickness(28, 22), MinWidth = 360,
			Child = new StackPanel {
				Spacing = 14,
				Children = {
					new TextBlock { Text = text, FontSize = 15, FontWeight = FontWeight.SemiBold },
					new ProgressBar { IsIndeterminate = true, Height = 5, Foreground = AccentBrush, Background = new SolidColorBrush(Color.FromArgb(50, 255, 255, 255)) }
				}
			}
		};
		// The busy card replaces whatever the overlay showed. While the overlay is visible,
		// OnKeyDown ignores F5 and Ctrl+O.
		overlay.Children.Clear();
		overlay.Children.Add(card);
		overlay.IsVisible = true;
		string? failure = null;
		T? result = default;
		try {
			result = await Task.Run(work);
		} catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or IOException or UnauthorizedAccessException or JsonException
			// SharpCompress says so when a download is no archive it can open.
			or SharpCompress.Common.SharpCompressException) {
			failure = ex.Message;
		}
		overlay.IsVisible = false;
		overlay.Children.Clear();
		if (failure is not null)
			await ShowMessage("Could not finish", failure);
		// On failure, result is still default, which is null for this class-constrained T.
		return result;
	}

	/// <summary>Shows a message over the app and waits for it to be acknowledged.</summary>
	private Task ShowMessage(string title, string message) {
		var body = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 14, MaxWidth = 560 };
		return ShowDialog(title, body, confirm: null);
	}

	/// <summary>Asks a yes/no question over the whole app.</summary>
	private Task<bool> ShowDialog(string title, Control body, string confirm, Geometry? icon, bool danger = false) =>
		ShowDialog(title, body, DialogButton(confirm, icon, true, danger));

	/// <summary>Asks a question over the whole app and waits for the user. Escape cancels.</summary>
	private Task<bool> ShowDialog(string title, Control body, Button? confirm) {
		// A question that is still open is answered false before a new one takes its place, so its
		// awaiting caller never hangs.
		dialogResult?.TrySetResult(false);
		var answer = new TaskCompletionSource<bool>();
		dialogResult = answer;

		// With no confirm button, the one button reads Close and answers false.
		var cancel = DialogButton(confirm is null ? "Close" : "Cancel", null, false);
		cancel.Click += (_, _) => CloseDialog(false);
		if (confirm is not null) confirm.Click += (_, _) => CloseDialog(true);

		var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right };
		actions.Children.Add(cancel);
		if (confirm is not null) actions.Children.Add(confirm);

		var panel = new StackPanel {
			Children = {
				new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeight.SemiBold, Margin = new Thickness(24, 20, 24, 10) },
				new Border { Padding = new Thickness(24, 4, 24, 22), Child = body },
				new Border {
					Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x22, 0x0D, 0x13)), Padding = new Thickness(24, 16),
					CornerRadius = new CornerRadius(0, 0, 10, 10), Child = actions
				}
			}
		};
		var card = new Border {
			MinWidth = 560, MaxWidth = 660, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
			Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x19, 0x09, 0x0E)),
			BorderBrush = new SolidColorBrush(App.PanelBorder), BorderThickness = new Thickness(0.65),
			CornerRadius = new CornerRadius(10), Child = panel
		};
		overlay.Children.Clear();
		// DownOnly lets the card shrink to fit a small window but never grow past its own size.
		overlay.Children.Add(new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Child = card });
		overlay.IsVisible = true;
		// When the body has a TextBox, focus is left alone so that the box can take it. Otherwise
		// focus is posted to run after layout, when the buttons can take it.
		if (body.GetLogicalDescendants().OfType<TextBox>().FirstOrDefault() is null)
			Dispatcher.UIThread.Post(() => (confirm as Avalonia.Input.InputElement ?? cancel).Focus(Avalonia.Input.NavigationMethod.Directional));
		return answer.Task;
	}

	/// <summary>Closes the question layer and answers the task.</summary>
	private void CloseDialog(bool confirmed) {
		overlay.IsVisible = false;
		overlay.Children.Clear();
		// dialogResult is cleared before the task is answered, so any code that runs on completion
		// sees no open dialog and may open a new one.
		var pending = dialogResult;
		dialogResult = null;
		pending?.TrySetResult(confirmed);
	}

	/// <summary>Escape cancels an open dialog; F5 re-checks the mods and Ctrl+O adds one whenever the window has the keyboard.</summary>
	private void OnKeyDown(object? sender, Avalonia.Input.KeyEventArgs e) {
		// A question covering the app owns the keyboard: it never refreshes the mods.
		if (dialogResult is not null) {
			if (e.Key == Avalonia.Input.Key.Escape) { CloseDialog(false); e.Handled = true; }
			return;
		}
		// The same when a task that has to finish on its own is covering the app.
		if (overlay.IsVisible) return;
		if (e.Key == Avalonia.Input.Key.F5) {
			Refresh();
			e.Handled = true;
		} else if (e.Key == Avalonia.Input.Key.O && e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Control)) {
			AddClicked();
			e.Handled = true;
		}
	}

	#endregion

	#region Showing specific pages

	/// <summary>Shows a particular page with sample work, to check the look of each page.</summary>
	public Task PrepareForPreview(string target) {
		switch (target) {
			case "ids": ShowPage("ids"); break;
			// The delay gives the page time to load from GameBanana before it is shown.
			case "browse": ShowPage("browse"); return Task.Delay(9000); // let the first look at GameBanana finish
			case "open": if (Program.OpenFiles.Count > 0) InstallAny(Program.OpenFiles); return Task.Delay(4000);
			case "replace": selected = library?.Mods.FirstOrDefault(m => m.Source == ModSource.Replace && ClashesOf(m).Count > 0) ?? selected; RebuildInstalled(); break;
			case "updates": selected = library?.Mods.FirstOrDefault(m => m.Name.StartsWith("Vegito")) ?? selected; return CheckUpdates(manual: false);
			case "oneclick": if (Program.OneClickLink is not { } link) break; OneClickInstall(link); return Task.Delay(9000);
			case "browse-all": browseOther.IsChecked = true; ShowPage("browse"); return Task.Delay(9000); // the same mods plus the ones for other games
			case "organize": ShowPage("ids"); OrganizeClicked(); break;
			case "install": if (library?.Mods.FirstOrDefault(m => m.Source == ModSource.Package && m.Error is null) is { } loose) InstallFiles([loose.Path], null, null); break;
			case "change": if (library?.Mods.FirstOrDefault(m => m.Source == ModSource.Package && m.Packages.Any(p => p.Kind == "character" && !p.RetailEdit)) is { } mod) ChangeIdClicked(mod, mod.Packages.First(p => p.Kind == "character" && !p.RetailEdit)); break;
		}
		return Task.CompletedTask;
	}

	#endregion

	#region Small controls

	/// <summary>A wrapping line of text, in the given brush when there is one.</summary>
	private static TextBlock Text(string text, double size, IBrush? brush, bool bold = false) {
		var block = new TextBlock {
			Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
		};
		if (brush is not null) block.Foreground = brush;
		if (bold) block.FontWeight = FontWeight.SemiBold;
		return block;
	}

	/// <summary>A small marker for a chip.</summary>
	private static Border Chip(string text, IBrush? brush) => new() {
		Background = ChipBrush, CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 3), Margin = new Thickness(0, 0, 6, 4),
		BorderBrush = brush ?? Brushes.Transparent, BorderThickness = new Thickness(brush is null ? 0 : 0.8),
		Child = new TextBlock { Text = text, FontSize = 11.5, Foreground = brush ?? new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)) }
	};
	/// <summary>An icon, drawn with one brush.</summary>
	private static Avalonia.Controls.Shapes.Path IconPath(Geometry geometry, double size, IBrush? brush) => new() {
		Data = geometry, Width = size, Height = size, Stretch = Stretch.Uniform,
		Stroke = brush, StrokeThickness = 1.6, StrokeLineCap = PenLineCap.Round,
		StrokeJoin = PenLineJoin.Round, VerticalAlignment = VerticalAlignment.Center
	};

	/// <summary>An icon next to a button's text.</summary>
	private static StackPanel ButtonContent(Geometry? icon, string text, double size) {
		var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
		if (icon is not null) row.Children.Add(IconPath(icon, size, Brushes.White));
		// An empty text gives a button with only an icon and no gap left for missing text.
		if (text.Length > 0) row.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
		return row;
	}

	/// <summary>A button with no fill: still clickable, never drawing attention away.</summary>
	private static Button GhostButton(string text, Geometry? icon, EventHandler<RoutedEventArgs> click) {
		var button = new Button {
			Content = ButtonContent(icon, text, 16), Height = 42, Padding = new Thickness(14, 8),
			Background = new SolidColorBrush(Color.FromArgb(0x9B, 0x12, 0x0C, 0x10)),
			BorderBrush = new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF)), BorderThickness = new Thickness(0.65),
			CornerRadius = new CornerRadius(10), HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center
		};
		button.Click += click;
		return button;
	}
	#endregion
}
