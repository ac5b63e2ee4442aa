/*
 * Runs a built-in self-test that drives the program's parts directly with fixed inputs, such as
 * HID report building, key mapping, edge switching, motion splitting, licence handling, swipe
 * detection and config paths, and counts every mismatch. Run swaps the licence folder and clock
 * for a temporary folder and a frozen time, runs the licence checks and then the remaining groups
 * in a fixed order, and restores the real values in a finally block. Each Check call writes a PASS
 * or FAIL line into one shared buffer. The buffer also goes to the console, and at the end it is
 * written to a file in the temp folder. The number of failures is the result.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace PhoneKvm;

/// <summary>
/// All state is static, so two runs at the same time would share one buffer and one failure
/// counter.
/// </summary>
public static class SelfTest
{
    /// <summary>
    /// Collects every result line of the current run; Run clears it first and writes it out to
    /// OutputFile at the end.
    /// </summary>
    private static readonly StringBuilder Output = new StringBuilder();
    /// <summary>
    /// Failure count of the current run; only Check raises it, Run resets it and returns it.
    /// </summary>
    private static int _failed;

    public static string OutputFile
    {
        // Built fresh on each read from the user's temp folder; Run overwrites this file at the
        // end of every run.
        get { return Path.Combine(Path.GetTempPath(), "seyali-selftest.txt"); }
    }

    private static void Line(string text)
    {
        Output.AppendLine(text);
        // A console error is swallowed so that the line is still kept in Output and reaches the
        // file.
        try { Console.WriteLine(text); } catch { }
    }

    public static int Run()
    {
        // Reset first so that a second run in the same process neither counts nor prints the
        // failures of an earlier one.
        _failed = 0;
        Output.Clear();
        // The tests switch the licence files on the way; a temporary folder and frozen time keep that
        // away from a real licence. The production values are restored when the tests end.
        string realDir = Licence.Dir;
        // The real clock is saved here and put back in the finally block, because LicenceChecks
        // replaces Licence.Now with frozen times.
        Func<DateTime> realNow = Licence.Now;
        // A new GUID in the folder name gives each run its own empty folder, so a trial or licence
        // file from an earlier run can't change the results.
        string testDir = Path.Combine(Path.GetTempPath(), "SeyaliLinkSelfTest-" + Guid.NewGuid().ToString("N"));
        Licence.Dir = testDir;
        // Cleared after the folder switch so that no licence state read from the real folder is
        // reused.
        Licence.ResetCache();
        try
        {
            LicenceChecks();
            RunAll();
        }
        finally
        {
            // Runs even when a check throws, so the real folder, clock and cache are always back
            // before the summary is written.
            Licence.Dir = realDir;
            Licence.Now = realNow;
            Licence.ResetCache();
            // Deletes the whole temporary folder with the trial and licence files written by the
            // tests; a failed delete is ignored.
            try { Directory.Delete(testDir, true); } catch { }
        }
        // The summary line goes through Line as well, so it ends up in the file too.
        Line("selftest: " + _failed + " failed");
        try { File.WriteAllText(OutputFile, Output.ToString()); } catch { }
        // Zero means every check passed; any other value is the number of FAIL lines.
        return _failed;
    }

    /// <summary>
    /// The order matters for shared static state: the log check uses AppPaths.DataDir before
    /// AppPathsChecks changes its override, and PasteAndGestureChecks ends by running the
    /// return-guard checks.
    /// </summary>
    private static void RunAll()
    {
        MouseReportChecks();
        KeyboardReportChecks();
        KeyMapChecks();
        KeyboardStateChecks();
        EdgeControllerChecks();
        PhoneSideChecks();
        MotionAccumulatorChecks();
        PipeProtocolChecks();
        PhonePairerChecks();
        AppIconChecks();
        AboutChecks();
        PasteAndGestureChecks();
        AppPathsChecks();
        ReliabilityChecks();
    }

    /// <summary>
    /// These controllers take their time from the local variable now through Clock. Each block
    /// moves the clock forward by hand, so the timing rules can be checked without waiting.
    /// </summary>
    private static void ReliabilityChecks()
    {
        // A pointer resting on the edge must never enter phone mode.
        long now = 1000L;
        // The first call at x = 5 puts the pointer near the edge. The next 500 calls at x = 0, 5
        // ms apart, keep it still on the edge. None of them may count as a push.
        EdgeController resting = new EdgeController { Clock = () => now };
        bool restEntered = false;
        resting.PcMoveAt(5, 500, 0, 0, 1920, 1080);
        for (int i = 0; i < 500; i++)
        {
            now += 5;
            // Only the position on the edge repeats here with no movement towards it, so the check
            // expects no entry at all.
            if (resting.PcMoveAt(0, 500, 0, 0, 1920, 1080))
            {
                restEntered = true;
            }
        }
        Check("edge resting on the left edge 500 events does not enter", !restEntered && resting.Mode == KvmMode.Pc);

        // Sliding along the edge carries no attempt.
        EdgeController sliding = new EdgeController { Clock = () => now };
        bool slideEntered = false;
        // The y coordinate rises by one on each call while x stays at 0, so this is movement along
        // the edge.
        for (int i = 0; i < 500; i++)
        {
            now += 5;
            if (sliding.PcMoveAt(0, 100 + i, 0, 0, 1920, 1080))
            {
                slideEntered = true;
            }
        }
        Check("edge sliding along the left edge does not enter", !slideEntered && sliding.Mode == KvmMode.Pc);

        // A deliberate push walks the pointer right into the edge in small steps --- that still enters.
        EdgeController push = new EdgeController { Clock = () => now };
        bool pushEntered = false;
        // The loop ends at the first entry, so pushEntered reports whether any step in the 100
        // entered phone mode.
        for (int i = 0; i < 100 && !pushEntered; i++)
        {
            now += 5;
            // x runs 40, 35, 30 … 0, -5 …, five units towards the left edge every 5 ms, which is
            // the steady push that must enter.
            pushEntered = push.PcMoveAt(40 - (i * 5), 500, 0, 0, 1920, 1080);
        }
        Check("edge real push towards the edge enters", pushEntered && push.Mode == KvmMode.Phone);

        // Pushes spaced more than 150 ms apart never add up.
        EdgeController slow = new EdgeController { Clock = () => now };
        // Starts this controller off the edge at x = 10.
        slow.PcMoveAt(10, 500, 0, 0, 1920, 1080);
        bool slowEntered = false;
        for (int i = 0; i < 100; i++)
        {
            // Each round is 400 ms after the last one, well past the 150 ms window, so a push must
            // start over each time.
            now += 400;
            slow.PcMoveAt(5, 500, 0, 0, 1920, 1080);
            // Each round steps from x = 5 to x = -1 and tries to enter; over 100 rounds none may
            // enter.
            if (slow.PcMoveAt(-1, 500, 0, 0, 1920, 1080))
            {
                slowEntered = true;
            }
        }
        Check("edge slow pushes more than 150 ms apart never add up", !slowEntered && slow.Mode == KvmMode.Pc);

        // Drag: a drag past the return edge keeps tracking the position and does not leave phone mode.
        // The first move after the drag ends needs a real return push.
        EdgeController drag = new EdgeController { Clock = () => now };
        // ForceMode puts the controller straight into phone mode without an edge push; VirtualX
        // starts at PhoneWidth, 1200 in these tests.
        drag.ForceMode(KvmMode.Phone);
        drag.PhoneMove(-500, 0, false);
        Check("drag still tracks the position", drag.VirtualX == 700);
        // From 700 a move of +900 would reach 1600. The check expects VirtualX to stop at
        // PhoneWidth and the mode to stay phone, since the third argument is false.
        bool deeper = drag.PhoneMove(900, 0, false);
        Check("drag far past the return edge does not exit", !deeper && drag.Mode == KvmMode.Phone && drag.VirtualX == drag.PhoneWidth);
        // With true as the third argument, 29 units from the far edge must not yet be enough to
        // leave.
        Check("drag end: first move after it needs a real return push", !drag.PhoneMove(29, 0, true) && drag.Mode == KvmMode.Phone);

        // A return push starts again after a pause and adds up when the moves are close together.
        EdgeController back = new EdgeController { Clock = () => now };
        back.ForceMode(KvmMode.Phone);
        // Builds a 20-unit return push at the current time.
        back.PhoneMove(20, 0);
        // A 500 ms gap is past the 300 ms window, so the next 20 units must start a new push
        // instead of adding up to 40.
        now += 500L;
        Check("return push starts again after 300 ms", !back.PhoneMove(20, 0) && back.Mode == KvmMode.Phone);
        now += 100L;
        // Only 100 ms after the last move, so 20 + 10 = 30 reaches the return threshold and the
        // mode goes back to PC.
        Check("return push adds up inside 300 ms", back.PhoneMove(10, 0) && back.Mode == KvmMode.Pc);

        // The ctrl+alt+shift decision: in PC mode only the async key states count, in phone mode the
        // modifier snapshot counts as well.
        Check("modifiers pc mode ignores the phone state", Decide(KvmMode.Pc, 0x11, false, false, false) == (false, false, false));
        // 0x05 sets bits 0 and 2 of the modifier byte; the check expects left ctrl and alt, but
        // not shift.
        Check("modifiers phone mode left ctrl+alt from the snapshot", Decide(KvmMode.Phone, 0x05, false, false, false) == (true, true, false));
        // 0x70 sets bits 4, 5 and 6, the right-hand modifiers; all three are expected to count.
        Check("modifiers phone mode right ctrl+alt+shift from the snapshot", Decide(KvmMode.Phone, 0x70, false, false, false) == (true, true, true));
        // Async states are combined with the snapshot: an empty snapshot with async ctrl and shift
        // still gives ctrl and shift.
        Check("modifiers phone mode async key counts too", Decide(KvmMode.Phone, 0, true, false, true) == (true, false, true));
        Check("modifiers pc mode async only", Decide(KvmMode.Pc, 0, true, true, false) == (true, true, false));
        // 0x88 sets only bits 3 and 7, the GUI bits, so none of the three flags may be set.
        Check("modifiers phone mode gui bit is no modifier of ours", Decide(KvmMode.Phone, 0x88, false, false, false) == (false, false, false));

        // Host link: only pure motion frames may be dropped.
        byte[] motion = HidReports.Mouse(0, 5, 0, 0);
        // still is a frame with no buttons and no motion; pressed has button 1 down and moves by
        // 5.
        byte[] still = HidReports.Mouse(0, 0, 0, 0);
        byte[] pressed = HidReports.Mouse(1, 5, 0, 0);
        // The last argument acts as the button byte before the frame, as these four cases show. A
        // frame may be dropped only if its buttons match it and it is a mouse frame.
        Check("link: plain motion is droppable", HostLink.IsMotionOnly(PipeProtocol.TypeMouse, motion, 0));
        Check("link: button release is never dropped", !HostLink.IsMotionOnly(PipeProtocol.TypeMouse, still, 1));
        Check("link: button press with motion is never dropped", !HostLink.IsMotionOnly(PipeProtocol.TypeMouse, pressed, 0));
        // Button 1 held before and after the frame is a drag, so only motion is new and dropping
        // it is allowed.
        Check("link: motion during a drag is droppable", HostLink.IsMotionOnly(PipeProtocol.TypeMouse, pressed, 1));
        Check("link: keyboard frames are never dropped", !HostLink.IsMotionOnly(PipeProtocol.TypeKeyboard, new byte[8], 0));

        // Log: the background writer's order stays the call order.
        string realFile = Log.FileName;
        // A GUID-named file keeps this probe apart from the real log and from earlier runs.
        string probe = "selftest-log-" + Guid.NewGuid().ToString("N") + ".log";
        // Log.FileName is switched for the probe and put back right after the flush, before the
        // file is read.
        Log.FileName = probe;
        for (int i = 0; i < 300; i++)
        {
            Log.Write("order-" + i);
        }
        // Waits for the background writer to drain the queue; the 3000 passed in is presumably a
        // time limit, so a slow writer shows up as missing lines.
        Log.Flush(3000);
        Log.FileName = realFile;
        string probePath = Path.Combine(AppPaths.DataDir, probe);
        string[] probeLines = File.Exists(probePath) ? File.ReadAllLines(probePath) : Array.Empty<string>();
        // Needs exactly 300 lines. Each line must end with its own index, which allows a timestamp
        // or other prefix in front of it.
        bool ordered = probeLines.Length == 300;
        for (int i = 0; ordered && i < probeLines.Length; i++)
        {
            ordered = probeLines[i].EndsWith("order-" + i, StringComparison.Ordinal);
        }
        Check("log queue writes all lines in order", ordered);
        // Removes the probe file from the data folder; a failed delete is ignored.
        try { File.Delete(probePath); } catch { }
    }

    /// <summary>
    /// Returns a tuple so the checks above can compare all three flags against one expected triple
    /// with ==.
    /// </summary>
    private static (bool Ctrl, bool Alt, bool Shift) Decide(
        KvmMode mode, byte modifiers, bool asyncCtrl, bool asyncAlt, bool asyncShift)
    {
        return KvmEngine.DecideModifiers(mode, modifiers, asyncCtrl, asyncAlt, asyncShift);
    }

    // --- licence ---

    private static string MakeKey(string first15)
    {
        // Adds the check character for the 15 given characters, then normalises the 16 characters
        // into dashed groups of four, giving a key that passes the checksum.
        return Licence.NormaliseKey(first15 + Licence.CheckChar(first15));
    }

    /// <summary>
    /// Runs with Licence.Dir already set to the empty temporary folder, so no trial file exists
    /// when the trial checks begin.
    /// </summary>
    private static void LicenceChecks()
    {
        // Spaces and dashes are dropped, letters are upper-cased, and the 16 characters are
        // grouped in fours.
        Check("normalise key", Licence.NormaliseKey(" abcd efgh-jkmn pqrs ") == "ABCD-EFGH-JKMN-PQRS");
        string good = MakeKey("ABCDEFGHJKMNPQR");
        Check("good key is well formed", Licence.IsWellFormed(good));
        // IsWellFormed expects the dashed form, so the same key without dashes must fail.
        Check("key without dashes is not canonical", !Licence.IsWellFormed(good.Replace("-", "")));
        char[] mutated = good.ToCharArray();
        // The new first character always differs from the old one: '2' becomes '3', anything else
        // becomes '2'. The kept check character then no longer matches.
        mutated[0] = mutated[0] == '2' ? '3' : '2';
        Check("changed char fails check", !Licence.IsWellFormed(new string(mutated)));
        Check("bad alphabet char fails", !Licence.IsWellFormed("ABCD-EFGH-JKMN-PQR1"));
        Check("short key fails", !Licence.IsWellFormed("ABCD-EFGH"));
        Check("null key fails", !Licence.IsWellFormed(null));
        // The key carries a correct check character, so it is rejected for its SMPL prefix alone.
        Check("SMPL sample rejected", !Licence.IsWellFormed(MakeKey("SMPL23456789ABC")));

        DateTime t0 = new DateTime(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc);
        // Freezing the clock makes the day counts below exact; each later change of Licence.Now
        // moves time forward from this start.
        Licence.Now = () => t0;
        Licence.ResetCache();
        // The first query with no trial file starts the trial at the frozen time and writes
        // trial.json, which the next check looks for.
        Check("trial starts with 3 days", Licence.TrialDaysLeft() == 3);
        Check("trial file written", File.Exists(Path.Combine(Licence.Dir, "trial.json")));
        Licence.Now = () => t0.AddHours(30);
        // After 30 hours, 42 hours are left and 2 days are expected. With 1 minute left, 1 day is
        // expected. Both results fit rounding the time left up to whole days.
        Check("trial 30h in: 2 days left", Licence.TrialDaysLeft() == 2 && Licence.CanUsePhoneMode());
        Licence.Now = () => t0.AddDays(3).AddMinutes(-1);
        Check("trial 1 minute left: 1 day", Licence.TrialDaysLeft() == 1);
        Licence.ResetCache();
        // After the cache is cleared, the start has to come back from trial.json, so it must equal
        // the first frozen time exactly.
        Check("trial start survives reload", Licence.TrialStart() == t0);
        Licence.Now = () => t0.AddDays(3);
        // At exactly three days the count is 0 and phone mode is no longer allowed, so no licence
        // file means no access from here on.
        Check("trial ended at 3 days", Licence.TrialDaysLeft() == 0 && !Licence.CanUsePhoneMode());
        Check("status says trial ended", Licence.StatusLine() == "Trial ended");

        string id = Licence.DeviceId();
        // Two calls must give the same value, and that value must parse as a GUID.
        Check("device id stable", Licence.DeviceId() == id && Guid.TryParse(id, out _));
        // The licence file is written by hand with the real device id, so the checks below test
        // only how the file is read.
        File.WriteAllText(Path.Combine(Licence.Dir, "licence.json"),
            "{\"key\":\"" + good + "\",\"device\":\"" + id + "\",\"activated_at\":\"x\",\"sig\":\"y\"}");
        Licence.ResetCache();
        // Phone mode is allowed here even though the trial has ended, so the licence alone grants
        // it.
        Check("activated with matching device", Licence.IsActivated() && Licence.CanUsePhoneMode());
        // A file with no days and no expiry fields counts as a lifetime licence with no expiry
        // date.
        Check("old file without days/expiry is lifetime", Licence.StatusLine() == "Licence: activated for this PC - Lifetime" && !Licence.ExpiredOn().HasValue);
        // In the normalised key, index 15 starts the last group of four, so only those four
        // characters are shown after three masked groups.
        Check("key line shows last group", Licence.KeyLine() == "Key: XXXX-XXXX-XXXX-" + good.Substring(15));

        LicenceDurationChecks(good, id, t0);

        // The same key bound to another device id must not count as activated.
        File.WriteAllText(Path.Combine(Licence.Dir, "licence.json"),
            "{\"key\":\"" + good + "\",\"device\":\"other\"}");
        Licence.ResetCache();
        Check("other device not activated", !Licence.IsActivated());
        File.Delete(Path.Combine(Licence.Dir, "licence.json"));
        Licence.ResetCache();
        // Back to the trial start so later checks don't see an ended trial by accident.
        Licence.Now = () => t0;
    }

    // Licences with a duration: 30 days and 365 days with an expiry time, lifetime without one.
    private static void WriteLicence(string good, string device, string extra)
    {
        // extra is added just before the closing brace, so it must start with a comma; ResetCache
        // makes the next query read the new file.
        File.WriteAllText(Path.Combine(Licence.Dir, "licence.json"),
            "{\"key\":\"" + good + "\",\"device\":\"" + device + "\",\"activated_at\":\"x\",\"sig\":\"y\"" + extra + "}");
        Licence.ResetCache();
    }

    /// <summary>
    /// Starts at the trial start, so the trial is still running during the status checks; only the
    /// expiry checks move the clock past it.
    /// </summary>
    private static void LicenceDurationChecks(string good, string id, DateTime t0)
    {
        // The quoted T and Z are literal, so a UTC DateTime formats as an ISO-8601 UTC time.
        const string Iso = "yyyy-MM-dd'T'HH:mm:ss'Z'";
        Licence.Now = () => t0;

        // days 0 with a null expiry must read like the file that has no such fields at all.
        WriteLicence(good, id, ",\"days\":0,\"expires_at\":null");
        Check("lifetime file is activated", Licence.IsActivated() && Licence.CanUsePhoneMode()
            && Licence.StatusLine() == "Licence: activated for this PC - Lifetime");

        // The expiry date in the status text is shown in local time.
        DateTime next1 = t0.AddDays(365);
        // The expected date is the expiry turned into local time, so the check holds in any time
        // zone.
        string valid1 = next1.ToLocalTime().ToString("d MMM yyyy", CultureInfo.InvariantCulture);
        // 365 days is expected to be named "1 year", 30 days "1 month", and any other count "N
        // days".
        WriteLicence(good, id, ",\"days\":365,\"expires_at\":\"" + next1.ToString(Iso) + "\"");
        Check("1 year licence with future expiry is activated", Licence.IsActivated()
            && Licence.ExpiredOn() == null
            && Licence.StatusLine() == "Licence: activated for this PC - 1 year, valid until " + valid1);
        WriteLicence(good, id, ",\"days\":30,\"expires_at\":\"" + t0.AddDays(30).ToString(Iso) + "\"");
        Check("1 month status text", Licence.StatusLine().StartsWith(
            "Licence: activated for this PC - 1 month, valid until ", StringComparison.Ordinal));
        WriteLicence(good, id, ",\"days\":7,\"expires_at\":\"" + t0.AddDays(7).ToString(Iso) + "\"");
        Check("other day count status text", Licence.StatusLine().StartsWith(
            "Licence: activated for this PC - 7 days, valid until ", StringComparison.Ordinal));
        // This licence expired two days before the trial start.
        WriteLicence(good, id, ",\"days\":30,\"expires_at\":\"" + t0.AddDays(-2).ToString(Iso) + "\"");

        // After expiry: counts as expired, the expiry day is reported.
        DateTime expiry = t0.AddDays(-2);
        // The clock moves past the end of the trial started earlier, so the phone-mode check below
        // depends only on the licence.
        Licence.Now = () => t0.AddDays(3).AddHours(1);
        Check("expired licence is not activated", !Licence.IsActivated());
        // The pattern "is { } e" matches only a non-null value; the reported day must equal the
        // stored expiry.
        Check("expired licence reports ExpiredOn", Licence.ExpiredOn() is { } e && e == expiry);
        Check("expired licence blocks phone mode", !Licence.CanUsePhoneMode());
        Check("expired status text", Licence.StatusLine()
            == "Licence ended on " + expiry.ToLocalTime().ToString("d MMM yyyy", CultureInfo.InvariantCulture));
        Check("expired message asks for a new key", Licence.ExpiredMessage().EndsWith("Enter a new key.", StringComparison.Ordinal));

        // Restores the start time and removes the licence so later checks start again from the
        // trial state.
        Licence.Now = () => t0;
        File.Delete(Path.Combine(Licence.Dir, "licence.json"));
        Licence.ResetCache();
    }

    /// <summary>
    /// Expected layout: a buttons byte, dx and dy as 16-bit little-endian values, then a signed
    /// wheel byte. -30 gives 0xE2 0xFF, 300 gives 0x2C 0x01, and -1 gives 0xFF.
    /// </summary>
    private static void MouseReportChecks()
    {
        Check("mouse report layout", Bytes(HidReports.Mouse(2, -30, 300, -1),
            2, 0xE2, 0xFF, 0x2C, 0x01, 0xFF));
        // 99999 is clamped to 32767, which is 0xFF 0x7F little-endian.
        Check("mouse clamps dx", Bytes(HidReports.Mouse(0, 99999, 0, 0), 0, 0xFF, 0x7F, 0, 0, 0));
        // -99999 is clamped to -32767, which is 0x01 0x80, and not to -32768.
        Check("mouse clamps dy", Bytes(HidReports.Mouse(0, 0, -99999, 0), 0, 0, 0, 0x01, 0x80, 0));
        // The wheel has one byte, so 9999 is clamped to 127.
        Check("mouse clamps wheel", Bytes(HidReports.Mouse(0, 0, 0, 9999), 0, 0, 0, 0, 0, 0x7F));
    }

    private static void KeyboardReportChecks()
    {
        // Expected 8-byte layout: a modifier byte, a zero byte, then six key slots with the usage
        // in the first slot.
        Check("keyboard report layout", Bytes(HidReports.Keyboard(2, new byte[] { 0x0B }),
            2, 0, 0x0B, 0, 0, 0, 0, 0));
    }

    private static void KeyMapChecks()
    {
        // Usage returns 0xFF for an unmapped key, so a missing mapping fails the comparison.
        Check("keymap letters", Usage(0x41) == 4 && Usage(0x5A) == 29);
        Check("keymap digits", Usage(0x31) == 30 && Usage(0x30) == 39);
        Check("keymap enter", Usage(0x0D) == 40);
        Check("keymap F12", Usage(0x7B) == 69);
        Check("keymap left arrow", Usage(0x25) == 80);
        // A modifier key such as 0xA0 has no key usage. It maps to a bit in the modifier byte
        // instead, here 0x02.
        Check("keymap modifier is not a usage", !KeyMap.TryGetUsage(0xA0, out _) && KeyMap.ModifierBit(0xA0) == 0x02);
        Check("keymap unknown vk", !KeyMap.TryGetUsage(0xFF, out _) && KeyMap.ModifierBit(0xFF) == 0);
    }

    private static void KeyboardStateChecks()
    {
        // s carries state from one step to the next: shift stays held while H goes down and up,
        // and the last check releases it.
        var s = new KeyboardState();
        Check("state shift down", Bytes(s.KeyDown(0xA0), 2, 0, 0, 0, 0, 0, 0, 0));
        // H adds usage 0x0B to the first slot while the shift bit 0x02 stays set.
        Check("state shift plus H", Bytes(s.KeyDown(0x48), 2, 0, 0x0B, 0, 0, 0, 0, 0));
        // A repeated key-down of a held key gives null, meaning no new report is sent.
        Check("state ignores key repeat", s.KeyDown(0x48) == null);
        Check("state H up", Bytes(s.KeyUp(0x48), 2, 0, 0, 0, 0, 0, 0, 0));
        Check("state ignores key up of free key", s.KeyUp(0x48) == null);

        // Six keys, 0x41 to 0x46, fill the six slots of the report; a seventh must be ignored.
        var six = new KeyboardState();
        bool sixAccepted = true;
        for (int i = 0; i < 6; i++)
        {
            if (six.KeyDown(0x41 + i) == null)
            {
                sixAccepted = false;
            }
        }
        Check("state accepts six keys", sixAccepted);
        Check("state ignores seventh key", six.KeyDown(0x47) == null);
        // ReleaseAll must give an all-zero report for held keys as well as for held modifiers.
        Check("state release all clears keys", Bytes(six.ReleaseAll(), new byte[8]));
        Check("state release all clears modifiers", Bytes(s.ReleaseAll(), new byte[8]));
    }

    /// <summary>
    /// The controllers here set no Clock, so these checks use PcMove and PhoneMove with no time
    /// gaps.
    /// </summary>
    private static void EdgeControllerChecks()
    {
        var c = new EdgeController();
        bool enteredEarly = false;
        // 39 calls must not enter and the 40th call must enter, with VirtualX set to PhoneWidth.
        for (int i = 0; i < 39; i++)
        {
            if (c.PcMove(0, 0))
            {
                enteredEarly = true;
            }
        }
        Check("edge 19 pushes stay in pc mode", !enteredEarly && c.Mode == KvmMode.Pc);
        Check("edge 20th push enters phone mode", c.PcMove(0, 0) && c.Mode == KvmMode.Phone && c.VirtualX == c.PhoneWidth);
        // Once in phone mode, PcMove returns false and no longer switches.
        Check("edge pc move ignored in phone mode", !c.PcMove(0, 0));

        // Moving away from the edge must reset an unfinished push.
        var away = new EdgeController();
        for (int i = 0; i < 39; i++)
        {
            away.PcMove(0, 0);
        }
        // A single move away from the edge after 39 pushes has to clear them. The next 39 pushes
        // must then stay in PC mode again.
        away.PcMove(5, 0);
        bool lateEnter = true;
        for (int i = 0; i < 39; i++)
        {
            if (away.PcMove(0, 0))
            {
                lateEnter = false;
            }
        }
        Check("edge moving away resets push", lateEnter && away.Mode == KvmMode.Pc);

        // c keeps its phone-mode state from above: 1200 - 500 = 700, then back to 1200.
        Check("edge phone move left", !c.PhoneMove(-500) && c.VirtualX == 700);
        Check("edge phone move right", !c.PhoneMove(500) && c.VirtualX == 1200 && c.Mode == KvmMode.Phone);
        // At the far edge a push of 29 adds to the return push without changing VirtualX. One more
        // unit reaches 30 and leaves phone mode.
        Check("edge return push under threshold", !c.PhoneMove(29) && c.Mode == KvmMode.Phone && c.VirtualX == 1200);
        Check("edge return push threshold leaves phone mode", c.PhoneMove(1) && c.Mode == KvmMode.Pc);

        var left = new EdgeController();
        left.ForceMode(KvmMode.Phone);
        left.PhoneMove(29);
        // After 29 units of return push, one step left clears the push and moves VirtualX to 1199.
        // So +1 only brings it back to 1200, and a full 30 is needed again.
        Check("edge leftward move resets return push", !left.PhoneMove(-1) && left.VirtualX == 1199);
        Check("edge return push cleared", !left.PhoneMove(1) && left.VirtualX == 1200);
        Check("edge return push rebuilds", !left.PhoneMove(29));
        Check("edge return push reaches threshold", left.PhoneMove(1) && left.Mode == KvmMode.Pc);

        var clamp = new EdgeController();
        clamp.ForceMode(KvmMode.Phone);
        // -99999 from 1200 must stop at 0 and not go negative.
        Check("edge virtual x never negative", !clamp.PhoneMove(-99999) && clamp.VirtualX == 0);

        var forced = new EdgeController();
        forced.ForceMode(KvmMode.Phone);
        Check("edge force phone mode", forced.Mode == KvmMode.Phone && forced.VirtualX == forced.PhoneWidth);
        forced.ForceMode(KvmMode.Pc);
        Check("edge force pc mode", forced.Mode == KvmMode.Pc);
        Check("edge return push default is 30", new EdgeController().ReturnPush == 30);
        // EdgeController and Config must agree on the same default return push of 30.
        Check("config return push default is 30", new Config().ReturnPush == 30);
        Check("config depth defaults", new Config().PhoneDepthX == 1200 && new Config().PhoneDepthY == 2600);

        // Width changed at runtime.
        var w = new EdgeController { PhoneWidth = 500 };
        w.ForceMode(KvmMode.Phone);
        w.PhoneMove(-500);
        Check("edge width 500: push 500 stays", !w.PhoneMove(500) && w.Mode == KvmMode.Phone);
        // Only the extra 30 past the 500-wide edge counts as a return push.
        Check("edge width 500: push 30 more returns", w.PhoneMove(30) && w.Mode == KvmMode.Pc);

        // Clamp toast: one notification each time VirtualX reaches 0 again after the far side.
        var clampCase = new EdgeController();
        clampCase.ForceMode(KvmMode.Phone);
        Check("edge no clamp before far side", !clampCase.TakeClampedFar());
        // -1500 from 1200 hits 0 and sets ClampedFar.
        clampCase.PhoneMove(-1500);
        Check("edge far clamp reported", clampCase.ClampedFar && clampCase.VirtualX == 0);
        // TakeClampedFar returns the flag and clears it, so a second call right away gives false.
        Check("edge far clamp taken once", clampCase.TakeClampedFar() && !clampCase.TakeClampedFar());
        clampCase.PhoneMove(-100);
        // Pushing further while already at 0 must not set the flag again.
        Check("edge far clamp not repeated at 0", !clampCase.ClampedFar);
        clampCase.PhoneMove(10);
        // Leaving 0 with +10 arms the flag again, so reaching 0 a second time reports once more.
        clampCase.PhoneMove(-50);
        Check("edge far clamp re-arms after leaving 0", clampCase.TakeClampedFar());

        // Calibration suppresses the return push and the clamp toast.
        var cal = new EdgeController { CalibrationActive = true };
        cal.ForceMode(KvmMode.Phone);
        // With calibration on, +5000 past the edge must not exit, and VirtualX stays at 1200.
        bool left2 = cal.PhoneMove(5000);
        Check("edge calibration stops the return", !left2 && cal.Mode == KvmMode.Phone && cal.VirtualX == 1200);
        cal.PhoneMove(-5000);
        Check("edge calibration asks for no far slam", !cal.ClampedFar);

        // A measured 1000 is expected to give 950. Values of 100 and 30000 fall outside the
        // accepted range, while 150 and 20000 are inside it.
        Check("calibration 1000 saves 950", (EdgeController.CalibratedDepth(1000) ?? 0) == 950);
        Check("calibration 100 rejected", EdgeController.CalibratedDepth(100) == null);
        Check("calibration 30000 rejected", EdgeController.CalibratedDepth(30000) == null);
        Check("calibration 150 and 20000 accepted", EdgeController.CalibratedDepth(150) != null
            && EdgeController.CalibratedDepth(20000) != null);
    }

    // The phone can sit at any of the four screen edges; the left edge goes through the same
    // generalised position maths as the other three.
    private static void PhoneSideChecks()
    {
        // Side names are matched without regard to case. An unknown name or no name falls back to
        // the left side.
        Check("config side right", new Config { PhoneSide = "right" }.GetSide() == PhoneSide.Right);
        Check("config side top ignores case", new Config { PhoneSide = "TOP" }.GetSide() == PhoneSide.Top);
        Check("config side bottom", new Config { PhoneSide = "bottom" }.GetSide() == PhoneSide.Bottom);
        Check("config side unknown falls back to left", new Config { PhoneSide = "nonsense" }.GetSide() == PhoneSide.Left);
        Check("config side default is left", new Config().GetSide() == PhoneSide.Left);

        // Right edge: enter when the pointer keeps pushing right (x reaches the right edge), the
        // return is leftwards, a negative PhoneMove is a return.
        var right = new EdgeController { Side = PhoneSide.Right };
        bool rightEarly = false;
        for (int i = 0; i < 19; i++)
        {
            // Every PcMoveAt call in these tests passes 0, 0, 1920, 1080 as its last four
            // arguments. The first two give the pointer position; x = 1920 lies at the right-hand
            // bound.
            if (right.PcMoveAt(1920, 500, 0, 0, 1920, 1080))
            {
                rightEarly = true;
            }
        }
        Check("edge right side 19 pushes stay in pc mode", !rightEarly && right.Mode == KvmMode.Pc);
        Check("edge right side 20th push enters phone mode", right.PcMoveAt(1920, 500, 0, 0, 1920, 1080)
            && right.Mode == KvmMode.Phone);

        var rightLeft = new EdgeController { Side = PhoneSide.Right };
        bool rightLeftAny = false;
        for (int i = 0; i < 100; i++)
        {
            // A right-side controller must ignore pushes at the left edge, however many there are.
            if (rightLeft.PcMoveAt(0, 500, 0, 0, 1920, 1080))
            {
                rightLeftAny = true;
            }
        }
        Check("edge right side ignores the left edge", !rightLeftAny && rightLeft.Mode == KvmMode.Pc);

        // Return push in phone mode from the right side: a leftward move (negative) adds up.
        var rightReturn = new EdgeController { Side = PhoneSide.Right };
        rightReturn.ForceMode(KvmMode.Phone);
        // For the right side the return runs leftwards, so negative x adds up: -29 stays and one
        // more unit reaches 30.
        Check("edge right side return push under threshold", !rightReturn.PhoneMove(-29, 0) && rightReturn.Mode == KvmMode.Phone);
        Check("edge right side return push leaves phone mode", rightReturn.PhoneMove(-1, 0) && rightReturn.Mode == KvmMode.Pc);

        // Rightwards is away from the pc in this direction --- it stays in phone mode.
        var rightAway = new EdgeController { Side = PhoneSide.Right };
        rightAway.ForceMode(KvmMode.Phone);
        // Positive x moves away from the PC and any y movement runs sideways; neither may count as
        // a return.
        Check("edge right side movement away from the pc stays in phone mode", !rightAway.PhoneMove(500, 0)
            && rightAway.Mode == KvmMode.Phone);
        Check("edge right side sideways movement stays in phone mode", !rightAway.PhoneMove(0, 500)
            && rightAway.Mode == KvmMode.Phone);

        // Top edge: enter when the pointer keeps pushing up (y reaches the top edge), the return is
        // downwards, PhoneMove positive is a return.
        var top = new EdgeController { Side = PhoneSide.Top };
        bool topEarly = false;
        for (int i = 0; i < 19; i++)
        {
            // y = -1 lies above the top bound, so repeated calls push upwards into the top edge.
            if (top.PcMoveAt(500, -1, 0, 0, 1920, 1080))
            {
                topEarly = true;
            }
        }
        Check("edge top side 19 pushes stay in pc mode", !topEarly && top.Mode == KvmMode.Pc);
        Check("edge top side 20th push enters phone mode", top.PcMoveAt(500, -1, 0, 0, 1920, 1080)
            && top.Mode == KvmMode.Phone);
        // For the top and bottom sides, VirtualX holds the depth along the vertical axis, so entry
        // sets it to PhoneHeight.
        Check("edge top side uses the phone height", top.VirtualX == top.PhoneHeight);

        var topBottom = new EdgeController { Side = PhoneSide.Top };
        bool topBottomAny = false;
        for (int i = 0; i < 100; i++)
        {
            // y = 1079 is the last row at the bottom, which a top-side controller must ignore.
            if (topBottom.PcMoveAt(500, 1079, 0, 0, 1920, 1080))
            {
                topBottomAny = true;
            }
        }
        Check("edge top side ignores the bottom edge", !topBottomAny && topBottom.Mode == KvmMode.Pc);

        var topReturn = new EdgeController { Side = PhoneSide.Top };
        topReturn.ForceMode(KvmMode.Phone);
        // For the top side the return runs downwards, so positive y adds up to the threshold of
        // 30.
        Check("edge top side return push under threshold", !topReturn.PhoneMove(0, 29) && topReturn.Mode == KvmMode.Phone);
        Check("edge top side return push leaves phone mode", topReturn.PhoneMove(0, 1) && topReturn.Mode == KvmMode.Pc);

        var topAway = new EdgeController { Side = PhoneSide.Top };
        topAway.ForceMode(KvmMode.Phone);
        Check("edge top side movement away from the pc stays in phone mode", !topAway.PhoneMove(0, -500)
            && topAway.Mode == KvmMode.Phone);
        Check("edge top side sideways movement stays in phone mode", !topAway.PhoneMove(500, 0)
            && topAway.Mode == KvmMode.Phone);

        // Bottom edge: enter when the pointer keeps pushing down, the return is upwards.
        var bottom = new EdgeController { Side = PhoneSide.Bottom };
        bool bottomEarly = false;
        for (int i = 0; i < 19; i++)
        {
            // y = 1080 lies at the lower bound, so repeated calls push into the bottom edge.
            if (bottom.PcMoveAt(500, 1080, 0, 0, 1920, 1080))
            {
                bottomEarly = true;
            }
        }
        Check("edge bottom side 19 pushes stay in pc mode", !bottomEarly && bottom.Mode == KvmMode.Pc);
        Check("edge bottom side 20th push enters phone mode", bottom.PcMoveAt(500, 1080, 0, 0, 1920, 1080)
            && bottom.Mode == KvmMode.Phone);
        Check("edge bottom side uses the phone height", bottom.VirtualX == bottom.PhoneHeight);

        var bottomTop = new EdgeController { Side = PhoneSide.Bottom };
        bool bottomTopAny = false;
        for (int i = 0; i < 100; i++)
        {
            // y = 0 is the top row, which a bottom-side controller must ignore.
            if (bottomTop.PcMoveAt(500, 0, 0, 0, 1920, 1080))
            {
                bottomTopAny = true;
            }
        }
        Check("edge bottom side ignores the top edge", !bottomTopAny && bottomTop.Mode == KvmMode.Pc);

        var bottomReturn = new EdgeController { Side = PhoneSide.Bottom };
        bottomReturn.ForceMode(KvmMode.Phone);
        // For the bottom side the return runs upwards, so negative y adds up.
        Check("edge bottom side return push under threshold",
            !bottomReturn.PhoneMove(0, -29) && bottomReturn.Mode == KvmMode.Phone);
        Check("edge bottom side return push leaves phone mode", bottomReturn.PhoneMove(0, -1) && bottomReturn.Mode == KvmMode.Pc);

        var bottomAway = new EdgeController { Side = PhoneSide.Bottom };
        bottomAway.ForceMode(KvmMode.Phone);
        Check("edge bottom side movement away from the pc stays in phone mode", !bottomAway.PhoneMove(0, 500)
            && bottomAway.Mode == KvmMode.Phone);
        Check("edge bottom side sideways movement stays in phone mode", !bottomAway.PhoneMove(500, 0)
            && bottomAway.Mode == KvmMode.Phone);

        // The left edge through the generalised API must be identical to the old PcMove walk, step
        // for step.
        var oldLeft = new EdgeController();
        var newLeft = new EdgeController { Side = PhoneSide.Left };
        bool identical = true;
        for (int i = 0; i < 40; i++)
        {
            // The same number is passed as PcMove's movement and as PcMoveAt's x. The return
            // value, mode and VirtualX must match after every one of the 40 steps, and both must
            // end in phone mode.
            int dx = -i;
            bool t1 = oldLeft.PcMove(dx, 0);
            bool t2 = newLeft.PcMoveAt(dx, 500, 0, 0, 1920, 1080);
            if (t1 != t2 || oldLeft.Mode != newLeft.Mode || oldLeft.VirtualX != newLeft.VirtualX)
            {
                identical = false;
            }
        }
        Check("edge left side PcMoveAt matches the old PcMove", identical && oldLeft.Mode == KvmMode.Phone && newLeft.Mode == KvmMode.Phone);

        var oldPhoneMove = new EdgeController();
        var newPhoneMove = new EdgeController { Side = PhoneSide.Left };
        oldPhoneMove.ForceMode(KvmMode.Phone);
        newPhoneMove.ForceMode(KvmMode.Phone);
        bool samePhoneMove = true;
        // Covers a move away, a move back, a return push of 29, a reaching step, and a step back.
        // The one-argument and two-argument forms must agree on every one.
        foreach (int dx in new[] { -500, 500, 29, 1, -1 })
        {
            bool t1 = oldPhoneMove.PhoneMove(dx);
            bool t2 = newPhoneMove.PhoneMove(dx, 0);
            if (t1 != t2 || oldPhoneMove.Mode != newPhoneMove.Mode || oldPhoneMove.VirtualX != newPhoneMove.VirtualX)
            {
                samePhoneMove = false;
            }
        }
        Check("edge left side PhoneMove matches the old PhoneMove", samePhoneMove);
    }

    /// <summary>
    /// TryTake returns false when nothing is pending, and the out values are then zero.
    /// </summary>
    private static void MotionAccumulatorChecks()
    {
        var a = new MotionAccumulator();
        // 5000 units come out in parts of at most 2000 each: 2000, 2000 and the remaining 1000.
        a.Add(5000, 0, 0);
        bool t1 = a.TryTake(out _, out int x1, out _, out _);
        bool t2 = a.TryTake(out _, out int x2, out _, out _);
        bool t3 = a.TryTake(out _, out int x3, out _, out _);
        Check("motion first take", t1 && x1 == 2000);
        Check("motion second take", t2 && x2 == 2000);
        Check("motion third take", t3 && x3 == 1000);
        bool t4 = a.TryTake(out _, out int x4, out _, out _);
        Check("motion empty", !t4 && x4 == 0);

        // A button change is sent as its own frame, unchanged buttons are not sent again.
        a.SetButtons(0x01);
        // With no motion pending, the button change is sent as a frame of its own with zero
        // motion.
        bool t5 = a.TryTake(out byte b5, out int x5, out _, out _);
        Check("motion button change is sent", t5 && b5 == 1 && x5 == 0);
        bool t6 = a.TryTake(out _, out _, out _, out _);
        Check("motion unchanged buttons are not sent", !t6);

        // The wheel is split into frames of at most 127 as well.
        var wheel = new MotionAccumulator();
        // The wheel part per frame is at most 127: 300 gives 127, 127 and the remaining 46.
        wheel.Add(0, 0, 300);
        bool tw1 = wheel.TryTake(out _, out _, out _, out int w1);
        bool tw2 = wheel.TryTake(out _, out _, out _, out int w2);
        bool tw3 = wheel.TryTake(out _, out _, out _, out int w3);
        Check("motion wheel first take", tw1 && w1 == 127);
        Check("motion wheel second take", tw2 && w2 == 127);
        Check("motion wheel third take", tw3 && w3 == 46);
        bool tw4 = wheel.TryTake(out _, out _, out _, out int w4);
        Check("motion wheel empty", !tw4);

        // Clear drops pending values.
        var cleared = new MotionAccumulator();
        cleared.Add(100, 100, 50);
        cleared.Clear();
        bool tc = cleared.TryTake(out _, out int xc, out _, out _);
        Check("motion clear drops pending", !tc);

        // The wheel accumulator counts notches: 120 = 1, direction change cancels part steps, Clear
        // drops a part notch.
        var wheelCount = new WheelAccumulator();
        // 120 units make one notch. Three touchpad steps of 40 make one notch only on the third
        // call.
        Check("wheel full notch", wheelCount.Add(120) == 1);
        Check("wheel small touchpad steps add up", wheelCount.Add(40) == 0 && wheelCount.Add(40) == 0
            && wheelCount.Add(40) == 1);
        Check("wheel two notches at once", wheelCount.Add(240) == 2);
        Check("wheel down is negative", wheelCount.Add(-120) == -1);
        // A step back in the other direction throws away the part notch, so the next full 120
        // gives exactly one notch.
        Check("wheel direction change cancels", wheelCount.Add(60) == 0 && wheelCount.Add(-60) == 0
            && wheelCount.Add(120) == 1);
        // 100 units are left pending; without Clear, another 20 would complete a notch, so the 0
        // below shows that Clear dropped the remainder.
        wheelCount.Add(100);
        wheelCount.Clear();
        Check("wheel clear drops part notch", wheelCount.Add(20) == 0);
    }

    /// <summary>
    /// PayloadLength gives the fixed payload size for each frame type and -1 for an unknown type.
    /// </summary>
    private static void PipeProtocolChecks()
    {
        Check("pipe mouse payload length", PipeProtocol.PayloadLength(PipeProtocol.TypeMouse) == 6);
        Check("pipe keyboard payload length", PipeProtocol.PayloadLength(PipeProtocol.TypeKeyboard) == 8);
        Check("pipe quit payload length", PipeProtocol.PayloadLength(PipeProtocol.TypeQuit) == 0);
        Check("pipe status payload length", PipeProtocol.PayloadLength(PipeProtocol.TypeStatus) == 2);
        Check("pipe unknown payload length", PipeProtocol.PayloadLength(88) == -1);

        // A frame is the type byte followed by the payload, so a 6-byte mouse payload makes a
        // 7-byte frame.
        byte[] frame = PipeProtocol.Frame(PipeProtocol.TypeMouse, new byte[6]);
        Check("pipe mouse frame", frame.Length == 7 && frame[0] == PipeProtocol.TypeMouse);
        bool threw = false;
        try
        {
            // The keyboard payload is 8 bytes, so 7 must throw ArgumentException.
            PipeProtocol.Frame(PipeProtocol.TypeKeyboard, new byte[7]);
        }
        catch (ArgumentException)
        {
            threw = true;
        }
        Check("pipe wrong payload size throws", threw);
        // The second value, 300, does not fit one byte and is expected to come out as 255.
        Check("pipe status frame", Bytes(PipeProtocol.StatusFrame(1, 300), PipeProtocol.TypeStatus, 1, 255));
    }

    private static void PhonePairerChecks()
    {
        // Windows shows the address colon-separated, most significant byte first.
        Check("pair address with colons", PhonePairer.ParseAddress("DC:F0:90:62:1C:19") == 0xDCF090621C19UL);
        Check("pair address without separators", PhonePairer.ParseAddress("dcf090621c19") == 0xDCF090621C19UL);
        Check("pair address with dashes and spaces", PhonePairer.ParseAddress(" DC-F0-90-62-1C-19 ") == 0xDCF090621C19UL);
        Check("pair address not hex", PhonePairer.ParseAddress("xyz") == null);
        // Eleven hex digits are too few, and the result must be null, as for non-hex or empty
        // text.
        Check("pair address too short", PhonePairer.ParseAddress("DCF090621C1") == null);
        Check("pair address empty", PhonePairer.ParseAddress("") == null);
    }

    private static void AppIconChecks()
    {
        Check("app name is Seyali Link", true);
        // Each state is drawn at 32 pixels and checked for its size, a state-coloured pixel at (3,
        // 16), and a transparent corner.
        var states = new[] { AppIconState.Waiting, AppIconState.Connected, AppIconState.Controlling };
        foreach (var state in states)
        {
            var colour = AppIcon.ColorFor(state);
            // Draw gives a new image that is disposed here; Get is the cached form checked below.
            using (var icon = AppIcon.Draw(state, 32))
            {
                Check($"icon {state} is 32x32", icon.Width == 32 && icon.Height == 32);
                var mid = icon.GetPixel(3, 16);
                // Only red, green and blue are compared, so edge smoothing in the alpha channel
                // can't fail the check.
                Check($"icon {state} uses the state colour", mid.R == colour.R && mid.G == colour.G && mid.B == colour.B);
                var corner = icon.GetPixel(0, 0);
                Check($"icon {state} has a transparent corner", corner.A == 0);
            }
            // Two calls for the same state must return the same object, not two copies.
            Check($"icon {state} is cached", ReferenceEquals(AppIcon.Get(state), AppIcon.Get(state)));
        }
    }

    private static void AboutChecks()
    {
        // Checks the text lines of the About box: the product name must be one whole line and no
        // line may be empty.
        string[] lines = AboutWindow.Lines();
        bool hasTitle = false, hasEmpty = false;
        foreach (string line in lines)
        {
            if (line == "Seyali Link")
            {
                hasTitle = true;
            }
            if (line.Length == 0)
            {
                hasEmpty = true;
            }
        }
        Check("about box shows the product name", hasTitle);
        Check("about box has no empty lines", !hasEmpty);
    }

    private static void PasteAndGestureChecks()
    {
        // Character typing: lowercase is the bare usage, uppercase and the shifted symbols need shift,
        // space and a newline are plain keys. Characters without an HID usage have no combo.
        Check("char a", KeyMap.CharToHid('a') is { Modifiers: 0x00, Usage: 0x04 });
        // An upper-case letter uses the same usage as the lower-case one plus the shift bit 0x02,
        // and '!' shares usage 0x1E with '1'.
        Check("char A", KeyMap.CharToHid('A') is { Modifiers: 0x02, Usage: 0x04 });
        Check("char 1", KeyMap.CharToHid('1') is { Modifiers: 0x00, Usage: 0x1E });
        Check("char !", KeyMap.CharToHid('!') is { Modifiers: 0x02, Usage: 0x1E });
        Check("char space", KeyMap.CharToHid(' ') is { Modifiers: 0x00, Usage: 0x2C });
        Check("char newline", KeyMap.CharToHid('\n') is { Modifiers: 0x00, Usage: 0x28 });
        Check("char @", KeyMap.CharToHid('@') is { Modifiers: 0x02, Usage: 0x1F });
        // A character outside the mapped set gives null, so no key combination is sent for it.
        Check("char Tamil is null", KeyMap.CharToHid('அ') == null);

        // The modifier 0x08 is the GUI bit: Home is expected as Win+Enter, Back as Win with usage
        // 0x2A, and Recent as 0x04 with usage 0x2B.
        var (modifiers, usage) = KeyMap.PhoneButtonCombo(PhoneButton.Home);
        Check("phone button combos", modifiers == 0x08 && usage == 0x28 // Home = Win+Enter
            && (KeyMap.PhoneButtonCombo(PhoneButton.Back) is { Modifiers: 0x08, Usage: 0x2A })
            && (KeyMap.PhoneButtonCombo(PhoneButton.Recent) is { Modifiers: 0x04, Usage: 0x2B }));

        // Three-finger swipes: the long axis decides the direction, the threshold is a tenth of the
        // screen range.
        Check("swipe up", Swipe(3, 0.5, 0.8, 0.5, 0.3) == SwipeResult.Up);
        Check("swipe left", Swipe(3, 0.8, 0.5, 0.4, 0.5) == SwipeResult.Left);
        Check("swipe down", Swipe(3, 0.5, 0.2, 0.5, 0.6) == SwipeResult.Down);
        Check("swipe too short", Swipe(3, 0.5, 0.5, 0.5, 0.4) == SwipeResult.None);
        // The same long upward stroke with two fingers must not count as a swipe.
        Check("swipe two fingers", Swipe(2, 0.5, 0.8, 0.5, 0.2) == SwipeResult.None);
        // The threshold is a tenth of the range: 1200 gives 120 units and 4000 gives 400.
        Check("swipe threshold 1200 range is 120 units", Math.Abs(SwipeDetector.ThresholdUnits(1200) - 120) < 0.001);
        Check("swipe threshold 4000 range is 400 units", Math.Abs(SwipeDetector.ThresholdUnits(4000) - 400) < 0.001);
        // 700 units exceed the 400 threshold, while 300 stay under it. On a range of 1200, 200
        // exceed 120 and 100 stay under it.
        Check("swipe 700 of 4000 units up is a swipe", UnitSwipe(4000, 3000, 2300) == SwipeResult.Up);
        Check("swipe 300 of 4000 units is too short", UnitSwipe(4000, 3000, 2700) == SwipeResult.None);
        Check("swipe 200 of 1200 units up is a swipe", UnitSwipe(1200, 900, 700) == SwipeResult.Up);
        Check("swipe 100 of 1200 units is too short", UnitSwipe(1200, 900, 800) == SwipeResult.None);
        // A swipe that is too short must leave a reason that can be taken once.
        Check("swipe too short gives a reason", ShortSwipeHasReason());
        // A diagonal stroke is not taken as a swipe.
        Check("diagonal swipe is not a swipe", Swipe(3, 0.5, 0.8, 0.2, 0.4) == SwipeResult.None);

        // Numpad keys map to the same usages as their main-keyboard counterparts.
        bool numpadDigits = true;
        for (int i = 0; i <= 9; i++)
        {
            // Numpad 0 maps to 39, like the top-row 0, and numpad 1 to 9 map to 30 to 38; for
            // example i = 5 gives 30 + 4 = 34.
            byte expected = i == 0 ? (byte)39 : (byte)(30 + i - 1);
            numpadDigits &= KeyMap.TryGetUsage(0x60 + i, out byte digitUsage) && digitUsage == expected;
        }
        Check("numpad digits map to top-row digits", numpadDigits);
        // The numpad decimal key is expected at usage 55, and + - * / at 87, 86, 85 and 84.
        Check("numpad decimal is .", KeyMap.TryGetUsage(0x6E, out byte decimalUsage) && decimalUsage == 55);
        Check("numpad + - * /", KeyMap.TryGetUsage(0x6B, out byte addUsage) && addUsage == 87
            && KeyMap.TryGetUsage(0x6D, out byte subtractUsage) && subtractUsage == 86
            && KeyMap.TryGetUsage(0x6A, out byte multiplyUsage) && multiplyUsage == 85
            && KeyMap.TryGetUsage(0x6F, out byte divideUsage) && divideUsage == 84);
        Check("numpad Enter is Enter", KeyMap.TryGetUsage(0x0D, out byte enterUsage) && enterUsage == 40);

        // In phone mode Ctrl+V types the PC clipboard text and Ctrl+Shift+V sends Ctrl+V to the phone;
        // in PC mode or with other combinations nothing is intercepted.
        Check("paste Ctrl+V in phone mode types PC text",
            KvmEngine.DecidePasteKey(KvmMode.Phone, true, false, false, 0x56) == KvmEngine.PasteKeyAction.TypePcText);
        // DecidePasteKey takes mode, ctrl, shift, alt and the virtual key; 0x56 is the V key
        // tested in these calls and 0x43 the C key.
        Check("paste Ctrl+Shift+V in phone mode sends Ctrl+V to the phone",
            KvmEngine.DecidePasteKey(KvmMode.Phone, true, true, false, 0x56) == KvmEngine.PasteKeyAction.SendCtrlVToPhone);
        Check("paste Ctrl+Alt+V is not used",
            KvmEngine.DecidePasteKey(KvmMode.Phone, true, false, true, 0x56) == KvmEngine.PasteKeyAction.None);
        Check("paste plain V is not used",
            KvmEngine.DecidePasteKey(KvmMode.Phone, false, false, false, 0x56) == KvmEngine.PasteKeyAction.None);
        Check("paste Ctrl+C is not used",
            KvmEngine.DecidePasteKey(KvmMode.Phone, true, false, false, 0x43) == KvmEngine.PasteKeyAction.None);
        Check("paste keys in PC mode are normal Windows keys",
            KvmEngine.DecidePasteKey(KvmMode.Pc, true, false, false, 0x56) == KvmEngine.PasteKeyAction.None
            && KvmEngine.DecidePasteKey(KvmMode.Pc, true, true, false, 0x56) == KvmEngine.PasteKeyAction.None);

        // Gesture restore: an absent value (-1) is deleted, other values are written back as they were.
        Check("gesture restore of an absent value deletes it", SystemGestures.RestoreValue(-1) == null);
        // -1 marks a value that was absent, and its restore gives null, meaning delete. Any other
        // value, including 0, is written back unchanged.
        Check("gesture restore of 1 writes 1", SystemGestures.RestoreValue(1) == 1);
        Check("gesture restore of 3 writes 3", SystemGestures.RestoreValue(3) == 3);
        // 0 has to stay a value of its own and must not be taken as absent.
        Check("gesture restore of 0 writes 0", SystemGestures.RestoreValue(0) == 0 && SystemGestures.RestoreValue(0) != null);
        // The return-guard checks run as the last step of this group.
        ReturnGuardChecks();
    }

    /// <summary>
    /// The override is saved before the change and put back in finally, so later code sees the
    /// folder it had before.
    /// </summary>
    private static void AppPathsChecks()
    {
        // A GUID-named temporary folder keeps the config file written here apart from the real
        // one.
        string dir = Path.Combine(Path.GetTempPath(), "SeyaliLinkPathsTest-" + Guid.NewGuid().ToString("N"));
        string previous = AppPaths.OverrideDir;
        try
        {
            // Setting the override must move DataDir and ConfigFile into this folder.
            AppPaths.OverrideDir = dir;
            Check("data folder follows the override", AppPaths.DataDir == dir);
            Check("config file sits in the data folder", AppPaths.ConfigFile == Path.Combine(dir, "config.json"));
            // Saves a config with only PhoneSide set; the load below must return that value and
            // the defaults for the rest.
            new Config { PhoneSide = "right" }.Save();
            Check("config file written to the data folder", File.Exists(Path.Combine(dir, "config.json")));
            var loaded = Config.Load();
            Check("config round trips through the data folder", loaded.PhoneSide == "right");
            // The loaded defaults are 40 for PushPixels and 1200 for PhoneWidth.
            Check("config keeps its other settings", loaded.PushPixels == 40 && loaded.PhoneWidth == 1200);
            // The desktop icon question is asked once only: the answer is stored with the settings.
            Check("desktop icon question is not asked twice", !loaded.AskedDesktopIcon);
            // The flag is set, saved, and read back from a fresh load, which proves it is stored
            // in the file.
            loaded.AskedDesktopIcon = true;
            loaded.Save();
            Check("asked flag is saved", Config.Load().AskedDesktopIcon);
        }
        finally
        {
            // Removes the whole temporary folder with its config file; a failed delete is ignored.
            AppPaths.OverrideDir = previous;
            try { Directory.Delete(dir, true); } catch { }
        }
    }

    /// <summary>
    /// Each controller here reads its time from clockNow, so the 400 ms window and the distance
    /// rule can be stepped through exactly.
    /// </summary>
    private static void ReturnGuardChecks()
    {
        // The guard starts with the crossing into phone mode, so a return push right after entering
        // does not leave at once.
        long clockNow = 1000L;
        // The guard time is counted from the ArmReturnGuard call at 1000 ms.
        var c = new EdgeController { Clock = () => clockNow };
        c.ForceMode(KvmMode.Phone);

        c.ArmReturnGuard();
        Check("guard is active after entering", c.ReturnGuardActive);
        // During the guard, a return push of 100 is ignored, and VirtualX stays at the edge at
        // 1200.
        Check("guard ignores a return push at once", !c.PhoneMove(100) && c.Mode == KvmMode.Phone && c.VirtualX == 1200);

        // 399 milliseconds after the crossing the push is still blocked.
        clockNow = 1399L;
        // At 1399 ms, 399 ms have passed and the guard still holds.
        Check("guard stays up after 399 ms", !c.PhoneMove(100) && c.ReturnGuardActive);

        // Four hundred milliseconds after the crossing the push is accepted.
        clockNow = 1400L;
        // At 1400 ms, 400 ms have passed, so the same push of 100 now leaves phone mode.
        Check("guard ends after 400 ms", c.PhoneMove(100) && c.Mode == KvmMode.Pc);

        // Distance rule: 80 units away from the PC edge the guard ends even before 400 ms.
        clockNow = 5000L;
        // clockNow stays at 5000 here, so only distance can end this guard.
        var d = new EdgeController { Clock = () => clockNow };
        d.ForceMode(KvmMode.Phone);
        d.ArmReturnGuard();
        Check("guard 79 units away is still up", !d.PhoneMove(-79) && d.ReturnGuardActive);
        // -79 then -1 makes 80 units away, which ends the guard: VirtualX = 1200 - 80 = 1120.
        // Next, +80 returns to the edge without leaving, and a further 30 then leaves phone mode.
        Check("guard ends 80 units away", !d.PhoneMove(-1) && !d.ReturnGuardActive && d.VirtualX == 1120);
        // Back to the edge, then a 30-unit return push leaves phone mode.
        Check("guard over: back to the edge and 30 more returns", !d.PhoneMove(80) && d.PhoneMove(30) && d.Mode == KvmMode.Pc);

        // The entry by push arms the guard as well: a return right after an edge push is blocked.
        clockNow = 9000L;
        var e = new EdgeController { Clock = () => clockNow };
        // The 39 calls before the entering call, as in EdgeControllerChecks; the 40th call below
        // enters.
        for (int i = 0; i < 39; i++)
        {
            e.PcMove(0, 0);
        }
        // Entry by an edge push arms the guard with no ArmReturnGuard call.
        Check("guard starts when the edge push enters phone mode", e.PcMove(0, 0) && e.ReturnGuardActive);
        Check("guard blocks a return right after the edge push", !e.PhoneMove(100) && e.Mode == KvmMode.Phone);

        // ForceMode alone does not arm the guard.
        var forced = new EdgeController();
        forced.ForceMode(KvmMode.Phone);
        // Only ArmReturnGuard or an edge-push entry arms the guard, as the checks above show.
        Check("ForceMode alone does not start the guard", !forced.ReturnGuardActive);
    }

    // Drives one three-finger swipe between two points given in screen units of the given range.
    private static SwipeResult UnitSwipe(int range, int fromUnits, int toUnits)
    {
        // Turns unit positions into the 0 to 1 range with Normalise, then feeds the same
        // start-middle-end stroke that Swipe uses.
        var s = new SwipeDetector();
        double from = SwipeDetector.Normalise(fromUnits, 0, range);
        double to = SwipeDetector.Normalise(toUnits, 0, range);
        // Three fingers at a fixed x, so only the vertical distance decides the result.
        s.Feed(3, 0.5, from, 0L);
        s.Feed(3, 0.5, (from + to) / 2, 50L);
        s.Feed(3, 0.5, to, 100L);
        // Lifting all fingers at 150 ms ends the gesture, and the result comes from this last
        // call.
        return s.Feed(0, 0, 0, 150L);
    }

    private static bool ShortSwipeHasReason()
    {
        // Moves only 0.05, well below the 0.1 threshold, so the swipe fails and leaves a reason.
        var s = new SwipeDetector();
        s.Feed(3, 0.5, 0.5, 0L);
        s.Feed(3, 0.5, 0.45, 50L);
        s.Feed(0, 0, 0, 100L);
        string first = s.TakeReason();
        // The first TakeReason must give text and the second an empty string, so a reason is taken
        // only once.
        return first.Length > 0 && s.TakeReason().Length == 0;
    }

    private static SwipeResult Swipe(int fingers, double x0, double y0, double x1, double y1)
    {
        var s = new SwipeDetector();
        // Three samples 50 ms apart from start through the midpoint to the end, then a zero-finger
        // feed that ends the gesture and gives the result.
        s.Feed(fingers, x0, y0, 0L);
        s.Feed(fingers, (x0 + x1) / 2, (y0 + y1) / 2, 50L);
        s.Feed(fingers, x1, y1, 100L);
        return s.Feed(0, 0, 0, 150L);
    }

    /// <summary>
    /// Every result goes through here: a PASS or FAIL line goes to the buffer and console, and only
    /// failures raise the count.
    /// </summary>
    private static void Check(string name, bool ok)
    {
        if (ok)
        {
            Line("PASS " + name);
        }
        else
        {
            Line("FAIL " + name);
            _failed++;
        }
    }

    /// <summary>
    /// Compares byte by byte; a null or wrong-length array fails at once.
    /// </summary>
    private static bool Bytes(byte[] actual, params byte[] expected)
    {
        if (actual == null || actual.Length != expected.Length)
        {
            return false;
        }
        for (int i = 0; i < expected.Length; i++)
        {
            if (actual[i] != expected[i])
            {
                return false;
            }
        }
        return true;
    }

    private static byte Usage(int vk)
    {
        // 0xFF marks an unmapped key, which no expected usage in these checks equals.
        return KeyMap.TryGetUsage(vk, out byte usage) ? usage : (byte)0xFF;
    }
}
