namespace PhoneKvm;

/// <summary>
/// Turns wheel deltas into whole notches of 120. Part notches add up until a whole one is reached;
/// a turn the other way drops the part notch left from before.
/// </summary>
public class WheelAccumulator
{
    private const int Notch = 120;
    private readonly object _gate = new();
    private int _pending;

    /// <summary>Adds a delta and returns the whole notches it completes, negative downwards.</summary>
    public int Add(int delta)
    {
        lock (_gate)
        {
            if ((_pending > 0 && delta < 0) || (_pending < 0 && delta > 0)) _pending = 0;
            _pending += delta;
            int notches = _pending / Notch;
            _pending -= notches * Notch;
            return notches;
        }
    }

    public void Clear()
    {
        lock (_gate) _pending = 0;
    }
}
