using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Lighthouse.Insights;

internal static class UnusedCodeInsight
{
	/// <summary>
	/// 2048 × 0.01 = 20.48 and 1024 × 0.01 = 10.24 kB. WastedBytes is in bytes, so a resource is
	/// counted only when it is strictly above 20,480 or 10,240 bytes (Lighthouse's 20 KiB and 10 KiB).
	/// </summary>
	internal static readonly decimal MinimumUnusedJsKb = 2048 * 0.01m;
	internal static readonly decimal MinimumUnusedCssKb = 1024 * 0.01m;
	internal static void Apply(UrlResource urlResource)
	{
		urlResource.StyleSheetsWithUnusedCss = 0;
		urlResource.ScriptsWithUnusedJs = 0;
		foreach (var resource in urlResource.Resources)
		{
			if (resource.Source == UriSource.Javascript && resource.WastedBytes > MinimumUnusedJsKb * 1000)
			{
				urlResource.ScriptsWithUnusedJs++;
			}

			if (resource.Source == UriSource.StyleSheet && resource.WastedBytes > MinimumUnusedCssKb * 1000)
			{
				urlResource.StyleSheetsWithUnusedCss++;
			}
		}
	}
}
