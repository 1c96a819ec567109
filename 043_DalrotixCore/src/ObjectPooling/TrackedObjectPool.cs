/*
 * Wraps another ObjectPool and counts gets, returns, creations and rejected returns with
 * Interlocked, so statistics can be read while other threads use the pool. Each Get marks the
 * object checked out, and each accepted Return clears the mark before handing the object back to
 * the inner pool. GetStatistics derives reuse and outstanding counts from these raw totals.
 */
using System.Threading;
using Microsoft.Extensions.ObjectPool;

namespace Dalrotix.Core.ObjectPooling;

public sealed class TrackedObjectPool<T> : ObjectPool<T> where T : class, IPoolable<T>, new()
{
    private readonly ObjectPool<T> _inner;

    private long _totalGets;
    private long _totalNonReturns;
    private long _totalReturns;
    private long _totalCreated;

    public TrackedObjectPool(ObjectPool<T> innerPool)
    {
        _inner = innerPool;
    }

    public T Get(out bool createdNow)
    {
        T entity = Get();

        // createdNow reports whether this lease is the object's first, as read from IsFirstLease
        // after the base Get.
        createdNow = entity.IsFirstLease;
        entity.IsCheckedOut = true;

        return entity;
    }

    public override T Get()
    {
        var entity = _inner.Get();

        Interlocked.Increment(ref _totalGets);

        if (entity.IsFirstLease)
        {
            Interlocked.Increment(ref _totalCreated);
        }

        entity.IsCheckedOut = true;

        return entity;
    }

    /// <summary>
    /// An object returned twice without a Get in between is passed on only once. The second call
    /// sees IsCheckedOut false, counts a non-return and drops the object.
    /// </summary>
    public override void Return(T obj)
    {
        if (obj.IsCheckedOut)
        {
            Interlocked.Increment(ref _totalReturns);

            // not thread safe but can't see a simple performant workaround..
            obj.IsCheckedOut = false;

            _inner.Return(obj);
        }
        else
        {
            Interlocked.Increment(ref _totalNonReturns);
        }
    }

    public PoolStatistics GetStatistics()
    {
        var gets = Interlocked.Read(ref _totalGets);
        var returns = Interlocked.Read(ref _totalReturns);
        var created = Interlocked.Read(ref _totalCreated);
        var nonReturns = Interlocked.Read(ref _totalNonReturns);

        // For example, 10 gets, 3 created and 8 returns give 7 reused and 2 currently checked out.
        // The counters are read one at a time, so under concurrent use the figures can come from
        // slightly different moments.
        var reused = gets - created;
        var checkedOut = gets - returns;

        return new PoolStatistics
        {
            TotalGets = gets,
            TotalReturns = returns,
            TotalCreated = created,
            TotalReused = reused,
            CurrentlyCheckedOut = checkedOut,
            TotalNonReturns = nonReturns,
            CurrentlyInPoolEstimate = null // Microsoft's pool doesn't expose this
        };
    }
}
