using Dapper;
using Dalrotix.Configuration;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Archiving;
using Dalrotix.WebsiteAuditor.Auditing;
using System.Data;

namespace Dalrotix.Core.Archive.Queries;

/// <summary>
/// Resets each finished crawl's archive state and works out its archive date from the audit's
/// repeat interval.
/// </summary>
public sealed class UpdateWebsiteAuditCrawlsToAutoArchiveCommand : DatabaseCommandBase
{
    private readonly Settings _settings;
    
    public UpdateWebsiteAuditCrawlsToAutoArchiveCommand(Settings settings)
        => _settings = settings;

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Get the Website Audits + most recent crawl
        var audits = connection.Query<WebsiteAudit>("SELECT Id, LatestWebsiteAuditCrawlId FROM WebsiteAudit")
            .ToDictionary(k => k.Id, v => v.LatestWebsiteAuditCrawlId);
        
        // Get the finished Website Audit Crawls
        var crawls = connection.Query<WebsiteAuditCrawl>("SELECT Id, WebsiteAuditId, ArchiveState, AwsArchiveDateTime, ScheduledInterval, Started, Finished FROM WebsiteAuditCrawl WHERE Status = 10");
        
        var toUpdate = new List<WebsiteAuditCrawl>();

        foreach (var crawl in crawls)
        {
            // Only the states listed here are rewritten, and any other state leaves the crawl
            // untouched. Backup-side states collapse to Backup, and ArchivingOnlineOnly falls
            // back to ArchiveOnlineOnly.
            switch (crawl.ArchiveState)
            {
                case AwsArchiveState.BackingUp:
                case AwsArchiveState.Backup:
                case AwsArchiveState.Error:
                    crawl.ArchiveState = AwsArchiveState.Backup;
                    break;
                case AwsArchiveState.BackedUp:
                    crawl.ArchiveState = AwsArchiveState.BackedUp;
                    break;
                case AwsArchiveState.ArchiveOnlineOnly:
                case AwsArchiveState.ArchivingOnlineOnly:
                    crawl.ArchiveState = AwsArchiveState.ArchiveOnlineOnly;
                    break;
                default:
                    continue;
            }

            // Crawls whose audit no longer exists are skipped, as is the case where the stored
            // latest crawl id equals this crawl's id.
            if (!audits.ContainsKey(crawl.WebsiteAuditId) || audits[crawl.WebsiteAuditId] == crawl.Id)
            {
                continue;
            }
            
            var days = _settings.ArchiveDaysDefault;
            // A missing interval counts as Once, which keeps ArchiveDaysDefault.
            switch (crawl.ScheduledInterval ?? RecurrentAuditInterval.Once)
            {
                case RecurrentAuditInterval.Monthly:
                    days = _settings.ArchiveDaysIntervalMonthly;
                    break;
                case RecurrentAuditInterval.Fortnightly:
                    days = _settings.ArchiveDaysIntervalFortnightly;
                    break;
                case RecurrentAuditInterval.Weekly:
                    days = _settings.ArchiveDaysIntervalWeekly;
                    break;
                case RecurrentAuditInterval.Daily:
                    days = _settings.ArchiveDaysIntervalDays;
                    break;
                case RecurrentAuditInterval.Once:
                    break;
                case RecurrentAuditInterval.Quarterly:
                    days = _settings.ArchiveDaysIntervalQuarterly;
                    break;
            }

            // The date is counted from the finish day, or from the start day if the crawl never
            // finished. For example, finished on 3 March with 30 days gives 2 April at midnight.
            crawl.AwsArchiveDateTime = (crawl.Finished != null ? crawl.Finished.Value.Date : crawl.Started!.Value.Date).AddDays(days);

            // Once the date is today or earlier, the crawl goes straight to ArchiveOnlineOnly
            // whatever state it had.
            if (crawl.AwsArchiveDateTime <= DateTime.Today)
            {
                crawl.ArchiveState = AwsArchiveState.ArchiveOnlineOnly;
            }
            
            toUpdate.Add(crawl);
        }

        if (toUpdate.Count == 0)
        {
            return;
        }
            
        // Dapper runs this statement once for each crawl in the list.
        connection.Execute("UPDATE WebsiteAuditCrawl SET ArchiveState = @ArchiveState, AwsArchiveDateTime = @AwsArchiveDateTime WHERE Id = @Id", toUpdate, transaction);
    }
}
