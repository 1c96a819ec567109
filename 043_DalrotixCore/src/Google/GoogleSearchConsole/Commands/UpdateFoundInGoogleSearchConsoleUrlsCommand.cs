/*
 * Database command that marks UrlResource rows whose source is Google Search Analytics as found in
 * Google Search Console, within the caller's transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.Core.Uris;

namespace Dalrotix.Core.Google.GoogleSearchConsole.Commands
{
    public sealed class UpdateFoundInGoogleSearchConsoleUrlsCommand : DatabaseCommandBase
    {
        private readonly long _websiteAuditCrawlId;

        public UpdateFoundInGoogleSearchConsoleUrlsCommand(long websiteAuditCrawlId)
        {
            _websiteAuditCrawlId = websiteAuditCrawlId;
        }

        public override void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // Rows are chosen by UrlSource alone, so matching rows are updated whatever crawl they
            // belong to.
            connection.Execute("UPDATE UrlResource SET FoundInGoogleSearchConsole = 1 WHERE UrlSource = @UrlSource",
                new {UrlSource = UriSource.GoogleSearchAnalytics},
                transaction: transaction);
        }
    }
}
