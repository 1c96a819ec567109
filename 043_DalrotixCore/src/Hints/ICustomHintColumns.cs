/*
 * Contract for supplying a list of column names for a crawl, given a process database session.
 */
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Hints
{
    public interface ICustomHintColumns
    {
        public List<string> GetColumns(WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession processDatabaseSession);
    }
}
