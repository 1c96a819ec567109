/*
 * Lists crawls that are not imported and whose status is PauseRequested or Paused, newest first by
 * Id, one page at a time. The rows come back as lightweight list items, not full crawl rows. The
 * query names each column it needs and joins the parent audit to supply WebsiteAuditName. The
 * constructor adjusts the paging values, which are then written into the LIMIT and OFFSET clause
 * of the interpolated SQL.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class FetchPausedWebsiteAuditCrawlsListQuery : IDatabaseQuery<IImmutableList<WebsiteAuditCrawlListItem>>
{
    private readonly int _pageSize;

    private readonly int _pageIndex;

    public FetchPausedWebsiteAuditCrawlsListQuery(int pageSize, int pageIndex)
    {
        // A page size or page index of zero becomes 1, so LIMIT is at least 1 for a zero input and
        // the first page starts at offset 0.
        _pageSize = pageSize == 0 ? 1 : pageSize;
        _pageIndex = pageIndex == 0 ? 1 : pageIndex;
    }

    public IImmutableList<WebsiteAuditCrawlListItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Dapper expands these two states into the IN @States parameter.
        var states = new List<WebsiteAuditorStatus>
        {
            WebsiteAuditorStatus.PauseRequested,
            WebsiteAuditorStatus.Paused,
        };
        // Example: page index 4 with page size 50 gives skip 150, so rows 151 to 200 of the order
        // are returned.
        var skip = (_pageIndex - 1) * _pageSize;
        // Column names and aliases must match WebsiteAuditCrawlListItem properties for Dapper to
        // fill them. ArchiveState is read into AwsArchiveState and the audit's Name into
        // WebsiteAuditName. Properties with no matching column here keep their default values on
        // each item. The crawl table is referred to by its full name, and only the audit table is
        // aliased wa, so the column prefixes must stay in this form.
        var query =
            @$"SELECT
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
                                                                    AND WebsiteAuditCrawl.Status IN @States
                                                                ORDER BY
                                                                    WebsiteAuditCrawl.Id DESC
                                                                LIMIT
                                                                    {_pageSize} OFFSET {skip}";

        // Rows are mapped to the list-item type, not WebsiteAuditCrawl, so only the columns
        // selected above reach the caller.
        var paused = connection.Query<WebsiteAuditCrawlListItem>(query, new { States = states }, transaction);

        return paused.ToImmutableList();
    }
}
