using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RB2ModCore;

/// <summary>A Gamebanana mod, as a listing shows it.</summary>
/// <param name="Id">The Gamebanana mod's ID.</param>
/// <param name="Name">The mod's name, as Gamebanana shows it.</param>
/// <param name="Url">The mod's own Gamebanana page.</param>
/// <param name="Submitter">The member who submitted the mod to Gamebanana.</param>
/// <param name="Category">The mod's category inside the game.</param>
/// <param name="Version">The mod's own version string, as Gamebanana shows it — may be blank.</param>
/// <param name="Added">When the mod was first posted to Gamebanana.</param>
/// <param name="Modified">When the mod page last changed.</param>
/// <param name="Likes">The mod's Gamebanana likes count.</param>
/// <param name="Views">The mod's Gamebanana view count.</param>
/// <param name="Images">The mod's preview pictures, in Gamebanana's order (may be empty).</param>
/// <param name="Obsolete">Whether Gamebanana marks the mod obsolete.</param>
public sealed record GbMod(
    int Id,
    string Name,
    string Url,
    string Submitter,
    string Category,
    string Version,
    DateTimeOffset Added,
    DateTimeOffset Modified,
    int Likes,
    int Views,
    IReadOnlyList<GbImage> Images,
    bool Obsolete);

/// <summary>One preview picture, in three sizes.</summary>
/// <param name="Small">The small picture.</param>
/// <param name="Medium">The medium picture.</param>
/// <param name="Large">The large picture.</param>
public sealed record GbImage(string Small, string Medium, string Large);
