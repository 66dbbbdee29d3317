namespace RB2ModCore;

/// <summary>A downloadable file attached to a GameBanana mod.</summary>
/// <param name="Id">GameBanana's file ID.</param>
/// <param name="Name">The file's name; typically ends in <c>.zip</c> or <c>.rb2mod</c>.</param>
/// <param name="Size">The file's size in bytes.</param>
/// <param name="DownloadUrl">The URL to GET to download the file.</param>
/// <param name="Md5">The file's MD5 hash.</param>
/// <param name="Added">When this file was uploaded.</param>
/// <param name="Version">The file's version, if declared.</param>
/// <param name="Description">The file's description, if provided.</param>
/// <param name="Clean">Whether the file has passed GameBanana's virus scan.</param>
/// <param name="Downloads">How many times the file has been downloaded.</param>
public sealed record GbFile(int Id, string Name, long Size, string DownloadUrl, string Md5,
    DateTimeOffset Added, string Version, string Description, bool Clean, int Downloads)
{
    /// <summary>Whether the file is a bare <c>.rb2mod</c>, which can be ingested with no prompt.</summary>
    public bool IsRb2Mod => Name.EndsWith(".rb2mod", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the file is an archive that may contain a <c>.rb2mod</c> amid a project's assets.</summary>
    public bool IsArchive
    {
        // This is recomputed from Name on every read rather than stored, so it can never go stale
        // across a record "with" copy that changes Name.
        get
        {
            // Path.GetExtension keeps the leading dot and returns an empty string when the name
            // has no extension, so a bare name matches no archive entry. Lowercasing makes ".ZIP"
            // match ".zip", on the assumption that the Archives entries are written in lowercase
            // with the dot.
            string ext = Path.GetExtension(Name).ToLowerInvariant();
            // A name like "mod.tar.gz" yields only ".gz", so multi-part extensions are judged by
            // their last segment alone.
            return GameBananaClient.Archives.Contains(ext);
        }
    }
}

/// <summary>One page of a GameBanana listing.</summary>
/// <param name="Mods">The mods on this page.</param>
/// <param name="Total">GameBanana's count of mods in the listing.</param>
/// <param name="Complete">Whether the listing is fully enumerated.</param>
public sealed record GbPage(List<GbMod> Mods, int Total, bool Complete);

/// <summary>A full profile of a mod, listing every file on file.</summary>
/// <param name="Mod">The mod profiled.</param>
/// <param name="Text">The mod's description.</param>
/// <param name="Downloads">How many times the mod has been downloaded.</param>
/// <param name="Files">The files attached to the mod.</param>
public sealed record GbProfile(GbMod Mod, string Text, int Downloads, List<GbFile> Files);

/// <summary>A GameBanana submitter category with its index mod count.</summary>
/// <param name="Id">The category's ID.</param>
/// <param name="Name">The category's name.</param>
/// <param name="Count">The count GameBanana reports for the category.</param>
public sealed record GbCategory(int Id, string Name, int Count);

/// <summary>A client of GameBanana's public web API.</summary>
public sealed class GameBananaClient
{
    /// <summary>The archive types the program takes, lower case with the dot.</summary>
    public static readonly string[] Archives = [".zip", ".7z", ".rar"];
}
