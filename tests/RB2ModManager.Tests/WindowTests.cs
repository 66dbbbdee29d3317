/*
 * Opens the main window headlessly on a fixture game folder and checks the text the user would
 * see: the mod list, the search filter and the choose-folder page. Open shows the window and
 * drains the UI dispatcher so loading has finished, and Texts gathers only what is actually
 * visible.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using RB2ModManager;

public sealed class WindowTests : IDisposable
{
    readonly GameFolder folder = new();

    public void Dispose() => folder.Dispose();

    /// <summary>
    /// A text block counts only if it and every logical ancestor are visible, so collapsed or
    /// hidden sections do not leak their text into the assertions.
    /// </summary>
    static List<string> Texts(Control root) => root.GetLogicalDescendants().OfType<TextBlock>()
        .Where(t => t.IsVisible && t.GetLogicalAncestors().OfType<Control>().All(c => c.IsVisible)).Select(t => t.Text ?? "").ToList();

    static MainWindow Open(string game)
    {
        var window = new MainWindow(game, []);
        window.Show();
        // Running the queued dispatcher jobs lets pending UI work finish before the window is
        // inspected.
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    [AvaloniaFact]
    public void The_window_lists_the_installed_mods()
    {
        var window = Open(folder.Game);
        var texts = Texts(window);
        foreach (var name in new[] { "Goku Black", "Vegito", "Broly", "REPLACEMENTS", "Goku Costume", "Goku Other", "ENGINE WORKING FOLDERS", "Cell" })
            Assert.Contains(name, texts);
        // The tiny fixture files make the size round down to 0 MB.
        Assert.Contains("3 mods + 2 replacements  ·  4 on  ·  0 MB", texts);
        window.Close();
    }

    [AvaloniaFact]
    public void Search_keeps_the_mods_that_match()
    {
        var window = Open(folder.Game);
        // The first TextBox in the logical tree is taken to be the search box.
        var search = window.GetLogicalDescendants().OfType<TextBox>().First();
        search.Text = "vegito";
        // The filter applies only after the dispatcher runs, so jobs are drained after each change
        // to the text.
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("Vegito", Texts(window));
        Assert.DoesNotContain("Goku Black", Texts(window));
        search.Text = "nobody";
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("No mod matches \"nobody\".", Texts(window));
        window.Close();
    }

    [AvaloniaFact]
    public void A_folder_that_is_not_the_game_opens_on_the_choose_folder_page()
    {
        // Mods lacks the game program, so the window falls back to asking for the folder and lists
        // no mods.
        var window = Open(folder.Mods);
        var texts = Texts(window);
        Assert.Contains("Where is Raging Blast 2?", texts);
        Assert.Contains("No game folder", texts);
        Assert.DoesNotContain("Goku Black", texts);
        window.Close();
    }
}
