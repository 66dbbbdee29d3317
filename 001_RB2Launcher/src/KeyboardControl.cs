namespace RB2Launcher;

/// <summary>One key for the on-screen keyboard overlay.</summary>
/// <param name="Button">Controller button the key's glyph names, or null for a plain label.</param>
/// <param name="Stick">Stick motion shown beside the button, if any.</param>
/// <param name="Arrow">Direction of the arrow art, if any.</param>
public sealed record KeyboardControl(string Id, string Label, PadButton? Button, string? Stick, string? Arrow);
