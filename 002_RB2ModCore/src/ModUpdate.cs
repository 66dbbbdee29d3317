using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RB2ModCore;

/// <summary>A mod installed from GameBanana that has a more recent file.</summary>
public sealed record ModUpdate(GbInstall Installed, GbFile File, string Version);

public static class ModUpdates
{
    /// <summary>The mods installed from a GameBanana file for which GameBanana has a newer
    /// file.</summary>
    /// <param name="installable">Whether a newer file of a mod can be installed as it is:
    /// the newest one that can is the update.</param>
    public static async Task<List<ModUpdate>> Check(GameBananaClient client, GameInstall game,
        Func<GbInstall, bool> stillInstalled,
        Func<GbInstall, GbFile, CancellationToken, Task<bool>> installable,
        CancellationToken cancel = default)
    {
        // Records whose file is no longer installed are left out; with none left, GameBanana isn't
        // queried at all.
        var records = ModDownloads.Sources(game).Where(stillInstalled).ToList();
        if (records.Count == 0) return [];
        var files = await client.Files(records.Select(r => r.ModId), cancel).ConfigureAwait(false);

        var updates = new List<ModUpdate>();
        // Several .rb2mod records can share one mod and file, from the same archive. Each pair is
        // checked once, and every record in the group gets the same update.
        foreach (var group in records.GroupBy(r => (r.ModId, r.FileId)))
        {
            var record = group.First();
            if (!files.TryGetValue(record.ModId, out var list)) continue;
            /* Every file added since the one installed, newest first: the newest may not be
             * installable. */
            foreach (var file in list.Where(f => f.Id != record.FileId && f.Added > record.FileDate && f.Clean)
                                     .OrderByDescending(f => f.Added))
            {
                if (!await installable(record, file, cancel).ConfigureAwait(false)) continue;
                foreach (var item in group) updates.Add(new ModUpdate(item, file, file.Version));
                break;
            }
        }
        return updates;
    }
}
