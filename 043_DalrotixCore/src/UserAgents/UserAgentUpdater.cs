/*
 * Rewrites the stored settings of every website audit and every audit crawl so the IsMobile flag
 * agrees with the user-agent string. Each table is read as Id plus SerializedSettings, and the
 * settings are rebuilt with WebsiteAuditCrawlSettings.Create. The flag is then set and the
 * settings reserialised. The whole list is written back with one update statement per table. Both
 * fetches map rows onto WebsiteAudit.
 */
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Collections.Generic;
using System.Data;

namespace Dalrotix.Core.UserAgents
{
    public sealed class UserAgentUpdater
    {
        public static void UpdateUserAgents(MainDatabaseSession mainDatabaseSession)
        {
            var websiteAudits = mainDatabaseSession.Query(new FetchWebsiteAuditsQuery());

            foreach (var websiteAudit in websiteAudits)
            {
                websiteAudit.Settings = WebsiteAuditCrawlSettings.Create(websiteAudit);
                // Mobile here means the string contains "iphone" or "Android", ignoring case,
                // which is narrower than UserAgentHelper.IsMobile. Any other string sets the flag
                // to false, clearing an earlier true.
                websiteAudit.Settings.IsMobile =
                    websiteAudit.Settings.UserAgentString.IndexOf("iphone", System.StringComparison.OrdinalIgnoreCase) > -1 ||
                    websiteAudit.Settings.UserAgentString.IndexOf("Android", System.StringComparison.OrdinalIgnoreCase) > -1;
                websiteAudit.SerializedSettings = websiteAudit.Settings.Serialize();
            }

            // The list is passed as parameters, each item supplying @Id and the SerializedSettings
            // set in the loop above, so this must follow that loop.
            mainDatabaseSession.Execute("UPDATE WebsiteAudit SET SerializedSettings = @SerializedSettings WHERE Id = @Id", websiteAudits);

            var websiteAuditCrawls = mainDatabaseSession.Query(new FetchWebsiteAuditCrawlsQuery());

            foreach (var websiteAuditCrawl in websiteAuditCrawls)
            {
                websiteAuditCrawl.Settings = WebsiteAuditCrawlSettings.Create(websiteAuditCrawl);
                websiteAuditCrawl.Settings.IsMobile =
                    websiteAuditCrawl.Settings.UserAgentString.IndexOf("iphone", System.StringComparison.OrdinalIgnoreCase) > -1 ||
                    websiteAuditCrawl.Settings.UserAgentString.IndexOf("Android", System.StringComparison.OrdinalIgnoreCase) > -1;
                websiteAuditCrawl.SerializedSettings = websiteAuditCrawl.Settings.Serialize();
            }

            mainDatabaseSession.Execute("UPDATE WebsiteAuditCrawl SET SerializedSettings = @SerializedSettings WHERE Id = @Id", websiteAuditCrawls);
        }

        private sealed class FetchWebsiteAuditsQuery : IDatabaseQuery<List<WebsiteAudit>>
        {
            public List<WebsiteAudit> Execute(IDbConnection connection, IDbTransaction transaction)
            {
                return connection.Query<WebsiteAudit>("SELECT Id, SerializedSettings FROM WebsiteAudit", transaction).AsList();
            }
        }

        private sealed class FetchWebsiteAuditCrawlsQuery : IDatabaseQuery<List<WebsiteAudit>>
        {
            public List<WebsiteAudit> Execute(IDbConnection connection, IDbTransaction transaction)
            {
                return connection.Query<WebsiteAudit>("SELECT Id, SerializedSettings FROM WebsiteAuditCrawl", transaction).AsList();
            }
        }
    }
}
