using System.Buffers;
using System.Diagnostics.Tracing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Dalrotix.Common.Hashing.Uris;

/// <summary>
/// An extremely high performance parser which gets query string data in the form ?a=b&c=d, sorts and url encodes it so we can use it as 
/// part of a relative URL for dalrotix.
///
/// A = B & C = D gets url encoded and then sorted by parameter name, then parameter value.This helps ensure we always return a consistent
/// hash value because MurmurHash has no defined mathematical propery regarding order in which stuff gets returned ie hash(A,B) != hash(B,A).
/// </summary>
public static class QueryStringCanon
{
    #region Constants and Static Fields
    /// <summary>
    /// At most this many pairs are kept; any pairs after the 64th are dropped from the result
    /// without an error.
    /// </summary>
    private const int MaxPairs = 64;
    /// <summary>
    /// Size of the decode buffer in the multi-parameter path; parsing stops once fewer than 512
    /// chars of it remain free.
    /// </summary>
    private const int MaxBufferSize = 8192;

    // Shared array pools to avoid allocations
    private static readonly ArrayPool<ParsedPair> s_pairPool = ArrayPool<ParsedPair>.Create(MaxPairs, 50);
    /// <summary>
    /// Pool arrays larger than MaxBufferSize are not pooled, so long single-parameter queries
    /// allocate a fresh buffer each time.
    /// </summary>
    private static readonly ArrayPool<char> s_charPool = ArrayPool<char>.Create(MaxBufferSize, 50);

    // Lookup table for encoding decisions - much faster than method calls
    private static readonly bool[] s_shouldEncode = CreateEncodingTable();
    /// <summary>
    /// Uppercase hex digits keep the output stable: a space always becomes %20, never %2f style
    /// variants.
    /// </summary>
    private static readonly string s_hexChars = "0123456789ABCDEF";

    // Parsed pair structure for internal use
    private readonly struct ParsedPair
    {
        /// <summary>
        /// Offsets and lengths index into the shared decoded char buffer, not into the original
        /// query.
        /// </summary>
        public readonly int KeyStart;
        public readonly int KeyLength;
        public readonly int ValueStart;
        public readonly int ValueLength;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ParsedPair(int keyStart, int keyLength, int valueStart, int valueLength)
        {
            KeyStart = keyStart;
            KeyLength = keyLength;
            ValueStart = valueStart;
            ValueLength = valueLength;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool[] CreateEncodingTable()
    {
        // Covers ASCII only; callers must check c < 128 before indexing.
        var table = new bool[128];

        // Characters that should be encoded (need percent encoding)
        for (var i = 0; i < 128; i++)
        {
            var c = (char)i;
            // True for everything except the RFC 3986 unreserved set, so '=', '&', '+' and '%' are
            // always escaped and cannot be confused with separators.
            table[i] = !((c >= 'A' && c <= 'Z') ||
                         (c >= 'a' && c <= 'z') ||
                         (c >= '0' && c <= '9') ||
                         c == '-' || c == '.' || c == '_' || c == '~');
        }

        return table;
    }
    #endregion

    #region Public API
    /// <summary>
    /// Processes query string parameters from a url - assumes the querystring is of the form  ?(param1)=(val1)&(param2)=(val2) etc, 
    /// normalises the data (ie orders param and val pairs, then url encodes all the param/val pairs - finally returns it as a string. 
    /// </summary>
    /// <param name="query">
    /// The query component of the URI (with optional leading '?')
    /// </param>
    /// <returns>
    /// Canonicalized query string with parameters sorted lexicographically
    /// </returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static string Canonicalize(string query)
    {
        // Null, empty and a lone "?" all produce an empty string rather than "=".
        if (string.IsNullOrEmpty(query) || query == "?")
            return string.Empty;

        ReadOnlySpan<char> querySpan = query.AsSpan();

        // Remove leading '?' if present - assumes it is there
        var startIndex = querySpan.Length > 0 && querySpan[0] == '?' ? 1 : 0;
        // Only one leading '?' is stripped; a second one is treated as part of the first key.
        querySpan = querySpan[startIndex..];

        if (querySpan.IsEmpty)
            return string.Empty;

        // Fast path: check for single parameter (no '&' found)
        if (!ContainsAmpersandVectorized(querySpan))
            return CanonicalizeSingleParameterOptimized(querySpan);

        // Multiple parameters path
        return CanonicalizeMultipleParametersOptimized(querySpan);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool ContainsAmpersandVectorized(ReadOnlySpan<char> span)
    {
        // Check if we have enough characters for meaningful vectorization
        if (System.Runtime.Intrinsics.Vector256.IsHardwareAccelerated && span.Length >= System.Runtime.Intrinsics.Vector256<ushort>.Count)
        {
            var ampersand = System.Runtime.Intrinsics.Vector256.Create((ushort)'&');
            var remaining = span;

            // Process chunks that fit in Vector256<ushort>
            while (remaining.Length >= System.Runtime.Intrinsics.Vector256<ushort>.Count)
            {
                var vector = System.Runtime.Intrinsics.Vector256.Create(MemoryMarshal.Cast<char, ushort>(remaining[..System.Runtime.Intrinsics.Vector256<ushort>.Count]));
                var matches = System.Runtime.Intrinsics.Vector256.Equals(vector, ampersand);
                if (!System.Runtime.Intrinsics.Vector256.EqualsAll(matches, System.Runtime.Intrinsics.Vector256<ushort>.Zero))
                {
                    return true;
                }

                remaining = remaining[System.Runtime.Intrinsics.Vector256<ushort>.Count..];
            }

            // Handle remaining characters
            return remaining.Contains('&');
        }

        // Fallback to scalar search
        return span.Contains('&');
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static string CanonicalizeSingleParameterOptimized(ReadOnlySpan<char> querySpan)
    {
        // Each input char can grow to at most 9 chars when percent-encoded as UTF-8
        var charBuffer = s_charPool.Rent(Math.Max(MaxBufferSize, querySpan.Length * 9));
        var decodeBuffer = s_charPool.Rent(querySpan.Length);

        try
        {
            var equalIndex = querySpan.IndexOf('=');
            var resultLength = 0;

            // The single-parameter path decodes before encoding, like the multi-parameter path,
            // so "a%20b" stays "a%20b".
            if (equalIndex < 0)
            {
                // No '=', just encode the key
                var decodedLength = UrlDecodeOptimized(querySpan, decodeBuffer);
                resultLength = UrlEncodeOptimized(decodeBuffer.AsSpan(0, decodedLength), charBuffer.AsSpan());
            }
            else
            {
                // Has both key and value
                var keyLength = UrlDecodeOptimized(querySpan[..equalIndex], decodeBuffer);
                var key = decodeBuffer.AsSpan(0, keyLength);
                // Only the first '=' splits; later '=' chars stay in the value and get encoded as
                // %3D.
                var valueLength = UrlDecodeOptimized(querySpan[(equalIndex + 1)..], decodeBuffer.AsSpan(keyLength));
                var value = decodeBuffer.AsSpan(keyLength, valueLength);

                resultLength += UrlEncodeOptimized(key, charBuffer.AsSpan(resultLength));
                // '=' is written even when the value is empty, so "a=" stays "a=".
                charBuffer[resultLength++] = '=';
                resultLength += UrlEncodeOptimized(value, charBuffer.AsSpan(resultLength));
            }

            return new string(charBuffer, 0, resultLength);
        }
        finally
        {
            s_charPool.Return(charBuffer);
            s_charPool.Return(decodeBuffer);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)] // Let JIT decide, but prevent over-inlining
    private static string CanonicalizeMultipleParametersOptimized(ReadOnlySpan<char> querySpan)
    {
        // Event is emitted only for the multi-parameter path.
        QueryStringCanonEventSource.Log.ParsingMultipleParameters();

        // Rent may return an array longer than MaxPairs, so the loop bound in parsing can exceed
        // 64 as well.
        var parsedPairs = s_pairPool.Rent(MaxPairs);
        var charBuffer = s_charPool.Rent(MaxBufferSize);
        // Encoded output can be up to 9 chars per input char, plus separators
        var resultBuffer = s_charPool.Rent(Math.Max(MaxBufferSize, querySpan.Length * 9 + MaxPairs * 2));

        try
        {
            // Parse all pairs in one pass
            var pairCount = ParseQueryStringOptimized(querySpan, parsedPairs, charBuffer);

            // Reached when the first pair alone cannot fit into the buffer.
            if (pairCount == 0)
                return string.Empty;

            // Sort pairs using insertion sort (efficient for small counts)
            var pairSpan = parsedPairs.AsSpan(0, pairCount);
            // Sorting decoded text makes "a=%41" and "a=A" compare equal and encode identically.
            SortPairsOptimized(pairSpan, charBuffer);

            // Build final result
            var resultLength = BuildResultOptimized(pairSpan, charBuffer, resultBuffer);

            return new string(resultBuffer, 0, resultLength);
        }
        finally
        {
            // All three arrays go back to the pools even on exception; spans over them must not
            // escape this method.
            s_pairPool.Return(parsedPairs);
            s_charPool.Return(charBuffer);
            s_charPool.Return(resultBuffer);
            QueryStringCanonEventSource.Log.ParsingComplete();
        }
    }

    // Single-pass parsing that directly populates parsed pairs
    private static int ParseQueryStringOptimized(ReadOnlySpan<char> query, ParsedPair[] pairs, char[] charBuffer)
    {
        var pairCount = 0;
        var bufferPos = 0;

        // Empty segments such as "a=1&&b=2" still produce a pair with empty key and value, which
        // sorts first.
        while (!query.IsEmpty && pairCount < pairs.Length)
        {
            // Prevent buffer overflow by ensuring we have space for at least 2 URL-encoded strings
            var estimatedNeededSpace = 512; // Conservative estimate for URL-encoded key+value pair
            // Leaves 512 chars spare; with an 8192 buffer parsing stops once 7680 decoded chars
            // are used.
            if (bufferPos >= charBuffer.Length - estimatedNeededSpace)
                break;

            var ampIndex = query.IndexOf('&');
            // With no '&' left, the rest of the query is the last pair.
            var pair = ampIndex >= 0 ? query[..ampIndex] : query;

            // Decoded pair is never longer than its input, so stop if it cannot fit
            if (pair.Length > charBuffer.Length - bufferPos)
                break;

            var equalIndex = pair.IndexOf('=');
            var key = equalIndex >= 0 ? pair[..equalIndex] : pair;
            // A key without '=' gets an empty value, so "a" and "a=" canonicalise the same.
            var value = equalIndex >= 0 ? pair[(equalIndex + 1)..] : [];

            // Directly decode into charBuffer and record positions
            var keyStart = bufferPos;
            var keyLength = UrlDecodeOptimized(key, charBuffer.AsSpan(bufferPos));
            bufferPos += keyLength;

            var valueStart = bufferPos;
            var valueLength = UrlDecodeOptimized(value, charBuffer.AsSpan(bufferPos));
            bufferPos += valueLength;

            // Store the parsed pair
            pairs[pairCount] = new ParsedPair(keyStart, keyLength, valueStart, valueLength);
            // Pairs keep query order here; ordering is done afterwards by the sort.
            pairCount++;

            // A trailing '&' leaves an empty query and ends the loop without adding a pair.
            query = ampIndex >= 0 ? query[(ampIndex + 1)..] : [];
        }

        return pairCount;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void SortPairsOptimized(Span<ParsedPair> pairs, char[] charBuffer)
    {
        ref var pairRef = ref MemoryMarshal.GetReference(pairs);

        for (var i = 1; i < pairs.Length; i++)
        {
            // Copied out because the slot is overwritten while shifting larger items right.
            var current = Unsafe.Add(ref pairRef, i);
            var j = i - 1;

            while (j >= 0)
            {
                ref var candidate = ref Unsafe.Add(ref pairRef, j);
                // Using <= 0 stops at equal items, so the sort is stable and duplicates keep query
                // order.
                if (ComparePairsOptimized(in candidate, in current, charBuffer) <= 0)
                    break;

                Unsafe.Add(ref pairRef, j + 1) = candidate;
                j--;
            }

            Unsafe.Add(ref pairRef, j + 1) = current;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int ComparePairsOptimized(in ParsedPair a, in ParsedPair b, char[] charBuffer)
    {
        // Compare keys using Span comparison (which uses SIMD where possible)
        var keyA = charBuffer.AsSpan(a.KeyStart, a.KeyLength);
        var keyB = charBuffer.AsSpan(b.KeyStart, b.KeyLength);

        // Ordinal comparison by UTF-16 code unit, so "B" sorts before "a" regardless of culture.
        var keyComparison = keyA.SequenceCompareTo(keyB);
        if (keyComparison != 0)
            return keyComparison;

        // Keys are equal, compare values
        var valueA = charBuffer.AsSpan(a.ValueStart, a.ValueLength);
        var valueB = charBuffer.AsSpan(b.ValueStart, b.ValueLength);

        // Equal keys fall back to the value, making the order of duplicate keys independent of the
        // input order.
        return valueA.SequenceCompareTo(valueB);
    }

    private static int BuildResultOptimized(ReadOnlySpan<ParsedPair> pairs, char[] charBuffer, char[] resultBuffer)
    {
        var resultLength = 0;
        ref var resultRef = ref MemoryMarshal.GetArrayDataReference(resultBuffer);

        for (var i = 0; i < pairs.Length; i++)
        {
            if (i > 0)
            {
                Unsafe.Add(ref resultRef, resultLength) = '&';
                resultLength++;
            }

            var pair = pairs[i];
            var key = charBuffer.AsSpan(pair.KeyStart, pair.KeyLength);
            var value = charBuffer.AsSpan(pair.ValueStart, pair.ValueLength);

            // Direct encoding to result buffer
            resultLength += UrlEncodeOptimized(key, resultBuffer.AsSpan(resultLength));

            // Always written, so a key that had no '=' in the input comes out as "key=".
            Unsafe.Add(ref resultRef, resultLength) = '=';
            resultLength++;

            resultLength += UrlEncodeOptimized(value, resultBuffer.AsSpan(resultLength));
        }

        return resultLength;
    }

    // Highly optimized encoding using lookup table
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int UrlEncodeOptimized(ReadOnlySpan<char> input, Span<char> output)
    {
        var outputPos = 0;
        ref var inputRef = ref MemoryMarshal.GetReference(input);
        ref var outputRef = ref MemoryMarshal.GetReference(output);

        for (var i = 0; i < input.Length; i++)
        {
            var c = Unsafe.Add(ref inputRef, i);

            // Fast path for ASCII using lookup table
            if (c < 128 && !s_shouldEncode[c])
            {
                Unsafe.Add(ref outputRef, outputPos) = c;
                outputPos++;
            }
            else if (c < 128)
            {
                // ASCII encoding path
                Unsafe.Add(ref outputRef, outputPos) = '%';
                // For hex 0x26 ('&') this yields "%26".
                var hex = (byte)c;
                Unsafe.Add(ref outputRef, outputPos + 1) = s_hexChars[hex >> 4];
                Unsafe.Add(ref outputRef, outputPos + 2) = s_hexChars[hex & 0xF];
                outputPos += 3;
            }
            else
            {
                // UTF-8 encoding for Unicode characters
                Span<byte> utf8Bytes = stackalloc byte[4]; // Max 4 bytes for UTF-8 character
                // A surrogate pair is encoded together as one code point.
                var charCount = char.IsHighSurrogate(c) && i + 1 < input.Length && char.IsLowSurrogate(Unsafe.Add(ref inputRef, i + 1)) ? 2 : 1;
                var charSpan = input.Slice(i, charCount);
                i += charCount - 1;
                // A single BMP char needs at most 3 bytes here, e.g. 'é' becomes two bytes,
                // written as %C3%A9.
                var utf8Length = Encoding.UTF8.GetBytes(charSpan, utf8Bytes);

                // Encode each UTF-8 byte as percent-encoded
                for (var j = 0; j < utf8Length; j++)
                {
                    var utf8Byte = utf8Bytes[j];
                    Unsafe.Add(ref outputRef, outputPos) = '%';
                    Unsafe.Add(ref outputRef, outputPos + 1) = s_hexChars[utf8Byte >> 4];
                    Unsafe.Add(ref outputRef, outputPos + 2) = s_hexChars[utf8Byte & 0xF];
                    outputPos += 3;
                }
            }
        }
        return outputPos;
    }

    // High-performance URL decoding with bit manipulation
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int UrlDecodeOptimized(ReadOnlySpan<char> input, Span<char> output)
    {
        var outputPos = 0;
        ref var inputRef = ref MemoryMarshal.GetReference(input);
        ref var outputRef = ref MemoryMarshal.GetReference(output);

        for (var i = 0; i < input.Length; i++)
        {
            var c = Unsafe.Add(ref inputRef, i);

            // Needs i + 2 < input.Length, so a "%41" that ends the input is copied literally
            // rather than decoded.
            if (c == '%' && i + 2 < input.Length)
            {
                var hex1 = GetHexValueOptimized(Unsafe.Add(ref inputRef, i + 1));
                var hex2 = GetHexValueOptimized(Unsafe.Add(ref inputRef, i + 2));

                // Any invalid digit returns -1, which has the sign bit set, so the OR is negative
                // if either digit failed.
                if ((hex1 | hex2) >= 0) // Both values must be valid (>= 0)
                {
                    // Consecutive escapes are gathered as bytes and decoded together as UTF-8, so
                    // "%C3%A9" decodes to 'é'.
                    var byteBuffer = ArrayPool<byte>.Shared.Rent(input.Length / 3);
                    var byteCount = 0;
                    do
                    {
                        byteBuffer[byteCount++] = (byte)((hex1 << 4) | hex2);
                        i += 3;
                        if (i + 2 >= input.Length || Unsafe.Add(ref inputRef, i) != '%')
                            break;
                        hex1 = GetHexValueOptimized(Unsafe.Add(ref inputRef, i + 1));
                        hex2 = GetHexValueOptimized(Unsafe.Add(ref inputRef, i + 2));
                    } while ((hex1 | hex2) >= 0);
                    outputPos += Encoding.UTF8.GetChars(byteBuffer.AsSpan(0, byteCount), output[outputPos..]);
                    ArrayPool<byte>.Shared.Return(byteBuffer);
                    i--;
                    continue;
                }
            }
            else if (c == '+')
            {
                // '+' becomes a space, which re-encodes as %20, so "a+b" and "a%20b" canonicalise
                // alike.
                Unsafe.Add(ref outputRef, outputPos) = ' ';
                outputPos++;
                continue;
            }

            Unsafe.Add(ref outputRef, outputPos) = c;
            outputPos++;
        }

        return outputPos;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int GetHexValueOptimized(char c)
    {
        var digit = c - '0';
        if ((uint)digit <= 9) return digit;

        // OR 0x20 folds 'A'-'F' onto 'a'-'f'; other chars fall outside the 0..5 range and give -1.
        var upperC = c | 0x20; // Convert to lowercase
        var hex = upperC - 'a';
        return (uint)hex <= 5 ? hex + 10 : -1;
    }
    #endregion
}

/// <summary>
/// Custom EventSource for lightweight performance profiling of QueryStringCanon
/// </summary>
[EventSource(Name = "Dalrotix-QueryStringCanon")]
public sealed class QueryStringCanonEventSource : EventSource
{
    /// <summary>
    /// Single shared instance; EventSource names must be unique per process.
    /// </summary>
    public static readonly QueryStringCanonEventSource Log = new();

    private QueryStringCanonEventSource() { }

    [Event(1, Level = EventLevel.Verbose, Keywords = Keywords.Performance)]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ParsingMultipleParameters()
    {
        // Event ids passed to WriteEvent must match the Event attribute ids.
        WriteEvent(1);
    }

    [Event(2, Level = EventLevel.Verbose, Keywords = Keywords.Performance)]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ParsingComplete()
    {
        WriteEvent(2);
    }

    public static class Keywords
    {
        public const EventKeywords Performance = (EventKeywords)1L;
    }
}
