using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace PhoneKvm.Tests;

/// <summary>Jobs started from the command line, each run as a user runs it: PhoneKvm.exe as its own process.</summary>
public class ProgramTests
{
    [Fact]
    public void SelfTestPassesEveryCheckAndWritesItsReport()
    {
        File.Delete(SelfTest.OutputFile);
        using var run = new Run("selftest");
        Assert.Equal(0, run.Exit(60_000));
        Assert.True(Stand.Until(() => run.Output.Contains("selftest: 0 failed")), run.Output);
        Assert.Contains("selftest: 0 failed", File.ReadAllText(SelfTest.OutputFile));
    }

    [Fact]
    public void AnyOtherArgumentPrintsTheUsageLine()
    {
        using var run = new Run("help");
        Assert.Equal(2, run.Exit(10_000));
        Assert.True(Stand.Until(() => run.Output.Contains("usage: PhoneKvm [run|host|pair|selftest]")), run.Output);
    }

    [Fact]
    public void HostServesThePhoneForwardsReportsInOrderReleasesKeysWhenTheUiDropsAndQuits()
    {
        int port = Stand.FreePort();
        using var host = new Run("host", env: ("PHONEKVM_BLE_PORT", port.ToString()));
        Assert.True(Stand.Until(() => host.Log("phonekvm-host.log").Contains("READY"), 10_000), "host not advertising");
        using var phone = new Phone(port);
        int reportMap = phone.Index("2a4b", "Read");
        byte[] map = phone.Read(reportMap);
        Assert.Equal(135, map.Length);
        // A long read goes on from the offset that the phone asks for.
        Assert.Equal(map.Skip(22), phone.Read(reportMap, 22));
        phone.Subscribe(phone.KeyboardInput);
        phone.Subscribe(phone.MouseInput);

        using (var ui = new Ui(host.Home))
        {
            Assert.True(Stand.Until(() => ui.Link.MouseSubscribers == 1 && ui.Link.KeyboardSubscribers == 1), "subscribers not reported");
            byte[][] keys = { new byte[] { 0, 0, 4, 0, 0, 0, 0, 0 }, new byte[] { 2, 0, 4, 5, 0, 0, 0, 0 }, new byte[] { 0, 0, 6, 0, 0, 0, 0, 0 } };
            byte[][] moves = { new byte[] { 0, 10, 0, 0, 0, 0 }, new byte[] { 1, 0xF6, 0xFF, 3, 0, 0 }, new byte[] { 1, 0, 0, 0, 0, 0xFF } };
            for (int i = 0; i < 3; i++)
            {
                ui.Link.NotifyKeyboardAsync(keys[i]);
                ui.Link.NotifyMouseAsync(moves[i]);
            }
            Assert.True(Stand.Until(() => phone.Reports(phone.KeyboardInput).Count == 3 && phone.Reports(phone.MouseInput).Count == 3), "reports not delivered");
            Assert.Equal(keys, phone.Reports(phone.KeyboardInput));
            Assert.Equal(moves, phone.Reports(phone.MouseInput));
            phone.Clear();
        }

        // The UI dropped with a key and a button still held: the host lets go of both.
        Assert.True(Stand.Until(() => phone.Reports(phone.KeyboardInput).Count == 1 && phone.Reports(phone.MouseInput).Count == 1), "nothing released");
        Assert.Equal(new byte[8], phone.Reports(phone.KeyboardInput)[0]);
        Assert.Equal(new byte[6], phone.Reports(phone.MouseInput)[0]);

        Assert.True(Quit(host.Home, () => host.Process.HasExited), "host did not quit");
        Assert.Equal(0, host.Process.ExitCode);
    }

    [Fact]
    public void HostExitsOneWhenBluetoothCannotStart()
    {
        using var taken = new Taken();
        using var host = new Run("host", env: ("PHONEKVM_BLE_PORT", taken.Port.ToString()));
        Assert.Equal(1, host.Exit(20_000));
        Assert.Contains("advertising: Aborted error=ResourceInUse", host.Log("phonekvm-host.log"));
    }

    [Fact]
    public void TrayLoadsTheConfigStartsTheTrialAndItsOwnHostAndInstallsHooks()
    {
        string home = Stand.TempDir();
        Directory.CreateDirectory(Path.Combine(home, "SeyaliLink"));
        File.WriteAllText(Path.Combine(home, "SeyaliLink", "config.json"), "{\"PhoneSide\":\"top\",\"AskedDesktopIcon\":true}");
        using var tray = new Run("", home, ("PHONEKVM_BLE_PORT", Stand.FreePort().ToString()));
        Assert.True(Stand.Until(() => tray.Log().Contains("hooks installed"), 20_000), "tray did not start: " + tray.Log());
        string log = tray.Log();
        Assert.Contains("config.json loaded:", log);
        Assert.Contains("phoneSide=top", log);
        // The licence folder is LocalApplicationData/SeyaliLink, which Mono also takes from XDG_DATA_HOME.
        Assert.True(File.Exists(Path.Combine(home, "SeyaliLink", "trial.json")), "trial not started");
        Assert.Contains("started host", log);
        int host = Assert.Single(tray.Started());
        Assert.Contains("READY", tray.Log("phonekvm-host.log"));
        Assert.Contains("ui connected", tray.Log("phonekvm-host.log"));
        // Asked already: no desktop icon question this time.
        Thread.Sleep(1000);
        Assert.Equal("", Question());
        Assert.False(tray.Process.HasExited, "tray ended");

        // The tray holds the host's only pipe; once it is gone a new UI can ask the host to quit.
        tray.Process.Kill();
        Assert.True(Quit(home, () => !Run.Running(host)), "host did not quit");
    }

    [Fact]
    public void TrayExitsOneWhenNoHostCanBeReached()
    {
        // The host the tray starts cannot advertise and gives up after 10 s; the tray after 15 attempts.
        using var taken = new Taken();
        using var tray = new Run("", env: ("PHONEKVM_BLE_PORT", taken.Port.ToString()));
        Assert.Equal(1, tray.Exit(25_000));
        Assert.Contains("started host", tray.Log());
        Assert.True(Stand.Until(() => tray.Lines.Contains("could not reach the bluetooth host")), tray.Output);
    }

    [Fact]
    public void PairToolListsNearbyPhonesAndPairsOneWithAPin()
    {
        string home = Stand.TempDir();
        var devices = Devices(home);
        using (var list = new Run("pair list", home, devices))
        {
            Assert.Equal(0, list.Exit(30_000));
            Assert.True(Stand.Until(() => list.Lines.Contains("found: Blue Phone paired=True id=Bluetooth#aa:bb:cc:dd:ee:02")), list.Output);
            Assert.Contains("found: Green Phone paired=False id=Bluetooth#aa:bb:cc:dd:ee:01", list.Lines);
        }

        using var pair = new Run("pair AA:BB:CC:DD:EE:01", home, devices);
        Assert.Equal(0, pair.Exit(20_000));
        Assert.True(Stand.Until(() => pair.Lines.Contains("result: Paired")), pair.Output);
        Assert.Matches(@"(?m)^pin: \d{6}$", pair.Output);
        Assert.Contains("AA:BB:CC:DD:EE:01 Green Phone paired", File.ReadAllLines(devices.Value));
        Assert.Contains("pair result: Paired", pair.Log());
    }

    [Fact]
    public void PairToolRefusesABadAddressAndAnUnknownPhone()
    {
        string home = Stand.TempDir();
        using (var bad = new Run("pair 12:34", home, Devices(home)))
        {
            Assert.Equal(2, bad.Exit(10_000));
            Assert.True(Stand.Until(() => bad.Lines.Contains("bad address")), bad.Output);
        }

        using var unknown = new Run("pair AA:BB:CC:DD:EE:99", home, Devices(home));
        Assert.Equal(1, unknown.Exit(10_000));
        Assert.True(Stand.Until(() => unknown.Lines.Contains("phone not found")), unknown.Output);
    }

    [Fact]
    public void FirstTrayStartAsksOnceForADesktopIconAndGoesOnWithoutIt()
    {
        using var tray = new Run("", env: ("PHONEKVM_BLE_PORT", Stand.FreePort().ToString()));
        string window = "";
        Assert.True(Stand.Until(() => (window = Question()) != "", 20_000), "no question shown: " + tray.Log());
        Assert.Contains("\"AskedDesktopIcon\": true", File.ReadAllText(Path.Combine(tray.Home, "SeyaliLink", "config.json")));

        // No window manager gives it focus: focus it, then Return takes the default answer, Yes.
        Assert.True(Stand.Until(() =>
        {
            Xdo("windowfocus " + window);
            Xdo("key Return");
            return Stand.Until(() => tray.Log().Contains("desktop icon could not be created"), 500);
        }), "no answer: " + tray.Log());
        Assert.Equal("", Question());
        Thread.Sleep(500);
        Assert.False(tray.Process.HasExited, "tray ended");
    }

    private static (string Name, string Value) Devices(string home)
    {
        string file = Path.Combine(home, "devices.txt");
        File.WriteAllText(file, "AA:BB:CC:DD:EE:01 Green Phone\nAA:BB:CC:DD:EE:02 Blue Phone paired\n");
        return ("PHONEKVM_BT_DEVICES", file);
    }

    /// <summary>
    /// A new UI asks the host to quit, and asks again when its pipe met the host just as the last UI
    /// left (the host then resets it).
    /// </summary>
    private static bool Quit(string home, Func<bool> ended) =>
        Stand.Until(() =>
        {
            using (var ui = new Ui(home)) ui.Link.QuitHost();
            return Stand.Until(ended, 1000);
        }, 10_000);

    /// <summary>The shown window titled as the desktop icon question, or "".</summary>
    private static string Question() => Xdo("search --onlyvisible --name \"^Seyali Link$\"");

    /// <summary>xdotool on this display; its output, trimmed.</summary>
    private static string Xdo(string args)
    {
        var info = new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(info)!;
        p.ErrorDataReceived += (_, _) => { };
        p.BeginErrorReadLine();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output.Trim();
    }

    /// <summary>The BLE port held by someone else, as a busy radio.</summary>
    private sealed class Taken : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        public Taken() => _listener.Start();
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        public void Dispose() => _listener.Stop();
    }

    /// <summary>The UI's end of the pipe in this process, logging into <paramref name="home"/>; stopped on Dispose.</summary>
    private sealed class Ui : IDisposable
    {
        public readonly HostLink Link = new();

        public Ui(string home)
        {
            AppPaths.OverrideDir = home;
            Assert.True(Link.Start(), "host not reached");
        }

        public void Dispose()
        {
            Link.Stop();
            PhoneKvm.Log.Flush(1000);
            AppPaths.OverrideDir = null;
        }
    }

    /// <summary>
    /// PhoneKvm.exe with its data in its own folder, which is also its HOME, so Mono's registry and
    /// desktop stay there too. Dispose kills it and every process it started.
    /// </summary>
    private sealed class Run : IDisposable
    {
        private readonly List<string> _lines = new();
        private readonly HashSet<int> _started = new();
        public readonly string Home;
        public readonly Process Process;

        public Run(string args, string? home = null, params (string Name, string Value)[] env)
        {
            Home = home ?? Stand.TempDir();
            Process = Stand.Start(args, Home, env.Append(("HOME", Home)).ToArray());
            Process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            Process.BeginOutputReadLine();
        }

        public List<string> Lines
        {
            get { lock (_lines) return _lines.ToList(); }
        }

        public string Output => string.Join("\n", Lines);

        public int Exit(int ms)
        {
            Assert.True(Process.WaitForExit(ms), "still running after " + ms + " ms");
            return Process.ExitCode;
        }

        /// <summary>A log in the data folder, or "" while there is none.</summary>
        public string Log(string name = "phonekvm.log")
        {
            try { return File.ReadAllText(Path.Combine(Home, "SeyaliLink", name)); }
            catch (IOException) { return ""; }
        }

        /// <summary>The processes it started so far (children and theirs), remembered after it ends.</summary>
        public List<int> Started()
        {
            var parents = new Dictionary<int, int>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                try
                {
                    if (!int.TryParse(Path.GetFileName(dir), out int pid)) continue;
                    string stat = File.ReadAllText(Path.Combine(dir, "stat"));
                    parents[pid] = int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
                }
                catch (IOException) { }
            }
            var family = new List<int> { Process.Id };
            for (int i = 0; i < family.Count; i++) family.AddRange(parents.Where(p => p.Value == family[i]).Select(p => p.Key));
            _started.UnionWith(family.Skip(1));
            return _started.ToList();
        }

        public static bool Running(int pid)
        {
            try
            {
                string stat = File.ReadAllText("/proc/" + pid + "/stat");
                return stat[stat.LastIndexOf(')') + 2] != 'Z';
            }
            catch (IOException) { return false; }
        }

        public void Dispose()
        {
            foreach (int pid in Started().Prepend(Process.Id).Where(Running))
            {
                try { Process.GetProcessById(pid).Kill(); }
                catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }
        }
    }
}
