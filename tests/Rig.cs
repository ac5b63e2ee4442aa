using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PhoneKvm.Tests;

/// <summary>The stand-ins and the program's processes, as the tests drive them.</summary>
internal static class Stand
{
    /// <summary>One input line (move, down, up, wheel, keydown, keyup) through the Windows input stand-in.</summary>
    [DllImport("libphonekvm-winapi.so", EntryPoint = "phonekvm_input")]
    private static extern int InputLine(string line);

    public static void Input(string line)
    {
        Assert.Equal(0, InputLine(line));
        Pump();
    }

    /// <summary>Runs what the engine posted to this thread's Windows Forms context.</summary>
    public static void Pump() => Application.DoEvents();

    public static string Exe => Path.Combine(AppContext.BaseDirectory, "PhoneKvm.exe");

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static bool Listening(int port)
    {
        try
        {
            using var client = new TcpClient("127.0.0.1", port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    public static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "phonekvm-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Starts PhoneKvm.exe under Mono with its data in <paramref name="home"/>.</summary>
    public static Process Start(string args, string home, params (string Name, string Value)[] env)
    {
        var info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        info.EnvironmentVariables["XDG_DATA_HOME"] = home;
        foreach (var (name, value) in env) info.EnvironmentVariables[name] = value;
        return Process.Start(info)!;
    }

    /// <summary>Waits for a condition, pumping the UI meanwhile.</summary>
    public static bool Until(Func<bool> condition, int ms = 5000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > ms) return false;
            Pump();
            Thread.Sleep(10);
        }
        return true;
    }
}

/// <summary>A phone connected to the Bluetooth stand-in, speaking its line protocol.</summary>
internal sealed class Phone : IDisposable
{
    private readonly TcpClient _client;
    private readonly StreamWriter _writer;
    private readonly StreamReader _reader;
    private readonly List<string> _notes = new();
    private readonly List<string> _answers = new();
    private readonly Thread _thread;

    public Phone(int port)
    {
        _client = new TcpClient("127.0.0.1", port);
        var stream = _client.GetStream();
        _writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
        _reader = new StreamReader(stream);
        _thread = new Thread(ReadLoop) { IsBackground = true };
        _thread.Start();
        Characteristics = Ask("list", "end");
    }

    /// <summary>The lines of `list`: char N UUID PROPS.</summary>
    public List<string> Characteristics { get; }

    public int Index(string uuid16, string props, int skip = 0) =>
        Characteristics.Where(c => c.Split(' ')[2].StartsWith("0000" + uuid16.ToLowerInvariant(), StringComparison.OrdinalIgnoreCase)
                                   && c.Split(' ')[3].Contains(props))
            .Select(c => int.Parse(c.Split(' ')[1])).Skip(skip).First();

    public int KeyboardInput => Index("2a4d", "Notify", 0);
    public int MouseInput => Index("2a4d", "Notify", 1);

    public byte[] Read(int n, int offset = 0) => Hex(Ask("read " + n + " " + offset, "value " + n).Last().Split(' ')[2]);

    public void Subscribe(int n) => Ask("subscribe " + n, "ok " + n);

    public void Unsubscribe(int n) => Ask("unsubscribe " + n, "ok " + n);

    /// <summary>Reports notified on characteristic N so far, oldest first.</summary>
    public List<byte[]> Reports(int n)
    {
        lock (_notes)
            return _notes.Select(l => l.Split(' ')).Where(p => p[1] == n.ToString()).Select(p => Hex(p[2])).ToList();
    }

    public void Clear()
    {
        lock (_notes) _notes.Clear();
    }

    private List<string> Ask(string line, string last)
    {
        lock (_answers) _answers.Clear();
        _writer.WriteLine(line);
        var got = new List<string>();
        Assert.True(Stand.Until(() => { lock (_answers) return _answers.Contains(last) || _answers.Any(a => a.StartsWith(last + " ")); }),
            "no answer to " + line);
        lock (_answers) got.AddRange(_answers);
        return got;
    }

    private void ReadLoop()
    {
        try
        {
            string? line;
            while ((line = _reader.ReadLine()) != null)
            {
                if (line.StartsWith("notify ")) { lock (_notes) _notes.Add(line); }
                else { lock (_answers) _answers.Add(line); }
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    private static byte[] Hex(string hex) => Convert.FromHexString(hex);

    public void Dispose() => _client.Close();
}

/// <summary>
/// The tray program's parts as Program joins them: a host started by HostLink, a phone subscribed
/// to both input reports, and the engine on this thread with a Windows Forms context.
/// Config, logs and licence files live in a temporary folder, inside the trial.
/// </summary>
internal sealed class EngineRig : IDisposable
{
    public static readonly DateTime T0 = new(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc);

    private readonly SynchronizationContext? _previous = SynchronizationContext.Current;
    private readonly int _port;
    private readonly List<string> _balloons = new();
    public readonly string Dir;
    public readonly HostLink Link = new();
    public readonly Phone Phone;
    public readonly Config Config;
    public readonly KvmEngine Engine;

    public EngineRig(bool subscribe = true, Action<Config>? setup = null, string? dir = null)
    {
        Dir = dir ?? Stand.TempDir();
        AppPaths.OverrideDir = Dir;
        Licence.Dir = Dir;
        Licence.Now = () => T0;
        Licence.ResetCache();
        int port = _port = Stand.FreePort();
        Environment.SetEnvironmentVariable("PHONEKVM_BLE_PORT", port.ToString());
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir);
        Assert.True(Link.Start(), "host not reached");
        try
        {
            Phone = new Phone(port);
            if (subscribe)
            {
                Phone.Subscribe(Phone.KeyboardInput);
                Phone.Subscribe(Phone.MouseInput);
                Assert.True(Stand.Until(() => Link.MouseSubscribers == 1 && Link.KeyboardSubscribers == 1), "subscribers not reported");
            }
        }
        catch
        {
            Link.QuitHost();
            Link.Stop();
            throw;
        }
        Config = Config.Load();
        setup?.Invoke(Config);
        Licence.TrialStart();
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Engine = new KvmEngine(Link, Config);
        Engine.Balloon += text => { lock (_balloons) _balloons.Add(text); };
        Engine.Start();
        NativeMethods.SetCursorPos(960, 540);
    }

    public List<string> Balloons
    {
        get { lock (_balloons) return _balloons.ToList(); }
    }

    public List<byte[]> Mouse => Phone.Reports(Phone.MouseInput);
    public List<byte[]> Keyboard => Phone.Reports(Phone.KeyboardInput);

    /// <summary>Pushes the pointer past the left edge into phone mode and forgets the reports so far.</summary>
    public void EnterPhone()
    {
        Stand.Input("move -2000 0");
        Assert.Equal(KvmMode.Phone, Engine.Mode);
        Assert.True(Stand.Until(() => Mouse.Count >= 2), "entry push not sent");
        Thread.Sleep(50);
        Phone.Clear();
    }

    /// <summary>Keys as the PC's keyboard gives them: each one down, then all up in reverse.</summary>
    public static void Keys(params int[] vks)
    {
        foreach (int vk in vks) Stand.Input("keydown 0x" + vk.ToString("X"));
        foreach (int vk in Enumerable.Reverse(vks)) Stand.Input("keyup 0x" + vk.ToString("X"));
    }

    public void Dispose()
    {
        Engine.Dispose();
        SystemGestures.RestoreAndWait(Config);
        Link.QuitHost();
        Link.Stop();
        Phone.Dispose();
        // The host is gone once its Bluetooth port is closed, so the next rig starts its own.
        Stand.Until(() => !Stand.Listening(_port));
        SynchronizationContext.SetSynchronizationContext(_previous);
        AppPaths.OverrideDir = null;
    }
}
