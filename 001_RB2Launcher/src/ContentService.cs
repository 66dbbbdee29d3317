namespace RB2Launcher;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The game's content (the other game's roster, maps, music and interface art): each part is
/// downloaded, checked against its SHA-256 and unpacked into the install root, so the roster lands
/// in assets/rb1/Characters. assets/content.json records what is installed.
/// </summary>
public static class ContentService
{
    /// <summary>How far the content step is (0 to 1) and the step it is on.</summary>
    public sealed record Progress(double Share, string Stage);

    public sealed record Result(int PartsChecked, int PartsDownloaded, int FilesWritten, long BytesDownloaded);

    /// <summary>A download that receives nothing for this long gives up.</summary>
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The marker: the hash of each part installed, and the content's version once every part of
    /// it is in place.
    /// </summary>
    private static string MarkerPath(string root) => Path.Combine(root, "assets", "content.json");

    /// <summary>The manifest's "content"; null when it has none.</summary>
    public static ContentInfo? Parse(JsonNode? node)
    {
        if (node is null)
            return null;
        return new ContentInfo(
            node["version"]!.GetValue<string>(),
            node["parts"]!.AsArray().Select(part => new ContentInfo.Part(
                part!["name"]!.GetValue<string>(),
                part["url"]!.GetValue<string>(),
                part["sha256"]!.GetValue<string>())).ToList());
    }

    /// <summary>True when a whole content version is installed.</summary>
    public static bool IsReady(string? root = null) =>
        ReadMarker(root ?? LauncherEnvironment.InstallRoot)["version"]?.GetValue<string>() is { Length: > 0 };

    /// <summary>The parts that are not installed with the hash the content lists.</summary>
    public static IReadOnlyList<ContentInfo.Part> Outdated(ContentInfo info, string? root = null)
    {
        JsonNode? installed = ReadMarker(root ?? LauncherEnvironment.InstallRoot)["parts"];
        return info.Parts.Where(part => !string.Equals(installed?[part.Name]?.GetValue<string>(), part.Sha256,
            StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private static JsonObject ReadMarker(string root)
    {
        string path = MarkerPath(root);
        return File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject marker ? marker : [];
    }

    private static void WriteMarker(string root, JsonObject marker)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(MarkerPath(root))!);
        File.WriteAllText(MarkerPath(root), marker.ToJsonString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Downloads, checks and unpacks each part that is not installed yet. Each finished part is
    /// recorded at once, so a run that stops keeps what was already done.
    /// </summary>
    public static async Task<Result> InstallAsync(ContentInfo info, IProgress<Progress> progress,
        CancellationToken cancel = default, string? root = null)
    {
        root ??= LauncherEnvironment.InstallRoot;
        IReadOnlyList<ContentInfo.Part> outdated = Outdated(info, root);
        int downloaded = 0, files = 0;
        long bytes = 0;
        for (int index = 0; index < outdated.Count; index++)
        {
            ContentInfo.Part part = outdated[index];
            // Each part owns an equal slice of the bar: 80 percent of it the download, then the
            // check and the unpacking.
            double Share(double within) => (index + within) / outdated.Count;
            string archive = Path.Combine(Path.GetTempPath(), "rb2-content-" + Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                progress.Report(new Progress(Share(0), $"Downloading {part.Name}…"));
                bytes += await DownloadAsync(part.Url, archive, IdleTimeout, (done, total) =>
                {
                    if (total > 0)
                        progress.Report(new Progress(Share(.8 * done / total), $"Downloading {part.Name}…"));
                }, cancel);
                downloaded++;
                progress.Report(new Progress(Share(.8), $"Checking {part.Name}…"));
                string hash;
                await using (FileStream stream = File.OpenRead(archive))
                    hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancel));
                if (!hash.Equals(part.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"The downloaded {part.Name} failed its check, so it was not installed.");
                progress.Report(new Progress(Share(.9), $"Unpacking {part.Name}…"));
                files += await Task.Run(() =>
                {
                    using ZipArchive zip = ZipFile.OpenRead(archive);
                    zip.ExtractToDirectory(root, true);
                    return zip.Entries.Count(entry => entry.Name.Length > 0);
                }, cancel);
            }
            finally
            {
                File.Delete(archive);
            }
            JsonObject marker = ReadMarker(root);
            if (marker["parts"] is not JsonObject parts)
                marker["parts"] = parts = [];
            parts[part.Name] = part.Sha256;
            WriteMarker(root, marker);
        }
        JsonObject done = ReadMarker(root);
        done["version"] = info.Version;
        WriteMarker(root, done);
        progress.Report(new Progress(1, "Content ready"));
        return new Result(info.Parts.Count, downloaded, files, bytes);
    }

    /// <summary>
    /// Downloads a file, giving up when nothing arrives for <paramref name="idle"/>; returns the
    /// bytes received.
    /// </summary>
    private static async Task<long> DownloadAsync(string url, string target, TimeSpan idle,
        Action<long, long> report, CancellationToken cancel)
    {
        using HttpClient http = new(UpdateService.NewHandler(), disposeHandler: true) { Timeout = Timeout.InfiniteTimeSpan };
        using CancellationTokenSource quiet = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        long done = 0;
        try
        {
            quiet.CancelAfter(idle);
            using HttpResponseMessage response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, quiet.Token);
            response.EnsureSuccessStatusCode();
            long total = response.Content.Headers.ContentLength ?? -1;
            await using Stream source = await response.Content.ReadAsStreamAsync(quiet.Token);
            await using FileStream output = File.Create(target);
            byte[] buffer = new byte[1024 * 1024];
            int read;
            while ((read = await source.ReadAsync(buffer, quiet.Token)) > 0)
            {
                // Every piece that arrives starts the idle time again.
                quiet.CancelAfter(idle);
                await output.WriteAsync(buffer.AsMemory(0, read), cancel);
                done += read;
                report(done, total);
            }
            return done;
        }
        catch (Exception error) when (error is OperationCanceledException or IOException
            && quiet.IsCancellationRequested && !cancel.IsCancellationRequested)
        {
            throw new TaskCanceledException(
                $"The download stopped: nothing arrived for {idle.TotalSeconds:0} seconds ({done} bytes received).");
        }
    }

    /// <summary>
    /// The content test (--content-test DESCRIPTION): installs the content that the file
    /// describes (the manifest's "content" object) into the install root, without the signed
    /// manifest. 0 installed, 2 refused, 1 failed.
    /// </summary>
    public static int Test(string description)
    {
        try
        {
            ContentInfo info = Parse(JsonNode.Parse(File.ReadAllText(description)))!;
            string stage = "";
            Result result = InstallAsync(info, new Prepare.SyncProgress<Progress>(p =>
            {
                if (p.Stage != stage)
                    Console.WriteLine(stage = p.Stage);
            })).GetAwaiter().GetResult();
            Console.WriteLine($"Content {info.Version}: {result.PartsChecked} parts checked, {result.PartsDownloaded} downloaded, "
                + $"{result.FilesWritten} files written, {result.BytesDownloaded} bytes");
            Console.WriteLine($"ready: {IsReady()}");
            return 0;
        }
        catch (InvalidDataException refused)
        {
            Console.WriteLine("refused: " + refused.Message);
            return 2;
        }
        catch (Exception error)
        {
            Console.WriteLine("FAILED " + error.GetType().Name + ": " + error.Message);
            return 1;
        }
    }

    /// <summary>
    /// The download idle test (--download-idle-test URL SECONDS REPORT): downloads URL with an
    /// idle time of SECONDS and writes how it ended. 0 when the download gave up on the idle
    /// time, 1 when it ended any other way.
    /// </summary>
    public static int IdleTest(string url, string seconds, string report)
    {
        string target = Path.Combine(Path.GetTempPath(), "rb2-idle-test-" + Guid.NewGuid().ToString("N"));
        Stopwatch clock = Stopwatch.StartNew();
        string outcome;
        int code = 1;
        try
        {
            long received = DownloadAsync(url, target, TimeSpan.FromSeconds(double.Parse(seconds, System.Globalization.CultureInfo.InvariantCulture)),
                (_, _) => { }, default).GetAwaiter().GetResult();
            outcome = $"finished: {received} bytes";
        }
        catch (TaskCanceledException idle)
        {
            outcome = "gave up: " + idle.Message;
            code = 0;
        }
        catch (Exception error)
        {
            outcome = "FAILED " + error.GetType().Name + ": " + error.Message;
        }
        finally
        {
            File.Delete(target);
        }
        File.WriteAllLines(report, [outcome, $"after: {clock.Elapsed.TotalSeconds:0.0} s"]);
        return code;
    }
}
