/*
 * Turns off session isolation in both the crawl settings and the Chrome settings when cookies,
 * forms authentication or a password is in use.
 */
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Chrome;

internal static class SignedInSessionIsolation
{
	public static void Apply(WebsiteAuditCrawlSettings settings, IWebsiteAuditorConfiguration configuration, string shopifyPassword)
	{
		// Any one condition is enough; when none holds, both flags keep their current values.
		if (configuration.EnableCookies || settings.RequiresCookies || settings.IsFormsAuthentication || configuration.IsFormsAuthenticationEnabled || !string.IsNullOrEmpty(shopifyPassword))
		{
			settings.EnableSessionIsolation = false;
			configuration.ChromeSettings.EnableSessionIsolation = false;
		}
	}
}
