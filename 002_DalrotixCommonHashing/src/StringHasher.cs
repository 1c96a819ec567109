using System;
using System.IO.Hashing;
using System.Runtime.InteropServices;

namespace Dalrotix.Common.Hashing
{
    /// <summary>
    /// Stable 64-bit (Hash, HashText) and 32-bit (IntHash) keys for text and bytes, stored in the
    /// audit database: XxHash3 / XxHash32 over the UTF-16 code units of the text, so a string and a
    /// span of the same characters hash alike. Null or empty text hashes to 0 ("no hash").
    /// Not cryptographic.
    /// </summary>
    public static class StringHasher
    {
        public static long Hash(ReadOnlySpan<char> text)
        {
            return text.IsEmpty ? 0 : unchecked((long)XxHash3.HashToUInt64(MemoryMarshal.AsBytes(text)));
        }

        public static long Hash(string? text) => Hash(text.AsSpan());

        public static long Hash(byte[]? bytes)
        {
            return bytes is null || bytes.Length == 0 ? 0 : unchecked((long)XxHash3.HashToUInt64(bytes));
        }

        /// <summary>
        /// Same value as Hash for the same text.
        /// </summary>
        public static long HashText(string? text) => Hash(text.AsSpan());

        public static int IntHash(ReadOnlySpan<char> text)
        {
            return text.IsEmpty ? 0 : unchecked((int)XxHash32.HashToUInt32(MemoryMarshal.AsBytes(text)));
        }

        public static int IntHash(string? text) => IntHash(text.AsSpan());

        /// <summary>
        /// One key for an ordered pair of hashes: (a, b) and (b, a) differ.
        /// </summary>
        public static long JoinHashes(long first, long second)
        {
            Span<long> pair = stackalloc long[] { first, second };
            return unchecked((long)XxHash3.HashToUInt64(MemoryMarshal.AsBytes(pair)));
        }
    }
}
