/*
 * Reads Sony DualSense and DualShock 4 pads through HID and merges them into one PadState. TryOpen
 * probes a device path and keeps it only when the vendor, product and top-level collection match;
 * it then opens a read handle, adds a Pad to the shared list and starts a background ReadLoop
 * thread. Each reader blocks in ReadFile, parses every report with TryParse and stores the result
 * under the pad's own lock, clearing Alive when reading stops. Read calls Scan once nextScan has
 * passed, prunes dead pads under padsLock and combines the live states; Dispose clears Alive and
 * cancels pending reads.
 */
using System.Runtime.InteropServices;

namespace RB2Launcher
{
    // Sony pads read through the Windows HID API, which XInput does not see. Each open pad
    // gets its own reader thread; Read merges whatever pads are connected into one state.
    public unsafe sealed partial class PlayStationPads : IDisposable
    {
        const ushort SonyVendor = 0x054C;

        /// <summary>
        /// Membership here decides which report layout TryParse uses; any product not listed is
        /// parsed with the DualShock 4 offsets.
        /// </summary>
        static readonly ushort[] DualSenseProducts = { 0x0CE6, 0x0DF2 };
        static readonly ushort[] DualShock4Products = { 0x05C4, 0x09CC, 0x0BA0 };

        /// <summary>
        /// Record shared between Read and the pad's reader thread: the thread writes State under
        /// Lock and clears Alive when it stops, and Read or Dispose then disposes Handle.
        /// </summary>
        sealed class Pad
        {
            public required string Path;
            public required Microsoft.Win32.SafeHandles.SafeFileHandle Handle;
            public required ushort Product;
            public required int ReportLength;
            public PadState State;
            /// <summary>
            /// Volatile because the reader thread and Dispose write it while Read, Connected and
            /// the loop condition read it from other threads.
            /// </summary>
            public volatile bool Alive = true;
            public readonly object Lock = new();
        }

        /// <summary>
        /// Guarded by padsLock: TryOpen adds to it, Read prunes it and Dispose clears it.
        /// </summary>
        readonly List<Pad> pads = new();
        readonly object padsLock = new();
        /// <summary>
        /// Starting at MinValue makes the first Read call Scan.
        /// </summary>
        DateTime nextScan = DateTime.MinValue;
        bool available = true;
        /// <summary>
        /// Paths that TryOpen found to be another vendor, product or collection, compared without
        /// regard to case; failures to open or query a path are not recorded here.
        /// </summary>
        readonly HashSet<string> notPads = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// True while any pad's reader is still running; dead pads that Read has not yet pruned do
        /// not count.
        /// </summary>
        public bool Connected { get { lock (padsLock) return pads.Exists(p => p.Alive); } }

        public PadState Read()
        {
            if (DateTime.UtcNow >= nextScan) Scan();

            // With no pads the result stays all zero: no buttons, triggers at 0, sticks centred.
            PadState state = default;
            lock (padsLock)
            {
                // Dead pads are removed on the polling thread, which also disposes their handles.
                pads.RemoveAll(p => { if (p.Alive) return false; p.Handle.Dispose(); return true; });
                foreach (Pad pad in pads)
                {
                    PadState s;
                    // Copies the whole struct under the pad's lock, so a report being written by
                    // the reader thread is never seen half updated.
                    lock (pad.Lock) s = pad.State;
                    // A button held on any pad counts, and each trigger takes the largest value.
                    state.Buttons |= s.Buttons;
                    state.LeftTrigger = Math.Max(state.LeftTrigger, s.LeftTrigger);
                    state.RightTrigger = Math.Max(state.RightTrigger, s.RightTrigger);
                    // The farther-deflected stick of whichever pads are present.
                    if (Math.Abs((int)s.ThumbLX) + Math.Abs((int)s.ThumbLY) >
                        Math.Abs((int)state.ThumbLX) + Math.Abs((int)state.ThumbLY))
                    { state.ThumbLX = s.ThumbLX; state.ThumbLY = s.ThumbLY; }
                    // Deflection is |x| + |y|, widened to int so Math.Abs cannot overflow on
                    // short.MinValue. A stick at (1000, −2000) scores 3000 and beats one at (2500,
                    // 0) scoring 2500; on a tie the earlier pad is kept.
                    if (Math.Abs((int)s.ThumbRX) + Math.Abs((int)s.ThumbRY) >
                        Math.Abs((int)state.ThumbRX) + Math.Abs((int)state.ThumbRY))
                    { state.ThumbRX = s.ThumbRX; state.ThumbRY = s.ThumbRY; }
                }
            }
            return state;
        }

        // Turn one input report into gamepad state, or nothing. The first byte is the
        // report ID, which together with the pad model decides where the controls sit.
        public static bool TryParse(ushort product, int reportLength, ReadOnlySpan<byte> r, out PadState state)
        {
            // 0-255 centred on 128, scaled to a signed 16-bit axis; Y axes are inverted.
            static short Axis(byte v, bool invert) { int n = (v - 128) * 257; if (invert) n = -n; return (short)Math.Clamp(n, short.MinValue, short.MaxValue); }

            // Set first so every false return leaves the out value at its default.
            state = default;
            // An empty report has no ID byte.
            if (r.Length < 1) return false;

            bool dualSense = Array.IndexOf(DualSenseProducts, product) >= 0;

            // n = the first stick byte (lx, ly, rx, ry follow), btn = the byte with the hat
            // and the face buttons, trig = the two trigger bytes.
            int n, btn, trig;
            // Unknown IDs are rejected, and so are a 0x31 report from a DualShock 4 and a 0x11
            // report from a DualSense.
            switch (r[0])
            {
                // Report ID 1 takes the DualSense USB offsets only when the input report is 64
                // bytes; any other length, or a DualShock 4, takes the other set.
                case 1:  if (dualSense && reportLength == 64) { n = 1; trig = 5; btn = 8; } else { n = 1; btn = 5; trig = 8; } break; // DualSense over USB / DualShock 4
                case 0x31: if (dualSense) { n = 2; trig = 6; btn = 9; } else return false; break; // DualSense full report
                case 0x11: if (!dualSense) { n = 3; btn = 7; trig = 10; } else return false; break; // DualShock 4 full report
                default: return false;
            }
            // The report must reach the last stick byte, the byte after btn and both trigger
            // bytes; for a 0x11 report that is max(3 + 4, max(7 + 3, 10 + 2)) = 12 bytes.
            if (r.Length < Math.Max(n + 4, Math.Max(btn + 3, trig + 2))) return false;

            // h holds the hat in its low nibble and the face buttons in its high nibble; b holds
            // the shoulders, the L2 and R2 bits, Select, Start and the stick clicks.
            byte h = r[btn], b = r[btn + 1];
            ushort s = 0;
            if ((h & 0x10) != 0) s |= (ushort)Held.Square;
            if ((h & 0x20) != 0) s |= (ushort)Held.Cross;
            if ((h & 0x40) != 0) s |= (ushort)Held.Circle;
            if ((h & 0x80) != 0) s |= (ushort)Held.Triangle;
            switch (h & 0x0F) // hat: 8 = released, 0 = up clockwise
            {
                // Odd values are diagonals and set two directions; values 8 to 15 match no case
                // and add no direction.
                case 0: s |= (ushort)Held.Up; break;
                case 1: s |= (ushort)(Held.Up | Held.Right); break;
                case 2: s |= (ushort)Held.Right; break;
                case 3: s |= (ushort)(Held.Right | Held.Down); break;
                case 4: s |= (ushort)Held.Down; break;
                case 5: s |= (ushort)(Held.Down | Held.Left); break;
                case 6: s |= (ushort)Held.Left; break;
                case 7: s |= (ushort)(Held.Up | Held.Left); break;
            }
            if ((b & 0x01) != 0) s |= (ushort)Held.L1;
            if ((b & 0x02) != 0) s |= (ushort)Held.R1;
            if ((b & 0x10) != 0) s |= (ushort)Held.Select;
            if ((b & 0x20) != 0) s |= (ushort)Held.Start;
            if ((b & 0x40) != 0) s |= (ushort)Held.L3;
            if ((b & 0x80) != 0) s |= (ushort)Held.R3;
            state.Buttons = s;
            // The analog trigger bytes; when they read 0 the digital L2/R2 bits count as full.
            state.LeftTrigger = r[trig] != 0 ? r[trig] : (byte)((b & 0x04) != 0 ? 255 : 0);
            state.RightTrigger = r[trig + 1] != 0 ? r[trig + 1] : (byte)((b & 0x08) != 0 ? 255 : 0);
            // Raw 0 gives (0 − 128)·257 = −32896, clamped to −32768; 128 gives 0; 255 gives 32639.
            // On the inverted Y axes, raw 0 becomes 32767.
            state.ThumbLX = Axis(r[n],     false);
            state.ThumbLY = Axis(r[n + 1], true);
            state.ThumbRX = Axis(r[n + 2], false);
            state.ThumbRY = Axis(r[n + 3], true);
            return true;
        }

        // --- the Windows HID API ---

        [DllImport("hid.dll")]
        static extern void HidD_GetHidGuid(out Guid hidGuid);

        /// <summary>
        /// SetLastError lets the Win32 error code of a failed call be read back through Marshal.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        static extern bool HidD_GetAttributes(Microsoft.Win32.SafeHandles.SafeFileHandle device, ref HiddAttributes attributes);

        [DllImport("hid.dll", SetLastError = true)]
        static extern bool HidD_GetPreparsedData(Microsoft.Win32.SafeHandles.SafeFileHandle device, out nint preparsedData);

        [DllImport("hid.dll")]
        static extern bool HidD_FreePreparsedData(nint preparsedData);

        [DllImport("hid.dll")]
        static extern int HidP_GetCaps(nint preparsedData, out HidpCaps capabilities);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern nint SetupDiGetClassDevs(ref Guid classGuid, nint enumerator, nint parent, uint flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiEnumDeviceInterfaces(nint set, nint deviceInfo, ref Guid classGuid, uint memberIndex, ref SpDeviceInterfaceData data);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool SetupDiGetDeviceInterfaceDetail(nint set, ref SpDeviceInterfaceData data, nint detail, uint detailSize, out uint requiredSize, nint deviceInfo);

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiDestroyDeviceInfoList(nint set);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string fileName,
            uint access, uint share, nint security, uint creation, uint flags, nint template);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool ReadFile(Microsoft.Win32.SafeHandles.SafeFileHandle file, byte[] buffer, uint toRead, out uint read, nint overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CancelIoEx(Microsoft.Win32.SafeHandles.SafeFileHandle file, nint overlapped);

        const uint GenericRead = 0x80000000u;
        const uint FileShareRead = 1, FileShareWrite = 2;
        const uint OpenExisting = 3;
        /// <summary>
        /// List only devices that are present, enumerated as interfaces of the given class.
        /// </summary>
        const uint DigcfPresent = 2, DigcfDeviceInterface = 0x10;
        const int HidpStatusSuccess = 0x00110000;

        /// <summary>
        /// Size must be set to the marshalled size of this struct before HidD_GetAttributes, as
        /// TryOpen does.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct HiddAttributes
        {
            public int Size;
            public ushort VendorID, ProductID, VersionNumber;
        }

        /// <summary>
        /// Reserved is marshalled as 17 inline ushorts so the fields after it sit where the native
        /// capabilities structure puts them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct HidpCaps
        {
            public ushort Usage, UsagePage;
            public ushort InputReportByteLength, OutputReportByteLength, FeatureReportByteLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public ushort[] Reserved;
            public ushort NumberLinkCollectionNodes;
            public ushort NumberInputButtonCaps, NumberInputValueCaps, NumberInputDataIndices;
            public ushort NumberOutputButtonCaps, NumberOutputValueCaps, NumberOutputDataIndices;
            public ushort NumberFeatureButtonCaps, NumberFeatureValueCaps, NumberFeatureDataIndices;
        }

        /// <summary>
        /// Size must be set before each enumeration call; the nint field keeps the layout
        /// pointer-sized in both 32- and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SpDeviceInterfaceData
        {
            public int Size;
            public Guid InterfaceClassGuid;
            public uint Flags;
            public nint Reserved;
        }

        /// <summary>
        /// Probes one HID path and, for a supported Sony gamepad collection, opens it for reading
        /// and starts its reader thread.
        /// </summary>
        void TryOpen(string path)
        {
            using Microsoft.Win32.SafeHandles.SafeFileHandle probe = CreateFile(
                path, 0, FileShareRead | FileShareWrite, 0, OpenExisting, 0, 0);
            // The probe asks for no access rights, which is enough to query attributes and
            // capabilities; using disposes it on every return path.
            if (probe.IsInvalid) return;

            HiddAttributes attributes = new() { Size = Marshal.SizeOf<HiddAttributes>() };
            if (!HidD_GetAttributes(probe, ref attributes)) return;
            // && binds tighter than ||, so the device is skipped when the vendor differs or when
            // the product is in neither list.
            if (attributes.VendorID != SonyVendor ||
                Array.IndexOf(DualSenseProducts, attributes.ProductID) < 0 &&
                Array.IndexOf(DualShock4Products, attributes.ProductID) < 0) { notPads.Add(path); return; }

            nint preparsed;
            if (!HidD_GetPreparsedData(probe, out preparsed)) return;
            HidpCaps caps;
            // The preparsed data is freed in finally whether or not HidP_GetCaps succeeds.
            try { if (HidP_GetCaps(preparsed, out caps) != HidpStatusSuccess) return; }
            finally { HidD_FreePreparsedData(preparsed); }

            // Gamepad or joystick collections only.
            if (caps.UsagePage != 0x01 || (caps.Usage != 0x05 && caps.Usage != 0x04) || caps.InputReportByteLength < 10)
                { notPads.Add(path); return; }

            // A second handle, this one with read access, for ReadFile; from here the Pad owns it.
            Microsoft.Win32.SafeHandles.SafeFileHandle opened = CreateFile(
                path, GenericRead, FileShareRead | FileShareWrite, 0, OpenExisting, 0, 0);
            // The invalid handle is disposed, and the path is not added to notPads.
            if (opened.IsInvalid) { opened.Dispose(); return; }

            Pad pad = new() { Path = path, Handle = opened, Product = attributes.ProductID,
                              ReportLength = caps.InputReportByteLength };
            // Added before the thread starts, so Read and Dispose can already see the pad once its
            // reader runs.
            lock (padsLock) pads.Add(pad);
            new Thread(() => ReadLoop(pad)) { IsBackground = true, Name = "PlayStation pad" }.Start();
        }

        static void ReadLoop(Pad pad)
        {
            // At least 64 bytes, although each read requests only ReportLength bytes.
            byte[] report = new byte[Math.Max(pad.ReportLength, 64)];
            try
            {
                // A removed pad fails its read, which ends the loop and marks the pad gone.
                while (pad.Alive && ReadFile(pad.Handle, report, (uint)pad.ReportLength, out uint read, 0) && read > 0)
                {
                    // Only the bytes actually read are parsed; a report TryParse rejects leaves
                    // the previous state in place.
                    if (TryParse(pad.Product, pad.ReportLength, report.AsSpan(0, (int)read), out PadState state))
                        lock (pad.Lock) pad.State = state;
                }
            }
            catch { }
            // Any exception ends the loop the same way a failed read does; with Alive cleared, the
            // next Read disposes the handle and drops the pad.
            pad.Alive = false;
        }

        public void Dispose()
        {
            lock (padsLock)
            {
                // Clearing Alive first stops the loop from reading again, and CancelIoEx wakes a
                // ReadFile blocked on the handle before the handle is disposed.
                foreach (Pad p in pads) { p.Alive = false; CancelIoEx(p.Handle, 0); p.Handle.Dispose(); }
                // With the list empty, Connected returns false and Read merges nothing.
                pads.Clear();
            }
        }

        // The device paths of every present HID interface.
        static IEnumerable<string> EnumerateHidPaths()
        {
            Guid hidGuid;
            // Fetches the HID interface class GUID that the SetupAPI calls below enumerate.
            HidD_GetHidGuid(out hidGuid);

            nint set = SetupDiGetClassDevs(ref hidGuid, 0, 0, DigcfPresent | DigcfDeviceInterface);
            // Both zero and −1, the invalid handle value, mean no device list was created, so the
            // iterator yields nothing.
            if (set == 0 || set == new nint(-1)) yield break;
            // Because this is an iterator, the finally runs when enumeration ends or when the
            // caller disposes the enumerator early, so the device list is destroyed either way.
            try
            {
                // The index climbs until SetupDiEnumDeviceInterfaces fails, which marks the end of
                // the list.
                for (uint index = 0; ; index++)
                {
                    SpDeviceInterfaceData data = new() { Size = Marshal.SizeOf<SpDeviceInterfaceData>() };
                    if (!SetupDiEnumDeviceInterfaces(set, 0, ref hidGuid, index, ref data)) break;

                    // This first call passes no buffer and only learns the required size; its
                    // failing return is expected and ignored.
                    SetupDiGetDeviceInterfaceDetail(set, ref data, 0, 0, out uint required, 0);
                    // An interface that reports no size is skipped.
                    if (required == 0) continue;

                    nint detail = Marshal.AllocHGlobal((int)required);
                    try
                    {
                        // cbSize of the detail structure: 8 on 64-bit, 6 on 32-bit.
                        Marshal.WriteInt32(detail, nint.Size == 8 ? 8 : 6);
                        if (SetupDiGetDeviceInterfaceDetail(set, ref data, detail, required, out _, 0))
                        {
                            // The path string starts right after the 4-byte cbSize field.
                            string devicePath = Marshal.PtrToStringUni(detail + 4);
                            // The yield sits inside the try, so the buffer is freed when the
                            // caller resumes or disposes the enumerator.
                            if (!string.IsNullOrEmpty(devicePath)) yield return devicePath;
                        }
                    }
                    finally { Marshal.FreeHGlobal(detail); }
                }
            }
            finally { SetupDiDestroyDeviceInfoList(set); }
        }
    }
}
