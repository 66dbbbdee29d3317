using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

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

/// <summary>A client of GameBanana's public web API (apiv11, JSON). The environment variable
/// RB2_GAMEBANANA_URL replaces the API's base address, e.g. to point it at a local stand-in.</summary>
public sealed class GameBananaClient
{
    /// <summary>The archive types the program takes, lower case with the dot.</summary>
    public static readonly string[] Archives = [".zip", ".7z", ".rar"];

    /// <summary>The listing's sort orders, (key, label); [0] is the default.</summary>
    public static readonly IReadOnlyList<(string Key, string Label)> Sorts =
        [("Generic_LatestUpdated", "Recently updated"), ("Generic_Newest", "Newest"),
         ("Generic_MostLiked", "Most liked"), ("Generic_MostViewed", "Most viewed")];

    /// <summary>The game's id on GameBanana: every listing, search and category list is for it.</summary>
    public const int GameId = 7353;

    private const int PerPage = 15;

    private readonly string api;

    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };

    // An archive's entries don't change once uploaded, so each is read from GameBanana once.
    private readonly ConcurrentDictionary<int, List<string>> archives = new();

    public GameBananaClient()
    {
        var url = Environment.GetEnvironmentVariable("RB2_GAMEBANANA_URL");
        api = (url is { Length: > 0 } ? url : "https://gamebanana.com/apiv11").TrimEnd('/');
        http.DefaultRequestHeaders.UserAgent.ParseAdd("RB2ModManager/1.0");
    }

    /// <summary>One page (from 1) of the game's mods; a search term searches instead of listing,
    /// which GameBanana does without a category.</summary>
    public async Task<GbPage> Browse(int page, string sort, int? category = null, string? filter = null,
        CancellationToken cancel = default)
    {
        var query = string.IsNullOrEmpty(filter)
            ? $"/Mod/Index?_nPage={page}&_nPerpage={PerPage}&_sSort={Uri.EscapeDataString(sort)}"
              + $"&_aFilters%5BGeneric_Game%5D={GameId}"
              + (category is { } c ? $"&_aFilters%5BGeneric_Category%5D={c}" : "")
            : $"/Util/Search/Results?_sModelName=Mod&_sOrder=best_match&_idGameRow={GameId}"
              + $"&_sSearchString={Uri.EscapeDataString(filter)}&_nPage={page}&_nPerpage={PerPage}";
        using var json = await Json(query, cancel).ConfigureAwait(false);
        var meta = Get(json.RootElement, "_aMetadata");
        return new GbPage(Items(json.RootElement, "_aRecords").Select(Mod).ToList(),
            (int)Number(meta, "_nRecordCount"), Flag(meta, "_bIsComplete"));
    }

    public async Task<List<GbCategory>> Categories(CancellationToken cancel = default)
    {
        using var json = await Json($"/Mod/Categories?_idGameRow={GameId}&_sSort=a_to_z&_bShowEmpty=true", cancel)
            .ConfigureAwait(false);
        return json.RootElement.ValueKind != JsonValueKind.Array ? []
            : json.RootElement.EnumerateArray()
                .Select(c => new GbCategory((int)Number(c, "_idRow"), Text(c, "_sName"), (int)Number(c, "_nItemCount")))
                .ToList();
    }

    /// <summary>The files of several mods in one request, by mod id.</summary>
    public async Task<Dictionary<int, List<GbFile>>> Files(IEnumerable<int> modIds, CancellationToken cancel = default)
    {
        // Several installed records can name one mod: it is asked for once.
        var ids = string.Join(",", modIds.Distinct());
        if (ids.Length == 0) return [];
        using var json = await Json($"/Mod/Multi?_csvRowIds={ids}&_csvProperties=_idRow,_aFiles", cancel)
            .ConfigureAwait(false);
        return json.RootElement.ValueKind != JsonValueKind.Array ? []
            : json.RootElement.EnumerateArray()
                .ToDictionary(m => (int)Number(m, "_idRow"), m => Items(m, "_aFiles").Select(File).ToList());
    }

    /// <summary>A mod's page: its description as plain text, its downloads and files.</summary>
    public async Task<GbProfile> Profile(int modId, CancellationToken cancel = default)
    {
        using var json = await Json($"/Mod/{modId}/ProfilePage", cancel).ConfigureAwait(false);
        var root = json.RootElement;
        return new GbProfile(Mod(root), PlainText(Text(root, "_sText")), (int)Number(root, "_nDownloadCount"),
            Items(root, "_aFiles").Select(File).ToList());
    }

    /// <summary>The paths of the entries inside an archive file, '/'-separated.</summary>
    public async Task<List<string>> ArchiveContents(int fileId, CancellationToken cancel = default)
    {
        if (archives.TryGetValue(fileId, out var cached)) return cached;
        using var response = await Send($"{api}/File/{fileId}/RawFileList", HttpCompletionOption.ResponseContentRead, cancel)
            .ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
        return archives[fileId] = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => p.Replace('\\', '/')).ToList();
    }

    /// <summary>The .rb2mod names a file brings: itself, or the ones inside its archive.</summary>
    public async Task<List<string>> Rb2ModsIn(GbFile file, CancellationToken cancel = default)
    {
        if (file.IsRb2Mod) return [file.Name];
        if (!file.IsArchive) return [];
        return (await ArchiveContents(file.Id, cancel).ConfigureAwait(false))
            .Where(p => p.EndsWith(".rb2mod", StringComparison.OrdinalIgnoreCase))
            .Select(p => p.Split('/')[^1]).ToList();
    }

    /// <summary>Downloads a file into a folder and returns its path; a download whose MD5 isn't
    /// the one GameBanana lists is deleted and refused.</summary>
    public async Task<string> Download(GbFile file, string folder, IProgress<double>? progress = null,
        CancellationToken cancel = default)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, Path.GetFileName(file.Name));
        try
        {
            using var response = await Send(file.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancel)
                .ConfigureAwait(false);
            var size = response.Content.Headers.ContentLength ?? file.Size;
            using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
            await using (var input = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false))
            await using (var output = System.IO.File.Create(path))
            {
                var buffer = new byte[81920];
                long done = 0;
                progress?.Report(0);
                for (int read; (read = await input.ReadAsync(buffer, cancel).ConfigureAwait(false)) > 0;)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
                    md5.AppendData(buffer, 0, read);
                    done += read;
                    if (size > 0) progress?.Report(Math.Min(1, (double)done / size));
                }
            }
            if (!Convert.ToHexString(md5.GetHashAndReset()).Equals(file.Md5, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"{file.Name} didn't download whole: its MD5 isn't the one GameBanana lists.");
            progress?.Report(1);
            return path;
        }
        catch
        {
            // A broken, refused or cancelled download leaves nothing behind.
            System.IO.File.Delete(path);
            throw;
        }
    }

    /// <summary>A picture's bytes.</summary>
    public async Task<byte[]> Image(string url, CancellationToken cancel = default)
    {
        using var response = await Send(url, HttpCompletionOption.ResponseContentRead, cancel).ConfigureAwait(false);
        return await response.Content.ReadAsByteArrayAsync(cancel).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> Send(string url, HttpCompletionOption completion, CancellationToken cancel)
    {
        var response = await http.GetAsync(url, completion, cancel).ConfigureAwait(false);
        try { return response.EnsureSuccessStatusCode(); }
        catch { response.Dispose(); throw; }
    }

    private async Task<JsonDocument> Json(string query, CancellationToken cancel)
    {
        using var response = await Send(api + query, HttpCompletionOption.ResponseContentRead, cancel).ConfigureAwait(false);
        await using var stream = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
        return await JsonDocument.ParseAsync(stream, default, cancel).ConfigureAwait(false);
    }

    /* GameBanana writes an empty list where an object has nothing, and leaves out what a record
     * lacks, so the readers below take a missing or odd value as blank. */
    private static JsonElement Get(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var value) ? value : default;

    private static string Text(JsonElement e, string name) =>
        Get(e, name) is { ValueKind: JsonValueKind.String } value ? value.GetString()! : "";

    private static long Number(JsonElement e, string name) =>
        Get(e, name) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt64(out var n) ? n : 0;

    private static bool Flag(JsonElement e, string name) => Get(e, name).ValueKind == JsonValueKind.True;

    private static IEnumerable<JsonElement> Items(JsonElement e, string name) =>
        Get(e, name) is { ValueKind: JsonValueKind.Array } value ? value.EnumerateArray() : [];

    private static DateTimeOffset Time(JsonElement e, string name) =>
        Number(e, name) is > 0 and var seconds ? DateTimeOffset.FromUnixTimeSeconds(seconds) : DateTimeOffset.MinValue;

    private static GbMod Mod(JsonElement m)
    {
        var category = Get(m, "_aRootCategory").ValueKind == JsonValueKind.Object ? Get(m, "_aRootCategory") : Get(m, "_aCategory");
        return new GbMod((int)Number(m, "_idRow"), Text(m, "_sName"), Text(m, "_sProfileUrl"),
            Text(Get(m, "_aSubmitter"), "_sName"), Text(category, "_sName"), Text(m, "_sVersion"),
            Time(m, "_tsDateAdded"), Time(m, "_tsDateModified"), (int)Number(m, "_nLikeCount"),
            (int)Number(m, "_nViewCount"),
            Items(Get(m, "_aPreviewMedia"), "_aImages").Where(i => Text(i, "_sFile").Length > 0).Select(i =>
            {
                // The smaller sizes are missing for a picture too small to need them.
                string At(string size) => Text(i, "_sBaseUrl") + "/" + (Text(i, size) is { Length: > 0 } f ? f : Text(i, "_sFile"));
                return new GbImage(At("_sFile220"), At("_sFile530"), At("_sFile"));
            }).ToList(),
            Flag(m, "_bIsObsolete"));
    }

    private static GbFile File(JsonElement f) =>
        new((int)Number(f, "_idRow"), Text(f, "_sFile"), Number(f, "_nFilesize"), Text(f, "_sDownloadUrl"),
            Text(f, "_sMd5Checksum"), Time(f, "_tsDateAdded"), Text(f, "_sVersion"), Text(f, "_sDescription"),
            Text(f, "_sClamAvResult") == "clean", (int)Number(f, "_nDownloadCount"));

    /// <summary>GameBanana's HTML as plain text: line breaks kept, tags dropped, entities decoded.</summary>
    private static string PlainText(string html)
    {
        var text = Regex.Replace(html, @"<br\s*/?>|</p>|</div>|</li>|</h\d>", "\n", RegexOptions.IgnoreCase);
        text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", ""));
        return Regex.Replace(text, @"\n\s*\n\s*\n+", "\n\n").Trim();
    }
}
