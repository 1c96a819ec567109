using System;

namespace Dalrotix.Common.Hashing
{
    /// <summary>
    /// 64-bit FNV-1a over text or bytes; not cryptographic and only for fast keys.
    /// </summary>
    public static class Fnv1AHasher
    {
        private const ulong FnvOffsetBasis = 0xCBF29CE484222325ul; // 14695981039346656037;
        private const ulong FnvPrime = 0x100000001B3ul; // 1099511628211;

        /// <summary>
        /// Hashes the specified span of characters.
        /// </summary>
        /// <param name="data">A span of characters to hash.</param>
        /// <returns>The 64-bit hash value representing the input data.</returns>
        public static ulong Hash(ReadOnlySpan<char> data)
        {
            var hash = FnvOffsetBasis;

            // Minimal transformation (ASCII → byte) without extra conditionals
            for (int i = 0; i < data.Length; i++)
            {
                // Each char is cut to its low byte, so non-ASCII chars collide with other chars
                // and the result differs from hashing the UTF-8 bytes.
                hash ^= (byte)data[i];
                hash *= FnvPrime;
            }
            // Empty input returns the offset basis unchanged.
            return hash;
        }

        public static ulong Hash(string input)
        {
            return Hash(input.AsSpan());
        }

        public static ulong Hash(ReadOnlySpan<byte> data)
        {
            var hash = FnvOffsetBasis;
            
            for (int i = 0; i < data.Length; i++)
            {
                // Byte overload hashes every byte, so for pure ASCII text it equals the char
                // overload.
                hash ^= data[i];
                hash *= FnvPrime;
            }
            return hash;
        }
        
        /// <summary>
        /// Hashes text and returns the full 64-bit hash as a hex string.
        /// </summary>
        /// <param name="input">The text to hash.</param>
        /// <returns>64-bit hash as uppercase hex string.</returns>
        public static string HashHex(string input)
        {
            var hash64 = Hash(input);
            return hash64.ToString("X16");
        }
        
        /// <summary>
        /// Hashes text and returns the 64-bit hash as Base64.
        /// </summary>
        public static string HashBase64(string input)
        {
            var hash = Hash(input);
            Span<byte> bytes = stackalloc byte[8];
            // Bytes are written in machine order, so the Base64 text depends on endianness.
            BitConverter.TryWriteBytes(bytes, hash);
            return Base64Encoder.ToBase64(bytes);
        }
    
        /// <summary>
        /// Hashes text and returns the 64-bit hash as URL-safe Base64.
        /// </summary>
        public static string HashBase64Url(string input)
        {
            var hash = Hash(input);
            Span<byte> bytes = stackalloc byte[8];
            BitConverter.TryWriteBytes(bytes, hash);
            return Base64Encoder.ToBase64Url(bytes);
        }
    }
}
