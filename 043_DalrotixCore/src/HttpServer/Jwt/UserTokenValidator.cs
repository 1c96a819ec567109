/*
 * Keeps a process-wide table of one live token per user id, locked on every access, so tokens can
 * be registered, revoked by user or by token, and checked for liveness.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.Tokens;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.HttpServer;

namespace Dalrotix.Core.HttpServer.Jwt;

public sealed class UserTokenValidator
{
	#region Public Constants

	public const string TokenEnvironmentName = "user.Token";

	#endregion Public Constants

	#region Private Fields

	/// <summary>
	/// Static, so all callers share one table, and keyed by user id, so a user holds at most one
	/// token.
	/// </summary>
	private static readonly Dictionary<int, string> _tokens = new();

	#endregion Private Fields

	#region Public Constructors

	public UserTokenValidator()
	{
	}

	#endregion Public Constructors

	#region Public Static Methods

	public static string GetEnvironmentToken(IDictionary<string, object> environment) =>
		environment[UserTokenValidator.TokenEnvironmentName]?.ToString();

	public static void AddToken(int userId, string token)
	{
		lock (_tokens)
		{
			// A second call for the same user overwrites the earlier token, which then stops being
			// alive.
			if (_tokens.ContainsKey(userId))
			{
				_tokens[userId] = token;
			}
			else
			{
				_tokens.Add(userId, token);
			}
		}
	}

	public static void RemoveToken(string token)
	{
		lock (_tokens)
		{
			var item = _tokens.FirstOrDefault(p => string.Equals(p.Value, token, StringComparison.Ordinal));
			// With no match, FirstOrDefault yields a default pair whose Value is null, so nothing
			// is removed.
			if (item.Value != null)
			{
				_tokens.Remove(item.Key);
			}
		}
	}

	public static void RemoveToken(int userId)
	{
		lock (_tokens)
		{
			if (_tokens.ContainsKey(userId))
			{
				_tokens.Remove(userId);
			}
		}
	}

	public static bool IsTokenAlive(string token)
	{
		lock (_tokens)
		{
			// Scans every entry with an ordinal, case-sensitive comparison.
			var match = _tokens
				.FirstOrDefault(p =>
					string.Equals(p.Value, token, StringComparison.Ordinal));
			return match.Value != null;
		}
	}

	#endregion Public Static Methods
}
