/*
 * Exercises InputSettings, KeyNames, PadNames and PlayStationPads against a temporary install root
 * made for each test instance. A test loads settings from that root, changes bindings or the icon
 * style, saves, and reloads from the same root to check what reached disk. xUnit builds a new
 * instance for every test, so each test starts from the defaults, and Dispose removes the whole
 * tree afterwards. The theories pin the name tables: which Avalonia keys map to the game's names
 * or are refused, how raw ini names are normalized, and which HID reports parse into XInput button
 * masks.
 */
using Avalonia.Input;
using RB2Launcher;

namespace RB2Launcher.Tests;

public sealed class InputSettingsTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named directory, so tests running side by side
    /// never share an Input.ini.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("rb2-input-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    // The keyboard page: a captured key becomes the game's name, is bound and saved, and the
    // action that had it takes the old key.
    [Fact]
    public void CapturedKeyIsBoundAndSaved()
    {
        InputSettings input = InputSettings.Load(root);
        // FromKey returns null for refused keys, hence the null-forgiving operator. The assertions
        // show that "a" held Space and "x" held J, so binding J to "a" hands Space to "x".
        input.SetKey("a", KeyNames.FromKey(Key.J)!);
        input.Save();
        InputSettings loaded = InputSettings.Load(root);
        Assert.Equal("J", loaded.Keys["a"]);
        Assert.Equal("Space", loaded.Keys["x"]);
    }

    // The controller page: the first fresh button pressed presses the row's game button.
    [Fact]
    public void CapturedPadButtonIsBoundAndSaved()
    {
        InputSettings input = InputSettings.Load(root);
        // FirstButton gets a mask with two bits set, and the expected LB shows which one it takes.
        // Y then gets LB and LB gets Y, the same swap the keyboard page makes.
        input.SetPad(PadButton.Y, GamepadInput.FirstButton(0x0100 | 0x0001));
        input.Save();
        InputSettings loaded = InputSettings.Load(root);
        // Controller is indexed by the game button's enum value and holds the physical button
        // bound to it.
        Assert.Equal(PadButton.LB, loaded.Controller[(int)PadButton.Y]);
        Assert.Equal(PadButton.Y, loaded.Controller[(int)PadButton.LB]);
    }

    [Fact]
    public void IconChoiceIsSaved()
    {
        InputSettings input = InputSettings.Load(root);
        Assert.Equal(ButtonIconStyle.Xbox, input.Icons);
        input.Icons = ButtonIconStyle.PlayStation;
        input.Save();
        Assert.Equal(ButtonIconStyle.PlayStation, InputSettings.Load(root).Icons);
        Assert.Equal("Cross", PadNames.Label(PadButton.A, ButtonIconStyle.PlayStation));
        Assert.Equal("L2", PadNames.Label(PadButton.LT, ButtonIconStyle.PlayStation));
        Assert.Equal("LT", PadNames.Label(PadButton.LT, ButtonIconStyle.Xbox));
    }

    // Binding what an action already has changes nothing; a swap never leaves two actions on one key.
    [Fact]
    public void SwapsKeepEveryBindingUnique()
    {
        InputSettings input = InputSettings.Load(root);
        // Space is already the key for "a", so this call leaves every binding as it was.
        input.SetKey("a", "Space");
        // By default D belongs to "ls_right", so ls_right receives W, the old key of ls_up.
        input.SetKey("ls_up", "D");
        input.SetPad(PadButton.Start, PadButton.Start);
        // DpadUp takes A, and A (index 0) takes DpadUp's old button.
        input.SetPad(PadButton.DpadUp, PadButton.A);
        Assert.Equal("Space", input.Keys["a"]);
        Assert.Equal(("D", "W"), (input.Keys["ls_up"], input.Keys["ls_right"]));
        Assert.Equal(input.Keys.Count, input.Keys.Values.Distinct().Count());
        Assert.Equal((PadButton.A, PadButton.DpadUp), (input.Controller[(int)PadButton.DpadUp], input.Controller[0]));
        // Sixteen distinct values mean no two game buttons share one physical button.
        Assert.Equal(16, input.Controller.Distinct().Count());
    }

    [Fact]
    public void ResetPutsOnlyItsOwnPageBack()
    {
        InputSettings input = InputSettings.Load(root);
        input.SetKey("a", "Z");
        input.SetPad(PadButton.A, PadButton.B);
        input.ResetKeyboard();
        Assert.Equal("Space", input.Keys["a"]);
        Assert.Equal(PadButton.B, input.Controller[0]);
        input.ResetController();
        // After ResetController, every game button is bound to itself, in enum order; the keyboard
        // reset above left Controller[0] on B.
        Assert.Equal(Enum.GetValues<PadButton>(), input.Controller);
    }

    [Fact]
    public void FileIsPlainAndRoundTrips()
    {
        InputSettings input = InputSettings.Load(root);
        input.SetKey("rs", "VK_C1");
        input.Save();
        // The raw bytes are read so the file is checked exactly as written: it opens with a '#'
        // comment line and uses bare \n endings with no \r.
        byte[] bytes = File.ReadAllBytes(Path.Combine(root, "Config", "Input.ini"));
        Assert.Equal((byte)'#', bytes[0]);
        Assert.DoesNotContain((byte)'\r', bytes);
        string text = File.ReadAllText(input.Path);
        Assert.Contains("[keyboard]\nls_up=W\n", text);
        Assert.Contains("[controller]\na=A\n", text);
        Assert.Contains("rs=VK_C1\n", text);
        Assert.Equal("VK_C1", InputSettings.Load(root).Keys["rs"]);
    }

    // What the game would refuse, or cannot read, keeps the default; a name in any case is taken.
    [Fact]
    public void LoadKeepsDefaultsForWhatTheGameRefuses()
    {
        Directory.CreateDirectory(Path.Combine(root, "Config"));
        File.WriteAllText(Path.Combine(root, "Config", "Input.ini"),
            "[keyboard]\na=F10\nb=alt\nx=vk_a4\ny=semicolon\nnope=Q\n[controller]\na=Nothing\nb=dpadup\n[launcher]\nicons=Gamecube\n");
        InputSettings input = InputSettings.Load(root);
        // F10 for "a" and alt for "b" are refused, so they keep Space and K. vk_a4 for "x" is
        // refused too and keeps J, while semicolon is taken in any case as Semicolon. The unknown
        // action "nope" is dropped, "Nothing" is no button, "dpadup" parses, and an unknown icon
        // style falls back to Xbox.
        Assert.Equal(("Space", "K", "J", "Semicolon"), (input.Keys["a"], input.Keys["b"], input.Keys["x"], input.Keys["y"]));
        Assert.False(input.Keys.ContainsKey("nope"));
        Assert.Equal((PadButton.A, PadButton.DpadUp), (input.Controller[0], input.Controller[1]));
        Assert.Equal(ButtonIconStyle.Xbox, input.Icons);
    }

    // The window's save catches exactly these two.
    [Fact]
    public void SaveFailureIsAnIOError()
    {
        InputSettings input = InputSettings.Load(root);
        // A directory at the file's path makes the write fail.
        Directory.CreateDirectory(input.Path);
        Exception error = Assert.ThrowsAny<Exception>(input.Save);
        // The type name is the assertion message, so a failure shows what was thrown.
        Assert.True(error is IOException or UnauthorizedAccessException, error.GetType().Name);
    }

    /// <summary>
    /// Refused keys map to null. Other keys map to the game's spelling, such as LeftCtrl to Control
    /// and OemQuotes to Apostrophe, and AbntC1 falls back to a VK_ code.
    /// </summary>
    [Theory]
    [InlineData(Key.LeftAlt, null)]
    [InlineData(Key.RightAlt, null)]
    [InlineData(Key.F10, null)]
    [InlineData(Key.Escape, null)]
    [InlineData(Key.LWin, null)]
    [InlineData(Key.LeftCtrl, "Control")]
    [InlineData(Key.D7, "7")]
    [InlineData(Key.F11, "F11")]
    [InlineData(Key.OemQuotes, "Apostrophe")]
    [InlineData(Key.AbntC1, "VK_C1")]
    public void KeysGetTheGamesNames(Key key, string? name) => Assert.Equal(name, KeyNames.FromKey(key));

    /// <summary>
    /// Names are trimmed and matched in any case, and "return" becomes Enter. A VK_ code is
    /// upper-cased and padded to two hex digits, so vk_c becomes VK_0C. Some codes are refused, as
    /// are escape and alt, and VK_100 (three digits) and VK_ZZ (not hex) return null.
    /// </summary>
    [Theory]
    [InlineData("vk_a5", null)]
    [InlineData("VK_1B", null)]
    [InlineData("VK_100", null)]
    [InlineData("VK_ZZ", null)]
    [InlineData("escape", null)]
    [InlineData("alt", null)]
    [InlineData("vk_c", "VK_0C")]
    [InlineData(" pageup ", "PageUp")]
    [InlineData("return", "Enter")]
    public void NamesAreNormalizedOrRefused(string raw, string? name) => Assert.Equal(name, KeyNames.Normalize(raw));

    [Fact]
    public void KeyCapsShowSymbols()
    {
        // Display turns a stored name into the text on a key cap; a name with no symbol is shown
        // as stored.
        Assert.Equal(";", KeyNames.Display("Semicolon"));
        Assert.Equal("Num 7", KeyNames.Display("Numpad7"));
        Assert.Equal("VK_C1", KeyNames.Display("VK_C1"));
    }

    // Each report layout gives XInput's bits: Cross/Circle/Square/Triangle = A/B/X/Y, the hat's
    // diagonals two directions, L1/R1 the bumpers, Options/Create Start/Back, L3/R3 the stick clicks.
    [Theory]
    [InlineData((ushort)0x0CE6, 64, new byte[] { 0x01, 0x80, 0x80, 0x80, 0x80, 0, 0, 0, 0x21, 0x10, 0 }, 0x1029)]
    [InlineData((ushort)0x0CE6, 78, new byte[] { 0x01, 0x80, 0x80, 0x80, 0x80, 0x47, 0x40, 0, 0, 0 }, 0x2045)]
    [InlineData((ushort)0x0CE6, 78, new byte[] { 0x31, 0, 0x80, 0x80, 0x80, 0x80, 0, 0, 0, 0x13, 0x82, 0 }, 0x428A)]
    [InlineData((ushort)0x05C4, 547, new byte[] { 0x11, 0, 0, 0x80, 0x80, 0x80, 0x80, 0x85, 0x21, 0, 0, 0, 0 }, 0x8116)]
    public void PlayStationReportsGiveXInputBits(ushort product, int length, byte[] report, int buttons)
    {
        Assert.True(PlayStationPads.TryParse(product, length, report, out PadState state));
        Assert.Equal(buttons, state.Buttons);
    }

    [Theory]
    [InlineData((ushort)0x09CC, 64, new byte[] { 0x31, 0, 0x80, 0x80, 0x80, 0x80, 0, 0, 0, 0x08, 0, 0 })]
    [InlineData((ushort)0x0CE6, 78, new byte[] { 0x11, 0, 0, 0x80, 0x80, 0x80, 0x80, 0x08, 0, 0, 0, 0, 0 })]
    [InlineData((ushort)0x0CE6, 64, new byte[] { 0x01, 0x80, 0x80 })]
    public void OtherReportsAreRefused(ushort product, int length, byte[] report) =>
        Assert.False(PlayStationPads.TryParse(product, length, report, out _));

    // Without the Windows HID library (here: not Windows) a read finds no pad and does not throw.
    [Fact]
    public void ReadWithoutHidFindsNoPad()
    {
        // On Windows a real pad could be attached, so the assertion would not hold there.
        if (OperatingSystem.IsWindows())
            return;
        using PlayStationPads pads = new();
        // Read is called twice to show that repeated reads without the library also return
        // quietly.
        pads.Read();
        pads.Read();
        Assert.False(pads.Connected);
    }
}
