namespace RB2ModCore;

/// <summary>What a .rb2mod says about itself, without installing it.</summary>
public sealed record ModInfo(
    string Path,
    string Name,
    string Author,
    string Version,
    string Description,
    string Created,
    IReadOnlyList<PackageInfo> Packages,
    byte[]? Preview)
{
    /// <summary>
    /// Only the last segment of Path is returned, so "mods/Foo.rb2mod" gives "Foo.rb2mod".
    /// </summary>
    public string FileName => System.IO.Path.GetFileName(Path);
}
