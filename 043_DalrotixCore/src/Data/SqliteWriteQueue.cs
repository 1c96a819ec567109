/*
 * Runs write actions one at a time by executing each inside a single lock, on the caller's thread,
 * and hands back the action's result. Once Dispose has run, Enqueue skips the action and returns
 * default.
 */
namespace Dalrotix.Core.Data;

public sealed class SqliteWriteQueue : IDisposable
{
    private readonly SemaphoreSlim _semaphore;
    private readonly Lock _locker = new();
    private int _disposed;
    private bool _isDisposed;

    public SqliteWriteQueue()
    {

    }

    public void Dispose()
    {
        // Exchange lets only the first Dispose call go on; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        try
        {
            _semaphore?.Dispose();
            _isDisposed = true;
        }
        catch
        {

        }
    }

    internal void Enqueue(Action executeAction)
    {
        // This check is made before taking the lock.
        if (_isDisposed)
            return;

        lock (_locker)
        {
            executeAction();
        }
    }

    internal TResult Enqueue<TResult>(Func<TResult> executeAction)
    {
        if (_isDisposed)
            return default;

        lock (_locker)
        {
            return executeAction();
        }
    }

    private static void TryRelease(SemaphoreSlim semaphore)
    {
        try
        {
            semaphore.Release();
        }
        catch (ObjectDisposedException)
        {
            /*do nothing*/
        }
    }
}
