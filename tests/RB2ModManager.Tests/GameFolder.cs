using System.IO.Compression;
using System.Text.Json;
using Avalonia;
using Avalonia.Headless;
using RB2ModManager;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(TestApp))]
// Console output, the Trash folder and the game-running check are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia().WithInterFont().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>A game folder in the temp folder: the game's program, two clashing mods, a turned-off
/// one, an Engine working folder and two replacements sharing a file.</summary>
public sealed class GameFolder : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "rb2mm-test-" + Guid.NewGuid().ToString("N")[..8]);
    public string Game => Path.Combine(Root, "game");
    public string Mods => Path.Combine(Game, "Mods");
    public string Characters => Path.Combine(Game, "Modloader", "Characters");

    public GameFolder()
    {
        Directory.CreateDirectory(Characters);
        File.WriteAllText(Path.Combine(Game, "Raging Blast 2.exe"), "");
        Mod(Path.Combine(Mods, "Goku_Black.rb2mod"), "Goku Black", "150_GokuBlack", 150, 151);
        Mod(Path.Combine(Mods, "Vegito.rb2mod"), "Vegito", "150_Vegito", 150);
        Mod(Path.Combine(Mods, "Disabled", "Broly.rb2mod"), "Broly", "160_Broly", 160);
        Directory.CreateDirectory(Path.Combine(Characters, "170_Cell"));
        File.WriteAllText(Path.Combine(Characters, "170_Cell", "character.json"), """{"id": 170, "name": "Cell"}""");
        Asset(Path.Combine(Characters, "Goku Costume", "039_son-goku_1_2p_d_s.zpak"));
        Asset(Path.Combine(Characters, "Goku Other", "039_son-goku_1_2p_d_s.zpak"));
    }

    public string In(params string[] parts) => Path.Combine([Root, "in", .. parts]);

    /// <summary>A .rb2mod with one character whose forms take the ids given.</summary>
    public static string Mod(string path, string name, string folder, params int[] ids)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Write(string entry, object json)
        {
            using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
            writer.Write(JsonSerializer.Serialize(json));
        }
        Write("rb2mod.json", new { format = "rb2mod", format_version = 1, name, author = "Tester", version = "1.0",
            packages = new[] { new { kind = "character", folder, name } } });
        Write($"Characters/{folder}/character.json", new { id = ids[0], name, forms = ids.Select(id => new { id, name }) });
        return path;
    }

    /// <summary>A model file; "ps3" puts the PS3 tag in its content.</summary>
    public static string Asset(string path, string tag = "pc")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, $"ZPAK model_{tag}_data");
        return path;
    }

    /// <summary>A zip of the files under a folder.</summary>
    public static string Zip(string folder, string path)
    {
        ZipFile.CreateFromDirectory(folder, path);
        return path;
    }

    /// <summary>Replacement parts to add: Red and Blue share a file, Vegeta is on its own.</summary>
    public string Costumes()
    {
        string folder = In("Goku Costumes");
        Asset(Path.Combine(folder, "Characters", "Blue", "039_son-goku_1_2p_d_s.zpak"));
        Asset(Path.Combine(folder, "Characters", "Red", "039_son-goku_1_2p_d_s.zpak"));
        Asset(Path.Combine(folder, "Characters", "Vegeta", "040_vegeta_1_1p.pak"));
        File.WriteAllText(Path.Combine(folder, "EBOOT.BIN"), "");
        return folder;
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
