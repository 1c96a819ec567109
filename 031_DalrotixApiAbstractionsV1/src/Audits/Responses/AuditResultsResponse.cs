/*
 * Immutable audit result that counts URLs by kind and by crawl outcome.
 */
namespace Dalrotix.Api.Abstractions.V1.Audits.Responses;

/// <summary>
/// As a positional record, equality compares all ten counts by value.
/// </summary>
public sealed record AuditResultsResponse(
    int TotalUrls,
    int InternalUrls,
    int ExternalUrls,
    int ResourceUrls,
    int CrawledSuccessUrls,
    int CrawledNotFoundUrls,
    int CrawledRedirectedUrls,
    int CrawledDisallowedUrls,
    int CrawledTimedOutUrls,
    int CrawledErrorUrls);
