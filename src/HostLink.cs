using System.IO.Pipes;

namespace PhoneKvm;

/// <summary>
/// The UI's end of the named pipe to the host: forwards keyboard and mouse reports, and reads the
/// subscriber counts the host reports when they change, and once a second otherwise.
/// </summary>
/// <remarks>
/// The host is a detached process with its own lifetime and its own Bluetooth link. When it dies,
/// the pipe breaks, and the UI keeps trying to reconnect. When it is already up, the UI attaches to it instead
/// of starting a second one, which is what made two back to back launches fight over the adapter.
/// </remarks>
internal sealed class HostLink : IHidLink
{
    readonly object _gate = new();
    readonly object _writeGate = new();
    NamedPipeClientStream? _pipe;
    /// <summary>
    /// Deadline on the Environment.TickCount64 clock. While the current tick is before it,
    /// motion-only mouse frames are skipped. It is read and written with Interlocked because
    /// reports can arrive from more than one thread.
    /// </summary>
    long _dropMotionUntil;
    /// <summary>
    /// Buttons byte of the last mouse frame that was actually written. A skipped frame never
    /// updates it, so IsMotionOnly always compares against what the host really has.
    /// </summary>
    byte _lastButtons;
    long _lastSlowLog;
    const int SlowWriteMs = 200;

    /// <summary>
    /// Written by the reader thread and read by the UI, hence volatile.
    /// </summary>
    volatile int _mouse, _keyboard;
    volatile bool _stopping;
    Thread? _reader;

    public int MouseSubscribers => _mouse;
    public int KeyboardSubscribers => _keyboard;

    /// <summary>Connects to a host that is already running, or starts one and waits for it.</summary>
    public bool Start()
    {
        // A short attempt that succeeds only when a host is already listening.
        if (TryConnect(timeoutMs: 500))
        {
            StartReader();
            return true;
        }

        try
        {
            // Relaunches this same executable with the "host" argument. It runs as its own
            // process, so it outlives the UI.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!, "host")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = AppContext.BaseDirectory,
            });
            Log.Write("started host");
        }
        catch (Exception ex)
        {
            Log.Write($"could not start host: {ex.Message}");
            return false;
        }

        // Up to 15 attempts of up to a second each, which gives the new host time to bring up
        // Bluetooth and open the pipe.
        for (int i = 0; i < 15; i++)
            if (TryConnect(timeoutMs: 1000))
            {
                StartReader();
                return true;
            }

        return false;
    }

    /// <summary>Asks the host to let go of the adapter and stop, so the next start does not race it.</summary>
    public void QuitHost()
    {
        try
        {
            NamedPipeClientStream? pipe;
            lock (_gate) pipe = _pipe;
            if (pipe is not { IsConnected: true }) return;
            byte[] frame = PipeProtocol.Frame(PipeProtocol.TypeQuit, Array.Empty<byte>());
            // The shared write gate keeps the quit frame from interleaving with a report frame; a stalled pipe must not hang the caller.
            if (Monitor.TryEnter(_writeGate, SlowWriteMs))
            {
                try
                {
                    pipe.Write(frame);
                    pipe.Flush();
                }
                finally { Monitor.Exit(_writeGate); }
            }
            else
            {
                Log.Write("quit host: pipe write is stalled, closing the pipe");
                DisposePipe();
            }
        }
        catch (Exception ex)
        {
            Log.Write($"quit host failed: {ex.Message}");
        }
    }

    public void Stop()
    {
        // Set before disposing. The reader then fails its read, sees the flag, and exits instead
        // of reconnecting.
        _stopping = true;
        DisposePipe();
    }

    /// <summary>
    /// Both writes complete synchronously, and the returned task is always already completed.
    /// </summary>
    public Task NotifyMouseAsync(byte[] report) { WriteFrame(PipeProtocol.TypeMouse, report); return Task.CompletedTask; }
    public Task NotifyKeyboardAsync(byte[] report) { WriteFrame(PipeProtocol.TypeKeyboard, report); return Task.CompletedTask; }

    void StartReader()
    {
        // A background thread, so it never keeps the process alive on exit.
        _reader = new Thread(ReaderLoop) { IsBackground = true, Name = "PhoneKvm host link" };
        _reader.Start();
    }

    bool TryConnect(int timeoutMs)
    {
        var pipe = new NamedPipeClientStream(".", PipeProtocol.Name, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            // Timeout and IO errors are the expected outcomes while no host is listening, so only
            // other failures are logged.
            pipe.Connect(timeoutMs);
        }
        catch (TimeoutException)
        {
            pipe.Dispose();
            return false;
        }
        catch (IOException)
        {
            pipe.Dispose();
            return false;
        }
        catch (Exception ex)
        {
            Log.Write($"host connect failed: {ex.Message}");
            pipe.Dispose();
            return false;
        }

        // Published only after Connect succeeded, so readers and writers never pick up an
        // unconnected pipe.
        lock (_gate) _pipe = pipe;
        return true;
    }

    void ReaderLoop()
    {
        while (!_stopping)
        {
            NamedPipeClientStream? pipe;
            lock (_gate) pipe = _pipe;

            bool lost = false;
            if (pipe is null)
            {
                lost = true;
            }
            else
            {
                try
                {
                    // Framing is one type byte followed by a payload of fixed length for that
                    // type. A negative length means an unknown type, and the stream cannot be
                    // resynchronised, so it is treated as a lost link.
                    byte[]? headerBytes = ReadExactly(pipe, 1);
                    if (headerBytes is null) { lost = true; }
                    else
                    {
                        byte type = headerBytes[0];
                        int length = PipeProtocol.PayloadLength(type);
                        if (length < 0) { lost = true; }
                        else
                        {
                            byte[]? payload = ReadExactly(pipe, length);
                            if (payload is null) { lost = true; }
                            else if (type == PipeProtocol.TypeStatus)
                            {
                                // Status from the host: how many subscribers the phone has on each report.
                                _mouse = payload[0];
                                _keyboard = payload[1];
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Write($"host link read failed: {ex.Message}");
                    lost = true;
                }
            }

            if (lost)
            {
                // Zeroed so the UI does not show stale subscribers while the host is unreachable.
                _mouse = _keyboard = 0;
                DisposePipe();
                // Logs once per outage rather than once per retry.
                if (!_lostLogged)
                {
                    _lostLogged = true;
                    Log.Write("host link lost");
                }

                while (!_stopping)
                {
                    // Sleeps before each attempt, so a host that is shutting down is retried about
                    // every 1.5 s rather than in a tight loop.
                    Thread.Sleep(1000);
                    if (_stopping) break;
                    if (TryConnect(timeoutMs: 500))
                    {
                        _lostLogged = false;
                        Log.Write("host link restored");
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Touched only by the reader thread.
    /// </summary>
    bool _lostLogged;

    /// <summary>
    /// True for a frame that moves the pointer with the same buttons as before: the only kind that
    /// may be dropped, because the next one picks the cursor up where this one would have.
    /// A button change is never dropped, or a left-drag could arrive minus a click.
    /// </summary>
    internal static bool IsMotionOnly(byte type, byte[] payload, byte lastButtons) =>
        type == PipeProtocol.TypeMouse
        && payload.Length >= 6
        && payload[0] == lastButtons
        && (payload[1] != 0 || payload[2] != 0 || payload[3] != 0 || payload[4] != 0 || payload[5] != 0);

    void WriteFrame(byte type, byte[] payload)
    {
        try
        {
            NamedPipeClientStream? pipe;
            lock (_gate) pipe = _pipe;
            if (pipe is not { IsConnected: true }) return;

            // A full pipe can park a blocking write for a long time, and with the link to the phone
            // hung everything else the UI does hangs with it. A pointer sample behind a frame that
            // already carried the same buttons is safe to skip once the host link has fallen behind:
            // the next one picks the cursor up from the same place, and the user sees no difference.
            // The one frame this must never drop is a button change, or a left-drag arrives without
            // its click.
            long now = Environment.TickCount64;
            if (now < Interlocked.Read(ref _dropMotionUntil) && IsMotionOnly(type, payload, _lastButtons)) return;

            var frame = PipeProtocol.Frame(type, payload);
            // Shares the gate with QuitHost so frames never interleave. Unlike QuitHost, this
            // waits with no timeout.
            lock (_writeGate)
            {
                pipe.Write(frame);
                pipe.Flush();
            }

            // Updated only after the write returned. A write that throws leaves the previous
            // buttons in place.
            if (type == PipeProtocol.TypeMouse) _lastButtons = payload[0];

            // The measured time includes any wait for _writeGate, not just the pipe write.
            long took = Environment.TickCount64 - now;
            if (took > SlowWriteMs)
            {
                // Example: a write that returns at tick 10000 after taking 300 ms drops
                // motion-only frames until tick 10250.
                Interlocked.Exchange(ref _dropMotionUntil, Environment.TickCount64 + 250);
                // Logs at most one slow-write line every 5 s.
                if (Environment.TickCount64 - _lastSlowLog > 5000)
                {
                    _lastSlowLog = Environment.TickCount64;
                    Log.Write($"host link write slow: {took} ms, dropping motion for a moment");
                }
            }
        }
        catch (Exception ex)
        {
            Log.Write($"host link write failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Swaps the field to null under the lock and disposes outside it. A second caller sees null
    /// and does nothing.
    /// </summary>
    void DisposePipe()
    {
        NamedPipeClientStream? pipe;
        lock (_gate)
        {
            pipe = _pipe;
            _pipe = null;
        }
        if (pipe is null) return;

        try
        {
            pipe.Dispose();
        }
        catch (Exception ex)
        {
            Log.Write($"pipe dispose failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Loops because a pipe read can return fewer bytes than asked. Returns null at end of stream.
    /// A count of 0 returns an empty array without reading.
    /// </summary>
    static byte[]? ReadExactly(Stream stream, int count)
    {
        var buffer = new byte[count];
        int read = 0;
        while (read < count)
        {
            int n = stream.Read(buffer, read, count - read);
            if (n <= 0) return null;
            read += n;
        }
        return buffer;
    }
}
