using System;

namespace Dalrotix.Common.Hashing
{
    /// <summary>
    /// Simple Base64 encoding utilities.
    /// </summary>
    public static class Base64Encoder
    {
        /// <summary>
        /// Encodes bytes to Base64 string.
        /// </summary>
        /// <param name="bytes">The bytes to encode.</param>
        /// <returns>Base64 encoded string.</returns>
        public static string ToBase64(byte[] bytes)
        {
            // Null input throws from Convert.ToBase64String; an empty array yields an empty
            // string.
            return Convert.ToBase64String(bytes);
        }
        
        /// <summary>
        /// Encodes bytes to URL-safe Base64 string (no padding, URL-safe chars).
        /// </summary>
        /// <param name="bytes">The bytes to encode.</param>
        /// <returns>URL-safe Base64 encoded string.</returns>
        public static string ToBase64Url(byte[] bytes)
        {
            // Swaps the two Base64 characters that are unsafe in URLs and drops padding, so the
            // result cannot be fed back to Convert.FromBase64String without restoring them.
            return Convert.ToBase64String(bytes)
                .Replace('+', '-')
                .Replace('/', '_')
                .TrimEnd('=');
        }
        
        /// <summary>
        /// Encodes span of bytes to Base64 string.
        /// </summary>
        public static string ToBase64(ReadOnlySpan<byte> bytes)
        {
            return Convert.ToBase64String(bytes, Base64FormattingOptions.None);
        }
        
        /// <summary>
        /// Encodes span of bytes to URL-safe Base64 string.
        /// </summary>
        public static string ToBase64Url(ReadOnlySpan<byte> bytes)
        {
            // Same mapping as the array overload, so both give identical text for the same bytes.
            return Convert.ToBase64String(bytes, Base64FormattingOptions.None)
                .Replace('+', '-')
                .Replace('/', '_')
                .TrimEnd('=');
        }
    }
}
