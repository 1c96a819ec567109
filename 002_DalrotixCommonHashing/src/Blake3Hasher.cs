using System;
using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using Blake3;

namespace Dalrotix.Common.Hashing
{
    /// <summary>
    /// BLAKE3 cryptographic hash function implementation.
    /// BLAKE3 is a cryptographic hash function that is:
    /// - Much faster than MD5, SHA-1, SHA-2, and SHA-3
    /// - At least as secure as SHA-3
    /// - Parallelizable
    /// - Built on the Blake2 family of cryptographic hash functions
    /// </summary>
    public static class Blake3Hasher
    {
        /// <summary>
        /// Hashes text and returns the full 64-bit hash as a hex string.
        /// </summary>
        /// <param name="input">The text to hash.</param>
        /// <returns>64-bit hash as uppercase hex string.</returns>
        public static string HashHex64(string input)
        {
            // X16 keeps leading zeros, so the result is always 16 hex characters.
            var hash64 = Hash64(input);
            return hash64.ToString("X16");
        }

        /// <summary>
        /// Hashes text and returns the full 64-bit hash.
        /// </summary>
        /// <param name="input">The text to hash.</param>
        /// <returns>64-bit hash as ulong.</returns>
        public static ulong Hash64(string input)
        {
            // Only the first 8 bytes of the BLAKE3 output are requested; the extendable output
            // makes this a prefix of the longer hash.
            Span<byte> hash = stackalloc byte[8];
            ComputeHash(input.AsSpan(), hash);
            // Byte order follows the machine, so the ulong value can differ across endianness for
            // the same input.
            return BitConverter.ToUInt64(hash);
        }


        /// <summary>
        /// Hashes text and returns it as a hex string.
        /// </summary>
        /// <param name="input">The text to hash.</param>
        /// <param name="outputLength">Output hash length in bytes (default 32 for 256-bit).</param>
        /// <returns>BLAKE3 hash as hex string.</returns>
        public static string HashHex(string input, int outputLength = 32)
        {
            // outputLength is stack allocated, so very large values risk stack overflow; zero or
            // negative values throw.
            Span<byte> hash = stackalloc byte[outputLength];
            ComputeHash(input.AsSpan(), hash);
            return Convert.ToHexString(hash);
        }
        
        /// <summary>
        /// Hashes text and returns the raw hash bytes.
        /// </summary>
        /// <param name="input">The text to hash.</param>
        /// <param name="outputLength">Output hash length in bytes (default 32 for 256-bit).</param>
        /// <returns>BLAKE3 hash bytes.</returns>
        public static byte[] HashBytes(string input, int outputLength = 32)
        {
            // Encodes as UTF-8, so the result matches ComputeHash over the same text.
            var bytes = Encoding.UTF8.GetBytes(input);
            var hash = new byte[outputLength];
            
            using var hasher = Hasher.New();
            hasher.Update(bytes);
            hasher.Finalize(hash);
            return hash;
        }
        
        /// <summary>
        /// Computes BLAKE3 hash of text.
        /// </summary>
        /// <param name="input">Text to hash.</param>
        /// <param name="output">Output buffer for hash (size determines hash length).</param>
        public static void ComputeHash(ReadOnlySpan<char> input, Span<byte> output)
        {
            // Convert char span to byte array (BLAKE3 works with bytes)
            var maxBytes = Encoding.UTF8.GetMaxByteCount(input.Length);
            // The rented array may be longer than requested, so only the first actualBytes bytes
            // are hashed.
            var buffer = ArrayPool<byte>.Shared.Rent(maxBytes);
            try
            {
                var actualBytes = Encoding.UTF8.GetBytes(input, buffer);
                
                // Create BLAKE3 hasher
                using var hasher = Hasher.New();
                
                // Update with byte data
                hasher.Update(buffer.AsSpan(0, actualBytes));
                
                // Finalize to get hash value
                hasher.Finalize(output);
            }
            finally
            {
                // Returned in finally so a failing encode or hash does not leak the pooled array.
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }
        
        /// <summary>
        /// Computes BLAKE3 hash of bytes.
        /// </summary>
        /// <param name="input">Bytes to hash.</param>
        /// <param name="output">Output buffer for hash.</param>
        public static void ComputeHash(ReadOnlySpan<byte> input, Span<byte> output)
        {
            // The length of output sets the hash length.
            using var hasher = Hasher.New();
            hasher.Update(input);
            hasher.Finalize(output);
        }
        
        /// <summary>
        /// Creates a keyed BLAKE3 hash (like HMAC).
        /// </summary>
        /// <param name="input">Text to hash.</param>
        /// <param name="key">32-byte key for keyed hashing.</param>
        /// <param name="outputLength">Output hash length.</param>
        /// <returns>Keyed hash bytes.</returns>
        public static byte[] ComputeMac(string input, ReadOnlySpan<byte> key, int outputLength = 32)
        {
            // Keyed mode needs exactly 32 key bytes; the check runs before any hashing.
            if (key.Length != 32)
                throw new ArgumentException("BLAKE3 keyed mode requires a 32-byte key.", nameof(key));
            
            var bytes = Encoding.UTF8.GetBytes(input);
            var hash = new byte[outputLength];
            
            using var hasher = Hasher.NewKeyed(key);
            hasher.Update(bytes);
            hasher.Finalize(hash);
            return hash;
        }
        
        /// <summary>
        /// Computes keyed BLAKE3 hash as hex string.
        /// </summary>
        public static string ComputeMacHex(string input, ReadOnlySpan<byte> key, int outputLength = 32)
        {
            var mac = ComputeMac(input, key, outputLength);
            return Convert.ToHexString(mac);
        }
        
        /// <summary>
        /// Verifies a keyed BLAKE3 hash.
        /// </summary>
        public static bool VerifyMac(string input, ReadOnlySpan<byte> key, ReadOnlySpan<byte> expectedMac)
        {
            // The MAC is computed at the caller's expected length so lengths always match for the
            // comparison; this path does not check the key length itself.
            // MACs shorter than 128 bits are too easy to guess and are never accepted.
            if (expectedMac.Length < 16)
                return false;
            
            Span<byte> computedMac = stackalloc byte[expectedMac.Length];
            var bytes = Encoding.UTF8.GetBytes(input);
            
            using var hasher = Hasher.NewKeyed(key);
            hasher.Update(bytes);
            hasher.Finalize(computedMac);
            
            // Fixed-time comparison keeps timing from depending on where the bytes first differ.
            return CryptographicOperations.FixedTimeEquals(computedMac, expectedMac);
        }
        
        /// <summary>
        /// Hashes text with BLAKE3 and returns Base64.
        /// </summary>
        public static string HashBase64(string input, int outputLength = 32)
        {
            Span<byte> hash = stackalloc byte[outputLength];
            ComputeHash(input.AsSpan(), hash);
            // The slice covers the whole buffer, so it is equal to passing hash directly.
            return Base64Encoder.ToBase64(hash.Slice(0, outputLength));
        }
        
        /// <summary>
        /// Hashes text with BLAKE3 and returns URL-safe Base64.
        /// </summary>
        public static string HashBase64Url(string input, int outputLength = 32)
        {
            Span<byte> hash = stackalloc byte[outputLength];
            ComputeHash(input.AsSpan(), hash);
            return Base64Encoder.ToBase64Url(hash.Slice(0, outputLength));
        }
    }
}
