/*
 * Links one crawled URL to one cookie by pairing the page's UriHash with the cookie's NameHash,
 * both passed through LongToStringConverter for JSON.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.WebsiteAuditor.Cookies;

/// <summary>
/// Cookie hash for each Url.
/// </summary>
public sealed class UrlCookieInfo
{
	public long Id { get; set; }

	[JsonConverter(typeof(LongToStringConverter))]
	public long UrlHash { get; set; }

	[JsonConverter(typeof(LongToStringConverter))]
	public long NameHash { get; set; }
}
