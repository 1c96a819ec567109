/*
 * Builds the summary response for one audit crawl by combining the crawl's own URL counters with
 * its hint statistics and, optionally, a previous crawl and its statistics. ToSummaryResponse is
 * the only public entry point. It hands the URL breakdown, hint breakdown and comparison to
 * private helpers, and each helper treats missing statistics as zero counts. IssueTotal is the
 * shared rule for turning a score result into an issue count, so the hint total and the
 * comparison's HintsChange are counted the same way.
 */
using Dalrotix.Api.Abstractions.V1.Audits.Responses;
using Dalrotix.Core.Hints;
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Api.Core.Audits.Mappers;

/// <summary>
/// Extension method mapping crawl summary data to an AuditSummaryResponse.
/// </summary>
public static class AuditSummaryMapper
{
    public static AuditSummaryResponse ToSummaryResponse(
        this WebsiteAuditCrawl crawl,
        string projectId,
        HintStatistics? statistics,
        WebsiteAuditCrawl? previousCrawl,
        HintStatistics? previousStatistics)
    {
        return new AuditSummaryResponse(
            AuditId: crawl.Uuid,
            ProjectId: projectId,
            Status: AuditStatusMap.ToApi(crawl.Status),
            Scores: ScoresMapper.ToScoresResponse(statistics),
            UrlBreakdown: ToUrlBreakdown(crawl, statistics),
            HintsBreakdown: ToHintsBreakdown(statistics),
            ComparisonToPrevious: ToComparison(crawl, statistics, previousCrawl, previousStatistics),
            StartedAt: ApiDateTime.AsUtc(crawl.Started),
            CompletedAt: ApiDateTime.AsUtc(crawl.Finished),
            DurationSeconds: ToDurationSeconds(crawl.Started, crawl.Finished)
        );
    }

    /// <summary>
    /// Status-code buckets come from crawl counters: success as 2xx, redirected as 3xx, not-found
    /// as 4xx and error as 5xx. Disallowed and timed-out URLs fall into none of these buckets. The
    /// indexable and non-indexable counts come from the statistics and are 0 when the statistics
    /// are null.
    /// </summary>
    private static UrlBreakdownResponse ToUrlBreakdown(
        WebsiteAuditCrawl crawl,
        HintStatistics? statistics) =>
        new(
            Total: crawl.CrawledUrls,
            Internal: crawl.InternalUrls,
            External: crawl.ExternalUrls,
            ByStatusCode: new StatusCodeBreakdownResponse(
                TwoXx: crawl.CrawledSuccessUrls,
                ThreeXx: crawl.CrawledRedirectedUrls,
                FourXx: crawl.CrawledNotFoundUrls,
                FiveXx: crawl.CrawledErrorUrls),
            Indexable: statistics?.IndexableHtmlUrls ?? 0,
            NonIndexable: statistics?.NonIndexableHtmlUrls ?? 0);

    private static HintsBreakdownResponse ToHintsBreakdown(HintStatistics? statistics)
    {
        var site     = statistics?.SiteScoreResults;
        // Total is the sum of the four severities, so it equals the Critical, High, Medium and Low
        // values below added together; for 2, 5, 10 and 3 it is 20.
        var total    = IssueTotal(site);
        var critical = site?.Critical ?? 0;
        var high     = site?.High ?? 0;
        var medium   = site?.Medium ?? 0;
        var low      = site?.Low ?? 0;

        // Each category figure is summed the same way from its own score results, and a null
        // category or null statistics gives 0.
        return new HintsBreakdownResponse(
            Total: total,
            Critical: critical,
            High: high,
            Medium: medium,
            Low: low,
            ByCategory: new HintCategoryBreakdownResponse(
                InternalUrls: IssueTotal(statistics?.InternalUrlsScoreResults),
                Indexability: IssueTotal(statistics?.IndexabilityScoreResults),
                Redirects: IssueTotal(statistics?.RedirectsScoreResults),
                OnPage: IssueTotal(statistics?.OnPageScoreResults),
                DuplicateContent: IssueTotal(statistics?.DuplicateContentScoreResults),
                Links: IssueTotal(statistics?.LinksScoreResults),
                Rendered: IssueTotal(statistics?.RenderedScoreResults),
                Security: IssueTotal(statistics?.SecurityScoreResults),
                Performance: IssueTotal(statistics?.PerformanceScoreResults),
                MobileFriendly: IssueTotal(statistics?.MobileFriendlyScoreResults),
                Accessibility: IssueTotal(statistics?.AccessibilityScoreResults),
                XmlSitemaps: IssueTotal(statistics?.XmlSitemapsScoreResults),
                Social: IssueTotal(statistics?.SocialScoreResults)));
    }

    private static AuditComparisonResponse? ToComparison(
        WebsiteAuditCrawl crawl,
        HintStatistics? statistics,
        WebsiteAuditCrawl? previousCrawl,
        HintStatistics? previousStatistics)
    {
        // No comparison is produced when there is no previous crawl. It is also skipped when the
        // previous crawl has the same Id as the current one, which would otherwise give all-zero
        // deltas.
        if (previousCrawl is null || previousCrawl.Id == crawl.Id)
        {
            return null;
        }

        // Each delta is current minus previous, so a positive value means an increase. A missing
        // score counts as 0: a current score of 72 with no previous statistics gives an OverallScoreChange
        // of 72.
        return new AuditComparisonResponse(
            PreviousAuditId: previousCrawl.Uuid,
            OverallScoreChange: (statistics?.SiteScore ?? 0) - (previousStatistics?.SiteScore ?? 0),
            HintsChange: IssueTotal(statistics?.SiteScoreResults) - IssueTotal(previousStatistics?.SiteScoreResults),
            UrlsChange: crawl.CrawledUrls - previousCrawl.CrawledUrls
        );
    }

    /// <summary>
    /// Adds the four severity counts of a score result; null gives 0 so callers need no null
    /// checks.
    /// </summary>
    private static int IssueTotal(HintScoreResults? results)
    {
        if (results is null)
        {
            return 0;
        }

        return results.Critical + results.High + results.Medium + results.Low;
    }

    /// <summary>
    /// Casting TotalSeconds to int truncates toward zero, so 90.7 seconds becomes 90; a crawl with
    /// no start or finish time gets null.
    /// </summary>
    private static int? ToDurationSeconds(DateTime? started, DateTime? finished)
        => started.HasValue && finished.HasValue
            ? (int)(finished.Value - started.Value).TotalSeconds
            : null;
}
