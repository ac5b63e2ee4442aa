// A stand-in for the WinRT device information and pairing types (Windows.Devices.Enumeration) on
// Windows, used under Mono. The devices are the phones of NearbyPhones; pairing one marks it
// "paired" in the file once the PairingRequested handler accepts the code.
using System.Security.Cryptography;
using Windows.Foundation;

namespace Windows.Devices.Enumeration;

public enum DeviceInformationKind { AssociationEndpoint }

[Flags]
public enum DevicePairingKinds { None = 0, ConfirmOnly = 1, DisplayPin = 2, ConfirmPinMatch = 4 }

/// <summary>Recorded only: there is no link to encrypt.</summary>
public enum DevicePairingProtectionLevel { Encryption }

public enum DevicePairingResultStatus { Paired, AlreadyPaired, RejectedByHandler, Failed }

/// <summary>A snapshot of one phone, refreshed by Update or by asking again with CreateFromIdAsync.</summary>
public sealed class DeviceInformation
{
    internal const string IsPairedKey = "System.Devices.Aep.IsPaired";
    internal const string NameKey = "System.ItemNameDisplay";
    private readonly Dictionary<string, object> _properties;

    internal DeviceInformation(NearbyPhone phone)
    {
        (Id, Name) = (phone.Id, phone.Name);
        _properties = new() { [IsPairedKey] = phone.IsPaired };
        Pairing = new DeviceInformationPairing(this, phone.Address);
    }

    public string Id { get; }
    public string Name { get; private set; }
    public IReadOnlyDictionary<string, object> Properties => _properties;
    public DeviceInformationPairing Pairing { get; }

    /// <summary>Every phone in the file is a Bluetooth association endpoint, so all of them match.</summary>
    public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind) => new();

    public static Task<DeviceInformation> CreateFromIdAsync(string deviceId) => Task.Run(() =>
        NearbyPhones.AddressFromId(deviceId) is { } address && NearbyPhones.Find(address) is { } phone
            ? new DeviceInformation(phone)
            : throw new ArgumentException("no device with id " + deviceId));

    public void Update(DeviceInformationUpdate updateInfo)
    {
        foreach (KeyValuePair<string, object> property in updateInfo.Properties) _properties[property.Key] = property.Value;
        if (updateInfo.Properties.TryGetValue(NameKey, out object? name) && name is string text) Name = text;
    }

    internal void SetPaired(bool paired) => _properties[IsPairedKey] = paired;
}

/// <summary>What changed about a phone: only the properties that did.</summary>
public sealed class DeviceInformationUpdate
{
    internal DeviceInformationUpdate(string id, IReadOnlyDictionary<string, object> properties) => (Id, Properties) = (id, properties);

    public string Id { get; }
    public IReadOnlyDictionary<string, object> Properties { get; }

    internal static DeviceInformationUpdate Between(NearbyPhone old, NearbyPhone now)
    {
        var changed = new Dictionary<string, object>();
        if (old.IsPaired != now.IsPaired) changed[DeviceInformation.IsPairedKey] = now.IsPaired;
        if (old.Name != now.Name) changed[DeviceInformation.NameKey] = now.Name;
        return new DeviceInformationUpdate(now.Id, changed);
    }
}

public sealed class DeviceInformationPairing
{
    private readonly DeviceInformation _owner;
    private readonly ulong _address;

    internal DeviceInformationPairing(DeviceInformation owner, ulong address) =>
        (_owner, _address, Custom) = (owner, address, new DeviceInformationCustomPairing(owner, address));

    public bool IsPaired => _owner.Properties[DeviceInformation.IsPairedKey] is true;
    public DeviceInformationCustomPairing Custom { get; }

    public Task UnpairAsync() => Task.Run(() =>
    {
        if (NearbyPhones.SetPaired(_address, false)) _owner.SetPaired(false);
    });
}

public sealed class DeviceInformationCustomPairing
{
    private readonly DeviceInformation _owner;
    private readonly ulong _address;

    internal DeviceInformationCustomPairing(DeviceInformation owner, ulong address) => (_owner, _address) = (owner, address);

    /// <summary>Raised on a worker thread; the handler accepts (or not) before it returns.</summary>
    public event TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs>? PairingRequested;

    public Task<DevicePairingResult> PairAsync(DevicePairingKinds pairingKindsSupported, DevicePairingProtectionLevel minProtectionLevel) =>
        Task.Run(() => new DevicePairingResult(Pair(pairingKindsSupported)));

    private DevicePairingResultStatus Pair(DevicePairingKinds kinds)
    {
        NearbyPhone? phone = NearbyPhones.Find(_address);
        if (phone is null) return DevicePairingResultStatus.Failed;
        _owner.SetPaired(phone.IsPaired);
        if (phone.IsPaired) return DevicePairingResultStatus.AlreadyPaired;

        bool showsCode = (kinds & (DevicePairingKinds.DisplayPin | DevicePairingKinds.ConfirmPinMatch)) != 0;
        var request = new DevicePairingRequestedEventArgs(showsCode ? NewPin() : string.Empty);
        try
        {
            PairingRequested?.Invoke(this, request);
        }
        catch (Exception)
        {
            return DevicePairingResultStatus.RejectedByHandler;
        }

        if (!request.Accepted) return DevicePairingResultStatus.RejectedByHandler;
        if (!NearbyPhones.SetPaired(_address, true)) return DevicePairingResultStatus.Failed;
        _owner.SetPaired(true);
        return DevicePairingResultStatus.Paired;
    }

    private static string NewPin()
    {
        var bytes = new byte[4];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
        return (BitConverter.ToUInt32(bytes, 0) % 1_000_000).ToString("D6");
    }
}

public sealed class DevicePairingRequestedEventArgs
{
    internal DevicePairingRequestedEventArgs(string pin) => Pin = pin;

    /// <summary>Six digits to show and compare with the phone's; empty when no code is shown.</summary>
    public string Pin { get; }
    internal bool Accepted { get; private set; }

    public void Accept() => Accepted = true;
}

public sealed class DevicePairingResult
{
    internal DevicePairingResult(DevicePairingResultStatus status) => Status = status;

    public DevicePairingResultStatus Status { get; }
}
