using System.IO.Compression;
using System.Text.Json;
using RB2ModCore;

// Tests that move mods must not run while another test runs the game's program.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RB2ModCore.Tests;

/// <summary>A game folder in a temp folder, and .rb2mod files made for it.</summary>
public sealed class TestGame : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("rb2game").FullName;
    public GameInstall Game { get; }

    public TestGame()
    {
        Directory.CreateDirectory(Path.Combine(Root, "Modloader"));
        Game = new GameInstall(Root);
    }

    public ModLibrary Scan() => ModLibrary.Scan(Game);

    /// <summary>Writes a .rb2mod with one character whose forms are <paramref name="forms"/> (the first is its id).</summary>
    public static string Rb2Mod(string file, string name, string folder, int[] forms, string? character = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        using var zip = ZipFile.Open(file, ZipArchiveMode.Create);
        Text(zip, "rb2mod.json", JsonSerializer.Serialize(new
        {
            format = "rb2mod", format_version = 1, name, author = "Tester",
            packages = new[] { new { kind = "character", folder, id = forms[0] } },
        }));
        Text(zip, $"Characters/{folder}/character.json", character ?? JsonSerializer.Serialize(new
        {
            id = forms[0], name,
            forms = forms.Select(f => new { id = f, name = $"Form {f}" }),
        }));
        Text(zip, $"Characters/{folder}/Forms/{forms[0]:000}_Base/model_{forms[0]:000}.zpak", "model");
        return file;
    }

    public static void Text(ZipArchive zip, string entry, string text)
    {
        using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
        writer.Write(text);
    }

    public string Mod(string name, string folder, params int[] forms) =>
        Rb2Mod(Path.Combine(Game.Mods, name + ".rb2mod"), name, folder, forms);

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
