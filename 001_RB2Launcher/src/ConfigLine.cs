namespace RB2Launcher;

/// <summary>
/// One changed .ini value.
/// </summary>
public sealed record ConfigLine(string File, string Section, string Key, string Value);
