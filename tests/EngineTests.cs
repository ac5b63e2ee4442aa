/*
 * Checks the tray program's engine by feeding it scripted input and reading what comes out.
 * Stand.Input lines such as "move dx dy", "down left", "wheel n" and "keydown 0xNN" stand for
 * mouse and keyboard events, and EngineRig.Keys presses and releases a chord of virtual keys.
 * After each step a test checks the engine's Mode, the cursor position, the balloons shown, and
 * the HID reports collected in rig.Mouse and rig.Keyboard. Checks on reports are wrapped in
 * Stand.Until instead of being asserted at once. Every test builds its own EngineRig in a using
 * block, so it is torn down even when an assert fails.
 */
using Xunit;

namespace PhoneKvm.Tests;

/// <summary>Jobs of the tray program in use: edge crossing, keyboard, switching, buttons, paste, side, calibration.</summary>
public class EngineTests
{
    /// <summary>
    /// The X motion of a mouse report is a signed 16-bit little-endian value in bytes 1 and 2. For
    /// example, 0xF6, 0xFF gives 0xFFF6, which the short cast turns into -10.
    /// </summary>
    private static int Dx(byte[] r) => (short)(r[1] | r[2] << 8);

    [Fact]
    public void EdgeCrossingSendsMotionButtonsAndWheelAndPushingBackReturns()
    {
        using var rig = new EngineRig();
        // The moves add up: -980 in total still leaves the engine in PC mode, and the next -20 (a
        // total of -1000) crosses to the phone.
        Stand.Input("move -950 0");
        Stand.Input("move -30 0");
        Assert.Equal(KvmMode.Pc, rig.Engine.Mode);
        Stand.Input("move -20 0");
        Assert.Equal(KvmMode.Phone, rig.Engine.Mode);
        NativeMethods.GetCursorPos(out var parked);
        Assert.Equal((960, 540), (parked.X, parked.Y));
        // The entry push drives the phone's pointer to the edge next to the PC.
        Assert.True(Stand.Until(() => rig.Mouse.Sum(Dx) == rig.Config.Slam));
        // Clearing here means the sums below count only the -100 move, not the entry push.
        rig.Phone.Clear();

        Stand.Input("move -100 20");
        Stand.Input("down left");
        Stand.Input("up left");
        Stand.Input("wheel -240");
        // The test waits for the wheel byte to read -2, which is -240 at the standard Windows step
        // of 120 per notch.
        Assert.True(Stand.Until(() => rig.Mouse.Any(r => (sbyte)r[5] == -2)));
        var reports = rig.Mouse;
        // Only the X part of "move -100 20" is summed here; the 20 in Y is not checked.
        Assert.Equal(-100, reports.Sum(Dx));
        var buttons = reports.Select(r => r[0]).ToList();
        // Bit 1 of byte 0 is the left button, so this requires a press report followed later by a
        // release report.
        Assert.True(buttons.IndexOf(1) >= 0 && buttons.LastIndexOf(0) > buttons.IndexOf(1), "press then release");
        Assert.Equal(KvmMode.Phone, rig.Engine.Mode);

        // Back across the phone and 30 past its depth returns to the PC, beside the left edge.
        Thread.Sleep((int)EdgeController.ReturnGuardMs);
        // 100 undoes the earlier -100, and ReturnPush more carries the pointer past the return
        // edge.
        Stand.Input("move " + (100 + rig.Config.ReturnPush) + " 0");
        Assert.Equal(KvmMode.Pc, rig.Engine.Mode);
        NativeMethods.GetCursorPos(out var back);
        Assert.Equal(2, back.X);
    }

    [Fact]
    public void DragNeverExitsAndLeavingWithHeldPcButtonReleasesIt()
    {
        using var rig = new EngineRig();
        // The sleep waits out the return guard, so the later push back is tested after it has
        // passed.
        rig.EnterPhone();
        Thread.Sleep((int)EdgeController.ReturnGuardMs);
        Stand.Input("down left");
        // While the left button is held, even a push of 3000 keeps the engine in phone mode.
        Stand.Input("move 3000 0");
        Assert.Equal(KvmMode.Phone, rig.Engine.Mode);
        Stand.Input("up left");
        // Once the button is up, a push of ReturnPush alone is enough to return.
        Stand.Input("move " + rig.Config.ReturnPush + " 0");
        Assert.Equal(KvmMode.Pc, rig.Engine.Mode);

        // A PC button held while switching by hotkey is released on the PC.
        Stand.Input("down left");
        // The chord is left Ctrl, left Alt and P, the switching hotkey used throughout these
        // tests.
        EngineRig.Keys(0xA2, 0xA4, 0x50);
        Assert.Equal(KvmMode.Phone, rig.Engine.Mode);
        // The high bit of GetAsyncKeyState for VK 0x01 (the left button) must clear on the PC.
        Assert.True(Stand.Until(() => (NativeMethods.GetAsyncKeyState(0x01) & 0x8000) == 0), "left button still held on the PC");
    }

    [Fact]
    public void PhoneDroppingItsMouseSubscriptionEndsPhoneMode()
    {
        using var rig = new EngineRig();
        rig.EnterPhone();
        rig.Phone.Unsubscribe(rig.Phone.MouseInput);
        Assert.True(Stand.Until(() => rig.Link.MouseSubscribers == 0));
        // The mode changes only once Tick runs, after the link reports that no phone is subscribed
        // to mouse input.
        rig.Engine.Tick();
        Assert.Equal(KvmMode.Pc, rig.Engine.Mode);
    }

    [Fact]
    public void KeysInPhoneModeGoToThePhoneAndAreReleasedOnLeaving()
    {
        using var rig = new EngineRig();
        rig.EnterPhone();
        // Shift plus A gives four reports: Shift down, A down, A up, Shift up. Report 1 carries
        // modifier bit 0x02 with usage 0x04.
        EngineRig.Keys(0xA0, 0x41);
        Assert.True(Stand.Until(() => rig.Keyboard.Count == 4));
        Assert.Equal(new byte[] { 2, 0, 0x04, 0, 0, 0, 0, 0 }, rig.Keyboard[1]);
        Assert.Equal(new byte[8], rig.Keyboard[3]);
        // Swallowed in phone mode: the PC never saw Shift go down.
        Assert.Equal(0, NativeMethods.GetAsyncKeyState(0x10) & 0x8000);

        // Seven keys held: the report carries six.
        foreach (int vk in Enumerable.Range(0x41, 7)) Stand.Input("keydown 0x" + vk.ToString("X"));
        // Seven keydowns give only six new reports (4 to 10), because the seventh key changes
        // nothing.
        Assert.True(Stand.Until(() => rig.Keyboard.Count == 10));
        // Usages 0x04 to 0x09 fill all six key slots, so the seventh key (G) is left out.
        Assert.Equal(new byte[] { 0, 0, 4, 5, 6, 7, 8, 9 }, rig.Keyboard.Last());

        // Leaving by hotkey with keys still down releases them all on the phone.
        EngineRig.Keys(0xA2, 0xA4, 0x50);
        Assert.Equal(KvmMode.Pc, rig.Engine.Mode);
        Assert.True(Stand.Until(() => rig.Keyboard.Last().All(b => b == 0)));
        // These keyups release the stand's keys so that no key stays held after the test.
        foreach (int vk in Enumerable.Range(0x41, 7)) Stand.Input("keyup 0x" + vk.ToString("X"));
    }

    [Fact]
    public void HotkeySwitchesBothWaysAndItsAutoRepeatSwitchesOnce()
    {
        using var rig = new EngineRig();
        Stand.Input("keydown 0xA2");
        Stand.Input("keydown 0xA4");
        Stand.Input("keydown 0x50");
        // The repeated 0x50 keydown stands for auto-repeat, and it must not switch back.
        Stand.Input("keydown 0x50");
        Assert.Equal(KvmMode.Phone, rig.Engine.Mode);
        Stand.Input("keyup 0x50");
        Stand.Input("keydown 0x50");
        // A fresh press after the keyup does switch, this time back to the PC.
        Assert.Equal(KvmMode.Pc, rig.Engine.Mode);
        Stand.Input("keyup 0x50");
        Stand.Input("keyup 0xA4");
        Stand.Input("keyup 0xA2");
    }

    [Fact]
    public void SwitchIsRefusedWithoutAPhoneAndAfterTheTrial()
    {
        using (var rig = new EngineRig(subscribe: false))
        {
            // Without a subscribed phone, neither the hotkey nor the edge push leaves PC mode.
            EngineRig.Keys(0xA2, 0xA4, 0x50);
            Stand.Input("move -2000 0");
            Assert.Equal(KvmMode.Pc, rig.Engine.Mode);
        }

        using (var rig = new EngineRig())
        {
            // Moving the clock to T0 plus TrialDays ends the trial, and ResetCache makes Licence
            // read the new time.
            Licence.Now = () => EngineRig.T0.AddDays(Licence.TrialDays);
            Licence.ResetCache();
            EngineRig.Keys(0xA2, 0xA4, 0x50);
            Stand.Input("move -2000 0");
            Assert.Equal(KvmMode.Pc, rig.Engine.Mode);
            Assert.False(rig.Engine.StartCalibration());
            // One notice for the hotkey; the edge within 30 s adds none.
            Assert.Equal(new[] { "Trial ended. Enter your licence key (tray menu > Enter licence key)." }, rig.Balloons);
        }
    }

    [Fact]
    public void PhoneButtonsByHotkeyAndMenuSendTheirKeyCombos()
    {
        using var rig = new EngineRig();
        rig.EnterPhone();
        // Ctrl+Alt+H comes first, then Back and Recent from the menu, giving three key reports in
        // that order.
        EngineRig.Keys(0xA2, 0xA4, 0x48);
        rig.Engine.PhoneButtonFromMenu(PhoneButton.Back);
        rig.Engine.PhoneButtonFromMenu(PhoneButton.Recent);
        Assert.True(Stand.Until(() => rig.Keyboard.Count(r => r[2] != 0) == 3));
        var keys = rig.Keyboard.Where(r => r[2] != 0).Select(r => (r[0], r[2])).ToArray();
        // With HID modifier bits 0x08 (left GUI) and 0x04 (left Alt), the expected combos are
        // GUI+Enter, GUI+Backspace and Alt+Tab.
        Assert.Equal(new[] { ((byte)0x08, (byte)0x28), ((byte)0x08, (byte)0x2A), ((byte)0x04, (byte)0x2B) }, keys);
        Assert.Equal(KvmMode.Phone, rig.Engine.Mode);
        Assert.True(Stand.Until(() => rig.Keyboard.Last().All(b => b == 0)));
    }

    [Fact]
    public void PhoneButtonWithoutAPhoneKeyboardSaysSo()
    {
        using var rig = new EngineRig(subscribe: false);
        rig.Engine.PhoneButtonFromMenu(PhoneButton.Home);
        rig.Engine.PastePcText();
        // The menu button and the paste each give their own "Phone not connected" balloon.
        Assert.Equal(new[] { "Phone not connected", "Phone not connected" }, rig.Balloons);
    }

    [Fact]
    public void CtrlVTypesTheClipboardOnThePhone()
    {
        using var rig = new EngineRig();
        // \r\n is typed as a single Enter, and the Tamil letter is the one character skipped. That
        // gives 4 typed: H, i, !, Enter.
        Clipboard.SetText("Hi!\r\n\u0b85");
        rig.EnterPhone();
        EngineRig.Keys(0xA2, 0x56);
        Assert.True(Stand.Until(() => rig.Balloons.Count == 1), "no summary");
        Assert.Equal("Typed 4 characters on the phone, 1 skipped (only English letters, numbers and symbols can be typed)", rig.Balloons[0]);
        // Reports with usage 0x19 (V) are left out so that only the typed text is compared. Bit
        // 0x02 is Shift, which H and ! need.
        var typed = rig.Keyboard.Where(r => r[2] != 0 && r[2] != 0x19).Select(r => (r[0] & 0x02, r[2])).ToArray();
        Assert.Equal(new[] { (2, (byte)0x0B), (0, (byte)0x0C), (2, (byte)0x1E), (0, (byte)0x28) }, typed);
        // Byte 3 stays zero in every report, so each report carries one key.
        Assert.All(rig.Keyboard.Where(r => r[2] != 0), r => Assert.Equal(0, r[3]));
        Assert.True(rig.Keyboard.Last().All(b => b == 0));
    }

    [Fact]
    public void CtrlShiftVSendsCtrlVAndEscStopsTyping()
    {
        using var rig = new EngineRig();
        rig.EnterPhone();
        EngineRig.Keys(0xA2, 0xA0, 0x56);
        Assert.True(Stand.Until(() => rig.Keyboard.Any(r => r[2] == 0x19)));
        // Ctrl+Shift+V reaches the phone as plain Ctrl+V (modifier 0x01 with V) and shows no
        // balloon.
        Assert.Contains(rig.Keyboard, r => r[0] == 0x01 && r[2] == 0x19);
        Assert.Empty(rig.Balloons);

        Clipboard.SetText(new string('a', 500));
        EngineRig.Keys(0xA2, 0x56);
        // With 500 characters to type, the test waits for a few 'a' reports (usage 0x04) and then
        // presses Esc (VK 0x1B) while typing is still going on.
        Assert.True(Stand.Until(() => rig.Keyboard.Count(r => r[2] == 0x04) > 5));
        EngineRig.Keys(0x1B);
        Assert.True(Stand.Until(() => rig.Balloons.Count == 1));
        Assert.StartsWith("Typing stopped after ", rig.Balloons[0]);
    }

    [Fact]
    public void PhoneSideIsKeptAndUsedByTheNextStart()
    {
        string dir;
        using (var rig = new EngineRig())
        {
            dir = rig.Dir;
            // With the side set to Right, a leftward push stays on the PC and a rightward push
            // enters the phone.
            rig.Engine.SetSide(PhoneSide.Right);
            Stand.Input("move -2000 0");
            Assert.Equal(KvmMode.Pc, rig.Engine.Mode);
            Stand.Input("move 2000 0");
            Assert.Equal(KvmMode.Phone, rig.Engine.Mode);
        }

        // A new rig on the same folder must read back the side that the first rig saved.
        using var next = new EngineRig(dir: dir);
        Assert.Equal(PhoneSide.Right, next.Engine.Side);
    }

    [Fact]
    public void CalibrationSweepThenEnterSavesTheDepth()
    {
        using var rig = new EngineRig();
        Assert.True(rig.Engine.StartCalibration());
        using var window = new CalibrationWindow(rig.Engine);
        window.Show();
        Assert.Equal(KvmMode.Phone, rig.Engine.Mode);
        // Three moves of -400 make a sweep of 1200 before Enter (VK 0x0D) confirms it.
        for (int i = 0; i < 3; i++) Stand.Input("move -400 0");
        EngineRig.Keys(0x0D);
        Assert.True(Stand.Until(() => window.IsDisposed), "window still open");
        Assert.Equal(KvmMode.Pc, rig.Engine.Mode);
        // After this sweep the saved depth is 1140.
        Assert.Equal(1140, Config.Load().PhoneDepthX);
        Assert.Equal(new[] { "Return edge calibrated" }, rig.Balloons);
    }

    [Fact]
    public void CalibrationCancelledOrTooShortSavesNothing()
    {
        using var rig = new EngineRig();
        Assert.True(rig.Engine.StartCalibration());
        Stand.Input("move -400 0");
        EngineRig.Keys(0x1B);
        // The result of Stand.Until is not asserted here; the asserted check is the Mode on the
        // next line.
        Stand.Until(() => !rig.Engine.CalibrationActive);
        Assert.Equal(KvmMode.Pc, rig.Engine.Mode);

        Assert.True(rig.Engine.StartCalibration());
        using (var window = new CalibrationWindow(rig.Engine))
        {
            window.Show();
            Stand.Input("move -400 0");
            // Closing the window also cancels the calibration without saving.
            window.Close();
        }
        Assert.False(rig.Engine.CalibrationActive);

        Assert.True(rig.Engine.StartCalibration());
        // A sweep of only 100 is refused with a "Calibration failed" balloon.
        Stand.Input("move -100 0");
        EngineRig.Keys(0x0D);
        Assert.True(Stand.Until(() => rig.Balloons.Count == 1));
        Assert.StartsWith("Calibration failed", rig.Balloons[0]);
        // PhoneDepthX still reads 1200 after the three attempts, so none of them saved a depth.
        Assert.Equal(1200, Config.Load().PhoneDepthX);
    }
}
