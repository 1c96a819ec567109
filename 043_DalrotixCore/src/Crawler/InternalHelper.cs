using System;
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Common.Extensions;

namespace Dalrotix.Core.Crawler
{
	public static class InternalHelper
	{
		/// <summary>
		/// Checks if the URI matches domain, plus all sub-domains if flag is set.
		/// </summary>
		public static bool IsInternal(IWebsiteAuditorConfiguration config, Uri uri, out Boolean isSubDomain)
		{
			isSubDomain = false;

			// With no configured Uri every address counts as internal.
			if (config.Uri == null)
			{
				return true; // Unit Tests
			}

			// Authority includes the port, so the same host on another port is not internal.
			bool isInternal = uri.Authority == config.Uri.Authority;

			// If set, check if sub domain
			if (!isInternal)
			{
				if (config.SubdomainsTreatedAsInternal)
				{
					// A non-empty explicit list replaces the suffix rule. Only exact host matches
					// count, so "a.example.com" does not cover "b.a.example.com".
					if (config.InternalSubdomainsList != null && config.InternalSubdomainsList.Count > 0)
					{
						foreach (var subDomain in config.InternalSubdomainsList)
						{
							if (string.Equals(uri.Host, subDomain, StringComparison.OrdinalIgnoreCase))
							{
								isInternal = true;
								isSubDomain = true;

								break;
							}
						}
					}
					else if (IsSubDomain(config, uri))
					{
						isInternal = true;
						isSubDomain = true;
					}
				}
				else
				{
					// Not internal, but set as sub-domain for use elsewhere
					isSubDomain = IsSubDomain(config, uri);
				}
			}

			return isInternal;
		}

		public static bool IsSubDomain(IWebsiteAuditorConfiguration config, Uri uri)
		{
			if (config.Uri.Authority == uri.Authority)
			{
				return false;
			}

			// Plain suffix match on the host. With RootDomainUrl "example.com", "shop.example.com"
			// returns true.
			if (config.RootDomainUrl.IsNotNullOrEmpty() && uri.Host.EndsWith(config.RootDomainUrl, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}

			return false;
		}
	}
}
