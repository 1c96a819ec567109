/*
 * Holds text either as an owned string or as a slice of a larger buffer, and compares and hashes
 * it by its characters only, so a string and a slice with the same characters are equal and hash
 * alike. The string form keeps its string, so ToString returns it as is; the slice form builds a
 * new string on each ToString or string conversion.
 */
namespace Dalrotix.HtmlParser.Abstractions.Common;

/// <summary>
/// Text held either as a string or as a slice of the source, compared by its characters.
/// </summary>
public readonly struct StringOrMemory : IEquatable<StringOrMemory>
{
    private readonly string _string;
    private readonly ReadOnlyMemory<char> _memory;

    public StringOrMemory(string value)
    {
        // A null string is stored as empty, so the value never holds null text.
        _string = value ?? string.Empty;
        _memory = _string.AsMemory();
    }

    public StringOrMemory(ReadOnlyMemory<char> value)
    {
        // A null string marks the slice form for ToString.
        _string = null;
        _memory = value;
    }

    public ReadOnlyMemory<char> Memory => _memory;

    public ReadOnlySpan<char> Span => _memory.Span;

    public int Length => _memory.Length;

    public bool Equals(StringOrMemory other) => Span.SequenceEqual(other.Span);

    /// <summary>
    /// A null argument compares as empty, so a value made from "" equals null.
    /// </summary>
    public bool Equals(string other) => Span.SequenceEqual((other ?? string.Empty).AsSpan());

    public override bool Equals(object obj) => obj switch
    {
        StringOrMemory other => Equals(other),
        string text => Equals(text),
        _ => false
    };

    /// <summary>
    /// Ordinal hash over the characters, so it agrees with Equals whichever form holds the text.
    /// </summary>
    public override int GetHashCode() => string.GetHashCode(Span, StringComparison.Ordinal);

    public override string ToString() => _string ?? _memory.ToString();

    public static implicit operator StringOrMemory(string value) => new(value);

    public static implicit operator StringOrMemory(ReadOnlyMemory<char> value) => new(value);

    public static implicit operator string(StringOrMemory value) => value.ToString();

    public static bool operator ==(StringOrMemory left, StringOrMemory right) => left.Equals(right);

    public static bool operator !=(StringOrMemory left, StringOrMemory right) => !left.Equals(right);
}
