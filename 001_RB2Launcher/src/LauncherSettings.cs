/*
 * Holds launcher settings as mutable properties with defaults of borderless 1920 by 1080 output,
 * VSync on and Msaa 1. They can be built empty or positionally, with DiagnosticLog optional.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RB2Launcher;

namespace RB2Launcher
{
    /// <summary>Persistent launcher settings.</summary>
    public sealed class LauncherSettings
    {
        public int DisplayIndex { get; set; }
        public bool DiagnosticLog { get; set; }
        public LauncherDisplayMode DisplayMode { get; set; } = LauncherDisplayMode.Borderless;
        public uint WindowWidth { get; set; } = 1920;
        public uint WindowHeight { get; set; } = 1080;
        public uint InternalWidth { get; set; } = 1920;
        public uint InternalHeight { get; set; } = 1080;
        public bool VSync { get; set; } = true;
        public uint Msaa { get; set; } = 1;

        /// <summary>
        /// Leaves every property at its initializer default, which gives display index 0 with
        /// diagnostic logging off.
        /// </summary>
        public LauncherSettings() { }

        /// <summary>The window builds its settings positionally from the controls and the display.</summary>
        public LauncherSettings(int DisplayIndex, LauncherDisplayMode DisplayMode, uint WindowWidth, uint WindowHeight,
            uint InternalWidth, uint InternalHeight, bool VSync, uint Msaa, bool DiagnosticLog = false)
        {
            // Parameters share the property names, so this. is needed to assign the properties
            // rather than the parameters.
            this.DisplayIndex = DisplayIndex;
            this.DisplayMode = DisplayMode;
            this.WindowWidth = WindowWidth;
            this.WindowHeight = WindowHeight;
            this.InternalWidth = InternalWidth;
            this.InternalHeight = InternalHeight;
            this.VSync = VSync;
            this.Msaa = Msaa;
            this.DiagnosticLog = DiagnosticLog;
        }
    }
}
