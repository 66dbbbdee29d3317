// Stand-in for GameBanana: its public web API (apiv11, JSON) and its download and picture servers,
// answering the requests the Mod Manager's GameBananaClient (002) makes. Bound to 127.0.0.1, it
// serves the mods a user lays out in a folder, read again on every request:
//
//   MODS/<mod id>/mod.json   the mod's details and the list of its files (below)
//   MODS/<mod id>/<file>     each file mod.json lists: the real bytes downloaded, their real MD5 and size
//   MODS/<mod id>/*.png      the mod's pictures (.png .jpg .jpeg .gif .webp), in name order
//
//   mod.json: { "name": "Goku", "submitter": "Someone", "category": "Characters", "version": "1.0",
//     "text": "<p>HTML description</p>", "likes": 0, "views": 0, "downloads": 0, "obsolete": false,
//     "added": "2024-01-31", "modified": "2024-02-01",
//     "files": [ { "id": 901, "name": "goku.zip", "version": "1.0", "description": "",
//                  "added": "2024-01-31", "clean": true, "downloads": 0 } ] }
//   Only the files' "name" is needed. Left out: the name is the folder's, the category "Other", a
//   file's id is mod id * 100 + its place in the list (1, 2, ...), its date the file's time on disk,
//   the mod's added date its mod.json's time and its modified date the newest of that and its
//   files', "clean" (GameBanana's virus check passed) true. The categories are the names the mods
//   use, numbered from 1 in name order.
//
// Start: dotnet run --project stubs/GameBananaStub -- MODS [PORT]   (PORT 8085 when left out)
// and point the client at it: RB2_GAMEBANANA_URL=http://127.0.0.1:PORT
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SharpCompress.Archives;

if (args.Length < 1 || !Directory.Exists(args[0]))
{
    Console.Error.WriteLine("usage: GameBananaStub MODSFOLDER [PORT]");
    return 2;
}
var folder = Path.GetFullPath(args[0]);
var site = $"http://127.0.0.1:{(args.Length > 1 ? int.Parse(args[1]) : 8085)}";
var listener = new HttpListener();
listener.Prefixes.Add(site + "/");
listener.Start();
Console.WriteLine($"GameBanana stand-in on {site}, serving {folder}");
Console.WriteLine($"RB2_GAMEBANANA_URL={site}");
var hashes = new ConcurrentDictionary<(string, long, DateTime), string>();
var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
var pictures = new[] { ".png", ".jpg", ".jpeg", ".gif", ".webp" };

while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => Answer(context));
}

void Answer(HttpListenerContext context)
{
    var request = context.Request;
    var response = context.Response;
    var path = request.Url!.AbsolutePath.Trim('/').Split('/');
    var query = request.QueryString;
    try
    {
        var mods = Mods();
        int Int(string name, int fallback) => int.TryParse(query[name], out var n) ? n : fallback;
        object? answer = path switch
        {
            ["Mod", "Index"] => Page(Sorted(mods, query["_sSort"])
                .Where(m => query["_aFilters[Generic_Category]"] is not { } c || m.CategoryId == int.Parse(c))),
            ["Util", "Search", "Results"] => Page(Search(mods, query["_sSearchString"] ?? "")),
            ["Mod", "Categories"] => Categories(mods)
                .Select(c => new { _idRow = c.Value, _sName = c.Key, _nItemCount = mods.Count(m => m.Category == c.Key) }),
            ["Mod", "Multi"] => (query["_csvRowIds"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(id => mods.FirstOrDefault(m => m.Id == int.Parse(id)))
                .Where(m => m != null)
                .Select(m => Profile(m!).Where(p => (query["_csvProperties"] ?? "").Split(',').Contains(p.Key))
                    .ToDictionary()),
            ["Mod", var id, "ProfilePage"] => mods.FirstOrDefault(m => m.Id.ToString() == id) is { } mod ? Profile(mod) : null,
            ["File", var id, "RawFileList"] => FileOf(mods, id) is { } file ? Entries(file.Path) : null,
            ["dl", var id] => FileOf(mods, id) is { } file ? new FileInfo(file.Path) : null,
            ["img", var id, var name] => mods.FirstOrDefault(m => m.Id.ToString() == id)?.Pictures
                .FirstOrDefault(p => Path.GetFileName(p) == name) is { } picture ? new FileInfo(picture) : null,
            _ => null,
        };
        switch (answer)
        {
            case null:
                Send(response, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
                break;
            case FileInfo file:
                response.StatusCode = 200;
                response.ContentType = path[0] == "img" ? "image/" + file.Extension.TrimStart('.') : "application/octet-stream";
                response.ContentLength64 = file.Length;
                if (path[0] == "dl") response.AddHeader("Content-Disposition", $"attachment; filename=\"{file.Name}\"");
                using (var stream = file.OpenRead()) stream.CopyTo(response.OutputStream);
                response.Close();
                break;
            case string text:
                Send(response, 200, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text));
                break;
            default:
                Send(response, 200, "application/json", JsonSerializer.SerializeToUtf8Bytes(answer));
                break;
        }
        Console.WriteLine($"{response.StatusCode} {request.Url.PathAndQuery}");

        object Page(IEnumerable<Mod> found)
        {
            var all = found.ToList();
            int page = Math.Max(1, Int("_nPage", 1)), size = Math.Max(1, Int("_nPerpage", 15));
            return new
            {
                _aMetadata = new { _nRecordCount = all.Count, _nPerpage = size, _bIsComplete = page * size >= all.Count },
                _aRecords = all.Skip((page - 1) * size).Take(size).Select(Record),
            };
        }
    }
    catch (Exception e) when (e is not HttpListenerException)
    {
        Console.WriteLine($"500 {request.Url!.PathAndQuery}: {e.Message}");
        try { Send(response, 500, "text/plain", Encoding.UTF8.GetBytes(e.Message)); }
        catch (Exception) { }
    }
    catch (HttpListenerException) { }
}

static void Send(HttpListenerResponse response, int status, string type, byte[] body)
{
    response.StatusCode = status;
    response.ContentType = type;
    response.ContentLength64 = body.Length;
    response.OutputStream.Write(body);
    response.Close();
}

List<Mod> Mods()
{
    var mods = new List<Mod>();
    foreach (var dir in Directory.EnumerateDirectories(folder))
    {
        var json = Path.Combine(dir, "mod.json");
        if (!int.TryParse(Path.GetFileName(dir), out var id) || !File.Exists(json)) continue;
        var info = JsonSerializer.Deserialize<ModJson>(File.ReadAllText(json), options)!;
        var files = (info.Files ?? []).Select((f, i) => new ModFile(f.Id ?? id * 100 + i + 1, f,
            Path.Combine(dir, f.Name), f.Added ?? File.GetLastWriteTimeUtc(Path.Combine(dir, f.Name)))).ToList();
        var added = info.Added ?? File.GetLastWriteTimeUtc(json);
        mods.Add(new Mod(id, info.Name ?? Path.GetFileName(dir), info.Category ?? "Other", info, files,
            Directory.EnumerateFiles(dir).Where(p => pictures.Contains(Path.GetExtension(p).ToLowerInvariant()))
                .Order(StringComparer.Ordinal).ToList(),
            added, info.Modified ?? files.Select(f => f.Added).Append(added).Max()));
    }
    var ids = Categories(mods);
    return mods.Select(m => m with { CategoryId = ids[m.Category] }).ToList();
}

static Dictionary<string, int> Categories(List<Mod> mods) =>
    mods.Select(m => m.Category).Distinct().Order(StringComparer.OrdinalIgnoreCase)
        .Select((name, i) => (name, i)).ToDictionary(c => c.name, c => c.i + 1);

static IEnumerable<Mod> Sorted(List<Mod> mods, string? sort) => sort switch
{
    "Generic_LatestUpdated" => mods.OrderByDescending(m => m.Modified),
    "Generic_Newest" => mods.OrderByDescending(m => m.Added),
    "Generic_MostLiked" => mods.OrderByDescending(m => m.Info.Likes),
    "Generic_MostViewed" => mods.OrderByDescending(m => m.Info.Views),
    _ => throw new ArgumentException("Unknown sort: " + sort),
};

// Best match: a hit in the name before a hit in the submitter or the description.
static IEnumerable<Mod> Search(List<Mod> mods, string text) =>
    mods.Where(m => m.Name.Contains(text, StringComparison.OrdinalIgnoreCase)
                    || (m.Info.Submitter ?? "").Contains(text, StringComparison.OrdinalIgnoreCase)
                    || (m.Info.Text ?? "").Contains(text, StringComparison.OrdinalIgnoreCase))
        .OrderBy(m => m.Name.Contains(text, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
        .ThenByDescending(m => m.Modified);

static ModFile? FileOf(List<Mod> mods, string id) =>
    mods.SelectMany(m => m.Files).FirstOrDefault(f => f.Id.ToString() == id);

// The archive's own entry list, one '/'-separated path a line.
static string Entries(string archive)
{
    using var opened = ArchiveFactory.OpenArchive(archive);
    return string.Join("\n", opened.Entries.Where(e => !e.IsDirectory && e.Key is not null).Select(e => e.Key!.Replace('\\', '/')));
}

Dictionary<string, object?> Record(Mod m) => new()
{
    ["_idRow"] = m.Id,
    ["_sModelName"] = "Mod",
    ["_sName"] = m.Name,
    ["_sProfileUrl"] = $"https://gamebanana.com/mods/{m.Id}",
    ["_aSubmitter"] = new { _sName = m.Info.Submitter ?? "" },
    ["_aRootCategory"] = new { _idRow = m.CategoryId, _sName = m.Category },
    ["_sVersion"] = m.Info.Version ?? "",
    ["_tsDateAdded"] = m.Added.ToUnixTimeSeconds(),
    ["_tsDateModified"] = m.Modified.ToUnixTimeSeconds(),
    ["_nLikeCount"] = m.Info.Likes,
    ["_nViewCount"] = m.Info.Views,
    ["_aPreviewMedia"] = new
    {
        _aImages = m.Pictures.Select(p => new { _sType = "screenshot", _sBaseUrl = $"{site}/img/{m.Id}", _sFile = Path.GetFileName(p) }),
    },
    ["_bIsObsolete"] = m.Info.Obsolete,
};

Dictionary<string, object?> Profile(Mod m)
{
    var record = Record(m);
    record["_sText"] = m.Info.Text ?? "";
    record["_nDownloadCount"] = m.Info.Downloads;
    record["_aFiles"] = m.Files.Select(f => new
    {
        _idRow = f.Id,
        _sFile = Path.GetFileName(f.Path),
        _nFilesize = new FileInfo(f.Path).Length,
        _sDescription = f.Info.Description ?? "",
        _tsDateAdded = f.Added.ToUnixTimeSeconds(),
        _nDownloadCount = f.Info.Downloads,
        _sDownloadUrl = $"{site}/dl/{f.Id}",
        _sMd5Checksum = Md5(f.Path),
        _sVersion = f.Info.Version ?? "",
        _sClamAvResult = f.Info.Clean ?? true ? "clean" : "infected",
    }).ToList();
    return record;
}

// Hashed once per file content (path, size and time on disk).
string Md5(string path)
{
    var info = new FileInfo(path);
    return hashes.GetOrAdd((path, info.Length, info.LastWriteTimeUtc), _ =>
    {
        using var stream = info.OpenRead();
        return Convert.ToHexStringLower(MD5.HashData(stream));
    });
}

record ModJson(string? Name, string? Submitter, string? Category, string? Version, string? Text, int Likes, int Views,
    int Downloads, bool Obsolete, DateTimeOffset? Added, DateTimeOffset? Modified, List<FileJson>? Files);

record FileJson(int? Id, string Name, string? Version, string? Description, DateTimeOffset? Added, bool? Clean, int Downloads);

record ModFile(int Id, FileJson Info, string Path, DateTimeOffset Added);

record Mod(int Id, string Name, string Category, ModJson Info, List<ModFile> Files, List<string> Pictures,
    DateTimeOffset Added, DateTimeOffset Modified, int CategoryId = 0);
