/*
 * Writes one archive state to every WebsiteAuditCrawl of a website audit, within the caller's
 * transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Archiving;

namespace Dalrotix.Core.Archive.Commands
{
    public sealed class UpdateWebsiteAuditCrawlArchiveStatusCommand : DatabaseCommandBase
    {
        private readonly long                    _websiteAuditId;
        private readonly AwsArchiveState         _awsArchiveState;

        public UpdateWebsiteAuditCrawlArchiveStatusCommand(long websiteAuditId, AwsArchiveState awsArchiveState)
        {
            _websiteAuditId    = websiteAuditId;
            _awsArchiveState   = awsArchiveState;
        }

        public override void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // The filter is WebsiteAuditId, not the crawl Id. An audit with three crawls therefore
            // gets all three rows updated.
            const string sql = "UPDATE WebsiteAuditCrawl SET ArchiveState = @ArchiveState WHERE WebsiteAuditId = @WebsiteAuditId";

            var dynamicParameters = new
            {
                ArchiveState = _awsArchiveState,
                WebsiteAuditId = _websiteAuditId,
            };

            connection.Execute(sql, dynamicParameters, transaction);
        }
    }
}
