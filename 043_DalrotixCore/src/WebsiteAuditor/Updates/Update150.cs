/*
 * Defines an audit update step that passes the main and process database sessions and the crawl to
 * BaseUpdate; when run it does no work of its own and returns true.
 */
using Dalrotix.Core.Content;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Updates
{
    public class Update150 : BaseUpdate
    {
        public Update150(IMainDatabaseSession mainDatabaseSession, ProcessDatabaseSession processDatabaseSession, WebsiteAuditCrawl websiteAuditCrawl) : base(mainDatabaseSession, processDatabaseSession, websiteAuditCrawl)
        {
        }

        public override bool Update()
        {
            return true;
        }
    }
}
