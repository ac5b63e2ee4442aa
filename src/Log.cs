using System.Collections.Concurrent;

namespace PhoneKvm;

/// <summary>Simple append-only log: ticks, state changes, errors.</summary>
public static class Log
{
    /// <summary>File name under <see cref="AppPaths.DataDir"/>. Tests redirect this.</summary>
    public static string FileName { get; set; } = "phonekvm.log";

    public static bool ConsoleAttached { get; set; }

    /// <summary>
    /// Builds the line and hands it to the writer thread, then returns. The caller
    /// never waits on a file write.
    /// </summary>
    public static void Write(string msg)
    {
        try
        {
            // Local time to the millisecond, without a date.
            var line = DateTime.Now.ToString("HH:mm:ss.fff") + "  " + msg;
            EnsureWriter();
            // Counted before the add, so Flush also waits for this line.
            Interlocked.Increment(ref _enqueued);
            // Capture the file name NOW, so a test that restores FileName right after
            // Flush never loses (or misroutes) a line still sitting in the queue.
            Queue.Add(new Entry(FileName, line));
        }
        catch { /* logging never breaks the app */ }
    }

    private readonly record struct Entry(string File, string Line);

    /// <summary>
    /// The queue is unbounded, so Write never blocks on it.
    /// </summary>
    private static readonly BlockingCollection<Entry> Queue =
        new(new ConcurrentQueue<Entry>());
    private static readonly object WriterGate = new();
    private static Thread? _writer;

    /// <summary>
    /// Waits, bounded, for the queued lines to be written, so a reader of the file
    /// sees them. Bounded so a wedged writer cannot hang the caller.
    /// </summary>
    public static void Flush(int maxMs)
    {
        var deadline = Environment.TickCount64 + maxMs;
        // Returns once every counted line is written or maxMs has passed. With maxMs of zero or
        // less it returns at once.
        while (Volatile.Read(ref _written) < Volatile.Read(ref _enqueued)
                && Environment.TickCount64 < deadline)
            Thread.Sleep(5);
    }

    private static void EnsureWriter()
    {
        // The unlocked check is the fast path. The second check under the lock ensures only one
        // writer thread ever starts.
        if (_writer != null) return;
        lock (WriterGate)
        {
            if (_writer != null) return;
            // A background thread does not keep the process alive, so lines still queued at exit
            // can be lost without a Flush.
            _writer = new Thread(WriterLoop)
            {
                IsBackground = true,
                Name = "PhoneKvm log",
            };
            _writer.Start();
        }
    }

    private static void WriterLoop()
    {
        foreach (var entry in Queue.GetConsumingEnumerable())
        {
            // The path is built per entry from the file name captured in Write.
            try { File.AppendAllText(Path.Combine(AppPaths.DataDir, entry.File), entry.Line + Environment.NewLine); }
            catch { /* logging never breaks the app */ }
            try
            {
                if (ConsoleAttached || GetConsoleWindow() != IntPtr.Zero)
                {
                    Console.WriteLine(entry.Line);
                    Console.Out.Flush();
                }
            }
            catch { }
            // Counted even when the write failed, so Flush does not wait on a failing file.
            Interlocked.Increment(ref _written);
        }
    }

    private static long _enqueued;
    private static long _written;

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern nint GetConsoleWindow();
}

/// <summary>
/// Accumulates pointer motion and button state between sends. Large moves are
/// handed out in clamped steps, so no motion is lost.
/// </summary>
public class MotionAccumulator
{
    /// <summary>
    /// This caps each take. A pending dx of 4500 comes out as 2000, 2000 and 500 over three takes.
    /// </summary>
    private const int MaxDelta = 2000;
    private const int MaxWheel = 127;

    private readonly object _gate = new();
    private int _pendingDx;
    private int _pendingDy;
    private int _pendingWheel;
    private byte _buttons;
    private byte _lastSentButtons;

    public void Add(int dx, int dy, int wheel)
    {
        lock (_gate)
        {
            _pendingDx += dx;
            _pendingDy += dy;
            _pendingWheel += wheel;
        }
    }

    public void SetButtons(byte buttons)
    {
        lock (_gate)
        {
            // Buttons are state, not a sum. Only the latest value is sent.
            _buttons = buttons;
        }
    }

    public bool TryTake(out byte buttons, out int dx, out int dy, out int wheel)
    {
        lock (_gate)
        {
            int takeDx = 0, takeDy = 0, takeWheel = 0;
            if (_pendingDx != 0)
            {
                takeDx = Clamp(_pendingDx, -MaxDelta, MaxDelta);
                _pendingDx -= takeDx;
            }
            if (_pendingDy != 0)
            {
                takeDy = Clamp(_pendingDy, -MaxDelta, MaxDelta);
                _pendingDy -= takeDy;
            }
            if (_pendingWheel != 0)
            {
                takeWheel = Clamp(_pendingWheel, -MaxWheel, MaxWheel);
                _pendingWheel -= takeWheel;
            }

            bool hasMotion = takeDx != 0 || takeDy != 0 || takeWheel != 0;
            // A button change alone produces a send with zero motion.
            bool buttonsChanged = _buttons != _lastSentButtons;
            if (!hasMotion && !buttonsChanged)
            {
                buttons = 0; dx = 0; dy = 0; wheel = 0;
                return false;
            }

            // Remembered so an unchanged button state is not sent again.
            _lastSentButtons = _buttons;
            buttons = _buttons;
            dx = takeDx;
            dy = takeDy;
            wheel = takeWheel;
            return true;
        }
    }

    /// <summary>
    /// Buttons are left alone, so a pending button change still goes out.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            _pendingDx = 0;
            _pendingDy = 0;
            _pendingWheel = 0;
        }
    }

    private static int Clamp(int value, int low, int high)
    {
        if (value < low) return low;
        if (value > high) return high;
        return value;
    }
}
