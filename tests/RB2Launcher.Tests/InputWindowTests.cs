/*
 * Drives the real MainWindow on Avalonia's headless platform with synthetic mouse and key input,
 * to check key capture on the keyboard page. The window saves to the install root's
 * Config/Input.ini, so the test deletes that file before and after. Each input helper runs the UI
 * dispatcher's queued jobs, so the window has reacted before the next assertion.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using RB2Launcher;

namespace RB2Launcher.Tests;

public sealed class InputWindowTests
{
    // The keyboard page as a player uses it: click a key cap, press a key. Alt and F10 are refused
    // without ending the capture, Escape ends it, and a bound key swaps and lands in Input.ini.
    [AvaloniaFact]
    public void KeyCaptureBindsThePressedKey()
    {
        string file = Path.Combine(LauncherEnvironment.InstallRoot, "Config", "Input.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.Delete(file);
        try
        {
            MainWindow window = new(preview: true);
            window.Show();
            window.ShowInputForPreview(controller: false, playStation: false);
            Dispatcher.UIThread.RunJobs();
            // Key caps carry their action name in Tag.
            Button cap = window.GetLogicalDescendants().OfType<Button>().First(b => "ls_up".Equals(b.Tag));

            Click(window, cap);
            Press(window, Key.LeftAlt, PhysicalKey.AltLeft);
            Press(window, Key.F10, PhysicalKey.F10);
            // Alt and F10 were refused, so nothing has been saved yet.
            Assert.False(File.Exists(file));
            Press(window, Key.D, PhysicalKey.D);
            Assert.Equal("D", cap.Content);
            string text = File.ReadAllText(file);
            Assert.Contains("ls_up=D\n", text);
            // D belonged to ls_right, which now takes W, the old key of ls_up.
            Assert.Contains("ls_right=W\n", text);

            Click(window, cap);
            Press(window, Key.Escape, PhysicalKey.Escape);
            // Escape ended the capture, so J binds nothing and the cap still shows D.
            Press(window, Key.J, PhysicalKey.J);
            Assert.Equal("D", cap.Content);
            Assert.Equal("D", InputSettings.Load(LauncherEnvironment.InstallRoot).Keys["ls_up"]);
            window.Close();
        }
        finally
        {
            File.Delete(file);
        }
    }

    private static void Click(Window window, Control control)
    {
        // Clicks the control's centre, translated into window coordinates, so that hit testing
        // lands on it.
        Point center = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(center, MouseButton.Left);
        window.MouseUp(center, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    private static void Press(Window window, Key key, PhysicalKey physical)
    {
        // A press and a release together, as a real key stroke gives.
        window.KeyPress(key, RawInputModifiers.None, physical, null);
        window.KeyRelease(key, RawInputModifiers.None, physical, null);
        Dispatcher.UIThread.RunJobs();
    }
}
