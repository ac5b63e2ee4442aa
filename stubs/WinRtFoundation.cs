// A stand-in for the WinRT Windows.Foundation types (typed events and deferrals) on Windows,
// used under Mono.
namespace Windows.Foundation;

/// <summary>An event handler that is told which object raised the event.</summary>
public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

/// <summary>
/// Lets an event handler finish its work after it returns; the raiser waits for Complete (or
/// Dispose, which completes it).
/// </summary>
public sealed class Deferral : IDisposable
{
    private Action? _onComplete;

    internal Deferral(Action onComplete) => _onComplete = onComplete;

    /// <summary>Only the first call has an effect.</summary>
    public void Complete() => Interlocked.Exchange(ref _onComplete, null)?.Invoke();

    public void Dispose() => Complete();
}
