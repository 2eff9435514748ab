/*
 * Converts the HID usage the phone sends into a macOS virtual keycode through a fixed table. A
 * usage absent from it, such as 0x32 or 0x46 to 0x48, gives null, so callers must handle keys that
 * have no counterpart. IsFunctionKey is true for each value the table gives to the F keys, the
 * navigation cluster and the pointing keys, and for no other value in the table. IsArrow picks out
 * only the four pointing-key values.
 */
namespace DorveRia.Core.Input;

/// <summary>
/// Keys as HID usages, what the phone sends, to macOS virtual keycodes, what the computer understands.
/// </summary>
public static class KeyMap
{
    /// <summary>HID usage on the left, macOS virtual keycode on the right.</summary>
    static readonly Dictionary<ushort, ushort> Table = new()
    {
        // the alphanumerics and the control keys on them
        [0x04] = 0x00,      // A
        [0x05] = 0x0B,
        [0x06] = 0x08,
        [0x07] = 0x02,
        [0x08] = 0x0E,
        [0x09] = 0x03,
        [0x0A] = 0x05,
        [0x0B] = 0x04,      // H
        [0x0C] = 0x22,      // I
        [0x0D] = 0x26,      // J
        [0x0E] = 0x28,      // K
        [0x0F] = 0x25,      // L
        [0x10] = 0x2E,      // M
        [0x11] = 0x2D,      // N
        [0x12] = 0x1F,      // O
        [0x13] = 0x23,
        [0x14] = 0x0C,      // Q
        [0x15] = 0x0F,
        [0x16] = 0x01,      // S
        [0x17] = 0x11,
        [0x18] = 0x20,
        [0x19] = 0x09,      // V
        [0x1A] = 0x0D,      // W
        [0x1B] = 0x07,      // X
        [0x1C] = 0x10,
        [0x1D] = 0x06,      // Z
        [0x1E] = 0x12,      // 1
        [0x1F] = 0x13,      // 2
        [0x20] = 0x14,
        [0x21] = 0x15,
        [0x22] = 0x17,
        [0x23] = 0x16,
        [0x24] = 0x1A,
        [0x25] = 0x1C,
        [0x26] = 0x19,
        [0x27] = 0x1D,      // 0
        [0x28] = 0x24,      // Return
        [0x29] = 0x35,      // Esc
        [0x2A] = 0x33,      // Delete → backspace
        [0x2B] = 0x30,      // Tab
        [0x2C] = 0x31,      // Space

        // the symbol keys
        [0x2D] = 0x1B,      // minus
        [0x2E] = 0x18,      // equal
        [0x2F] = 0x21,      // bracket left
        [0x30] = 0x1E,      // bracket right
        [0x31] = 0x2A,      // backslash
        [0x33] = 0x29,      // semicolon
        [0x34] = 0x27,      // apostrophe
        [0x35] = 0x32,      // grave
        [0x36] = 0x2B,      // comma
        [0x37] = 0x2F,      // period
        [0x38] = 0x2C,      // slash

        [0x39] = 0x39,      // CapsLock

        // the twelve F keys
        [0x3A] = 0x7A,
        [0x3B] = 0x78,
        [0x3C] = 0x63,
        [0x3D] = 0x76,
        [0x3E] = 0x60,
        [0x3F] = 0x61,
        [0x40] = 0x62,
        [0x41] = 0x64,
        [0x42] = 0x65,
        [0x43] = 0x6D,      // F10
        [0x44] = 0x67,      // F11
        [0x45] = 0x6F,      // F12

        // the navigation cluster
        [0x49] = 0x72,      // Insert → Help
        [0x4A] = 0x73,      // Home
        [0x4B] = 0x74,
        [0x4C] = 0x75,
        [0x4D] = 0x77,
        [0x4E] = 0x79,

        // the pointing keys
        [0x4F] = 0x7C,
        [0x50] = 0x7B,
        [0x51] = 0x7D,
        [0x52] = 0x7E,

        // the numeric pad
        [0x58] = 0x4C,      // Enter
    };

    /// <summary>The macOS virtual keycode for a HID usage, or null when nothing corresponds.</summary>
    public static ushort? ToMac(ushort hid) => Table.TryGetValue(hid, out var mac) ? mac : null;

    /// <summary>Keys that carry the function-key flag: the F keys, the navigation cluster and the arrows.</summary>
    public static bool IsFunctionKey(ushort macKey) => macKey is
        0x60 or 0x61 or 0x62 or 0x63 or 0x64 or 0x65 or 0x67 or 0x6D or 0x6F
        or (>= 0x72 and <= 0x7E);

    /// <summary>
    /// The inclusive range covers the four values the table gives to usages 0x4F to 0x52. Because
    /// they also lie within IsFunctionKey's 0x72 to 0x7E range, every arrow also passes
    /// IsFunctionKey.
    /// </summary>
    public static bool IsArrow(ushort macKey) => macKey >= 0x7B && macKey <= 0x7E;
}
