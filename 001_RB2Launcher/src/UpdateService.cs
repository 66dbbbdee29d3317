using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace RB2Launcher;

/// <summary>
/// Keeps the launcher and the game up to date.
///
/// A release has up to three parts: the launcher itself, a game package and
/// "version.json" describing both. The manifest is signed with P-256; the
/// attached public key is compiled into the launcher, so a compromised
/// release download cannot switch integrity checking off or substitute its
/// own key.
/// </summary>
public static class UpdateService
{
    public const string Repository = "Welberio/rb2-pc-port";

    private static string ReleaseUrl(string asset)
    {
        var baseUrl = Environment.GetEnvironmentVariable("RB2_UPDATE_BASE_URL");
        // An override replaces the whole release path. The trim avoids a double slash when the
        // override ends in '/'.
        if (baseUrl is { Length: > 0 })
            return baseUrl.TrimEnd('/') + "/" + asset;
        return $"https://github.com/{Repository}/releases/latest/download/{asset}";
    }

    private const string PublicKey = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEK9cmNvLWjmQcnIg6lAqLgmIUmoOH
        hFQRgqMcJTsototpVsoQ0ZUgMU9rVKweX9qbKV+xgqLBShBeu4DjKMh69g==
        -----END PUBLIC KEY-----
        """;

    // Guard against absurd downloads when talking to custom endpoints.
    private const long MaxManifestBytes = 1 * 1024 * 1024;
    private const long MaxLauncherBytes = 300L * 1024 * 1024;
    // The bound only guards against an absurd download.
    private const long MaxPackageBytes = 4L * 1024 * 1024 * 1024;

    // Folders that belong to the player and must never be overwritten by an
    // update package.
    private static readonly string[] ProtectedFolders =
        new[] { "savedata", "config", "modloader", "logs", "backups" };

    /// <summary>True when the RECOMPLAUNCHER environment variable is set to 1.</summary>
    public static bool UpdatedByRecompLauncher { get; } =
        Environment.GetEnvironmentVariable("RECOMPLAUNCHER") == "1";

    /// <summary>The base that a manifest package is for; missing means the first one.</summary>
    internal static string PackageBase(JsonNode package)
    {
        // An empty "base" is treated the same as a missing one.
        var v = package["base"]?.GetValue<string>();
        return v is { Length: > 0 } ? v : FirstBase;
    }

    /// <summary>How the last check ended without a usable manifest, for telling the player.</summary>
    public static string? LastCheckError { get; private set; }

    /// <summary>Fetches the update manifest, or null when the check fails or the signature is wrong.</summary>
    public static async Task<UpdateManifest?> FetchAsync()
    {
        LastCheckError = null;
        try
        {
            // Under Wine the manifest check is allowed more time before it fails.
            using var http = NewClient(TimeSpan.FromSeconds(LauncherEnvironment.IsWine ? 25 : 12));
            var json = await ReadLimited(http, ReleaseUrl("version.json"), MaxManifestBytes);
            // A P-256 signature is tiny, so anything near 4 KB is rejected.
            var signature = await ReadLimited(http, ReleaseUrl("version.json.sig"), 4096);
            if (!Verify(json, signature))
            {
                LastCheckError = "the update list's signature did not match";
                return null;
            }
            // The package is chosen for the base recorded in assets/release.json. An installation
            // with no record counts as the first base.
            return Parse(json, ReadInstalledRelease().Base);
        }
        catch (Exception ex)
        {
            LastCheckError = Describe(ex);
            return null;
        }
    }

    private static string Describe(Exception error)
    {
        var inner = error;
        while (inner.InnerException != null)
            inner = inner.InnerException;
        string message;
        // HttpClient reports its own timeout as TaskCanceledException. The outer exception is
        // tested, while the text comes from the innermost one.
        if (error is TaskCanceledException)
            message = "the connection timed out";
        else
            message = inner.Message.Trim().TrimEnd('.');
        // Long messages are cut to 140 characters plus an ellipsis, so that one line fits in the
        // player-facing notice.
        return message.Length <= 140 ? message : message[..140] + "…";
    }

    /// <summary>
    /// Checks the manifest's signature with the system's ECDsa and falls back
    /// to a managed P-256 verifier where the system one is unavailable (as
    /// under Wine) or when RB2_UPDATE_MANAGED_VERIFY is 1.
    /// </summary>
    private static bool Verify(byte[] data, byte[] signature)
    {
        // A signature that simply does not match returns false from the system path and is never
        // retried with the managed verifier. Only the listed platform exceptions fall through.
        if (Environment.GetEnvironmentVariable("RB2_UPDATE_MANAGED_VERIFY") != "1")
        {
            try
            {
                // ECDsa.VerifyData and SignData both default to the IEEE P1363 signature format,
                // so the .sig made by Sign below is read here without conversion.
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportFromPem(PublicKey);
                // This is set before verifying, so the test report names the verifier that
                // decided, whatever its answer.
                LastVerifyPath = "system";
                return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
            }
            catch (Exception ex) when (
                ex is CryptographicException or PlatformNotSupportedException
                or NotSupportedException or ArgumentException
                or EntryPointNotFoundException or DllNotFoundException)
            {
                // Fall through to the managed verifier below.
            }
        }
        LastVerifyPath = "managed";
        return P256Verifier.Verify(PublicKey, data, signature);
    }

    public static string LastVerifyPath { get; private set; } = "";

    /// <summary>End-to-end test for the verifier.</summary>
    public static int VerifyTest(string listPath, string signaturePath, string report)
    {
        var data = File.ReadAllBytes(listPath);
        var signature = File.ReadAllBytes(signaturePath);
        var tamperedList = (byte[])data.Clone();
        // Flipping a single bit in the middle of the list must be enough to make verification
        // fail.
        tamperedList[tamperedList.Length / 2] ^= 1;
        var tamperedSignature = (byte[])signature.Clone();
        // This also flips one bit. It needs a signature of at least six bytes, or the indexer
        // throws before the report is written.
        tamperedSignature[5] ^= 1;

        bool system;
        using (var ecdsa = ECDsa.Create())
        {
            ecdsa.ImportFromPem(PublicKey);
            system = ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
        }
        var clock = Stopwatch.StartNew();
        var managed = P256Verifier.Verify(PublicKey, data, signature);
        var managedMs = clock.ElapsedMilliseconds;

        var lines = new List<string>
        {
            $"system verify: {system}",
            $"managed verify: {managed} ({managedMs} ms)",
            $"managed, tampered list: {P256Verifier.Verify(PublicKey, tamperedList, signature)}",
            $"managed, tampered signature: {P256Verifier.Verify(PublicKey, data, tamperedSignature)}",
            $"managed SHA-256 matches the system's: {P256Verifier.HashSelfCheck()}",
        };
        File.WriteAllLines(report, lines);
        // Passes only when both verifiers accept the real list, the managed one rejects both
        // tampered copies, and its SHA-256 matches the system's. Any other mix returns 1.
        return system && managed && lines[2].EndsWith("True") == false
            && lines[3].EndsWith("True") == false && lines[4].EndsWith("True")
            ? 0 : 1;
    }

    // A package without a base field is for the first game version.
    public const string FirstBase = "0.9";

    /// <summary>
    /// If the assembly has no version, the launcher counts as 0.0, so any offered launcher is
    /// newer.
    /// </summary>
    public static Version CurrentVersion =>
        typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0);

    public static string FullGamePage => $"https://github.com/{Repository}/releases/latest";

    /// <summary>What release the installation holds; 0.9 when it has never been updated.</summary>
    public static InstalledRelease ReadInstalledRelease(string? root = null)
    {
        // A missing or unreadable file, bad JSON, or a wrongly typed field all fall back to
        // FirstBase with no version.
        var file = Path.Combine(root ?? LauncherEnvironment.InstallRoot, "assets", "release.json");
        try
        {
            if (File.Exists(file))
            {
                if (JsonNode.Parse(File.ReadAllText(file)) is JsonObject node)
                {
                    var b = node["base"]?.GetValue<string>();
                    return new InstalledRelease(b is { Length: > 0 } ? b : FirstBase,
                                                node["version"]?.GetValue<string>());
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                     or System.Text.Json.JsonException or InvalidOperationException)
        {
        }
        return new InstalledRelease(FirstBase, null);
    }

    /// <summary>Plain HTTPS client carrying the launcher's user agent.</summary>
    private static HttpClient NewClient(TimeSpan timeout)
    {
        var http = new HttpClient(NewHandler(), disposeHandler: true) { Timeout = timeout };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(
            "RB2Launcher/" + CurrentVersion.ToString(3));
        return http;
    }

    /// <summary>Transport without a user agent, for requests that must spell their own.
    /// On Wine only the proxy environment variables count; without a usable one no
    /// proxy is used.</summary>
    internal static SocketsHttpHandler NewHandler(bool decompress = true)
    {
        var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = decompress
                ? DecompressionMethods.All
                : DecompressionMethods.None,
            ConnectTimeout = TimeSpan.FromSeconds(30),
        };
        if (LauncherEnvironment.IsWine)
        {
            var proxy = new[] { "HTTPS_PROXY", "https_proxy", "HTTP_PROXY", "http_proxy", "ALL_PROXY", "all_proxy" }
                .Select(Environment.GetEnvironmentVariable)
                .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
            if (proxy is not null)
            {
                var uri = proxy.Contains("://") ? proxy : "http://" + proxy;
                if (Uri.TryCreate(uri, UriKind.Absolute, out var endpoint))
                {
                    handler.Proxy = new WebProxy(endpoint);
                    return handler;
                }
            }
            // Under Wine, with no usable proxy variable, no proxy is used at all rather than the
            // system default.
            handler.UseProxy = false;
        }
        return handler;
    }

    private static async Task<byte[]> ReadLimited(HttpClient client, string url, long limit,
        IProgress<double>? progress = null)
    {
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        // -1 stands for no Content-Length header. It never trips the size check above, and it
        // turns progress reporting off.
        var total = response.Content.Headers.ContentLength ?? -1;
        if (total > limit)
            throw new InvalidDataException("The download is larger than expected.");
        await using var stream = await response.Content.ReadAsStreamAsync();
        using var memory = new MemoryStream();
        var buffer = new byte[81920];
        int n;
        while ((n = await stream.ReadAsync(buffer)) > 0)
        {
            memory.Write(buffer, 0, n);
            // The limit is checked after every chunk as well as against Content-Length, because
            // the header may be missing (total is -1) or wrong. Progress is reported only when a
            // positive length is known.
            if (memory.Length > limit)
                throw new InvalidDataException("The download is larger than expected.");
            if (total > 0)
                progress?.Report((double)memory.Length / total);
        }
        return memory.ToArray();
    }

    /// <summary>Reads the manifest and picks the game package for the installed base.</summary>
    public static UpdateManifest? Parse(byte[] json, string installedBase)
    {
        var root = JsonNode.Parse(json)!;
        var l = root["launcher"]!;
        var launcher = new LauncherUpdate(
            Version.Parse(l["version"]!.GetValue<string>()),
            l["asset"]!.GetValue<string>(),
            l["sha256"]!.GetValue<string>());

        GameUpdate? game = null;
        if (root["game"] is { } g)
        {
            var version = g["version"]!.GetValue<string>();
            var exe = g["exe_sha256"]!.GetValue<string>();
            // The pre-selection layout has a flat "zip" at the top; the
            // updates after it keep the same keys inside "packages".
            var fullUrl = g["full_url"]?.GetValue<string>() is { Length: > 0 } url ? url : null;
            var packages = g["packages"] as JsonArray;
            // In the flat layout the "game" object itself acts as the single package, so "zip",
            // "zip_sha256" and "url" are read from it.
            var listed = packages is { Count: > 0 }
                ? packages.OfType<JsonNode>().ToList()
                : new List<JsonNode> { g };
            // Every listed package's hash, so an installation applied from any
            // of them counts as known.
            var knownZips = listed.Select(p => p["zip_sha256"]!.GetValue<string>()).ToList();
            // The first package whose base matches the installed one wins, ignoring case. A
            // package without "base" matches FirstBase.
            var found = listed.FirstOrDefault(p => PackageBase(p)
                .Equals(installedBase, StringComparison.OrdinalIgnoreCase));
            if (found is null)
            {
                // No package exists for this base. The result carries an empty zip name and hash,
                // and its download link is full_url or, failing that, the release page.
                // NeedsFullDownload makes DownloadPackageAsync and ApplyGamePackageAsync refuse
                // it.
                game = new GameUpdate(version, exe, "", "", fullUrl ?? FullGamePage,
                    Array.Empty<string>(), Array.Empty<ConfigLine>())
                {
                    Base = installedBase, NeedsFullDownload = true,
                    FullUrl = fullUrl, KnownZips = knownZips,
                };
            }
            else
            {
                game = new GameUpdate(
                    version, exe,
                    found["zip"]!.GetValue<string>(),
                    found["zip_sha256"]!.GetValue<string>(),
                    found["url"]!.GetValue<string>(),
                    found["delete"]?.AsArray().Select(n => n!.GetValue<string>()).ToList() ?? new List<string>(),
                    found["config"]?.AsArray().Select(n => new ConfigLine(
                        n!["file"]!.GetValue<string>(),
                        n!["section"]?.GetValue<string>() ?? "",
                        n!["key"]!.GetValue<string>(),
                        n!["value"]!.GetValue<string>())).ToList() ?? new List<ConfigLine>())
                {
                    Base = PackageBase(found), FullUrl = fullUrl, KnownZips = knownZips,
                };
            }
        }

        var notes = root["notes"]?.AsArray().Select(n => n!.GetValue<string>()).ToList()
                    ?? new List<string>();
        return new UpdateManifest(launcher, game, notes)
        {
            Content = ContentService.Parse(root["content"]),
        };
    }

    /// <summary>True when the manifest offers a newer launcher than this one.</summary>
    public static bool LauncherIsOld(UpdateManifest manifest)
    {
        // Under RECOMPLAUNCHER the launcher is never offered its own update.
        return !UpdatedByRecompLauncher
            && manifest.Launcher.Version > CurrentVersion;
    }

    private static string Sha256Hex(byte[] data) =>
        Convert.ToHexString(SHA256.HashData(data));

    private static async Task<string> Sha256Hex(string path)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                                                FileShare.ReadWrite, 1024 * 1024, useAsync: true);
        var hash = await SHA256.HashDataAsync(stream);
        return Convert.ToHexString(hash);
    }

    private static string GamePath => Path.Combine(LauncherEnvironment.InstallRoot, "Raging Blast 2.exe");
    private static string InstalledMarker => Path.Combine(LauncherEnvironment.InstallRoot, "Config", "installed_update.txt");

    /// <summary>True when the game installed here is not the release the manifest offers.</summary>
    public static async Task<bool> GameIsOld(UpdateManifest manifest)
    {
        // Nothing is reported as old under RECOMPLAUNCHER, without a game section, or when the
        // game executable is absent.
        if (UpdatedByRecompLauncher || manifest.Game is not { } game || !File.Exists(GamePath))
            return false;
        try
        {
            // An executable that does not match the release's is out of date.
            if (!(await Sha256Hex(GamePath)).Equals(game.ExeSha256, StringComparison.OrdinalIgnoreCase))
                return true;
            // release.json names the release this installation holds; the
            // marker below is only a fallback for installations without it.
            var installed = ReadInstalledRelease().Version;
            // A matching recorded version settles it before the marker is consulted. This is
            // reached only when the executable hash already matches.
            if (installed is not null && installed.Equals(game.Version,
                    StringComparison.OrdinalIgnoreCase))
                return false;
            if (!File.Exists(InstalledMarker))
                return true;
            var applied = File.ReadAllText(InstalledMarker).Trim();
            // The marker holds the hash of the package last applied. Any package listed in the
            // manifest counts as current, not only the one chosen for this base.
            return !applied.Equals(game.ZipSha256, StringComparison.OrdinalIgnoreCase)
                   && !game.KnownZips.Contains(applied, StringComparer.OrdinalIgnoreCase);
        }
        catch (IOException)
        {
            // An unreadable executable or marker is reported as up to date rather than prompting
            // an update.
            return false;
        }
    }

    /// <summary>
    /// Removes the pre-update launcher the previous run left beside itself.
    /// Windows keeps a running executable locked, so that run could not
    /// delete its own renamed original; the next launch removes it quietly.
    /// </summary>
    public static void CleanUpOldLauncher()
    {
        try
        {
            // The .old file is the launcher renamed by InstallLauncherAsync.
            if (Environment.ProcessPath is { } self && File.Exists(self + ".old"))
                File.Delete(self + ".old");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Still locked; it will be cleaned up later.
        }
    }

    /// <summary>Downloads the new launcher, swaps it in and starts it again.</summary>
    public static async Task InstallLauncherAsync(UpdateManifest manifest, IProgress<double> progress)
    {
        var own = Environment.ProcessPath
                  ?? throw new InvalidOperationException("The launcher's own path is unknown.");
        using var http = NewClient(TimeSpan.FromMinutes(10));
        var url = ReleaseUrl(manifest.Launcher.Asset);
        var bytes = await ReadLimited(http, url, MaxLauncherBytes, progress);
        if (!Sha256Hex(bytes).Equals(manifest.Launcher.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The downloaded launcher failed its check, so it was not installed.");

        // Order matters: the new file is written fully first, and only then is the running
        // executable renamed. Windows allows renaming a running executable but not overwriting it.
        // Any stale .old left from a previous run is removed first so the rename has a free name.
        var fresh = own + ".new";
        await File.WriteAllBytesAsync(fresh, bytes);
        var old = own + ".old";
        if (File.Exists(old))
            File.Delete(old);
        File.Move(own, old);
        try
        {
            File.Move(fresh, own);
        }
        catch
        {
            File.Move(old, own);
            throw;
        }

        // "--just-updated" tells the new instance it was started by this swap. The .old file is
        // removed later by CleanUpOldLauncher.
        Process.Start(new ProcessStartInfo(own)
        {
            WorkingDirectory = Path.GetDirectoryName(own),
            UseShellExecute = false,
            Arguments = "--just-updated",
        });
    }

    /// <summary>
    /// Maps the exception types behind a failed update into a plain advice line for
    /// the error box; <paramref name="step"/> names where it happened ("download"
    /// gets its own advice) and the underlying message stays below the line.
    /// </summary>
    public static string ExplainUpdateError(Exception error, string step)
    {
        var beneath = Environment.NewLine + Environment.NewLine;
        switch (error)
        {
            case UnauthorizedAccessException denied:
                return $"Windows did not let the launcher write into the game folder. This happens "
                     + $"in protected folders (Program Files, or Documents / Desktop with Windows "
                     + $"Security's controlled folder access) or when an antivirus blocks it. Move "
                     + $"the game to a folder such as C:\\Games, or allow the launcher in Windows "
                     + $"Security.{beneath}({denied.Message})";
            // These are the Win32 disk-full and handle-disk-full codes carried in HResult.
            case IOException io when io.HResult is unchecked((int)0x80070070) or unchecked((int)0x80070027):
                return $"There is not enough free disk space. The update needs about 1.5 GB free "
                     + $"(the download, then the replaced files kept in Backups).";
            // These are the Win32 sharing-violation and lock-violation codes.
            case IOException io when io.HResult is unchecked((int)0x80070020) or unchecked((int)0x80070021):
                return $"A game file is open in another program (the game, an antivirus scan, an "
                     + $"editor). Close it and try again.{beneath}({io.Message})";
            // The when clause covers both types. Outside the "download" step they fall to the raw
            // message.
            case HttpRequestException or TaskCanceledException when step == "download":
                return $"The download stopped (connection lost or too slow). Check the connection and "
                     + $"try again, or press Download to get the file with the browser.{beneath}"
                     + $"({error.Message})";
            default:
                return error.Message;
        }
    }

    /// <summary>Appends a one-line record for the launcher's own log.</summary>
    public static void LogInstall(string result)
    {
        try
        {
            var dir = Path.Combine(LauncherEnvironment.InstallRoot, "Logs");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "Launcher.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] launcher {CurrentVersion.ToString(3)}: game {result}{Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The log is a convenience; never let it break an update.
        }
    }

    /// <summary>
    /// Writes why an update failed to the launcher's own log: the exception's
    /// type, code and message, the game folder and the first stack frame, with
    /// the user's profile path masked. A failed log write is ignored so it
    /// does not hide the original failure.
    /// </summary>
    public static void LogUpdateError(string what, string step, Exception error)
    {
        try
        {
            var dir = Path.Combine(LauncherEnvironment.InstallRoot, "Logs");
            Directory.CreateDirectory(dir);
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] launcher {CurrentVersion.ToString(3)}: {what} " +
                       $"failed at {step}: {error.GetType().Name} 0x{error.HResult:X8}: {error.Message}" +
                       Environment.NewLine +
                       $"    folder: {LauncherEnvironment.InstallRoot}" + Environment.NewLine +
                       $"    {error.StackTrace?.Split(Environment.NewLine).FirstOrDefault()?.Trim()}" +
                       Environment.NewLine;
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (profile.Length > 0)
                line = line.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
            File.AppendAllText(Path.Combine(dir, "Launcher.log"), line);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Downloads the game package, verifies it and returns its local path.</summary>
    public static async Task<string> DownloadPackageAsync(GameUpdate game, IProgress<double> progress,
        string? folder = null)
    {
        if (game.NeedsFullDownload)
            throw new InvalidOperationException("This game needs the full download: no update package is made for its version any more.");
        using var http = NewClient(TimeSpan.FromHours(2));
        using var response = await http.GetAsync(game.DownloadUrl, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        // A misconfigured download server can hand back its own error page with a 200:
        // caught here instead of saving a file that would then fail the checksum.
        if (response.Content.Headers.ContentType?.MediaType?.Contains(
                "html", StringComparison.OrdinalIgnoreCase) == true)
            throw new InvalidDataException("The link opens a page, not the file.");
        var total = response.Content.Headers.ContentLength ?? -1;
        if (total > MaxPackageBytes)
            throw new InvalidDataException("The download is larger than expected.");

        // The package goes to the temporary folder, which is always writable, unless the caller
        // names another.
        var target = Path.Combine(folder ?? Path.GetTempPath(), game.ZipName);
        await using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None,
                                                 1024 * 1024, useAsync: true))
        await using (var source = await response.Content.ReadAsStreamAsync())
        {
            var buffer = new byte[1024 * 1024];
            long done = 0;
            int n;
            while ((n = await source.ReadAsync(buffer)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, n));
                done += n;
                if (done > MaxPackageBytes)
                    throw new InvalidDataException("The download is larger than expected.");
                if (total > 0)
                    progress.Report((double)done / total);
            }
        }

        if ((await Sha256Hex(target)).Equals(game.ZipSha256, StringComparison.OrdinalIgnoreCase))
            return target;
        // A file that fails the hash is removed, so it is never mistaken for a finished download
        // later.
        File.Delete(target);
        throw new InvalidDataException("The downloaded update failed its check, so it was not installed.");
    }

    /// <summary>Finds an already downloaded game package in the player's downloads folder.</summary>
    public static Task<string?> FindDownloadedAsync(GameUpdate game) =>
        FindPackageAsync(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
                         game);

    /// <param name="folder">Folder searched for a package named like the release's.</param>
    public static async Task<string?> FindPackageAsync(string folder, GameUpdate game)
    {
        if (!Directory.Exists(folder))
            return null;
        // The wildcard also catches browser copies such as "name (1).zip". Each candidate is
        // hashed, and the first match wins.
        foreach (var path in Directory.EnumerateFiles(folder,
            Path.GetFileNameWithoutExtension(game.ZipName) + "*.zip"))
        {
            try
            {
                // A file that cannot be read, because it is still downloading or locked, is
                // skipped rather than ending the search.
                if ((await Sha256Hex(path)).Equals(game.ZipSha256, StringComparison.OrdinalIgnoreCase))
                    return path;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
        return null;
    }

    // ------------------------------------------------------------ applying

    /// <summary>
    /// Unpacks the game package over the game. Files it replaces or deletes
    /// are copied into Backups first; the version marker is only updated
    /// once everything went well.
    /// </summary>
    public static async Task ApplyGamePackageAsync(string zipPath, GameUpdate game, string? installRoot = null)
    {
        if (game.NeedsFullDownload)
            throw new InvalidOperationException("This game needs the full download: no update package is made for its version any more.");
        // The process name is the file name without ".exe", which is how GetProcessesByName
        // matches.
        if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension("Raging Blast 2.exe")).Length > 0)
            throw new InvalidOperationException("Close the game first, then apply the update.");
        // The file is hashed again here because it may come from the Downloads folder rather than
        // from DownloadPackageAsync.
        if (!(await Sha256Hex(zipPath)).Equals(game.ZipSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("This file is not the published update: it failed the check, so nothing was changed.");

        // The staging, copying and rollback run off the calling thread. The hash check above is
        // already asynchronous.
        await Task.Run(() =>
        {
            var root = installRoot ?? LauncherEnvironment.InstallRoot;
            var marker = Path.Combine(root, "Config", "installed_update.txt");
            var staging = Path.Combine(root, ".update_tmp");
            // A staging folder left by an interrupted run is cleared, so old files are not copied
            // in with the new ones.
            if (Directory.Exists(staging))
                Directory.Delete(staging, true);
            // Each attempt gets its own time-stamped backup folder, so earlier backups are kept.
            var backup = Path.Combine(root, "Backups", $"Update_{DateTime.Now:yyyyMMdd_HHmmss}");

            var touched = new List<(string Target, string? Backup)>();
            var deleted = new List<(string Target, string Backup)>();
            try
            {
                // The whole package is extracted to staging before any game file changes. A
                // corrupt archive or an unsafe path therefore fails with nothing to roll back.
                // Staging exists even when every entry is skipped.
                Directory.CreateDirectory(staging);
                using (var zip = ZipFile.OpenRead(zipPath))
                {
                    foreach (var entry in zip.Entries)
                    {
                        var target = SafeTarget(entry.FullName);
                        if (target is null) continue;
                        var staged = Path.Combine(staging, target);
                        var stagedDir = Path.GetDirectoryName(staged);
                        if (stagedDir is not null)
                            Directory.CreateDirectory(stagedDir);
                        entry.ExtractToFile(staged, true);
                    }
                }

                foreach (var file in Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories))
                {
                    var relative = Path.GetRelativePath(staging, file);
                    var dest = Path.Combine(root, relative);
                    // A null backup means the file is new, and the rollback deletes it instead of
                    // restoring it.
                    string? backupFile = null;
                    if (File.Exists(dest))
                    {
                        backupFile = Path.Combine(backup, relative);
                        Directory.CreateDirectory(Path.GetDirectoryName(backupFile)!);
                        File.Copy(dest, backupFile, true);
                    }
                    var destDir = Path.GetDirectoryName(dest);
                    if (destDir is not null)
                        Directory.CreateDirectory(destDir);
                    // The file is recorded before the copy, so a copy that fails half-way is still
                    // restored or removed by the rollback.
                    touched.Add((dest, backupFile));
                    File.Copy(file, dest, true);
                }

                foreach (var name in game.Delete)
                {
                    // An unsafe name in the delete list throws here, after files were already
                    // replaced. The catch below then restores them.
                    var target = SafeTarget(name);
                    if (target is null) continue;
                    var path = Path.Combine(root, target);
                    if (!File.Exists(path)) continue;
                    var kept = Path.Combine(backup, target);
                    Directory.CreateDirectory(Path.GetDirectoryName(kept)!);
                    File.Copy(path, kept, true);
                    // The file is recorded only after its copy exists in Backups, so the rollback
                    // always has something to put back.
                    deleted.Add((path, kept));
                    File.Delete(path);
                    // Remove the now-empty folders left behind.
                    var dir = Path.GetDirectoryName(path);
                    // Empty folders are removed upward until a non-empty one or the game root is
                    // reached. The root itself is never removed.
                    while (dir is not null && !dir.Equals(root, StringComparison.OrdinalIgnoreCase)
                                           && !Directory.EnumerateFileSystemEntries(dir).Any())
                    {
                        Directory.Delete(dir);
                        dir = Path.GetDirectoryName(dir);
                    }
                }

                foreach (var line in game.Config)
                {
                    // Only the game's own ini files, and only to add a key
                    // that is missing: the player's savegame and settings
                    // are theirs, so an existing value is never touched.
                    if (line.File.IndexOfAny(new[] { '/', '\\', ':' }) >= 0
                        || line.File.Contains("..")
                        || !line.File.EndsWith(".ini", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("The update names an unsafe settings file: " + line.File);
                    var path = Path.Combine(root, "Config", line.File);
                    // A settings file the player does not have yet is left for the game to create.
                    if (!File.Exists(path)) continue;
                    var text = File.ReadAllText(path);
                    var changed = AddMissingKey(text, line.Section, line.Key, line.Value);
                    if (changed == text) continue;
                    var keptCopy = Path.Combine(backup, "Config", line.File);
                    // Several lines may change the same file. Only the first copy is kept, so
                    // Backups holds the file as it was before the update.
                    if (!File.Exists(keptCopy))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(keptCopy)!);
                        File.Copy(path, keptCopy);
                    }
                    // The same path may appear here more than once. Restoring it from that single
                    // first copy is correct each time.
                    touched.Add((path, keptCopy));
                    // UTF-8 without a byte-order mark.
                    File.WriteAllText(path, changed, new UTF8Encoding(false));
                }

                Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
                // The marker is written last, so it names a package only when every step above
                // succeeded.
                File.WriteAllText(marker, game.ZipSha256);
            }
            catch
            {
                // Roll back what was changed so a failed update never leaves
                // the installation half-way, and give back anything that had
                // been deleted.
                foreach (var (target, kept) in deleted)
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        File.Copy(kept, target, true);
                    }
                    catch (Exception inner) when (inner is IOException or UnauthorizedAccessException)
                    {
                        // Best effort: never mask the original failure.
                    }
                }
                foreach (var (dest, backupFile) in touched)
                {
                    try
                    {
                        if (backupFile is not null)
                            File.Copy(backupFile, dest, true);
                        else if (File.Exists(dest))
                            File.Delete(dest);
                    }
                    catch (Exception inner) when (inner is IOException or UnauthorizedAccessException)
                    {
                        // Best effort: never mask the original failure.
                    }
                }
                throw;
            }
            finally
            {
                // Staging is removed whether the update succeeded or failed. A locked leftover is
                // removed at the start of the next attempt.
                try { Directory.Delete(staging, true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        });
    }

    /// <summary>
    /// Installs a game update over <paramref name="root"/>: the package given, or else the one
    /// downloaded into <paramref name="downloadFolder"/> with its progress.
    /// </summary>
    public static async Task ApplyAsync(GameUpdate game, string root, string? package,
        string downloadFolder, IProgress<double> progress)
    {
        package ??= await DownloadPackageAsync(game, progress, downloadFolder);
        await ApplyGamePackageAsync(package, game, root);
        LogInstall("updated to " + game.Version);
    }

    /// <summary>Relative path to stage under, or null to skip (protected folder).</summary>
    private static string? SafeTarget(string entry)
    {
        // Backslashes and leading slashes are normalised first, so "\\a\\b" and "/a/b" are judged
        // the same as "a/b".
        var rel = entry.Replace('\\', '/').TrimStart('/');
        if (rel.Length == 0 || rel.EndsWith('/'))
            return null; // directories are created on demand
        var parts = rel.Split('/');
        // "..", "." and drive or stream colons would let an entry escape the game folder. They
        // abort the update instead of being skipped.
        if (parts.Any(p => p == ".." || p == "." || p.Contains(':')))
            throw new InvalidDataException("The package has an unsafe path: " + entry);
        // Only the top-level folder is compared, in lower case, so "SaveData/x" is protected too.
        if (ProtectedFolders.Contains(parts[0].ToLowerInvariant()))
            return null;
        // Never replace the player's save under assets.
        if (rel.Equals("assets/DB_SAVE", StringComparison.OrdinalIgnoreCase))
            return null;
        // Updates never replace the game's disc files.
        if (GameInstaller.IsDiscFile(rel))
            return null;
        // Never replace the launcher while it is running; it is updated
        // through its own path.
        if (parts.Length == 1 && parts[0].Equals(Path.GetFileName(Environment.ProcessPath ?? ""),
                                                 StringComparison.OrdinalIgnoreCase))
            return null;
        // The parts are rejoined with the platform's separator for use under staging and the game
        // root.
        return Path.Combine(parts);
    }

    /// <summary>
    /// Adds a missing key to an INI section laid out the way the game's own
    /// ini files are written: a bracketed header, then one key=value per
    /// line. If the section is missing the block is appended at the end.
    /// </summary>
    public static string AddMissingKey(string text, string section, string key, string value)
    {
        // The file's own line ending is kept. Mixed files count as CRLF as soon as one CRLF
        // appears.
        var newline = text.Contains("\r\n") ? "\r\n" : "\n";
        // After this the text always ends with exactly one line break, whatever trailing blank
        // lines it had.
        var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();
        // Only the trailing break belongs to the file; blank lines between
        // sections are real content and stay where they are.
        while (lines.Count > 0 && lines[^1].Trim().Length == 0)
            lines.RemoveAt(lines.Count - 1);
        var sectionStart = 0;
        var sectionEnd = lines.Count;
        // With an empty section the lines before the first header count as the section.
        if (section.Length == 0 && lines.FindIndex(l => l.TrimStart().StartsWith('[')) is var first and >= 0)
            sectionEnd = first;
        if (section.Length > 0)
        {
            var header = lines.FindIndex(l => l.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase));
            if (header < 0)
            {
                // A blank line separates an appended section from existing content. An empty file
                // starts directly with the header.
                if (lines.Count > 0)
                    lines.Add("");
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
                return string.Join(newline, lines) + newline;
            }
            sectionStart = header + 1;
            var next = lines.FindIndex(sectionStart, l => l.TrimStart().StartsWith('['));
            if (next >= 0)
                sectionEnd = next;
        }
        for (var i = sectionStart; i < sectionEnd; i++)
        {
            var line = lines[i].Trim();
            if (line.StartsWith(';') || line.StartsWith('#'))
                continue;
            var separator = line.IndexOf('=');
            // A line such as "=x" has its separator at 0 and is never taken as the key. Keys match
            // ignoring case and surrounding spaces.
            if (separator > 0 && line[..separator].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                return text; // Already there (typed by hand or by the game).
        }
        // Keep the section's own layout: no new break in the middle of it,
        // and no break between its last key and the next header.
        var inserted = sectionEnd;
        // For example, "[Video]\nWidth=1280\n\n[Audio]" with Height=720 gives
        // "[Video]\nWidth=1280\nHeight=720\n\n[Audio]". The blank line stays before the next
        // header.
        while (inserted > sectionStart && lines[inserted - 1].Trim().Length == 0)
            inserted--;
        lines.Insert(inserted, key + "=" + value);
        return string.Join(newline, lines) + newline;
    }

    // ------------------------------------------------------------ release-check tool

    /// <summary>
    /// Non-interactive end-to-end test: runs a real update cycle against the
    /// release server (or RB2_UPDATE_BASE_URL) and writes a report.
    /// </summary>
    public static int Test(string report, string[] action)
    {
        var lines = new List<string>();
        try
        {
            var manifest = FetchAsync().GetAwaiter().GetResult();
            var installed = ReadInstalledRelease();
            lines.Add($"installed: base {installed.Base}, version {installed.Version ?? "unknown"}");
            // When no manifest arrives, the check error is written, or a bad signature is assumed.
            lines.Add($"manifest: {(manifest is null ? "none (" + (LastCheckError ?? "missing or bad signature") + ")" : $"launcher {manifest.Launcher.Version}, game {manifest.Game?.Version}, {manifest.Notes.Count} notes, signature checked by {LastVerifyPath}")}");
            if (manifest?.Game is { } g)
                lines.Add(g.NeedsFullDownload ? $"package: none for base {g.Base}, full download {g.DownloadUrl}"
                                              : $"package: {g.ZipName} (base {g.Base})");
            // Exit codes: 2 means no manifest, 1 means an exception, 0 means success.
            if (manifest is null)
            {
                File.WriteAllLines(report, lines);
                return 2;
            }
            lines.Add($"launcher old: {LauncherIsOld(manifest)}; game old: {GameIsOld(manifest).GetAwaiter().GetResult()}");
            if (action.Length >= 1 && action[0] == "launcher")
                InstallLauncherAsync(manifest, new Progress<double>()).GetAwaiter().GetResult();
            // The "game" action needs a package path as its second argument.
            if (action.Length >= 2 && action[0] == "game")
                ApplyGamePackageAsync(action[1], manifest.Game!).GetAwaiter().GetResult();
            if (action.Length >= 1 && action[0] == "launcher" || action.Length >= 2 && action[0] == "game")
                lines.Add("applied");
            if (action.Length >= 1)
                lines.Add($"game old after: {GameIsOld(manifest).GetAwaiter().GetResult()}");
        }
        catch (Exception ex)
        {
            lines.Add("FAILED " + ex.GetType().Name + ": " + ex.Message);
            File.WriteAllLines(report, lines);
            return 1;
        }
        File.WriteAllLines(report, lines);
        return 0;
    }

    /// <summary>Release signing helper: writes a new P-256 key pair as PEM files.</summary>
    public static int MakeKeys(string privatePath, string publicPath)
    {
        // The private key is written as PKCS#8 PEM and the public key as SubjectPublicKeyInfo PEM.
        // Sign and Verify import those forms.
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        File.WriteAllText(privatePath, ecdsa.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(publicPath, ecdsa.ExportSubjectPublicKeyInfoPem());
        return 0;
    }

    /// <summary>Signs a file with the release key and writes the signature beside it as .sig.</summary>
    public static int Sign(string privatePath, string file)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(File.ReadAllText(privatePath));
        // This uses the default IEEE P1363 format (r and s, 64 bytes for P-256), which is the
        // format Verify expects.
        var signature = ecdsa.SignData(File.ReadAllBytes(file), HashAlgorithmName.SHA256);
        File.WriteAllBytes(file + ".sig", signature);
        return 0;
    }
}
