/*
 * Immutable record of crawl progress: URLs discovered, URLs audited and a completion percentage.
 */
namespace Dalrotix.Api.Abstractions.V1.Audits.Responses;

public sealed record AuditProgressResponse(
    int UrlsDiscovered,
    int UrlsAudited,
    int PercentComplete);
