/*
 * A Quartz job that reads a crawl id from the merged job data and loads that crawl through a
 * writeable main-database session. It logs the job key, ids and URL, then passes the crawl to the
 * inherited DeleteArchiveAsync with the job's cancellation token.
 */
using Serilog;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Archiving;

namespace Dalrotix.Core.Archive.Jobs;

public sealed class LegacyAwsDeleteArchivedAuditJob : AbstractLegacyAwsArchiveJob
{
    public override async Task Execute(Quartz.IJobExecutionContext context)
    {
        var websiteAuditCrawlId = context.MergedJobDataMap.GetLongValue("websiteAuditCrawlId");
        using var session = MainDatabaseSessionFactory.CreateWriteableSession();
        var websiteAuditCrawl = session
            .Query(new GetWebsiteAuditCrawlByIdQuery(websiteAuditCrawlId));

        Logger
            .ForContext("JobKey", context.JobDetail.Key)
            .ForContext("WebsiteAuditCrawlId", websiteAuditCrawl.Id)
            .ForContext("WebsiteAuditId", websiteAuditCrawl.WebsiteAuditId)
            .ForContext("Url", websiteAuditCrawl.Url)
            .Information("Deleting archived audit from S3");

        // Because this call is awaited, the session declared with using is disposed only after the
        // deletion finishes.
        await DeleteArchiveAsync(websiteAuditCrawl, context.CancellationToken).ConfigureAwait(false);
    }
}
