/*
 * Hashes and checks opaque secrets with BCrypt at a fixed work factor.
 */
using System;
namespace Dalrotix.Api.Auth
{
    public sealed class OpaqueSecretHasher
    {
        /// <summary>
        /// BCrypt cost 10 means 2^10 key-expansion rounds per hash or check.
        /// </summary>
        private const int WorkFactor = 10;

        public string Hash(string plaintextSecret)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(plaintextSecret);
            return global::BCrypt.Net.BCrypt.HashPassword(plaintextSecret, WorkFactor, enhancedEntropy: false);
        }

        public bool Verify(string presentedSecret, string storedHash)
        {
            // Blank input returns false instead of throwing, so callers can pass untrusted values
            // straight in.
            if (string.IsNullOrWhiteSpace(presentedSecret) || string.IsNullOrWhiteSpace(storedHash))
            {
                return false;
            }
            try
            {
                return global::BCrypt.Net.BCrypt.Verify(
                    presentedSecret,
                    storedHash,
                    enhancedEntropy: false,
                    hashType: global::BCrypt.Net.HashType.SHA384);
            }
            catch (global::BCrypt.Net.SaltParseException)
            {
                return false;
            }
        }
    }
}
