/*
 * Two single-row pickers over WebsiteAuditCrawl, each run in the caller's transaction and each
 * returning null or a crawl whose serialized fields DeserializeAll has unpacked. One takes the
 * earliest-scheduled crawl whose Status is Scheduled and whose ScheduledDateTime has already
 * passed. The other takes the lowest-Id crawl with Status ResumeRequested.
 */
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries
{
    internal class FetchNextScheduledWebsiteAuditCrawlQuery : IDatabaseQuery<WebsiteAuditCrawl>
    {
        public WebsiteAuditCrawl Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // The cutoff is the local clock at call time, and the <= test includes a row due at
            // exactly that instant, so a crawl scheduled for 10:00 qualifies at 10:00 and later.
            var args = new {Status = WebsiteAuditorStatus.Scheduled, Scheduled = System.DateTime.Now };
            // Only rows with VersionMajor of 3 or more qualify here, whereas the other two pickers
            // accept 2 or more; a row with ScheduledDateTime null is never picked.
            var websiteAuditCrawl = connection.Query<WebsiteAuditCrawl>(
                "SELECT * FROM WebsiteAuditCrawl WHERE Status = @Status AND ScheduledDateTime IS NOT NULL AND ScheduledDateTime <= @Scheduled AND VersionMajor > 2 ORDER BY ScheduledDateTime LIMIT 1", 
                args, transaction).FirstOrDefault();

            websiteAuditCrawl?.DeserializeAll();

            return websiteAuditCrawl;
        }
    }

    internal class FetchNextWebsiteAuditCrawlToResumeQuery : IDatabaseQuery<WebsiteAuditCrawl>
    {
        public WebsiteAuditCrawl Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var args = new { Status = WebsiteAuditorStatus.ResumeRequested};
            // ORDER BY Id means resume requests are taken in insertion-id order, one per call.
            var websiteAuditCrawl = connection.Query<WebsiteAuditCrawl>("SELECT * FROM WebsiteAuditCrawl WHERE Status = @Status AND VersionMajor > 1 ORDER BY Id LIMIT 1", args, transaction).FirstOrDefault();

            websiteAuditCrawl?.DeserializeAll();

            return websiteAuditCrawl;
        }
    }
}
