using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using RB2Launcher;

namespace RB2Launcher.Tests;

public sealed class ContentServiceTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("rb2-content-").FullName;
    private readonly TcpListener server = new(IPAddress.Loopback, 0);
    private readonly Dictionary<string, byte[]> served = [];

    public ContentServiceTests()
    {
        server.Start();
        _ = Task.Run(Serve);
    }

    public void Dispose()
    {
        server.Stop();
        Directory.Delete(root, recursive: true);
    }

    private string Url(string name) => $"http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}/{name}";

    /// <summary>
    /// Answers each request with the bytes served under its path; "stall" sends its headers and
    /// a first piece, then nothing more.
    /// </summary>
    private async Task Serve()
    {
        while (true)
        {
            TcpClient client;
            try { client = await server.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    string name = (await new StreamReader(stream).ReadLineAsync() ?? "").Split(' ')[1].TrimStart('/');
                    byte[] body = name == "stall" ? new byte[100_000] : served[name];
                    await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                    await stream.WriteAsync(name == "stall" ? body[..1000] : body);
                    if (name == "stall")
                        await Task.Delay(15_000);
                }
            });
        }
    }

    /// <summary>Serves a part holding the files given (paths from the install root).</summary>
    private JsonObject Part(string name, params string[] files)
    {
        MemoryStream archive = new();
        using (ZipArchive zip = new(archive, ZipArchiveMode.Create, true))
            foreach (string file in files)
                using (StreamWriter writer = new(zip.CreateEntry(file).Open()))
                    writer.Write("{\"id\":120}");
        served[name + ".zip"] = archive.ToArray();
        return new JsonObject
        {
            ["name"] = name,
            ["url"] = Url(name + ".zip"),
            ["sha256"] = Convert.ToHexString(SHA256.HashData(archive.ToArray())),
        };
    }

    private static ContentInfo Content(string version, params JsonObject[] parts) =>
        ContentService.Parse(new JsonObject { ["version"] = version, ["parts"] = new JsonArray(parts) })!;

    // The content job: the parts are downloaded, checked and unpacked, so the other game's roster
    // lands where the mod library reads it; the marker then makes a second run download nothing.
    [Fact]
    public async Task PartsAreInstalledAndRecorded()
    {
        JsonObject characters = Part("characters",
            "assets/rb1/Characters/120_Goku/character.json", "assets/rb1/Characters/121_Vegeta/character.json");
        ContentInfo info = Content("1.0", characters, Part("maps", "assets/rb1/Maps/m.pak"));
        ContentService.Result first = await ContentService.InstallAsync(info, new Progress<ContentService.Progress>(), default, root);
        Assert.Equal((2, 2, 3), (first.PartsChecked, first.PartsDownloaded, first.FilesWritten));
        Assert.True(File.Exists(Path.Combine(root, "assets", "rb1", "Characters", "120_Goku", "character.json")));
        Assert.True(ContentService.IsReady(root));
        Assert.Empty(ContentService.Outdated(info, root));
        ContentService.Result again = await ContentService.InstallAsync(info, new Progress<ContentService.Progress>(), default, root);
        Assert.Equal((2, 0, 0L), (again.PartsChecked, again.PartsDownloaded, again.BytesDownloaded));
        // A new version that changes one part has only that part outdated.
        ContentInfo next = Content("1.1", characters.DeepClone().AsObject(), Part("maps", "assets/rb1/Maps/n.pak"));
        Assert.Equal(["maps"], ContentService.Outdated(next, root).Select(part => part.Name));
    }

    // A part whose bytes do not match its hash is refused and not recorded; the part before it
    // stays recorded, and the content does not count as ready.
    [Fact]
    public async Task HashMismatchIsRefused()
    {
        JsonObject bad = Part("music", "assets/rb1/Music/a.pak");
        bad["sha256"] = new string('0', 64);
        ContentInfo info = Content("1.0", Part("characters", "assets/rb1/Characters/120_Goku/character.json"), bad);
        await Assert.ThrowsAsync<InvalidDataException>(
            () => ContentService.InstallAsync(info, new Progress<ContentService.Progress>(), default, root));
        Assert.False(ContentService.IsReady(root));
        Assert.False(File.Exists(Path.Combine(root, "assets", "rb1", "Music", "a.pak")));
        Assert.Equal(["music"], ContentService.Outdated(info, root).Select(part => part.Name));
    }

    // --download-idle-test from the start command: a server that stops sending is given up on
    // after the idle time, and the report says so.
    [Fact]
    public void StalledDownloadGivesUp()
    {
        string report = Path.Combine(root, "idle.txt");
        Assert.Equal(0, Program.Main(["--download-idle-test", Url("stall"), "1", report]));
        Assert.StartsWith("gave up: The download stopped: nothing arrived for 1 seconds", File.ReadAllText(report));
    }
}
