/*
 * Stores the launcher's graphics settings and its diagnostics logging flag as two small INI files
 * in the install's Config folder. Load starts from LauncherSettings defaults, reads DiagnosticLog
 * from the diagnostics file, then overrides each field whose key=value line parses. Save copies
 * the existing Graphics.ini to the last-good path, then writes both files through a temporary file
 * that is renamed over the target. All three paths are fixed in the constructor.
 */
namespace RB2Launcher;

/// <summary>Reads and writes the graphics settings in Config/Graphics.ini and the logging switch in Config/Diagnostics.ini.</summary>
public sealed class GraphicsSettingsService {
    public string ConfigPath { get; }
    public string LastGoodPath { get; }
    public string DiagnosticsPath { get; }
    /// <param name="root">Install folder to use instead of the launcher's own.</param>
    public GraphicsSettingsService(string? root = null) {
        string installRoot = root ?? LauncherEnvironment.InstallRoot;
        ConfigPath = Path.Combine(installRoot, "Config", "Graphics.ini");
        LastGoodPath = Path.Combine(installRoot, "Config", "Graphics.last-good.ini");
        DiagnosticsPath = Path.Combine(installRoot, "Config", "Diagnostics.ini");
    }

    public LauncherSettings Load() {
        // If Graphics.ini is missing, the defaults come back with only DiagnosticLog filled in.
        var settings = new LauncherSettings { DiagnosticLog = LoadDiagnosticLog() };
        if (!File.Exists(ConfigPath)) return settings;
        foreach (string raw in File.ReadLines(ConfigPath)) {
            string line = raw.Trim();
            // Section headers are skipped but not tracked, so a graphics key counts under any
            // section.
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith('[')) continue;
            int split = line.IndexOf('=');
            // This drops lines with no '=' and lines with an empty key. The split is at the first
            // '=', so "a=b=c" gives value "b=c".
            if (split <= 0) continue;
            string key = line[..split].Trim(), value = line[(split + 1)..].Trim();
            // Unknown keys such as schema_version, and values that fail to parse, leave the
            // default in place. A repeated key overwrites the earlier one.
            switch (key) {
                // A negative display index clamps to 0, so -2 becomes 0.
                case "display" when int.TryParse(value, out int d): settings.DisplayIndex = Math.Max(0, d); break;
                case "display_mode" when Enum.TryParse(value, true, out LauncherDisplayMode mode): settings.DisplayMode = mode; break;
                case "window_width" when uint.TryParse(value, out uint ww): settings.WindowWidth = ww; break;
                case "window_height" when uint.TryParse(value, out uint wh): settings.WindowHeight = wh; break;
                case "internal_width" when uint.TryParse(value, out uint iw): settings.InternalWidth = iw; break;
                case "internal_height" when uint.TryParse(value, out uint ih): settings.InternalHeight = ih; break;
                case "vsync" when bool.TryParse(value, out bool v): settings.VSync = v; break;
                // Any count other than 2, 4 or 8 becomes 1. The 0 that Save writes for "off" reads
                // back as 1, and 16 also becomes 1.
                case "msaa" when uint.TryParse(value, out uint m): settings.Msaa = m is 2 or 4 or 8 ? m : 1; break;
            }
        }
        return settings;
    }

    public void Save(LauncherSettings settings) {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        // Keep the previous config as the last good copy before overwriting it.
        if (File.Exists(ConfigPath)) File.Copy(ConfigPath, LastGoodPath, overwrite: true);
        var ini = new System.Text.StringBuilder()
            .AppendLine("# Dragon Ball: Raging Blast 2 - PC graphics settings")
            .AppendLine("[graphics]")
            .AppendLine("schema_version=1")
            .AppendLine($"display={settings.DisplayIndex}")
            .AppendLine($"display_mode={settings.DisplayMode}")
            .AppendLine($"window_width={settings.WindowWidth}")
            .AppendLine($"window_height={settings.WindowHeight}")
            .AppendLine($"internal_width={settings.InternalWidth}")
            .AppendLine($"internal_height={settings.InternalHeight}")
            .AppendLine($"vsync={settings.VSync.ToString().ToLowerInvariant()}")
            .AppendLine($"msaa={(settings.Msaa > 1 ? settings.Msaa : 0)}");
        // Graphics.ini is written before Diagnostics.ini, so if the second write throws, the
        // graphics changes are already on disk.
        WriteAtomic(ConfigPath, ini.ToString());

        // The logging switch lives in its own file.
        var log = new System.Text.StringBuilder()
            .AppendLine("# Dragon Ball: Raging Blast 2 - diagnostics")
            .AppendLine("# logging=true writes Logs/Raging Blast 2.log (personal paths and names are removed).")
            .AppendLine("[diagnostics]")
            .AppendLine($"logging={settings.DiagnosticLog.ToString().ToLowerInvariant()}");
        WriteAtomic(DiagnosticsPath, log.ToString());
    }

    public bool ConfigExists => File.Exists(ConfigPath);

    /// <summary>Reads logging= from the [diagnostics] section; true, 1 and yes count as on.</summary>
    private bool LoadDiagnosticLog() {
        if (!File.Exists(DiagnosticsPath)) return false;
        bool inSection = false;
        foreach (string raw in File.ReadLines(DiagnosticsPath)) {
            string line = raw.Trim();
            // Every header line resets inSection, so logging= only counts between "[diagnostics]"
            // and the next header.
            if (line.StartsWith('[')) { inSection = line.Equals("[diagnostics]", StringComparison.OrdinalIgnoreCase); continue; }
            int split = line.IndexOf('=');
            if (!inSection || split <= 0 || !line[..split].Trim().Equals("logging", StringComparison.OrdinalIgnoreCase)) continue;
            string value = line[(split + 1)..].Trim();
            // The first logging key in the section decides the result. Any other value, such as
            // "on", means false.
            return value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1" || value.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>Write-then-rename: a crash mid-write can never leave a half-written file behind.</summary>
    private static void WriteAtomic(string path, string text) {
        // The temp file sits beside the target, and any leftover from an earlier run is
        // overwritten.
        string tempPath = path + ".tmp";
        // UTF8Encoding(false) writes the file without a byte-order mark.
        File.WriteAllText(tempPath, text, new System.Text.UTF8Encoding(false));
        File.Move(tempPath, path, overwrite: true);
    }
}
