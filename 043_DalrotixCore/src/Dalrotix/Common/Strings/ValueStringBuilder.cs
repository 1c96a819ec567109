/*
 * Rents a char array from ArrayPool, and Append grows it by renting a larger one and returning the
 * old one. Spans from AsSpan point into the current rented array, so they should not be used after
 * an Append that grows it or after Dispose.
 */
using System.Buffers;

namespace Dalrotix.Common.Strings;

/// <summary>
/// A string builder over a pooled char buffer; Dispose returns the buffer to the pool.
/// </summary>
public ref struct ValueStringBuilder
{
    /// <summary>
    /// The pool may hand back a longer array than asked for, so _length, not _buffer.Length, marks
    /// the written end.
    /// </summary>
    private char[] _buffer;
    private int _length;

    public ValueStringBuilder() : this(256)
    {
    }

    public ValueStringBuilder(int initialCapacity)
    {
        _buffer = ArrayPool<char>.Shared.Rent(initialCapacity);
        _length = 0;
    }

    public int Length => _length;

    public void Append(char value)
    {
        EnsureCapacity(1);
        _buffer[_length++] = value;
    }

    public void Append(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        EnsureCapacity(value.Length);
        value.CopyTo(0, _buffer, _length, value.Length);
        _length += value.Length;
    }

    public ReadOnlySpan<char> AsSpan() => _buffer.AsSpan(0, _length);

    public override string ToString() => AsSpan().ToString();

    public void Dispose()
    {
        var buffer = _buffer;
        // The empty array stands in after Dispose, so a second Dispose returns nothing again.
        _buffer = Array.Empty<char>();
        _length = 0;
        if (buffer.Length > 0)
        {
            ArrayPool<char>.Shared.Return(buffer);
        }
    }

    private void EnsureCapacity(int additional)
    {
        if (_length + additional <= _buffer.Length)
        {
            return;
        }

        // For example, a full 256-char buffer given a 300-char string rents Max(512, 556) = 556 or
        // more, then copies the 256 chars across.
        var larger = ArrayPool<char>.Shared.Rent(Math.Max(_buffer.Length * 2, _length + additional));
        _buffer.AsSpan(0, _length).CopyTo(larger);
        if (_buffer.Length > 0)
        {
            ArrayPool<char>.Shared.Return(_buffer);
        }
        _buffer = larger;
    }
}
