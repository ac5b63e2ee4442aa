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

    public byte[] Read(int n) => Hex(Ask("read " + n, "value " + n).Last().Split(' ')[2]);

    public void Subscribe(int n) => Ask("subscribe " + n, "ok " + n);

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
