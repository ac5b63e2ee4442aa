namespace PhoneKvm;

/// <summary>
/// PhoneButtonCombo maps any value other than Back and Home to the Alt+Tab shortcut.
/// </summary>
public enum PhoneButton { Back, Home, Recent }

public static class KeyMap
{
    /// <summary>
    /// Bits of the HID modifier byte, the same values ModifierBit returns for the left keys.
    /// </summary>
    public const byte Ctrl = 0x01;
    public const byte Shift = 0x02;

    // Modifier keys are not ordinary keys: each one is a single bit in the modifier byte, held for as
    // long as the real key is down. Returns 0 for anything that is not a modifier.
    public static byte ModifierBit(int vk) => vk switch
    {
        0xA2 => 0x01, // VK_LCONTROL
        0xA0 => 0x02, // VK_LSHIFT
        0xA4 => 0x04, // VK_LMENU, Alt
        0x5B => 0x08, // VK_LWIN
        0xA3 => 0x10, // VK_RCONTROL
        0xA1 => 0x20, // VK_RSHIFT
        0xA5 => 0x40, // VK_RMENU
        0x5C => 0x80, // VK_RWIN
        0x11 => 0x01, // VK_CONTROL, side unknown, so left
        0x10 => 0x02, // VK_SHIFT
        0x12 => 0x04, // VK_MENU
        _ => 0,
    };

    /// <summary>Win32 virtual key to USB HID key usage. Returns false for anything not sendable.</summary>
    public static bool TryGetUsage(int vk, out byte usage)
    {
        // Modifiers never take a key slot. They travel only as bits in the modifier byte.
        if (ModifierBit(vk) != 0)
        {
            usage = 0;
            return false;
        }
        // A to Z is 0x41 to 0x5A, mapped to 0x04 to 0x1D. Example: 'C' (0x43) gives 0x06.
        if (vk is >= 0x41 and <= 0x5A) { usage = (byte)(0x04 + (vk - 0x41)); return true; }
        // '1' to '9' map to 0x1E to 0x26. '0' is handled separately because its usage 0x27 comes
        // after '9', while its key code 0x30 comes before '1'.
        if (vk is >= 0x31 and <= 0x39) { usage = (byte)(0x1E + (vk - 0x31)); return true; }
        // F1 to F12 (0x70 to 0x7B) map to 0x3A to 0x45.
        if (vk is >= 0x70 and <= 0x7B) { usage = (byte)(0x3A + (vk - 0x70)); return true; }
        // Numpad 1 to 9 share the top-row digit usages, as numpad 0 and '.' do below. The
        // operators use keypad usages.
        if (vk is >= 0x61 and <= 0x69) { usage = (byte)(0x1E + (vk - 0x61)); return true; }

        switch (vk)
        {
            case 0x60: usage = 0x27; return true; // numpad 0 == '0'
            case 0x6E: usage = 0x37; return true; // numpad .
            case 0x6B: usage = 0x57; return true; // numpad +
            case 0x6D: usage = 0x56; return true; // numpad -
            case 0x6A: usage = 0x55; return true; // numpad *
            case 0x6F: usage = 0x54; return true; // numpad /

            case 0x30: usage = 0x27; return true; // 0
            case 0x0D: usage = 0x28; return true; // Enter
            case 0x1B: usage = 0x29; return true; // Esc
            case 0x08: usage = 0x2A; return true; // Backspace
            case 0x09: usage = 0x2B; return true; // Tab
            case 0x20: usage = 0x2C; return true; // Space
            case 0xBD: usage = 0x2D; return true; // -
            case 0xBB: usage = 0x2E; return true; // =
            case 0xDB: usage = 0x2F; return true; // [
            case 0xDD: usage = 0x30; return true; // ]
            case 0xDC: usage = 0x31; return true; // \
            case 0xBA: usage = 0x33; return true; // ;
            case 0xDE: usage = 0x34; return true; // '
            case 0xC0: usage = 0x35; return true; // `
            case 0xBC: usage = 0x36; return true; // ,
            case 0xBE: usage = 0x37; return true; // .
            case 0xBF: usage = 0x38; return true; // /
            case 0x14: usage = 0x39; return true; // CapsLock
            case 0x2C: usage = 0x46; return true; // PrintScreen
            case 0x2D: usage = 0x49; return true; // Insert
            case 0x24: usage = 0x4A; return true; // Home
            case 0x21: usage = 0x4B; return true; // PageUp
            case 0x2E: usage = 0x4C; return true; // Delete
            case 0x23: usage = 0x4D; return true; // End
            case 0x22: usage = 0x4E; return true; // PageDown
            case 0x27: usage = 0x4F; return true; // Right
            case 0x25: usage = 0x50; return true; // Left
            case 0x28: usage = 0x51; return true; // Down
            case 0x26: usage = 0x52; return true; // Up

            default:
                usage = 0;
                return false;
        }
    }

    /// <summary>Returns (modifierMask, keyUsage) for typing one ASCII character on a US layout.</summary>
    public static (byte Modifiers, byte Usage)? CharToHid(char c)
    {
        // Capitals use the same usage as lowercase, plus the Shift bit 0x02.
        if (c is >= 'a' and <= 'z') return (0x00, (byte)(0x04 + (c - 'a')));
        if (c is >= 'A' and <= 'Z') return (Shift, (byte)(0x04 + (c - 'A')));
        if (c is >= '1' and <= '9') return (0x00, (byte)(0x1E + (c - '1')));

        // Shifted symbols use the US-layout key that carries them. Example: '@' is Shift plus the
        // '2' usage 0x1F. Anything else, including non-ASCII, returns null.
        return c switch
        {
            '0' => (0x00, 0x27),
            '\n' => (0x00, 0x28),
            '\t' => (0x00, 0x2B),
            ' ' => (0x00, 0x2C),
            '!' => (Shift, 0x1E),
            '@' => (Shift, 0x1F),
            '#' => (Shift, 0x20),
            '$' => (Shift, 0x21),
            '%' => (Shift, 0x22),
            '^' => (Shift, 0x23),
            '&' => (Shift, 0x24),
            '*' => (Shift, 0x25),
            '(' => (Shift, 0x26),
            ')' => (Shift, 0x27),
            '-' => (0x00, 0x2D),
            '_' => (Shift, 0x2D),
            '=' => (0x00, 0x2E),
            '+' => (Shift, 0x2E),
            '[' => (0x00, 0x2F),
            '{' => (Shift, 0x2F),
            ']' => (0x00, 0x30),
            '}' => (Shift, 0x30),
            '\\' => (0x00, 0x31),
            '|' => (Shift, 0x31),
            ';' => (0x00, 0x33),
            ':' => (Shift, 0x33),
            '\'' => (0x00, 0x34),
            '"' => (Shift, 0x34),
            '`' => (0x00, 0x35),
            '~' => (Shift, 0x35),
            ',' => (0x00, 0x36),
            '<' => (Shift, 0x36),
            '.' => (0x00, 0x37),
            '>' => (Shift, 0x37),
            '/' => (0x00, 0x38),
            '?' => (Shift, 0x38),
            _ => null,
        };
    }

    /// <summary>Modifier mask and key usage of the keyboard shortcut for a phone navigation button.</summary>
    public static (byte Modifiers, byte Usage) PhoneButtonCombo(PhoneButton button) => button switch
    {
        PhoneButton.Back => (0x08, 0x2A),    // GUI+Backspace : back
        PhoneButton.Home => (0x08, 0x28),    // GUI+Enter : home
        _ => (0x04, 0x2B),                   // Alt+Tab : recent apps
    };
}
