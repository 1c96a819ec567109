/*
 * Pages through crawls that are not imported and returns list rows with each crawl's counters,
 * settings and archive fields plus the name of the audit it belongs to. The constructor fixes the
 * page and an optional audit id. Execute turns the page into a LIMIT/OFFSET pair and picks one of
 * two SQL statements. With an audit id, it returns that audit's crawls in any status outside the
 * listed active and pending ones. Without one, it returns Finished crawls across all audits. In
 * both cases rows come newest id first, as an immutable list.
 */
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using System.Collections.Immutable;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

/// <summary>
/// The caller supplies the open connection and transaction to Execute; the object itself holds only
/// the paging and audit-id values set at construction.
/// </summary>
public sealed class FetchWebsiteAuditCrawlsNotRunningListQuery : IDatabaseQuery<IImmutableList<WebsiteAuditCrawlListItem>>
{
    private readonly int _pageSize;
    private readonly int _pageIndex;
    private readonly long _websiteAuditId;

    /// <summary>
    /// Page size and page index are each replaced by 1 only when they are zero, so default-valued
    /// callers get the first page of one row; any other value, negatives included, is used as
    /// given. The page index is 1-based, and a websiteAuditId of 0 selects the all-audits branch in
    /// Execute.
    /// </summary>
    public FetchWebsiteAuditCrawlsNotRunningListQuery(int pageSize, int pageIndex, long websiteAuditId = 0)
    {
        _pageSize = pageSize == 0 ? 1 : pageSize;
        _pageIndex = pageIndex == 0 ? 1 : pageIndex;
        _websiteAuditId = websiteAuditId;
    }

    public IImmutableList<WebsiteAuditCrawlListItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Converts the 1-based page to a row offset: page size 25 and page index 3 give (3 - 1) *
        // 25 = 50, so 50 rows are skipped and rows 51 to 75 come back.
        var startIndex = (_pageIndex - 1) * _pageSize;

        IEnumerable<WebsiteAuditCrawlListItem> list;

        // Any positive id restricts the listing to one audit; zero or a negative id takes the
        // Finished-only branch.
        if (_websiteAuditId > 0)
        {
            // Crawls in any of these states are left out of the per-audit page, so Finished and
            // every status not named here still appear.
            var states = new List<WebsiteAuditorStatus>
            {
                WebsiteAuditorStatus.Initializing,
                WebsiteAuditorStatus.Starting,
                WebsiteAuditorStatus.Running,
                WebsiteAuditorStatus.PauseRequested,
                WebsiteAuditorStatus.ResumeRequested,
                WebsiteAuditorStatus.Resuming,
                WebsiteAuditorStatus.StopRequested,
                WebsiteAuditorStatus.CancelRequested,
                WebsiteAuditorStatus.DeleteRequested,
                WebsiteAuditorStatus.Deleting
            };

            // Page size and offset are written into the SQL text as integers, while the audit id
            // and states go as parameters. ArchiveState is aliased so Dapper's name-based mapping
            // fills AwsArchiveState, and the inner join supplies WebsiteAuditName while dropping
            // crawls whose audit row does not exist.
            var sql = $@"SELECT
                            WebsiteAuditCrawl.Id,
                            WebsiteAuditCrawl.WebsiteAuditId,
                            WebsiteAuditCrawl.Url,
                            WebsiteAuditCrawl.Created,
                            WebsiteAuditCrawl.Status,
                            WebsiteAuditCrawl.ArchiveState AS AwsArchiveState,
                            WebsiteAuditCrawl.CrawledDisallowedUrls,
                            WebsiteAuditCrawl.CrawledErrorUrls,
                            WebsiteAuditCrawl.CrawledNotFoundUrls,
                            WebsiteAuditCrawl.CrawledRedirectedUrls,
                            WebsiteAuditCrawl.CrawledSuccessUrls,
                            WebsiteAuditCrawl.CrawledTimedOutUrls,
                            WebsiteAuditCrawl.CrawledUrls,
                            WebsiteAuditCrawl.ExternalUrls,
                            WebsiteAuditCrawl.InternalUrls,
                            WebsiteAuditCrawl.ResourceUrls,
                            WebsiteAuditCrawl.NumberOfAuditedUrls,
                            WebsiteAuditCrawl.NumberOfQueuedUrls,
                            WebsiteAuditCrawl.SerializedSettings,
                            WebsiteAuditCrawl.SerializedHintStatistics,
                            WebsiteAuditCrawl.DataDirectoryPath,
                            WebsiteAuditCrawl.CompletionPercentage,
                            WebsiteAuditCrawl.Notes,
                            WebsiteAuditCrawl.DataSize,
                            WebsiteAuditCrawl.ScheduledDateTime,
                            WebsiteAuditCrawl.CloudArchiveState,
                            wa.Name AS WebsiteAuditName
                        FROM
                            WebsiteAuditCrawl
                            INNER JOIN WebsiteAudit wa ON WebsiteAuditCrawl.WebsiteAuditId = wa.Id
                        WHERE
                            WebsiteAuditCrawl.Imported = 0
                            AND WebsiteAuditCrawl.WebsiteAuditId = @WebsiteAuditId
                            AND WebsiteAuditCrawl.Status NOT IN @States
                        ORDER BY
                            WebsiteAuditCrawl.Id DESC
                        LIMIT
                            {_pageSize} OFFSET {startIndex}";

            // Dapper expands the States list for the NOT IN clause into one parameter per value,
            // and the enum values are sent as their underlying numbers.
            list = connection.Query<WebsiteAuditCrawlListItem>(sql, new
            {
                States = states,
                WebsiteAuditId = _websiteAuditId
            }, commandType: CommandType.Text, transaction: transaction);
        }
        else
        {
            // Same column list, join and ordering as the per-audit branch; only the WHERE clause
            // differs, matching one status instead of excluding a set.
            var sql = $@"SELECT
                            WebsiteAuditCrawl.Id,
                            WebsiteAuditCrawl.WebsiteAuditId,
                            WebsiteAuditCrawl.Url,
                            WebsiteAuditCrawl.Created,
                            WebsiteAuditCrawl.Status,
                            WebsiteAuditCrawl.ArchiveState AS AwsArchiveState,
                            WebsiteAuditCrawl.CrawledDisallowedUrls,
                            WebsiteAuditCrawl.CrawledErrorUrls,
                            WebsiteAuditCrawl.CrawledNotFoundUrls,
                            WebsiteAuditCrawl.CrawledRedirectedUrls,
                            WebsiteAuditCrawl.CrawledSuccessUrls,
                            WebsiteAuditCrawl.CrawledTimedOutUrls,
                            WebsiteAuditCrawl.CrawledUrls,
                            WebsiteAuditCrawl.ExternalUrls,
                            WebsiteAuditCrawl.InternalUrls,
                            WebsiteAuditCrawl.ResourceUrls,
                            WebsiteAuditCrawl.NumberOfAuditedUrls,
                            WebsiteAuditCrawl.NumberOfQueuedUrls,
                            WebsiteAuditCrawl.SerializedSettings,
                            WebsiteAuditCrawl.SerializedHintStatistics,
                            WebsiteAuditCrawl.DataDirectoryPath,
                            WebsiteAuditCrawl.CompletionPercentage,
                            WebsiteAuditCrawl.Notes,
                            WebsiteAuditCrawl.DataSize,
                            WebsiteAuditCrawl.ScheduledDateTime,
                            WebsiteAuditCrawl.CloudArchiveState,
                            wa.Name AS WebsiteAuditName
                        FROM
                            WebsiteAuditCrawl
                            INNER JOIN WebsiteAudit wa ON WebsiteAuditCrawl.WebsiteAuditId = wa.Id
                        WHERE
                            WebsiteAuditCrawl.Imported = 0
                            AND WebsiteAuditCrawl.Status = @Status
                        ORDER BY
                            WebsiteAuditCrawl.Id DESC
                        LIMIT
                            {_pageSize} OFFSET {startIndex}";

            // In this branch only Finished crawls are returned; crawls in any other status are not
            // listed.
            list = connection.Query<WebsiteAuditCrawlListItem>(sql, new
            {
                Status = WebsiteAuditorStatus.Finished
            }, commandType: CommandType.Text, transaction: transaction);
        }

        // Copies the mapped rows into an immutable list, so a page past the end yields an empty
        // list.
        return list.ToImmutableList();
    }
}
