/*
 * Issues signed user tokens and reads user details back from a ClaimsIdentity. CreateJwtToken
 * gathers claims, picks a lifetime according to whether the configuration is cloud, and signs with
 * HMAC-SHA256 using the process key from JwtKeyHelper.GetJwtKey. GetUserId resolves the numeric id
 * from an identity, and GetUser fills a UserIdentity only when that id is positive.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.Tokens;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.HttpServer;

namespace Dalrotix.Core.HttpServer.Jwt;

public sealed class JwtToken
{
	/// <summary>
	/// Issuer and Audience go into the iss and aud claims of every token that CreateJwtToken
	/// writes.
	/// </summary>
	public const string Issuer = "Dalrotix";

	public const string Audience = "User";

	/// <summary>
	/// The fixed user-ids granted the <c>isAdmin</c> claim.
	/// </summary>
	private static readonly HashSet<int> SystemAdmins = new() { 62_295 };
	/// <summary>
	/// Desktop token lifetime (30 days). Cloud tokens use 1 day (see
	/// <see cref="CloudTokenLifetime"/>).
	/// </summary>
	public static readonly TimeSpan DesktopTokenLifetime = TimeSpan.FromDays(30); // On Cloud the token expiry is set to 1 day

	/// <summary>Cloud token lifetime (1 day). Paired with <see cref="DesktopTokenLifetime"/>.</summary>
	public static readonly TimeSpan CloudTokenLifetime = TimeSpan.FromDays(1);

	public string Token { get; set; }

	/// <summary>
	/// Writes the user id twice, under "name" and "userId", and writes the flags as lowercase text.
	/// GetUserId and GetUser read those same claim names back.
	/// </summary>
	internal static JwtToken CreateJwtToken(
		int userId, string firstName, string lastName, string email, bool hasLicense, bool isOwner
	)
	{
		// Admin status comes only from the fixed SystemAdmins set, not from any argument.
		var isAdmin = SystemAdmins.Contains(userId);

		// GetJwtKey returns the JwtKey environment variable. When that is unset or empty, it
		// generates, stores and logs a new random key instead.
		var key = JwtKeyHelper.GetJwtKey();

		var claimsIdentity = new ClaimsIdentity(new List<Claim>
		{
			new Claim("name", userId.ToString(CultureInfo.InvariantCulture)),
			new Claim("userId", userId.ToString(CultureInfo.InvariantCulture)),
			new Claim(JwtRegisteredClaimNames.Sub, email),
			new Claim(JwtRegisteredClaimNames.Email, email),
			new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()),
			new Claim("isOwner", isOwner.ToString().ToLower()),
			new Claim("isAdmin", isAdmin.ToString().ToLower()),
			new Claim("hasLicense", hasLicense.ToString().ToLower()),
			new Claim("email", email),
			new Claim("firstName", firstName ?? string.Empty),
			new Claim("lastName", lastName ?? string.Empty)
		}, "Jwt");

		// On Desktop the token is long-lived; on Cloud the shorter cloud lifetime is used.
		var expires = DateTime.UtcNow.Add(
			StaticServiceProvider.Common.DalrotixConfig.IsCloud
				? CloudTokenLifetime
				: DesktopTokenLifetime);

		var issuer = Issuer;
		var audience = Audience;
		// The key string is converted to bytes with UTF-8, and no key id is set on this key.
		var signingCredentials = new SigningCredentials(
			JwtKeyHelper.CreateSigningKey(key), SecurityAlgorithms.HmacSha256);
		var tokenDescriptor = new SecurityTokenDescriptor
		{
			Subject = claimsIdentity,
			Expires = expires,
			Issuer = issuer,
			Audience = audience,
			SigningCredentials = signingCredentials
		};

		var tokenHandler = new JwtSecurityTokenHandler();
		var securityToken = tokenHandler.CreateToken(tokenDescriptor);

		return new JwtToken
		{
			Token = tokenHandler.WriteToken(securityToken)
		};
	}

	/// <summary>
	/// Returns an empty UserIdentity (id 0, null names, false flags) when the identity is null or
	/// yields no positive id.
	/// </summary>
	public static UserIdentity GetUser(ClaimsIdentity claimsIdentity)
	{
		var user = new UserIdentity();

		var userId = GetUserId(claimsIdentity, 0);
		if (claimsIdentity == null || userId == 0)
		{
			return user;
		}

		user.UserId = userId;
		user.FirstName = claimsIdentity.FindFirst("firstName")?.Value;
		user.LastName = claimsIdentity.FindFirst("lastName")?.Value;
		user.Email = claimsIdentity.FindFirst("email")?.Value;

		if (string.IsNullOrEmpty(user.Email))
		{
			user.Email = claimsIdentity.FindFirst(ClaimTypes.Email)?.Value;
		}

		user.IsOwner = claimsIdentity.FindFirst("isOwner")?.Value.ToBool() ?? false;
		user.IsAdmin = claimsIdentity.FindFirst("isAdmin")?.Value.ToBool() ?? false;

		return user;
	}

	/// <summary>
	/// Any exception while reaching the identity, such as a null User, is swallowed and
	/// defaultUserId is returned.
	/// </summary>
	public static int GetUserId(HttpContext context, int defaultUserId)
	{
		try
		{
			return GetUserId(context?.User.Identity as ClaimsIdentity, defaultUserId);
		}
		catch (Exception)
		{
			// if we didn't found userId, we use default
		}

		return defaultUserId;
	}

	/// <summary>
	/// For example, Name "42" gives 42. If Name converts to 0 and the "userId" claim is "17", the
	/// result is 17. A result of 0 or below, or a null identity, returns defaultUserId.
	/// </summary>
	public static int GetUserId(ClaimsIdentity claimsIdentity, int defaultUserId)
	{
		var userId = claimsIdentity?.Name.ToInt();

		if (userId.HasValue && userId == 0)
		{
			userId = claimsIdentity?.FindFirst("userId")?.Value.ToInt();
		}

		if (userId is null or <= 0)
		{
			return defaultUserId;
		}

		return userId.Value;
	}
}

public class UserIdentity
{
	public int UserId { get; set; }

	public string Email { get; set; }

	public string FirstName { get; set; }

	public string LastName { get; set; }

	public bool IsOwner { get; set; }

	public bool IsAdmin { get; set; }
}
