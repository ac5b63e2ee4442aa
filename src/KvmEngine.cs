/*
 * Forwards the PC's mouse and keyboard to a phone as HID reports while the pointer is "on" the
 * phone, and otherwise lets input reach the PC. Global low-level hooks feed MouseHookCore and
 * KeyboardHookCore. In phone mode the real cursor is held at a park point, each offset from it
 * becomes motion in a MotionAccumulator, and keys become keyboard reports on a concurrent queue. A
 * background sender thread, woken through an AutoResetEvent, drains that queue and the accumulator
 * through IHidLink. EnterPhone and ExitPhone reset the shared button, wheel, accumulator and
 * keyboard state. Start must run before anything is hooked, and Dispose undoes what Start set up.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PhoneKvm;

/// <summary>
/// Low-level hook callbacks run on the thread that installed them, which is the thread that called
/// Start. SenderLoop and the clipboard typist run on their own threads, so shared counters use
/// Interlocked or volatile access.
/// </summary>
public class KvmEngine : IDisposable
{
    /// <summary>
    /// Both the plain and SYS variants are handled; the SYS ones arrive while Alt is held, so
    /// Ctrl+Alt hotkeys come through them.
    /// </summary>
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_KEYUP = 0x0101;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int WM_SYSKEYUP = 0x0105;

    private const int WM_MOUSEMOVE = 0x0200;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int WM_LBUTTONUP = 0x0202;
    private const int WM_RBUTTONDOWN = 0x0204;
    private const int WM_RBUTTONUP = 0x0205;
    private const int WM_MBUTTONDOWN = 0x0207;
    private const int WM_MBUTTONUP = 0x0208;
    private const int WM_MOUSEWHEEL = 0x020A;
    private const int WM_MOUSEHWHEEL = 0x020E;
    /// <summary>
    /// Events carrying these flags were synthesized rather than typed or moved physically. They
    /// pass through to the PC unless PHONEKVM_ACCEPT_INJECTED is "1".
    /// </summary>
    private const int LLMHF_INJECTED = 0x1;
    private const int LLKHF_INJECTED = 0x10;

    /// <summary>
    /// The same bit values serve as the PC-side held-button mask and as the button byte passed to
    /// HidReports.Mouse.
    /// </summary>
    private const byte ButtonLeft = 0x01;
    private const byte ButtonRight = 0x02;
    private const byte ButtonMiddle = 0x04;

    /// <summary>
    /// With Ctrl and Alt held, this key toggles between PC and phone mode in KeyboardHookCore, in
    /// either mode.
    /// </summary>
    private const int HotkeyKey = 0x50; // P
    private const int VirtualKeyControl = 0x11; // VK_CONTROL, both sides
    private const int VirtualKeyAlt = 0x12; // VK_MENU, both sides
    private const int VirtualKeyShift = 0x10; // VK_SHIFT, both sides

    /// <summary>
    /// Clipboard text longer than this is cut, and the number of characters dropped is reported in
    /// the summary balloon.
    /// </summary>
    private const int MaxPasteChars = 2000;

    private readonly IHidLink _server;
    private readonly Config _config;
    private readonly EdgeController _edge;
    /// <summary>
    /// Tracks the keys currently pressed on the phone and builds the keyboard reports for KeyDown,
    /// KeyUp, ReleaseAll and Snapshot.
    /// </summary>
    private readonly KeyboardState _keyboard = new KeyboardState();
    /// <summary>
    /// Collects motion, wheel and buttons from the hook thread until the sender thread takes them
    /// as a single report.
    /// </summary>
    private readonly MotionAccumulator _accumulator = new MotionAccumulator();
    private readonly WheelAccumulator _wheel = new WheelAccumulator();
    /// <summary>
    /// Both stay null if their constructor threw in Start, so every use goes through a null check.
    /// </summary>
    private WheelCatcher? _catcher;
    private TouchpadReader? _touchpad;
    /// <summary>
    /// Captured in Start; RunOnUi posts to it so that system-event work runs on the hook thread.
    /// </summary>
    private System.Threading.SynchronizationContext? _ui;
    /// <summary>
    /// Caps the "ignored, not in phone mode" swipe log at 20 lines. It is never reset.
    /// </summary>
    private int _pcSwipeIgnoredLogs;
    /// <summary>
    /// One-off reports, sent in FIFO order by DrainQueue. The Mouse flag chooses between
    /// NotifyMouseAsync and NotifyKeyboardAsync, so press and release sequences keep their order.
    /// </summary>
    private readonly ConcurrentQueue<(bool Mouse, byte[] Report)> _queue = new ConcurrentQueue<(bool, byte[])>();
    /// <summary>
    /// Auto-reset: several Set calls before the sender waits collapse into one wake-up, which is
    /// enough because the sender drains everything each time.
    /// </summary>
    private readonly AutoResetEvent _signal = new AutoResetEvent(false);
    private Thread? _sender;
    private IntPtr _mouseHook = IntPtr.Zero;
    private IntPtr _keyboardHook = IntPtr.Zero;
    /// <summary>
    /// The delegates are kept in fields so the garbage collector cannot collect them while the
    /// native hooks still point at them.
    /// </summary>
    private readonly NativeMethods.HookProc _mouseProc;
    private readonly NativeMethods.HookProc _keyboardProc;
    private readonly bool _acceptInjected =
        Environment.GetEnvironmentVariable("PHONEKVM_ACCEPT_INJECTED") == "1";
    private volatile bool _disposed;
    /// <summary>
    /// Buttons held on the PC in PC mode. While any is held, a push at the edge does not enter
    /// phone mode, and EnterPhone releases any that are still held.
    /// </summary>
    private byte _pcButtons;
    private byte _phoneButtons;
    /// <summary>
    /// Centre of the primary screen. In phone mode the cursor is pinned here, and each move is
    /// measured as an offset from it.
    /// </summary>
    private int _parkX;
    private int _parkY;
    /// <summary>
    /// Cursor position when phone mode was entered. ExitPhone reuses the coordinate along the
    /// shared edge.
    /// </summary>
    private int _returnX;
    private int _returnY;
    /// <summary>
    /// Refreshed by each hook call with nCode &gt;= 0. Tick reads it to tell whether Windows has
    /// stopped calling the hooks.
    /// </summary>
    private long _lastHookTick = Environment.TickCount64;
    /// <summary>
    /// EnterPhone sets this to 0, so the first 12 moves of each phone session are logged. After
    /// that, only jumps over 100 px are logged.
    /// </summary>
    private int _moveDiag = 99;
    /// <summary>
    /// Each increment cancels any typing that started under an older value; TypingCancelled
    /// compares the two.
    /// </summary>
    private int _typeGeneration;
    /// <summary>
    /// Key whose down press was taken as a phone hotkey. Its auto-repeats and its key-up are
    /// swallowed until the up clears it.
    /// </summary>
    private int _hotkeyVk;
    /// <summary>
    /// Keeps an auto-repeating Ctrl+Alt+P from toggling again until P is released.
    /// </summary>
    private bool _toggleHeld;
    private long _lastHookErrLog;
    /// <summary>
    /// Start time for the 60 s calibration timeout in Tick, and the summed travel away from the PC
    /// side.
    /// </summary>
    private long _calibStart;
    private int _calibSum;
    /// <summary>
    /// Cached licence result, read by the hooks on every edge check instead of calling the licence
    /// code per event.
    /// </summary>
    private volatile bool _canUse;
    /// <summary>
    /// Time of the last trial-ended balloon; 0 means none has been shown, and repeats are throttled
    /// to one per 30 s.
    /// </summary>
    private long _lastTrialBalloon;
    private bool _eventsHooked;
    /// <summary>
    /// Per-session totals of motion frames sent and their summed dx and dy. ExitPhone logs them and
    /// resets them to zero.
    /// </summary>
    private long _diagFrames;
    private long _diagSumDx;
    private long _diagSumDy;

    public enum PasteKeyAction
    {
        None = 0,
        TypePcText = 1,
        SendCtrlVToPhone = 2,
    }

    /// <summary>
    /// Only builds state from the config; hooks, events and the sender thread are created in Start.
    /// </summary>
    public KvmEngine(IHidLink server, Config config)
    {
        _server = server;
        _config = config;
        _edge = new EdgeController
        {
            PushPixels = config.PushPixels,
            PhoneWidth = config.PhoneDepthX,
            ReturnPush = config.ReturnPush,
            Side = config.GetSide(),
            PhoneHeight = config.PhoneDepthY,
        };
        _mouseProc = MouseHookProc;
        _keyboardProc = KeyboardHookProc;
    }

    /// <summary>
    /// Handlers can be called from the clipboard typist thread as well as from the hook thread.
    /// </summary>
    public event Action<string>? Balloon;

    /// <summary>
    /// Puts the system gesture settings back and waits until that is done.
    /// </summary>
    public void RestoreSystemGestures()
    {
        SystemGestures.RestoreAndWait(_config);
    }

    /// <summary>
    /// Raised once per calibration: by FinishCalibration, or by ExitPhone when calibration ends
    /// some other way.
    /// </summary>
    public event Action? CalibrationFinished;

    public bool CalibrationActive => _edge.CalibrationActive;

    /// <summary>Starts the return-edge calibration; false if phone mode could not be entered.</summary>
    public bool StartCalibration()
    {
        // Toggle can decline, when no phone is subscribed or the licence check fails, so the mode
        // is checked again.
        if (_edge.Mode != KvmMode.Phone) Toggle();
        if (_edge.Mode != KvmMode.Phone) return false;
        // While active, MouseHookCore adds movement directed away from the PC into _calibSum, and
        // Tick gives up after 60 s.
        _calibSum = 0;
        _calibStart = Environment.TickCount64;
        _edge.CalibrationActive = true;
        Log.Write("calibration started");
        return true;
    }

    public void FinishCalibration(bool save)
    {
        // Returns early when no calibration is active, so a second Enter or Esc posted from the
        // hook does nothing.
        if (!_edge.CalibrationActive) return;
        _edge.CalibrationActive = false;
        int sum = _calibSum;
        _calibSum = 0;
        bool saved = false;
        if (save)
        {
            // Returns null when it rejects the sum, for example after too little travel across the
            // phone.
            var depth = EdgeController.CalibratedDepth(sum);
            if (depth.HasValue)
            {
                // A phone above or below the PC is calibrated on the vertical axis, and one to the
                // left or right on the horizontal axis.
                if (_edge.Side == PhoneSide.Top || _edge.Side == PhoneSide.Bottom)
                {
                    _config.PhoneDepthY = depth.Value;
                    _edge.PhoneHeight = depth.Value;
                }
                else
                {
                    _config.PhoneDepthX = depth.Value;
                    _edge.PhoneWidth = depth.Value;
                }
                _config.Save();
                saved = true;
                Log.Write($"calibration saved: sum={sum} depth={depth.Value}");
            }
            else
            {
                Log.Write($"calibration rejected: sum={sum}");
            }
        }
        if (_edge.Mode == KvmMode.Phone) ExitPhone();
        // A balloon appears only when saving was requested; a cancel with Esc or a timeout ends
        // silently.
        if (save) Balloon?.Invoke(saved
            ? "Return edge calibrated"
            : "Calibration failed: move the pointer across the whole phone screen and try again");
        CalibrationFinished?.Invoke();
    }

    public KvmMode Mode => _edge.Mode;
    public PhoneSide Side => _edge.Side;

    public void SetSide(PhoneSide side)
    {
        // Leaves phone mode before the side changes, so the exit warps the cursor to the old
        // side's edge.
        if (_edge.Mode == KvmMode.Phone) ExitPhone();
        _edge.Side = side;
        _config.PhoneSide = side.ToString().ToLowerInvariant();
        _config.Save();
        Log.Write($"phone side: {_config.PhoneSide}");
    }

    public void Start()
    {
        // Low-level hooks need a message loop on the installing thread. Installing a WinForms
        // context here lets RunOnUi post back to this same thread.
        if (SynchronizationContext.Current == null)
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        _ui = SynchronizationContext.Current;
        // Checked before the hooks go in, so _canUse is valid for the first mouse event.
        // CacheReset then refreshes it whenever the licence cache changes.
        RefreshLicence();
        Licence.CacheReset += RefreshLicence;
        try
        {
            // A failure here is only logged; _eventsHooked tells Dispose whether there is anything
            // to unsubscribe.
            Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerMode;
            Microsoft.Win32.SystemEvents.SessionSwitch += OnSessionSwitch;
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplayChanged;
            _eventsHooked = true;
        }
        catch (Exception ex) { Log.Write("system events not hooked: " + ex.Message); }
        // Thread id 0 makes both hooks global; the module handle is this process's own executable.
        nint module = NativeMethods.GetModuleHandle(null);
        _mouseHook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_MOUSE_LL, _mouseProc, module, 0);
        // A failed hook is logged, not thrown, and the engine keeps running without it.
        if (_mouseHook == IntPtr.Zero)
            Log.Write("mouse hook failed: " + Marshal.GetLastWin32Error());
        _keyboardHook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_KEYBOARD_LL, _keyboardProc, module, 0);
        if (_keyboardHook == IntPtr.Zero)
            Log.Write("keyboard hook failed: " + Marshal.GetLastWin32Error());
        // Wheel events from the catcher window go to AddWheel, which ignores them outside phone
        // mode.
        try { _catcher = new WheelCatcher(); _catcher.Wheel += AddWheel; }
        catch (Exception ex) { _catcher = null; Log.Write("wheel catcher not created: " + ex.Message); }
        // A background thread, so it cannot keep the process alive. It loops until _disposed is
        // set.
        _sender = new Thread(SenderLoop) { IsBackground = true, Name = "PhoneKvm sender" };
        _sender.Start();
        // Touchpad swipes become phone navigation buttons in OnSwipe, and drags it rejects are
        // logged through OnSwipeIgnored.
        try { _touchpad = new TouchpadReader(); _touchpad.Swipe += OnSwipe; _touchpad.Ignored += OnSwipeIgnored; }
        catch (Exception ex) { _touchpad = null; Log.Write("touchpad reader not created: " + ex.Message); }
        // Restore crash leftovers first, then apply the user's settings.
        SystemGestures.Restore(_config);
        SystemGestures.Suppress(_config);
        Log.Write("hooks installed");
    }

    public void Dispose()
    {
        // A second Dispose returns at once.
        if (_disposed) return;
        try
        {
            // Leaves phone mode while the sender still runs, so the key-release and button-release
            // reports go out; the 150 ms pause gives the sender time to send them.
            if (_edge.Mode == KvmMode.Phone)
            {
                ExitPhone();
                Thread.Sleep(150);
            }
        }
        catch (Exception ex) { Log.Write("exit phone failed: " + ex.Message); }
        // Set only after the exit, because it stops SenderLoop, RunOnUi, ReinstallHooks and any
        // typing in progress.
        _disposed = true;
        Interlocked.Increment(ref _typeGeneration);
        Licence.CacheReset -= RefreshLicence;
        if (_eventsHooked)
        {
            Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerMode;
            Microsoft.Win32.SystemEvents.SessionSwitch -= OnSessionSwitch;
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplayChanged;
            _eventsHooked = false;
        }
        if (_mouseHook != IntPtr.Zero) { NativeMethods.UnhookWindowsHookEx(_mouseHook); _mouseHook = IntPtr.Zero; }
        if (_keyboardHook != IntPtr.Zero) { NativeMethods.UnhookWindowsHookEx(_keyboardHook); _keyboardHook = IntPtr.Zero; }
        try { _catcher?.Dispose(); _catcher = null; }
        catch (Exception ex) { Log.Write("wheel catcher dispose failed: " + ex.Message); }
        try { _touchpad?.Dispose(); _touchpad = null; }
        catch (Exception ex) { Log.Write("touchpad reader dispose failed: " + ex.Message); }
        SystemGestures.Restore(_config);
        // Set wakes the sender so it sees _disposed without waiting out its 200 ms timeout; the
        // join is limited to one second.
        try { _signal.Set(); _sender?.Join(1000); }
        catch (Exception ex) { Log.Write("sender shutdown failed: " + ex.Message); }
    }

    /// <summary>Switch between PC and phone mode. Called from the tray menu.</summary>
    public void Toggle()
    {
        if (_edge.Mode == KvmMode.Pc)
        {
            // Entering phone mode needs at least one mouse subscriber and a valid licence.
            // Entering at the current cursor position makes the later exit return along the same
            // line.
            if (_server.MouseSubscribers < 1) { Log.Write("toggle ignored: no phone subscribed"); return; }
            if (!_canUse) { NotifyTrialEnded(); return; }
            NativeMethods.GetCursorPos(out NativeMethods.POINT pos);
            EnterPhone(pos.X, pos.Y);
        }
        else
        {
            ExitPhone();
        }
    }

    /// <summary>Periodic check: licence, subscribers, calibration timeout and silent hooks.</summary>
    public void Tick()
    {
        // Tick runs on the UI thread, so the licence is re-read on every tick even in PC mode.
        RefreshLicence();
        if (_edge.Mode != KvmMode.Phone) return;
        // A phone that disconnects ends phone mode.
        if (_server.MouseSubscribers == 0) { ExitPhone(); return; }
        long now = Environment.TickCount64;
        // After 60 s the calibration ends unsaved, which also leaves phone mode.
        if (_edge.CalibrationActive && now - _calibStart > 60000)
        {
            Log.Write("calibration timed out");
            FinishCalibration(false);
            return;
        }
        // In phone mode the hook keeps the cursor at the park point. If it is elsewhere and no
        // hook call has arrived for over 500 ms, the hooks are treated as dropped. Example: park
        // (960,540), cursor (900,500), last hook call 800 ms ago leaves phone mode and reinstalls
        // both hooks.
        if (NativeMethods.GetCursorPos(out NativeMethods.POINT pos)
            && (pos.X != _parkX || pos.Y != _parkY)
            && now - Volatile.Read(ref _lastHookTick) > 500)
        {
            Log.Write($"hooks silent for {now - Volatile.Read(ref _lastHookTick)} ms: leaving phone mode, reinstalling hooks");
            ExitPhone();
            ReinstallHooks();
        }
    }

    private void RefreshLicence()
    {
        // If the check throws, the previous value of _canUse is kept.
        try { _canUse = Licence.CanUsePhoneMode(); }
        catch (Exception ex) { Log.Write("licence check failed: " + ex.Message); }
    }

    /// <summary>
    /// Unhook and reinstall both low-level hooks.
    /// </summary>
    private void ReinstallHooks()
    {
        // Does nothing after Dispose, since a resume or unlock may still be posted late.
        if (_disposed) return;
        if (_mouseHook != IntPtr.Zero) { NativeMethods.UnhookWindowsHookEx(_mouseHook); _mouseHook = IntPtr.Zero; }
        if (_keyboardHook != IntPtr.Zero) { NativeMethods.UnhookWindowsHookEx(_keyboardHook); _keyboardHook = IntPtr.Zero; }
        nint module = NativeMethods.GetModuleHandle(null);
        _mouseHook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_MOUSE_LL, _mouseProc, module, 0);
        _keyboardHook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_KEYBOARD_LL, _keyboardProc, module, 0);
        // The release of P may have been missed while the hooks were gone, so the toggle latch is
        // cleared.
        _toggleHeld = false;
        // Refreshing the tick keeps Tick from seeing the new hooks as silent right away.
        Interlocked.Exchange(ref _lastHookTick, Environment.TickCount64);
        Log.Write($"hooks reinstalled (mouse {_mouseHook != IntPtr.Zero}, keyboard {_keyboardHook != IntPtr.Zero})");
    }

    private void RunOnUi(Action action)
    {
        // Work posted here runs on the hook thread. Exceptions are logged so they never reach the
        // message loop; without a context the action runs inline.
        if (_disposed) return;
        if (_ui != null) _ui.Post(_ => { try { action(); } catch (Exception ex) { Log.Write("ui action failed: " + ex.Message); } }, null);
        else { try { action(); } catch (Exception ex) { Log.Write("ui action failed: " + ex.Message); } }
    }

    private void ExitIfPhone(string why)
    {
        if (_edge.Mode != KvmMode.Phone) return;
        Log.Write($"leaving phone mode: {why}");
        ExitPhone();
    }

    // Suspend, lock and display changes invalidate the parked cursor position
    // and the edge an exit warps to; resume and unlock reinstall the hooks.
    private void OnPowerMode(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        if (e.Mode == Microsoft.Win32.PowerModes.Resume) RunOnUi(ReinstallHooks);
        else if (e.Mode == Microsoft.Win32.PowerModes.Suspend) RunOnUi(() => ExitIfPhone("suspend"));
    }

    private void OnSessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
    {
        if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionUnlock) RunOnUi(ReinstallHooks);
        else if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionLock) RunOnUi(() => ExitIfPhone("session lock"));
    }

    private void OnDisplayChanged(object? sender, EventArgs e) => RunOnUi(() => ExitIfPhone("display settings changed"));

    private void NotifyTrialEnded()
    {
        long now = Environment.TickCount64;
        // Shows at most one trial-ended balloon every 30 s, however often the cursor touches the
        // edge.
        if (_lastTrialBalloon != 0 && now - _lastTrialBalloon < 30000) return;
        _lastTrialBalloon = now;
        Balloon?.Invoke("Trial ended. Enter your licence key (tray menu > Enter licence key).");
    }

    // ------------------------------------------------------------- PC mode

    private void ReleaseHeldPcButtons(byte held)
    {
        // EnterPhone can run inside the mouse hook callback, so SendInput is posted to run
        // afterwards on the UI thread. Without this, a button held when the pointer crossed over
        // would stay down on the PC.
        if (held == 0) return;
        var list = new List<NativeMethods.INPUT>();
        if ((held & ButtonLeft) != 0) list.Add(MouseUp(NativeMethods.MOUSEEVENTF_LEFTUP));
        if ((held & ButtonRight) != 0) list.Add(MouseUp(NativeMethods.MOUSEEVENTF_RIGHTUP));
        if ((held & ButtonMiddle) != 0) list.Add(MouseUp(NativeMethods.MOUSEEVENTF_MIDDLEUP));
        var inputs = list.ToArray();
        RunOnUi(() =>
        {
            NativeMethods.SendInput((uint)inputs.Length, inputs,
                Marshal.SizeOf<NativeMethods.INPUT>());
            Log.Write($"released held PC buttons {held}");
        });
    }

    /// <summary>
    /// Only the up flag is set; dx and dy stay zero, so the release does not move the cursor.
    /// </summary>
    private static NativeMethods.INPUT MouseUp(uint flag) => new NativeMethods.INPUT
    {
        type = NativeMethods.INPUT_MOUSE,
        mi = new NativeMethods.MOUSEINPUT { dwFlags = flag },
    };

    // ---------------------------------------------------------- phone mode

    private void EnterPhone(int x, int y)
    {
        _moveDiag = 0;
        _returnX = x;
        _returnY = y;
        // Refreshed so Tick does not treat the hooks as silent right after the cursor is warped to
        // the park point.
        Interlocked.Exchange(ref _lastHookTick, Environment.TickCount64);
        // The mask is cleared before the release is sent, so the PC-side state matches the
        // release.
        byte held = _pcButtons;
        _pcButtons = 0;
        ReleaseHeldPcButtons(held);
        // Primary screen size: 1920x1080 parks at (960,540), leaving room for moves of up to half
        // the screen in any direction.
        int screenWidth = NativeMethods.GetSystemMetrics(NativeMethods.SM_CXSCREEN);
        int screenHeight = NativeMethods.GetSystemMetrics(NativeMethods.SM_CYSCREEN);
        _parkX = screenWidth / 2;
        _parkY = screenHeight / 2;
        NativeMethods.SetCursorPos(_parkX, _parkY);
        // Leftover partial wheel movement from a previous session must not scroll the phone.
        _wheel.Clear();
        _catcher?.ShowAt(_parkX, _parkY);
        // Showing the catcher may move the cursor: park it again.
        NativeMethods.SetCursorPos(_parkX, _parkY);
        if (_edge.Mode != KvmMode.Phone) _edge.ForceMode(KvmMode.Phone);
        _phoneButtons = 0;
        _accumulator.Clear();
        _accumulator.SetButtons(0);
        _edge.ArmReturnGuard();
        _touchpad?.Reset();
        if (_touchpad != null) _touchpad.LogContacts = true;
        _hotkeyVk = 0;
        // Push the phone cursor to the edge facing the PC.
        switch (_edge.Side)
        {
            case PhoneSide.Right:
                _accumulator.Add(-_config.Slam, 0, 0);
                break;
            case PhoneSide.Top:
                _accumulator.Add(0, _config.Slam, 0);
                break;
            case PhoneSide.Bottom:
                _accumulator.Add(0, -_config.Slam, 0);
                break;
            default:
                _accumulator.Add(_config.Slam, 0, 0);
                break;
        }
        // Wakes the sender so the push goes out without waiting for the next mouse move.
        _signal.Set();
        Log.Write("mode: phone");
    }

    private void ExitPhone()
    {
        // Logs this session's frame and delta totals and resets them to zero in the same step.
        Log.Write($"phone session: motion frames sent={Interlocked.Exchange(ref _diagFrames, 0)} sumDx={Interlocked.Exchange(ref _diagSumDx, 0)} sumDy={Interlocked.Exchange(ref _diagSumDy, 0)} subscribers mouse={_server.MouseSubscribers}");
        // Read before the flag is cleared, so a calibration cut short can still raise
        // CalibrationFinished at the end.
        bool wasCalibrating = _edge.CalibrationActive;
        _edge.CalibrationActive = false;
        _edge.ForceMode(KvmMode.Pc);
        if (_touchpad != null) _touchpad.LogContacts = false;
        // Leaving phone mode cancels any typing that started there.
        Interlocked.Increment(ref _typeGeneration);
        _catcher?.HideCatcher();
        _wheel.Clear();
        _phoneButtons = 0;
        _pcButtons = 0;
        _accumulator.Clear();
        _accumulator.SetButtons(0);
        // A report with every key released and one with no buttons and no motion are queued, so
        // nothing stays pressed on the phone. They go out ahead of any leftover motion.
        _queue.Enqueue((false, _keyboard.ReleaseAll()));
        _queue.Enqueue((true, HidReports.Mouse(0, 0, 0, 0)));
        _signal.Set();
        // Return just inside the configured phone side.
        GetVirtualScreen(out int virtualLeft, out int virtualTop, out int virtualRight, out int virtualBottom);
        switch (_edge.Side)
        {
            case PhoneSide.Right:
                NativeMethods.SetCursorPos(virtualRight - 3, _returnY);
                break;
            case PhoneSide.Top:
                NativeMethods.SetCursorPos(_returnX, virtualTop + 2);
                break;
            case PhoneSide.Bottom:
                NativeMethods.SetCursorPos(_returnX, virtualBottom - 3);
                break;
            default:
                NativeMethods.SetCursorPos(virtualLeft + 2, _returnY);
                break;
        }
        Log.Write("mode: pc");
        // A calibration left some other way ends unsaved.
        if (wasCalibrating) { _calibSum = 0; CalibrationFinished?.Invoke(); }
    }

    /// <summary>
    /// Pushes the phone cursor to the side away from the PC, the opposite of EnterPhone's push. It
    /// runs when EdgeController reports a clamp at that far side.
    /// </summary>
    private void SlamFar()
    {
        switch (_edge.Side)
        {
            case PhoneSide.Right:
                _accumulator.Add(_config.Slam, 0, 0);
                break;
            case PhoneSide.Top:
                _accumulator.Add(0, -_config.Slam, 0);
                break;
            case PhoneSide.Bottom:
                _accumulator.Add(0, _config.Slam, 0);
                break;
            default:
                _accumulator.Add(-_config.Slam, 0, 0);
                break;
        }
    }

    /// <summary>
    /// Covers every monitor. Left and top can be negative, and right and bottom are one past the
    /// last pixel: a 1920 px monitor left of the primary gives left -1920 and right 1920.
    /// </summary>
    private static void GetVirtualScreen(out int left, out int top, out int right, out int bottom)
    {
        left = NativeMethods.GetSystemMetrics(76); // SM_XVIRTUALSCREEN
        top = NativeMethods.GetSystemMetrics(77); // SM_YVIRTUALSCREEN
        int width = NativeMethods.GetSystemMetrics(78); // SM_CXVIRTUALSCREEN
        int height = NativeMethods.GetSystemMetrics(79); // SM_CYVIRTUALSCREEN
        right = left + width;
        bottom = top + height;
    }

    // --------------------------------------------------------------- hooks

    private nint MouseHookProc(int nCode, nint wParam, nint lParam)
    {
        // Everything runs inside this try: an exception here skips
        // CallNextHookEx and leaves the cursor frozen, so no failure may
        // escape.
        try
        {
            // Calls with a negative nCode do not count as hook activity for Tick.
            if (nCode >= 0)
                Interlocked.Exchange(ref _lastHookTick, Environment.TickCount64);
            return MouseHookCore(nCode, wParam, lParam);
        }
        catch (Exception ex)
        {
            LogHookError("mouse hook", ex);
            return NativeMethods.CallNextHookEx(_mouseHook, nCode, wParam, lParam);
        }
    }

    /// <summary>
    /// Same structure as MouseHookProc: any exception is logged, and the event is still passed on
    /// with CallNextHookEx.
    /// </summary>
    private nint KeyboardHookProc(int nCode, nint wParam, nint lParam)
    {
        try
        {
            if (nCode >= 0)
                Interlocked.Exchange(ref _lastHookTick, Environment.TickCount64);
            return KeyboardHookCore(nCode, wParam, lParam);
        }
        catch (Exception ex)
        {
            LogHookError("keyboard hook", ex);
            return NativeMethods.CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
        }
    }

    /// <summary>Hook failures are logged, at most once every 5 s.</summary>
    private void LogHookError(string what, Exception ex)
    {
        long now = Environment.TickCount64;
        // A value of 0 means nothing has been logged yet, so the first failure is always written.
        if (_lastHookErrLog == 0 || now - _lastHookErrLog >= 5000)
        {
            _lastHookErrLog = now;
            Log.Write(what + " failed: " + ex);
        }
    }

    private nint MouseHookCore(int nCode, nint wParam, nint lParam)
    {
        // Windows requires calls with a negative nCode to be passed on untouched.
        if (nCode < 0) return NativeMethods.CallNextHookEx(_mouseHook, nCode, wParam, lParam);
        var data = Marshal.PtrToStructure<NativeMethods.MSLLHOOKSTRUCT>(lParam);
        int msg = (int)wParam;
        // In phone mode an injected vertical wheel event still scrolls the phone, and both wheel
        // kinds are swallowed. Every other injected event goes to the PC unchanged. The high word
        // of mouseData is a signed delta, hence the cast to short.
        if (!_acceptInjected && (data.flags & LLMHF_INJECTED) != 0)
        {
            if (_edge.Mode == KvmMode.Phone && (msg == WM_MOUSEWHEEL || msg == WM_MOUSEHWHEEL))
            {
                if (msg == WM_MOUSEWHEEL) AddWheel((short)(data.mouseData >> 16));
                return 1;
            }
            return NativeMethods.CallNextHookEx(_mouseHook, nCode, wParam, lParam);
        }
        if (_edge.Mode != KvmMode.Phone)
        {
            switch (msg)
            {
                case WM_MOUSEMOVE:
                    // Without a licence, touching the PC-side edge with a phone subscribed shows
                    // the throttled trial balloon instead of entering phone mode. The right and
                    // bottom tests use -1 because those bounds are exclusive.
                    if (_server.MouseSubscribers >= 1 && _pcButtons == 0 && !_canUse)
                    {
                        GetVirtualScreen(out int left, out int top, out int right, out int bottom);
                        bool atEdge = _edge.Side switch
                        {
                            PhoneSide.Right => data.pt.X >= right - 1,
                            PhoneSide.Top => data.pt.Y <= top,
                            PhoneSide.Bottom => data.pt.Y >= bottom - 1,
                            _ => data.pt.X <= left,
                        };
                        if (atEdge) NotifyTrialEnded();
                    }
                    else if (_server.MouseSubscribers >= 1 && _pcButtons == 0)
                    {
                        GetVirtualScreen(out int vl, out int vt, out int vr, out int vb);
                        // PcMoveAt decides whether this move pushes far enough past the edge. If
                        // it does, phone mode starts and the move is swallowed.
                        if (_edge.PcMoveAt(data.pt.X, data.pt.Y, vl, vt, vr, vb))
                        {
                            EnterPhone(data.pt.X, data.pt.Y);
                            return 1;
                        }
                    }
                    break;
                // Held PC buttons are tracked so that a drag never carries the pointer into phone
                // mode.
                case WM_LBUTTONDOWN: _pcButtons |= ButtonLeft; break;
                case WM_LBUTTONUP: _pcButtons &= unchecked((byte)~ButtonLeft); break;
                case WM_RBUTTONDOWN: _pcButtons |= ButtonRight; break;
                case WM_RBUTTONUP: _pcButtons &= unchecked((byte)~ButtonRight); break;
                case WM_MBUTTONDOWN: _pcButtons |= ButtonMiddle; break;
                case WM_MBUTTONUP: _pcButtons &= unchecked((byte)~ButtonMiddle); break;
            }
            return NativeMethods.CallNextHookEx(_mouseHook, nCode, wParam, lParam);
        }
        // Every mouse message that reaches this point in phone mode is swallowed at the end,
        // including the horizontal wheel and buttons not handled here.
        switch (msg)
        {
            case WM_MOUSEMOVE:
                NativeMethods.GetCursorPos(out NativeMethods.POINT cur);
                // The offset from the park point is the movement. For example, pt (965,538) with
                // park (960,540) gives dx 5 and dy -2.
                int dx = data.pt.X - _parkX;
                int dy = data.pt.Y - _parkY;
                if (_moveDiag < 12 || Math.Abs(dx) > 100 || Math.Abs(dy) > 100)
                {
                    _moveDiag++;
                    Log.Write($"move diag {_moveDiag}: pt={data.pt.X},{data.pt.Y} cur={cur.X},{cur.Y} park={_parkX},{_parkY} flags={data.flags} dx={dx} dy={dy} vx={_edge.VirtualX}");
                }
                // The cursor is re-parked only when it is actually off the park point.
                if (cur.X != _parkX || cur.Y != _parkY)
                    NativeMethods.SetCursorPos(_parkX, _parkY);
                if (dx != 0 || dy != 0)
                {
                    _accumulator.Add(dx, dy, 0);
                    if (_edge.CalibrationActive)
                    {
                        // A negative TowardsPc result means movement away from the PC; its size is
                        // added, so the sum measures travel across the phone.
                        int towards = _edge.TowardsPc(dx, dy);
                        if (towards < 0) _calibSum += -towards;
                    }
                    // The last argument tells PhoneMove whether all phone buttons are up; the
                    // return value says whether this move pushed back out to the PC.
                    bool exited = _edge.PhoneMove(dx, dy, _phoneButtons == 0);
                    // Takes and clears the "clamped at the far side" flag, so a clamp triggers at
                    // most one SlamFar.
                    bool clampedFar = _edge.TakeClampedFar();
                    if (exited)
                    {
                        Log.Write($"exit move: dx={dx} dy={dy} pt={data.pt.X},{data.pt.Y} cur={cur.X},{cur.Y} vx={_edge.VirtualX}");
                        Log.Write("leaving phone mode: pushed back to the PC edge");
                        ExitPhone();
                    }
                    else if (clampedFar && _phoneButtons == 0)
                    {
                        SlamFar();
                    }
                    _signal.Set();
                }
                break;
            // The button change is sent at once, together with any pending motion, so the press or
            // release happens at the position reached so far.
            case WM_LBUTTONDOWN: case WM_RBUTTONDOWN: case WM_MBUTTONDOWN:
                _phoneButtons |= ButtonBitFor(msg);
                _accumulator.SetButtons(_phoneButtons);
                SendPendingMotion();
                break;
            case WM_LBUTTONUP: case WM_RBUTTONUP: case WM_MBUTTONUP:
                _phoneButtons &= unchecked((byte)~ButtonBitFor(msg));
                _accumulator.SetButtons(_phoneButtons);
                SendPendingMotion();
                break;
            case WM_MOUSEWHEEL:
                // Only the vertical wheel reaches the phone.
                AddWheel((short)(data.mouseData >> 16));
                break;
        }
        return 1;
    }

    private void AddWheel(int delta)
    {
        if (_edge.Mode != KvmMode.Phone) return;
        // Returns whole notches and keeps the remainder for later events.
        int notches = _wheel.Add(delta);
        if (notches != 0)
        {
            _accumulator.Add(0, 0, notches);
            _signal.Set();
        }
    }

    private nint KeyboardHookCore(int nCode, nint wParam, nint lParam)
    {
        if (nCode < 0) return NativeMethods.CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
        var data = Marshal.PtrToStructure<NativeMethods.KBDLLHOOKSTRUCT>(lParam);
        // Injected keys go to the PC, so keystrokes synthesized by other software are not
        // forwarded to the phone.
        if (!_acceptInjected && (data.flags & LLKHF_INJECTED) != 0)
            return NativeMethods.CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
        int msg = (int)wParam;
        bool isDown = msg == WM_KEYDOWN || msg == WM_SYSKEYDOWN;
        bool isUp = msg == WM_KEYUP || msg == WM_SYSKEYUP;
        var (ctrl, alt, shift) = CurrentModifiers();
        if ((int)data.vkCode == HotkeyKey)
        {
            // The up clears the latch and falls through, so P's release still reaches the later
            // checks.
            if (isUp) _toggleHeld = false;
            else if (isDown && ctrl && alt)
            {
                if (!_toggleHeld)
                {
                    _toggleHeld = true;
                    Toggle();
                }
                return 1;
            }
        }
        // During calibration every key is swallowed: Enter saves, Esc cancels.
        if (_edge.CalibrationActive)
        {
            // Enter (13) saves and Esc (27) cancels. FinishCalibration is posted so that saving
            // the config and leaving phone mode happen after the hook returns.
            if (isDown && (data.vkCode == 13 || data.vkCode == 27))
            {
                bool save = data.vkCode == 13;
                if (_ui != null) _ui.Post(_ => FinishCalibration(save), null);
                else FinishCalibration(save);
            }
            return 1;
        }
        if (_edge.Mode == KvmMode.Phone && HandlePhoneHotkey((int)data.vkCode, isDown, isUp, ctrl, alt, shift))
            return 1;
        if (_edge.Mode != KvmMode.Phone)
            return NativeMethods.CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
        // In phone mode key presses go only to the phone; a null report means there is nothing new
        // to send.
        if (isDown)
        {
            var report = _keyboard.KeyDown((int)data.vkCode);
            if (report != null) { _queue.Enqueue((false, report)); _signal.Set(); }
            return 1;
        }
        if (isUp)
        {
            // A key release goes to the phone and is also passed on, so a key pressed on the PC
            // before entering phone mode is released there too.
            var report = _keyboard.KeyUp((int)data.vkCode);
            if (report != null) { _queue.Enqueue((false, report)); _signal.Set(); }
            return NativeMethods.CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
        }
        return NativeMethods.CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
    }

    /// <summary>
    /// Pure rule: Ctrl+V in phone mode types the PC clipboard, Ctrl+Shift+V sends Ctrl+V to the
    /// phone, and any chord with Alt, or any mode other than phone, gives None.
    /// </summary>
    public static PasteKeyAction DecidePasteKey(KvmMode mode, bool ctrl, bool shift, bool alt, int vk)
    {
        if (mode != KvmMode.Phone || vk != 0x56 || !ctrl || alt) return PasteKeyAction.None;
        return shift ? PasteKeyAction.SendCtrlVToPhone : PasteKeyAction.TypePcText;
    }

    /// <summary>
    /// In phone mode the modifiers held in the phone keyboard report count as
    /// well (HID bits: Ctrl 0x11, Shift 0x22, Alt 0x44).
    /// </summary>
    public static (bool Ctrl, bool Alt, bool Shift) DecideModifiers(KvmMode mode, byte phoneMods, bool asyncCtrl, bool asyncAlt, bool asyncShift)
    {
        // Example: phone modifier byte 0x02 with nothing held at the PC gives Shift true, because
        // 0x02 & 0x22 is nonzero.
        if (mode != KvmMode.Phone) return (asyncCtrl, asyncAlt, asyncShift);
        return (asyncCtrl || (phoneMods & 0x11) != 0,
                asyncAlt || (phoneMods & 0x44) != 0,
                asyncShift || (phoneMods & 0x22) != 0);
    }

    private (bool Ctrl, bool Alt, bool Shift) CurrentModifiers()
    {
        // The high bit of GetAsyncKeyState means the key is down at this moment.
        bool ctrl = (NativeMethods.GetAsyncKeyState(VirtualKeyControl) & 0x8000) != 0;
        bool alt = (NativeMethods.GetAsyncKeyState(VirtualKeyAlt) & 0x8000) != 0;
        bool shift = (NativeMethods.GetAsyncKeyState(VirtualKeyShift) & 0x8000) != 0;
        // Byte 0 of the phone keyboard report holds its modifier bits, as used by DecideModifiers.
        byte phoneMods = _edge.Mode == KvmMode.Phone ? _keyboard.Snapshot()[0] : (byte)0;
        return DecideModifiers(_edge.Mode, phoneMods, ctrl, alt, shift);
    }

    /// <summary>
    /// Handles the phone-mode hotkeys. A handled key DOWN is swallowed together
    /// with its UP; auto-repeated DOWNs of the same key are swallowed without
    /// acting again. Esc cancels clipboard typing and passes through.
    /// </summary>
    private bool HandlePhoneHotkey(int vk, bool isDown, bool isUp, bool ctrl, bool alt, bool shift)
    {
        if (isUp)
        {
            // Only the up of the key that fired a hotkey is swallowed; any other up passes on.
            if (vk != 0 && vk == _hotkeyVk) { _hotkeyVk = 0; return true; }
            return false;
        }
        if (!isDown) return false;
        // Esc cancels typing and then continues on, so it still reaches the phone as a normal key.
        if (vk == 0x1B)
        {
            // A physical Esc stops any clipboard typing.
            Interlocked.Increment(ref _typeGeneration);
            return false;
        }
        if (vk == _hotkeyVk) return true; // auto-repeat
        // These three keys with Ctrl and Alt send Home, Back and Recent to the phone.
        if (ctrl && alt && (vk == 0x48 || vk == 0x42 || vk == 0x52))
        {
            _hotkeyVk = vk;
            SendPhoneButton(vk switch { 0x48 => PhoneButton.Home, 0x42 => PhoneButton.Back, _ => PhoneButton.Recent });
            return true;
        }
        var pasteAction = DecidePasteKey(_edge.Mode, ctrl, shift, alt, vk);
        if (pasteAction == PasteKeyAction.TypePcText)
        {
            _hotkeyVk = vk;
            PastePcText();
            return true;
        }
        if (pasteAction == PasteKeyAction.SendCtrlVToPhone)
        {
            _hotkeyVk = vk;
            // The three Ctrl reports make one Ctrl+V press and release on the phone.
            byte[] none = Array.Empty<byte>();
            // 0x19 is the HID usage for V. The last report restores what the user still holds, so
            // those keys stay down on the phone.
            _queue.Enqueue((false, HidReports.Keyboard(KeyMap.Ctrl, none)));
            _queue.Enqueue((false, HidReports.Keyboard(KeyMap.Ctrl, new byte[] { 0x19 })));
            _queue.Enqueue((false, HidReports.Keyboard(KeyMap.Ctrl, none)));
            _queue.Enqueue((false, _keyboard.Snapshot()));
            _signal.Set();
            Log.Write("paste: Ctrl+V sent to the phone");
            return true;
        }
        return false;
    }

    private void OnSwipe(SwipeResult swipe)
    {
        // Only up, left and down swipes map to buttons; anything else is logged and dropped.
        string gesture = swipe.ToString().ToLowerInvariant();
        if (_edge.Mode != KvmMode.Phone)
        {
            if (_pcSwipeIgnoredLogs < 20)
            {
                _pcSwipeIgnoredLogs++;
                Log.Write($"swipe: ignored (not in phone mode) {gesture}");
            }
            return;
        }
        PhoneButton button;
        switch (swipe)
        {
            case SwipeResult.Up: button = PhoneButton.Home; break;
            case SwipeResult.Left: button = PhoneButton.Back; break;
            case SwipeResult.Down: button = PhoneButton.Recent; break;
            default: Log.Write($"swipe: ignored (no action for {gesture})"); return;
        }
        // Phone buttons are sent as keyboard reports, so they need a keyboard subscriber rather
        // than a mouse one.
        if (_server.KeyboardSubscribers < 1)
        {
            Log.Write($"swipe: ignored (phone keyboard not connected) {gesture}");
            return;
        }
        Log.Write($"swipe: {gesture} -> {button}");
        SendPhoneButton(button);
    }

    /// <summary>A recognized drag that was not used, e.g. started in the edge zone.</summary>
    private void OnSwipeIgnored(string reason)
    {
        if (_edge.Mode == KvmMode.Phone) Log.Write($"swipe: ignored ({reason})");
    }

    /// <summary>Tray menu: send a phone navigation button once.</summary>
    public void PhoneButtonFromMenu(PhoneButton button)
    {
        // Works in either mode, unlike the hotkeys and swipes.
        if (_server.KeyboardSubscribers < 1) { Balloon?.Invoke("Phone not connected"); return; }
        SendPhoneButton(button);
    }

    private void SendPhoneButton(PhoneButton button)
    {
        // Sends modifier alone, then modifier with the key, then modifier alone, then an empty
        // report, giving the phone a full press and release of the combination.
        var (modifier, key) = KeyMap.PhoneButtonCombo(button);
        byte[] none = Array.Empty<byte>();
        _queue.Enqueue((false, HidReports.Keyboard(modifier, none)));
        _queue.Enqueue((false, HidReports.Keyboard(modifier, new byte[] { key })));
        _queue.Enqueue((false, HidReports.Keyboard(modifier, none)));
        _queue.Enqueue((false, HidReports.Keyboard(0, none)));
        _signal.Set();
        Log.Write($"phone button: {button}");
    }

    /// <summary>Hotkey "V" while in phone mode: type the PC clipboard text.</summary>
    public void PastePcText()
    {
        // Can be called from the tray in PC mode as well as from the hotkey in phone mode.
        if (_server.KeyboardSubscribers < 1)
        {
            Log.Write("paste: phone keyboard not connected");
            Balloon?.Invoke("Phone not connected");
            return;
        }
        // Capture the mode and take the generation here: Esc pressed while the
        // clipboard is still being read cancels the typing even in PC mode.
        bool fromPhoneMode = _edge.Mode == KvmMode.Phone;
        int generation = Interlocked.Increment(ref _typeGeneration);
        var thread = new Thread(() =>
        {
            try
            {
                // Another app holds the clipboard sometimes: retry briefly.
                string text = string.Empty;
                // Up to 4 attempts, 25 ms apart. If all of them throw, the text stays empty and
                // the "no text" balloon is shown.
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    try
                    {
                        text = Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty;
                        break;
                    }
                    catch (ExternalException) { Thread.Sleep(25); }
                }
                if (text.Length == 0)
                {
                    Log.Write("paste: clipboard empty");
                    Balloon?.Invoke("No text on the PC clipboard");
                    return;
                }
                TypeText(text, generation, fromPhoneMode);
            }
            catch (Exception ex)
            {
                Log.Write("paste failed: " + ex.Message);
            }
        })
        { IsBackground = true, Name = "PhoneKvm typist" };
        // The clipboard is only readable from an STA thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }
    /// <summary>Cancelled by a new generation, Esc at the PC, or leaving
    /// phone mode while typing there.</summary>
    private bool TypingCancelled(int generation, bool fromPhoneMode)
    {
        // Checked before each character: Dispose or a newer generation cancels, and a paste
        // started in phone mode also stops when phone mode ends.
        if (_disposed || generation != Volatile.Read(ref _typeGeneration)) return true;
        if (fromPhoneMode) return _edge.Mode != KvmMode.Phone;
        // A paste started in PC mode has no hook-side Esc handling, so a physical Esc is polled
        // directly.
        return (NativeMethods.GetAsyncKeyState(0x1B) & 0x8000) != 0;
    }

    private void TypeText(string text, int generation, bool fromPhoneMode)
    {
        // Maps the whole text to keys first, then sends each one as a press and a release 6 ms
        // apart, about 12 ms per character, so 2000 characters take roughly 24 s.
        var keys = new List<(byte Modifier, byte Key)>();
        int skipped = 0;
        // For example, 2500 characters gives length 2000 and overLimit 500.
        int length = Math.Min(text.Length, MaxPasteChars);
        int overLimit = text.Length - length;
        for (int i = 0; i < length; i++)
        {
            char c = text[i];
            // A CRLF pair types one Enter, and a lone CR types Enter too.
            if (c == '\r')
            {
                if (i + 1 < length && text[i + 1] == '\n') continue;
                c = '\n';
            }
            var key = KeyMap.CharToHid(c);
            if (key.HasValue) keys.Add(key.Value);
            else
            {
                // Characters without a HID mapping are counted as skipped and shown in the
                // summary.
                skipped++;
                // A surrogate pair counts as one skipped character.
                if (char.IsHighSurrogate(c) && i + 1 < length && char.IsLowSurrogate(text[i + 1])) i++;
            }
        }
        byte[] none = Array.Empty<byte>();
        uint typed = 0;
        bool stopped = false;
        try
        {
            foreach ((byte modifier, byte key) in keys)
            {
                if (TypingCancelled(generation, fromPhoneMode)) { stopped = true; break; }
                _queue.Enqueue((false, HidReports.Keyboard(modifier, new byte[] { key })));
                _signal.Set();
                Thread.Sleep(6);
                _queue.Enqueue((false, HidReports.Keyboard(0, none)));
                _signal.Set();
                Thread.Sleep(6);
                typed++;
            }
        }
        finally
        {
            // However this ends, no key stays stuck on the phone.
            _queue.Enqueue((false, HidReports.Keyboard(0, none)));
            _signal.Set();
        }
        // The summary reports the typed count, plus the skipped and over-limit counts when they
        // are above zero.
        string summary = stopped ? $"Typing stopped after {typed} characters" : $"Typed {typed} characters on the phone";
        if (skipped > 0) summary += $", {skipped} skipped (only English letters, numbers and symbols can be typed)";
        if (overLimit > 0) summary += $", {overLimit} more over the {MaxPasteChars} character limit";
        Log.Write(stopped ? $"paste: stopped after {typed}" : $"paste: {typed} chars typed");
        Balloon?.Invoke(summary);
    }

    // ------------------------------------------------------------ sending

    private static byte ButtonBitFor(int message) => message switch
    {
        WM_LBUTTONDOWN or WM_LBUTTONUP => ButtonLeft,
        WM_RBUTTONDOWN or WM_RBUTTONUP => ButtonRight,
        WM_MBUTTONDOWN or WM_MBUTTONUP => ButtonMiddle,
        _ => 0,
    };

    /// <summary>
    /// Runs on the hook thread. It uses the current _phoneButtons rather than the taken value, so
    /// the report carries the new button state, and queueing it puts it ahead of the sender's later
    /// motion.
    /// </summary>
    private void SendPendingMotion()
    {
        if (_accumulator.TryTake(out byte buttons, out int dx, out int dy, out int wheel))
            _queue.Enqueue((true, HidReports.Mouse(_phoneButtons, dx, dy, wheel)));
        else
            // Nothing pending: send the button state alone.
            _queue.Enqueue((true, HidReports.Mouse(_phoneButtons, 0, 0, 0)));
        _signal.Set();
    }

    /// <summary>
    /// Wakes on a signal or after 200 ms to recheck _disposed. Each send blocks until it completes,
    /// and a failure is logged without ending the loop.
    /// </summary>
    private void SenderLoop()
    {
        while (!_disposed)
        {
            try
            {
                _signal.WaitOne(200);
                DrainQueue();
                // Queued reports go out before each accumulated motion report.
                for (; ; )
                {
                    // Queued reports are drained before each motion report, so button and key
                    // changes never trail motion taken after them.
                    if (!_accumulator.TryTake(out byte buttons, out int dx, out int dy, out int wheel))
                        break;
                    DrainQueue();
                    _server.NotifyMouseAsync(HidReports.Mouse(buttons, dx, dy, wheel)).GetAwaiter().GetResult();
                    Interlocked.Increment(ref _diagFrames);
                    Interlocked.Add(ref _diagSumDx, dx);
                    Interlocked.Add(ref _diagSumDy, dy);
                    // One 4 ms pause per motion report.
                    Thread.Sleep(4);
                }
            }
            catch (Exception ex)
            {
                Log.Write("sender failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Sends every queued report in FIFO order, waiting for each to finish, so press and release
    /// sequences arrive in order.
    /// </summary>
    private void DrainQueue()
    {
        while (_queue.TryDequeue(out var item))
        {
            if (item.Mouse)
                _server.NotifyMouseAsync(item.Report).GetAwaiter().GetResult();
            else
                _server.NotifyKeyboardAsync(item.Report).GetAwaiter().GetResult();
        }
    }
}
