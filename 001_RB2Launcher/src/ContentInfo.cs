namespace RB2Launcher;

using System.Collections.Generic;

/// <summary>
/// The game's content as the update manifest's "content" describes it: a version, and the parts
/// (zip archives laid out from the install root) that make it up.
/// </summary>
public sealed record ContentInfo(string Version, IReadOnlyList<ContentInfo.Part> Parts)
{
    /// <summary>One archive: its name, where it is downloaded from and its SHA-256.</summary>
    public sealed record Part(string Name, string Url, string Sha256);
}
