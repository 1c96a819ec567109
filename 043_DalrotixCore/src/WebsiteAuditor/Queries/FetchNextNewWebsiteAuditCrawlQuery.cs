/*
 * Picks the oldest queued crawl: the lowest-Id WebsiteAuditCrawl row with Status Queued and
 * VersionMajor above 1, read inside the caller's transaction.
 */
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries
{
    internal class FetchNextNewWebsiteAuditCrawlQuery : IDatabaseQuery<WebsiteAuditCrawl>
    {
        public WebsiteAuditCrawl Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var args = new { Status = WebsiteAuditorStatus.Queued };
            // FirstOrDefault turns an empty result into null, and the single row that LIMIT 1
            // allows becomes the returned crawl.
            var websiteAuditCrawl = connection.Query<WebsiteAuditCrawl>(
                    "SELECT * FROM WebsiteAuditCrawl WHERE Status = @Status AND VersionMajor > 1 ORDER BY Id LIMIT 1", args,
                    transaction)
                .FirstOrDefault();

            // Serialized fields are unpacked only when a row was found, so callers get either null
            // or a fully populated crawl.
            websiteAuditCrawl?.DeserializeAll();

            return websiteAuditCrawl;
        }
    }
}
