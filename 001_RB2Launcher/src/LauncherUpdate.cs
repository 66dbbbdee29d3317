namespace RB2Launcher;

using System;

/// <summary>
/// The launcher release the update feed announces: its version, the asset's name and its SHA-256.
/// </summary>
public sealed record LauncherUpdate(Version Version, string Asset, string Sha256);
