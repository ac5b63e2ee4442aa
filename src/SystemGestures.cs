using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace PhoneKvm;

/// <summary>Switches off the Windows gestures that would fight while a finger of a three-finger swipe is still down
/// (Switch desktops, Show desktop). The two registry values involved are <c>ThreeFingerSlideEnabled</c> and
/// <c>ThreeFingerTapEnabled</c>, both under <c>PrecisionTouchPad</c> in the current user's hive.
///
/// The registry and the settings broadcast can block, so suppress and restore run on one background thread,
/// with a timed broadcast, instead of on the thread that handles window messages.
///
/// Suppress checks whether a value to put back is already recorded, and leaves a value that is already zero alone,
/// so running it a second time never records zero as the value to put back.</summary>
public static class SystemGestures
{
    /// <summary>A queue drained by one background thread, so the registry and the settings broadcast never block the
    /// window thread. Work that arrives while a broadcast is still waiting is queued rather than lost.</summary>
    private static readonly BlockingCollection<Action> Work = StartWorker();

    private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\PrecisionTouchPad";
    private const string ValueName = "ThreeFingerSlideEnabled";
    private const string TapValueName = "ThreeFingerTapEnabled";

    /// <summary>Both branches of suppress and restore read and write the registry here, and they can run on different
    /// threads, so without this one of them could read a value the other is still in the middle of writing.</summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Recorded when the value did not exist before suppressing, so restoring removes it instead of
    /// writing a number.
    /// </summary>
    public const int Absent = -1;

    private static BlockingCollection<Action> StartWorker()
    {
        var queue = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            foreach (var work in queue.GetConsumingEnumerable())
            {
                // Each action is caught here because an exception escaping the loop would end the
                // only thread that drains the queue, and nothing queued later would run.
                try { work(); }
                catch (Exception e) { Log.Write("three-finger worker: " + e.Message); }
            }
        })
        { IsBackground = true, Name = "Lorrarel gestures" };
        thread.Start();
        return queue;
    }

    /// <summary>Handing the work to a queue means the window thread is not kept waiting on a registry call.</summary>
    public static void Suppress(Config config) => Work.Add(() => { lock (Gate) SuppressNow(config); });

    /// <summary>
    /// Queued behind any pending suppress on the same single thread, so the two run in the order
    /// they were asked for.
    /// </summary>
    public static void Restore(Config config) => Work.Add(() => { lock (Gate) RestoreNow(config); });

    /// <summary>Waits for anything already queued, three seconds at most, then restores on the calling thread, so a
    /// wedged registry or settings broadcast just lets this go on instead of holding it back. A worker that still
    /// holds Gate three seconds later leaves the restore to the saved record, which the next start puts back.</summary>
    public static void RestoreAndWait(Config config)
    {
        using var done = new ManualResetEventSlim(false);
        // The marker runs after everything queued before it. Wait gives up after 3000 ms either
        // way, and a failure to queue is ignored so the restore below still happens.
        try { Work.Add(() => done.Set()); done.Wait(3000); } catch { }
        // Taking Gate means this cannot run while a queued suppress or restore is halfway through.
        if (!Monitor.TryEnter(Gate, 3000)) return;
        try { RestoreNow(config); } finally { Monitor.Exit(Gate); }
    }

    /// <summary>The restore value as a nullable: <see cref="Absent"/> becomes null, meaning the value is to be
    /// removed.</summary>
    public static int? RestoreValue(int pending) => pending == Absent ? null : pending;

    public static void SuppressNow(Config config)
    {
        var changed = SuppressValue(config, ValueName, config.PendingThreeFingerRestore, v => config.PendingThreeFingerRestore = v);
        var taps = SuppressValue(config, TapValueName, config.PendingThreeFingerTapRestore, v => config.PendingThreeFingerTapRestore = v);
        // The broadcast is sent only when a value was actually written.
        if (changed || taps)
        {
            var broadcast = Broadcast();
            Log.Write("three-finger: windows gestures off (" + broadcast + ")");
        }
    }

    private static bool SuppressValue(Config config, string name, int? alreadyPending, Action<int?> setPending)
    {
        try
        {
            // A value already recorded as the one to put back is not overwritten.
            if (alreadyPending is not null) return false;
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath, true)!;
            var before = key.GetValue(name);
            int pending;
            // A missing value is recorded as Absent so restore deletes it again. A value that is
            // not a DWORD is left alone and nothing is recorded.
            if (before is null) pending = Absent;
            else if (key.GetValueKind(name) == RegistryValueKind.DWord)
            {
                pending = (int)before;
                if (pending == 0) return false;
            }
            else return false;
            // The old value is recorded and saved before the registry is changed, so if the write
            // or the process fails after this point, the value to put back is still known.
            setPending(pending);
            config.Save();
            key.SetValue(name, 0, RegistryValueKind.DWord);
            Log.Write(name + " switched off (was " + (pending == Absent ? "not set" : pending.ToString()) + ")");
            return true;
        }
        catch (Exception e)
        {
            Log.Write(name + " suppress failed: " + e.Message);
            return false;
        }
    }

    public static void RestoreNow(Config config)
    {
        var changed = RestoreValueFor(config, ValueName, config.PendingThreeFingerRestore, () => config.PendingThreeFingerRestore = null);
        var taps = RestoreValueFor(config, TapValueName, config.PendingThreeFingerTapRestore, () => config.PendingThreeFingerTapRestore = null);
        if (changed || taps)
        {
            var broadcast = Broadcast();
            Log.Write("three-finger: windows gestures restored (" + broadcast + ")");
        }
    }

    private static bool RestoreValueFor(Config config, string name, int? stored, Action clearPending)
    {
        try
        {
            // Nothing recorded means this value was never switched off, so there is nothing to put
            // back.
            if (stored is null) return false;
            var pending = RestoreValue(stored.Value);
            // Removing a value uses OpenSubKey, which does not create the key. If the key is gone
            // there is nothing to delete, and the record is still cleared.
            using var key = pending is null
                ? Registry.CurrentUser.OpenSubKey(KeyPath, true)
                : Registry.CurrentUser.CreateSubKey(KeyPath, true)!;
            if (key is not null)
            {
                if (pending is null) key.DeleteValue(name, false);
                else key.SetValue(name, pending.Value, RegistryValueKind.DWord);
            }
            // The record is cleared only after the registry write succeeded. If the write throws,
            // the record stays and a later restore tries again.
            clearPending();
            config.Save();
            Log.Write(name + " restored (" + (pending is null ? "value removed" : pending.Value.ToString()) + ")");
            return true;
        }
        catch (Exception e)
        {
            Log.Write(name + " restore failed: " + e.Message);
            return false;
        }
    }

    /// <summary>Tells Windows and the shell that the key changed (WM_SETTINGCHANGE), so the change is seen without
    /// another logon. Timed, so a window that does not answer cannot hold this up for long.</summary>
    private static string Broadcast()
    {
        var hwnd = new IntPtr(0xFFFF); // HWND_BROADCAST
        var parts = new List<string>();
        foreach (var setting in new[] { "PrecisionTouchPad", "TouchpadParameters" })
        {
            try
            {
                // 0x001A is WM_SETTINGCHANGE with the setting name as lParam, and 0x0002 is
                // SMTO_ABORTIFHUNG. Each send waits at most 200 ms, so both together take about
                // 400 ms at worst. A zero return means the send timed out or failed.
                var sent = SendMessageTimeout(hwnd, 0x001A, IntPtr.Zero, setting, 0x0002, 200, out _);
                parts.Add("broadcast " + setting + (sent != 0 ? " ok" : " timed out"));
            }
            catch (Exception e) { parts.Add("broadcast " + setting + " failed: " + e.Message); }
        }
        return string.Join(", ", parts);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint SendMessageTimeout(nint hWnd, uint msg, nint wParam, string lParam,
        uint flags, uint timeout, out nint result);
}
