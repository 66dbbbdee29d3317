/*
 * Holds an installed release's base and version as one value-equal record.
 */
namespace RB2Launcher;

public sealed record InstalledRelease(string Base, string Version);
