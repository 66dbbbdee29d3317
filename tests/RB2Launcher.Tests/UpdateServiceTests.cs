/*
 * Tests UpdateService's feed check, package download and install against a small loopback HTTP
 * server and a temporary root made for each instance. The feed's location comes from the
 * process-wide RB2_UPDATE_BASE_URL variable, so the tests share one class, which xUnit does not
 * run in parallel. Dispose clears the variable and stops the server. Game hashes an in-memory zip
 * into a feed entry naming this server's URL, and ApplyAsync either downloads that package or
 * takes a given file. Until polls a condition while pumping the UI dispatcher, for the window
 * tests.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;

namespace RB2Launcher.Tests;

// One class, so the tests that point RB2_UPDATE_BASE_URL at their server never overlap.
public sealed class UpdateServiceTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("rb2-update-").FullName;
    /// <summary>
    /// Each test gets its own listener on a free loopback port.
    /// </summary>
    private readonly Server server = new();

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("RB2_UPDATE_BASE_URL", null);
        server.Dispose();
        Directory.Delete(root, true);
    }

    // A release signed with any key but the compiled-in one is refused, by the check and by
    // --updater-test (exit 2).
    [Fact]
    public async Task StandInReleaseIsRefused()
    {
        // The list is signed by a key made here, not the compiled-in one.
        ServeSignedList();
        Assert.Null(await UpdateService.FetchAsync());
        Assert.Equal("the update list's signature did not match", UpdateService.LastCheckError);
        string report = Path.Combine(root, "report.txt");
        // Test returns 2 when no manifest is found, and its report says why.
        Assert.Equal(2, UpdateService.Test(report, []));
        Assert.Contains("manifest: none (the update list's signature did not match)", File.ReadAllLines(report));
    }

    [Fact]
    public async Task SilentServerTimesOut()
    {
        // The server waits 20 seconds before answering. The expected message shows the check gives
        // up before that.
        server.Hang = true;
        Environment.SetEnvironmentVariable("RB2_UPDATE_BASE_URL", server.Url);
        Assert.Null(await UpdateService.FetchAsync());
        Assert.Equal("the connection timed out", UpdateService.LastCheckError);
    }

    // The window checks when it opens (silently) and on its button (in the status line).
    [AvaloniaFact]
    public async Task WindowChecksWhenOpenedAndOnTheButton()
    {
        ServeSignedList();
        MainWindow window = new();
        window.Show();
        // Opening the window starts a check, and the request for the signature shows it reached
        // the server. A check on opening puts no error in the window.
        await Until(() => server.Requests.Contains("/version.json.sig"));
        Assert.DoesNotContain(LauncherTests.Texts(window), text => text.Contains("signature"));
        int before = server.Requests.Count;
        LauncherTests.Click(window, "Check for Updates");
        await Until(() => LauncherTests.Texts(window).Contains(
            "Could not check for updates (the update list's signature did not match). Try again in a moment."));
        // The button's check fetches the list and its signature, which makes two requests.
        Assert.Equal(before + 2, server.Requests.Count);

        // Nothing normally listens on loopback port 1, so this error comes from the connection,
        // not the signature.
        Environment.SetEnvironmentVariable("RB2_UPDATE_BASE_URL", "http://127.0.0.1:1");
        LauncherTests.Click(window, "Check for Updates");
        await Until(() => LauncherTests.Texts(window).Any(text => text.StartsWith("Could not check for updates (")
            && !text.Contains("signature")));
        window.Close();
    }

    // As the window's Update button does it: no package yet, so it is downloaded, then applied over
    // the root, keeping the player's folders.
    [Fact]
    public async Task ApplyAsyncDownloadsAndApplies()
    {
        // The root holds files the package replaces or deletes, plus the player's config, save and
        // assets/DB_SAVE, which must survive.
        Write("game.txt", "old");
        Write("old.txt", "old");
        Write("sub/gone.txt", "old");
        Write("Config/Game.ini", "[Video]\nWidth=1280\n\n[Audio]\nVolume=5\n");
        Write("Config/Graphics.ini", "mine");
        Write("SaveData/slot.sav", "mine");
        Write("assets/DB_SAVE", "mine");
        // The package tries to overwrite the player's files and also adds entries that the
        // assertions show are skipped: savedata in another case, and Modloader.
        byte[] zip = Zip(("game.txt", "new"), ("new/added.txt", "new"), ("Config/Graphics.ini", "theirs"),
            ("SaveData/slot.sav", "theirs"), ("savedata/other.sav", "theirs"), ("assets/DB_SAVE", "theirs"),
            ("Modloader/x.txt", "theirs"), ("Backups/x.txt", "theirs"));
        server.Files["/RB2_Update_1.1.zip"] = zip;
        // old.txt and sub/gone.txt are to be deleted. The config edits would add Height under
        // Video and set Volume under Audio, but only missing keys are added, so Volume stays 5.
        GameUpdate game = Game(zip, "[\"old.txt\",\"sub/gone.txt\"]",
            "[{\"file\":\"Game.ini\",\"section\":\"Video\",\"key\":\"Height\",\"value\":\"720\"},"
            + "{\"file\":\"Game.ini\",\"section\":\"Audio\",\"key\":\"Volume\",\"value\":\"9\"}]");
        string downloads = Directory.CreateDirectory(Path.Combine(root, "downloads")).FullName;
        List<double> progress = [];

        // With no file given (null), ApplyAsync downloads into downloads first. Sync reports
        // progress on the calling thread, so the list is filled before ApplyAsync's task
        // completes.
        await UpdateService.ApplyAsync(game, root, null, downloads, new Sync(progress.Add));

        Assert.Equal(1.0, progress[^1]);
        Assert.True(File.Exists(Path.Combine(downloads, "RB2_Update_1.1.zip")));
        Assert.Equal("new", Read("game.txt"));
        Assert.Equal("new", Read("new/added.txt"));
        foreach (string kept in new[] { "Config/Graphics.ini", "SaveData/slot.sav", "assets/DB_SAVE" })
            Assert.Equal("mine", Read(kept));
        foreach (string skipped in new[] { "savedata/other.sav", "Modloader/x.txt", "old.txt", "sub" })
            Assert.False(Path.Exists(Path.Combine(root, skipped)), skipped);
        // Height goes after the last Video line, before the blank line, and the existing Volume=5
        // is left.
        Assert.Equal("[Video]\nWidth=1280\nHeight=720\n\n[Audio]\nVolume=5\n", Read("Config/Game.ini"));
        // installed_update.txt records the package's hash.
        Assert.Equal(game.ZipSha256, Read("Config/installed_update.txt"));
        // The replaced and deleted files were copied into the single folder under Backups, keeping
        // their relative paths.
        string backup = Directory.GetDirectories(Path.Combine(root, "Backups")).Single();
        Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "game.txt")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "sub", "gone.txt")));
        // The working folder .update_tmp is gone afterwards.
        Assert.False(Directory.Exists(Path.Combine(root, ".update_tmp")));
    }

    // A package whose entries are all skipped still applies its delete list.
    [Fact]
    public async Task PackageOfSkippedEntriesStillDeletes()
    {
        Write("old.txt", "old");
        byte[] zip = Zip(("SaveData/slot.sav", "theirs"));
        string file = Path.Combine(root, "RB2_Update_1.1.zip");
        File.WriteAllBytes(file, zip);
        // The file argument is the saved package, so nothing is downloaded.
        await UpdateService.ApplyAsync(Game(zip, "[\"old.txt\"]", "[]"), root, file, root, new Sync(_ => { }));
        Assert.False(File.Exists(Path.Combine(root, "old.txt")));
    }

    // A game package that fails to install leaves the update row and its Update button up, to try again.
    [AvaloniaFact]
    public async Task FailedInstallKeepsTheUpdateOffered()
    {
        MainWindow window = new(preview: true);
        window.Show();
        // Parse takes the feed bytes and the installed version; with 0.9 installed it returns a
        // manifest for 1.1.
        UpdateManifest manifest = UpdateService.Parse(Feed("{\"version\":\"1.1\",\"exe_sha256\":\"E\",\"zip\":\"RB2_Update_1.1.zip\",\"zip_sha256\":\"A\",\"url\":\"u\"}"), "0.9")!;
        // Reflection sets the window's private manifest and calls its private Install, as the
        // Update button would, with a file that is not a zip.
        typeof(MainWindow).GetField("manifest", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(window, manifest);
        string file = Path.Combine(root, "RB2_Update_1.1.zip");
        File.WriteAllText(file, "not a zip");
        _ = typeof(MainWindow).GetMethod("Install", BindingFlags.NonPublic | BindingFlags.Instance, [typeof(string), typeof(GameUpdate)])!.Invoke(window, [file, manifest.Game]);
        await Until(() => LauncherTests.Texts(window).Contains("Update not installed"));
        Assert.Contains("Game update 1.1 is available", LauncherTests.Texts(window));
        // The private updateButton must stay visible so the player can try again.
        Button update = (Button)typeof(MainWindow).GetField("updateButton", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;
        Assert.True(update.IsEffectivelyVisible);
        window.Close();
    }

    // A package that fails leaves the game as it was: not a zip, a zip whose delete list turns
    // unsafe after files were replaced, a file that is not the published one.
    [Theory]
    [InlineData("not a zip", "[]", false)]
    [InlineData("zip", "[\"../outside.txt\"]", false)]
    [InlineData("zip", "[]", true)]
    [InlineData("unsafe zip", "[]", false)]
    public async Task FailedPackageRollsBack(string kind, string delete, bool wrongHash)
    {
        Write("game.txt", "old");
        byte[] package = kind == "not a zip" ? Encoding.UTF8.GetBytes(kind)
            : Zip(("game.txt", "new"), ("added.txt", "new"), (kind == "zip" ? "ok.txt" : "../evil.txt", "new"));
        string file = Path.Combine(root, "RB2_Update_1.1.zip");
        File.WriteAllBytes(file, package);
        // With wrongHash the feed carries the hash of one byte, so the file does not match it.
        GameUpdate game = Game(wrongHash ? [1] : package, delete, "[]");

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            UpdateService.ApplyAsync(game, root, file, root, new Sync(_ => { })));
        // Every failure must leave game.txt old, add nothing and write no installed_update.txt.
        Assert.Equal("old", Read("game.txt"));
        Assert.False(File.Exists(Path.Combine(root, "added.txt")));
        Assert.False(File.Exists(Path.Combine(root, "Config", "installed_update.txt")));
    }

    // A download that is a web page, or not the published bytes, is not kept and changes nothing.
    [Theory]
    [InlineData("text/html")]
    [InlineData("application/zip")]
    public async Task FailedDownloadChangesNothing(string type)
    {
        Write("game.txt", "old");
        byte[] zip = Zip(("game.txt", "new"));
        // The served body is one byte short, so its hash differs; with text/html the response also
        // looks like a web page.
        server.Files["/RB2_Update_1.1.zip"] = zip[..^1];
        server.Type = type;
        string downloads = Directory.CreateDirectory(Path.Combine(root, "downloads")).FullName;
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            UpdateService.ApplyAsync(Game(zip, "[]", "[]"), root, null, downloads, new Sync(_ => { })));
        // The bad download is not left in downloads.
        Assert.Empty(Directory.GetFiles(downloads));
        Assert.Equal("old", Read("game.txt"));
    }

    [Theory]
    [InlineData("a=1\r\nb=2\r\n", "", "c", "a=1\r\nb=2\r\nc=3\r\n")]
    [InlineData("[V]\nW=1\n\n\n", "V", "w", "[V]\nW=1\n\n\n")]
    [InlineData("[V]\n=1\n[X]\n", "v", "x", "[V]\n=1\nx=3\n[X]\n")]
    [InlineData("", "S", "k", "[S]\nk=3\n")]
    public void ConfigLinesAddOnlyMissingKeys(string text, string section, string key, string expected)
    {
        Assert.Equal(expected, UpdateService.AddMissingKey(text, section, key, "3"));
    }

    [Fact]
    public async Task BaseWithoutPackageIsNotApplied()
    {
        // The only package is for base 1.0 while 0.9 is installed, so NeedsFullDownload is true
        // and ApplyAsync throws.
        byte[] feed = Feed("{\"version\":\"1.1\",\"exe_sha256\":\"E\",\"packages\":[{\"base\":\"1.0\",\"zip\":\"A.zip\",\"zip_sha256\":\"A\",\"url\":\"u\"}]}");
        GameUpdate game = UpdateService.Parse(feed, "0.9")!.Game;
        Assert.True(game.NeedsFullDownload);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            UpdateService.ApplyAsync(game, root, null, root, new Sync(_ => { })));
    }

    // What "Choose file" and the Downloads watch rest on: the finished copy with the package's hash.
    [Fact]
    public async Task FindPackageTakesOnlyTheFinishedCopy()
    {
        byte[] zip = Zip(("game.txt", "new"));
        GameUpdate game = Game(zip, "[]", "[]");
        // A truncated copy under the exact name is passed over, and a complete copy under the "
        // (1)" duplicate name is found by its hash.
        File.WriteAllBytes(Path.Combine(root, "RB2_Update_1.1.zip"), zip[..10]);
        Assert.Null(await UpdateService.FindPackageAsync(root, game));
        File.WriteAllBytes(Path.Combine(root, "RB2_Update_1.1 (1).zip"), zip);
        Assert.Equal(Path.Combine(root, "RB2_Update_1.1 (1).zip"), await UpdateService.FindPackageAsync(root, game));
    }

    private void ServeSignedList()
    {
        byte[] list = Feed("{\"version\":\"1.1\",\"exe_sha256\":\"E\",\"zip\":\"a.zip\",\"zip_sha256\":\"A\",\"url\":\"u\"}");
        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        server.Files["/version.json"] = list;
        server.Files["/version.json.sig"] = key.SignData(list, HashAlgorithmName.SHA256);
        Environment.SetEnvironmentVariable("RB2_UPDATE_BASE_URL", server.Url);
    }

    private GameUpdate Game(byte[] zip, string delete, string config)
    {
        // Upper-case hex of the zip's SHA-256, which the feed publishes as zip_sha256.
        string hash = Convert.ToHexString(SHA256.HashData(zip));
        byte[] feed = Feed($"{{\"version\":\"1.1\",\"exe_sha256\":\"E\",\"zip\":\"RB2_Update_1.1.zip\",\"zip_sha256\":\"{hash}\","
            + $"\"url\":\"{server.Url}/RB2_Update_1.1.zip\",\"delete\":{delete},\"config\":{config}}}");
        return UpdateService.Parse(feed, "0.9")!.Game;
    }

    /// <summary>
    /// Wraps a game entry in a feed with a fixed launcher entry.
    /// </summary>
    private static byte[] Feed(string game) => Encoding.UTF8.GetBytes(
        "{\"launcher\":{\"version\":\"1.0.2\",\"asset\":\"a\",\"sha256\":\"00\"},\"game\":" + game + "}");

    private static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using MemoryStream memory = new();
        // The archive is disposed before ToArray, so its central directory is already in the
        // stream.
        using (ZipArchive archive = new(memory, ZipArchiveMode.Create))
            foreach ((string name, string text) in entries)
                using (StreamWriter writer = new(archive.CreateEntry(name).Open()))
                    writer.Write(text);
        return memory.ToArray();
    }

    private void Write(string name, string text)
    {
        string path = Path.Combine(root, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    private string Read(string name) => File.ReadAllText(Path.Combine(root, name));

    private static async Task Until(Func<bool> done)
    {
        // Polls up to 400 times, 25 ms apart (about 10 seconds), running dispatcher jobs each time
        // so window work moves on, then asserts the condition.
        for (int wait = 0; wait < 400 && !done(); wait++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
        Assert.True(done());
    }

    /// <summary>
    /// Calls the action at once on the reporting thread, with no posting to a synchronization
    /// context as Progress&lt;T&gt; does.
    /// </summary>
    private sealed class Sync(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }

    /// <summary>A loopback HTTP server for the files a test puts in it; Hang keeps every request waiting.</summary>
    private sealed class Server : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, and Url reads the one chosen.
        /// </summary>
        private readonly TcpListener listener = new(IPAddress.Loopback, 0);
        public readonly Dictionary<string, byte[]> Files = [];
        public readonly List<string> Requests = [];
        public bool Hang;
        public string Type = "application/octet-stream";

        public Server()
        {
            listener.Start();
            _ = Task.Run(Serve);
        }

        public string Url => $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";

        private async Task Serve()
        {
            while (true)
            {
                TcpClient client;
                // Stop makes the pending accept throw, which ends the loop.
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        NetworkStream stream = client.GetStream();
                        StreamReader reader = new(stream);
                        // Takes the path from the request line, then reads header lines up to the
                        // blank line.
                        string path = (await reader.ReadLineAsync())!.Split(' ')[1];
                        while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                        // Requests is locked because each connection runs on its own task.
                        lock (Requests) Requests.Add(path);
                        if (Hang)
                            await Task.Delay(TimeSpan.FromSeconds(20));
                        // An unknown path gets a 404 with an empty body.
                        byte[] body = Files.GetValueOrDefault(path) ?? [];
                        await stream.WriteAsync(Encoding.ASCII.GetBytes(
                            $"HTTP/1.1 {(Files.ContainsKey(path) ? "200 OK" : "404 Not Found")}\r\nContent-Length: {body.Length}\r\n"
                            + $"Content-Type: {Type}\r\nConnection: close\r\n\r\n"));
                        await stream.WriteAsync(body);
                    }
                });
            }
        }

        public void Dispose() => listener.Stop();
    }
}
