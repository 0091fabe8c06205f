/*
 * Translates Avalonia key input into what the host protocol expects: physical keys become host key
 * codes through a fixed table, and held modifiers become protocol modifier flags. KeyCode and
 * Modifiers both take a macHost flag, and when it is set they swap Control and Meta, so a local
 * Ctrl shortcut arrives as Command. TypesText separately decides whether a key press should travel
 * as text rather than as a key event, using its own set of printable keys. The class holds no
 * mutable state, and its two private lookup tables are built once and only read.
 */
using Avalonia.Input;
using ProtocolModifiers = RemoteConnect.Core.Protocol.KeyModifiers;

namespace RemoteConnect.Windows.Viewer;

// Avalonia key events → host protocol. The protocol carries layout-independent Mac virtual
// key codes. Typing follows the event.key contract: a single printable key with no
// shortcut-style modifier (Alt, Ctrl or Meta) is a text request.
internal static class KeyTranslator
{
    /// <summary>
    /// Builds the flags one bit at a time from an empty value, so a press with no modifiers held
    /// yields zero. Shift and Alt pass through unchanged, while Control and Meta trade places on a
    /// Mac host. Example: Ctrl+Shift with macHost true returns Shift | Cmd, and with macHost false
    /// returns Shift | Ctrl.
    /// </summary>
    public static ProtocolModifiers Modifiers(KeyModifiers keys, bool macHost)
    {
        var m = ProtocolModifiers.None;
        if (keys.HasFlag(KeyModifiers.Shift)) m |= ProtocolModifiers.Shift;
        if (keys.HasFlag(KeyModifiers.Alt)) m |= ProtocolModifiers.Option;
        // This swap must stay mirrored with the Meta line below and with the side-specific arms in
        // KeyCode. Otherwise the flag and the key code sent for the same held key would disagree.
        if (keys.HasFlag(KeyModifiers.Control)) m |= macHost ? ProtocolModifiers.Command : ProtocolModifiers.Control;
        if (keys.HasFlag(KeyModifiers.Meta)) m |= macHost ? ProtocolModifiers.Control : ProtocolModifiers.Command;
        return m;
    }

    /// <summary>
    /// Shift is not in the mask, so Shift+A still counts as text, while Ctrl+A, Alt+A and Meta+A do
    /// not. Keys outside Printable, such as Enter or the arrows, are never text, whatever modifiers
    /// are held.
    /// </summary>
    public static bool TypesText(PhysicalKey key, KeyModifiers modifiers) =>
        Printable.Contains(key) && (modifiers & (KeyModifiers.Alt | KeyModifiers.Control | KeyModifiers.Meta)) == 0;

    /// <summary>
    /// Keys with no entry in Codes, such as Pause, give null, so the caller must handle a missing
    /// code. The four Control and Meta keys are resolved here rather than in Codes because their
    /// codes depend on macHost: ControlLeft gives 55 on a Mac host, the same code MetaLeft gives
    /// otherwise.
    /// </summary>
    public static ushort? KeyCode(PhysicalKey key, bool macHost) => key switch
    {
        // Side-specific modifiers route cross-OS: on a Mac host Ctrl becomes Command and
        // Win becomes Control, so the host's own shortcuts apply.
        PhysicalKey.ControlLeft => (ushort)(macHost ? 55 : 59),
        PhysicalKey.ControlRight => (ushort)(macHost ? 54 : 62),
        PhysicalKey.MetaLeft => (ushort)(macHost ? 59 : 55),
        PhysicalKey.MetaRight => (ushort)(macHost ? 62 : 54),
        _ => Codes.TryGetValue(key, out var c) ? c : null,
    };

    /// <summary>
    /// Every key in this set also has an entry in Codes. Numeric-keypad digits and operators count
    /// as printable, but NumPadEnter and NumLock do not.
    /// </summary>
    private static readonly HashSet<PhysicalKey> Printable = new()
    {
        PhysicalKey.A, PhysicalKey.B, PhysicalKey.C, PhysicalKey.D, PhysicalKey.E, PhysicalKey.F,
        PhysicalKey.G, PhysicalKey.H, PhysicalKey.I, PhysicalKey.J, PhysicalKey.K, PhysicalKey.L,
        PhysicalKey.M, PhysicalKey.N, PhysicalKey.O, PhysicalKey.P, PhysicalKey.Q, PhysicalKey.R,
        PhysicalKey.S, PhysicalKey.T, PhysicalKey.U, PhysicalKey.V, PhysicalKey.W, PhysicalKey.X,
        PhysicalKey.Y, PhysicalKey.Z,
        PhysicalKey.Digit0, PhysicalKey.Digit1, PhysicalKey.Digit2, PhysicalKey.Digit3,
        PhysicalKey.Digit4, PhysicalKey.Digit5, PhysicalKey.Digit6, PhysicalKey.Digit7,
        PhysicalKey.Digit8, PhysicalKey.Digit9,
        PhysicalKey.Minus, PhysicalKey.Equal, PhysicalKey.BracketLeft,
        PhysicalKey.BracketRight, PhysicalKey.Backslash, PhysicalKey.Semicolon, PhysicalKey.Quote,
        PhysicalKey.Backquote, PhysicalKey.Comma, PhysicalKey.Period, PhysicalKey.Slash, PhysicalKey.Space,
        PhysicalKey.IntlBackslash,
        PhysicalKey.NumPad0, PhysicalKey.NumPad1, PhysicalKey.NumPad2, PhysicalKey.NumPad3,
        PhysicalKey.NumPad4, PhysicalKey.NumPad5, PhysicalKey.NumPad6, PhysicalKey.NumPad7,
        PhysicalKey.NumPad8, PhysicalKey.NumPad9,
        PhysicalKey.NumPadDecimal, PhysicalKey.NumPadAdd, PhysicalKey.NumPadSubtract,
        PhysicalKey.NumPadMultiply, PhysicalKey.NumPadDivide,
    };

    /// <summary>
    /// Keys are looked up by physical position, not by the character the local layout prints. On an
    /// AZERTY keyboard, the key that types Q is PhysicalKey.A and still sends 0. The codes are not
    /// sequential (Digit5 is 23, Digit6 is 22), so each new key needs its own entry rather than an
    /// offset. Control and Meta keys have no entries here because KeyCode handles them.
    /// </summary>
    private static readonly Dictionary<PhysicalKey, ushort> Codes = new()
    {
        { PhysicalKey.A, 0 }, { PhysicalKey.B, 11 }, { PhysicalKey.C, 8 }, { PhysicalKey.D, 2 },
        { PhysicalKey.E, 14 }, { PhysicalKey.F, 3 }, { PhysicalKey.G, 5 }, { PhysicalKey.H, 4 },
        { PhysicalKey.I, 34 }, { PhysicalKey.J, 38 }, { PhysicalKey.K, 40 }, { PhysicalKey.L, 37 },
        { PhysicalKey.M, 46 }, { PhysicalKey.N, 45 }, { PhysicalKey.O, 31 }, { PhysicalKey.P, 35 },
        { PhysicalKey.Q, 12 }, { PhysicalKey.R, 15 }, { PhysicalKey.S, 1 }, { PhysicalKey.T, 17 },
        { PhysicalKey.U, 32 }, { PhysicalKey.V, 9 }, { PhysicalKey.W, 13 }, { PhysicalKey.X, 7 },
        { PhysicalKey.Y, 16 }, { PhysicalKey.Z, 6 },
        { PhysicalKey.Digit1, 18 }, { PhysicalKey.Digit2, 19 }, { PhysicalKey.Digit3, 20 },
        { PhysicalKey.Digit4, 21 }, { PhysicalKey.Digit5, 23 }, { PhysicalKey.Digit6, 22 },
        { PhysicalKey.Digit7, 26 }, { PhysicalKey.Digit8, 28 }, { PhysicalKey.Digit9, 25 },
        { PhysicalKey.Digit0, 29 },
        { PhysicalKey.Backquote, 50 }, { PhysicalKey.Minus, 27 }, { PhysicalKey.Equal, 24 },
        { PhysicalKey.BracketLeft, 33 }, { PhysicalKey.BracketRight, 30 }, { PhysicalKey.Backslash, 42 },
        { PhysicalKey.Semicolon, 41 }, { PhysicalKey.Quote, 39 }, { PhysicalKey.Comma, 43 },
        { PhysicalKey.Period, 47 }, { PhysicalKey.Slash, 44 }, { PhysicalKey.Space, 49 },
        { PhysicalKey.IntlBackslash, 10 },
        { PhysicalKey.Enter, 36 }, { PhysicalKey.Tab, 48 }, { PhysicalKey.Escape, 53 },
        { PhysicalKey.Backspace, 51 }, { PhysicalKey.Delete, 117 }, { PhysicalKey.Insert, 114 },
        { PhysicalKey.ArrowLeft, 123 }, { PhysicalKey.ArrowRight, 124 }, { PhysicalKey.ArrowDown, 125 },
        { PhysicalKey.ArrowUp, 126 }, { PhysicalKey.Home, 115 }, { PhysicalKey.End, 119 },
        { PhysicalKey.PageUp, 116 }, { PhysicalKey.PageDown, 121 },
        { PhysicalKey.F1, 122 }, { PhysicalKey.F2, 120 }, { PhysicalKey.F3, 99 }, { PhysicalKey.F4, 118 },
        { PhysicalKey.F5, 96 }, { PhysicalKey.F6, 97 }, { PhysicalKey.F7, 98 }, { PhysicalKey.F8, 100 },
        { PhysicalKey.F9, 101 }, { PhysicalKey.F10, 109 }, { PhysicalKey.F11, 103 }, { PhysicalKey.F12, 111 },
        { PhysicalKey.PrintScreen, 105 },
        { PhysicalKey.ShiftLeft, 56 }, { PhysicalKey.ShiftRight, 60 },
        { PhysicalKey.AltLeft, 58 }, { PhysicalKey.AltRight, 61 }, { PhysicalKey.CapsLock, 57 },
        { PhysicalKey.NumPad1, 83 }, { PhysicalKey.NumPad2, 84 }, { PhysicalKey.NumPad3, 85 },
        { PhysicalKey.NumPad4, 86 }, { PhysicalKey.NumPad5, 87 }, { PhysicalKey.NumPad6, 88 },
        { PhysicalKey.NumPad7, 89 }, { PhysicalKey.NumPad8, 91 }, { PhysicalKey.NumPad9, 92 },
        { PhysicalKey.NumPad0, 82 },
        { PhysicalKey.NumLock, 71 }, { PhysicalKey.NumPadDivide, 75 },
        { PhysicalKey.NumPadMultiply, 67 }, { PhysicalKey.NumPadSubtract, 78 }, { PhysicalKey.NumPadAdd, 69 },
        { PhysicalKey.NumPadDecimal, 65 }, { PhysicalKey.NumPadEnter, 76 },
    };
}
