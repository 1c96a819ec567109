/*
 * Immutable value record of three independent flags, and equality compares all three.
 */
namespace Dalrotix.Api.Abstractions.V1.Projects.Responses;

public sealed record CrawlSourcesResponse(
    bool CrawlWebsite,
    bool CrawlSitemaps,
    bool CrawlUrlList);
