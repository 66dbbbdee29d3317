using System.IO.Compression;
using Microsoft.VisualBasic.FileIO;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SearchOption = System.IO.SearchOption;

namespace RB2ModCore;

/// <summary>
/// Everything that changes the Mods folder: install, turn on, turn off,
/// remove, delete, renumber.
/// </summary>
public static class ModActions
{
	private static void NotWhileRunning(GameInstall game)
	{
		if (game.GameRunning())
			throw new InvalidOperationException(
				"Close the game first: it is using the mods.");
	}

	/// <summary>
	/// Decides the ids an install would use, before anything is written, so
	/// the caller can ask the player about any change. <paramref name="replacing" />
	/// lists mods the install takes the place of (an update or a replacement):
	/// their ids are not taken.
	/// </summary>
	public static List<InstallStep> Plan(ModLibrary library, ModInfo info,
		IReadOnlyCollection<InstalledMod>? replacing = null)
	{
		// Taking the place of a mod also spares its ids.
		var replaced = library.Mods
			.Where(m => m.Source == ModSource.Package
				&& m.Path.EndsWith(Path.DirectorySeparatorChar + info.FileName,
					StringComparison.OrdinalIgnoreCase))
			.Concat(replacing ?? [])
			.Distinct()
			.ToList();

		var used = CharacterIds.Used(library, replaced);
		var steps = new List<InstallStep>();

		foreach (var package in info.Packages.Where(p => p.Kind == "character"))
		{
			var ids = package.Forms.Select(f => f.Id).ToList();

			// A character that changes one of the game's own is always free.
			if (package.RetailEdit || !ids.Any(used.Contains))
			{
				steps.Add(new(package, package.Id,
					package.RetailEdit ? "changes one of the game's characters"
					: replaced.Count > 0 ? "updates the installed one"
					: "its own ID is free"));
				// Marking these ids used keeps a later package of the same mod from being planned
				// onto them.
				foreach (var id in ids) used.Add(id);
				continue;
			}

			// Taken: goes to the first free block, its forms kept together.
			var start = CharacterIds.FreeStart(used, package);
			steps.Add(new(package, start,
				$"ID {package.Id} is taken: goes to {start}"));
			// The shifted ids, not the original ones, become used, so the next package is planned
			// around where this one lands.
			foreach (var id in CharacterIds.Shifted(package, start)) used.Add(id);
		}

		return steps;
	}

	/// <summary>
	/// Copies the mod into Mods and sorts the ids the plan moves.
	/// </summary>
	public static List<string> Install(ModLibrary library, string file,
		IReadOnlyList<InstallStep> steps) => Install(library, file, steps, out _);

	/// <summary>
	/// Installs a mod and reports which file it ended up as. An installed mod
	/// with the same file name is set aside in Removed first.
	/// </summary>
	public static List<string> Install(ModLibrary library, string file,
		IReadOnlyList<InstallStep> steps, out string installed)
	{
		var game = library.Game;
		NotWhileRunning(game);

		var info = Rb2ModFile.Read(file);
		Directory.CreateDirectory(game.Mods);

		// The copy goes to a temporary file first; a same-named file already
		// in place is set aside before the copy takes its name.
		var target = Path.Combine(game.Mods, info.FileName);
		var notes = new List<string>();
		// Copying to a .tmp name first means the older mod is set aside only after the copy has
		// succeeded.
		var temp = target + ".tmp";
		File.Copy(file, temp, overwrite: true);
		foreach (var older in library.Mods.Where(m =>
			m.Source == ModSource.Package
			&& string.Equals(Path.GetFileName(m.Path), info.FileName, StringComparison.OrdinalIgnoreCase)
			&& File.Exists(m.Path)))
		{
			MoveAside(game, older.Path);
			notes.Add($"The installed {info.FileName} was kept in Mods\\Removed.");
		}
		// Overwrite is allowed because a file of that name not listed in the library may still be
		// present.
		File.Move(temp, target, true);

		var where = target;
		// Each move repacks the file and may rename it, so the next move has to start from the
		// path the previous one returned.
		foreach (var step in steps.Where(s => s.Moves))
		{
			where = ChangeId(game, where, step.Package.Folder, step.TargetId,
				keepOld: false);
			notes.Add($"{step.Package.Name}: ID {step.Package.Id} was taken, installed as {step.TargetId}.");
		}

		notes.Insert(0, $"{info.Name} installed.");
		installed = where;
		return notes;
	}

	/// <summary>
	/// Turns a .rb2mod on or off by putting it in Mods or in Mods\Disabled.
	/// Engine mods are switched in the launcher.
	/// </summary>
	public static string SetEnabled(GameInstall game, InstalledMod mod, bool enabled)
	{
		if (mod.Source != ModSource.Package)
			throw new InvalidOperationException(
				"Only .rb2mod files are turned on and off here.");
		NotWhileRunning(game);

		var folder = enabled ? game.Mods : game.Disabled;
		Directory.CreateDirectory(folder);
		var target = Path.Combine(folder, Path.GetFileName(mod.Path));
		// Already in the wanted folder: nothing moves.
		if (string.Equals(target, mod.Path, StringComparison.OrdinalIgnoreCase)) return target;

		// A same-named file in the destination is set aside rather than overwritten.
		if (File.Exists(target)) MoveAside(game, target);
		File.Move(mod.Path, target);
		return target;
	}

	/// <summary>
	/// Takes a .rb2mod off. Deleting is never used: the file goes to Removed so
	/// the player can get it back by copying it.
	/// </summary>
	public static string Remove(GameInstall game, InstalledMod mod)
	{
		if (mod.Source != ModSource.Package)
			throw new InvalidOperationException(
				"Only .rb2mod files are removed here.");
		NotWhileRunning(game);
		return MoveAside(game, mod.Path);
	}

	/// <summary>
	/// Sends an installed .rb2mod or a replacement folder to the Recycle Bin.
	/// Engine working folders are never touched.
	/// </summary>
	public static void Delete(GameInstall game, InstalledMod mod)
	{
		NotWhileRunning(game);
		switch (mod.Source)
		{
			case ModSource.Package:
				FileSystem.DeleteFile(mod.Path,
					UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
				break;
			// Replace mods without a Replacement fall through to the default case and throw.
			case ModSource.Replace when mod.Replacement is { } replacement:
				FileSystem.DeleteDirectory(replacement.Path,
					UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
				break;
			default:
				throw new InvalidOperationException(
					"Engine working folders are changed in the Raging Blast Engine.");
		}
	}

	private static string MoveAside(GameInstall game, string file)
	{
		Directory.CreateDirectory(game.Removed);
		var name = Path.GetFileNameWithoutExtension(file);
		var target = Path.Combine(game.Removed,
			$"{name}_{DateTime.Now:yyyyMMdd_HHmmss}{Path.GetExtension(file)}");
		// Two removals in the same second would collide on the timestamped name, so a counter
		// starting at 2 is added.
		for (var i = 2; File.Exists(target); i++)
			target = Path.Combine(game.Removed,
				$"{name}_{DateTime.Now:yyyyMMdd_HHmmss}_{i}{Path.GetExtension(file)}");
		File.Move(file, target);
		return target;
	}

	/// <summary>
	/// Moves ids of installed mods as the player asked; a mod moved more than
	/// once keeps working on its latest file.
	/// </summary>
	public static List<string> Organize(GameInstall game, IReadOnlyList<IdMove> moves)
	{
		NotWhileRunning(game);
		// A mod can give up more than one range: its path keeps moving.
		var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		var notes = new List<string>();
		foreach (var move in moves)
		{
			// A mod moved earlier in this batch already has a new file; the old path no longer
			// exists.
			var current = paths.TryGetValue(move.Mod.Path, out var held) ? held : move.Mod.Path;
			paths[move.Mod.Path] = ChangeId(game, current, move.Package.Folder,
				move.To, keepOld: true);
			notes.Add($"{move.Package.Name}: {CharacterIds.Span(move.Package)} → {move.To}");
		}
		return notes;
	}

	/// <summary>
	/// Moves a character to a new id. A file named after the character's
	/// folder is renamed after the new one. Returns the file left in place.
	///
	/// The package is unpacked, the ids are rewritten, and the files are
	/// packed again in ordinal order.
	/// </summary>
	public static string ChangeId(GameInstall game, string path, string folder,
		int to, bool keepOld = true)
	{
		NotWhileRunning(game);
		var info = Rb2ModFile.Read(path);
		var package = info.Packages.FirstOrDefault(p =>
			p.Kind == "character" && p.Folder == folder)
			?? throw new InvalidOperationException($"The mod has no character {folder}.");
		if (package.RetailEdit)
			throw new InvalidOperationException(
				$"{package.Name} changes one of the game's characters: its ID is the game's.");
		// Moving to the same id writes nothing and returns the original path.
		if (to == package.Id) return path;

		// The folder starts with the character's three digits; the name is kept.
		var newFolder = $"{to:000}{folder[3..]}";
		var work = Path.Combine(game.Mods, ".work", Guid.NewGuid().ToString("N"));
		try
		{
			using (var archive = ZipFile.OpenRead(path))
			{
				Rb2ModFile.Check(archive);
				var root = Path.GetFullPath(work) + Path.DirectorySeparatorChar;
				// Manual extraction: every entry is checked to stay inside
				// the working folder before anything is written.
				foreach (var entry in archive.Entries)
				{
					// Entries ending in '/' are directory records with nothing to extract; the
					// folders come from the file paths.
					if (entry.FullName.EndsWith('/')) continue;
					var destination = Path.GetFullPath(
						Path.Combine(work, entry.FullName.Replace('\\', '/')));
					// The trailing separator on root keeps a sibling folder whose name merely
					// starts with the same text from passing the check.
					if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
						throw new InvalidDataException("Unsafe path in the mod: " + entry.FullName);
					Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
					entry.ExtractToFile(destination, overwrite: true);
				}
			}

			// Files under the folder, then the folder itself.
			var characterFolder = Path.Combine(work, "Characters", folder);
			Renumber(characterFolder, package.Id, to);
			Directory.Move(characterFolder, Path.Combine(work, "Characters", newFolder));

			// The manifest lists the folder too.
			var manifest = Path.Combine(work, "rb2mod.json");
			var json = JsonNode.Parse(File.ReadAllText(manifest), null,
				Rb2ModFile.Lenient) as JsonObject
				?? throw new InvalidDataException("rb2mod.json is not an object.");
			var packages = json["packages"] as JsonArray ?? new JsonArray();
			foreach (var pack in packages.OfType<JsonObject>())
				if (Rb2ModFile.Text(pack["folder"]) == folder)
				{
					pack["folder"] = newFolder;
					pack["id"] = to;
				}
			File.WriteAllText(manifest, json.ToJsonString(new()
			{ WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }),
				new UTF8Encoding(false));

			var directory = Path.GetDirectoryName(path)!;
			var stem = Path.GetFileNameWithoutExtension(path);
			// Only a file named exactly after the character's folder is renamed; any other name
			// keeps its stem.
			var baseName = stem == folder ? newFolder : stem;

			// A name is taken when another file of that name sits in any of
			// the mod folders; the file being changed does not count.
			bool Taken(string name) =>
				!string.Equals(name, Path.GetFileName(path), StringComparison.OrdinalIgnoreCase)
				&& new[] { game.Modloader, game.Mods, game.Disabled }
					.Any(d => File.Exists(Path.Combine(d, name)));

			var target = Path.Combine(directory, baseName + ".rb2mod");
			// Adds _2, _3 and so on until no mod folder holds a file of that name, so the repacked
			// mod never shadows another.
			for (var sequence = 2; Taken(Path.GetFileName(target)); sequence++)
				target = Path.Combine(directory, $"{baseName}_{sequence}.rb2mod");

			var temporary = target + ".tmp";
			if (File.Exists(temporary)) File.Delete(temporary);
			using (var archive = ZipFile.Open(temporary, ZipArchiveMode.Create))
				foreach (var file in Directory.EnumerateFiles(work, "*", SearchOption.AllDirectories)
					.Order(StringComparer.Ordinal))
				{
					var entry = Path.GetRelativePath(work, file).Replace('\\', '/');
					var mode = Rb2ModFile.Stored.Contains(
						Path.GetExtension(file).ToLowerInvariant())
						? CompressionLevel.NoCompression : CompressionLevel.Optimal;
					archive.CreateEntryFromFile(file, entry, mode);
				}

			// The old file leaves only after the new archive is complete, so a failure while
			// packing leaves the original untouched.
			if (keepOld) MoveAside(game, path);
			else File.Delete(path);
			File.Move(temporary, target);
			return target;
		}
		finally
		{
			// Cleanup failures are swallowed so they never hide the exception that ended the try
			// block.
			try { if (Directory.Exists(work)) Directory.Delete(work, true); }
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
			try
			{
				var scratch = Path.Combine(game.Mods, ".work");
				// The shared .work folder is removed only when empty, since another change may
				// still be using it.
				if (Directory.Exists(scratch) && !Directory.EnumerateFileSystemEntries(scratch).Any())
					Directory.Delete(scratch);
			}
			catch (IOException) { }
		}
	}

	/// <summary>
	/// Renumbers an unpacked character folder from one id to another: its
	/// JSON, its manifest and the names of its files.
	/// </summary>
	public static void Renumber(string folder, int from, int to)
	{
		var map = new Dictionary<int, int>();
		// Ids from the character's own id up move, and all ids of 100 or more; each moved id is
		// recorded in map so later passes rename just what moved. Example: from 120 to 305, id 121
		// becomes 306 and 12 stays 12; from 50 to 101, id 50 becomes 101.
		int MapId(int id) => id < Math.Min(from, 100) ? id : map[id] = id + to - from;

		// Presentation ids move by the same amount, when they stay in range.
		var delta = to - from;
		var presentation = new Dictionary<int, int>();

		var character = Path.Combine(folder, "character.json");
		var json = JsonNode.Parse(File.ReadAllText(character), null, Rb2ModFile.Lenient)
			as JsonObject ?? throw new InvalidDataException("character.json is not an object");
		json["id"] = MapId(from);
		foreach (var form in (json["forms"] as JsonArray ?? []).OfType<JsonObject>())
		{
			if (Rb2ModFile.Int(form["id"]) is { } id)
				form["id"] = MapId(id);
			// A presentation id of 100 or more follows the character, as long
			// as it lands between 101 and 255.
			if (Rb2ModFile.Int(form["presentation_id"]) is { } cue and >= 100)
			{
				// A shifted cue outside 101 to 255 is left as it was and is not added to
				// presentation, so its file names keep the old number too.
				var target = cue + delta;
				if (target >= CharacterIds.FirstAddOn && target <= CharacterIds.LastByte)
				{
					presentation[cue] = cue + delta;
					form["presentation_id"] = cue + delta;
				}
			}
		}
		// Runs after the first pass over forms so that map holds every moved form id before any
		// branch is rewritten.
		foreach (var form in (json["forms"] as JsonArray ?? []).OfType<JsonObject>())
		{
			// Transformer branches point at form ids: they follow the moved forms.
			foreach (var branch in (form["transformer"]?["branches"] as JsonArray ?? [])
				.OfType<JsonObject>())
				if (Rb2ModFile.Int(branch["destination_id"]) is { } destination
					&& map.TryGetValue(destination, out var moved))
					branch["destination_id"] = moved;
		}

		var text = json.ToJsonString(new()
		{ WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
		// Paths inside the JSON that start a name with the three digits...
		text = Regex.Replace(text, @"/(\d{3})_",
			m => Moved(map, m, "/", "_"));
		File.WriteAllText(character, text, new UTF8Encoding(false));

		// ...and in the manifest.
		var manifest = Path.Combine(folder, "mod.toml");
		if (File.Exists(manifest))
			File.WriteAllText(manifest, Regex.Replace(File.ReadAllText(manifest),
				@"(?m)^(\s*requested_id\s*=\s*)\d+", m =>
					m.Groups[1].Value + to.ToString(CultureInfo.InvariantCulture)),
				new UTF8Encoding(false));

		// Costume presets name the character's ids inside them.
		foreach (var loadout in Directory.EnumerateFiles(folder, "loadout_preset.json",
			SearchOption.AllDirectories))
		{
			var presetText = File.ReadAllText(loadout);
			presetText = Regex.Replace(presetText, @"_(\d{3})(?=[._])",
				m => Moved(map, m, "_", ""));
			File.WriteAllText(loadout, presetText, new UTF8Encoding(false));
		}

		// Names on the files themselves. Everything moves into a scratch
		// folder first, so a new name never meets an old one.
		var final = folder.TrimEnd(Path.DirectorySeparatorChar) + ".renumbered";
		// A leftover scratch folder from an earlier run would mix old files into the result, so it
		// is cleared first.
		if (Directory.Exists(final)) Directory.Delete(final, true);
		foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).ToList())
		{
			var parts = Path.GetRelativePath(folder, file).Split(Path.DirectorySeparatorChar);
			var source = folder;
			var target = final;
			foreach (var part in parts)
			{
				source = Path.Combine(source, part);
				// Every segment of the relative path is renamed, so directories named after the
				// ids move along with the files inside them.
				target = Path.Combine(target, NewName(source));
			}
			Directory.CreateDirectory(Path.GetDirectoryName(target)!);
			File.Move(file, target);
		}
		// The original folder is emptied of files by now but may still hold empty directories;
		// deleting it whole lets the scratch folder take its name.
		Directory.Delete(folder, true);
		Directory.Move(final, folder);

		string NewName(string path)
		{
			var name = Path.GetFileName(path);
			// Character select images, other than the names, take the
			// presentation number instead of the gameplay one.
			var image = path.Contains(Path.DirectorySeparatorChar + "CharacterSelect"
				+ Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
				&& !path.Contains(Path.DirectorySeparatorChar + "Names"
					+ Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
			// A leading three-digit prefix and a three-digit piece after an underscore are renamed
			// only when map holds that number; other numbers pass through Moved unchanged.
			name = Regex.Replace(name, @"^(\d{3})_", m => Moved(map, m, "", "_"));
			name = Regex.Replace(name, @"_(\d{3})(?=[._])",
				m => Moved(image ? presentation : map, m, "_", ""));
			// Skill files carry the form id above their last two digits.
			var skill = Regex.Match(name,
				@"^Skill_(\d{5,6})\.txt$", RegexOptions.IgnoreCase);
			// A skill file's number is the form id times 100 plus two digits. Example:
			// Skill_12103.txt with form 121 moved to 306 becomes Skill_30603.txt.
			if (skill.Success
				&& int.Parse(skill.Groups[1].Value,
					CultureInfo.InvariantCulture) is var number
				&& map.TryGetValue(number / 100, out var moved))
				name = $"Skill_{moved * 100 + number % 100}.txt";
			return name;
		}
	}

	private static string Moved(Dictionary<int, int> map, Match match, string before, string after) =>
		map.TryGetValue(int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
			out var id) ? $"{before}{id:000}{after}" : match.Value;
}

/// <summary>
/// A mod installed from GameBanana, kept with the record that brought it.
/// </summary>
public sealed record GbInstall(string File, string Name, int ModId, int FileId,
	string Md5, string Version, DateTimeOffset FileDate, DateTimeOffset Installed,
	string Kind = "rb2mod");
