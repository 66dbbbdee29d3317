namespace RB2Launcher
{
    public unsafe sealed partial class PlayStationPads
    {
        /// <summary>
        /// The PlayStation controls as XInput's button bits, so a parsed report drops into the same
        /// PadState the XInput pads fill: Cross is A, Circle B, Square X, Triangle Y, L1/R1 the
        /// bumpers, L3/R3 the stick clicks, Options Start and Create/Share Back.
        /// </summary>
        [Flags]
        enum Held : ushort
        {
            Up = 0x0001, Down = 0x0002, Left = 0x0004, Right = 0x0008,
            Start = 0x0010, Select = 0x0020, L3 = 0x0040, R3 = 0x0080,
            L1 = 0x0100, R1 = 0x0200,
            Cross = 0x1000, Circle = 0x2000, Square = 0x4000, Triangle = 0x8000,
        }

        /// <summary>
        /// Time between device scans, so a pad plugged in later is picked up without probing every
        /// HID device on each poll.
        /// </summary>
        static readonly TimeSpan ScanInterval = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Opens every HID device that is neither an open pad nor known not to be one. Where the
        /// HID API is missing (any system but Windows) scanning stops for good, quietly.
        /// </summary>
        void Scan()
        {
            nextScan = DateTime.UtcNow + ScanInterval;
            if (!available) return;
            try
            {
                HashSet<string> open;
                lock (padsLock) open = new(pads.Where(p => p.Alive).Select(p => p.Path), StringComparer.OrdinalIgnoreCase);
                foreach (string path in EnumerateHidPaths())
                {
                    if (open.Contains(path) || notPads.Contains(path)) continue;
                    TryOpen(path);
                }
            }
            catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
            {
                available = false;
            }
        }
    }
}
