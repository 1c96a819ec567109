/*
 * Split hands back a ref-struct enumerator whose GetEnumerator is itself, so a foreach over the
 * result walks SplitEntry views. Each MoveNext keeps the unconsumed tail in _rest and cuts the
 * next piece off at the first character found in the separator set.
 */
namespace Dalrotix.Common.Extensions;

/// <summary>
/// Splits text into spans over the same characters without allocating. Every piece is yielded,
/// empty ones too ("a&&b" gives "a", "", "b"); a "\r\n" pair counts as one separator when both
/// characters are separators.
/// </summary>
public static class SpanSplitter
{
    /// <summary>
    /// Each constant is read as a set of single characters, so NewLine splits on either '\r' or
    /// '\n'.
    /// </summary>
    public static class Separaters
    {
        public const string NewLine = "\r\n";
        public const string Space = " ";
        public const string Comma = ",";
        public const string Semicolon = ";";
        public const string Ampersand = "&";
        public const string Equal = "=";
    }

    public static SplitEnumerator Split(this ReadOnlySpan<char> text, ReadOnlySpan<char> separators) => new(text, separators);

    public ref struct SplitEnumerator
    {
        private readonly ReadOnlySpan<char> _separators;
        private ReadOnlySpan<char> _rest;
        private bool _done;

        public SplitEnumerator(ReadOnlySpan<char> text, ReadOnlySpan<char> separators)
        {
            _rest = text;
            _separators = separators;
            _done = false;
            Current = default;
        }

        public SplitEntry Current { get; private set; }

        /// <summary>
        /// Returns a copy of the struct, so foreach advances its own copy and not the caller's
        /// value.
        /// </summary>
        public SplitEnumerator GetEnumerator() => this;

        public bool MoveNext()
        {
            if (_done)
            {
                return false;
            }

            var index = _rest.IndexOfAny(_separators);
            if (index < 0)
            {
                // No separator is left, so the remainder is the last piece. It can be empty: "a,"
                // gives "a" then "", and empty text gives one empty entry. _done then ends the
                // loop.
                Current = new SplitEntry(_rest);
                _rest = default;
                _done = true;
                return true;
            }

            // With NewLine, "a\r\nb" finds '\r' at 1 followed by '\n', so the length is 2 and the
            // pieces are "a" and "b". With separators "\r" only, the length is 1 and the next
            // piece starts with "\n".
            var length = _rest[index] == '\r' && index + 1 < _rest.Length && _rest[index + 1] == '\n' && _separators.Contains('\n') ? 2 : 1;
            Current = new SplitEntry(_rest[..index]);
            _rest = _rest[(index + length)..];
            return true;
        }
    }

    public readonly ref struct SplitEntry
    {
        public SplitEntry(ReadOnlySpan<char> characters) => Characters = characters;

        public ReadOnlySpan<char> Characters { get; }

        public ReadOnlySpan<char> Trim() => Characters.Trim();

        public override string ToString() => Characters.ToString();

        public static implicit operator ReadOnlySpan<char>(SplitEntry entry) => entry.Characters;
    }
}
