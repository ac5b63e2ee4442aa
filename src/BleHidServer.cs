/*
 * Publishes a Bluetooth LE GATT service with HID-over-GATT characteristics, then sends keyboard
 * and mouse input reports to a paired phone as notifications. StartAsync must run first. It parses
 * and checks the report map, creates each characteristic and its Report Reference descriptor, and
 * wires the read, write and subscription handlers. It then waits for advertising to reach Started.
 * The handlers and the two Notify methods share the attribute arrays behind one lock, and the
 * subscriber counts decide whether a notify is sent at all.
 */
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Security.Cryptography;

namespace PhoneKvm;

/// <summary>
/// BLE HID-over-GATT peripheral hosted on this PC: a keyboard and a mouse in a single
/// Bluetooth LE device. A phone pairs with this GATT server and uses it as its
/// keyboard and mouse.
/// </summary>
public class BleHidServer : IHidLink
{
    // The HID report descriptor for both keyboard and mouse (keyboard report ID 1,
    // mouse report ID 2). One service carries both, so one pairing drives both.
    private const string ReportMapHex =
        "05010906A1018501050719E029E7150025017501950881029501750881011500250195057501050819012905910295017503910195067508150025650507190029658100C005010902A10185020901A1000509190129031500250195037501810295017505810105010930093116018026FF7F75109502810609381581257F750895018106C0C0";

    /// <summary>
    /// Expected decoded size of ReportMapHex. Convert.FromHexString yields one byte per two hex
    /// characters, so 270 characters give 135 bytes, and StartAsync refuses to continue on any
    /// other length.
    /// </summary>
    private const int ReportMapLength = 135;

    /// <summary>
    /// Kept for the Notify methods. These stay null until StartAsync has created both input report
    /// characteristics, and a notify that finds null sends nothing.
    /// </summary>
    private GattLocalCharacteristic? _mouseCharacteristic;
    private GattLocalCharacteristic? _keyboardCharacteristic;
    /// <summary>
    /// Assigned as soon as the service exists, before later steps can fail, so Stop can still stop
    /// advertising after StartAsync returned false.
    /// </summary>
    private GattServiceProvider? _provider;

    // Subscriber counts. Volatile because the callback runs off a GATT thread while
    // the notify calls read them from their own.
    private volatile int _mouseSubscribers;
    private volatile int _keyboardSubscribers;

    /// <summary>
    /// Read-only view of the counts last reported by the subscription handlers; zero until a client
    /// subscribes.
    /// </summary>
    public int MouseSubscribers => _mouseSubscribers;
    public int KeyboardSubscribers => _keyboardSubscribers;

    // U(0x1812) = HID Service, U(0x2A4A) = HID Information, U(0x2A4B) = Report Map,
    // U(0x2A4C) = HID Control Point, U(0x2A4E) = Protocol Mode, U(0x2A4D) = Report,
    // U(0x2908) = Report Reference.
    private static readonly System.Guid HidServiceUuid = U(0x1812);
    private static readonly System.Guid HidInformationUuid = U(0x2A4A);
    private static readonly System.Guid ReportMapUuid = U(0x2A4B);
    private static readonly System.Guid HidControlPointUuid = U(0x2A4C);
    private static readonly System.Guid ProtocolModeUuid = U(0x2A4E);
    private static readonly System.Guid ReportCharacteristicUuid = U(0x2A4D);
    private static readonly System.Guid ReportReferenceUuid = U(0x2908);

    // The HID attribute values. GATT reads and writes arrive on arbitrary thread-pool
    // threads and the notify calls replace the reports, so every access goes through
    // the lock.
    private readonly object _valueGate = new();

    /// <summary>
    /// Served unchanged to HID Information reads; nothing in this class replaces it.
    /// </summary>
    private byte[] _hidInformation = new byte[] { 0x11, 0x01, 0x00, 0x03 };
    /// <summary>
    /// Empty until StartAsync stores the decoded and length-checked map.
    /// </summary>
    private byte[] _reportMap = System.Array.Empty<byte>();
    private byte[] _protocolMode = new byte[] { 0x01 };
    /// <summary>
    /// Zero-filled until the first notify, sized to the 8-byte keyboard and 6-byte mouse reports;
    /// the Notify methods replace these references with the caller's arrays.
    /// </summary>
    private byte[] _keyboardReport = new byte[8];
    private byte[] _keyboardLed = new byte[1];
    private byte[] _mouseReport = new byte[6];

    /// <summary>
    /// Each getter returns the current array reference under the lock, so a GATT thread sees the
    /// latest reference published by a setter or notify.
    /// </summary>
    private byte[] GetHidInformation() { lock (_valueGate) return _hidInformation; }
    private byte[] GetReportMap() { lock (_valueGate) return _reportMap; }
    private byte[] GetProtocolMode() { lock (_valueGate) return _protocolMode; }
    private byte[] GetKeyboardReport() { lock (_valueGate) return _keyboardReport; }
    private byte[] GetKeyboardLed() { lock (_valueGate) return _keyboardLed; }
    private byte[] GetMouseReport() { lock (_valueGate) return _mouseReport; }

    /// <summary>
    /// Setters install a fresh one-byte array instead of writing into the old one, so an array a
    /// reader already holds keeps its contents.
    /// </summary>
    private void SetProtocolMode(byte value) { lock (_valueGate) _protocolMode = new[] { value }; }
    private void SetKeyboardLed(byte value) { lock (_valueGate) _keyboardLed = new[] { value }; }

    /// <summary>
    /// Formats bytes as space-separated uppercase pairs for the log, e.g. { 0x01, 0xAB } becomes
    /// "01 AB"; null or empty gives an empty string.
    /// </summary>
    private static string Hex(byte[] bytes) =>
        bytes is null || bytes.Length == 0 ? string.Empty : string.Join(" ", bytes.Select(b => b.ToString("X2")));

    /// <summary>
    /// Returns true only when every step succeeded and advertising reached Started. Any failure is
    /// logged and returns false without undoing earlier steps.
    /// </summary>
    public async Task<bool> StartAsync()
    {
        // The map uses a fixed 8-byte keyboard report (report ID 1) and a fixed
        // 6-byte mouse report (report ID 2), and its length is checked so a miscount
        // fails loudly here rather than silently at the host.
        byte[] reportMap;
        try
        {
            // A malformed string, such as one with an odd length or a non-hex character, throws
            // here and becomes a false return.
            reportMap = System.Convert.FromHexString(ReportMapHex);
        }
        catch (System.Exception ex)
        {
            Log.Write("report map parse failed: " + ex.Message);
            return false;
        }

        Log.Write("report map length = " + reportMap.Length);
        if (reportMap.Length != ReportMapLength)
        {
            Log.Write("REPORT MAP WRONG LENGTH");
            return false;
        }

        // Published under the lock because the Report Map read handler fetches it through
        // GetReportMap.
        lock (_valueGate)
        {
            _reportMap = reportMap;
        }

        // Every read and write below uses this level, so the phone needs an encrypted link before
        // any attribute can be read or written.
        GattProtectionLevel protection = GattProtectionLevel.EncryptionRequired;

        GattServiceProviderResult result;
        try
        {
            result = await GattServiceProvider.CreateAsync(HidServiceUuid);
        }
        catch (System.Exception ex)
        {
            Log.Write("service create threw: " + ex.Message);
            return false;
        }
        if (result.Error != Windows.Devices.Bluetooth.BluetoothError.Success)
        {
            Log.Write("service create failed: " + result.Error);
            return false;
        }
        var provider = result.ServiceProvider;
        if (provider is null)
        {
            Log.Write("service provider is null");
            return false;
        }
        _provider = provider;
        Log.Write("service created: " + HidServiceUuid);

        var service = provider.Service;

        var hidInfo = await CreateCharacteristicAsync(service, HidInformationUuid, "HID Information", new GattLocalCharacteristicParameters
        {
            CharacteristicProperties = GattCharacteristicProperties.Read,
            ReadProtectionLevel = protection
        });
        if (hidInfo is null) return false;

        var reportMapChar = await CreateCharacteristicAsync(service, ReportMapUuid, "Report Map", new GattLocalCharacteristicParameters
        {
            CharacteristicProperties = GattCharacteristicProperties.Read,
            ReadProtectionLevel = protection
        });
        if (reportMapChar is null) return false;

        var controlPoint = await CreateCharacteristicAsync(service, HidControlPointUuid, "HID Control Point", new GattLocalCharacteristicParameters
        {
            CharacteristicProperties = GattCharacteristicProperties.WriteWithoutResponse,
            WriteProtectionLevel = protection
        });
        if (controlPoint is null) return false;

        var protocolMode = await CreateCharacteristicAsync(service, ProtocolModeUuid, "Protocol Mode", new GattLocalCharacteristicParameters
        {
            CharacteristicProperties = GattCharacteristicProperties.Read | GattCharacteristicProperties.WriteWithoutResponse,
            ReadProtectionLevel = protection,
            WriteProtectionLevel = protection
        });
        if (protocolMode is null) return false;

        // The keyboard input, LED output and mouse input characteristics share the Report UUID;
        // only the Report Reference descriptors added below tell a host which is which.
        var keyboardInput = await CreateCharacteristicAsync(service, ReportCharacteristicUuid, "Keyboard input Report", new GattLocalCharacteristicParameters
        {
            CharacteristicProperties = GattCharacteristicProperties.Read | GattCharacteristicProperties.Notify,
            ReadProtectionLevel = protection
        });
        if (keyboardInput is null) return false;

        // Accepts both write kinds; AttachWriteHandler replies only to writes that asked for a
        // response.
        var keyboardLed = await CreateCharacteristicAsync(service, ReportCharacteristicUuid, "Keyboard LED output Report", new GattLocalCharacteristicParameters
        {
            CharacteristicProperties = GattCharacteristicProperties.Read | GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse,
            ReadProtectionLevel = protection,
            WriteProtectionLevel = protection
        });
        if (keyboardLed is null) return false;

        var mouseInput = await CreateCharacteristicAsync(service, ReportCharacteristicUuid, "Mouse input Report", new GattLocalCharacteristicParameters
        {
            CharacteristicProperties = GattCharacteristicProperties.Read | GattCharacteristicProperties.Notify,
            ReadProtectionLevel = protection
        });
        if (mouseInput is null) return false;

        // Stored before the descriptors are added. If a later step fails these stay set, but
        // notifies still wait for a subscriber.
        _mouseCharacteristic = mouseInput;
        _keyboardCharacteristic = keyboardInput;

        // Each descriptor value is the pair (report ID, report type). IDs 1 and 2 match the
        // keyboard and mouse IDs in the report map, and type 0x01 marks an input report while 0x02
        // marks an output report.
        if (!await AddReportReferenceAsync(keyboardInput, "Keyboard input Report", 0x01, 0x01, protection)) return false;
        if (!await AddReportReferenceAsync(keyboardLed, "Keyboard LED output Report", 0x01, 0x02, protection)) return false;
        if (!await AddReportReferenceAsync(mouseInput, "Mouse input Report", 0x02, 0x01, protection)) return false;

        // Handlers are attached after every characteristic and descriptor exists and before
        // advertising starts, so no client can reach an attribute without its handler.
        AttachReadHandler(hidInfo, "HID Information", GetHidInformation);
        AttachReadHandler(reportMapChar, "Report Map", GetReportMap);
        AttachReadHandler(protocolMode, "Protocol Mode", GetProtocolMode);
        AttachReadHandler(keyboardInput, "Keyboard input Report", GetKeyboardReport);
        AttachReadHandler(keyboardLed, "Keyboard LED output Report", GetKeyboardLed);
        AttachReadHandler(mouseInput, "Mouse input Report", GetMouseReport);

        // Control Point writes are logged and discarded; nothing is stored.
        AttachWriteHandler(controlPoint, "HID Control Point", value => { });
        AttachWriteHandler(protocolMode, "Protocol Mode", value => SetProtocolMode(value));
        AttachWriteHandler(keyboardLed, "Keyboard LED output Report", value => SetKeyboardLed(value));

        // These counts gate NotifyKeyboardAsync and NotifyMouseAsync.
        AttachSubscriberHandler(keyboardInput, "Keyboard input Report", count => _keyboardSubscribers = count);
        AttachSubscriberHandler(mouseInput, "Mouse input Report", count => _mouseSubscribers = count);

        // Only logs status changes; whether advertising started is decided by the polling loop
        // below.
        provider.AdvertisementStatusChanged += (sender, args) =>
        {
            try
            {
                Log.Write("advertising: " + args.Status + " error=" + args.Error);
            }
            catch (System.Exception ex)
            {
                Log.Write("advertising status handler failed: " + ex.Message);
            }
        };

        try
        {
            provider.StartAdvertising(new GattServiceProviderAdvertisingParameters
            {
                IsConnectable = true,
                IsDiscoverable = true
            });
        }
        catch (System.Exception ex)
        {
            // A throw here is logged but not returned; the polling loop then times out and
            // StartAsync returns false.
            Log.Write("advertising start threw: " + ex.Message);
        }

        // Advertising starts asynchronously, so poll the provider's status for up to
        // ten seconds.
        System.DateTime deadline = System.DateTime.UtcNow.AddSeconds(10);
        bool advertising = false;
        // Checks every 200 ms, so about 50 checks before the ten-second deadline; the flag stays
        // false if Started never appears.
        while (System.DateTime.UtcNow < deadline)
        {
            if (provider.AdvertisementStatus == GattServiceProviderAdvertisementStatus.Started)
            {
                advertising = true;
                break;
            }
            await Task.Delay(200);
        }

        if (!advertising)
        {
            Log.Write("advertising did not start");
            return false;
        }

        Log.Write("READY: pair this PC from the phone's Bluetooth settings");
        return true;
    }

    /// <summary>
    /// Stores the report first even with no subscribers, so a later read of the Mouse input Report
    /// returns the latest state. Notify failures are logged, not thrown.
    /// </summary>
    public async Task NotifyMouseAsync(byte[] report)
    {
        lock (_valueGate)
        {
            _mouseReport = report;
        }

        // Notify only while a client has the mouse stream enabled.
        if (_mouseSubscribers == 0) return;
        GattLocalCharacteristic? c = _mouseCharacteristic;
        if (c is null) return;

        try
        {
            await c.NotifyValueAsync(CryptographicBuffer.CreateFromByteArray(report));
        }
        catch (System.Exception ex)
        {
            Log.Write("notify mouse failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Follows the same path as NotifyMouseAsync, using the keyboard report, characteristic and
    /// subscriber count.
    /// </summary>
    public async Task NotifyKeyboardAsync(byte[] report)
    {
        lock (_valueGate)
        {
            _keyboardReport = report;
        }

        // Notify only while a client has the keyboard stream enabled.
        if (_keyboardSubscribers == 0) return;
        GattLocalCharacteristic? c = _keyboardCharacteristic;
        if (c is null) return;

        try
        {
            await c.NotifyValueAsync(CryptographicBuffer.CreateFromByteArray(report));
        }
        catch (System.Exception ex)
        {
            Log.Write("notify keyboard failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Does nothing if StartAsync never created a provider; otherwise it stops advertising and logs
    /// any exception instead of throwing it.
    /// </summary>
    public void Stop()
    {
        var p = _provider;
        if (p is null) return;
        try
        {
            p.StopAdvertising();
        }
        catch (System.Exception ex)
        {
            Log.Write("stop advertising threw: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds a 128-bit UUID from a 16-bit Bluetooth SIG short id by placing it in the first field
    /// of the Bluetooth Base UUID, 0000xxxx-0000-1000-8000-00805F9B34FB.
    /// </summary>
    private static System.Guid U(ushort id) => new System.Guid(id, 0, 0x1000, 0x80, 0x00, 0x00, 0x80, 0x5f, 0x9b, 0x34, 0xfb);

    /// <summary>
    /// Turns both a non-Success error and an exception into null, which StartAsync treats as
    /// failure.
    /// </summary>
    private static async Task<GattLocalCharacteristic?> CreateCharacteristicAsync(
        GattLocalService service,
        System.Guid uuid,
        string name,
        GattLocalCharacteristicParameters parameters)
    {
        try
        {
            var result = await service.CreateCharacteristicAsync(uuid, parameters);
            Log.Write("created " + name + ": " + result.Error);
            if (result.Error != Windows.Devices.Bluetooth.BluetoothError.Success) return null;
            return result.Characteristic;
        }
        catch (System.Exception ex)
        {
            Log.Write("created " + name + " threw: " + ex.Message);
            return null;
        }
    }

    private static async Task<bool> AddReportReferenceAsync(
        GattLocalCharacteristic characteristic,
        string name,
        byte reportId,
        byte reportType,
        GattProtectionLevel protection)
    {
        try
        {
            // StaticValue lets the stack answer reads of the descriptor itself, so no read handler
            // is attached for it.
            var result = await characteristic.CreateDescriptorAsync(ReportReferenceUuid, new GattLocalDescriptorParameters
            {
                ReadProtectionLevel = protection,
                StaticValue = CryptographicBuffer.CreateFromByteArray(new[] { reportId, reportType })
            });
            Log.Write("descriptor " + name + ": " + result.Error);
            return result.Error == Windows.Devices.Bluetooth.BluetoothError.Success;
        }
        catch (System.Exception ex)
        {
            Log.Write("descriptor " + name + " threw: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Calls getValue at each request rather than capturing a value once, so every read sees the
    /// newest array.
    /// </summary>
    private void AttachReadHandler(GattLocalCharacteristic characteristic, string name, System.Func<byte[]> getValue)
    {
        characteristic.ReadRequested += async (sender, args) =>
        {
            try
            {
                // The deferral keeps the request open across the awaits; disposing it at the end
                // of the handler completes it.
                using var deferral = args.GetDeferral();
                var request = await args.GetRequestAsync();
                // A null request is logged and left unanswered.
                if (request is null)
                {
                    Log.Write("read " + name + ": request null (not allowed yet)");
                    return;
                }
                byte[] value = getValue();
                // The value is sent from the request's offset on, so a long read gets each piece
                // in turn.
                request.RespondWithValue(CryptographicBuffer.CreateFromByteArray(value.Skip((int)request.Offset).ToArray()));
                // The logged length is that of the whole value, not the part sent.
                Log.Write("read " + name + " offset=" + request.Offset + " len=" + value.Length);
            }
            catch (System.Exception ex)
            {
                Log.Write("read " + name + " failed: " + ex.Message);
            }
        };
    }

    private void AttachWriteHandler(GattLocalCharacteristic characteristic, string name, System.Action<byte> store)
    {
        characteristic.WriteRequested += async (sender, args) =>
        {
            try
            {
                using var deferral = args.GetDeferral();
                var request = await args.GetRequestAsync();
                if (request is null)
                {
                    Log.Write("write " + name + ": request null (not allowed yet)");
                    return;
                }
                // Only the first byte is passed to store. An empty write stores nothing, and any
                // extra bytes are dropped.
                byte[] value = request.Value.ToArray();
                Log.Write("write " + name + ": " + Hex(value));
                if (value.Length > 0) store(value[0]);
                // Write-without-response requests get no reply.
                if (request.Option == GattWriteOption.WriteWithResponse)
                {
                    request.Respond();
                }
            }
            catch (System.Exception ex)
            {
                Log.Write("write " + name + " failed: " + ex.Message);
            }
        };
    }

    private void AttachSubscriberHandler(GattLocalCharacteristic characteristic, string name, System.Action<int> setCount)
    {
        characteristic.SubscribedClientsChanged += (sender, args) =>
        {
            try
            {
                // Takes the count from the sender's current client list, so each change replaces
                // the stored count rather than adjusting it.
                int count = sender.SubscribedClients.Count;
                setCount(count);
                Log.Write(name + " subscribers = " + count);
            }
            catch (System.Exception ex)
            {
                Log.Write(name + " subscriber handler failed: " + ex.Message);
            }
        };
    }
}
