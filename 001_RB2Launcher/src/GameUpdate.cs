using RB2Launcher;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RB2Launcher;

/// <summary>
/// One game release as listed in the update manifest; the positional values are required, while the
/// init-only properties below fall back to their defaults when a manifest omits them.
/// </summary>
public sealed record GameUpdate(
    string Version,
    string ExeSha256,
    string ZipName,
    string ZipSha256,
    string DownloadUrl,
    IReadOnlyList<string> Delete,
    IReadOnlyList<ConfigLine> Config)
{
    /// <summary>
    /// Defaults to "0.9" when not set, so a manifest without a base value is treated as built on
    /// that release.
    /// </summary>
    public string Base { get; init; } = "0.9";

    /// <summary>
    /// True when the full game zip must be downloaded instead of a patch.
    /// </summary>
    public bool NeedsFullDownload { get; init; } = false;

    /// <summary>
    /// URL to the full game zip.
    /// </summary>
    public string FullUrl { get; init; }

    /// <summary>
    /// All zip filenames that currently exist on the server.
    /// </summary>
    public IReadOnlyList<string> KnownZips { get; init; } = [];
}
