using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.IdentityModel.Tokens;
using Dalrotix.Configuration;

namespace Dalrotix.Core.HttpServer.Jwt;

/// <summary>
/// JWTs issued by earlier builds were signed with the machine ID.
/// New keys validate first; old machine-ID tokens are accepted through the
/// temporary grace window. Once an authenticated API token validates against
/// the new key, the ring retires the legacy key for the process lifetime.
/// </summary>
public sealed class DesktopJwtKeyRing
{
	/// <summary>
	/// Key IDs are stamped on the keys and compared ordinally; renaming either one stops matching
	/// tokens already issued.
	/// </summary>
	public const string CurrentKeyId = "desktop-generated-v1";
	public const string LegacyKeyId = "desktop-machine-id-v0";
	public static readonly DateTimeOffset ReleaseDateUtc = new(2026, 9, 1, 0, 0, 0, TimeSpan.Zero);
	/// <summary>
	/// One day longer than the desktop token lifetime, so a token issued just before the release
	/// can still run to expiry.
	/// </summary>
	public static readonly TimeSpan LegacyKeyGracePeriod = JwtToken.DesktopTokenLifetime + TimeSpan.FromDays(1);
	public static readonly DateTimeOffset LegacyKeyAcceptedUntilUtc = ReleaseDateUtc + LegacyKeyGracePeriod;

	private readonly SymmetricSecurityKey? _legacyKey;
	private readonly SecurityKey[] _currentOnly;
	private readonly SecurityKey[] _currentAndLegacy;
	private readonly Func<DateTimeOffset> _now;
	private int _legacyRetired;

	public DesktopJwtKeyRing(
		string currentKey,
		string? legacyKey,
		bool legacyRetired,
		Func<DateTimeOffset>? now = null)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(currentKey);

		var current = JwtKeyHelper.CreateSigningKey(currentKey, CurrentKeyId);
		_legacyKey = string.IsNullOrWhiteSpace(legacyKey)
			? null
			: JwtKeyHelper.CreateSigningKey(legacyKey, LegacyKeyId);
		// Stored as an int so Interlocked can flip it exactly once across threads.
		_legacyRetired = legacyRetired ? 1 : 0;
		_now = now ?? (() => DateTimeOffset.UtcNow);
		_currentOnly = new SecurityKey[] { current };
		// With no legacy key the two arrays are the same instance, so AcceptedKeys returns the
		// current key alone.
		_currentAndLegacy = _legacyKey is null ? _currentOnly : new SecurityKey[] { current, _legacyKey };
	}

	/// <summary>
	/// Whether the accepted set still includes the machine-ID key at this instant.
	/// </summary>
	public bool AcceptsLegacyKey
		=> _legacyKey is not null
			&& Volatile.Read(ref _legacyRetired) == 0
			&& _now() < LegacyKeyAcceptedUntilUtc;

	/// <summary>Current key first, then the legacy key while the window is open.</summary>
	public IEnumerable<SecurityKey> AcceptedKeys()
		=> AcceptsLegacyKey ? _currentAndLegacy : _currentOnly;

	/// <summary>
	/// Notes a token validated with the current key. Exactly one caller
	/// wins the exchange and may perform the one-shot retirement work.
	/// </summary>
	public bool NoteValidatedToken(SecurityKey? signingKey)
	{
		// Once the legacy key is retired, every later call returns false, so the retirement work
		// runs at most once.
		if (signingKey is null || Volatile.Read(ref _legacyRetired) != 0)
		{
			return false;
		}

		if (!string.Equals(signingKey.KeyId, CurrentKeyId, StringComparison.Ordinal))
		{
			return false;
		}

		// Only the caller that changes 0 to 1 gets true. Concurrent callers with current-key
		// tokens all see false.
		return Interlocked.Exchange(ref _legacyRetired, 1) == 0;
	}

	public static DesktopJwtKeyRing ForDesktop(string currentKey, string? machineId, Settings settings)
		=> new(currentKey, machineId, settings.LegacyJwtKeyRetired);
}
