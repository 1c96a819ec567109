/*
 * Authorisation requirement carrying extra secret keys that SecretKeyHandler accepts in cloud
 * mode.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;

namespace Dalrotix.Core.Api.Handlers
{
	public sealed class SecretKeyRequirement
		: IAuthorizationRequirement
	{
		public IReadOnlyList<string> SecretKeys { get; set; }

		public SecretKeyRequirement(IEnumerable<string> secretKeys)
		{
			// A null input becomes an empty list, and ToList copies the keys.
			SecretKeys = secretKeys?.ToList() ?? new List<string>();
		}
	}
}
