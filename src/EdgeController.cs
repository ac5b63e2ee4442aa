namespace PhoneKvm;

/// <summary>
/// The whole mode logic, free of Windows, so the algorithm can be tested instead of tested
/// by moving a mouse around.
/// </summary>
public class EdgeController
{
    /// <summary>Consecutive pixels of "further push against the wall" before switching to the phone.</summary>
    public int PushPixels { get; set; } = 40;

    /// <summary>The phone's screen width in pixels.</summary>
    public int PhoneWidth { get; set; } = 1200;

    /// <summary>Phone screen height in pixels, the depth used when the phone sits above or below the PC.</summary>
    public int PhoneHeight { get; set; } = 2600;

    /// <summary>Consecutive pixels past the phone's depth before switching back to the PC.</summary>
    public int ReturnPush { get; set; } = 30;

    /// <summary>Time source in milliseconds, replaceable for tests.</summary>
    public Func<long> Clock { get; set; } = () => Environment.TickCount64;

    /// <summary>
    /// The phone's extent the virtual pointer travels across: PhoneHeight when the phone sits
    /// above or below the PC, PhoneWidth otherwise.
    /// </summary>
    private int Depth =>
        Side is PhoneSide.Top or PhoneSide.Bottom ? PhoneHeight : PhoneWidth;

    /// <summary>
    /// A short balance so the mode switch does not flip back and forth while the
    /// pointer is going from the edge onto the phone.
    /// </summary>
    public const int ReturnGuardDistance = 80;

    /// <summary>
    /// The guard also ends once this many milliseconds have passed, even if the pointer never moved
    /// ReturnGuardDistance into the phone.
    /// </summary>
    public const long ReturnGuardMs = 400;

    /// <summary>
    /// How long a gap between push messages still counts as one push held at the
    /// edge, in milliseconds. Longer gaps start a fresh count.
    /// </summary>
    public const long PushGapMs = 150;

    /// <summary>
    /// An overshoot gap longer than this restarts the return count.
    /// </summary>
    public const long ReturnPushGapMs = 300;

    /// <summary>
    /// Bounds for a calibration sweep sum in pixels. CalibratedDepth rejects anything outside them.
    /// </summary>
    public const int CalibrationMin = 150;
    public const int CalibrationMax = 20000;

    private int _push;
    private int _lastX, _lastY;
    private bool _hasLast;
    private int _returnPush;
    private long _lastReturnPushTick;
    private bool _returnGuard;
    private long _guardStart;

    public bool ReturnGuardActive => _returnGuard;

    public void ArmReturnGuard()
    {
        _returnGuard = true;
        _guardStart = Clock();
    }

    /// <summary>On which PC edge the phone sits.</summary>
    public PhoneSide Side { get; set; }

    /// <summary>
    /// Interactive calibration owns return-to-edge until the required sweep finishes. Normal
    /// long inputs may clamp at the phone depth, but must not arm/fire a PC-edge return.
    /// </summary>
    public bool CalibrationActive { get; set; }

    /// <summary>
    /// Set once when the virtual pointer reaches the phone's far edge outside calibration;
    /// armed again once the pointer moves away from that edge.
    /// </summary>
    public bool ClampedFar { get; private set; }
    private bool _farArmed = true;

    public bool TakeClampedFar()
    {
        bool v = ClampedFar;
        ClampedFar = false;
        return v;
    }

    /// <summary>
    /// The depth a calibration sweep of <paramref name="sum"/> pixels ends with (95% of it),
    /// or null when the sum is outside <see cref="CalibrationMin"/>..<see cref="CalibrationMax"/>.
    /// </summary>
    public static int? CalibratedDepth(int sum)
    {
        if (sum < CalibrationMin || sum > CalibrationMax) return null;
        // Example: 2000 gives 1900. 149 gives null. The largest sum, 20000, gives 19000, and 20000
        // * 95 stays far inside int.
        return sum * 95 / 100;
    }

    public void ForceMode(KvmMode mode)
    {
        Mode = mode;
        _push = 0;
        _returnPush = 0;
        _hasLast = false;
        _returnGuard = false;
        // Places the virtual pointer at the phone edge next to the PC, as on a normal entry.
        // Unlike an entry, the return guard is left off.
        VirtualX = Depth;
        _farArmed = true;
        ClampedFar = false;
    }

    public KvmMode Mode { get; private set; }

    /// <summary>The phone's estimated pointer position, advanced by PhoneMove.</summary>
    public int VirtualX { get; private set; }

    /// <summary>
    /// A proposed position at or beyond the PC's edge adds to the push count; any other
    /// step resets it. Reaching <see cref="PushPixels"/> switches to the phone.
    /// </summary>
    public bool PcMove(int proposedX, int leftEdgeX)
    {
        if (Mode != KvmMode.Pc) return false;

        // The +1 counts reaching the edge itself as one pixel. With leftEdgeX 0, proposedX -5 adds
        // 6.
        if (proposedX <= leftEdgeX)
            _push += leftEdgeX - proposedX + 1;
        else
            _push = 0;

        if (_push >= PushPixels)
        {
            Mode = KvmMode.Phone;
            // VirtualX runs from 0 (the phone's far edge) to Depth (the edge next to the PC), so
            // entry starts at Depth.
            VirtualX = Depth;
            _farArmed = true;
            ClampedFar = false;
            _push = 0;
            _returnPush = 0;
            // Without the guard, the small bounce back towards the PC right after entering would
            // return input at once.
            ArmReturnGuard();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Time (milliseconds, from <see cref="Clock"/>) of the most recent counted push step.
    /// </summary>
    private long _lastPushTick;

    /// <summary>
    /// The pointer is already clamped at the edge on the phone's side. A step counts towards
    /// the push when it goes further out than the previous sample or beyond the one-pixel
    /// clamp; gaps longer than <see cref="PushGapMs"/> start a fresh count rather than
    /// accruing, and any sample away from the edge resets it.
    /// </summary>
    public bool PcMoveAt(int x, int y, int left, int top, int right, int bottom)
    {
        if (Mode != KvmMode.Pc) return false;

        int step = 0;
        int depth;
        switch (Side)
        {
            case PhoneSide.Right:
                // push against the right edge: PC is to the LEFT of the phone.
                depth = x;
                // Example with right 1920: x 1919 gives step 1, the clamp, and x 1925 gives step
                // 7.
                if (x >= right - 1) step = x - (right - 1) + 1;
                break;
            case PhoneSide.Top:
                // push against the top edge: PC is BELOW the phone.
                depth = -y;
                if (y <= top) step = top - y + 1;
                break;
            case PhoneSide.Bottom:
                // push against the bottom edge: PC is ABOVE the phone.
                depth = y;
                if (y >= bottom - 1) step = y - (bottom - 1) + 1;
                break;
            default:
                // push against the left edge: the phone is to the LEFT of the PC.
                depth = -x;
                if (x <= left) step = left - x + 1;
                break;
        }

        // `> 1` rather than `> 0`: a one-pixel step is the clamp still in effect, not a push.
        bool beyondClamp = step > 1;

        // depth grows further out on every side, so "consecutive" means this sample went further
        // out than the last one.
        bool consecutive = _hasLast && depth > (Side switch
        {
            PhoneSide.Right => _lastX,
            PhoneSide.Top => -_lastY,
            PhoneSide.Bottom => _lastY,
            _ => -_lastX
        });
        // The sample is recorded even when the step does not count, so the next comparison uses
        // it.
        _lastX = x; _lastY = y;
        _hasLast = true;

        long now = Clock();

        if (step > 0)
        {
            if (consecutive || beyondClamp)
            {
                // Only a count in progress is restarted. A counted step 200 ms after the previous
                // one starts again from this step alone.
                if (_push > 0 && now - _lastPushTick > PushGapMs)
                    _push = 0;
                _push += step;
                _lastPushTick = now;
            }
        }
        else
        {
            // A step of 0 means the sample is away from the edge.
            _push = 0;
        }

        if (_push >= PushPixels)
        {
            Mode = KvmMode.Phone;
            VirtualX = Depth;
            _farArmed = true;
            ClampedFar = false;
            _push = 0;
            _returnPush = 0;
            // Cleared so the next PC-mode session does not compare against a sample from before
            // the switch.
            _hasLast = false;
            ArmReturnGuard();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Phone mode: moves the virtual pointer by <paramref name="dx"/> towards the PC, measured
    /// against <see cref="PhoneWidth"/>.
    /// </summary>
    public bool PhoneMove(int dx) => PhoneMoveCore(dx, PhoneWidth, allowExit: true);

    /// <summary>
    /// 2D variant of <see cref="PhoneMove(int)"/>: <paramref name="dx"/>/<paramref name="dy"/>
    /// are screen-frame deltas; <see cref="TowardsPc"/> decides how much of them moves the
    /// virtual pointer towards the PC.
    /// </summary>
    public bool PhoneMove(int dx, int dy) =>
        PhoneMoveCore(TowardsPc(dx, dy), Depth, allowExit: true);

    /// <summary>
    /// Same as the 2D <see cref="PhoneMove(int, int)"/>, but with an explicit
    /// <paramref name="allowExit"/> for steps that must not return input to the PC.
    /// </summary>
    public bool PhoneMove(int dx, int dy, bool allowExit)
    {
        return PhoneMoveCore(TowardsPc(dx, dy), Depth, allowExit);
    }

    /// <summary>
    /// Advances the virtual pointer by <paramref name="towardsPc"/>. Below 0 it is clamped (the
    /// phone's far edge); past <paramref name="depth"/> the overshoot accumulates and, once it
    /// reaches <see cref="ReturnPush"/> with exits allowed, input returns to the PC.
    /// </summary>
    private bool PhoneMoveCore(int towardsPc, int depth, bool allowExit)
    {
        if (Mode != KvmMode.Phone) return false;

        VirtualX += towardsPc;

        // ClampedFar fires only on an outward move that hits 0, and only once until VirtualX rises
        // above 0 again.
        if (VirtualX <= 0 && towardsPc < 0)
        {
            if (_farArmed && !CalibrationActive)
            {
                ClampedFar = true;
                _farArmed = false;
            }
        }
        else if (VirtualX > 0)
        {
            _farArmed = true;
        }
        // Clamped after the far-edge check, so a large negative step ends exactly at 0.
        if (VirtualX < 0) VirtualX = 0;

        // During calibration the pointer stays within 0..depth and the return count is held at 0,
        // so input never returns to the PC here.
        if (CalibrationActive)
        {
            if (VirtualX > depth) VirtualX = depth;
            _returnPush = 0;
            return false;
        }

        if (_returnGuard)
        {
            // Example with depth 1200: the guard ends at VirtualX 1120 or lower, or after 400 ms,
            // whichever comes first.
            bool guardOver = VirtualX <= depth - ReturnGuardDistance
                || Clock() - _guardStart >= ReturnGuardMs;
            if (!guardOver)
            {
                // While the guard holds, overshoot is discarded rather than counted.
                if (VirtualX > depth) VirtualX = depth;
                _returnPush = 0;
                return false;
            }
            _returnGuard = false;
        }

        if (VirtualX > depth)
        {
            if (allowExit)
            {
                long now = Clock();
                if (_returnPush > 0 && now - _lastReturnPushTick > ReturnPushGapMs)
                    _returnPush = 0;
                // Example with depth 1200: VirtualX 1215 adds 15. A second such step within 300 ms
                // reaches 30, and input returns.
                _returnPush += VirtualX - depth;
                _lastReturnPushTick = now;
            }
            else
            {
                // A step that may not exit wipes the count instead of keeping it for later.
                _returnPush = 0;
            }
            VirtualX = depth;
        }
        else if (towardsPc < 0)
        {
            // Moving back into the phone without overshoot cancels a partial return count.
            _returnPush = 0;
        }

        if (!allowExit || _returnPush < ReturnPush) return false;

        // VirtualX is not reset here. The next entry sets it to Depth.
        Mode = KvmMode.Pc;
        _push = 0;
        _returnPush = 0;
        return true;
    }

    /// <summary>
    /// Projects a screen-frame delta onto this controller's side, so that a positive result
    /// always means movement towards the PC.
    /// </summary>
    public int TowardsPc(int dx, int dy)
    {
        // Left, the default: the phone is left of the PC, so positive dx heads towards the PC.
        // Top: positive dy (downward) heads towards the PC.
        return Side switch
        {
            PhoneSide.Right => -dx,
            PhoneSide.Top => dy,
            PhoneSide.Bottom => -dy,
            _ => dx
        };
    }
}
