/*
 * The protocol's key codes (Mac virtual key codes, layout independent) as Windows scan codes, so
 * the host can inject the physical key the viewer pressed.
 */
namespace RemoteConnect.Core.Input;

/// <summary>
/// Maps by table only: a protocol key code either has an entry in Codes or Lookup returns null, and
/// nothing is computed from the number itself.
/// </summary>
public static class WindowsKeyMap
{
    /// <summary>
    /// These four are the same ScanCode objects the table returns for key codes 59, 58, 56 and 55.
    /// They must stay declared above Codes, because static field initializers run in text order and
    /// a field moved below would still be null when the table copies it.
    /// </summary>
    public static readonly ScanCode LeftControl = new(0x1D, false);
    public static readonly ScanCode LeftAlt = new(0x38, false);
    public static readonly ScanCode LeftShift = new(0x2A, false);
    public static readonly ScanCode LeftWindows = new(0x5B, true);

    /// <summary>The scan code for a protocol key code, or null for a key Windows has no match for.</summary>
    public static ScanCode? Lookup(ushort keyCode) => Codes.TryGetValue(keyCode, out var code) ? code : null;

    /// <summary>
    /// Entries use indexer assignment, so a repeated key code would quietly replace the earlier
    /// entry rather than throw. One scan code value can serve two protocol keys that differ only in
    /// the second argument: 0x1D appears with false for 59 and with true for 62, and 0x4F with
    /// false for 83 and with true for 119, so that flag must be kept when editing an entry. Key
    /// codes that are not listed, such as 52 or 63, have no entry.
    /// </summary>
    private static readonly Dictionary<ushort, ScanCode> Codes = new()
    {
        [0] = new(0x1E, false), [11] = new(0x30, false), [8] = new(0x2E, false), [2] = new(0x20, false),
        [14] = new(0x12, false), [3] = new(0x21, false), [5] = new(0x22, false), [4] = new(0x23, false),
        [34] = new(0x17, false), [38] = new(0x24, false), [40] = new(0x25, false), [37] = new(0x26, false),
        [46] = new(0x32, false), [45] = new(0x31, false), [31] = new(0x18, false), [35] = new(0x19, false),
        [12] = new(0x10, false), [15] = new(0x13, false), [1] = new(0x1F, false), [17] = new(0x14, false),
        [32] = new(0x16, false), [9] = new(0x2F, false), [13] = new(0x11, false), [7] = new(0x2D, false),
        [16] = new(0x15, false), [6] = new(0x2C, false),
        [18] = new(0x02, false), [19] = new(0x03, false), [20] = new(0x04, false), [21] = new(0x05, false),
        [23] = new(0x06, false), [22] = new(0x07, false), [26] = new(0x08, false), [28] = new(0x09, false),
        [25] = new(0x0A, false), [29] = new(0x0B, false),
        [50] = new(0x29, false), [27] = new(0x0C, false), [24] = new(0x0D, false), [33] = new(0x1A, false),
        [30] = new(0x1B, false), [42] = new(0x2B, false), [41] = new(0x27, false), [39] = new(0x28, false),
        [43] = new(0x33, false), [47] = new(0x34, false), [44] = new(0x35, false), [49] = new(0x39, false),
        [10] = new(0x56, false),
        [36] = new(0x1C, false), [48] = new(0x0F, false), [53] = new(0x01, false), [51] = new(0x0E, false),
        [117] = new(0x53, true), [114] = new(0x52, true), [123] = new(0x4B, true), [124] = new(0x4D, true),
        [125] = new(0x50, true), [126] = new(0x48, true), [115] = new(0x47, true), [119] = new(0x4F, true),
        [116] = new(0x49, true), [121] = new(0x51, true),
        [122] = new(0x3B, false), [120] = new(0x3C, false), [99] = new(0x3D, false), [118] = new(0x3E, false),
        [96] = new(0x3F, false), [97] = new(0x40, false), [98] = new(0x41, false), [100] = new(0x42, false),
        [101] = new(0x43, false), [109] = new(0x44, false), [103] = new(0x57, false), [111] = new(0x58, false),
        [105] = new(0x37, true),
        [56] = LeftShift, [60] = new(0x36, false), [58] = LeftAlt, [61] = new(0x38, true),
        [59] = LeftControl, [62] = new(0x1D, true), [55] = LeftWindows, [54] = new(0x5C, true),
        [57] = new(0x3A, false),
        [83] = new(0x4F, false), [84] = new(0x50, false), [85] = new(0x51, false), [86] = new(0x4B, false),
        [87] = new(0x4C, false), [88] = new(0x4D, false), [89] = new(0x47, false), [91] = new(0x48, false),
        [92] = new(0x49, false), [82] = new(0x52, false),
        [71] = new(0x45, true), [75] = new(0x35, true), [67] = new(0x37, false), [78] = new(0x4A, false),
        [69] = new(0x4E, false), [65] = new(0x53, false), [76] = new(0x1C, true),
    };
}
