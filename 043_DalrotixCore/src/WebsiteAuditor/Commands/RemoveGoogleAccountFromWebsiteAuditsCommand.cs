/*
 * Clears one Google account id from stored website audit crawls and from the audits that own them.
 * Execute loads crawl rows whose Google Analytics or Search Console account column equals the id.
 * It zeroes every matching id in those columns and in the deserialized settings, rebuilds the
 * serialized fields and updates each row. Along the way it collects the distinct parent audit ids,
 * then loads each parent audit, zeroes matching ids in its settings and updates it. Every
 * statement runs on the connection and transaction passed in, so the caller decides whether the
 * whole change commits together.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Newtonsoft.Json;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.WebsiteAuditor.Data;

namespace Dalrotix.Core.WebsiteAuditor.Commands
{
    public class RemoveGoogleAccountFromWebsiteAuditsCommand : IDatabaseCommand
    {
        private readonly int _googleAccountId;

        public bool HasErrors { get; }

        public List<string> Errors { get; }

        public RemoveGoogleAccountFromWebsiteAuditsCommand(int googleAccountId)
        {
            _googleAccountId = googleAccountId;
        }

        public void Execute(IDbConnection connection, IDbTransaction? transaction)
        {
            // Rows are chosen by the two account columns only, so a crawl whose settings JSON
            // holds the id while neither column does is not loaded or changed.
            var audits = connection.Query<WebsiteAuditCrawl>("SELECT * FROM WebsiteAuditCrawl WHERE GoogleAnalyticsAccountId = @Id OR GoogleSearchConsoleAccountId = @Id", new { Id = _googleAccountId }, transaction).ToList();
            
            // Collects parent audit ids without duplicates, so each WebsiteAudit is rewritten once
            // even when several of its crawls match; crawls belonging to audits 7, 7 and 9 give
            // [7, 9].
            var updatedAudits = new List<long>();

            // handle the WebsiteAuditCrawl
            foreach (var crawl in audits)
            {
                if (!updatedAudits.Contains(crawl.WebsiteAuditId))
                {
                    updatedAudits.Add(crawl.WebsiteAuditId);
                }

                // Settings and the other deserialized members are read below and serialized back,
                // so they must be populated from the row first.
                crawl.DeserializeAll();

                // for each of GA & GSC

                if (crawl.Settings.GoogleAnalyticsSettings != null && crawl.Settings.GoogleAnalyticsSettings.GoogleAccountId == _googleAccountId)
                {
                    // The settings id and the column id are tested separately because they need
                    // not agree; a crawl may match in one place and not the other, and only
                    // matching places are set to 0.
                    crawl.Settings.GoogleAnalyticsSettings.GoogleAccountId = 0;
                }

                if (crawl.GoogleAnalyticsAccountId == _googleAccountId)
                {
                    crawl.GoogleAnalyticsAccountId = 0;
                }

                if (crawl.Settings.GoogleSearchConsoleSettings != null && crawl.Settings.GoogleSearchConsoleSettings.GoogleAccountId == _googleAccountId)
                {
                    crawl.Settings.GoogleSearchConsoleSettings.GoogleAccountId = 0;
                }

                if (crawl.GoogleSearchConsoleAccountId == _googleAccountId)
                {
                    crawl.GoogleSearchConsoleAccountId = 0;
                }

                // The UPDATE below binds the whole crawl object as parameters, so every serialized
                // field is rebuilt from its deserialized object to keep the row consistent with
                // the changes just made.
                crawl.SerializedSettings = crawl.Settings.Serialize();
                crawl.SerializedPreAuditResults = crawl.PreAuditResults.Serialize();
                crawl.SerializedHintStatistics = JsonConvert.SerializeObject(crawl.HintStatistics);
                crawl.SerializedWebsiteAuditProgress = JsonConvert.SerializeObject(crawl.WebsiteAuditProgress);
                crawl.SerializedSslValidatorResult = JsonConvert.SerializeObject(crawl.SslValidatorResult);


                // Settings, hint statistics and pre-audit results that serialize to null or empty
                // are passed as exclusions to the generated UPDATE. Progress and the SSL result
                // are not checked and are always written.
                var excludeColumns = new List<string>();
                if (crawl.SerializedSettings.IsNullOrEmpty()) excludeColumns.Add(nameof(crawl.SerializedSettings));
                if (crawl.SerializedHintStatistics.IsNullOrEmpty()) excludeColumns.Add(nameof(crawl.SerializedHintStatistics));
                if (crawl.SerializedPreAuditResults.IsNullOrEmpty()) excludeColumns.Add(nameof(crawl.SerializedPreAuditResults));

                string sql = SqlBuilder.Update<WebsiteAuditCrawl>(excludeColumns);
                connection.Execute(sql, crawl, transaction);
            }

            
            // handle the actual WebsiteAudit
            foreach (var websiteAuditId in updatedAudits)
            {
                // Read inside the same transaction, so it sees the crawl updates already made; an
                // audit id with no row is skipped.
                var audit = connection.Query<WebsiteAudit>("SELECT * FROM WebsiteAudit WHERE Id = @Id LIMIT 1", new { Id = websiteAuditId }, transaction).FirstOrDefault();
                if (audit != null)
                {
                    // DeserializeAll loads Settings from the row before the ids are compared.
                    audit.DeserializeAll();

                    // for each of GA & GSC

                    if (audit.Settings.GoogleAnalyticsSettings != null && audit.Settings.GoogleAnalyticsSettings.GoogleAccountId == _googleAccountId)
                    {
                        audit.Settings.GoogleAnalyticsSettings.GoogleAccountId = 0;
                    }

                    if (audit.Settings.GoogleSearchConsoleSettings != null && audit.Settings.GoogleSearchConsoleSettings.GoogleAccountId == _googleAccountId)
                    {
                        audit.Settings.GoogleSearchConsoleSettings.GoogleAccountId = 0;
                    }

                    // Audit settings go through JsonConvert directly rather than the Serialize
                    // extension used for crawls. A null PreAuditResults leaves
                    // SerializedPreAuditResults null.
                    audit.SerializedSettings = JsonConvert.SerializeObject(audit.Settings);

                    audit.SerializedPreAuditResults = audit.PreAuditResults?.Serialize();

                    // No exclusion list is given here, so the update covers the audit's full
                    // column set, including any null values.
                    var sql = SqlBuilder.Update<WebsiteAudit>();
                    connection.Execute(sql, audit, transaction);
                }
            }

        }

        public void Validate()
        {
            
        }
    }
}
