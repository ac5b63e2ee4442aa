// A stand-in for the WinRT Bluetooth LE GATT server (Windows.Devices.Bluetooth.GenericAttributeProfile)
// on Windows, used under Mono. There is no radio: "advertising" listens on a loopback TCP port and
// each connection is one phone speaking the text lines of GattPhoneConnection (see stubs/phone.sh).
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile;

/// <summary>
/// Only five of the WinRT flags are declared here, at their WinRT values; Broadcast, Indicate and
/// the other WinRT flags are missing.
/// </summary>
[Flags]
public enum GattCharacteristicProperties { None = 0, Read = 2, WriteWithoutResponse = 4, Write = 8, Notify = 16 }

/// <summary>Recorded only: the loopback link has nothing to encrypt.</summary>
public enum GattProtectionLevel { Plain, EncryptionRequired }

public enum GattServiceProviderAdvertisementStatus { Created, Stopped, Started, Aborted }

public sealed class GattLocalCharacteristicParameters
{
    public GattCharacteristicProperties CharacteristicProperties { get; set; }
    public GattProtectionLevel ReadProtectionLevel { get; set; }
    public GattProtectionLevel WriteProtectionLevel { get; set; }
}

/// <summary>Recorded only: the line protocol has no descriptors.</summary>
public sealed class GattLocalDescriptorParameters
{
    public GattProtectionLevel ReadProtectionLevel { get; set; }
    public IBuffer? StaticValue { get; set; }
}

/// <summary>Recorded only: a loopback port is always connectable and never discovered.</summary>
public sealed class GattServiceProviderAdvertisingParameters
{
    public bool IsConnectable { get; set; }
    public bool IsDiscoverable { get; set; }
}

public sealed record GattServiceProviderResult(BluetoothError Error, GattServiceProvider? ServiceProvider);

public sealed record GattLocalCharacteristicResult(BluetoothError Error, GattLocalCharacteristic? Characteristic);

public sealed record GattLocalDescriptorResult(BluetoothError Error);

public sealed record GattServiceProviderAdvertisementStatusChangedEventArgs(GattServiceProviderAdvertisementStatus Status, BluetoothError Error);

public sealed class GattServiceProvider
{
    private readonly object _gate = new();
    private readonly List<GattPhoneConnection> _connections = new();
    private TcpListener? _listener;

    private GattServiceProvider() { }

    public GattLocalService Service { get; } = new();

    public GattServiceProviderAdvertisementStatus AdvertisementStatus { get; private set; }

    public event TypedEventHandler<GattServiceProvider, GattServiceProviderAdvertisementStatusChangedEventArgs>? AdvertisementStatusChanged;

    /// <summary>
    /// The service uuid is dropped and creation always succeeds here, while WinRT keeps the uuid on
    /// the service and reports failures through Error.
    /// </summary>
    public static Task<GattServiceProviderResult> CreateAsync(Guid serviceUuid) =>
        Task.FromResult(new GattServiceProviderResult(BluetoothError.Success, new GattServiceProvider()));

    /// <summary>
    /// Listens on 127.0.0.1 at PHONEKVM_BLE_PORT (default 47810). A port that cannot be had aborts
    /// the advertisement, as a missing or busy radio does on Windows.
    /// </summary>
    public void StartAdvertising(GattServiceProviderAdvertisingParameters parameters)
    {
        // The advertising parameters are ignored here, while WinRT uses IsConnectable and
        // IsDiscoverable to shape the advertisement.
        lock (_gate) if (_listener is not null) return;
        string? port = Environment.GetEnvironmentVariable("PHONEKVM_BLE_PORT");
        TcpListener? listener = null;
        BluetoothError error = BluetoothError.Success;
        try
        {
            listener = new TcpListener(IPAddress.Loopback, string.IsNullOrEmpty(port) ? 47810 : int.Parse(port, CultureInfo.InvariantCulture));
            listener.Start();
        }
        catch (Exception ex) when (ex is SocketException or FormatException or OverflowException or ArgumentOutOfRangeException)
        {
            listener = null;
            error = (ex as SocketException)?.SocketErrorCode == SocketError.AddressAlreadyInUse ? BluetoothError.ResourceInUse : BluetoothError.OtherError;
        }

        lock (_gate)
        {
            _listener = listener;
            AdvertisementStatus = listener is null ? GattServiceProviderAdvertisementStatus.Aborted : GattServiceProviderAdvertisementStatus.Started;
        }

        if (listener is not null) new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "gatt listener" }.Start();
        AdvertisementStatusChanged?.Invoke(this, new(AdvertisementStatus, error));
    }

    /// <summary>Stops listening and hangs up on every phone, which drops their subscriptions.</summary>
    public void StopAdvertising()
    {
        TcpListener? listener;
        GattPhoneConnection[] connections;
        lock (_gate)
        {
            (listener, _listener) = (_listener, null);
            if (listener is null) return;
            connections = _connections.ToArray();
            AdvertisementStatus = GattServiceProviderAdvertisementStatus.Stopped;
        }

        listener.Stop();
        foreach (GattPhoneConnection connection in connections) connection.Close();
        AdvertisementStatusChanged?.Invoke(this, new(GattServiceProviderAdvertisementStatus.Stopped, BluetoothError.Success));
    }

    internal void Forget(GattPhoneConnection connection)
    {
        lock (_gate) _connections.Remove(connection);
        foreach (GattLocalCharacteristic characteristic in Service.Characteristics) characteristic.SetSubscribed(connection.Client, false);
    }

    private void AcceptLoop(TcpListener listener)
    {
        while (true)
        {
            TcpClient tcp;
            try
            {
                tcp = listener.AcceptTcpClient();
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            var connection = new GattPhoneConnection(tcp, this);
            bool open;
            lock (_gate)
            {
                open = _listener == listener;
                if (open) _connections.Add(connection);
            }

            if (!open)
            {
                tcp.Close();
                return;
            }

            new Thread(connection.Run) { IsBackground = true, Name = "gatt phone" }.Start();
        }
    }
}

public sealed class GattLocalService
{
    private readonly List<GattLocalCharacteristic> _characteristics = new();

    internal GattLocalService() { }

    /// <summary>In creation order; a characteristic's index here is its number in the line protocol.</summary>
    internal IReadOnlyList<GattLocalCharacteristic> Characteristics
    {
        get { lock (_characteristics) return _characteristics.ToArray(); }
    }

    /// <summary>
    /// Only the properties are kept and creation always succeeds here, while WinRT also enforces
    /// the read and write protection levels.
    /// </summary>
    public Task<GattLocalCharacteristicResult> CreateCharacteristicAsync(Guid uuid, GattLocalCharacteristicParameters parameters)
    {
        lock (_characteristics)
        {
            var characteristic = new GattLocalCharacteristic(_characteristics.Count, uuid, parameters.CharacteristicProperties);
            _characteristics.Add(characteristic);
            return Task.FromResult(new GattLocalCharacteristicResult(BluetoothError.Success, characteristic));
        }
    }
}
