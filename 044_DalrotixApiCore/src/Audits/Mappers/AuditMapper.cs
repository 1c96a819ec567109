using Dalrotix.Api.Abstractions.V1.Audits.Responses;
using Dalrotix.Core.Hints;
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Api.Core.Audits.Mappers;

/// <summary>
/// Extension methods mapping internal crawl types to API response types.
/// </summary>
public static class AuditMapper
{
    /// <summary>
    /// Maps a WebsiteAuditCrawl to an AuditListItemResponse (for list endpoints).
    /// No scores — keep lightweight for list views.
    /// </summary>
    public static AuditListItemResponse ToListItemResponse(this WebsiteAuditCrawl crawl, string projectId)
    {
        // UrlsFound is taken from NumberOfQueuedUrls, as the single-get response's UrlsDiscovered
        // is, so both endpoints report the same live count for a running crawl.
        return new AuditListItemResponse(
            Id: crawl.Uuid,
            ProjectId: projectId,
            Status: AuditStatusMap.ToApi(crawl.Status),
            UrlsFound: crawl.NumberOfQueuedUrls,
            UrlsAudited: crawl.NumberOfAuditedUrls,
            StartedAt: ApiDateTime.AsUtc(crawl.Started),
            CompletedAt: ApiDateTime.AsUtc(crawl.Finished),
            DurationSeconds: ToDurationSeconds(crawl.Started, crawl.Finished),
            CreatedAt: ApiDateTime.AsUtc(crawl.Created)
        );
    }

    /// <summary>
    /// Maps a WebsiteAuditCrawl + HintStatistics + previous audit UUID to an AuditResponse (single get).
    /// Includes score data from the hint statistics.
    /// </summary>
    public static AuditResponse ToResponse(
        this WebsiteAuditCrawl crawl,
        string projectId,
        HintStatistics? statistics,
        string? previousAuditId,
        bool hasPrevious)
    {
        // A missing statistics object still produces a response; the scores mapper receives null.
        return new AuditResponse(
            Id: crawl.Uuid,
            ProjectId: projectId,
            PreviousAuditId: previousAuditId,
            HasPrevious: hasPrevious,
            Status: AuditStatusMap.ToApi(crawl.Status),
            AuditType: AuditTypeMap.ToApi(crawl.AuditType),
            Error: string.IsNullOrEmpty(crawl.Error) ? null : crawl.Error,
            CreatedAt: ApiDateTime.AsUtc(crawl.Created),
            StartedAt: ApiDateTime.AsUtc(crawl.Started),
            CompletedAt: ApiDateTime.AsUtc(crawl.Finished),
            DurationSeconds: ToDurationSeconds(crawl.Started, crawl.Finished),
            Progress: new AuditProgressResponse(
                UrlsDiscovered: crawl.NumberOfQueuedUrls,
                UrlsAudited: crawl.NumberOfAuditedUrls,
                PercentComplete: crawl.CompletionPercentage
            ),
            Results: new AuditResultsResponse(
                TotalUrls: crawl.CrawledUrls,
                InternalUrls: crawl.InternalUrls,
                ExternalUrls: crawl.ExternalUrls,
                ResourceUrls: crawl.ResourceUrls,
                CrawledSuccessUrls: crawl.CrawledSuccessUrls,
                CrawledNotFoundUrls: crawl.CrawledNotFoundUrls,
                CrawledRedirectedUrls: crawl.CrawledRedirectedUrls,
                CrawledDisallowedUrls: crawl.CrawledDisallowedUrls,
                CrawledTimedOutUrls: crawl.CrawledTimedOutUrls,
                CrawledErrorUrls: crawl.CrawledErrorUrls
            ),
            Scores: ScoresMapper.ToScoresResponse(statistics)
        );
    }

    /// <summary>
    /// Computes duration in whole seconds between two nullable DateTimes.
    /// Returns null if either is absent.
    /// </summary>
    private static int? ToDurationSeconds(DateTime? started, DateTime? finished)
        => started.HasValue && finished.HasValue
            ? (int)(finished.Value - started.Value).TotalSeconds
            : null;
}
