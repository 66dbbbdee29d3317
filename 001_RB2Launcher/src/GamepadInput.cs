using System.Runtime.InteropServices;

namespace RB2Launcher;

/// <summary>Edge-triggered pad reader with key repeat. Polls 4 XInput slots and any PlayStation pad (which XInput never exposes); all feed one shared command stream.</summary>
public sealed partial class GamepadInput {
    [StructLayout(LayoutKind.Sequential)]
    private struct XInputGamepad { public ushort Buttons; public byte LeftTrigger; public byte RightTrigger; public short ThumbLX; public short ThumbLY; public short ThumbRX; public short ThumbRY; }
    [StructLayout(LayoutKind.Sequential)]
    private struct XInputState { public uint PacketNumber; public XInputGamepad Gamepad; }

    // xinput1_4 is tried first; xinput9_1_0 is the fallback when 1.4 cannot be used.
    [LibraryImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
    private static partial uint XInputGetState14(uint userIndex, out XInputState state);
    [LibraryImport("xinput9_1_0.dll", EntryPoint = "XInputGetState")]
    private static partial uint XInputGetState910(uint userIndex, out XInputState state);

    // Routes the read to whichever library is active.
    private uint XInputGetState(uint slot, out XInputState state) {
        if (!useLegacyLibrary) return XInputGetState14(slot, out state);
        return XInputGetState910(slot, out state);
    }

    // XInput button bits. The two trigger bits reuse bits XInput leaves unused.
    private const ushort DpadUp = 0x0001, DpadDown = 0x0002, DpadLeft = 0x0004, DpadRight = 0x0008, StartButton = 0x0010, BackButton = 0x0020, AButton = 0x1000, BButton = 0x2000, YButton = 0x8000;
    public const ushort LeftTriggerBit = 0x0400, RightTriggerBit = 0x0800;

    private readonly PlayStationPads playStation = new();
    private readonly Dictionary<GamepadCommand, DateTime> heldSince = new(), lastFired = new();
    // Key repeat: 380 ms pause, then one step per 110 ms.
    private static readonly TimeSpan InitialRepeat = TimeSpan.FromMilliseconds(380), Repeat = TimeSpan.FromMilliseconds(110);
    /// <summary>
    /// Stick deflection past 16000 in either direction counts as a d-pad press on that axis.
    /// </summary>
    private const short StickThreshold = 16000;
    private bool available = true, useLegacyLibrary;
    private int idlePolls;
    private uint connectedSlots;

    public bool Connected { get; private set; }
    /// <summary>Raw button bits held at the last poll, with pressed triggers folded into their own bits. Not repeated.</summary>
    public ushort HeldButtons { get; private set; }

    /// <summary>First held button in a fixed priority order, face buttons first.</summary>
    public static PadButton FirstButton(ushort bits) {
        foreach ((ushort bit, PadButton button) in new (ushort, PadButton)[] {
            (AButton, PadButton.A), (BButton, PadButton.B), (0x4000, PadButton.X), (YButton, PadButton.Y),
            (0x0100, PadButton.LB), (0x0200, PadButton.RB), (LeftTriggerBit, PadButton.LT), (RightTriggerBit, PadButton.RT),
            (0x0040, PadButton.LS), (0x0080, PadButton.RS), (StartButton, PadButton.Start), (BackButton, PadButton.Back),
            (DpadUp, PadButton.DpadUp), (DpadDown, PadButton.DpadDown), (DpadLeft, PadButton.DpadLeft), (DpadRight, PadButton.DpadRight),
        }) {
            if ((bits & bit) != 0) return button;
        }
        // When no bit is set, A is returned as well, so the caller cannot tell an empty mask from
        // A alone.
        return PadButton.A;
    }

    /// <remarks>All connected pads are merged into one held set.</remarks>
    public IReadOnlyList<GamepadCommand> Poll() {
        var fired = new List<GamepadCommand>();
        // Empty slots are probed only once every 60 polls.
        bool discover = idlePolls++ % 60 == 0;
        if (!Connected && !discover) return fired;
        var held = new HashSet<GamepadCommand>();
        bool any = false;
        ushort raw = 0;
        void Apply(ushort buttons, byte leftTrigger, byte rightTrigger, short thumbLX, short thumbLY) {
            any = true;
            // Bits 0x0400 and 0x0800 are cleared from the incoming buttons so that only the analog
            // triggers can set them.
            raw |= (ushort)(buttons & ~(LeftTriggerBit | RightTriggerBit));      // the trigger bits come only from the triggers themselves
            // Values from 0 to 30 out of 255 are treated as released.
            if (leftTrigger > 30) raw |= LeftTriggerBit;      // small dead zone against trigger drift
            if (rightTrigger > 30) raw |= RightTriggerBit;
            if ((buttons & 0x0100) != 0) held.Add(GamepadCommand.TabLeft);
            if ((buttons & 0x0200) != 0) held.Add(GamepadCommand.TabRight);
            if ((buttons & DpadUp) != 0 || thumbLY > StickThreshold) held.Add(GamepadCommand.Up);
            if ((buttons & DpadDown) != 0 || thumbLY < -StickThreshold) held.Add(GamepadCommand.Down);
            if ((buttons & DpadLeft) != 0 || thumbLX < -StickThreshold) held.Add(GamepadCommand.Left);
            if ((buttons & DpadRight) != 0 || thumbLX > StickThreshold) held.Add(GamepadCommand.Right);
            if ((buttons & AButton) != 0) held.Add(GamepadCommand.Accept);
            if ((buttons & BButton) != 0) held.Add(GamepadCommand.Back);      // B/Circle
            if ((buttons & StartButton) != 0) held.Add(GamepadCommand.Start);
            if ((buttons & (YButton | BackButton)) != 0) held.Add(GamepadCommand.Info);     // Y/Triangle and View/Share
        }
        // Every XInput slot is read before the PlayStation pad, so both sources OR into the same
        // raw bits and held set, and a press on any pad counts once.
        for (uint user = 0; available && user < 4; user++) {
            // A slot with no known pad is skipped unless this is a discovery poll, which keeps the
            // calls to empty slots to one in every 60 polls.
            if (((connectedSlots >> (int)user) & 1) == 0 && !discover) continue;
            uint status;
            XInputState state;
            try {
                status = XInputGetState(user, out state);
            } catch (Exception) when (TryFallback()) {
                break;                                        // re-polled against xinput9_1_0 next poll
            } catch {
                available = false;                            // dll missing or export moved: controller support stays off
                break;
            }
            // A nonzero status means the slot is empty, so its bit is cleared; it will only be
            // read again on a discovery poll.
            if (status != 0) { connectedSlots &= ~(1u << (int)user); continue; }
            connectedSlots |= 1u << (int)user;
            var pad = state.Gamepad;
            Apply(pad.Buttons, pad.LeftTrigger, pad.RightTrigger, pad.ThumbLX, pad.ThumbLY);
        }

        PadState playStationState = playStation.Read();
        bool playStationConnected = playStation.Connected;
        if (playStationConnected) Apply(playStationState.Buttons, playStationState.LeftTrigger, playStationState.RightTrigger, playStationState.ThumbLX, playStationState.ThumbLY);

        Connected = connectedSlots != 0 || playStationConnected;
        HeldButtons = raw;
        // When no pad gave a reading, the held and repeat timers are left as they were, so a
        // command still held when the last pad drops out is not reported as released.
        if (!any) return fired;
        DateTime now = DateTime.UtcNow;
        foreach (GamepadCommand command in Enum.GetValues<GamepadCommand>()) {
            if (!held.Contains(command)) {
                heldSince.Remove(command); lastFired.Remove(command); continue;
            }
            // The first poll on which a command is held fires it at once and starts both timers.
            if (!heldSince.TryGetValue(command, out DateTime first)) {
                heldSince[command] = now; lastFired[command] = now; fired.Add(command);
            } else if (command <= GamepadCommand.Right && now - first >= InitialRepeat && now - lastFired[command] >= Repeat) {
                lastFired[command] = now; fired.Add(command);
            }
        }
        return fired;
    }

    /// <summary>Drop to xinput9_1_0 when the 1.4 DLL is unusable. One-way: a second failure turns controller support off.</summary>
    private bool TryFallback() {
        // The switch only goes one way; a failure while on the legacy library is left to the outer
        // catch, which turns controller support off.
        if (useLegacyLibrary) return false;
        useLegacyLibrary = true;
        return true;
    }
}
