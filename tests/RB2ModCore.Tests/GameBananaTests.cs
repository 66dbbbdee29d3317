/*
 * Tests the GameBanana client against a small HTTP server on loopback, which the constructor
 * points the client at through RB2_GAMEBANANA_URL. Site records the path and query of each request
 * and replies with whatever the current test put in Answer. Each test sets Answer, calls client
 * methods, then checks both the parsed result and the recorded requests in Asked. Request counts
 * show whether a call was skipped or made only once. The variable is set before the client is
 * built, and Dispose stops the server and deletes the download folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RB2ModCore;

namespace RB2ModCore.Tests;

/// <summary>The GameBanana client against a server on loopback that RB2_GAMEBANANA_URL points it at.</summary>
public sealed class GameBananaTests : IDisposable
{
    /// <summary>
    /// Started in a field initializer, so the server is listening and its port is known before the
    /// constructor reads site.Url.
    /// </summary>
    readonly Site site = new();
    readonly GameBananaClient client;
    /// <summary>
    /// Each test instance gets its own temporary download folder; Dispose deletes it with
    /// everything in it.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("rb2gb").FullName;

    public GameBananaTests()
    {
        Environment.SetEnvironmentVariable("RB2_GAMEBANANA_URL", site.Url + "/");
        client = new GameBananaClient();
    }

    public void Dispose()
    {
        site.Dispose();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Serializes anonymous objects to UTF-8 JSON, so answers carry GameBanana's own field names
    /// such as _idRow.
    /// </summary>
    static byte[] Json(object value) => JsonSerializer.SerializeToUtf8Bytes(value);

    /// <summary>
    /// One mod record in the list shape. Its first image has all three sizes and its second only
    /// the full file, which lets the browse test check the fallback.
    /// </summary>
    static object ModRecord(int id, string name) => new
    {
        _idRow = id, _sName = name, _sProfileUrl = $"https://gamebanana.com/mods/{id}",
        _aSubmitter = new { _sName = "Kakarot" }, _aRootCategory = new { _sName = "Characters" },
        _sVersion = "2.0", _tsDateAdded = 1700000000, _tsDateModified = 1710000000, _nLikeCount = 4, _nViewCount = 90,
        _aPreviewMedia = new
        {
            _aImages = new object[]
            {
                new { _sBaseUrl = "https://img/ss", _sFile = "a.jpg", _sFile220 = "220-a.jpg", _sFile530 = "530-a.jpg" },
                new { _sBaseUrl = "https://img/ss", _sFile = "b.jpg" },
            },
        },
        _bIsObsolete = false,
    };

    /// <summary>
    /// One file record. The default md5 matches no body, and clean set to false writes a scan
    /// result other than "clean", which the client reads as not clean.
    /// </summary>
    static object FileRecord(int id, string name, long added, string md5 = "00", bool clean = true) => new
    {
        _idRow = id, _sFile = name, _nFilesize = 10, _sDownloadUrl = $"/dl/{id}", _sMd5Checksum = md5,
        _tsDateAdded = added, _sVersion = "1.0", _sDescription = "", _sClamAvResult = clean ? "clean" : "infected",
        _nDownloadCount = 3,
    };

    /// <summary>
    /// Builds a GbFile directly, with size 0 and the Unix epoch as its date, for client methods
    /// that take a file instead of fetching one.
    /// </summary>
    static GbFile File(int id, string name, string md5 = "", string url = "") =>
        new(id, name, 0, url, md5, DateTimeOffset.UnixEpoch, "", "", true, 0);

    [Fact]
    public async Task BrowseListsAPageOfTheGamesModsAndSearchesByText()
    {
        // One answer serves every path, so both the browse and the search below get the same
        // two-mod page.
        site.Answer = _ => (200, Json(new
        {
            _aMetadata = new { _nRecordCount = 31, _bIsComplete = false },
            _aRecords = new[] { ModRecord(7, "Goku"), ModRecord(8, "Vegeta") },
        }));

        // Page 2, the second sort key and category 5 must all show up in the query string checked
        // below.
        var page = await client.Browse(2, GameBananaClient.Sorts[1].Key, category: 5);
        Assert.Equal((31, false), (page.Total, page.Complete));
        Assert.Equal(["Goku", "Vegeta"], page.Mods.Select(m => m.Name));
        var goku = page.Mods[0];
        Assert.Equal(("Kakarot", "Characters", "2.0", 4, 90), (goku.Submitter, goku.Category, goku.Version, goku.Likes, goku.Views));
        // Unix seconds become a DateTimeOffset, and Modified comes from the modified stamp
        // 1710000000, not the added one.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1710000000), goku.Modified);
        // A picture without the smaller sizes is given in its one size.
        Assert.Equal([new GbImage("https://img/ss/220-a.jpg", "https://img/ss/530-a.jpg", "https://img/ss/a.jpg"),
            new GbImage("https://img/ss/b.jpg", "https://img/ss/b.jpg", "https://img/ss/b.jpg")], goku.Images);
        // Single proves the browse made exactly one request.
        var listed = site.Asked.Single();
        Assert.StartsWith("/Mod/Index?", listed);
        Assert.Contains("_nPage=2", listed);
        Assert.Contains("_sSort=" + GameBananaClient.Sorts[1].Key, listed);
        // %5B and %5D are encoded square brackets, so this is _aFilters[Generic_Game]=GameId.
        Assert.Contains($"_aFilters%5BGeneric_Game%5D={GameBananaClient.GameId}", listed);
        Assert.Contains("_aFilters%5BGeneric_Category%5D=5", listed);

        // With search text the client uses the search endpoint instead. The space is encoded as
        // %20 and the category passed in is left out.
        await client.Browse(1, GameBananaClient.Sorts[0].Key, 5, "goku ssj");
        var searched = site.Asked.Last();
        Assert.StartsWith("/Util/Search/Results?", searched);
        Assert.Contains("_sSearchString=goku%20ssj", searched);
        Assert.Contains($"_idGameRow={GameBananaClient.GameId}", searched);
        Assert.DoesNotContain("Category", searched);
    }

    [Fact]
    public async Task CategoriesComeWithTheirCounts()
    {
        site.Answer = _ => (200, Json(new[] { new { _idRow = 3, _sName = "Characters", _nItemCount = 12 } }));
        // The category list comes as a bare JSON array; each record maps to a GbCategory of ID,
        // name and item count.
        Assert.Equal([new GbCategory(3, "Characters", 12)], await client.Categories());
        Assert.Contains($"_idGameRow={GameBananaClient.GameId}", site.Asked.Single());
    }

    [Fact]
    public async Task FilesOfSeveralModsComeInOneRequest()
    {
        site.Answer = _ => (200, Json(new object[]
        {
            new { _idRow = 7, _aFiles = new[] { FileRecord(70, "goku.zip", 1700000000, "ab12"), FileRecord(71, "bad.rb2mod", 1700000001, clean: false) } },
            // GameBanana writes an empty list where a mod has no files.
            new { _idRow = 8, _aFiles = Array.Empty<object>() },
        }));

        // Both IDs go into one comma-separated _csvRowIds query, and the result is keyed by mod
        // ID.
        var files = await client.Files([7, 8]);
        Assert.Contains("/Mod/Multi?_csvRowIds=7,8", site.Asked.Single());
        Assert.Empty(files[8]);
        Assert.Equal(new GbFile(70, "goku.zip", 10, "/dl/70", "ab12", DateTimeOffset.FromUnixTimeSeconds(1700000000),
            "1.0", "", true, 3), files[7][0]);
        Assert.False(files[7][1].Clean);
        // No mods, no request.
        Assert.Empty(await client.Files([]));
        // Still one request, because the call with no mods returned an empty result without asking
        // the server.
        Assert.Single(site.Asked);
    }

    [Fact]
    public async Task AProfileHasItsTextAsPlainTextAndItsFiles()
    {
        // Only the profile path answers; any other path gets 404.
        site.Answer = path => path == "/Mod/7/ProfilePage" ? (200, Json(new
        {
            _idRow = 7, _sName = "Goku", _sText = "<p>Goku &amp; <b>Vegeta</b><br>two forms</p><ul><li>one</li></ul>",
            _nDownloadCount = 250, _aFiles = new[] { FileRecord(70, "goku.rb2mod", 1700000000) },
        })) : (404, []);

        var profile = await client.Profile(7);
        Assert.Equal((7, "Goku", 250), (profile.Mod.Id, profile.Mod.Name, profile.Downloads));
        // The HTML is flattened. &amp; is decoded and tags are dropped, while <br> and the break
        // between the paragraph and the list item each become one newline.
        Assert.Equal("Goku & Vegeta\ntwo forms\none", profile.Text);
        Assert.Equal("goku.rb2mod", profile.Files.Single().Name);
    }

    [Fact]
    public async Task AnArchivesListingIsReadOnceAndNamesTheRb2ModsItBrings()
    {
        // The listing mixes \r\n and \n line ends with backslash separators, so both kinds of
        // normalising are tested.
        site.Answer = path => path == "/File/70/RawFileList"
            ? (200, Encoding.UTF8.GetBytes("Pack/goku.rb2mod\r\nPack\\Sub\\vegeta.RB2MOD\nPack/readme.txt\n")) : (404, []);

        // Backslashes become forward slashes, and the case of names and extensions is kept.
        Assert.Equal(["Pack/goku.rb2mod", "Pack/Sub/vegeta.RB2MOD", "Pack/readme.txt"], await client.ArchiveContents(70));
        // Only the .rb2mod entries are named, matched without regard to case and by file name
        // alone. The listing fetched above is reused, as the Single check shows.
        Assert.Equal(["goku.rb2mod", "vegeta.RB2MOD"], await client.Rb2ModsIn(File(70, "pack.7z")));
        Assert.Single(site.Asked);
        // A bare .rb2mod brings itself, a file of another kind nothing; neither is asked about.
        Assert.Equal(["solo.rb2mod"], await client.Rb2ModsIn(File(71, "solo.rb2mod")));
        Assert.Empty(await client.Rb2ModsIn(File(72, "notes.txt")));
        Assert.Single(site.Asked);
    }

    [Fact]
    public async Task ADownloadIsKeptOnlyWhenItsMd5IsGameBananas()
    {
        // Random bytes, so the MD5 below matches only this exact body.
        var bytes = RandomNumberGenerator.GetBytes(300_000);
        site.Answer = _ => (200, bytes);
        // The expected checksum is the lower-case hex of the body's MD5.
        var md5 = Convert.ToHexString(MD5.HashData(bytes)).ToLowerInvariant();
        var progress = new Seen();

        // The file is saved under its own name in the given folder, and its path is returned.
        var path = await client.Download(File(70, "goku.zip", md5, site.Url + "/dl/70"), folder, progress);
        Assert.Equal(Path.Combine(folder, "goku.zip"), path);
        Assert.Equal(bytes, System.IO.File.ReadAllBytes(path));
        // Progress starts at 0 and ends at 1, and the check after this never lets it go down
        // between reports.
        Assert.Equal(0, progress.Values[0]);
        Assert.Equal(1, progress.Values[^1]);
        Assert.True(progress.Values.Zip(progress.Values.Skip(1)).All(p => p.First <= p.Second));

        // A checksum that doesn't match the body makes Download throw InvalidDataException, and
        // the file is not left in the folder.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            client.Download(File(71, "other.zip", "0123456789abcdef0123456789abcdef", site.Url + "/dl/71"), folder));
        Assert.False(System.IO.File.Exists(Path.Combine(folder, "other.zip")));
    }

    [Fact]
    public async Task APictureComesAsItsBytes()
    {
        site.Answer = path => path == "/img/a.png" ? (200, [1, 2, 3]) : (404, []);
        // Image returns the response body's bytes unchanged.
        Assert.Equal([1, 2, 3], await client.Image(site.Url + "/img/a.png"));
    }

    [Theory]
    [InlineData("status", typeof(HttpRequestException))]
    [InlineData("json", typeof(JsonException))]
    [InlineData("timeout", typeof(TaskCanceledException))]
    public async Task FailuresReachTheCallersAsTheExceptionsTheyCatch(string failure, Type expected)
    {
        // "status" answers 500 and "json" answers a JSON body cut off mid-array. Anything else
        // gives status 0, which Site never answers, so only the client's timeout ends the request.
        site.Answer = _ => failure switch
        {
            "status" => (500, Encoding.UTF8.GetBytes("down")),
            "json" => (200, Encoding.UTF8.GetBytes("{\"_aRecords\": [")),
            _ => (0, []),
        };
        // The client waits 30 s for an answer; a second is enough here.
        var http = (HttpClient)typeof(GameBananaClient).GetField("http", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(client)!;
        http.Timeout = TimeSpan.FromSeconds(1);

        // Record.ExceptionAsync captures whatever Browse throws, and IsAssignableFrom accepts
        // subclasses of the expected type.
        var thrown = await Record.ExceptionAsync(() => client.Browse(1, GameBananaClient.Sorts[0].Key));
        Assert.IsAssignableFrom(expected, thrown);
    }

    [Fact]
    public async Task UpdatesListTheNewestCleanInstallableFileOfAnInstalledMod()
    {
        // The using disposes the test game install when the test ends.
        using var test = new TestGame();
        var mod = new GbMod(7, "Goku", "", "", "", "1.0", default, default, 0, 0, [], false);
        var installed = new GbFile(70, "goku.rb2mod", 10, "", "", DateTimeOffset.FromUnixTimeSeconds(1700000000), "1.0", "", true, 0);
        // Two installed files are recorded from the same mod 7 and file 70, so one mod ID serves
        // both records.
        ModDownloads.Record(test.Game, "goku.rb2mod", "Goku", mod, installed);
        ModDownloads.Record(test.Game, "gohan.rb2mod", "Gohan", mod, installed);
        // The files: 70 is the installed one, 71 is newer, 72 is newer still but not clean, and 73
        // is newest but its listing holds only readme.txt.
        site.Answer = path => path.StartsWith("/Mod/Multi") ? (200, Json(new[]
        {
            new
            {
                _idRow = 7, _aFiles = new[]
                {
                    FileRecord(70, "goku.rb2mod", 1700000000),
                    FileRecord(71, "goku2.rb2mod", 1700000100),
                    FileRecord(72, "goku3.rb2mod", 1700000200, clean: false),
                    FileRecord(73, "goku4.zip", 1700000300),
                },
            },
        })) : path == "/File/73/RawFileList" ? (200, Encoding.UTF8.GetBytes("readme.txt")) : (404, []);

        // A file counts as installable when Rb2ModsIn finds at least one .rb2mod in it; for file
        // 73 that uses the RawFileList answer above.
        async Task<bool> Installable(GbInstall r, GbFile f, CancellationToken c) => (await client.Rb2ModsIn(f, c)).Count > 0;
        // The newest file holds no .rb2mod and the next one failed the virus check: the update is the
        // one before, for both records of the mod, which is asked for once.
        var updates = await ModUpdates.Check(client, test.Game, _ => true, Installable);
        // Both records get file 71 in record order, and each keeps its own installed file name.
        Assert.Equal([(71, "goku.rb2mod"), (71, "gohan.rb2mod")], updates.Select(u => (u.File.Id, u.Installed.File)));
        // The & right after 7 shows that mod 7 is the only ID in the query, even though two
        // records name it.
        Assert.Contains("_csvRowIds=7&", site.Asked[0]);

        // A record whose file is gone asks GameBanana nothing.
        int asked = site.Asked.Count;
        // The predicate now reports every record's file as gone, so the result is empty.
        Assert.Empty(await ModUpdates.Check(client, test.Game, _ => false, Installable));
        Assert.Equal(asked, site.Asked.Count);
    }

    /// <summary>
    /// Keeps every progress report in order, so the download test can check the first, last and
    /// rising values.
    /// </summary>
    sealed class Seen : IProgress<double>
    {
        public readonly List<double> Values = [];
        public void Report(double value) => Values.Add(value);
    }

    /// <summary>An HTTP server on 127.0.0.1 (port 0): each request's path and query get the answer
    /// of <see cref="Answer"/>; a status of 0 never answers.</summary>
    sealed class Site : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port, and Url reads the chosen port back from
        /// LocalEndpoint after Start.
        /// </summary>
        readonly TcpListener listener = new(IPAddress.Loopback, 0);
        readonly CancellationTokenSource stop = new();
        readonly List<string> asked = [];
        /// <summary>
        /// Each test replaces this. It is called once per request from a worker task.
        /// </summary>
        public Func<string, (int Status, byte[] Body)> Answer = _ => (404, []);

        public Site()
        {
            listener.Start();
            // The accept loop runs unawaited for the server's whole life, and Dispose ends it.
            _ = Serve();
        }

        public string Url => $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";

        /// <summary>
        /// Returns a copy taken under the lock, since requests are added from other tasks while
        /// tests read.
        /// </summary>
        public List<string> Asked { get { lock (asked) return [.. asked]; } }

        async Task Serve()
        {
            while (!stop.IsCancellationRequested)
            {
                TcpClient connection;
                // Cancelling stop or stopping the listener makes the accept throw, which ends the
                // loop.
                try { connection = await listener.AcceptTcpClientAsync(stop.Token); }
                catch (Exception) { return; }
                // Each connection is served on its own task, so a request that is never answered
                // doesn't hold up the next accept.
                _ = Task.Run(async () =>
                {
                    using (connection)
                    {
                        var stream = connection.GetStream();
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        // The request line is method, target and version; the target is the path
                        // with its query, such as /Mod/Multi?_csvRowIds=7,8.
                        var target = (await reader.ReadLineAsync())!.Split(' ')[1];
                        // Skips the headers up to the blank line; request bodies are not read.
                        while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                        // The target is recorded before the answer is made, so unanswered requests
                        // still count in Asked.
                        lock (asked) asked.Add(target);
                        var (status, body) = Answer(target);
                        // Status 0 waits until Dispose cancels stop, and ContinueWith turns the
                        // cancellation into a normal completion so the task doesn't fault.
                        if (status == 0) await Task.Delay(Timeout.Infinite, stop.Token).ContinueWith(_ => { });
                        await stream.WriteAsync(Encoding.ASCII.GetBytes(
                            $"HTTP/1.1 {status} X\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                        await stream.WriteAsync(body);
                    }
                });
            }
        }

        public void Dispose()
        {
            // Cancelling first ends pending accepts and status-0 waits; stopping the listener then
            // frees the port.
            stop.Cancel();
            listener.Stop();
        }
    }
}
