/*
 * Runs a headless chain of contract checks against a throwaway temporary folder. The chain covers
 * graphics settings persistence, the config key merge, the lookup of downloaded packages, update
 * feed parsing per installed base, release.json, the writable-install probe, the input mapping
 * round trip and key names, and PlayStation report parsing. Every check goes through Check, which
 * throws, so the first broken contract ends the run; Run catches it, prints it and returns 1, or
 * prints PASS and returns 0. The steps share one folder and one settings service, so their order
 * matters, and the finally block removes the folder on both paths.
 */
namespace RB2Launcher;

using System.Linq;
using System;
using System.IO;
using System.Security.Cryptography;

/// <summary>
/// No-display checks for behavior outside the UI paths.
/// </summary>
public static class SelfTest
{
    public static int Run()
    {
        // A new GUID in "N" form, 32 hex digits with no hyphens, keeps concurrent or leftover runs
        // from sharing a folder; nothing is created here yet.
        string directory = Path.Combine(Path.GetTempPath(), "rb2-launcher-self-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            GraphicsSettingsService service = new(directory);
            // The folder holds no settings file yet, so this load shows what a fresh install gets.
            LauncherSettings defaults = service.Load();
            Check(defaults.InternalWidth == 1920 && defaults.InternalHeight == 1080, "recommended defaults");

            LauncherSettings selected = new()
            {
                DisplayIndex = 1,
                DisplayMode = LauncherDisplayMode.Windowed,
                WindowWidth = 1600,
                WindowHeight = 900,
                InternalWidth = 1280,
                InternalHeight = 720,
                VSync = false,
                Msaa = 8,
                DiagnosticLog = true,
            };
            // A save followed by a load through the same service; each field below is compared
            // with what was saved.
            service.Save(selected);
            LauncherSettings restored = service.Load();
            Check(restored.DisplayIndex == selected.DisplayIndex, "display persistence");
            Check(restored.DisplayMode == selected.DisplayMode, "display mode persistence");
            Check(restored.WindowWidth == 1600 && restored.WindowHeight == 900, "window persistence");
            Check(restored.InternalWidth == 1280 && restored.InternalHeight == 720, "internal resolution persistence");
            Check(!restored.VSync, "VSync persistence");
            Check(restored.Msaa == 8, "MSAA persistence");
            Check(restored.DiagnosticLog, "diagnostic log persistence");
            // The same state, in the file the game itself reads.
            Check(File.ReadAllText(service.DiagnosticsPath).Contains("[diagnostics]")
                    && File.ReadAllText(service.DiagnosticsPath).Contains("logging=" + bool.TrueString.ToLowerInvariant()),
                "game-readable diagnostics file");
            // Saving a fresh LauncherSettings puts DiagnosticLog back to off, which the later
            // default-off check depends on.
            service.Save(new LauncherSettings());
            // A save that does not produce a last-good copy is not finished.
            Check(File.Exists(service.LastGoodPath), "last-good snapshot");

            // The config merge's only contract: a key the server defines and this install does not
            // have is added, one it has is left alone.
            Check(UpdateService.AddMissingKey("a=1\n", "", "b", "2") == "a=1\nb=2\n", "missing setting added");
            // A key already present keeps its value, so the text comes back unchanged: a=1 stays
            // and the offered 9 is dropped.
            Check(UpdateService.AddMissingKey("a=1\n", "", "a", "9") == "a=1\n", "existing setting kept");
            // The new key goes at the end of its own section, before the next header: c=3 lands
            // after a=1 under [x], not at the end of the file.
            Check(UpdateService.AddMissingKey("[x]\na=1\n[y]\nb=2\n", "x", "c", "3") == "[x]\na=1\nc=3\n[y]\nb=2\n",
                "setting added to its section");
            // A missing section is appended after a blank line, with the key under it.
            Check(UpdateService.AddMissingKey("[x]\na=1\n", "y", "a", "2") == "[x]\na=1\n\n[y]\na=2\n",
                "section added");
            // A line starting with ';' is not read as the key it mentions, so a=1 is still added.
            Check(UpdateService.AddMissingKey("; a=5\n", "", "a", "1") == "; a=5\na=1\n",
                "a comment is not a setting");

            // An interrupted download is a partial file under the package's name; only the finished
            // one, with the package's hash, is found.
            string downloads = Directory.CreateDirectory(Path.Combine(directory, "downloads")).FullName;
            // Four bytes whose SHA-256 is the wanted hash; the two-byte file written under the
            // exact name fails that hash.
            byte[] packageBytes = [1, 2, 3, 4];
            // Convert.ToHexString yields uppercase hex, the form the package record carries here.
            string packageHash = Convert.ToHexString(SHA256.HashData(packageBytes));
            GameUpdate wanted = new("1", "", "RB2_Update_1.zip", packageHash, "", Array.Empty<string>(), Array.Empty<ConfigLine>());
            File.WriteAllBytes(Path.Combine(downloads, "RB2_Update_1.zip"), [1, 2]);
            // Only a wrong-hash file exists yet, so the lookup must return null rather than accept
            // a file by its name alone.
            Check(UpdateService.FindPackageAsync(downloads, wanted).GetAwaiter().GetResult() is null, "unfinished download refused");
            File.WriteAllBytes(Path.Combine(downloads, "RB2_Update_1 (1).zip"), packageBytes);
            // The browser-style duplicate name "(1)" holds the right bytes, so the hash picks it
            // over the exact-name file.
            string? found = UpdateService.FindPackageAsync(downloads, wanted).GetAwaiter().GetResult();
            Check(found is not null && found.EndsWith("(1).zip"), "finished download found");

            // The toggle's contract: off until the player turns it on, and the last choice kept.
            Check(!service.Load().DiagnosticLog, "diagnostic log defaults to off");

            // The package contract: a package says which base it is for, and the installed game
            // downloads the newest package whose base is its own.
            byte[] feed = Feed($"{{\"version\":\"1.1\",\"exe_sha256\":\"E\",\"full_url\":\"https://full\",\"zip\":\"a.zip\",\"zip_sha256\":\"A\",\"url\":\"https://x/a.zip\",\"packages\":[{Package("A", "0.9")},{Package("B", "1.0")}]}}");
            // The feed carries packages A for base 0.9 and B for base 1.0; base 0.9 must get A,
            // along with A's delete list.
            GameUpdate? forOld = UpdateService.Parse(feed, "0.9").Game;
            Check(forOld is not null && !forOld.NeedsFullDownload && forOld.ZipSha256 == "A" && forOld.Base == "0.9"
                && forOld.Delete.SequenceEqual(["old_A.txt"]),
                "the old base gets its own package");
            // Base 1.0 gets B and its URL; KnownZips lists the hashes of all packages in the feed,
            // in feed order.
            GameUpdate? forNewer = UpdateService.Parse(feed, "1.0").Game;
            Check(forNewer is not null && !forNewer.NeedsFullDownload && forNewer.ZipSha256 == "B"
                && forNewer.DownloadUrl == "https://x/B.zip" && forNewer.KnownZips.SequenceEqual(["A", "B"]),
                "the new base gets the small one");
            // No package names base 0.8, so the result needs the full download and points at the
            // feed's full_url.
            GameUpdate? forOlder = UpdateService.Parse(feed, "0.8").Game;
            Check(forOlder is not null && forOlder.NeedsFullDownload && forOlder.DownloadUrl == "https://full",
                "a base with no package needs the full game");
            // A feed written before packages (one archive, no base field) names no base: the installed
            // base decides alone, so an old copy still gets the small update and a newer one the page.
            byte[] singleFeed = Feed($"{{\"version\":\"0.9.6\",\"exe_sha256\":\"E\",\"zip\":\"L.zip\",\"zip_sha256\":\"L\",\"url\":\"https://x/L.zip\",\"delete\":[],\"config\":[]}}");
            // A feed without packages or a base field: base 0.9 takes its single archive L.
            forOld = UpdateService.Parse(singleFeed, "0.9").Game;
            Check(forOld is not null && !forOld.NeedsFullDownload && forOld.ZipSha256 == "L",
                "a list from before the bases serves the first base");
            // Any other base gets no archive and falls back to UpdateService.FullGamePage, since
            // this feed has no full_url.
            forOld = UpdateService.Parse(singleFeed, "1.0").Game;
            Check(forOld is not null && forOld.NeedsFullDownload && forOld.DownloadUrl == UpdateService.FullGamePage,
                "and no other");

            // The installed release: a game without release.json is the first base.
            Check(UpdateService.ReadInstalledRelease(directory) == new InstalledRelease("0.9", null),
                "a game without release.json is the first base");
            Directory.CreateDirectory(Path.Combine(directory, "assets"));
            // A release.json that gives both fields is read back as base 1.0 and version 1.1.
            File.WriteAllText(Path.Combine(directory, "assets", "release.json"), "{\"base\":\"1.0\",\"version\":\"1.1\"}");
            Check(UpdateService.ReadInstalledRelease(directory) == new InstalledRelease("1.0", "1.1"), "release.json read");

            // The probe that tells a writable install from one that needs elevation.
            Check(LauncherEnvironment.IsInstallWritable(directory), "writable install probe");

            // The keyboard and controller mapping in Input.ini.
            InputSettings input = InputSettings.Load(directory);
            Check(input.Keys["a"] == "Space" && input.Controller[0] == PadButton.A, "input defaults");
            // Giving J to a makes the action that held J take a's old key, so x ends with Space.
            input.SetKey("a", "J");
            Check(input.Keys["a"] == "J" && input.Keys["x"] == "Space", "a key in use swaps");
            input.SetPad(PadButton.A, PadButton.B);
            Check(input.Controller[0] == PadButton.B && input.Controller[1] == PadButton.A, "a button in use swaps");
            // F5 and a raw VK_ name are stored as given, which the round-trip check below expects
            // to read back.
            input.SetKey("dpad_up", "F5");
            input.SetKey("dpad_down", "VK_C1");
            input.Icons = ButtonIconStyle.PlayStation;
            input.Save();
            // A first byte of '#' shows the file opens with its comment line and not with a UTF-8
            // byte order mark.
            byte[] bytes = File.ReadAllBytes(input.Path);
            Check(bytes.Length > 3 && bytes[0] == '#', "Input.ini has no BOM");
            string text = File.ReadAllText(input.Path);
            Check(text.Contains("[keyboard]\n") && text.Contains("a=J\n") && text.Contains("x=Space\n")
                && text.Contains("dpad_up=F5\n"), "keyboard section");
            Check(text.Contains("[controller]\n") && text.Contains("a=B\n") && text.Contains("b=A\n"),
                "controller section");
            // A fresh load from disk must match what was saved, including the icon style.
            InputSettings loaded = InputSettings.Load(directory);
            Check(loaded.Keys["dpad_down"] == "VK_C1" && loaded.Icons == ButtonIconStyle.PlayStation
                && loaded.Controller[0] == PadButton.B, "Input.ini round trip");
            // F10 and Alt map to null, so the binding UI cannot assign them.
            Check(KeyNames.FromKey(Avalonia.Input.Key.F10) is null
                && KeyNames.FromKey(Avalonia.Input.Key.LeftAlt) is null, "Alt and F10 cannot be bound");
            Check(KeyNames.FromKey(Avalonia.Input.Key.OemSemicolon) == "Semicolon"
                && KeyNames.FromKey(Avalonia.Input.Key.NumPad7) == "Numpad7"
                && KeyNames.FromKey(Avalonia.Input.Key.RightShift) == "Shift", "key names match the game's");
            // Normalize ignores case, turns "ctrl" into "Control" and rejects the same names
            // FromKey rejects.
            Check(KeyNames.Normalize("vk_12") is null && KeyNames.Normalize("f10") is null
                && KeyNames.Normalize("ctrl") == "Control", "the game's refusals are refused here too");

            // The PlayStation pads' input reports, over USB and Bluetooth.
            byte[] usb = new byte[64];
            // Hand-built reports are passed to TryParse with a product id and a report length; the
            // expected buttons, triggers and sticks are the parser's contract for these bytes.
            usb[0] = 0x01; usb[1] = 0x80; usb[2] = 0x00; usb[3] = 0x80; usb[4] = 0xff; usb[5] = 0xff;
            usb[8] = 0x20; usb[9] = 0x20;
            Check(PlayStationPads.TryParse(0x0CE6, 64, usb, out PadState dual)
                && dual.Buttons == 0x1011 && dual.LeftTrigger == 255 && dual.RightTrigger == 0
                && dual.ThumbLY > 30000 && dual.ThumbLX == 0 && dual.ThumbRY < -30000,
                "DualSense USB report");
            byte[] simple = new byte[78];
            simple[0] = 0x01; simple[1] = simple[2] = simple[3] = simple[4] = 0x80;
            simple[5] = 0x48; simple[6] = 0x05;
            Check(PlayStationPads.TryParse(0x0CE6, 78, simple, out PadState simpleState)
                && simpleState.Buttons == 0x2100 && simpleState.LeftTrigger == 255,
                "DualSense Bluetooth simple report");
            byte[] bluetooth = new byte[78];
            bluetooth[0] = 0x31; bluetooth[2] = bluetooth[3] = bluetooth[4] = bluetooth[5] = 0x80;
            bluetooth[9] = 0x14; bluetooth[10] = 0x90;
            Check(PlayStationPads.TryParse(0x0CE6, 78, bluetooth, out PadState full)
                && full.Buttons == 0x40A2, "DualSense Bluetooth full report");
            byte[] dualShock = new byte[547];
            dualShock[0] = 0x11; dualShock[3] = dualShock[4] = dualShock[5] = dualShock[6] = 0x80;
            dualShock[7] = 0x86; dualShock[8] = 0x02; dualShock[11] = 200;
            Check(PlayStationPads.TryParse(0x09CC, 547, dualShock, out PadState shock)
                && shock.Buttons == 0x8204 && shock.RightTrigger == 200, "DualShock 4 Bluetooth report");
            // A report whose first byte the parser does not recognize must yield false.
            Check(!PlayStationPads.TryParse(0x0CE6, 64, [0x05, 1, 2], out _), "other reports ignored");
            // Opening the real pads checks nothing; it only prints how many are connected, so a
            // machine without pads still passes, and the using block disposes the reader.
            using (PlayStationPads pads = new())
            {
                pads.Read();
                Console.WriteLine($"PlayStation pads connected: {pads.Connected}");
            }

            Console.WriteLine("PASS: launcher settings contract");
            return 0;
        }
        catch (Exception error)
        {
            // The whole exception, including the failed contract's name, goes to standard error so
            // a script can tell failure from success by exit code 1.
            Console.Error.WriteLine(error);
            return 1;
        }
        finally
        {
            // Runs after a pass or a failure; a missing folder is skipped.
            try
            {
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, recursive: true);
                }
            }
            catch
            {
                // A failed cleanup of the temporary directory must not fail the test.
            }
        }
    }

    /// <summary>
    /// Throws InvalidOperationException naming the contract, which ends the sequence at the first
    /// broken check and is reported by Run's catch.
    /// </summary>
    private static void Check(bool condition, string contract)
    {
        if (!condition)
        {
            throw new InvalidOperationException($"Launcher self-test failed: {contract}");
        }
    }

    /// <summary>
    /// A minimal update feed around one game package, for the parser's contract.
    /// </summary>
    internal static byte[] Feed(string game)
    {
        // Wraps the given game object in a fixed launcher entry; the game text is inserted as is,
        // so it must already be valid JSON.
        return System.Text.Encoding.UTF8.GetBytes(
            $"{{\"launcher\":{{\"version\":\"1.0.2\",\"asset\":\"RB2Launcher.exe\",\"sha256\":\"00\"}},\"game\":{game}}}");
    }

    internal static string Package(string zip, string? baseName = null)
    {
        return $"{{{(baseName is null ? "" : "\"base\":\"" + baseName + "\",")}\"zip\":\"{zip}.zip\",\"zip_sha256\":\"{zip}\",\"url\":\"https://x/{zip}.zip\",\"delete\":[\"old_{zip}.txt\"],\"config\":[]}}";
    }
}
