/*
 * Builds a historical snapshot of one website audit crawl, and re-links each crawl's stored
 * previous hint statistics to the crawl before it. BuildCrawlHistoricalData fills a new item
 * through the session, copies in the crawl's statistics, settings and dates, and serializes the
 * item last. RebuildPreviousHintStatisticsCommand reads and updates one audit's crawls inside the
 * caller's transaction.
 */
using Dapper;
using Dalrotix.Core.Api.Data;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Json;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Hints.Commands
{
    internal sealed class RebuildHistoricalHintStatisticsData
    {
        public static WebsiteAuditHistoricalData BuildCrawlHistoricalData(WebsiteAudit websiteAudit,
            WebsiteAuditCrawl item, IProcessDatabaseSession processDatabaseSession)
        {
            var historicalData = new WebsiteAuditHistoricalData
            {
                WebsiteAuditId = websiteAudit.Id,
                WebsiteAuditCrawlId = item.Id,
                StartDate = item.Started,
                EndDate = item.Finished,
                Data = new WebsiteAuditHistoricalDataItem()
            };

            // Fill runs before the assignments below, so any values it sets for these members are
            // replaced by the crawl's own.
            historicalData.Data.Fill(
                processDatabaseSession,
                websiteAudit,
                item
            );

            historicalData.Data.HintStatistics = item.HintStatistics;
            historicalData.Data.SerializedHintStatistics =
                JsonHelper.Serialize(item.HintStatistics, DefaultJsonSerializerOptions.SnakeCaseJsonSerializerOptions);
            historicalData.Data.SerializedSettings =
                JsonHelper.Serialize(item.Settings, DefaultJsonSerializerOptions.SnakeCaseJsonSerializerOptions);
            // A missing start or finish time becomes default(DateTime) in the item, while the
            // outer record keeps the nullable value.
            historicalData.Data.StartDate = item.Started.GetValueOrDefault();
            historicalData.Data.EndDate = item.Finished.GetValueOrDefault();
            // Serialized last so the JSON includes every assignment above; later changes to Data
            // would leave SerializedData out of step.
            historicalData.SerializedData =
                JsonHelper.Serialize(historicalData.Data, DefaultJsonSerializerOptions.SnakeCaseJsonSerializerOptions);

            return historicalData;
        }
    }

    internal sealed class RebuildPreviousHintStatisticsCommand : DatabaseCommandBase
    {
        private readonly long _websiteAuditId;
        
        public RebuildPreviousHintStatisticsCommand(long websiteAuditId)
        {
            _websiteAuditId = websiteAuditId;
        }

        public override void Execute(System.Data.IDbConnection connection, System.Data.IDbTransaction transaction)
        {
            var crawls = connection.Query<WebsiteAuditCrawl>(
                    "SELECT Id, SerializedPreviousHintStatistics, SerializedHintStatistics FROM WebsiteAuditCrawl WHERE WebsiteAuditId = @WebsiteAuditId ORDER BY Id", 
                    new { WebsiteAuditId = _websiteAuditId }, transaction
                ).AsList();

            // Starts at 1 because the first crawl has no predecessor and keeps the value it was
            // loaded with. For example, crawls with Ids 4, 7 and 9 take their previous statistics
            // from 4 and 7.
            for (var i = 1; i < crawls.Count; i++)
            {
                crawls[i].SerializedPreviousHintStatistics = crawls[i - 1].SerializedHintStatistics;
            }

            // Dapper runs this statement once per crawl in the list, so the first crawl is
            // rewritten with its unchanged value.
            connection.Execute(
                "UPDATE WebsiteAuditCrawl SET SerializedPreviousHintStatistics = @SerializedPreviousHintStatistics WHERE Id = @Id", 
                crawls, transaction
            );
        }
    }
}
