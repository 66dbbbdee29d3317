using System.Globalization;

namespace RB2Launcher;

public sealed record DisplayOption(int Index, string Name, uint Width, uint Height, uint WorkWidth, uint WorkHeight)
{
    public override string ToString() => Name;
}

public sealed record ResolutionOption(uint Width, uint Height, string? Name = null)
{
    public override string ToString() => Name ?? $"{Width} × {Height}";
}

public sealed record MsaaOption(uint Samples, string Name)
{
    public override string ToString() => Name;
}

public sealed record LauncherSettings(
    int DisplayIndex,
    LauncherDisplayMode DisplayMode,
    uint WindowWidth,
    uint WindowHeight,
    uint InternalWidth,
    uint InternalHeight,
    bool VSync,
    uint Msaa,
    bool DiagnosticLog = false);

public sealed class GraphicsSettingsService
{
    private readonly string path = Path.Combine(LauncherEnvironment.InstallRoot, "Config", "LauncherV2.ini");

    public LauncherSettings Load()
    {
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
        // A missing file leaves the dictionary empty, so every setting takes its minimum or its
        // fallback.
        if (File.Exists(path))
        {
            foreach (string raw in File.ReadLines(path))
            {
                string line = raw.Trim();
                // Comment lines and section headers are skipped. Section names are ignored, so
                // keys from every section merge, and a repeated key keeps its last value.
                if (line.Length == 0 || line[0] == ';' || line[0] == '[')
                    continue;
                int split = line.IndexOf('=');
                // A line with no '=' or with an empty key before it is dropped.
                if (split <= 0)
                    continue;
                // Only the first '=' splits the line, so "A=b=c" stores key "A" with the value
                // "b=c". Keys compare case-insensitively through the dictionary's comparer.
                values[line[..split].Trim()] = line[(split + 1)..].Trim();
            }
        }

        // DisplayIndex is capped at 99 here; the window clamps it again to the displays it
        // actually finds.
        return new LauncherSettings(
            (int)ReadUInt(values, "DisplayIndex", 0, 99),
            Enum.TryParse(values.GetValueOrDefault("DisplayMode"), true, out LauncherDisplayMode mode) &&
            Enum.IsDefined(mode) ? mode : LauncherDisplayMode.Borderless,
            ReadUInt(values, "WindowWidth", 640, 7680),
            ReadUInt(values, "WindowHeight", 360, 4320),
            ReadUInt(values, "InternalWidth", 640, 7680),
            ReadUInt(values, "InternalHeight", 360, 4320),
            ReadBool(values, "VSync", true),
            ReadUInt(values, "Msaa", 0, 16),
            ReadBool(values, "DiagnosticLog", false));
    }

    public void Save(LauncherSettings settings)
    {
        // These are the same ranges Load applies, so a saved file reads back unchanged.
        // DisplayIndex only gets a lower bound here; Load caps it at 99.
        LauncherSettings normalized = settings with
        {
            DisplayIndex = Math.Max(0, settings.DisplayIndex),
            DisplayMode = Enum.IsDefined(settings.DisplayMode) ? settings.DisplayMode : LauncherDisplayMode.Borderless,
            WindowWidth = Math.Clamp(settings.WindowWidth, 640u, 7680u),
            WindowHeight = Math.Clamp(settings.WindowHeight, 360u, 4320u),
            InternalWidth = Math.Clamp(settings.InternalWidth, 640u, 7680u),
            InternalHeight = Math.Clamp(settings.InternalHeight, 360u, 4320u),
            Msaa = Math.Clamp(settings.Msaa, 0u, 16u)
        };

        string configDirectory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(configDirectory);
        // The temp file sits in the config directory itself, so the move stays on one volume.
        // Process id plus ticks keeps two writers from sharing a name.
        string temp = Path.Combine(configDirectory, $".settings-{Environment.ProcessId}-{DateTime.UtcNow.Ticks}.tmp");
        using (StreamWriter writer = new(temp))
        {
            // Line endings are fixed to "\n" whatever the platform.
            writer.NewLine = "\n";
            writer.WriteLine("; Launcher V2");
            writer.WriteLine("; Graphics only. Gameplay, account and saved data are elsewhere.");
            writer.WriteLine();
            writer.WriteLine("[Graphics]");
            writer.WriteLine($"DisplayIndex={normalized.DisplayIndex}");
            writer.WriteLine($"DisplayMode={normalized.DisplayMode}");
            writer.WriteLine($"WindowWidth={normalized.WindowWidth}");
            writer.WriteLine($"WindowHeight={normalized.WindowHeight}");
            writer.WriteLine($"InternalWidth={normalized.InternalWidth}");
            writer.WriteLine($"InternalHeight={normalized.InternalHeight}");
            writer.WriteLine($"VSync={(normalized.VSync ? 1 : 0)}");
            writer.WriteLine($"Msaa={normalized.Msaa}");
            writer.WriteLine($"DiagnosticLog={(normalized.DiagnosticLog ? 1 : 0)}");
        }

        bool first = true;
        // The loop makes up to 60 attempts, 50 ms apart, so about 3 s in all. On the last attempt
        // the exception filters are false, so the IO or access error reaches the caller.
        for (int attempt = 0; attempt < 60; attempt++)
        {
            try
            {
                if (first)
                {
                    File.Move(temp, path, true);
                    first = false;
                    break;
                }
                byte[] next = File.ReadAllBytes(temp);
                byte[]? current = File.Exists(path) ? File.ReadAllBytes(path) : null;
                if (current is not null && current.AsSpan().SequenceEqual(next))
                    break;
                AtomicSave.Replace(path, next);
                break;
            }
            catch (IOException) when (attempt + 1 < 60)
            {
                Thread.Sleep(50);
            }
            catch (UnauthorizedAccessException) when (attempt + 1 < 60)
            {
                Thread.Sleep(50);
            }
        }

        // This is reached only when the loop ended without throwing.
        SettingsFileGuard.ProtectStrict(path);
    }

    private static uint ReadUInt(IReadOnlyDictionary<string, string> values, string key, uint minimum, uint maximum)
    {
        // A missing key gives the minimum. A failed TryParse sets value to 0, which also clamps to
        // the minimum. For example, "abc", "-5" or "99999999999" for WindowWidth all read as 640.
        uint value = minimum;
        if (values.TryGetValue(key, out string? text))
            uint.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        return Math.Clamp(value, minimum, maximum);
    }

    private static bool ReadBool(IReadOnlyDictionary<string, string> values, string key, bool fallback)
    {
        if (!values.TryGetValue(key, out string? text))
            return fallback;
        // The match is case-sensitive, so "True" reads as false. A key that is present but
        // unrecognised gives false, not the fallback.
        return text is "1" or "true" or "on" or "yes";
    }
}
