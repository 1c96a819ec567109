/*
 * Makes random API key strings. Thirty-two cryptographically random bytes are Base64 encoded, made
 * URL-safe by replacing '+' and '/' with '-' and '_', and cut to LengthOfKey minus the prefix
 * length. Thirty-two bytes encode to 44 characters, so the cut stays in range.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Dalrotix.Common.Api.Authentication.ApiKeys;
internal class ApiKeyService : IApiKeyService
{
    private const string Prefix = "";
    private const int NumberOfSecureBytesToGenerate = 32;
    private const int LengthOfKey = 32;

    public string GenerateApiKey()
    {
        string secureBase64String = Convert
            .ToBase64String(RandomNumberGenerator.GetBytes(NumberOfSecureBytesToGenerate))
            .Replace("+", "-")
            .Replace("/", "_");
        int lengthOfSecureBase64String = LengthOfKey - Prefix.Length;

        return secureBase64String.Substring(0, lengthOfSecureBase64String) ?? string.Empty;
    }
}
