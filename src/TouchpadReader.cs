using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PhoneKvm;

/// <summary>Reads the precision touchpad itself through raw input, for three-finger swipes, which Windows keeps
/// away from an ordinary window.
///
/// The number of fingers comes from the contacts themselves: each slot of a report is checked for its tip switch,
/// so the fingers that are really down are counted whatever order they are in.</summary>
public sealed class TouchpadReader : NativeWindow, IDisposable
{
    private const int WM_INPUT = 0x00FF;
    private const uint RID_INPUT = 0x10000003;
    private const uint RIDI_PREPARSEDDATA = 0x20000005;
    private const uint RIDEV_INPUTSINK = 0x00000100;
    private const uint RIM_TYPEHID = 0x00000002;
    /// <summary>
    /// HIDP_STATUS_SUCCESS. Every HidP call is compared against this, not against zero.
    /// </summary>
    private const uint HidpSuccess = 0x00110000;

    /// <summary>
    /// Per-device state, kept by raw input device handle. Ok stays false for a pad that could not
    /// be described, and its reports are then ignored.
    /// </summary>
    private sealed class Device
    {
        public nint Preparsed;
        public bool Ok;
        public ushort CountLink;
        public bool HasCountCap;
        public List<ushort> Slots = new();
        public double XMin, XRange, YMin, YRange;
        /// <summary>
        /// Finger count of the last finished frame. It is used to log only changes and to send the
        /// detector a single zero frame when the fingers lift.
        /// </summary>
        public int LastDown;
        // Contact slots still to go through in the report being assembled, the fingers whose tip is down, and their
        // positions summed, so a report can be turned into one sample as soon as the last slot is read.
        public int Remaining;
        public int Down;
        public double SumX, SumY;
    }

    /// <summary>
    /// An entry is stored before the device is examined, so a pad that fails is not queried again
    /// on every WM_INPUT.
    /// </summary>
    private readonly Dictionary<nint, Device> _devices = new();
    private readonly SwipeDetector _detector = new();
    /// <summary>
    /// Only the first problem in the reader's lifetime is logged, so a failure repeated on every
    /// report does not flood the log.
    /// </summary>
    private bool _loggedProblem;
    private bool _registered;
    private int _contactLogs, _rawLogs;

    public event Action<SwipeResult>? Swipe;
    public event Action<string>? Ignored;

    /// <summary>Logs the finger counts the reader sees and the first raw reports. Off in normal use.</summary>
    public bool LogContacts { get; set; }

    public TouchpadReader()
    {
        CreateHandle(new CreateParams { Parent = new(-3) });   // HWND_MESSAGE: receives input, is never shown
        var devices = new[] { new RAWINPUTDEVICE
        {
            // RIDEV_INPUTSINK delivers input while another window has the foreground, and requires
            // hwndTarget to be set.
            usUsagePage = 0x0D,   // digitiser
            usUsage = 0x05,       // touchpad
            dwFlags = RIDEV_INPUTSINK,
            hwndTarget = Handle,
        }};
        _registered = RegisterRawInputDevices(devices, 1, (uint)Marshal.SizeOf<RAWINPUTDEVICE>());
        // GetLastWin32Error is meaningful here because the import sets SetLastError.
        if (!_registered) LogOnce($"touchpad raw input registration failed: {Marshal.GetLastWin32Error()}");
    }

    /// <summary>Drops the detector's history, so a lost finger cannot become a swipe later, and lets the contact
    /// and raw report logging start over.</summary>
    public void Reset()
    {
        _detector.Reset();
        _contactLogs = _rawLogs = 0;
    }

    public void Dispose()
    {
        if (_registered)
        {
            // RIDEV_REMOVE requires hwndTarget to be zero.
            RegisterRawInputDevices(new[] { new RAWINPUTDEVICE
            {
                usUsagePage = 0x0D, usUsage = 0x05, dwFlags = 0x00000001 /* RIDEV_REMOVE */, hwndTarget = 0, },
            }, 1, (uint)Marshal.SizeOf<RAWINPUTDEVICE>());
            _registered = false;
        }
        // Preparsed buffers are allocated in GetDevice with AllocHGlobal and owned here until
        // disposal.
        foreach (var d in _devices.Values)
            if (d.Preparsed != 0) Marshal.FreeHGlobal(d.Preparsed);
        _devices.Clear();
        if (Handle != IntPtr.Zero) DestroyHandle();
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_INPUT)
        {
            try { OnRawInput(m.LParam); }
            catch (Exception e) { LogOnce($"touchpad parse failed: {e.Message}"); }
        }
        // WM_INPUT is still passed on to the default handling after it has been read.
        base.WndProc(ref m);
    }

    private void LogOnce(string text)
    {
        if (_loggedProblem) return;
        _loggedProblem = true;
        Log.Write(text);
    }

    private void OnRawInput(nint hRawInput)
    {
        // RAWINPUTHEADER is dwType and dwSize (4 bytes each) then two handles. That makes 24 bytes
        // in a 64-bit process and 16 in a 32-bit one, with hDevice at offset 8.
        uint header = (uint)(8 + 2 * IntPtr.Size);   // RAWINPUTHEADER
        uint size = 0;
        // The first call, with no buffer, only reports the size needed and returns zero on
        // success.
        if (GetRawInputData(hRawInput, RID_INPUT, 0, ref size, header) != 0 || size == 0) return;
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (GetRawInputData(hRawInput, RID_INPUT, buffer, ref size, header) == uint.MaxValue) return;
            // Mouse and keyboard input carry other types and are ignored.
            if (Marshal.ReadInt32(buffer, 0) != (int)RIM_TYPEHID) return;
            var hDevice = Marshal.ReadIntPtr(buffer, 8);
            // RAWHID follows the header: dwSizeHid, dwCount, then dwCount reports of dwSizeHid
            // bytes each.
            int sizeOfReport = Marshal.ReadInt32(buffer, (int)header);
            int count = Marshal.ReadInt32(buffer, (int)header + 4);
            // The reports must fit inside what was read, worked in long so a large count cannot
            // overflow. With a 24-byte header, 20-byte reports and count 2, size must be at least
            // 72.
            if (sizeOfReport <= 0 || count <= 0
                || (long)header + 8 + (long)sizeOfReport * count > size) return;
            var d = GetDevice(hDevice);
            if (d is null || !d.Ok) return;
            for (int i = 0; i < count; i++)
            {
                var report = buffer + (int)header + 8 + i * sizeOfReport;
                // One report can carry several contact slots, so the fingers whose tip is down are counted a slot
                // at a time and the report is turned into one sample once the last slot has been read.
                OnReport(d, report, sizeOfReport);
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    private Device? GetDevice(IntPtr hDevice)
    {
        if (_devices.TryGetValue(hDevice, out var existing)) return existing;
        var d = new Device();
        _devices[hDevice] = d;

        uint psize = 0;
        // The first call asks only for the size of the preparsed data.
        GetRawInputDeviceInfo(hDevice, RIDI_PREPARSEDDATA, 0, ref psize);
        if (psize == 0) { LogOnce("touchpad: no preparsed data (not a precision touchpad?)"); return d; }
        var pre = Marshal.AllocHGlobal((int)psize);
        if (GetRawInputDeviceInfo(hDevice, RIDI_PREPARSEDDATA, pre, ref psize) == uint.MaxValue)
        {
            Marshal.FreeHGlobal(pre);
            LogOnce("touchpad: cannot read preparsed data");
            return d;
        }
        d.Preparsed = pre;

        if (HidP_GetCaps(pre, out var caps) != HidpSuccess || caps.NumberInputValueCaps == 0)
        {
            LogOnce("touchpad: HidP_GetCaps failed (not a precision touchpad?)");
            return d;
        }
        var n = caps.NumberInputValueCaps;
        // Each HIDP_VALUE_CAPS entry is 72 bytes. The offsets read below are UsagePage 0,
        // LinkCollection 6, IsRange 12, LogicalMin 40, LogicalMax 44 and NotRange.Usage 56.
        var entryBytes = 72;                         // HIDP_VALUE_CAPS
        var valueCaps = Marshal.AllocHGlobal(entryBytes * n);
        try
        {
            // Report type 0 is input. n is updated to the number of entries actually written.
            if (HidP_GetValueCaps(0, valueCaps, ref n, pre) != HidpSuccess)
            {
                LogOnce("touchpad: HidP_GetValueCaps failed");
                return d;
            }
            // Positions are HID usage page 0x01 usage 0x30 (X) and 0x31 (Y), one entry per contact link.
            var x = new Dictionary<ushort, (int min, int max)>();
            var y = new Dictionary<ushort, (int min, int max)>();
            for (int i = 0; i < n; i++)
            {
                var entry = valueCaps + i * entryBytes;
                ushort usagePage = (ushort)Marshal.ReadInt16(entry, 0);
                ushort linkCollection = (ushort)Marshal.ReadInt16(entry, 6);
                bool isRange = Marshal.ReadByte(entry, 12) != 0;
                int min = Marshal.ReadInt32(entry, 40);
                int max = Marshal.ReadInt32(entry, 44);
                ushort usage = (ushort)Marshal.ReadInt16(entry, 56);
                // Entries that declare a range of usages are skipped, so only usages listed one by
                // one are seen.
                if (isRange) continue;
                if (usagePage == 0x0D && usage == 0x54)       // contact count
                {
                    // If several entries carry the contact count, the last one read is used.
                    d.HasCountCap = true;
                    d.CountLink = linkCollection;
                }
                else if (usagePage == 0x01 && usage == 0x30) x[linkCollection] = (min, max);
                else if (usagePage == 0x01 && usage == 0x31) y[linkCollection] = (min, max);
            }
            // A contact slot is a link collection that has both X and Y. Slots are kept in link
            // order, which is also the order they are read in a report.
            foreach (var link in x.Keys.OrderBy(k => k))
                if (y.ContainsKey(link)) d.Slots.Add(link);
            if (!d.HasCountCap || d.Slots.Count == 0)
            {
                LogOnce("touchpad: no contact count or contact positions (not a precision touchpad?)");
                return d;
            }
            // The first slot's logical range is used for every slot, and Math.Max keeps each range
            // at one or more. X 0..1000 gives XMin 0 and XRange 1000, so a raw x of 250 becomes
            // 0.25.
            var (x0, x1) = x[d.Slots[0]];
            var (y0, y1) = y[d.Slots[0]];
            d.XMin = x0; d.XRange = Math.Max(1, x1 - x0);
            d.YMin = y0; d.YRange = Math.Max(1, y1 - y0);
            d.Ok = true;
            Log.Write($"touchpad: precision touchpad found, {d.Slots.Count} contacts per report");
            Log.Write($"touchpad: range x {x0}..{x1} y {y0}..{y1}");
        }
        finally { Marshal.FreeHGlobal(valueCaps); }
        return d;
    }

    /// <summary>One contact-count report. A report can carry several contact slots, and the count says how many
    /// contacts the whole frame holds, while only some of them still have their tip down. Each slot is counted on
    /// its own, by its own tip switch, and the frame becomes one sample once its last slot has gone through
    /// (see <see cref="FinishFrame"/>).</summary>
    private void OnReport(Device d, nint report, int length)
    {
        // Reports whose contact count cannot be read are dropped without touching the frame in
        // progress.
        if (HidP_GetUsageValue(0, 0x0D, d.CountLink, 0x54, out var contactCount, d.Preparsed, report, (uint)length) != HidpSuccess) return;
        // Raw logging stops after five reports until Reset.
        if (LogContacts && _rawLogs < 5)
        {
            _rawLogs++;
            Log.Write($"touchpad raw {_rawLogs}: {DescribeReport(d, (int)contactCount, report, length)}");
        }
        // A count above zero starts the frame and discards whatever the last one left unfinished.
        if (contactCount > 0)
        {
            // The count is capped at 10 slots. A pad with 5 slots per report and 7 fingers down
            // sends count 7 with five slots, then count 0 with the other two, and the frame
            // finishes after the second report.
            d.Remaining = (int)Math.Min(contactCount, 10u);
            d.Down = 0;
            d.SumX = 0;
            d.SumY = 0;
        }
        // Remaining at zero with a zero count means no frame is open. LastDown makes repeated
        // zero-count reports feed the detector only one empty frame.
        if (d.Remaining <= 0)
        {
            // A count of zero by itself is the last event of a finger going up; there are no slots to count.
            if (contactCount == 0 && d.LastDown != 0) FinishFrame(d, 0, 0, 0);
            return;
        }
        // A report never holds more slots than the pad declared; the rest of the frame's contacts
        // come in the following reports.
        int slotsThisEvent = Math.Min(d.Remaining, d.Slots.Count);
        for (int i = 0; i < slotsThisEvent; i++)
        {
            var link = d.Slots[i];
            // A slot whose tip is up, or whose position cannot be read, is not counted as a
            // finger.
            if (!TipDown(d, link, report, length)) continue;
            if (HidP_GetUsageValue(0, 0x01, link, 0x30, out var x, d.Preparsed, report, (uint)length) != HidpSuccess
                || HidP_GetUsageValue(0, 0x01, link, 0x31, out var y, d.Preparsed, report, (uint)length) != HidpSuccess)
            {
                LogOnce("touchpad: cannot read contact position");
                continue;
            }
            d.Down++;
            d.SumX += SwipeDetector.Normalise(x, d.XMin, d.XRange);
            d.SumY += SwipeDetector.Normalise(y, d.YMin, d.YRange);
        }
        d.Remaining -= slotsThisEvent;
        // The frame is not complete yet, so this waits for the next report.
        if (d.Remaining > 0) return;
        // The sample position is the average of the fingers down: two at x 0.4 and 0.6 give 0.5.
        // With none down, both are 0.
        var cx = d.Down > 0 ? d.SumX / d.Down : 0;
        var cy = d.Down > 0 ? d.SumY / d.Down : 0;
        FinishFrame(d, d.Down, cx, cy);
    }

    private void FinishFrame(Device d, int down, double cx, double cy)
    {
        // Contact counts are logged only when they change, at most 20 times until Reset.
        if (down != d.LastDown)
        {
            d.LastDown = down;
            if (LogContacts && _contactLogs < 20) { _contactLogs++; Log.Write($"touchpad: contacts={down}"); }
        }
        // TickCount64 is in milliseconds, the unit of the detector's gap limit.
        var result = _detector.Feed(down, cx, cy, Environment.TickCount64);
        if (result != SwipeResult.None) { Swipe?.Invoke(result); return; }
        // TakeReason clears the reason, so each ignored gesture is reported once.
        var ignored = _detector.TakeReason();
        if (ignored.Length > 0) Ignored?.Invoke(ignored);
    }

    /// <summary>Every contact slot of a report, with its tip flag and position, for reading back what the pad
    /// actually sent when swipes are not being detected. Only used when contact logging is on.</summary>
    private static string DescribeReport(Device d, int contactCount, IntPtr report, int length)
    {
        var sb = new System.Text.StringBuilder($"contactCount={contactCount}");
        foreach (var link in d.Slots)
        {
            bool tip = TipDown(d, link, report, length);
            HidP_GetUsageValue(0, 0x01, link, 0x30, out var x, d.Preparsed, report, (uint)length);
            HidP_GetUsageValue(0, 0x01, link, 0x31, out var y, d.Preparsed, report, (uint)length);
            sb.Append($" [link {link} tip={(tip ? 1 : 0)} x={x} y={y}]");
        }
        return sb.ToString();
    }

    private static bool TipDown(Device d, ushort link, nint report, int length)
    {
        // Up to 16 usages per slot. If the slot has more, the call does not return success and the
        // tip counts as up.
        var codes = new ushort[16];
        uint count = (uint)codes.Length;
        if (HidP_GetUsages(0, 0x0D, link, codes, ref count, d.Preparsed, report, (uint)length) != HidpSuccess) return false;
        for (int i = 0; i < count; i++)
            if (codes[i] == 0x42) return true;             // tip switch
        return false;
    }

    /// <summary>
    /// Laid out to match HIDP_CAPS: five ushorts, 17 reserved, then ten counts, 64 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct HIDP_CAPS
    {
        public ushort Usage, UsagePage, InputReportByteLength, OutputReportByteLength, FeatureReportByteLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)] public ushort[] Reserved;
        public ushort NumberLinkCollectionNodes;
        public ushort NumberInputButtonCaps, NumberInputValueCaps, NumberInputDataIndices;
        public ushort NumberOutputButtonCaps, NumberOutputValueCaps, NumberOutputDataIndices;
        public ushort NumberFeatureButtonCaps, NumberFeatureValueCaps, NumberFeatureDataIndices;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterRawInputDevices([In] RAWINPUTDEVICE[] devices, uint count, uint size);
    [DllImport("user32.dll")]
    private static extern uint GetRawInputData(nint hRawInput, uint command, nint data, ref uint size, uint headerSize);
    [DllImport("user32.dll")]
    private static extern uint GetRawInputDeviceInfo(nint hDevice, uint command, nint data, ref uint size);
    [DllImport("hid.dll")]
    private static extern uint HidP_GetCaps(nint preparsed, out HIDP_CAPS caps);
    [DllImport("hid.dll")]
    private static extern uint HidP_GetValueCaps(int reportType, nint valueCaps, ref ushort length, nint preparsed);
    [DllImport("hid.dll")]
    private static extern uint HidP_GetUsageValue(int reportType, ushort usagePage, ushort linkCollection,
        ushort usage, out uint value, nint preparsed, nint report, uint reportLength);
    [DllImport("hid.dll")]
    private static extern uint HidP_GetUsages(int reportType, ushort usagePage, ushort linkCollection,
        [Out] ushort[] usageList, ref uint usageLength, nint preparsed, nint report, uint reportLength);

    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTDEVICE
    {
        public ushort usUsagePage, usUsage;
        public uint dwFlags;
        public nint hwndTarget;
    }
}
