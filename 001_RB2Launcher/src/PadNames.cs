namespace RB2Launcher;

/// <summary>What each pad button is called on an Xbox and on a PlayStation pad.</summary>
public static class PadNames {
    private static readonly string[] Xbox = ["A", "B", "X", "Y", "LB", "RB", "LT", "RT", "LS", "RS", "Menu", "View", "D-pad Up", "D-pad Down", "D-pad Left", "D-pad Right"];
    private static readonly string[] PlayStation = ["Cross", "Circle", "Square", "Triangle", "L1", "R1", "L2", "R2", "L3", "R3", "Options", "Share", "D-pad Up", "D-pad Down", "D-pad Left", "D-pad Right"];

    /// <summary>The button's name in the given icon style.</summary>
    public static string Label(PadButton button, ButtonIconStyle style) =>
        style == ButtonIconStyle.PlayStation ? PlayStation[(int)button] : Xbox[(int)button];

    /// <summary>The button's short Xbox name, the letter on a face button.</summary>
    public static string Name(PadButton button) => Xbox[(int)button];
}
