namespace PhoneKvm;

/// <summary>
/// Where the engine sends its reports: the Bluetooth server itself in the host, or the pipe to the
/// host in the UI.
/// </summary>
public interface IHidLink
{
    int MouseSubscribers { get; }
    int KeyboardSubscribers { get; }
    Task NotifyMouseAsync(byte[] report);
    Task NotifyKeyboardAsync(byte[] report);
}
