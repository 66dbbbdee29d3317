using System.Collections.Generic;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.IO.Compression;

namespace RB2ModCore;

/// <summary>A roster form: a playable body, with the id the game displays it under.</summary>
public sealed record FormInfo(int Id, string Name, int PresentationId, IReadOnlyList<int> Destinations);

/// <summary>What a mod brings: a package, a character folder or a replacement.</summary>
public sealed record PackageInfo(string Kind, string Folder, int Id, string Name, bool RetailEdit, IReadOnlyList<FormInfo> Forms);
