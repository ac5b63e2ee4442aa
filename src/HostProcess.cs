/*
 * Runs the detached host: a per-session named mutex allows a single instance, the Bluetooth HID
 * server is started, and then one UI at a time is served over the named pipe. For each connection
 * the main loop reads frames and forwards mouse and keyboard reports to the server, while a pool
 * task writes subscriber-count status frames back. On disconnect everything held is released and
 * the host waits for the next UI. A quit frame ends the loop and stops the server.
 */
using System.IO.Pipes;

namespace PhoneKvm;

/// <summary>
/// The detached host that owns the Bluetooth connection, so the UI can be closed without the phone
/// dropping the keyboard and the mouse.
/// </summary>
internal static class HostProcess
{
    public static int Run()
    {
        Log.FileName = "phonekvm-host.log";

        // The using declaration holds the mutex for the whole run; first is false when another
        // process already owns the name.
        using var single = new Mutex(initiallyOwned: true, @"Local\PhoneKvmHost", out bool first);
        if (!first)
        {
            // A second start would only race the first one for the adapter. The one that is running wins.
            Log.Write("host already running");
            // Exit code 3 marks "already running", apart from a failed start (1) and a normal exit
            // (0).
            return 3;
        }

        var server = new BleHidServer();
        bool started;
        try
        {
            // StartAsync runs on the thread pool and is waited on synchronously; its bool says
            // whether the server came up.
            started = Task.Run(() => server.StartAsync()).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Log.Write($"bluetooth service failed to start: {ex.Message}");
            return 1;
        }

        if (!started)
        {
            Log.Write("bluetooth service failed to start");
            return 1;
        }

        bool shutDown = false;
        while (!shutDown)
        {
            try
            {
                // One server instance means a second UI cannot connect until this stream is
                // disposed and the loop creates a new one.
                using var pipe = new NamedPipeServerStream(
                    PipeProtocol.Name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                pipe.WaitForConnection();
                Log.Write("ui connected");

                var writeGate = new object();
                using var cts = new CancellationTokenSource();
                var writer = Task.Run(() => StatusLoop(pipe, server, writeGate, cts.Token));
                try
                {
                    while (true)
                    {
                        // A frame is one type byte plus a payload whose length PipeProtocol fixes
                        // by type; an unknown type (negative length) or a short read ends this
                        // connection.
                        byte[]? headerBytes = Read(pipe, 1);
                        if (headerBytes is null) break;

                        byte type = headerBytes[0];
                        int length = PipeProtocol.PayloadLength(type);
                        if (length < 0) break;

                        byte[]? payload = Read(pipe, length);
                        if (payload is null) break;

                        // Waiting on each notify keeps reports in the order they arrived on the
                        // pipe.
                        if (type == PipeProtocol.TypeMouse) server.NotifyMouseAsync(payload).GetAwaiter().GetResult();
                        else if (type == PipeProtocol.TypeKeyboard) server.NotifyKeyboardAsync(payload).GetAwaiter().GetResult();
                        else if (type == PipeProtocol.TypeQuit) { shutDown = true; break; }
                    }
                }
                finally
                {
                    // The status task is cancelled and given at most one second, so a write stuck
                    // on a broken pipe cannot delay the release.
                    cts.Cancel();
                    try { writer.Wait(millisecondsTimeout: 1000); } catch (Exception ex) { Log.Write($"status task wait failed: {ex.Message}"); }
                    // Without this, a UI that dies mid-drag or mid-keypress would leave keys or
                    // buttons held on the phone.
                    ReleaseAll(server);
                }

                Log.Write("ui disconnected");
            }
            catch (Exception ex)
            {
                Log.Write($"host connection failed: {ex.Message}");
            }
        }

        server.Stop();
        Log.Write("host exit");
        return 0;
    }

    static void StatusLoop(NamedPipeServerStream pipe, BleHidServer server, object writeGate, CancellationToken token)
    {
        // -1 never equals a real count, so the first pass always sends.
        int lastMouse = -1, lastKeyboard = -1;
        int lastSent = Environment.TickCount;

        try
        {
            while (!token.IsCancellationRequested)
            {
                int mouse = server.MouseSubscribers;
                int keyboard = server.KeyboardSubscribers;

                bool changed = mouse != lastMouse || keyboard != lastKeyboard;
                // Example: counts unchanged and the last send 1000 ms ago still sends a heartbeat;
                // with the 100 ms sleep, a change goes out within about 100 ms.
                bool heartbeat = Environment.TickCount - lastSent >= 1000;
                if (changed || heartbeat)
                {
                    lock (writeGate)
                    {
                        var frame = PipeProtocol.StatusFrame(mouse, keyboard);
                        pipe.Write(frame);
                        pipe.Flush();
                    }
                    lastMouse = mouse;
                    lastKeyboard = keyboard;
                    lastSent = Environment.TickCount;
                }

                Thread.Sleep(100);
            }
        }
        catch (Exception ex)
        {
            // A failed write, such as when the UI closes the pipe, ends the loop; the main loop
            // learns of the disconnect from its own read.
            Log.Write($"status writer stopped: {ex.Message}");
        }
    }

    static void ReleaseAll(BleHidServer server)
    {
        // All-zero reports: 8 bytes is the keyboard report size KeyboardState builds, 6 bytes the
        // mouse report, meaning no buttons and no motion.
        try { server.NotifyKeyboardAsync(new byte[8]).GetAwaiter().GetResult(); } catch (Exception ex) { Log.Write($"release keyboard failed: {ex.Message}"); }
        try { server.NotifyMouseAsync(new byte[6]).GetAwaiter().GetResult(); } catch (Exception ex) { Log.Write($"release mouse failed: {ex.Message}"); }
    }

    /// <summary>
    /// Returns null when the stream ends before count bytes arrive; a count of 0 returns an empty
    /// array at once.
    /// </summary>
    static byte[]? Read(Stream stream, int count)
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
