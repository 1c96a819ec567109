/*
 * Lists the crawl stages, with JSON conversion handled by JsonStringEnumMemberConverter;
 * declaration order sets implicit values, Initializing zero upward.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Crawler;

[JsonConverter(typeof(JsonStringEnumMemberConverter<CrawlStage>))]
public enum CrawlStage
{

    Initializing,

    InitializingSitemaps,

    InitializingGoogleAnalytics,

    Crawling,

    CrawlingSitemaps,

    CrawlingGoogleAnalytics,

    BuildingReport,

    Complete

}
