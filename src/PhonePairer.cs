/*
 * Wraps Windows device enumeration and pairing. StartScan creates a DeviceWatcher for association
 * endpoints matching BluetoothAepQuery and requests the paired property. Its Added, Updated and
 * Removed callbacks keep _devices under _gate and raise DeviceFound and DeviceLost. PairAsync uses
 * custom pairing: it hands the code to the caller's callback and accepts on the PC side. Dispose
 * stops the watcher. ParseAddress and FindIdByAddressAsync turn an address into a number and then
 * into a device id.
 */
namespace PhoneKvm;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

/// <summary>One phone this PC can see.</summary>
internal sealed record FoundDevice(string Id, string Name, bool IsPaired);

/// <summary>The outcome of an attempted pairing.</summary>
internal sealed record PairOutcome(bool Ok, string Status);

/// <summary>
/// Scans for Bluetooth phones and pairs with one, doing the confirmation itself so the
/// 6 digit code can be shown on the PC screen.
/// </summary>
internal sealed class PhonePairer : IDisposable
{
    /// <summary>
    /// Query text that filters association endpoints by protocol id; it is passed to CreateWatcher
    /// together with AssociationEndpoint.
    /// </summary>
    private const string BluetoothAepQuery = "System.Devices.Aep.ProtocolId:=\"{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}\"";
    /// <summary>
    /// Requested as an extra property so that added and updated entries carry it for ReadPaired.
    /// </summary>
    private const string IsPairedProperty = "System.Devices.Aep.IsPaired";

    /// <summary>
    /// Watcher callbacks can run on other threads, so every access to _devices takes this lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Holds the latest DeviceInformation for each id, so Updated deltas can be applied to it. Keys
    /// ignore case.
    /// </summary>
    private readonly Dictionary<string, DeviceInformation> _devices = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Non-null from StartScan until StopScan; while it is set, StartScan does nothing.
    /// </summary>
    private DeviceWatcher? _watcher;

    /// <summary>
    /// Raised on the watcher's threads, so handlers must move to their own thread themselves.
    /// </summary>
    public event Action<FoundDevice>? DeviceFound;

    public event Action<string>? DeviceLost;

    public void StartScan()
    {
        if (_watcher is not null)
        {
            return;
        }

        try
        {
            DeviceWatcher watcher = DeviceInformation.CreateWatcher(
                BluetoothAepQuery, new[] { IsPairedProperty }, DeviceInformationKind.AssociationEndpoint);
            watcher.Added += OnAdded;
            watcher.Updated += OnUpdated;
            watcher.Removed += OnRemoved;
            watcher.EnumerationCompleted += (sender, args) => { };
            watcher.Stopped += (sender, args) => { };
            _watcher = watcher;
            watcher.Start();
        }
        catch (Exception ex)
        {
            Log.Write("pair scan failed: " + ex.Message);
        }
    }

    public void StopScan()
    {
        DeviceWatcher? watcher = _watcher;
        if (watcher is null)
        {
            return;
        }

        // Cleared before stopping, so a later StartScan can create a new watcher even if Stop
        // throws.
        _watcher = null;
        try
        {
            DeviceWatcherStatus state = watcher.Status;
            // Stop is called only while the watcher is running; other states are left alone.
            if (state == DeviceWatcherStatus.Started || state == DeviceWatcherStatus.EnumerationCompleted)
            {
                watcher.Stop();
            }
        }
        catch (Exception ex) { Log.Write("pair scan stop failed: " + ex.Message); }
    }

    /// <summary>
    /// Pairs with a device and accepts the 6 digit code on this PC. If it is already
    /// paired and <paramref name="unpairFirst"/> is set, it is forgotten so pairing can
    /// start again from a clean state.
    /// </summary>
    public async Task<PairOutcome> PairAsync(string deviceId, bool unpairFirst, Action<string> onCode)
    {
        try
        {
            // A fresh lookup gives the current paired state rather than the flag from the scan
            // list.
            DeviceInformation info = await DeviceInformation.CreateFromIdAsync(deviceId);
            if (info.Pairing.IsPaired)
            {
                if (!unpairFirst)
                {
                    return new PairOutcome(false, "AlreadyPaired");
                }

                // After unpairing, the device is read again so the pairing object reflects the
                // unpaired state.
                await info.Pairing.UnpairAsync();
                info = await DeviceInformation.CreateFromIdAsync(deviceId);
            }

            DeviceInformationCustomPairing custom = info.Pairing.Custom;
            // A named local function, so the same delegate can be removed in the finally block.
            void OnRequested(DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs e)
            {
                try
                {
                    // Pin may be null for confirm-only requests and is then passed as an empty
                    // string. Callback errors are logged so that Accept still runs.
                    onCode(e.Pin ?? string.Empty);
                }
                catch (Exception ex) { Log.Write("pair code callback failed: " + ex.Message); }
                // Confirms on this side; the phone still has to confirm on its side.
                e.Accept();
            }

            custom.PairingRequested += OnRequested;
            try
            {
                // Offers confirm-only, display-pin and pin-match ceremonies and asks for at least
                // encryption. The handler above accepts whichever one is requested.
                DevicePairingResult result = await custom.PairAsync(
                    DevicePairingKinds.ConfirmOnly | DevicePairingKinds.DisplayPin | DevicePairingKinds.ConfirmPinMatch,
                    DevicePairingProtectionLevel.Encryption);
                Log.Write("pair result: " + result.Status.ToString());
                // Ok is true only for Paired; Status carries the result name either way.
                return new PairOutcome(result.Status == DevicePairingResultStatus.Paired, result.Status.ToString());
            }
            finally
            {
                // Runs on both return and exception, so no handler is left attached.
                custom.PairingRequested -= OnRequested;
            }
        }
        catch (Exception ex)
        {
            Log.Write("pair failed: " + ex.Message);
            // The exception message becomes Status, which PairWindow shows to the user.
            return new PairOutcome(false, ex.Message);
        }
    }

    /// <summary>
    /// Looks up the device id that belongs to a Bluetooth address, or null if none is found.
    /// </summary>
    public async Task<string?> FindIdByAddressAsync(ulong address)
    {
        using BluetoothDevice? device = await BluetoothDevice.FromBluetoothAddressAsync(address);
        // Null when no device is found for the address.
        return device?.DeviceInformation.Id;
    }

    /// <summary>
    /// Twelve hex digits, optionally separated by ':' or '-', to the 48 bit number, or null
    /// if it is not that.
    /// </summary>
    public static ulong? ParseAddress(string? text)
    {
        if (text is null)
        {
            return null;
        }

        // For example, "AA:BB:CC:DD:EE:FF" becomes "AABBCCDDEEFF": 12 digits, parsed as
        // 0xAABBCCDDEEFF. Twelve hex digits are at most 48 bits, so the value always fits in a
        // ulong.
        string hex = text.Replace(":", string.Empty).Replace("-", string.Empty).Trim();
        if (hex.Length != 12 || !ulong.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong value))
        {
            return null;
        }

        return value;
    }

    public void Dispose()
    {
        StopScan();
    }

    private void OnAdded(DeviceWatcher sender, DeviceInformation info)
    {
        try
        {
            lock (_gate)
            {
                // Stored even without a name, so a later update can supply one.
                _devices[info.Id] = info;
            }

            string? name = info.Name;
            // Only named entries are reported. Unnamed ones are reported by OnUpdated once a name
            // arrives.
            if (!string.IsNullOrEmpty(name))
            {
                DeviceFound?.Invoke(new FoundDevice(info.Id, name, ReadPaired(info, info.Properties)));
            }
        }
        catch (Exception ex) { Log.Write("pair device added failed: " + ex.Message); }
    }

    private void OnUpdated(DeviceWatcher sender, DeviceInformationUpdate args)
    {
        try
        {
            DeviceInformation? info;
            lock (_gate)
            {
                // Updates for ids that were never added are ignored.
                _devices.TryGetValue(args.Id, out info);
            }

            if (info is null)
            {
                return;
            }

            info.Update(args);
            string? name = info.Name;
            if (!string.IsNullOrEmpty(name))
            {
                // Reads the paired flag from the update's properties and falls back to
                // info.Pairing when the update lacks it.
                DeviceFound?.Invoke(new FoundDevice(info.Id, name, ReadPaired(info, args.Properties)));
            }
        }
        catch (Exception ex) { Log.Write("pair device updated failed: " + ex.Message); }
    }

    private void OnRemoved(DeviceWatcher sender, DeviceInformationUpdate args)
    {
        try
        {
            lock (_gate)
            {
                _devices.Remove(args.Id);
            }

            // Raised for every removal, including devices never reported; PairWindow ignores ids
            // it does not list.
            DeviceLost?.Invoke(args.Id);
        }
        catch (Exception ex) { Log.Write("pair device removed failed: " + ex.Message); }
    }

    private static bool ReadPaired(DeviceInformation info, IReadOnlyDictionary<string, object>? properties)
    {
        // The value is usually a bool. Any other value goes through Convert.ToBoolean, so "True"
        // gives true. If conversion fails, the pairing object decides; if that also throws, the
        // result is false.
        if (properties is not null && properties.TryGetValue(IsPairedProperty, out object? value) && value is not null)
        {
            if (value is bool b)
            {
                return b;
            }

            try
            {
                return Convert.ToBoolean(value);
            }
            catch (Exception)
            {
            }
        }

        try
        {
            return info.Pairing.IsPaired;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
