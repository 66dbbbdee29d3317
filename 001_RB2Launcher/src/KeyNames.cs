using Avalonia.Input;

namespace RB2Launcher;

/// <summary>
/// The key names the game reads from Input.ini: its own names for the common keys, and VK_XX (the
/// Windows virtual-key code in hex) for any other key. Alt and F10 never reach the game (Windows
/// keeps them for the menu bar), and Escape is the game's own pause, so none of them can be bound.
/// </summary>
public static class KeyNames {
    private static readonly Dictionary<Key, string> Named = BuildNamed();

    /// <summary>Keys without a name of their own on the game's side, saved as their virtual-key code.</summary>
    private static readonly Dictionary<Key, int> Raw = new() {
        [Key.AbntC1] = 0xC1, [Key.AbntC2] = 0xC2, [Key.Oem8] = 0xDF, [Key.OemBackslash] = 0xE2,
    };

    /// <summary>VK_MENU, VK_LMENU, VK_RMENU, VK_F10 and VK_ESCAPE.</summary>
    private static readonly int[] Refused = [0x12, 0xA4, 0xA5, 0x79, 0x1B];

    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase) {
        ["ctrl"] = "Control", ["return"] = "Enter",
    };

    private static readonly Dictionary<string, string> Symbols = new() {
        ["Semicolon"] = ";", ["Equals"] = "=", ["Comma"] = ",", ["Minus"] = "-", ["Period"] = ".", ["Slash"] = "/",
        ["Grave"] = "`", ["LeftBracket"] = "[", ["Backslash"] = "\\", ["RightBracket"] = "]", ["Apostrophe"] = "'",
        ["Multiply"] = "Num *", ["Add"] = "Num +", ["Subtract"] = "Num -", ["Decimal"] = "Num .", ["Divide"] = "Num /",
    };

    private static Dictionary<Key, string> BuildNamed() {
        Dictionary<Key, string> names = new() {
            [Key.Space] = "Space", [Key.Enter] = "Enter", [Key.Tab] = "Tab", [Key.Back] = "Backspace",
            [Key.Up] = "Up", [Key.Down] = "Down", [Key.Left] = "Left", [Key.Right] = "Right",
            [Key.Insert] = "Insert", [Key.Delete] = "Delete", [Key.Home] = "Home", [Key.End] = "End",
            [Key.PageUp] = "PageUp", [Key.PageDown] = "PageDown",
            // The game does not tell the left and right modifier keys apart.
            [Key.LeftShift] = "Shift", [Key.RightShift] = "Shift", [Key.LeftCtrl] = "Control", [Key.RightCtrl] = "Control",
            [Key.OemSemicolon] = "Semicolon", [Key.OemPlus] = "Equals", [Key.OemComma] = "Comma", [Key.OemMinus] = "Minus",
            [Key.OemPeriod] = "Period", [Key.OemQuestion] = "Slash", [Key.OemTilde] = "Grave",
            [Key.OemOpenBrackets] = "LeftBracket", [Key.OemPipe] = "Backslash", [Key.OemCloseBrackets] = "RightBracket",
            [Key.OemQuotes] = "Apostrophe",
            [Key.Multiply] = "Multiply", [Key.Add] = "Add", [Key.Subtract] = "Subtract", [Key.Decimal] = "Decimal", [Key.Divide] = "Divide",
        };
        for (Key key = Key.A; key <= Key.Z; key++) names[key] = key.ToString();
        for (int digit = 0; digit <= 9; digit++) {
            names[Key.D0 + digit] = digit.ToString();
            names[Key.NumPad0 + digit] = "Numpad" + digit;
        }
        for (int f = 1; f <= 24; f++)
            if (f != 10) names[Key.F1 + f - 1] = "F" + f;
        return names;
    }

    /// <summary>The name the game reads for a pressed key, or null when the key cannot be bound.</summary>
    public static string? FromKey(Key key) {
        if (Named.TryGetValue(key, out string? name)) return name;
        return Raw.TryGetValue(key, out int code) ? "VK_" + code.ToString("X2") : null;
    }

    /// <summary>A name from Input.ini in the game's spelling, or null when the game would refuse it.</summary>
    public static string? Normalize(string name) {
        name = name.Trim();
        if (name.StartsWith("VK_", StringComparison.OrdinalIgnoreCase)) {
            if (!int.TryParse(name[3..], System.Globalization.NumberStyles.AllowHexSpecifier, null, out int code)
                || name.Length > 5 || code is < 1 or > 0xFE || Refused.Contains(code)) return null;
            return "VK_" + code.ToString("X2");
        }
        if (Aliases.TryGetValue(name, out string? alias)) return alias;
        foreach (string known in Named.Values)
            if (known.Equals(name, StringComparison.OrdinalIgnoreCase)) return known;
        return null;
    }

    /// <summary>How a key name is shown on a key cap.</summary>
    public static string Display(string name) {
        if (Symbols.TryGetValue(name, out string? symbol)) return symbol;
        if (name.StartsWith("Numpad") && name.Length == 7) return "Num " + name[6];
        return name;
    }
}
