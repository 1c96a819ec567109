namespace Dalrotix.Robotstxt;

using System;
using System.Buffers;

/// <summary>
/// Growable storage rented from ArrayPool: it starts empty, grows to at least sixteen items and then
/// doubles, copying the written contents over, and returns its buffer on dispose.
/// </summary>
internal sealed class PooledList<T> : IDisposable where T : unmanaged
{
    /// <summary>
    /// Starts empty, backed by a static empty array; every later buffer is rented when it grows.
    /// </summary>
    private T[] _items = [];

    private int _count;

    /// <summary>The number of written items.</summary>
    public int Count => this._count;

    /// <summary>The written items.</summary>
    public Span<T> AsSpan() => this._items.AsSpan(0, this._count);

    /// <summary>Appends one item, regrowing geometrically when the buffer is full.</summary>
    public void Add(T value)
    {
        if (this._count == this._items.Length)
        {
            this.Grow();
        }

        this._items[this._count++] = value;
    }

    /// <summary>
    /// Forgets the written items but keeps the rented buffer for the next writes.
    /// </summary>
    public void Clear() => this._count = 0;

    /// <summary>Returns the buffer and forgets the content.</summary>
    public void Dispose()
    {
        if (this._items.Length is not 0)
        {
            ArrayPool<T>.Shared.Return(this._items);
        }

        this._items = [];
        this._count = 0;
    }

    /// <summary>
    /// Regrows the buffer to at least double the current size, or sixteen slots on the first push,
    /// copying the written contents over.
    /// </summary>
    private void Grow()
    {
        var required = checked(this._count + 1);
        var geometric = (int)Math.Min((long)this._items.Length * 2, Array.MaxLength);
        var rented = ArrayPool<T>.Shared.Rent(Math.Max(required, Math.Max(16, geometric)));

        this.AsSpan().CopyTo(rented);

        if (this._items.Length is not 0)
        {
            ArrayPool<T>.Shared.Return(this._items);
        }

        this._items = rented;
    }
}
