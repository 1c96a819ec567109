/*
 * Selects crawls whose data may be deleted, using two queries in the same transaction. The first
 * takes crawls whose SavedStatusAt is older than the retention window, which is 14 days when
 * isCloud is true and 30 otherwise. The second takes crawls with an Id below their audit's
 * LatestWebsiteAuditCrawlId, whatever their age. Both queries require Imported = 0, a status from
 * the listed set and both archive columns other than 10, and the results are joined into one list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.WebsiteAuditor.Auditing.Queries;

public sealed class FetchWebsiteAuditCrawlsForDeletionQuery : IDatabaseQuery<List<FetchWebsiteAuditCrawlsForDeletionQuery.WebsiteAuditCrawlForDeletion>>
{
    private const int CloudSavedAuditRetentionDays = 14;
    private const int DesktopSavedAuditRetentionDays = 30;

    private readonly int _savedAuditRetentionDays;
    
    public FetchWebsiteAuditCrawlsForDeletionQuery(bool isCloud)
    {
        // With isCloud false, for example, a crawl qualifies by age only if SavedStatusAt is
        // earlier than now minus 30 days.
        _savedAuditRetentionDays = isCloud ? CloudSavedAuditRetentionDays : DesktopSavedAuditRetentionDays;
    }

    public List<WebsiteAuditCrawlForDeletion> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // One status list filters both queries; a crawl whose Status is not in it is never
        // returned.
        var terminalStates = new List<WebsiteAuditorStatus>
        {
            WebsiteAuditorStatus.Cancelled,
            WebsiteAuditorStatus.Error,
            WebsiteAuditorStatus.ProcessingError,
            WebsiteAuditorStatus.TimeoutError,
            WebsiteAuditorStatus.Completed,
            WebsiteAuditorStatus.AwaitingSave,
            WebsiteAuditorStatus.Processing,
            WebsiteAuditorStatus.BuildingReports,
            WebsiteAuditorStatus.SharingAudit,
            WebsiteAuditorStatus.Archiving,
            WebsiteAuditorStatus.Restored
        };

        // The cutoff comes from DateTime.Now, so local time is compared with SavedStatusAt.
        var crawls = connection.Query<WebsiteAuditCrawlForDeletion>(@"SELECT WebsiteAuditCrawl.Id, WebsiteAudit.Name AS ProjectName, WebsiteAuditCrawl.Status, WebsiteAuditCrawl.Created
FROM WebsiteAuditCrawl
INNER JOIN WebsiteAudit ON WebsiteAuditCrawl.WebsiteAuditId = WebsiteAudit.Id
WHERE WebsiteAuditCrawl.Imported = 0 AND
      WebsiteAuditCrawl.Status IN @States AND
      WebsiteAuditCrawl.SavedStatusAt < @SavedStatusAtOlderThan AND
      WebsiteAuditCrawl.CloudArchiveState != 10 AND
      WebsiteAuditCrawl.ArchiveSourceDeletionStatus != 10", new
        {
            States = terminalStates,
            SavedStatusAtOlderThan = DateTime.Now.AddDays(-_savedAuditRetentionDays),
        }, transaction).AsList();

        // Catch all older than latest crawl
        var olderCrawls = connection.Query<WebsiteAuditCrawlForDeletion>(@"SELECT WebsiteAuditCrawl.Id, WebsiteAudit.Name AS ProjectName, WebsiteAuditCrawl.Status, WebsiteAuditCrawl.Created
FROM WebsiteAuditCrawl
INNER JOIN WebsiteAudit ON WebsiteAuditCrawl.WebsiteAuditId = WebsiteAudit.Id
WHERE WebsiteAudit.LatestWebsiteAuditCrawlId IS NOT NULL AND
      WebsiteAuditCrawl.Id < WebsiteAudit.LatestWebsiteAuditCrawlId AND
      WebsiteAuditCrawl.Imported = 0 AND
      WebsiteAuditCrawl.Status IN @States AND
      WebsiteAuditCrawl.CloudArchiveState != 10 AND
      WebsiteAuditCrawl.ArchiveSourceDeletionStatus != 10", new
        {
            States = terminalStates,
        }, transaction).AsList();

        // The lists are appended with no removal of duplicates, so a crawl that matches both
        // queries appears twice in the result.
        if (olderCrawls.Count > 0)
        {
            crawls.AddRange(olderCrawls);
        }

        return crawls;
    }

    /// <summary>
    /// Row shape for the Dapper mapping, in which ProjectName comes from the joined
    /// WebsiteAudit.Name.
    /// </summary>
    public sealed class WebsiteAuditCrawlForDeletion
    {
        public long Id { get; set; }

        public string ProjectName { get; set; }

        public WebsiteAuditorStatus Status { get; set; }

        public DateTime Created { get; set; }
    }
}
