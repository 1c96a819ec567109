/*
 * Clears one Google Sheets account id from website audit crawls and their parent audits. Candidate
 * crawls are found by a text match on their serialized settings. Each crawl's deserialized Sheets
 * settings are then checked, the id is zeroed where it matches, and the row is reserialized and
 * updated. The parent audits collected along the way are then loaded, corrected the same way and
 * updated. All of this work happens on the transaction the caller supplies.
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
    public class RemoveGoogleSheetsAccountFromWebsiteAuditsCommand : IDatabaseCommand
    {
        private readonly int _googleAccountId;

        public bool HasErrors { get; }

        public List<string> Errors { get; }

        public RemoveGoogleSheetsAccountFromWebsiteAuditsCommand(int googleAccountId)
        {
            _googleAccountId = googleAccountId;
        }

        public void Execute(IDbConnection connection, IDbTransaction? transaction)
        {
            // Doubled braces in the interpolated string become literal braces. For id 42 the
            // pattern is %"GoogleSheetsSettings":{"GoogleAccountId":42}%, which matches only when
            // GoogleAccountId is the sole property of that object. It will not match id 4 against
            // 42, because the closing brace must follow the digits.
            var likeOptions = $"%\"GoogleSheetsSettings\":{{\"GoogleAccountId\":{_googleAccountId}}}%";
            var audits = connection.Query<WebsiteAuditCrawl>("select * from WebsiteAuditCrawl where SerializedSettings like @Id", new { Id = likeOptions }, transaction).ToList();
            // Distinct parent audit ids, filled while the crawls are processed and read by the
            // second loop.
            var updatedAudits = new List<long>();

            // handle the WebsiteAuditCrawl
            foreach (var crawl in audits)
            {
                if (!updatedAudits.Contains(crawl.WebsiteAuditId))
                {
                    updatedAudits.Add(crawl.WebsiteAuditId);
                }

                crawl.DeserializeAll();

                // The LIKE match is only textual, so the id is checked again on the deserialized
                // settings before it is zeroed.
                if (crawl.Settings.GoogleSheetsSettings != null && crawl.Settings.GoogleSheetsSettings.GoogleAccountId == _googleAccountId)
                {
                    crawl.Settings.GoogleSheetsSettings.GoogleAccountId = 0;
                }

                // All serialized fields are rebuilt because the whole crawl object is bound to the
                // UPDATE below.
                crawl.SerializedSettings = crawl.Settings.Serialize();
                crawl.SerializedPreAuditResults = crawl.PreAuditResults.Serialize();
                crawl.SerializedHintStatistics = JsonConvert.SerializeObject(crawl.HintStatistics);
                crawl.SerializedWebsiteAuditProgress = JsonConvert.SerializeObject(crawl.WebsiteAuditProgress);
                crawl.SerializedSslValidatorResult = JsonConvert.SerializeObject(crawl.SslValidatorResult);

                // Null or empty serialized values for these three columns are passed as exclusions
                // to the generated UPDATE.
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
                var audit = connection.Query<WebsiteAudit>("SELECT * FROM WebsiteAudit WHERE Id = @Id LIMIT 1", new { Id = websiteAuditId }, transaction).FirstOrDefault();
                if (audit != null)
                {
                    // DeserializeAll populates Settings from the stored row before the account id
                    // is checked.
                    audit.DeserializeAll();
                    if (audit.Settings.GoogleSheetsSettings != null && audit.Settings.GoogleSheetsSettings.GoogleAccountId == _googleAccountId)
                    {
                        audit.Settings.GoogleSheetsSettings.GoogleAccountId = 0;
                    }
                    // The audit's settings are rewritten even when its Sheets id did not match,
                    // which then only reserializes what was loaded.
                    audit.SerializedSettings = JsonConvert.SerializeObject(audit.Settings);
                    audit.SerializedPreAuditResults = audit.PreAuditResults?.Serialize();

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
