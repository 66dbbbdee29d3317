using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RB2ModCore;

/// <summary>
/// The single-file mod format. A .rb2mod is an ordinary zip; <c>rb2mod.json</c>
/// describes the mod and lists the packages it carries.
/// </summary>
public static class Rb2ModFile
{
    public const string Extension = ".rb2mod";
    public const string ManifestName = "rb2mod.json";
    /// <summary>
    /// Shifting 8 left by 30 gives 8 × 1,073,741,824 = 8,589,934,592 bytes, the 8 GB the size error
    /// reports.
    /// </summary>
    public const long MaxTotalBytes = 8L << 30;

    /// <summary>Already-compressed media, stored without recompression.</summary>
    public static readonly string[] Stored = [".zpak", ".pak", ".png", ".jpg", ".dds", ".xma", ".wav"];

    /// <summary>A mod is content, not a program; never put one through.</summary>
    public static readonly string[] Refused = [".exe", ".dll", ".bat", ".cmd", ".ps1", ".vbs", ".js", ".msi", ".com", ".scr", ".lnk", ".reg"];

    // Mod files may hold comments and trailing commas.
    internal static readonly JsonDocumentOptions Lenient = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    // --- read ---------------------------------------------------------------

    /// <summary>
    /// Parse a .rb2mod's manifest and content list without touching the destination.
    /// When the manifest declares no packages, the top-level <c>Maps</c> and
    /// <c>Overrides</c> folders are taken as loadable content.
    /// </summary>
    public static ModInfo Read(string path)
    {
        using ZipArchive zip = ZipFile.OpenRead(path);
        // Checking runs before any entry is opened, so an unsafe archive is refused before its
        // manifest is parsed.
        Check(zip);

        JsonObject json = ReadJson(zip.GetEntry(ManifestName) ?? throw new InvalidDataException("Not a .rb2mod: rb2mod.json is missing."))
            ?? throw new InvalidDataException("rb2mod.json is not an object.");

        if (json["format"]?.GetValue<string>() != "rb2mod")
            throw new InvalidDataException("rb2mod.json: format is not \"rb2mod\".");
        // A missing or unreadable version gives null, which passes; only a number above 1 is
        // refused.
        if (Int(json["format_version"]) is > 1)
            throw new InvalidDataException("This mod needs a newer Mod Manager.");

        List<PackageInfo> packages = [];
        foreach (JsonObject entry in (json["packages"] as JsonArray ?? []).OfType<JsonObject>())
        {
            string kind = Text(entry["kind"]) ?? "character";
            string folder = Text(entry["folder"]) ?? "";

            // Everything else is loadable content: no packed character.json, no forms.
            if (kind is not "character")
            {
                packages.Add(new(kind, folder, Int(entry["id"]) ?? -1, Text(entry["name"]) ?? folder, false, []));
                continue;
            }

            // Three digits first, because the id falls back to the folder's first three
            // characters.
            if (!Regex.IsMatch(folder, @"^\d{3}_[A-Za-z0-9_\-]+$"))
                throw new InvalidDataException($"Invalid package folder \"{folder}\".");

            JsonObject packed = ReadJson(zip.GetEntry($"Characters/{folder}/character.json")
                ?? throw new InvalidDataException($"{folder}: character.json is missing."))
                ?? throw new InvalidDataException($"{folder}: character.json is not an object.");
            // The id comes from the manifest entry first, then the packed character.json, then the
            // folder prefix, so "012_Foo" gives 12.
            int id = Int(entry["id"]) ?? Int(packed["id"]) ?? int.Parse(folder[..3], System.Globalization.CultureInfo.InvariantCulture);
            packages.Add(new(kind, folder, id, Text(entry["name"]) ?? Text(packed["name"]) ?? folder,
                entry["retail_edit"]?.GetValue<bool>() ?? false,
                Forms(packed, id)));
        }

        // The folder fallback applies only when no package object was read at all, including when
        // "packages" is absent or not an array.
        if (packages.Count == 0)
        {
            // No packages declared: take the loadable top-level folders.
            foreach (string top in zip.Entries.Select(e => e.FullName.Replace('\\', '/').Split('/')[0]).Where(t => t is "Maps" or "Overrides").Distinct())
                packages.Add(new(top is "Maps" ? "maps" : "override", top, -1, top, false, []));
        }
        if (packages.Count == 0)
            throw new InvalidDataException("The mod has nothing the game loads.");

        byte[]? preview = null;
        if (Text(json["preview"]) is { } name)
        {
            ZipArchiveEntry? entry = zip.GetEntry(name);
            // A preview of 16 MiB or more is skipped rather than refused; a missing entry is
            // skipped too.
            if (entry is not null && entry.Length < 16 << 20)
            {
                using Stream stream = entry.Open();
                using MemoryStream memory = new();
                stream.CopyTo(memory);
                preview = memory.ToArray();
            }
        }

        return new(path,
            Text(json["name"]) ?? Path.GetFileNameWithoutExtension(path),
            Text(json["author"]) ?? "", Text(json["version"]) ?? "", Text(json["description"]) ?? "",
            Text(json["created"]) ?? "",
            packages, preview);
    }

    /// <summary>
    /// Refuses unsafe paths, programs, and archives larger than
    /// <see cref="MaxTotalBytes"/> once extracted.
    /// </summary>
    internal static void Check(ZipArchive zip)
    {
        long total = 0;
        foreach (ZipArchiveEntry entry in zip.Entries)
        {
            string name = entry.FullName.Replace('\\', '/');
            // Paths are normalised to forward slashes first, so rooted, drive-qualified and ".."
            // paths are caught whichever separator the zip used.
            if (name.StartsWith('/') || name.Contains(':') || name.Split('/').Any(p => p == ".."))
                throw new InvalidDataException($"Unsafe path in the mod: {entry.FullName}");
            // The extension is lower-cased before the lookup, so "Setup.EXE" is refused like
            // "setup.exe"; a name with no extension yields "" and passes.
            if (Refused.Contains(Path.GetExtension(name).ToLowerInvariant()))
                throw new InvalidDataException($"The mod contains a program ({entry.FullName}); it is not installed.");
            // Sizes are summed from the entries' declared uncompressed lengths, and the check
            // fails as soon as the running total passes the limit.
            if ((total += entry.Length) > MaxTotalBytes)
                throw new InvalidDataException("The mod is larger than 8 GB once extracted.");
        }
    }

    /// <summary>
    /// What the character's <c>forms</c> array declares (several presentation
    /// roots per character, each with transformer branches).
    /// </summary>
    public static IReadOnlyList<FormInfo> Forms(JsonObject json, int id)
    {
        List<FormInfo> list = [];
        foreach (JsonObject form in (json["forms"] as JsonArray ?? []).OfType<JsonObject>())
        {
            // Branches whose destination_id is missing or unreadable are dropped rather than kept
            // as null.
            List<int> destinations = [.. (form["transformer"]?["branches"] as JsonArray ?? [])
                .OfType<JsonObject>().Select(b => Int(b["destination_id"])).OfType<int>()];
            list.Add(new(Int(form["id"]) ?? id, Text(form["name"]) ?? "", Int(form["presentation_id"]) ?? -1, destinations));
        }
        // A character with no forms still reports one form, carrying its own id and name.
        if (list.Count == 0)
            list.Add(new(id, Text(json["name"]) ?? "", -1, []));
        return list;
    }

    // --- JSON helpers (mod files are JSON with comments and trailing commas) ---

    internal static JsonObject? ReadJson(ZipArchiveEntry entry)
    {
        using StreamReader reader = new(entry.Open());
        return JsonNode.Parse(reader.ReadToEnd(), documentOptions: Lenient) as JsonObject;
    }

    internal static string? Text(JsonNode? node) => node is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    internal static int? Int(JsonNode? node)
    {
        if (node is not JsonValue v) return null;
        // A fractional number is truncated toward zero, so 3.9 gives 3; a numeric string is
        // parsed, and anything else gives null.
        return v.TryGetValue(out int i) ? i : v.TryGetValue(out double d) ? (int)d : v.TryGetValue(out string? s) && int.TryParse(s, out int p) ? p : null;
    }
}
