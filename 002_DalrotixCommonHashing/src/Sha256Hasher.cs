using System;
using System.Security.Cryptography;
using System.Text;

namespace Dalrotix.Common.Hashing
{
    /// <summary>
    /// SHA256 hash function implementation (standard, 256 bits of output).
    /// </summary>
    public static class Sha256Hasher
    {
        /// <summary>
        /// Computes SHA256 hash of text and returns the raw hash bytes (32 bytes).
        /// </summary>
        /// <param name="input">Text to hash.</param>
        /// <returns>SHA256 hash bytes.</returns>
        public static byte[] Hash(string input)
        {
            // Null input throws from UTF8.GetBytes.
            var bytes = Encoding.UTF8.GetBytes(input);
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(bytes);
            }
        }
        
        /// <summary>
        /// Computes SHA256 hash of bytes and writes it to the output buffer.
        /// </summary>
        public static void Hash(ReadOnlySpan<byte> input, Span<byte> output)
        {
            // Only 32 bytes are written; a larger buffer keeps its trailing bytes unchanged.
            if (output.Length < 32)
                throw new ArgumentException("Output buffer must be at least 32 bytes.", nameof(output));
            
            using (var sha = SHA256.Create())
            {
                // ToArray copies the input to the heap before hashing.
                var hashBytes = sha.ComputeHash(input.ToArray());
                hashBytes.AsSpan().CopyTo(output);
            }
        }
        
        /// <summary>
        /// Verifies if text matches a SHA256 hash.
        /// </summary>
        /// <param name="input">Text to verify.</param>
        /// <param name="expectedHash">Expected SHA256 hash bytes.</param>
        public static bool Verify(string input, byte[] expectedHash)
        {
            // FixedTimeEquals returns false at once when lengths differ, so a hash of the wrong
            // length simply fails.
            return CryptographicOperations.FixedTimeEquals(Hash(input), expectedHash);
        }

        public static string HashHex(string input)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(input);
                var hashBytes = sha.ComputeHash(bytes);
                // ToHexString gives uppercase hex, so expected values in lowercase will not match
                // in VerifyHex.
                return Convert.ToHexString(hashBytes);
            }
        }

        public static bool VerifyHex(string input, string expectedHex)
        {
            var computedHash = HashHex(input);
            // Compares hex text as bytes; the match is case sensitive.
            return CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(computedHash), 
                Encoding.UTF8.GetBytes(expectedHex));
        }
        
        /// <summary>
        /// Computes SHA256 as a Hash-based Message Authentication Code (HMAC).
        /// </summary>
        /// <param name="message">The message to authenticate.</param>
        /// <param name="key">Secret key for HMAC.</param>
        /// <returns>HMAC-SHA256 hash as hex string.</returns>
        public static string HmacHex(string message, byte[] key)
        {
            // HMACSHA256 accepts any key length; longer keys are hashed down first.
            using (var hmac = new HMACSHA256(key))
            {
                var messageBytes = Encoding.UTF8.GetBytes(message);
                var hashBytes = hmac.ComputeHash(messageBytes);
                return Convert.ToHexString(hashBytes);
            }
        }
        
        /// <summary>
        /// Verifies HMAC-SHA256.
        /// </summary>
        public static bool VerifyHmac(string message, byte[] key, string expectedHex)
        {
            var computedHash = HmacHex(message, key);
            // Comparison is on uppercase hex text, so lowercase expected values fail.
            return CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(computedHash), 
                Encoding.UTF8.GetBytes(expectedHex));
        }
        
        /// <summary>
        /// SHA256-based password hashing (NOT recommended alone, use with PBKDF2).
        /// Adds salt and multiple iterations for better security.
        /// </summary>
        /// <param name="password">Password to hash.</param>
        /// <param name="salt">Random salt (recommended 16+ bytes).</param>
        /// <param name="iterations">Number of iterations (default 100,000).</param>
        /// <param name="hashLength">Output hash length in bytes.</param>
        public static void CreatePasswordHash(string password, out byte[] salt, out byte[] hash, 
            int iterations = 100_000, int hashLength = 32)
        {
            // Generate random salt
            salt = RandomNumberGenerator.GetBytes(16);
            
            using (var pbkdf2 = new Rfc2898DeriveBytes(
                password, 
                salt, 
                iterations,
                HashAlgorithmName.SHA256))
            {
                // The caller must keep the iteration count, since VerifyPassword needs the same
                // value to reproduce the hash.
                hash = pbkdf2.GetBytes(hashLength);
            }
        }
        
        /// <summary>
        /// Verifies a password against a stored hash.
        /// </summary>
        public static bool VerifyPassword(string password, byte[] salt, byte[] expectedHash, 
            int iterations = 100_000)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(
                password, 
                salt, 
                iterations,
                HashAlgorithmName.SHA256))
            {
                // Derives as many bytes as the stored hash so any stored hash length can be
                // checked.
                var computedHash = pbkdf2.GetBytes(expectedHash.Length);
                return CryptographicOperations.FixedTimeEquals(computedHash, expectedHash);
            }
        }
        
        /// <summary>
        /// Hashes text with SHA256 and returns Base64.
        /// </summary>
        public static string HashBase64(string input)
        {
            var hash = Hash(input);
            return Base64Encoder.ToBase64(hash);
        }
        
        /// <summary>
        /// Hashes text with SHA256 and returns URL-safe Base64.
        /// </summary>
        public static string HashBase64Url(string input)
        {
            var hash = Hash(input);
            return Base64Encoder.ToBase64Url(hash);
        }

    }
}
