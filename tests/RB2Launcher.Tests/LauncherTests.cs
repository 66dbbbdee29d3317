/*
 * Covers GraphicsSettingsService, the install-writability probe, the update signing tools and the
 * crash log, and drives the GRAPHICS tab through a headless MainWindow. The service tests run in a
 * temporary root made for each instance. The window test and the crash-log test use the real
 * install paths and delete their files in finally blocks. Texts and Click are shared with
 * UpdateServiceTests.
 */
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;

namespace RB2Launcher.Tests;

public sealed class LauncherTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("rb2-launcher-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    // The settings as the window builds them (positionally, from its controls), through the service.
    [Fact]
    public void SettingsSaveAsTheWindowBuildsThem()
    {
        GraphicsSettingsService service = new(root);
        Assert.False(service.ConfigExists);
        // The arguments follow the window's order: display index, mode, window size, internal
        // size, vsync, msaa and diagnostic logging.
        service.Save(new LauncherSettings(1, LauncherDisplayMode.Windowed, 1600, 900, 1280, 720,
            false, 0, true));
        string ini = File.ReadAllText(service.ConfigPath);
        Assert.Contains("display_mode=Windowed\n", ini.ReplaceLineEndings("\n"));
        // msaa is written as 0, as given, but Load reads it back as 1.
        Assert.Contains("msaa=0", ini);
        Assert.Contains("vsync=false", ini);
        Assert.Contains("logging=true", File.ReadAllText(service.DiagnosticsPath));
        // No earlier file existed, so the first save leaves no last-good copy.
        Assert.False(File.Exists(service.LastGoodPath));

        LauncherSettings loaded = service.Load();
        Assert.Equal((1, LauncherDisplayMode.Windowed, 1600u, 900u, 1280u, 720u, false, 1u, true),
            (loaded.DisplayIndex, loaded.DisplayMode, loaded.WindowWidth, loaded.WindowHeight,
                loaded.InternalWidth, loaded.InternalHeight, loaded.VSync, loaded.Msaa, loaded.DiagnosticLog));
        // The second save keeps the first file as the last good one.
        service.Save(new LauncherSettings { Msaa = 8 });
        // After the second save, LastGoodPath holds exactly the text of the first.
        Assert.Equal(ini, File.ReadAllText(service.LastGoodPath));
        Assert.Equal(8u, service.Load().Msaa);
    }

    [Theory]
    [InlineData("[graphics]\ndisplay=-4\nmsaa=3\nvsync=1\n", "", 0, 1u, true, false)]
    [InlineData("# display=2\n[other]\ndisplay=2\nmsaa=8\nvsync=False\n", "[diagnostics]\nlogging=yes\n", 2, 8u, false, true)]
    [InlineData("display=x\nmsaa=\n=4\n", "logging=true\n[other]\nlogging=true\n", 0, 1u, true, false)]
    public void SettingsFilesAreReadByTheirRules(string graphics, string diagnostics, int display, uint msaa,
        bool vsync, bool log)
    {
        GraphicsSettingsService service = new(root);
        Directory.CreateDirectory(Path.GetDirectoryName(service.ConfigPath)!);
        File.WriteAllText(service.ConfigPath, graphics);
        File.WriteAllText(service.DiagnosticsPath, diagnostics);
        LauncherSettings settings = service.Load();
        Assert.Equal((display, msaa, vsync, log), (settings.DisplayIndex, settings.Msaa, settings.VSync, settings.DiagnosticLog));
    }

    [Fact]
    public void InstallWritableProbe()
    {
        Assert.True(LauncherEnvironment.IsInstallWritable(root));
        Assert.False(LauncherEnvironment.IsInstallWritable(Path.Combine(root, "missing")));
        // The probe leaves nothing behind in the directory it tests, and a missing directory
        // counts as not writable.
        Assert.Empty(Directory.GetFileSystemEntries(root));
    }

    // The GRAPHICS tab: a first run shows the recommended settings; Save writes them; a new window
    // shows what was saved; Reset brings the recommended settings back.
    [AvaloniaFact]
    public void WindowSavesAndReloadsGraphics()
    {
        // The parameterless service points at the real install, the same files the window uses, so
        // they are cleared before and after.
        GraphicsSettingsService service = new();
        string[] files = [service.ConfigPath, service.LastGoodPath, service.DiagnosticsPath];
        Directory.CreateDirectory(Path.GetDirectoryName(service.ConfigPath)!);
        foreach (string file in files)
            File.Delete(file);
        try
        {
            MainWindow window = Open();
            // The controls are found by position. The asserted ini keys show that combos[1] is the
            // display mode, combos[4] is MSAA, toggles[0] is vsync and toggles[1] is logging.
            ComboBox[] combos = [.. window.GetLogicalDescendants().OfType<ComboBox>()];
            ToggleSwitch[] toggles = [.. window.GetLogicalDescendants().OfType<ToggleSwitch>()];
            Assert.Equal(LauncherDisplayMode.Borderless, combos[1].SelectedItem);
            combos[1].SelectedItem = LauncherDisplayMode.Windowed;
            // Index 3 of the MSAA list is 8×, written as msaa=8.
            combos[4].SelectedIndex = 3;
            toggles[0].IsChecked = false;
            toggles[1].IsChecked = true;
            Click(window, "Save");
            Assert.Contains("Settings saved", Texts(window));
            string ini = File.ReadAllText(service.ConfigPath);
            Assert.Contains("display_mode=Windowed", ini);
            Assert.Contains("msaa=8", ini);
            Assert.Contains("vsync=false", ini);
            Assert.Contains("logging=true", File.ReadAllText(service.DiagnosticsPath));
            window.Close();

            window = Open();
            combos = [.. window.GetLogicalDescendants().OfType<ComboBox>()];
            toggles = [.. window.GetLogicalDescendants().OfType<ToggleSwitch>()];
            Assert.Equal(LauncherDisplayMode.Windowed, combos[1].SelectedItem);
            Assert.Equal("8× MSAA", combos[4].SelectedItem?.ToString());
            Assert.Equal((false, true), (toggles[0].IsChecked, toggles[1].IsChecked));
            // Reset restores the recommended values: Borderless, MSAA off, and vsync and logging
            // on.
            Click(window, "Reset");
            Assert.Equal(LauncherDisplayMode.Borderless, combos[1].SelectedItem);
            Assert.Equal("Off", combos[4].SelectedItem?.ToString());
            Assert.Equal((true, true), (toggles[0].IsChecked, toggles[1].IsChecked));
            window.Close();
        }
        finally
        {
            foreach (string file in files)
                File.Delete(file);
        }
    }

    [Fact]
    public void KeygenSignAndTheCompiledKeyRefusesOtherSigners()
    {
        string priv = Path.Combine(root, "priv.pem"), pub = Path.Combine(root, "pub.pem"),
            list = Path.Combine(root, "version.json"), report = Path.Combine(root, "report.txt");
        File.WriteAllText(list, "{\"launcher\":{\"version\":\"9.0.0\",\"asset\":\"a\",\"sha256\":\"00\"}}");
        // MakeKeys writes a new PEM key pair, and Sign writes the list's signature to list +
        // ".sig"; both return 0.
        Assert.Equal(0, UpdateService.MakeKeys(priv, pub));
        Assert.Equal(0, UpdateService.Sign(priv, list));
        using ECDsa key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(pub));
        // The signature verifies with the generated public key over SHA-256.
        Assert.True(key.VerifyData(File.ReadAllBytes(list), File.ReadAllBytes(list + ".sig"), HashAlgorithmName.SHA256));

        // VerifyTest checks against the compiled-in key, which did not sign this list, so it
        // returns 1. Both the system and the managed check report False, while the report's fifth
        // line ends in True.
        Assert.Equal(1, UpdateService.VerifyTest(list, list + ".sig", report));
        string[] lines = File.ReadAllLines(report);
        Assert.Equal("system verify: False", lines[0]);
        Assert.StartsWith("managed verify: False", lines[1]);
        Assert.EndsWith("True", lines[4]);
    }

    [Fact]
    public void CrashLogHidesThePaths()
    {
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string log = Path.Combine(LauncherEnvironment.InstallRoot, "Logs", "launcher-crash.log");
        try
        {
            Program.WriteCrashLog(new InvalidOperationException(
                $"broke at {LauncherEnvironment.InstallRoot}/Config/x.ini and {profile}/secret"));
            string text = File.ReadAllText(log);
            Assert.StartsWith("Raging Blast 2 Launcher ", text);
            Assert.Contains("broke at <game>/Config/x.ini and <profile>/secret", text);
            Assert.DoesNotContain(LauncherEnvironment.InstallRoot, text);
        }
        finally
        {
            File.Delete(log);
        }
    }

    private static MainWindow Open()
    {
        MainWindow window = new(preview: true);
        window.Show();
        // Runs the work queued by Show before the test reads the controls.
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    internal static IEnumerable<string> Texts(Window window) =>
        window.GetLogicalDescendants().OfType<TextBlock>().Select(block => block.Text ?? "");

    internal static void Click(Window window, string label)
    {
        // Only visible buttons count, so a button with the same label on a hidden page is not
        // chosen; First throws if none matches. Raising Click directly skips hit testing, and
        // running jobs afterwards lets the handlers finish.
        window.GetLogicalDescendants().OfType<Button>()
            .First(button => button.IsEffectivelyVisible && button.GetLogicalDescendants().OfType<TextBlock>().Any(text => text.Text == label))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }
}
