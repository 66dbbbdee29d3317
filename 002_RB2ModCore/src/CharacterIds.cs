namespace RB2ModCore;

/// <summary>
/// One thing wrong with a character's IDs.
/// </summary>
public sealed record IdIssue(IssueLevel Level, string Text);

/// <summary>
/// One character as a line of the ID map.
///
/// Owner is null for the characters the game ships with.
/// </summary>
public sealed record CharacterSlot(
	InstalledMod? Owner, PackageInfo Package,
	IReadOnlyList<IdIssue> Issues)
{
	public int Id => Package.Id;
	public bool FromGame => Owner is null || Owner.Source == ModSource.Game;

	public IssueLevel? Worst =>
		Issues.Count == 0 ? null : Issues.Max(i => i.Level);
}

public static class CharacterIds
{
	/// <summary>0..100 are the game's own roster.</summary>
	public const int FirstAddOn = 101;
	public const int LastByte = 255;
	public const int Reserved = 100;

	/// <summary>
	/// IDs 0..100 belong to the game; no mod may put a character there.
	/// </summary>
	public const int GameCharacters = 100;

	/// <summary>
	/// Every ID already taken, across the game's own roster and the enabled mods.
	///
	/// The game loads IDs 0 to 100 itself; they always count as taken.
	/// </summary>
	static public HashSet<int> Used(
		ModLibrary library,
		InstalledMod? except = null, string? exceptFolder = null)
		=> Used(library, except is null ? Array.Empty<InstalledMod>() : ([except]), exceptFolder);

	static public HashSet<int> Used(
		ModLibrary library,
		IReadOnlyCollection<InstalledMod> except, string? exceptFolder = null)
	{
		// Range(0, FirstAddOn) yields 0..100, so the game's roster always counts as taken and no
		// free-ID search can return it.
		HashSet<int> used = [.. Enumerable.Range(0, FirstAddOn)];
		foreach ((InstalledMod m, PackageInfo p) in Characters(library))
		{
			// Without exceptFolder every package of an excluded mod is skipped; with it, only the
			// package in that folder is skipped and the mod's other characters still count as
			// taken.
			if (except.Contains(m) && (exceptFolder is null || p.Folder == exceptFolder))
				continue;
			foreach (FormInfo f in p.Forms) used.Add(f.Id);
		}
		return used;
	}

	/// <summary>The first start of a run of <paramref name="forms"/> IDs free of
	/// everything already taken and of the reserved ID; past 255 when nothing fits
	/// below.</summary>
	static public int FreeRun(HashSet<int> used, int forms)
	{
		forms = Math.Max(1, forms);
		bool Free(int start) => start != Reserved
			&& !Enumerable.Range(start, forms).Any(used.Contains);
		// Keeps the whole run within one byte, e.g. 3 forms give a last start of 253.
		for (int start = FirstAddOn; start + forms - 1 <= LastByte; start++)
			if (Free(start)) return start;

		// Past 255 the search is unbounded; it ends because the taken set is finite.
		int beyond = LastByte + 1;
		while (!Free(beyond)) beyond++;
		return beyond;
	}

	/// <summary>Every ID of <paramref name="package"/>, moved to start at
	/// <paramref name="start"/>.</summary>
	static public List<int> Shifted(PackageInfo package, int start)
		=> package.Forms.Select(f => f.Id - package.Id + start).ToList();

	/// <summary>The first start of a run the whole package fits into on its own.</summary>
	static public int FreeStart(HashSet<int> used, PackageInfo package)
	{
		// Highest form offset from the package ID, e.g. forms 101, 102 and 105 of package 101 give
		// 4, so the last start below is 251.
		int width = Shifted(package, 0).Max();
		// Only the package's own IDs must be free; gaps between its forms may stay taken by
		// others.
		bool Free(int start) => Shifted(package, start).All(id => id >= FirstAddOn && !used.Contains(id));

		for (int start = FirstAddOn; start + width <= LastByte; start++)
			if (Free(start)) return start;

		int beyond = LastByte + 1;
		while (!Free(beyond)) beyond++;
		return beyond;
	}

	/// <summary>Whether <paramref name="forms"/> forms starting at <paramref name="start"/>
	/// are all free.</summary>
	static public bool Fits(HashSet<int> used, int start, int forms)
		=> start >= FirstAddOn && start != Reserved
			&& !Enumerable.Range(start, Math.Max(1, forms)).Any(used.Contains);

	/// <summary>
	/// Every character of the library: those of the game's roster first, then those of
	/// the enabled mods.
	/// </summary>
	static public IEnumerable<(InstalledMod Owner, PackageInfo Package)> Characters(ModLibrary library)
		=> library.GameRoster.Concat(library.Mods.Where(m => m.Enabled))
			.SelectMany(m => m.Packages.Where(p => p.Kind == "character")
				.Select(p => (m, p)));

	/// <summary>
	/// Every character line of the library, one line for every character, with what is
	/// wrong with it.
	///
	/// An ID may belong to one single character only, whoever writes it.
	/// </summary>
	static public List<CharacterSlot> Map(ModLibrary library)
	{
		// Listed once so both passes see the same characters in the same order.
		List<(InstalledMod, PackageInfo)> packages = Characters(library).ToList();
		Dictionary<int, List<(InstalledMod Owner, PackageInfo Package)>> byId = [];
		foreach ((InstalledMod own, PackageInfo pkg) in packages)
			foreach (FormInfo f in pkg.Forms)
				(byId.TryGetValue(f.Id, out List<(InstalledMod Owner, PackageInfo Package)>? l) ? l : byId[f.Id] = [])
					.Add((own, pkg));
		HashSet<int> allTaken = [.. byId.Keys];

		List<CharacterSlot> all = [];
		foreach ((InstalledMod owner, PackageInfo package) in packages)
		{
			List<IdIssue> issues = [];
			bool fromMod = owner.Source != ModSource.Game;
			Dictionary<(InstalledMod, PackageInfo), List<int>> sharedWith = [];
			// byId holds every package per ID, this one included, so only the exact same owner and
			// package is filtered out; IDs are grouped per other package to give one issue per
			// clash.
			foreach (FormInfo f in package.Forms)
				foreach ((InstalledMod o, PackageInfo p) in byId[f.Id]
					.Where(o => !ReferenceEquals(o.Owner, owner) || o.Package != package))
					(sharedWith.TryGetValue((o, p), out List<int>? l) ? l : sharedWith[(o, p)] = []).Add(f.Id);
			foreach (var ((o, p), ids) in sharedWith)
			{
				string span = Range(ids);
				// The same folder seen both in the working folder and installed elsewhere is one
				// character twice, so it gets a note, not a clash error.
				if (p.Folder == package.Folder
					&& (owner.Source == ModSource.WorkingFolder || o.Source == ModSource.WorkingFolder))
				{
					issues.Add(new IdIssue(IssueLevel.Note,
						owner.Source == ModSource.WorkingFolder
							? $"Also installed as {o.Name}: the game uses this working folder."
							: $"The Engine's working folder of {package.Folder} is used instead of this one."));
					continue;
				}
				string other = o.Source == ModSource.Game
					? $"{p.Name} (the game's Raging Blast 1 roster)"
					: $"{p.Name} ({(o.Source == ModSource.Package ? Path.GetFileName(o.Path) : o.Name)})";
				issues.Add(new IdIssue(IssueLevel.Error, $"{span} also used by {other}: only one of them shows in the game."));
			}
			foreach (FormInfo f in package.Forms)
			{
				string label = package.Forms.Count > 1
					? $"Form {f.Id}{(f.Name.Length > 0 ? " (" + f.Name + ")" : "")}"
					: $"ID {f.Id}";
				if (fromMod && !package.RetailEdit && f.Id <= GameCharacters)
					issues.Add(new IdIssue(IssueLevel.Error, $"{label} is one of Raging Blast 2's own characters (0..100): move it to {FirstAddOn} or more."));
				if (f.PresentationId > LastByte)
					issues.Add(new IdIssue(IssueLevel.Error, $"{label}: its picture number {f.PresentationId} is past 255; the game reads one byte."));
				foreach (int d in f.Destinations)
				{
					// IDs 0..100 are the game's own and count as present; above that only enabled
					// characters do.
					if (d > LastByte)
						issues.Add(new IdIssue(IssueLevel.Error, $"{label} transforms into {d}, past 255: the game reads one byte, the transformation breaks."));
					else if (d > GameCharacters && !allTaken.Contains(d))
						issues.Add(new IdIssue(IssueLevel.Warning, $"{label} transforms into {d}, which nothing installed has."));
				}
			}
			// This keys on the wording "past 255" in the error texts above, so rewording those
			// messages changes whether this note is added.
			if (fromMod && package.Forms.Any(f => f.Id > LastByte)
				&& issues.All(i => !i.Text.Contains("past 255")))
				issues.Add(new IdIssue(IssueLevel.Note, "IDs past 255: fine on their own, but no other character can transform into it."));
			all.Add(new CharacterSlot(owner, package, issues));
		}
		return all
			.OrderBy(s => s.Id).ThenBy(s => s.FromGame ? 0 : 1)
			.ToList();
	}

	/// <summary>"IDs 101–103 are" or "ID 101 is", whatever the spread.</summary>
	static public string Range(IReadOnlyCollection<int> ids)
	{
		List<int> s = ids.Distinct().Order().ToList();
		if (s.Count == 1) return $"ID {s[0]} is";
		// Sorted and distinct, so no gap exactly when the spread equals the count minus one, e.g.
		// 101, 102, 103.
		return s[^1] - s[0] == s.Count - 1
			? $"IDs {s[0]}–{s[^1]} are"
			: "IDs " + string.Join(", ", s) + " are";
	}

	/// <summary>One character's IDs, gaps and all: "101–103, 105".</summary>
	static public string Span(PackageInfo package)
	{
		List<int> ids = package.Forms.Select(f => f.Id).Distinct().Order().ToList();
		List<string> spans = [];
		for (int i = 0; i < ids.Count; i++)
		{
			int start = ids[i];
			while (i + 1 < ids.Count && ids[i + 1] == ids[i] + 1) i++;
			spans.Add(ids[i] == start ? $"{start}" : $"{start}–{ids[i]}");
		}
		return string.Join(", ", spans);
	}

	/// <summary>Every run of free IDs above the game's roster.</summary>
	static public List<(int First, int Count)> FreeRuns(HashSet<int> used)
	{
		List<(int, int)> runs = [];
		for (int id = FirstAddOn; id <= LastByte; id++)
		{
			if (used.Contains(id)) continue;
			int first = id;
			while (id + 1 <= LastByte && !used.Contains(id + 1)) id++;
			runs.Add((first, id - first + 1));
		}
		return runs;
	}
}
