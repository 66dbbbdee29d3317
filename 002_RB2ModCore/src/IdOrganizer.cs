using System.IO;

namespace RB2ModCore;

/// <summary>
/// Decides where a collection of character mods sits in the roster.
///
/// IDs 0..100 belong to the game itself. Mods that are not moved (working folder,
/// game roster and retail edits) keep their IDs. The remaining mods either keep
/// their own band or are moved to the lowest free IDs.
/// </summary>
public static class IdOrganizer
{
    /// <summary>
    /// Work out the placement the board shows.
    ///
    /// With <paramref name="pack"/> every mod is placed, in order of its lowest form
    /// ID, at the lowest free start for its forms.
    ///
    /// Without <paramref name="pack"/> a mod keeps its own band unless it clashes with
    /// the game's IDs or with a mod placed earlier; a clashing mod is moved to the
    /// lowest free start. A mod whose forms go past 255 is moved down when a free
    /// start keeps all its forms within 255.
    /// </summary>
    public static List<IdMove> Plan(ModLibrary library, bool pack)
    {
        // Every ID 0..100 is reserved first, so a mod form in that range always clashes and gets
        // moved.
        var placed = new Dictionary<int, string>();
        for (int id = 0; id <= CharacterIds.GameCharacters; id++) placed[id] = "Raging Blast 2's own characters";

        var characters = new List<(InstalledMod mod, PackageInfo package)>();
        foreach (var (mod, package) in CharacterIds.Characters(library))
        {
            // Only vanilla mods that are not retail edits are candidates; everything else is
            // pinned where it is.
            if (mod.Source is ModSource.Package && !package.RetailEdit)
            {
                characters.Add((mod, package));
                continue;
            }
            string who = mod.Source is ModSource.WorkingFolder ? package.Name + " (Engine folder)"
                       : mod.Source is ModSource.Game ? package.Name + " (the game's Raging Blast 1 roster)"
                       : package.Name;
            // TryAdd keeps the first claimant of a shared ID, so later fixed mods do not overwrite
            // its name.
            foreach (FormInfo form in package.Forms)
                placed.TryAdd(form.Id, who);
        }

        var game = library.Game;
        // Mods directly in the modloader folder rank 0 and are placed before any others, with ties
        // broken by file name.
        int Rank(InstalledMod mod) =>
            !string.Equals(Path.GetDirectoryName(mod.Path), game.Modloader, StringComparison.OrdinalIgnoreCase) ? 1 : 0;

        characters = [.. characters
            .OrderBy(c => Rank(c.mod))
            .ThenBy(c => Path.GetFileName(c.mod.Path), StringComparer.OrdinalIgnoreCase)];

        // A fresh snapshot each call, since placed grows as mods are owned.
        HashSet<int> TakenIds() => [.. placed.Keys];

        void Own(InstalledMod mod, PackageInfo package, int start)
        {
            foreach (int id in CharacterIds.Shifted(package, start))
                placed[id] = package.Name + " (" + Path.GetFileName(mod.Path) + ")";
        }

        var moves = new List<IdMove>();

        if (pack)
        {
            // Packing ignores each mod's own band and places by lowest form ID, so earlier gaps
            // are filled first.
            foreach (var (mod, package) in characters.OrderBy(c => c.package.Forms.Min(f => f.Id)))
            {
                int first = CharacterIds.FreeStart(TakenIds(), package);
                if (first != package.Id)
                    moves.Add(new IdMove(mod, package, first,
                        Clash(package, placed) ?? (first < package.Id ? "closes the gap below it" : "its IDs are taken")));
                Own(mod, package, first);
            }
            return moves;
        }

        var clashes = new List<(InstalledMod mod, PackageInfo package, string reason)>();
        var overflows = new List<(InstalledMod mod, PackageInfo package)>();

        // Non-clashing mods claim their own band before any clashing mod moves, so a move never
        // takes a band someone kept.
        foreach (var (mod, package) in characters)
        {
            string? reason = Clash(package, placed);
            if (reason != null)
            {
                clashes.Add((mod, package, reason));
                continue;
            }
            Own(mod, package, package.Id);
            if (package.Forms.Max(f => f.Id) > CharacterIds.LastByte)
                overflows.Add((mod, package));
        }

        foreach (var (mod, package, reason) in clashes)
        {
            int first = CharacterIds.FreeStart(TakenIds(), package);
            moves.Add(new IdMove(mod, package, first, reason));
            Own(mod, package, first);
        }

        // Overflows are handled last, after clashes have settled, so they only drop into gaps
        // still free.
        foreach (var (mod, package) in overflows)
        {
            // The mod's own IDs are freed first so FreeStart may return a start inside its current
            // band.
            foreach (var form in package.Forms)
                placed.Remove(form.Id);
            int first = CharacterIds.FreeStart(TakenIds(), package);
            if (CharacterIds.Shifted(package, first).Max() <= CharacterIds.LastByte)
            {
                moves.Add(new IdMove(mod, package, first,
                    "past 255: no other character could transform into it"));
                Own(mod, package, first);
            }
            else
                Own(mod, package, package.Id);
        }
        return moves;
    }

    private static string? Clash(PackageInfo package, Dictionary<int, string> placed)
    {
        // Forms are checked in ID order, so the reported reason names the lowest clashing ID.
        foreach (var form in package.Forms.OrderBy(f => f.Id))
        {
            if (form.Id <= CharacterIds.GameCharacters)
                return $"ID {form.Id} is one of Raging Blast 2's own (0..100)";
            if (placed.TryGetValue(form.Id, out string? who))
                return $"ID {form.Id} is also used by {who}";
        }
        return null;
    }
}

/// <summary>One planned move: the mod's character goes to start at <paramref name="To"/>.</summary>
public sealed record IdMove(InstalledMod Mod, PackageInfo Package, int To, string Why);
