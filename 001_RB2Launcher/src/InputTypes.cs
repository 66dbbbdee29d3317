namespace RB2Launcher;

/// <summary>The sixteen pad buttons in the game's order; Input.ini names them by these names.</summary>
public enum PadButton { A, B, X, Y, LB, RB, LT, RT, LS, RS, Start, Back, DpadUp, DpadDown, DpadLeft, DpadRight }

/// <summary>What a pad press means to the launcher. The four directions come first: only they repeat while held.</summary>
public enum GamepadCommand { Up, Down, Left, Right, Accept, Back, Start, Info, TabLeft, TabRight }

/// <summary>Which pad's button glyphs and names the launcher shows.</summary>
public enum ButtonIconStyle { Xbox, PlayStation }

/// <summary>One pad's state in XInput's layout: XInput button bits, 0-255 triggers, signed 16-bit sticks.</summary>
public struct PadState {
    public ushort Buttons;
    public byte LeftTrigger, RightTrigger;
    public short ThumbLX, ThumbLY, ThumbRX, ThumbRY;
}
