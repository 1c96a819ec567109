/*
 * Runs each caller's delegate synchronously under one shared lock, so only one action runs at a
 * time per instance. After Dispose, actions are skipped and the generic overload returns default.
 */
using System;
using System.Threading;

namespace Dalrotix.Core.Data;

public sealed class SqliteWriteQueue : IDisposable
{
    private readonly object _locker = new object();
    private readonly SemaphoreSlim _semaphore;
    private int _disposed;

    private bool _isDisposed;

    public SqliteWriteQueue()
    {
    }

    public void Dispose()
    {
        // Interlocked.Exchange lets only the first Dispose call proceed. Every later call sees 1
        // and returns at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        try
        {
            _semaphore?.Dispose();
            _isDisposed = true;
        }
        catch
        {
            // ignore if already disposed
        }
    }

    internal void Enqueue(Action executeAction)
    {
        if (_isDisposed)
        {
            return;
        }

        lock (_locker)
        {
            executeAction();
        }
    }

    internal TResult Enqueue<TResult>(Func<TResult> executeAction)
    {
        if (_isDisposed)
        {
            return default!;
        }

        TResult result;
        lock (_locker)
        {
            result = executeAction.Invoke();
        }

        return result;
    }
}
