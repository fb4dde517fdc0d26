namespace Albatross.Core;

using System.Collections.Generic;

/// <summary>
/// Mapping of the keyboard from a Mac to a PC (USB HID / Windows scan code).
/// The id pair (scan, extended) follows the Windows convention.
/// </summary>
public static class KeyMap
{
    /// <summary>PC key: Windows scan code and extended flag.</summary>
    public readonly record struct PcKey(ushort Scan, bool Extended);

    /// <summary>
    /// Keyed by the Mac virtual keycode. Mac Command maps to Ctrl and Mac Control to the Windows
    /// keys. No PcKey pair repeats among these entries, so the reverse table is one-to-one for
    /// them.
    /// </summary>
    private static readonly Dictionary<ushort, PcKey> MacToPcTable = new()
    {
        [0] = new(30, false), [1] = new(31, false), [2] = new(32, false), [3] = new(33, false),
        [4] = new(35, false), [5] = new(34, false), [6] = new(44, false), [7] = new(45, false),
        [8] = new(46, false), [9] = new(47, false), [11] = new(48, false), [12] = new(16, false),
        [13] = new(17, false), [14] = new(18, false), [15] = new(19, false), [16] = new(21, false),
        [17] = new(20, false), [18] = new(2, false), [19] = new(3, false), [20] = new(4, false),
        [21] = new(5, false), [22] = new(7, false), [23] = new(6, false), [24] = new(13, false),
        [25] = new(10, false), [26] = new(8, false), [27] = new(12, false), [28] = new(9, false),
        [29] = new(11, false), [30] = new(27, false), [31] = new(24, false), [32] = new(22, false),
        [33] = new(26, false), [34] = new(23, false), [35] = new(25, false), [37] = new(38, false),
        [38] = new(36, false), [39] = new(40, false), [40] = new(37, false), [41] = new(39, false),
        [42] = new(43, false), [43] = new(51, false), [44] = new(53, false), [45] = new(49, false),
        [46] = new(50, false), [47] = new(52, false), [10] = new(41, false),

        // Actions
        [50] = new(86, false),          // Section / angle    → OEM_102.
        [36] = new(28, false), [48] = new(15, false), [49] = new(57, false),
        [51] = new(14, false), [53] = new(1, false),

        // Arrows and navigation keys
        [117] = new(83, true),  // Delete forward → Delete
        [114] = new(82, true),  // Insert
        [115] = new(71, true),  // Home
        [119] = new(79, true),  // End
        [116] = new(73, true),  // Page Up
        [121] = new(81, true),  // Page Down
        [123] = new(75, true),  // Left
        [124] = new(77, true),  // Right
        [125] = new(80, true),  // Down
        [126] = new(72, true),  // Up

        // Modifiers (Mac encodes left/right)
        [55] = new(29, false),  // Command left → Left Ctrl
        [54] = new(29, true),   // Command right → Right Ctrl
        [56] = new(42, false),  // Shift left
        [60] = new(54, false),  // Shift right
        [58] = new(56, false),  // Option left → Left Alt
        [61] = new(56, true),   // Option right → Right Alt
        [59] = new(91, true),   // Control left → Left Super (GUI)
        [62] = new(92, true),   // Control right → Right Super (GUI)
        [57] = new(58, false),  // Caps Lock

        // Function keys
        [122] = new(59, false), [120] = new(60, false), [99] = new(61, false), [118] = new(62, false),
        [96] = new(63, false), [97] = new(64, false), [98] = new(65, false), [100] = new(66, false),
        [101] = new(67, false), [109] = new(68, false), [103] = new(87, false), [111] = new(88, false),
        [105] = new(100, false), [107] = new(101, false), [113] = new(102, false), [106] = new(103, false),
        [64] = new(104, false), [79] = new(105, false), [80] = new(106, false), [90] = new(107, false),

        // Numeric keypad
        [82] = new(82, false),  // 0
        [83] = new(79, false), [84] = new(80, false), [85] = new(81, false),  // 1 2 3
        [86] = new(75, false), [87] = new(76, false), [88] = new(77, false),  // 4 5 6
        [89] = new(71, false), [91] = new(72, false), [92] = new(73, false),  // 7 8 9
        [65] = new(83, false),  // . → .
        [67] = new(55, false),  // * → KP*
        [69] = new(78, false),  // + → KP+
        [78] = new(74, false),  // − → KP−
        [75] = new(53, true),   // / → Keypad/
        [76] = new(28, true),   // Enter → Keypad Enter
        [71] = new(69, false),  // Num Lock
    };

    /// <summary>
    /// Must stay below MacToPcTable. Static initializers run in textual order, and BuildReverse
    /// reads the forward table, which would still be null if this line came first.
    /// </summary>
    private static readonly Dictionary<PcKey, ushort> PcToMacTable = BuildReverse();

    private static Dictionary<PcKey, ushort> BuildReverse()
    {
        var r = new Dictionary<PcKey, ushort>();
        foreach (var (mac, pc) in MacToPcTable)
        {
            // TryAdd keeps the first Mac code enumerated for a PC key instead of throwing if two
            // Mac keys ever share one. The assignments below then fix the choice for the pairs
            // that matter.
            r.TryAdd(pc, mac);
        }

        // 0x52 is 82. Extended 82 is the pair the table gives Mac 114, so this line sets the
        // result whichever entry TryAdd kept.
        r[new PcKey(0x52, true)] = 114;  // Insert: prefer the wire code of Mac insert.
        // This mapping exists only in this direction. Extended 0x5D (93) has no forward entry, so
        // PcToMac(93, true) returns 110 while MacToPc(110) returns null.
        r[new PcKey(0x5D, true)] = 110;  // Context Menu
        // 0x1D is 29, and extended 29 is right Ctrl. It is pinned to Mac 54 whatever the
        // enumeration order.
        r[new PcKey(0x1D, true)] = MacRightCommand;   // Right Ctrl: prefer the wire code of Mac right cmd.
        return r;
    }

    /// <summary>Translates a kCGKeyboardEventKeycode to a PC key, or null if unmapped.</summary>
    public static PcKey? MacToPc(ushort macKey) => MacToPcTable.TryGetValue(macKey, out var k) ? k : null;

    /// <summary>Translates a PC key (scan/extended pair) back to a Mac keycode.</summary>
    public static ushort? PcToMac(ushort scan, bool extended)
        => PcToMacTable.TryGetValue(new PcKey(scan, extended), out var c) ? c : null;

    /// <summary>Bit of the Mac's CGEventFlags associated with a modifier, or 0.</summary>
    public static ulong FlagOf(ushort macKey) => macKey switch
    {
        MacCommand or MacRightCommand => FlagCommand,
        MacShift or MacRightShift => FlagShift,
        MacOption or MacRightOption => FlagOption,
        MacControl or MacRightControl => FlagControl,
        MacFunction => FlagFunction,
        _ => 0,
    };

    /// <summary>
    /// These are CGEventFlags bits. The left and right keys of one modifier share a bit, so a flag
    /// alone cannot tell which side is down. FlagOf never returns FlagCapsLock: Caps Lock (57)
    /// gives 0 there.
    /// </summary>
    public const ulong FlagCapsLock = 1UL << 16;   // kCGEventFlagMaskAlphaShift
    public const ulong FlagShift = 1UL << 17;      // kCGEventFlagMaskShift
    public const ulong FlagControl = 1UL << 18;    // kCGEventFlagMaskControl
    public const ulong FlagOption = 1UL << 19;     // kCGEventFlagMaskAlternate
    public const ulong FlagCommand = 1UL << 20;    // kCGEventFlagMaskCommand
    public const ulong FlagFunction = 1UL << 23;   // kCGEventFlagMaskSecondaryFn

    /// <summary>
    /// These keycodes repeat the table keys by value. Nothing links them, so a
    /// change here must be made there too.
    /// </summary>
    public const ushort MacCommand = 55;
    public const ushort MacRightCommand = 54;
    public const ushort MacShift = 56;
    public const ushort MacRightShift = 60;
    public const ushort MacOption = 58;
    public const ushort MacRightOption = 61;
    public const ushort MacControl = 59;
    public const ushort MacRightControl = 62;
    public const ushort MacCapsLock = 57;
    /// <summary>
    /// Fn (63) has a flag in FlagOf but no table entry, so MacToPc(63) returns null.
    /// </summary>
    public const ushort MacFunction = 63;
}
