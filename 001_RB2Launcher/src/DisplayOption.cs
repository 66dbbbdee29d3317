/*
 * Record pairing a display index and name with its full and work-area sizes; ToString returns
 * DisplayName so list controls show the name.
 */
namespace RB2Launcher {
    /// <summary>Display option for UI display.</summary>
    public sealed record DisplayOption(int Index, string DisplayName,
                                       uint Width, uint Height,
                                       uint WorkWidth, uint WorkHeight) {
        public override string ToString() => DisplayName;
    }
}
