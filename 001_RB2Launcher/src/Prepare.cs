namespace RB2Launcher;

using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

/// <summary>
/// Headless first-run setup, for the native shell (<c>--prepare</c>): installs the game's files from
/// the disc image the user picked, then downloads and applies the content, with stdout telling the
/// native shell's setup page how far along it is.
/// </summary>
public static class Prepare
{
    /// <summary>
    /// A <see cref="IProgress{T}"/> that reports synchronously, on the calling thread, so the report
    /// has been written by the time Report returns.
    /// </summary>
    internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    /// <summary>
    /// Written at the end, only after the files and the content are both in place. Says which launcher
    /// version ran and which content it applied.
    /// </summary>
    private static string MarkerPath(string root) =>
        Path.Combine(root, "assets", "prepared.json");

    /// <summary>
    /// Returns the exit code: 0 ready, 1 the setup failed, 2 the downloaded data was rejected, 3 no
    /// game image was given, 4 the content could not be downloaded.
    /// </summary>
    public static int Run(string[] args)
    {
        // AutoFlush makes each progress line reach the native shell as soon as it is written, not
        // when a buffer fills; the encoding writes no byte-order mark ahead of the first line.
        StreamWriter stdout = new(Console.OpenStandardOutput(), new UTF8Encoding(false))
        {
            AutoFlush = true,
        };
        // Starts below any real share, so the first report always passes the throttle.
        double lastShare = -1;
        string lastText = "";
        void Report(double share, string text)
        {
            // The progress line always carries a share between 0 and 1, whatever a stage passes
            // in.
            share = Math.Clamp(share, 0, 1);
            // The install can report thousands of times a second; the shell's progress bar and page
            // do not need anywhere near that.
            if (text == lastText && share - lastShare < 0.005 && share < 1) return;
            // Only a line that is actually written moves the baseline, so many tiny steps still
            // add up to a report once they reach half a percent.
            lastShare = share;
            lastText = text;
            // The line reads "progress 0.600 Checking the game's content": the share with three
            // decimals, then the text.
            stdout.WriteLine($"progress {share:0.000} {text}");
        }
        // The stage text without its trailing ellipsis.
        static string Plain(string stage) => stage.TrimEnd('…', '.', ' ');

        // A leftover marker from a previous run must not stand in for this run's outcome.
        string? gamePath = GameArgument(args);
        // The leftover marker is deleted first, so any early return or exception leaves no marker
        // behind.
        string root = LauncherEnvironment.InstallRoot;
        try
        {
            // File.Delete throws where the assets folder does not exist yet (a new root).
            if (File.Exists(MarkerPath(root)))
                File.Delete(MarkerPath(root));
            // Seeding happens before any check, so even a run that stops at exit code 3 or 4
            // leaves a save in place.
            SeedSave(root);
            // First, before the internet is needed: an install that already holds the files is
            // reported as done, which is every re-run.
            if (GameInstaller.IsInstalled(root))
            {
                // The file install owns 0 to 0.6 of the bar, the content 0.6 to 0.99, and "Ready
                // to play" alone reaches 1.
                Report(0.6, "The game's files are already installed");
            }
            else
            {
                if (gamePath is null)
                {
                    // Without a path there is nothing to copy and the content step's own error would
                    // land under the wrong step's title.
                    stdout.WriteLine(
                        "The game's files are not installed yet. Pick your Dragon Ball: Raging Blast 2 (USA) (Rev 1) "
                            + "for Xbox 360 disc image (.iso) or its folder on the setup screen, then press Set Up again."
                    );
                    // Returns before any network call, so no content error can be reported while
                    // the files are still missing.
                    return 3;
                }
                Report(0, "Checking your copy of the game");
                // The installer's own share is scaled into the first 60 percent: its 0.5 shows as
                // 0.3 on the bar.
                string result = GameInstaller
                    .InstallAsync(gamePath, root, new SyncProgress<GameInstaller.Progress>(p => Report(p.Share * 0.6, Plain(p.Stage))))
                    .GetAwaiter()
                    .GetResult();
                stdout.WriteLine($"Game files {result}");
            }
            // Then the content the update manifest describes.
            Report(0.6, "Checking the game's content");
            // A null manifest counts the same as one without content, and decides between keeping
            // the content already here and exit code 4.
            var manifest = UpdateService.FetchAsync().GetAwaiter().GetResult();
            var content = manifest?.Content;
            if (content is not null)
            {
                // The content share is scaled to 0.6 to 0.99, so a finished download shows 0.99
                // until the marker is written.
                var result = ContentService
                    .InstallAsync(content, new SyncProgress<ContentService.Progress>(p => Report(0.6 + p.Share * 0.39, Plain(p.Stage))), default, root)
                    .GetAwaiter()
                    .GetResult();
                stdout.WriteLine($"Content {content.Version}: {result.PartsChecked} parts checked, {result.PartsDownloaded} downloaded, {result.FilesWritten} files written");
            }
            else if (ContentService.IsReady(root))
            {
                // Offline or the check refused: the content already here stays.
                stdout.WriteLine($"Could not check for new game content{(UpdateService.LastCheckError is { } why ? " (" + why + ")" : "")}: the content already here is kept.");
            }
            else
            {
                // No content and no way to fetch it: the marker must not claim otherwise, and the next
                // run picks up exactly here.
                stdout.WriteLine($"The game's content (Raging Blast 1 characters, maps, music and interface art) could not be downloaded{(UpdateService.LastCheckError is { } why ? ": " + why : "")}.");
                stdout.WriteLine("Check your internet connection, then press Set Up again.");
                return 4;
            }
            // Reached only when the files are in place and the content was installed or already
            // here; the version is empty when the check could not run.
            WriteMarker(root, manifest?.Content?.Version);
            Report(1, "Ready to play");
            return 0;
        }
        catch (Exception error)
        {
            // Rejected data is a notice, not the technical error box.
            if (error is InvalidDataException rejected)
            {
                // The exception's message is written on its own, as the text the page shows for
                // code 2.
                stdout.WriteLine(rejected.Message);
                return 2;
            }
            // For code 1 the type and message come first and the plain-words reason follows on the
            // next line.
            stdout.WriteLine($"{error.GetType().Name}: {error.Message}");
            stdout.WriteLine(Reason(error));
            return 1;
        }
    }

    /// <summary>
    /// The setup's failure said in words for the page. The answers are the common ones on PC: a
    /// protected folder or an antivirus denies the write, the disk fills, a file is still open in some
    /// program, the download stopped.
    /// </summary>
    private static string Reason(Exception error) => error switch
    {
        UnauthorizedAccessException
            => "Windows did not let the setup write into the game's folder (a protected folder, or an antivirus). "
               + "Move the game to a library folder such as C:\\Games, then press Set Up again.",
        IOException { HResult: unchecked((int)0x80070070) }
            => error.Message + " Free some space, then press Set Up again.",
        IOException { HResult: unchecked((int)0x80070020) or unchecked((int)0x80070021) }
            => "A game file is open in another program (the game, an antivirus scan). Close it, then press Set Up again.",
        HttpRequestException or TaskCanceledException
            => "The download stopped (connection lost or too slow). Press Set Up again: what was already downloaded is kept.",
        _ => error.Message,
    };

    /// <summary>
    /// Puts the shipped default save in place when there is no save yet. An existing save is never
    /// overwritten.
    /// </summary>
    public static void SeedSave(string root)
    {
        string save = Path.Combine(root, "assets", "DB_SAVE");
        string source = save + ".default";
        // Does nothing when a save already exists or when no default was shipped.
        if (File.Exists(save) || !File.Exists(source)) return;
        // A failed copy is ignored: setup goes on without a seeded save instead of failing.
        try { File.Copy(source, save); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The game's disc image or folder from the command line (--game PATH or --game=PATH).
    /// </summary>
    private static string? GameArgument(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].StartsWith("--game=", StringComparison.OrdinalIgnoreCase))
            {
                string value = args[i]["--game=".Length..];
                // "--game=" with nothing after it counts as no path at all.
                return value.Length > 0 ? value : null;
            }
            // A trailing "--game" with no value after it is ignored, and the first form found
            // wins.
            if (args[i].Equals("--game", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                return args[i + 1];
        }
        return null;
    }

    private static void WriteMarker(string root, string? contentVersion)
    {
        string path = MarkerPath(root);
        // The assets folder may not exist yet on this path, since the setup may never have written
        // into it.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(
            path,
            JsonSerializer.Serialize(new
            {
                Version = UpdateService.CurrentVersion.ToString(3),
                ContentVersion = contentVersion ?? "",
                PreparedAtUtc = DateTime.UtcNow.ToString("u"),
            }),
            new UTF8Encoding(false));
    }
}
