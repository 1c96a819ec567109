/*
 * Crawl source kinds, serialised to JSON as strings by an enum-member converter.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Crawler;

[JsonConverter(typeof(JsonStringEnumMemberConverter<CrawlSource>))]
public enum CrawlSource
{
	Crawler,
	XMLSitemap,
	GoogleAnalytics,
	GoogleSearchAnalytics,
	UrlList
}
