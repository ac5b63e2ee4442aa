namespace PhoneKvm;

/// <summary>Turns sampled contact counts and positions into a swipe. One detector per touchpad: feed it the number
/// of fingers down on the pad and the position of one of them, and it says when a three-finger swipe happened.
/// Pure logic, no Windows code, so the tests can drive it with any numbers.</summary>
public sealed class SwipeDetector
{
    /// <summary>How far the fingers must move, in units of the pad's own range, before a direction is trusted.</summary>
    public const double MinMove = 0.10;

    /// <summary>If no contact count is seen for this long, the gesture is dropped.</summary>
    private const long MaxGapMs = 1000;

    /// <summary>
    /// Set only when a tracked gesture ends without a swipe. It is cleared by TakeReason or when
    /// the next gesture ends.
    /// </summary>
    public string LastReason { get; private set; } = "";

    private bool _tracking, _cancelled;
    private double _startX, _startY, _lastX, _lastY;
    private long _lastTime;

    /// <summary>The move, in the pad's own units, needed for the swipe to count.</summary>
    public static double ThresholdUnits(double logicalRange) => logicalRange * MinMove;

    /// <summary>Maps one axis of contact data into 0..1. A range below one is treated as one.</summary>
    public static double Normalise(double value, double logicalMin, double logicalRange)
        => (value - logicalMin) / Math.Max(1.0, logicalRange);

    /// <summary>The reason kept when the last swipe was not counted, so it can be logged, and clears it.
    /// Empty if there is none.</summary>
    public string TakeReason()
    {
        var reason = LastReason;
        LastReason = "";
        return reason;
    }

    public void Reset()
    {
        _tracking = false;
        _cancelled = false;
    }

    /// <summary>One sample. <paramref name="contactCount"/> is the number of fingers down on the pad right now.
    /// <paramref name="x"/> and <paramref name="y"/> are the position of one of them in the pad's own 0..1 range.</summary>
    public SwipeResult Feed(int contactCount, double x, double y, long timeMs)
    {
        // A sample more than a second after the last one starts over, so a finger left resting
        // cannot join a later swipe. A lift arriving after such a gap ends nothing and leaves no
        // reason.
        if (_tracking && timeMs - _lastTime > MaxGapMs) Reset();
        if (contactCount >= 3)
        {
            if (!_tracking)
            {
                _tracking = true;
                _cancelled = false;
                _startX = x; _startY = y;
            }
            // Any sample with four or more fingers spoils the whole gesture, even if it goes back
            // to three before the lift.
            if (contactCount > 3) _cancelled = true;
            _lastX = x; _lastY = y;
            _lastTime = timeMs;
            return SwipeResult.None;
        }
        if (!_tracking) return SwipeResult.None;
        // The first sample under three fingers ends the gesture. The move is taken from the first
        // and last three-finger samples, so the lift's own position is never used.
        var cancelled = _cancelled;
        var dx = _lastX - _startX;     // X goes left to right, so dx > 0 is a swipe to the right
        var dy = _lastY - _startY;     // Y goes top to bottom, so dy < 0 is a swipe upwards
        Reset();
        LastReason = "";
        if (cancelled)
        {
            LastReason = "four or more fingers";
            return SwipeResult.None;
        }
        var ax = Math.Abs(dx);
        var ay = Math.Abs(dy);
        // Vertical needs at least 0.10 and twice the sideways move. With dy -0.12, dx 0.05 is Up;
        // dx 0.07 is neither, since 0.12 is below 0.14.
        if (ay >= MinMove && ay >= 2 * ax)
            return dy < 0 ? SwipeResult.Up : SwipeResult.Down;
        // Only a left move counts sideways. A right swipe falls through and is reported as not
        // counted.
        if (ax >= MinMove && ax >= 2 * ay && dx < 0)
            return SwipeResult.Left;
        LastReason = "not far enough or not one clear direction or a right swipe (moved x "
                   + dx.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                   + " y " + dy.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " of the pad)";
        return SwipeResult.None;
    }
}
