// Stand-in for the WinRT async operation and event handler types that BluetoothRfcommServer
// uses, for builds without Windows. Not the real Windows API.
namespace Windows.Foundation;

public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

/// <summary>
/// The work starts when AsTask hands it a cancellation token.
/// </summary>
public sealed class AsyncOperation<TResult>(Func<CancellationToken, Task<TResult>> start)
{
    public Task<TResult> AsTask(CancellationToken ct) => start(ct);
}
