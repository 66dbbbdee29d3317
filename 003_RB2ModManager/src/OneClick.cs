using System;
using System.IO;
using System.IO.Pipes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Threading;
using Microsoft.Win32;

namespace RB2ModManager;

/* "rb2mm:https://gamebanana.com/mmdl/<file>,Mod,<mod>": register the URL
 * scheme so a click hands the link to the program. One instance per user:
 * a second launch sends its link to the one already running. */

public static class OneClick
{
    public const string Scheme = "rb2mm";
    const string PipeName = "RB2ModManager.OneClick";

    public static bool IsLink(string text) =>
        text.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase);

    /* (<mod>, <file>); null when the text isn't a GameBanana mod link. */
    public static (int Mod, int File)? Parse(string link)
    {
        // The file id comes straight after "mmdl/"; any query string up to the next comma is
        // skipped, then the item type and the mod id follow.
        var match = Regex.Match(link,
            @"mmdl/(\d+)(?:\?[^,]*)?,(\w+),(\d+)", RegexOptions.IgnoreCase);
        // Links to anything other than a Mod item are turned down.
        if (!match.Success || !match.Groups[2].Value.Equals("Mod", StringComparison.OrdinalIgnoreCase))
            return null;
        // The result is mod first, then file, the reverse of the order they appear in the link.
        return (int.Parse(match.Groups[3].Value), int.Parse(match.Groups[1].Value));
    }

    /* Point the scheme at this program; skipped when it already does. */
    public static void Register()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var exe = Environment.ProcessPath;
            if (exe == null) return;
            // "%1" is where the system puts the clicked link, which then arrives as the program's
            // first argument.
            var command = "\"" + exe + "\" \"%1\"";
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme);
            using var open = key.CreateSubKey(@"shell\open\command");
            // Skipping the rewrite when the command already matches avoids a registry write on
            // every start.
            if (open.GetValue(null) as string == command) return;
            key.SetValue(null, "URL:Raging Blast 2 Mod Manager");
            // An empty "URL Protocol" value is what makes Windows treat the key as a URL scheme.
            key.SetValue("URL Protocol", "");
            using var icon = key.CreateSubKey("DefaultIcon");
            icon.SetValue(null, "\"" + exe + "\",0");
            open.SetValue(null, command);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException
            or IOException) { }
    }

    /* Sent to the running instance; false when there isn't one. */
    public static bool SendToRunning(string link)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName,
                PipeDirection.Out);
            // A short timeout keeps a launch quick when no instance is listening; a timeout means
            // this launch should run as the main instance.
            pipe.Connect(400);
            using var writer = new StreamWriter(pipe);
            writer.WriteLine(link);
            writer.Flush();
            return true;
        }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /* Calls <c>received</c> (on the UI thread) for every link any process
     * sends; runs until <c>cancel</c>. */
    public static void Listen(Action<string> received, System.Threading.CancellationToken cancel)
    {
        _ = Task.Run(async () =>
        {
            while (!cancel.IsCancellationRequested)
            {
                try
                {
                    await using var server = new NamedPipeServerStream(PipeName,
                        PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(cancel);
                    using var reader = new StreamReader(server);
                    if (await reader.ReadLineAsync(cancel) is { Length: > 0 } link)
                        Dispatcher.UIThread.Post(() => received(link));
                }
                catch (OperationCanceledException) { break; }
                catch (IOException) { await Task.Delay(500); }
            }
        });
    }
}
