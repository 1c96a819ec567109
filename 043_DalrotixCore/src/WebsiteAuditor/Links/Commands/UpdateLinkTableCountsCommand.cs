/*
 * Fills Link.UrlId, Link.ParentUrlId and Link.CrawlStatus from UrlResource in a single UPDATE over
 * the whole Link table. It reports progress as step 1 of 5 before the update and 5 of 5 after it.
 */
using System;
using System.Data;
using System.Threading;
using Dapper;
using Dalrotix.Core.WebsiteAuditor.Processes;

namespace Dalrotix.Core.WebsiteAuditor.Links.Commands
{
    class UpdateLinkTableCountsCommand : ProcessDatabaseCommand
    {
        private readonly long _websiteAuditCrawlId;

        public UpdateLinkTableCountsCommand(long websiteAuditCrawlId, Action<string, int, int, int> message, CancellationToken cancellationToken)
            : base(message, cancellationToken)
        {
            _websiteAuditCrawlId = websiteAuditCrawlId;
        }

        public override void Execute(Dalrotix.WebsiteAuditor.Abstractions.Data.IDatabaseSession databaseSession)
        {
            SendMessage("Updating link counts", 1, 5);
            // Each subquery matches on URL hash and takes one row with LIMIT 1; a hash with no
            // UrlResource row sets that column to NULL. UrlId and CrawlStatus come from the link
            // target (HrefHash), and ParentUrlId comes from the linking page.
            Execute(databaseSession, @"UPDATE Link SET 
                UrlId = (SELECT Id FROM UrlResource WHERE UrlHash = Link.HrefHash LIMIT 1), 
                ParentUrlId = (SELECT Id FROM UrlResource WHERE UrlHash = Link.ParentUrlHash LIMIT 1),
                CrawlStatus = (SELECT CrawlStatus FROM UrlResource WHERE UrlHash = Link.HrefHash LIMIT 1)");
            SendMessage("Completed anchor text and link counts", 5, 5);
        }

    }
}
