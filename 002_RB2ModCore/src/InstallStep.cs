namespace RB2ModCore;

/// <summary>
/// One planned placement: a package and the ID its first form is to sit at.
/// </summary>
public sealed record InstallStep(PackageInfo Package, int TargetId, string Note)
{
    /// <summary>
    /// True only when the first form's target differs from its current ID.
    /// </summary>
    public bool Moves => TargetId != Package.Id;
}
