/*
 * Option records for the resolution and anti-aliasing combo boxes, whose ToString supplies each
 * item's shown text.
 */
namespace RB2Launcher;

public sealed record ResolutionOption(uint Width, uint Height, string? Name = null)
{
    public override string ToString() => Name ?? $"{Width} × {Height}";
}

public sealed record MsaaOption(uint Samples, string Name)
{
    public override string ToString() => Name;
}
