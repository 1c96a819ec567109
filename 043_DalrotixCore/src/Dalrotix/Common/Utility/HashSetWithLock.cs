using Microsoft.Extensions.ObjectPool;

namespace Dalrotix.Common.Utility;

/// <summary>
/// A hash set shared between threads: every call takes the set's lock.
/// </summary>
public sealed class HashSetWithLock<T>
{
    private readonly HashSet<T> _items = new();
    private readonly Lock _lock = new();

    public bool Remove(T item)
    {
        lock (_lock)
        {
            return _items.Remove(item);
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _items.Clear();
        }
    }

    /// <summary>Takes every item out of the set in one step.</summary>
    public List<T> ReadAllAndClear()
    {
        lock (_lock)
        {
            var items = _items.ToList();
            _items.Clear();
            return items;
        }
    }
}

/// <summary>
/// Pools HashSetWithLock instances; a set given back is emptied before it is reused.
/// </summary>
public sealed class HashSetWithLockWithItemsObjectPolicy<T> : PooledObjectPolicy<HashSetWithLock<T>>
{
    public override HashSetWithLock<T> Create() => new();

    public override bool Return(HashSetWithLock<T> obj)
    {
        obj.Clear();
        return true;
    }
}
