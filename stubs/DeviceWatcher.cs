// A stand-in for the WinRT Windows.Devices.Enumeration.DeviceWatcher on Windows, used under Mono.
// It reports the phones of NearbyPhones, then re-reads the file every second and reports phones
// that appear, change (name or paired mark) or go, until it is stopped.
using Windows.Foundation;

namespace Windows.Devices.Enumeration;

public enum DeviceWatcherStatus { Created, Started, EnumerationCompleted, Stopped }

public sealed class DeviceWatcher
{
    private readonly object _gate = new();
    private ManualResetEventSlim _stop = new();
    private Thread? _thread;

    internal DeviceWatcher() { }

    public DeviceWatcherStatus Status { get; private set; }

    public event TypedEventHandler<DeviceWatcher, DeviceInformation>? Added;
    public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate>? Updated;
    public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate>? Removed;
    public event TypedEventHandler<DeviceWatcher, object?>? EnumerationCompleted;
    public event TypedEventHandler<DeviceWatcher, object?>? Stopped;

    /// <summary>The events come from a background thread.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (Status is DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted) throw new InvalidOperationException("the watcher is already started");
            var stop = _stop = new ManualResetEventSlim();
            Status = DeviceWatcherStatus.Started;
            _thread = new Thread(() => Watch(stop)) { IsBackground = true, Name = "device watcher" };
            _thread.Start();
        }
    }

    /// <summary>No event follows Stopped, unless a handler on the watcher's own thread called Stop.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            if (Status is not (DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted)) throw new InvalidOperationException("the watcher is not started");
            _stop.Set();
            Status = DeviceWatcherStatus.Stopped;
        }

        if (_thread != Thread.CurrentThread) _thread?.Join(2000);
        Stopped?.Invoke(this, null);
    }

    private void Watch(ManualResetEventSlim stop)
    {
        var known = new Dictionary<ulong, NearbyPhone>();
        for (bool first = true; first || !stop.Wait(1000); first = false)
        {
            // An unreadable file leaves the phones as they were until a later read succeeds.
            try
            {
                Report(known, NearbyPhones.Read(), stop);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }

            lock (_gate)
            {
                if (!first || stop.IsSet) continue;
                Status = DeviceWatcherStatus.EnumerationCompleted;
            }

            EnumerationCompleted?.Invoke(this, null);
        }
    }

    private void Report(Dictionary<ulong, NearbyPhone> known, IReadOnlyList<NearbyPhone> phones, ManualResetEventSlim stop)
    {
        var seen = new HashSet<ulong>();
        foreach (NearbyPhone phone in phones)
        {
            // A phone listed twice counts once, as its first line.
            if (!seen.Add(phone.Address) || stop.IsSet) continue;
            known.TryGetValue(phone.Address, out NearbyPhone? old);
            known[phone.Address] = phone;
            if (old is null) Added?.Invoke(this, new DeviceInformation(phone));
            else if (old != phone) Updated?.Invoke(this, DeviceInformationUpdate.Between(old, phone));
        }

        foreach (NearbyPhone gone in known.Values.Where(p => !seen.Contains(p.Address)).ToList())
        {
            if (stop.IsSet) return;
            known.Remove(gone.Address);
            Removed?.Invoke(this, new DeviceInformationUpdate(gone.Id, new Dictionary<string, object>()));
        }
    }
}
