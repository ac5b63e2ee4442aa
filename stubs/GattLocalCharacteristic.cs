// A stand-in for the WinRT Bluetooth LE GATT server's characteristics and requests
// (Windows.Devices.Bluetooth.GenericAttributeProfile) on Windows, used under Mono. Reads, writes
// and subscriptions come from the phones of GattPhoneConnection rather than from a radio.
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile;

/// <summary>Every write in the line protocol asks for a response.</summary>
public enum GattWriteOption { WriteWithResponse }

public sealed class GattLocalCharacteristic
{
    private readonly List<GattSubscribedClient> _subscribers = new();

    internal GattLocalCharacteristic(int index, Guid uuid, GattCharacteristicProperties properties) =>
        (Index, Uuid, Properties) = (index, uuid, properties);

    internal int Index { get; }
    internal Guid Uuid { get; }
    internal GattCharacteristicProperties Properties { get; }

    public IReadOnlyList<GattSubscribedClient> SubscribedClients
    {
        get { lock (_subscribers) return _subscribers.ToArray(); }
    }

    public event TypedEventHandler<GattLocalCharacteristic, GattReadRequestedEventArgs>? ReadRequested;
    public event TypedEventHandler<GattLocalCharacteristic, GattWriteRequestedEventArgs>? WriteRequested;
    public event TypedEventHandler<GattLocalCharacteristic, object?>? SubscribedClientsChanged;

    /// <summary>Accepted and kept nowhere: the line protocol has no descriptors.</summary>
    public Task<GattLocalDescriptorResult> CreateDescriptorAsync(Guid uuid, GattLocalDescriptorParameters parameters) =>
        Task.FromResult(new GattLocalDescriptorResult(BluetoothError.Success));

    /// <summary>Sends to every subscribed phone before returning, so notifications keep call order.</summary>
    public Task NotifyValueAsync(IBuffer value)
    {
        string line = "notify " + Index + " " + GattPhoneConnection.ToHex(value.ToArray());
        foreach (GattSubscribedClient client in SubscribedClients) client.Connection.Send(line);
        return Task.CompletedTask;
    }

    /// <summary>The value the handler responded with, or null for none.</summary>
    internal byte[]? RequestRead(uint offset)
    {
        var handlers = ReadRequested;
        var exchange = new GattExchange(endIsAnswer: false);
        return handlers is null ? null : exchange.Run(() => handlers(this, new GattReadRequestedEventArgs(exchange, offset)));
    }

    /// <summary>True once the handler responded or was done with the request.</summary>
    internal bool RequestWrite(byte[] value)
    {
        var handlers = WriteRequested;
        var exchange = new GattExchange(endIsAnswer: true);
        return handlers is not null && exchange.Run(() => handlers(this, new GattWriteRequestedEventArgs(exchange, value))) is not null;
    }

    internal void SetSubscribed(GattSubscribedClient client, bool subscribed)
    {
        bool changed;
        lock (_subscribers)
        {
            changed = _subscribers.Contains(client) != subscribed;
            if (changed && subscribed) _subscribers.Add(client);
            else if (changed) _subscribers.Remove(client);
        }

        if (changed) SubscribedClientsChanged?.Invoke(this, null);
    }
}

/// <summary>One connected phone.</summary>
public sealed class GattSubscribedClient
{
    internal GattSubscribedClient(GattPhoneConnection connection) => Connection = connection;

    internal GattPhoneConnection Connection { get; }
}

public sealed class GattReadRequestedEventArgs
{
    private readonly GattExchange _exchange;
    private readonly uint _offset;

    internal GattReadRequestedEventArgs(GattExchange exchange, uint offset) => (_exchange, _offset) = (exchange, offset);

    public Deferral GetDeferral() => _exchange.TakeDeferral();

    public Task<GattReadRequest?> GetRequestAsync() => Task.FromResult<GattReadRequest?>(new GattReadRequest(_exchange, _offset));
}

public sealed class GattReadRequest
{
    private readonly GattExchange _exchange;

    internal GattReadRequest(GattExchange exchange, uint offset) => (_exchange, Offset) = (exchange, offset);

    /// <summary>Where a long read continues: the first byte the phone still lacks.</summary>
    public uint Offset { get; }

    public void RespondWithValue(IBuffer value) => _exchange.Finish(value.ToArray());
}

public sealed class GattWriteRequestedEventArgs
{
    private readonly GattExchange _exchange;
    private readonly byte[] _value;

    internal GattWriteRequestedEventArgs(GattExchange exchange, byte[] value) => (_exchange, _value) = (exchange, value);

    public Deferral GetDeferral() => _exchange.TakeDeferral();

    public Task<GattWriteRequest?> GetRequestAsync() => Task.FromResult<GattWriteRequest?>(new GattWriteRequest(_exchange, _value));
}

public sealed class GattWriteRequest
{
    private readonly GattExchange _exchange;

    internal GattWriteRequest(GattExchange exchange, byte[] value) => (_exchange, Value) = (exchange, new ByteBuffer(value));

    public IBuffer Value { get; }

    public GattWriteOption Option => GattWriteOption.WriteWithResponse;

    public void Respond() => _exchange.Finish(Array.Empty<byte>());
}

/// <summary>
/// One read or write waiting for its handler. It ends with the handler's response, with its last
/// deferral completed or, when no deferral was taken, with the handler's return; a handler that
/// does none of these within five seconds is given up on.
/// </summary>
internal sealed class GattExchange
{
    private readonly TaskCompletionSource<byte[]?> _done = new();
    private readonly bool _endIsAnswer;
    private int _deferrals;

    /// <summary><paramref name="endIsAnswer"/>: ending without a response still answers (writes).</summary>
    public GattExchange(bool endIsAnswer) => _endIsAnswer = endIsAnswer;

    public void Finish(byte[] answer) => _done.TrySetResult(answer);

    public Deferral TakeDeferral()
    {
        Interlocked.Increment(ref _deferrals);
        return new Deferral(() =>
        {
            if (Interlocked.Decrement(ref _deferrals) == 0) End();
        });
    }

    /// <summary>Raises the event and waits for the answer; null for none.</summary>
    public byte[]? Run(Action raise)
    {
        try
        {
            raise();
            if (Volatile.Read(ref _deferrals) == 0) End();
        }
        catch (Exception)
        {
            _done.TrySetResult(null);
        }

        return _done.Task.Wait(5000) ? _done.Task.Result : null;
    }

    private void End() => _done.TrySetResult(_endIsAnswer ? Array.Empty<byte>() : null);
}
