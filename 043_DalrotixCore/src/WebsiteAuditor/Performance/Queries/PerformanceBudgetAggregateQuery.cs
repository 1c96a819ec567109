/*
 * Builds the two bar series for a performance budget chart: how many HTML URLs failed and how many
 * passed the budget for each of eight resource kinds. The counts come from a HintStatistics
 * object. It is read from the matching HtmlTemplate when a template number is set, or otherwise
 * from the newest HintStatisticsData row. A missing template, missing serialized statistics or a
 * null deserialized result each return an empty list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Core.HtmlTemplates;
using Dalrotix.Core.Hints;
using Dalrotix.Json;
using Dalrotix.Core.Reports.Display;
using Dalrotix.WebsiteAuditor.Abstractions.Data;


namespace Dalrotix.Core.WebsiteAuditor.Performance.Queries
{
    public class PerformanceBudgetAggregateQuery : ISavedDatabaseQuery<List<NameIntArrayItem>>
    {
        /// <summary>
        /// Zero means no template filter. The parameterless constructor leaves it at zero, which
        /// selects the site-wide statistics.
        /// </summary>
        private readonly int _templateNumber;

        public PerformanceBudgetAggregateQuery(int templateNumber, int segmentId)
        {
            _templateNumber = templateNumber;
        }

        public PerformanceBudgetAggregateQuery()
        {
        }

        public List<NameIntArrayItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            HintStatistics hintStats;

            var list = new List<NameIntArrayItem>();

            if (_templateNumber != 0)
            {
                var cmd = "SELECT * FROM HtmlTemplate WHERE TemplateNumber = @TemplateNumber LIMIT 1";
                var template = connection
                    .Query<HtmlTemplate>(cmd, new { TemplateNumber = _templateNumber }, transaction).FirstOrDefault();

                if (template == null)
                {
                    return list;
                }

                template.Deserialize();
                hintStats = template.HintStatistics;
            }
            else
            {
                // Descending CreatedDate with LIMIT 1 picks the most recent statistics snapshot.
                var cmd = "SELECT * FROM HintStatisticsData ORDER BY CreatedDate DESC LIMIT 1";
                var stat = connection
                    .Query<HintStatisticsData>(cmd, new DynamicParameters(), transaction).FirstOrDefault();

                if (stat?.SerializedHintStatistics == null)
                {
                    return list;
                }

                hintStats = JsonHelper.Deserialize<HintStatistics>(stat.SerializedHintStatistics.AsMemory());
            }

            if (hintStats == null)
            {
                return list;
            }

            // Both arrays use the same index order (document, script, stylesheet, font, image,
            // media, other, third party), so entry i of Failed and Passed refer to the same
            // resource kind.
            var failed = new NameIntArrayItem
            {
                Name = "Failed", Color = "#DB2828",
                Data = new int[]
                {
                    hintStats.FailedPerformanceBudgetDocument,
                    hintStats.FailedPerformanceBudgetScript,
                    hintStats.FailedPerformanceBudgetStyleSheet,
                    hintStats.FailedPerformanceBudgetFont,
                    hintStats.FailedPerformanceBudgetImage,
                    hintStats.FailedPerformanceBudgetMedia,
                    hintStats.FailedPerformanceBudgetOther,
                    hintStats.FailedPerformanceBudgetThirdParty
                }
            };

            list.Add(failed);

            // Passed is derived, not stored: it is the internal successful HTML URLs minus the
            // failures for that kind. For example, 120 URLs with 15 failed script budgets gives
            // 105 passed scripts.
            var success = new NameIntArrayItem
            {
                Name = "Passed",
                Color = "#4cae4f",
                Data = new int[]
                {
                    hintStats.InternalSuccessfulHtmlUrls - hintStats.FailedPerformanceBudgetDocument,
                    hintStats.InternalSuccessfulHtmlUrls - hintStats.FailedPerformanceBudgetScript,
                    hintStats.InternalSuccessfulHtmlUrls - hintStats.FailedPerformanceBudgetStyleSheet,
                    hintStats.InternalSuccessfulHtmlUrls - hintStats.FailedPerformanceBudgetFont,
                    hintStats.InternalSuccessfulHtmlUrls - hintStats.FailedPerformanceBudgetImage,
                    hintStats.InternalSuccessfulHtmlUrls - hintStats.FailedPerformanceBudgetMedia,
                    hintStats.InternalSuccessfulHtmlUrls - hintStats.FailedPerformanceBudgetOther,
                    hintStats.InternalSuccessfulHtmlUrls - hintStats.FailedPerformanceBudgetThirdParty
                }
            };

            list.Add(success);

            return list;
        }
    }
}
