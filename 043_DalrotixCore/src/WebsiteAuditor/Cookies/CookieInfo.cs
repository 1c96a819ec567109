/*
 * Holds one distinct cookie found during a crawl, keyed by NameHash, with its domain, readable
 * expiry text and third-party flag; NameHash goes through LongToStringConverter for JSON.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.WebsiteAuditor.Cookies;

/// <summary>
/// Cookies data object.
/// </summary>
public sealed record CookieInfo
{
	public long Id { get; set; }

	[JsonConverter(typeof(LongToStringConverter))]
	public long NameHash { get; set; }

	public string Name { get; set; }

	public string Domain { get; set; }

	public string ExpiryTimespan { get; set; }

	public bool ThirdParty { get; set; }

	public int Urls { get; set; }

	public string ExampleUrls { get; set; }
}
