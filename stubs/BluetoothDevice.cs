// A stand-in for the WinRT Windows.Devices.Bluetooth.BluetoothDevice on Windows, used under Mono:
// a phone of NearbyPhones looked up by its address.
using Windows.Devices.Enumeration;

namespace Windows.Devices.Bluetooth;

public sealed class BluetoothDevice : IDisposable
{
    private BluetoothDevice(DeviceInformation deviceInformation) => DeviceInformation = deviceInformation;

    public DeviceInformation DeviceInformation { get; }

    /// <summary>Null when no phone in the list has this 48-bit address.</summary>
    public static Task<BluetoothDevice?> FromBluetoothAddressAsync(ulong bluetoothAddress) => Task.Run(() =>
    {
        NearbyPhone? phone = NearbyPhones.Find(bluetoothAddress);
        return phone is null ? null : new BluetoothDevice(new DeviceInformation(phone));
    });

    /// <summary>Holds no link to let go of.</summary>
    public void Dispose()
    {
    }
}
