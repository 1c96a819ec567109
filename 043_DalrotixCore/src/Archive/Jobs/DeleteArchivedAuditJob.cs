/*
 * Quartz job that reads websiteAuditCrawlId from the merged job data map and loads that crawl
 * through its own writeable session. It logs the crawl's context, then hands the crawl to
 * DeleteArchiveAsync.
 */
using Quartz;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor.Queries;

namespace Dalrotix.Core.Archive.Jobs;

public sealed class DeleteArchivedAuditJob : AbstractArchiveJob
{
    #region Overrides of AbstractArchiveJob

    public override async Task Execute(IJobExecutionContext context)
    {
        var websiteAuditCrawlId = context.MergedJobDataMap.GetLongValue("websiteAuditCrawlId");
        using var session = MainDatabaseSessionFactory.CreateWriteableSession();
        var websiteAuditCrawl = session.Query(new GetWebsiteAuditCrawlByIdQuery(websiteAuditCrawlId));

        Logger
            .ForContext("JobKey", context.JobDetail.Key)
            .ForContext("WebsiteAuditCrawlId", websiteAuditCrawl.Id)
            .ForContext("WebsiteAuditId", websiteAuditCrawl.WebsiteAuditId)
            .ForContext("Url", websiteAuditCrawl.Url)
            .Information("Deleting archived audit from S3");

        // No cancellation token is passed, so the S3 delete runs with the default token.
        await DeleteArchiveAsync(websiteAuditCrawl);
    }

    #endregion
}
