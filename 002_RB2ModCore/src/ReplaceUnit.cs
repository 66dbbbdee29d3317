namespace RB2ModCore;

/// <summary>A replacement unit: its files and the game's pack keys it covers.</summary>
public sealed record ReplaceUnit(
    string Name,
    List<(string File, string Target)> Files,
    List<string> Keys)
{
    /// <summary>
    /// The summary is derived from Keys each time it is read, so it follows later changes to that
    /// list.
    /// </summary>
    public string Summary => ReplaceMods.Describe(Keys);
}

public sealed record ReplaceScan(List<ReplaceUnit> Units, List<string> Skipped);

public sealed record ReplaceMod(string Path, string Name, bool Enabled, List<string> Keys);
