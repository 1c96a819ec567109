using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.WebsiteAuditor.Auditing.Queries;

/// <summary>
/// Picks crawls to mark for deletion under the retention policy: saved crawls past the retention
/// window plus superseded crawls. Imported crawls and crawls whose archive or source-deletion state
/// is 10 are never returned.
/// </summary>
public sealed class FetchWebsiteAuditCrawlsForDeletionQuery(bool isCloud)
    : IDatabaseQuery<List<FetchWebsiteAuditCrawlsForDeletionQuery.WebsiteAuditCrawlForDeletion>>
{
    private const int CloudSavedAuditRetentionDays = 14;
    private const int DesktopSavedAuditRetentionDays = 30;

    /// <summary>
    /// Cloud keeps saved crawls 14 days and desktop 30, so a crawl saved 20 days ago qualifies on
    /// cloud only.
    /// </summary>
    private readonly int _savedAuditRetentionDays = isCloud
        ? CloudSavedAuditRetentionDays
        : DesktopSavedAuditRetentionDays;

    public List<WebsiteAuditCrawlForDeletion> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Only crawls that ended (finished, stopped, cancelled or errored) are eligible; any other
        // status keeps a crawl out of both lists.
        var deletableStates = new List<WebsiteAuditorStatus>
        {
            WebsiteAuditorStatus.Finished,
            WebsiteAuditorStatus.Stopped,
            WebsiteAuditorStatus.Cancelled,
            WebsiteAuditorStatus.Errored
        };

        // Get list of crawls that were saved and want to be deleted due to retention policy
        var savedCrawls = connection.Query<WebsiteAuditCrawlForDeletion>(
            @"SELECT WebsiteAuditCrawl.Id, WebsiteAudit.Name AS ProjectName, WebsiteAuditCrawl.Status, WebsiteAuditCrawl.Created
FROM WebsiteAuditCrawl
INNER JOIN WebsiteAudit ON WebsiteAuditCrawl.WebsiteAuditId = WebsiteAudit.Id
WHERE WebsiteAuditCrawl.Imported = 0 AND
      WebsiteAuditCrawl.Status IN @States AND
      WebsiteAuditCrawl.SavedStatusAt < @SavedStatusAtOlderThan AND
      WebsiteAuditCrawl.CloudArchiveState != 10 AND
      WebsiteAuditCrawl.ArchiveSourceDeletionStatus != 10",
            new
            {
                States = deletableStates,
                SavedStatusAtOlderThan = DateTime.Now.AddDays(-_savedAuditRetentionDays)
            },
            transaction
        ).AsList();

        // Get list of crawls that are not the latest run for their project, but are not saved
        var subCrawls = connection.Query<WebsiteAuditCrawlForDeletion>(
            @"SELECT WebsiteAuditCrawl.Id, WebsiteAudit.Name AS ProjectName, WebsiteAuditCrawl.Status, WebsiteAuditCrawl.Created
FROM WebsiteAuditCrawl
INNER JOIN WebsiteAudit ON WebsiteAuditCrawl.WebsiteAuditId = WebsiteAudit.Id
WHERE WebsiteAudit.LatestWebsiteAuditCrawlId IS NOT NULL AND
      WebsiteAuditCrawl.Id < WebsiteAudit.LatestWebsiteAuditCrawlId AND
      WebsiteAuditCrawl.Imported = 0 AND
      WebsiteAuditCrawl.Status IN @States AND
      WebsiteAuditCrawl.CloudArchiveState != 10 AND
      WebsiteAuditCrawl.ArchiveSourceDeletionStatus != 10",
            new
            {
                States = deletableStates
            },
            transaction
        ).AsList();

        // Combine the two lists and return
        if (subCrawls.Count > 0)
        {
            // A crawl that matches both queries appears twice in the result, so the caller may
            // mark it twice.
            savedCrawls.AddRange(subCrawls);
        }

        // Retention cutoffs use local time (DateTime.Now), so SavedStatusAt is compared in local
        // time.
        return savedCrawls;
    }

    public sealed class WebsiteAuditCrawlForDeletion
    {
        public long Id { get; set; }
        public string ProjectName { get; set; } = null!;
        public WebsiteAuditorStatus Status { get; set; }
        public DateTime Created { get; set; }
    }
}
