// A stand-in for the WinRT Windows.Devices.Bluetooth.BluetoothError on Windows, used under Mono.
namespace Windows.Devices.Bluetooth;

public enum BluetoothError
{
    Success,
    /// <summary>The stand-in's listening port is taken by another program.</summary>
    ResourceInUse,
    OtherError,
}
