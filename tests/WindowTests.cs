/*
 * Drives the tray program's windows end to end: each test builds real objects (an EngineRig,
 * TrayApp, PairWindow, LicenceWindow or AboutWindow), clicks menu items and buttons in code, then
 * pumps the Windows Forms loop with Stand.Until until the expected icon, label text, file content
 * or process state appears. Registry gesture values, AppPaths.OverrideDir and the Licence statics
 * are process-wide, so tests that set them set them afresh and put them back at the end.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

namespace PhoneKvm.Tests;

/// <summary>Jobs of the tray icon, its menu and the windows it opens.</summary>
public class WindowTests
{
    /// <summary>
    /// Per-user key whose three-finger values SystemGestures switches off and restores; the tests
    /// write and delete values here directly.
    /// </summary>
    private const string GesturesKey = @"Software\Microsoft\Windows\CurrentVersion\PrecisionTouchPad";

    /// <summary>
    /// TrayApp keeps its NotifyIcon in a non-public instance field, found here by its type; Single
    /// fails the test if there is no such field or more than one.
    /// </summary>
    private static NotifyIcon IconOf(TrayApp app) => (NotifyIcon)typeof(TrayApp)
        .GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Single(f => f.FieldType == typeof(NotifyIcon)).GetValue(app)!;

    /// <summary>
    /// Items are matched by exact caption, so renaming a menu entry breaks every test that clicks
    /// it.
    /// </summary>
    private static ToolStripMenuItem Item(NotifyIcon icon, string text) =>
        icon.ContextMenuStrip!.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);

    /// <summary>
    /// Passed as EngineRig's setup, so it runs on the loaded Config before the trial and the engine
    /// start.
    /// </summary>
    private static void Asked(Config c) => c.AskedDesktopIcon = true;

    /// <summary>
    /// Yields null when the key or the value is missing, which tests use to tell a deleted value
    /// from one set to 0.
    /// </summary>
    private static object? Gesture(string name) => Registry.CurrentUser.OpenSubKey(GesturesKey)?.GetValue(name);

    [Fact]
    public void TrayIconFollowsTheStateAndShowsEngineMessages()
    {
        using var rig = new EngineRig(setup: Asked);
        using var app = new TrayApp(rig.Link, rig.Engine, rig.Config);
        var icon = IconOf(app);
        Assert.True(icon.Visible);
        Assert.Same(AppIcon.Get(AppIconState.Connected), icon.Icon);
        rig.EnterPhone();
        // The icon changes only after the engine's work posted to this thread has run, so the
        // check polls rather than asserting at once.
        Assert.True(Stand.Until(() => icon.Icon == AppIcon.Get(AppIconState.Controlling)));

        rig.Phone.Unsubscribe(rig.Phone.KeyboardInput);
        rig.Phone.Unsubscribe(rig.Phone.MouseInput);
        // Dropping both subscriptions must turn the icon to Waiting and bring the engine back to
        // PC mode.
        Assert.True(Stand.Until(() => icon.Icon == AppIcon.Get(AppIconState.Waiting)));
        Assert.Equal(KvmMode.Pc, rig.Engine.Mode);
        // With no phone subscribed, Home must show a message instead of switching.
        Item(icon, "Home").PerformClick();
        // Mono shows a balloon as a window carrying its text.
        Assert.True(Stand.Until(() => Application.OpenForms.Cast<Form>().Any(f => f.Visible && f.Text == "Phone not connected")));
    }

    [Fact]
    public void ExitLeavesPhoneModeRestoresGesturesAndEndsHostAndProgram()
    {
        // CreateSubKey opens the key if it exists; the value 1 is the setting the program should
        // record and later put back.
        using var key = Registry.CurrentUser.CreateSubKey(GesturesKey);
        key.SetValue("ThreeFingerSlideEnabled", 1, RegistryValueKind.DWord);
        using var rig = new EngineRig(setup: Asked);
        int port = int.Parse(Environment.GetEnvironmentVariable("PHONEKVM_BLE_PORT")!);
        // Starting the rig switches the gesture off and records the earlier value 1 in Config, so
        // it can be restored later.
        Assert.True(Stand.Until(() => 0.Equals(Gesture("ThreeFingerSlideEnabled"))), "gestures not switched off");
        Assert.Equal(1, rig.Config.PendingThreeFingerRestore);
        rig.EnterPhone();
        // A key and the left button are left held in phone mode so that Exit has something to
        // release.
        Stand.Input("keydown 0x41");
        Stand.Input("down left");

        using (var app = new TrayApp(rig.Link, rig.Engine, rig.Config))
        {
            // The click is posted so that it runs inside Application.Run's loop; if Exit did not
            // end that loop, the test would hang.
            SynchronizationContext.Current!.Post(_ => Item(IconOf(app), "Exit").PerformClick(), null);
            Application.Run(app);
        }

        Assert.Equal(KvmMode.Pc, rig.Engine.Mode);
        // A final all-zero report on each characteristic shows that every held key and button was
        // released.
        Assert.True(rig.Keyboard.Last().All(b => b == 0) && rig.Mouse.Last().All(b => b == 0), "keys or buttons left held");
        Assert.Equal(1, Gesture("ThreeFingerSlideEnabled"));
        // Reloading from disk checks that restoring also cleared the pending value in the saved
        // config.
        Assert.Null(Config.Load().PendingThreeFingerRestore);
        Assert.True(Stand.Until(() => !Stand.Listening(port)), "host still running");
        // Releases the held key and button at the input layer so that later tests start with
        // nothing pressed.
        Stand.Input("keyup 0x41");
        Stand.Input("up left");
        key.DeleteValue("ThreeFingerSlideEnabled");
    }

    [Fact]
    public void GesturesLeftOffByACrashedRunArePutBackAndNeverRecordedAsZero()
    {
        using var key = Registry.CurrentUser.CreateSubKey(GesturesKey);
        key.SetValue("ThreeFingerSlideEnabled", 0, RegistryValueKind.DWord);
        key.SetValue("ThreeFingerTapEnabled", 0, RegistryValueKind.DWord);
        AppPaths.OverrideDir = Stand.TempDir();
        try
        {
            // Switching off a value that is already off records nothing to put back.
            var fresh = new Config();
            // Both values start at 0 here.
            SystemGestures.SuppressNow(fresh);
            Assert.Null(fresh.PendingThreeFingerRestore);

            // Config as a run that ended without restoring leaves it: slide was 1 and tap was
            // Absent, meaning the value did not exist before.
            var crashed = new Config { PendingThreeFingerRestore = 1, PendingThreeFingerTapRestore = SystemGestures.Absent };
            // Suppressing again must keep the recorded 1 rather than take the current 0, which
            // would lose the real setting.
            SystemGestures.SuppressNow(crashed);
            Assert.Equal(1, crashed.PendingThreeFingerRestore);
            SystemGestures.RestoreNow(crashed);
            Assert.Equal(1, Gesture("ThreeFingerSlideEnabled"));
            // An Absent record restores as a deletion, so the tap value is gone.
            Assert.Null(Gesture("ThreeFingerTapEnabled"));
            Assert.Null(Config.Load().PendingThreeFingerRestore);
        }
        finally
        {
            AppPaths.OverrideDir = null;
            // false: no exception if the value is already missing.
            key.DeleteValue("ThreeFingerSlideEnabled", false);
        }
    }

    [Fact]
    public void PairWindowListsPhonesPairsWithACodeAndAsksBeforeRepairing()
    {
        // Each line gives an address, a name and an optional "paired"; the environment variable
        // points the window at this file.
        string devices = Path.Combine(Stand.TempDir(), "devices.txt");
        File.WriteAllText(devices, "AA:BB:CC:DD:EE:01 Green Phone\nAA:BB:CC:DD:EE:02 Blue Phone paired\n");
        Environment.SetEnvironmentVariable("PHONEKVM_BT_DEVICES", devices);
        using var window = new PairWindow();
        var list = window.Controls.OfType<ListBox>().Single();
        var pair = window.Controls.OfType<Button>().Single();
        var labels = window.Controls.OfType<Label>().ToArray();
        var codes = new List<string>();
        // labels[1] shows the pairing code; every change is kept, including clears, so non-empty
        // codes can be counted later.
        labels[1].TextChanged += (_, _) => codes.Add(labels[1].Text);
        window.Show();
        Assert.True(Stand.Until(() => list.Items.Count == 2), "phones not listed");
        Assert.Equal(new[] { "Green Phone", "Blue Phone (already paired)" }, list.Items.Cast<object>().Select(i => i.ToString()));

        list.SelectedIndex = 0;
        pair.PerformClick();
        Assert.True(Stand.Until(() => labels[2].Text.StartsWith("Paired.")), labels[2].Text);
        Assert.Matches(new Regex("^[0-9]{6}$"), codes.First());
        // Pairing marks the phone's line in the file with "paired".
        Assert.Contains("AA:BB:CC:DD:EE:01 Green Phone paired", File.ReadAllText(devices));

        // An already paired phone: the question comes first; No leaves it, Yes pairs it again.
        int asked = 0;
        string reply = "No";
        // The question box is modal, so PerformClick blocks; a timer on the same loop finds the
        // box by its caption, which matches the window's, and clicks the reply.
        using var answer = new System.Windows.Forms.Timer { Interval = 100 };
        answer.Tick += (_, _) =>
        {
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != window && f.Text == window.Text);
            if (box == null) return;
            asked++;
            box.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == reply).PerformClick();
        };
        answer.Start();
        list.SelectedIndex = 1;
        labels[2].Text = string.Empty;
        pair.PerformClick();
        // After No: asked once, the status is still empty and there is still only one code, so no
        // second pairing started.
        Assert.Equal((1, string.Empty, 1), (asked, labels[2].Text, codes.Count(c => c.Length > 0)));
        reply = "Yes";
        pair.PerformClick();
        Assert.True(Stand.Until(() => labels[2].Text.StartsWith("Paired.")), labels[2].Text);
        Assert.Equal(2, asked);
    }

    [Fact]
    public void LicenceKeyIsCheckedOnTheSpotThenByTheServer()
    {
        Licence.Dir = Stand.TempDir();
        Licence.Now = () => EngineRig.T0;
        Licence.ResetCache();
        int port = Stand.FreePort();
        var server = Process.Start(new ProcessStartInfo("python3", Path.Combine(AppContext.BaseDirectory, "..", "..", "stubs", "licence-server.py"))
        {
            UseShellExecute = false,
            Environment = { ["PHONEKVM_LICENCE_PORT"] = port.ToString() },
        })!;
        try
        {
            using var window = new LicenceWindow();
            var key = window.Controls.OfType<TextBox>().Single();
            var activate = window.Controls.OfType<Button>().Single();
            var status = window.Controls.OfType<Label>().Last();
            window.Show();

            // A badly formed key is rejected at once: the status is Invalid right after the click,
            // with no wait and before any server URL is set.
            key.Text = "abcd-efgh";
            activate.PerformClick();
            Assert.Equal(LicenceWindow.MessageFor(ActivationResult.Invalid), status.Text);

            // Well formed: the server decides (the stand-in refuses every key).
            const string first15 = "ABCDEFGHJKMNPQR";
            // Fifteen characters plus the check character from Licence.CheckChar form a key that
            // passes the local check.
            key.Text = first15 + Licence.CheckChar(first15);
            Assert.True(Stand.Until(() => Stand.Listening(port)), "licence server not up");
            Licence.ActivationUrl = "http://127.0.0.1:" + port + "/api/activate.php";
            activate.PerformClick();
            // The button is re-enabled when the request finishes; the wait allows up to 15
            // seconds.
            Assert.True(Stand.Until(() => activate.Enabled, 15000));
            Assert.Equal(LicenceWindow.MessageFor(ActivationResult.Invalid), status.Text);

            // With the server gone, the same key gives NetworkError and the licence stays
            // unactivated.
            server.Kill();
            server.WaitForExit();
            activate.PerformClick();
            Assert.True(Stand.Until(() => activate.Enabled, 15000));
            Assert.Equal(LicenceWindow.MessageFor(ActivationResult.NetworkError), status.Text);
            Assert.False(Licence.IsActivated());
        }
        finally
        {
            // The server is killed only if it is still running; after the Kill above, it has
            // already exited.
            if (!server.HasExited) server.Kill();
        }
    }

    [Fact]
    public void AboutShowsNameVersionAndTrialState()
    {
        Licence.Dir = Stand.TempDir();
        Licence.Now = () => EngineRig.T0;
        Licence.ResetCache();
        Licence.TrialStart();
        Assert.Equal(new[] { "Seyali Link", "Version 0.1 (test build)", "Trial: 3 days left" }, AboutWindow.Lines());
        using (var window = new AboutWindow())
        {
            window.Show();
            // The window shows all three lines in one label, joined by newlines.
            Assert.Contains(window.Controls.OfType<Label>(), l => l.Text == string.Join("\n", AboutWindow.Lines()));
        }
        // Exactly TrialDays after the start, the trial already counts as ended.
        Licence.Now = () => EngineRig.T0.AddDays(Licence.TrialDays);
        Assert.Equal("Trial ended", AboutWindow.Lines()[2]);
    }
}
