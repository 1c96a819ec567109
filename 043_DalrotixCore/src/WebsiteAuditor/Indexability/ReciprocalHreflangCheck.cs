/*
 * Stores the process database session and website audit crawl id given to its constructor in
 * readonly fields, for use by Check.
 */
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Indexability
{
    internal class ReciprocalHreflangCheck
    {
        private readonly ProcessDatabaseSession _processDatabaseSession;
        private readonly int _websiteAuditCrawlId;

        public ReciprocalHreflangCheck(ProcessDatabaseSession processDatabaseSession, int websiteAuditCrawlId)
        {
            _processDatabaseSession = processDatabaseSession;
            _websiteAuditCrawlId = websiteAuditCrawlId;
        }

        public void Check()
        {
        }
    }
}
