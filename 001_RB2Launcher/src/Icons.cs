/*
 * Provides outline icons as Avalonia geometries parsed from SVG-style path strings in a 24-unit
 * box. Each property is parsed once when the static class initializes. A malformed string would
 * therefore fail on first use of any icon, wrapped in a TypeInitializationException.
 */
using Avalonia.Media;

namespace RB2Launcher;

/// <summary>Stroked 24x24 outline icons as path geometry.</summary>
public static class Icons {
    /// <summary>
    /// StreamGeometry.Parse reads path mini-language: absolute uppercase and relative lowercase
    /// commands such as M, h, v, l, a, c and Z.
    /// </summary>
    private static Geometry Parse(string data) => StreamGeometry.Parse(data);
    public static Geometry Download { get; } = Parse("M12 3.5v12 M7 11l5 5 5-5 M4 20.5h16");
    /// <summary>
    /// The circle is two half-arcs, because an arc whose end equals its start draws nothing.
    /// </summary>
    public static Geometry Info { get; } = Parse("M12 2.75a9.25 9.25 0 1 1 0 18.5a9.25 9.25 0 0 1 0-18.5Z M12 10.5V17 M12 7v.5");
    public static Geometry Display { get; } = Parse("M3.5 4.5h17a1 1 0 0 1 1 1v10a1 1 0 0 1-1 1h-17a1 1 0 0 1-1-1v-10a1 1 0 0 1 1-1Z M9 20.5h6 M12 16.5v4");
    public static Geometry Mode { get; } = Parse("M5 6.5h14a1 1 0 0 1 1 1v8.5H4V7.5a1 1 0 0 1 1-1Z M2 18.5h20");
    public static Geometry Resize { get; } = Parse("M14 3.5h6.5V10 M20.5 3.5l-7 7 M10 20.5H3.5V14 M3.5 20.5l7-7");
    public static Geometry Grid { get; } = Parse("M4 4h16v16H4Z M4 9.33h16 M4 14.67h16 M9.33 4v16 M14.67 4v16");
    public static Geometry Sync { get; } = Parse("M19.5 9a8 8 0 0 0-14.3-2.4 M4.5 3.5v3.6h3.6 M4.5 15a8 8 0 0 0 14.3 2.4 M19.5 20.5v-3.6h-3.6");
    public static Geometry Antialias { get; } = Parse("M3.5 20.5 20.5 3.5 M3.5 14h4v-3.5h3.5V7h3.5V3.5 M10.5 20.5h3.5V17h3.5v-3.5h3");
    public static Geometry Log { get; } = Parse("M6 2.75h8.5l4.5 4.5V21.25H6Z M14.5 2.75v4.5H19 M9 12h7 M9 15.5h7 M9 19h4");
    public static Geometry Reset { get; } = Parse("M4.5 12a7.5 7.5 0 1 0 2.2-5.3 M4.5 3.5v3.7h3.7");
    public static Geometry Save { get; } = Parse("M4 3.5h12.5l3.5 3.5v13.5H4Z M7.5 3.5v5h8v-5 M7.5 20.5v-6.5h9v6.5");
    public static Geometry Puzzle { get; } = Parse("M4 8h4a2 2 0 1 1 4 0h4v4a2 2 0 1 1 0 4v4H4v-4a2 2 0 1 0 0-4Z");
    public static Geometry Play { get; } = Parse("M7 4.5v15l12-7.5Z");
    /// <summary>
    /// Each circle ends 0.01 units beside its start point for the same reason: an arc back to its
    /// own start point would vanish.
    /// </summary>
    public static Geometry Disc { get; } = Parse("M12 3a9 9 0 1 0 0.01 0Z M12 9.5a2.5 2.5 0 1 0 0.01 0Z M12 5.5a6.5 6.5 0 0 0 -6.5 6.5");
    public static Geometry Folder { get; } = Parse("M3.5 6.5v12.5h17V8.5h-8.5l-2-2.5H3.5Z M3.5 10.5h17");
    public static Geometry Gamepad { get; } = Parse("M7 7h10a5 5 0 0 1 4.9 6l-.8 3.6a2.5 2.5 0 0 1-4.3 1.1L14.5 15h-5l-2.3 2.7a2.5 2.5 0 0 1-4.3-1.1L2.1 13A5 5 0 0 1 7 7Z M7.5 9.5v4 M5.5 11.5h4 M16 10.5v.1 M18 12.5v.1");
    /// <summary>
    /// The leading F1 selects the nonzero fill rule, so the inner triangle fills along with the
    /// outer shape.
    /// </summary>
    public static Geometry YouTube { get; } = Parse("F1 M23.5 6.2a3 3 0 0 0-2.1-2.1C19.5 3.6 12 3.6 12 3.6s-7.5 0-9.4.5A3 3 0 0 0 .5 6.2 31 31 0 0 0 0 12a31 31 0 0 0 .5 5.8 3 3 0 0 0 2.1 2.1c1.9.5 9.4.5 9.4.5s7.5 0 9.4-.5a3 3 0 0 0 2.1-2.1A31 31 0 0 0 24 12a31 31 0 0 0-.5-5.8ZM9.6 15.6V8.4L15.8 12Z");
    /// <summary>
    /// The lowercase "m" after Z starts the second shape relative to the first shape's start point.
    /// </summary>
    public static Geometry Patreon { get; } = Parse("M4 2h4v20H4Zm11.2 0a6.8 6.8 0 1 1 0 13.6 6.8 6.8 0 0 1 0-13.6Z");
    public static Geometry Keyboard { get; } = Parse("M3.5 6.5h17a1 1 0 0 1 1 1v9a1 1 0 0 1-1 1h-17a1 1 0 0 1-1-1v-9a1 1 0 0 1 1-1Z M6 10h.01 M9 10h.01 M12 10h.01 M15 10h.01 M18 10h.01 M8 14h8");
}
