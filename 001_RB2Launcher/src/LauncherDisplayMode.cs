namespace RB2Launcher;

/// <summary>How the game presents its window.</summary>
public enum LauncherDisplayMode { Windowed, Borderless, Fullscreen }
