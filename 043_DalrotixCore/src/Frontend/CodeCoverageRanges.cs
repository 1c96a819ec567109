using System;
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;

namespace Dalrotix.Core.Frontend
{
    /// <summary>
    /// The used-byte map as runs, persisted as an entity's UsedRuns column in place of the legacy per-byte SerializedRanges file. The format carries the length and a version field.
    /// </summary>
    /// <remarks>
    /// JSON below, with a length of 1337 and used runs 10-20 and 1000-1327:
    /// 
    /// {"v":1,"length":1337,"used":[10,20,1000,1327]}
    /// </remarks>
    internal static class CodeCoverageRanges
    {
        /// <summary>
        /// Readers reject any other version value, so changing it makes existing UsedRuns rows
        /// unreadable here.
        /// </summary>
        private const int Version = 1;

        // The ceiling a reader may allocate, so a corrupt document cannot demand runaway memory.
        internal const int MaxLength = 25_000_000;

        public static string Write(ReadOnlySpan<ulong> usedBits, int length)
        {
            var builder = new StringBuilder(32);
            builder.Append("{\"v\":").Append(Version.ToString(CultureInfo.InvariantCulture))
                .Append(",\"length\":").Append(length.ToString(CultureInfo.InvariantCulture))
                .Append(",\"used\":[");

            var first = true;
            var byteIndex = NextUsed(usedBits, 0, length);
            // Each run is half-open [start, end); e.g. bits 10-19 set gives the pair 10,20.
            while (byteIndex < length)
            {
                var endIndex = NextUnused(usedBits, byteIndex, length);
                if (!first)
                {
                    builder.Append(',');
                }
                builder.Append(byteIndex.ToString(CultureInfo.InvariantCulture))
                    .Append(',')
                    .Append(endIndex.ToString(CultureInfo.InvariantCulture));
                first = false;
                byteIndex = NextUsed(usedBits, endIndex, length);
            }

            return builder.Append("]}").ToString();
        }

        // Reads either form: a JSON object is the runs format, a JSON array the legacy file body; anything else
        // (the literal "null", malformed JSON, wrong number types) reads as no coverage.
        public static bool TryRead(string serialized, out ulong[] usedBits, out int length)
        {
            usedBits = null;
            length = 0;
            try
            {
                var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(serialized));
                if (!reader.Read())
                {
                    return false;
                }
                return reader.TokenType switch
                {
                    JsonTokenType.StartObject => TryReadRuns(ref reader, out usedBits, out length),
                    JsonTokenType.StartArray => TryReadLegacy(ref reader, out usedBits, out length),
                    _ => false
                };
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
            {
                usedBits = null;
                length = 0;
                return false;
            }
        }

        // The legacy file body, a flat 0/1 per byte with no header.
        private static bool TryReadLegacy(ref Utf8JsonReader reader, out ulong[] usedBits, out int length)
        {
            var snapshot = reader;
            length = 0;
            // Counts numbers on a copied reader first so the array is sized exactly before the
            // real pass reads them.
            while (snapshot.Read() && snapshot.TokenType == JsonTokenType.Number)
            {
                length++;
            }

            usedBits = new ulong[WordCount(length)];
            for (var i = 0; i < length; i++)
            {
                reader.Read();
                if (reader.GetInt32() != 0)
                {
                    // Any non-zero number counts as used, not only 1.
                    usedBits[i >> 6] |= 1UL << i;
                }
            }

            // Anything other than the closing bracket after the numbers fails the whole read.
            return reader.Read() && reader.TokenType == JsonTokenType.EndArray;
        }

        private static bool TryReadRuns(ref Utf8JsonReader reader, out ulong[] usedBits, out int length)
        {
            usedBits = null;
            length = -1;
            var version = -1;
            List<int> pairs = null;

            // A length declared past the ceiling fails as unreadable.
            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                if (reader.ValueTextEquals("v"u8))
                {
                    reader.Read();
                    version = reader.GetInt32();
                }
                else if (reader.ValueTextEquals("length"u8))
                {
                    reader.Read();
                    length = reader.GetInt32();
                }
                else if (reader.ValueTextEquals("used"u8))
                {
                    reader.Read();
                    if (reader.TokenType != JsonTokenType.StartArray)
                    {
                        return false;
                    }
                    pairs = new List<int>();
                    while (reader.Read() && reader.TokenType == JsonTokenType.Number)
                    {
                        pairs.Add(reader.GetInt32());
                    }
                }
                else
                {
                    reader.Read();
                    reader.Skip();
                }
            }

            // Missing fields keep their -1 or null defaults, so an absent version, length or used
            // array is rejected here.
            if (version != Version || length < 0 || length > MaxLength || pairs == null || pairs.Count % 2 != 0)
            {
                return false;
            }

            var prev = 0;
            for (var i = 0; i < pairs.Count; i += 2)
            {
                // Runs must be non-empty, ascending, non-overlapping and within length; touching
                // runs such as 10,20,20,30 are allowed.
                if (pairs[i] < prev || pairs[i + 1] <= pairs[i] || pairs[i + 1] > length)
                {
                    return false;
                }
                prev = pairs[i + 1];
            }

            usedBits = new ulong[WordCount(length)];
            for (var i = 0; i < pairs.Count; i += 2)
            {
                for (var byteIndex = pairs[i]; byteIndex < pairs[i + 1]; byteIndex++)
                {
                    usedBits[byteIndex >> 6] |= 1UL << byteIndex;
                }
            }
            return true;
        }

        private static int WordCount(int length) => (length + 63) >> 6;

        // First set bit at or after from, one word of bit scan at a time. Shifting out the bits below from keeps the bits above untouched, so no length mask is needed.
        private static int NextUsed(ReadOnlySpan<ulong> usedBits, int from, int length)
        {
            while (from < length)
            {
                var word = usedBits[from >> 6] >> (from & 63);
                if (word != 0)
                {
                    return Math.Min(from + BitOperations.TrailingZeroCount(word), length);
                }
                // Jumps to the first bit of the next word; e.g. from = 70 becomes 128.
                from = (from | 63) + 1;
            }
            return length;
        }

        // A zero is padding past the end rather than a run, so the scan stops at length.
        private static int NextUnused(ReadOnlySpan<ulong> usedBits, int from, int length)
        {
            while (from < length)
            {
                // Inverting turns the first unused byte into the first set bit; past length the
                // padding is zero, so the result is clamped to length.
                var word = ~usedBits[from >> 6] >> (from & 63);
                if (word != 0)
                {
                    return Math.Min(from + BitOperations.TrailingZeroCount(word), length);
                }
                from = (from | 63) + 1;
            }
            return length;
        }
    }
}
