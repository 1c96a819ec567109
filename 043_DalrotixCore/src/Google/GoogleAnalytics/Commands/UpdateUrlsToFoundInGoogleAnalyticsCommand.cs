/*
 * Sets FoundInGoogleAnalytics to 1 on every UrlResource row whose UrlSource equals
 * UriSource.GoogleAnalytics, using a single UPDATE run on the caller's connection and transaction.
 */
using System;
using System.Data;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.Core.Uris;

namespace Dalrotix.Core.Google.GoogleAnalytics.Commands
{
    [Obsolete]
    public sealed class UpdateUrlsToFoundInGoogleAnalyticsCommand : DatabaseCommandBase
    {
        private readonly long _websiteAuditCrawlId;

        public UpdateUrlsToFoundInGoogleAnalyticsCommand(long websiteAuditCrawlId)
        {
            _websiteAuditCrawlId = websiteAuditCrawlId;
        }

        public override void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            connection.Execute("UPDATE UrlResource SET FoundInGoogleAnalytics = 1 WHERE UrlSource = @UrlSource",
                new {UrlSource = UriSource.GoogleAnalytics}, transaction);
        }
    }
}
