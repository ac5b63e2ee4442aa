namespace PhoneKvm;

/// <summary>
/// Virtual-device reports as plain bytes, separated from the USB transport so the
/// encoding can be checked without the phone.
///
/// Mouse is 6 bytes: <c>buttons, dxLo, dxHi, dyLo, dyHi, wheel</c> (signed 16-bit deltas,
/// wheel signed 8-bit). Keyboard is 8 bytes: modifiers, a reserved byte, six key codes.
/// </summary>
public static class HidReports
{
    /// <summary>A mouse report; deltas and wheel are clamped to their report ranges.</summary>
    public static byte[] Mouse(byte buttons, int dx, int dy, int wheel)
    {
        // Clamping to ±32767 keeps the range symmetric. Values beyond it saturate instead of
        // wrapping.
        if (dx < -32767) dx = -32767; else if (dx > 32767) dx = 32767;
        if (dy < -32767) dy = -32767; else if (dy > 32767) dy = 32767;
        // After clamping, the byte cast stores two's complement: -1 becomes 0xFF.
        if (wheel < -127) wheel = -127; else if (wheel > 127) wheel = 127;

        // Little-endian, low byte first: dx -2 encodes as 0xFE, 0xFF.
        short sdx = (short)dx, sdy = (short)dy;
        return new[]
        {
            buttons,
            (byte)(sdx & 0xFF),
            (byte)((sdx >> 8) & 0xFF),
            (byte)(sdy & 0xFF),
            (byte)((sdy >> 8) & 0xFF),
            (byte)wheel
        };
    }

    public static byte[] Keyboard(byte modifiers, IReadOnlyList<byte>? keys)
    {
        var r = new byte[8];
        r[0] = modifiers;
        r[1] = 0;
        if (keys is not null)
        {
            // Keys beyond six are dropped. Unused slots and a null list leave zeros.
            int n = Math.Min(6, keys.Count);
            for (int i = 0; i < n; i++) r[2 + i] = keys[i];
        }
        return r;
    }
}
