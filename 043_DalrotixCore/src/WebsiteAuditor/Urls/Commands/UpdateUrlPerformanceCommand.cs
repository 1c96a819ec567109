/*
 * Keeps a UrlResource for a database command whose Execute issues no SQL statement.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Urls.Commands
{
    internal class UpdateUrlPerformanceCommand : DatabaseCommandBase
    {
        private const string UpdateSql = "INSERT INTO UrlResource (WebsiteAuditCrawlId, UrlHash, ParentUrlHash) VALUES (@WebsiteAuditCrawlId, @UrlHash, @ParentUrlHash)";
        private readonly UrlResource _urlResource;

        public UpdateUrlPerformanceCommand(UrlResource urlResource)
        {
            _urlResource = urlResource;
        }


        public override void Execute(IDbConnection connection)
        {

        }
    }
}
