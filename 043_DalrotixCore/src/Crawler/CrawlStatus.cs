/*
 * Outcome states for a crawled URL; NotCrawled comes first, so it is the default zero value.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Crawler;

[JsonConverter(typeof(JsonStringEnumMemberConverter<CrawlStatus>))]
public enum CrawlStatus
{
	NotCrawled,
	Success,
	Redirect,
	NotFound,
	Error,
	Forbidden,
	Timeout,
	Disallowed,
	Excluded
}
