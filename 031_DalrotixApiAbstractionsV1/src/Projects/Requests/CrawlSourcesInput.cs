/*
 * Holds three optional switches that choose which sources a crawl reads.
 */
namespace Dalrotix.Api.Abstractions.V1.Projects.Requests;

public sealed record CrawlSourcesInput(
    bool? CrawlWebsite,
    bool? CrawlSitemaps,
    bool? CrawlUrlList);
