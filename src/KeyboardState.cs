namespace PhoneKvm;

/// <summary>
/// Builds HID boot-keyboard reports and keeps the client state of keys: which are already down.
/// </summary>
public class KeyboardState
{
    /// <summary>
    /// The boot report is 8 bytes: the modifier byte, a reserved byte, then six key slots.
    /// </summary>
    private const int MaxKeys = 6;
    readonly List<byte> _keys = new(MaxKeys);
    byte _modifiers;

    /// <summary>Key went down; null if the state did not change (repeat or unmappable).</summary>
    public byte[]? KeyDown(int vk)
    {
        byte mod = KeyMap.ModifierBit(vk);
        if (mod != 0)
        {
            // A modifier that is already down returns null, so auto-repeat sends nothing.
            if ((_modifiers & mod) != 0) return null;
            _modifiers |= mod;
            return Report();
        }

        if (!KeyMap.TryGetUsage(vk, out byte usage)) return null;
        if (_keys.Contains(usage)) return null;

        // A seventh key is not recorded at all, so its later key-up also returns null.
        if (_keys.Count >= MaxKeys) return null; // n-key rollover above 6 is not supported
        _keys.Add(usage);
        return Report();
    }

    /// <summary>Key went up; null if the state did not change.</summary>
    public byte[]? KeyUp(int vk)
    {
        byte mod = KeyMap.ModifierBit(vk);
        if (mod != 0)
        {
            if ((_modifiers & mod) == 0) return null;
            // Left and generic Ctrl share bit 0x01, so releasing either one clears it. The same
            // holds for Shift and Alt.
            _modifiers = (byte)(_modifiers & ~mod);
            return Report();
        }

        if (!KeyMap.TryGetUsage(vk, out byte usage)) return null;
        int index = _keys.IndexOf(usage);
        if (index < 0) return null;

        // The remaining keys keep their order and move down one slot in the next report.
        _keys.RemoveAt(index);
        return Report();
    }

    /// <summary>Empty report: used to release anything still held before the link closes.</summary>
    public byte[] ReleaseAll()
    {
        _keys.Clear();
        _modifiers = 0;
        return Report();
    }

    /// <summary>Current report without changing state: used to resend after the link is restored.</summary>
    public byte[] Snapshot() => Report();

    private byte[] Report()
    {
        var report = new byte[8];
        report[0] = _modifiers;
        int count = Math.Min(MaxKeys, _keys.Count);
        for (int i = 0; i < count; i++)
            report[2 + i] = _keys[i];
        return report;
    }
}
