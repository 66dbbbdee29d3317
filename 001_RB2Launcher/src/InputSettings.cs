using System.Text;

namespace RB2Launcher;

/// <summary>
/// The keyboard and controller mapping in Config/Input.ini, which the game reads when it starts.
/// [keyboard] gives the key for each game button and left-stick direction; [controller] gives, for
/// each game button, the pad button that presses it; [launcher] keeps the launcher's icon choice.
/// </summary>
public sealed class InputSettings {
    /// <summary>The ini names of the pad buttons, in PadButton order.</summary>
    private static readonly string[] PadIds = ["a", "b", "x", "y", "lb", "rb", "lt", "rt", "ls", "rs", "start", "back", "dpad_up", "dpad_down", "dpad_left", "dpad_right"];

    private static readonly string[] Hints = ["Jump", "Descend", "Melee", "Ki Blast", "Guard", "Dash", "Charge Ki", "Super Attack", "Aura", "Switch target", "Pause", "Back", "D-pad up", "D-pad down", "D-pad left", "D-pad right"];

    /// <summary>The 20 keyboard actions: the left stick's four directions and the 16 buttons. The first half is the left column.</summary>
    public static KeyboardControl[] KeyboardControls { get; } = [
        new("ls_up", "Move up", null, "L", "up"),
        new("ls_down", "Move down", null, "L", "down"),
        new("ls_left", "Move left", null, "L", "left"),
        new("ls_right", "Move right", null, "L", "right"),
        .. new[] { PadButton.DpadUp, PadButton.DpadDown, PadButton.DpadLeft, PadButton.DpadRight, PadButton.Start, PadButton.Back,
            PadButton.A, PadButton.B, PadButton.X, PadButton.Y, PadButton.LB, PadButton.RB, PadButton.LT, PadButton.RT, PadButton.LS, PadButton.RS }
            .Select(button => new KeyboardControl(PadIds[(int)button], ActionHint(button), button, null, null)),
    ];

    private static readonly Dictionary<string, string> DefaultKeys = new() {
        ["ls_up"] = "W", ["ls_down"] = "S", ["ls_left"] = "A", ["ls_right"] = "D",
        ["dpad_up"] = "Up", ["dpad_down"] = "Down", ["dpad_left"] = "Left", ["dpad_right"] = "Right",
        ["start"] = "Enter", ["back"] = "Backspace",
        ["a"] = "Space", ["b"] = "K", ["x"] = "J", ["y"] = "I", ["lb"] = "Q", ["rb"] = "E",
        ["lt"] = "Shift", ["rt"] = "L", ["ls"] = "C", ["rs"] = "V",
    };

    public string Path { get; }
    /// <summary>The game's key name for each keyboard action id.</summary>
    public Dictionary<string, string> Keys { get; } = new(DefaultKeys);
    /// <summary>Indexed by the game's button; holds the physical button that presses it.</summary>
    public PadButton[] Controller { get; } = Enum.GetValues<PadButton>();
    public ButtonIconStyle Icons { get; set; }

    private InputSettings(string path) => Path = path;

    /// <summary>The game's battle action on a button.</summary>
    public static string ActionHint(PadButton button) => Hints[(int)button];

    /// <summary>Reads root/Config/Input.ini; what the file lacks or the game would refuse keeps its default.</summary>
    public static InputSettings Load(string root) {
        var settings = new InputSettings(System.IO.Path.Combine(root, "Config", "Input.ini"));
        if (!File.Exists(settings.Path)) return settings;
        string section = "";
        foreach (string raw in File.ReadLines(settings.Path)) {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';')) continue;
            if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim().ToLowerInvariant(); continue; }
            int split = line.IndexOf('=');
            if (split <= 0) continue;
            string key = line[..split].Trim().ToLowerInvariant(), value = line[(split + 1)..].Trim();
            switch (section) {
                case "keyboard" when settings.Keys.ContainsKey(key) && KeyNames.Normalize(value) is { } name: settings.Keys[key] = name; break;
                case "controller" when Array.IndexOf(PadIds, key) is var slot and >= 0 && Enum.TryParse(value, true, out PadButton button)
                    && Enum.IsDefined(button): settings.Controller[slot] = button; break;
                case "launcher" when key == "icons" && Enum.TryParse(value, true, out ButtonIconStyle style) && Enum.IsDefined(style): settings.Icons = style; break;
            }
        }
        return settings;
    }

    /// <summary>Binds a key to an action; the action that had the key gets this action's old key.</summary>
    public void SetKey(string id, string key) {
        string old = Keys[id];
        foreach (string other in Keys.Keys.ToArray())
            if (other != id && Keys[other] == key) Keys[other] = old;
        Keys[id] = key;
    }

    /// <summary>Has a physical button press a game button; the game button it pressed before gets this one's old button.</summary>
    public void SetPad(PadButton target, PadButton physical) {
        int holder = Array.IndexOf(Controller, physical);
        if (holder >= 0) Controller[holder] = Controller[(int)target];
        Controller[(int)target] = physical;
    }

    public void ResetKeyboard() {
        foreach ((string id, string key) in DefaultKeys) Keys[id] = key;
    }

    public void ResetController() {
        foreach (PadButton button in Enum.GetValues<PadButton>()) Controller[(int)button] = button;
    }

    /// <summary>Writes the file as UTF-8 without a byte-order mark and with "\n" line ends. Throws IOException or UnauthorizedAccessException.</summary>
    public void Save() {
        var ini = new StringBuilder()
            .Append("# Dragon Ball: Raging Blast 2 - controls, read by the game when it starts\n")
            .Append("# [keyboard] action=key; [controller] game button=pad button that presses it\n")
            .Append("[keyboard]\n");
        foreach (KeyboardControl control in KeyboardControls) ini.Append($"{control.Id}={Keys[control.Id]}\n");
        ini.Append("\n[controller]\n");
        foreach (PadButton button in Enum.GetValues<PadButton>()) ini.Append($"{PadIds[(int)button]}={Controller[(int)button]}\n");
        ini.Append($"\n[launcher]\nicons={Icons}\n");
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        File.WriteAllText(Path, ini.ToString(), new UTF8Encoding(false));
    }
}
