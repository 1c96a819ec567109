using System;
using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace Dalrotix.Core.HttpServer.Jwt;

/// <summary>
/// Key bytes come from the UTF-8 text of the key string, not from decoding Base64.
/// </summary>
public static class JwtKeyHelper
{
	private const int SigningKeyByteCount = 32;
	private const string EnvironmentVariableName = "JwtKey";

	public static void SaveJwtKey(string jwtKey)
	{
		Environment.SetEnvironmentVariable(EnvironmentVariableName, jwtKey);
	}

	public static string GetJwtKey()
	{
#nullable disable
		// this means we're good to go
		var jwtKey = Environment.GetEnvironmentVariable(EnvironmentVariableName);
		// An empty variable counts as missing.
		if (!string.IsNullOrEmpty(jwtKey))
		{
			return jwtKey;
		}

		var generated = GenerateSigningKey();
		// Saved so later calls in this process return the same generated key.
		SaveJwtKey(generated);

		StaticServiceProvider.Common.LokiLogger?.Error(
			"No signing key had been settled for this process, so one was invented. Every token signed with it will be rejected, because the bearer middleware is validating against a different key");
		return generated;
#nullable restore
	}

	public static string GenerateJwtKey()
	{
		// A Version 7 GUID, which is time-ordered and has less randomness than GenerateSigningKey.
		return Guid.CreateVersion7().ToString();
	}

	/// <summary>
	/// Generates a random signing secret with 256 bits of entropy, returned
	/// as a Base64 string.
	/// </summary>
	public static string GenerateSigningKey()
	{
		// 32 bytes is 256 bits, which encode to a 44-character Base64 string.
		var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(SigningKeyByteCount);
		return Convert.ToBase64String(bytes);
	}

	/// <summary>Changing this encoding makes persisted user sessions unverifiable.</summary>
	public static Encoding SigningKeyEncoding { get; } = Encoding.UTF8;

	public static byte[] GetSigningKeyBytes(string jwtKey)
	{
		ArgumentNullException.ThrowIfNull(jwtKey);
		return SigningKeyEncoding.GetBytes(jwtKey);
	}

	public static SymmetricSecurityKey CreateSigningKey(string jwtKey)
	{
		return new SymmetricSecurityKey(GetSigningKeyBytes(jwtKey));
	}

	/// <summary>
	/// Creates a signing key carrying the given key id.
	/// </summary>
	public static SymmetricSecurityKey CreateSigningKey(string jwtKey, string keyId)
	{
		// The key ID goes into the token header, which is how the key ring tells current and
		// legacy tokens apart.
		var key = CreateSigningKey(jwtKey);
		key.KeyId = keyId;
		return key;
	}
}
