/*
 * Ranks the organic visits of each UrlType 0 URL as a percentile from 1 to 100. First, NULL visit
 * counts on those rows are set to 0. Then one multi-statement query reads the count, the Id range
 * and the sorted distinct visit values of URLs with visits. A lookup from visit value to the
 * highest percentile reaching it is built once. URLs are then read in Id ranges of 25000, and each
 * percentile is found by binary search and written back per range. Progress goes through
 * SendMessage, and failures are logged per URL without stopping the run.
 */
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using Dapper;
using MathNet.Numerics.Statistics;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Logging;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.GapAnalysis.Commands
{
    /// <summary>
    /// Ranks each URL's organic search visits as a percentile (1..100) against every other URL with visits.
    /// </summary>
    public class OrganicVisitsCalculatePercentileCommand : ProcessDatabaseCommand
    {
        /// <summary>
        /// The same template serves as the ShouldLog key and as the logged message.
        /// </summary>
        private const string PercentileFailedTemplate = "Error calculating organic search percentile for URL {UrlId}";

        public OrganicVisitsCalculatePercentileCommand(Action<string, int, int, int> message, CancellationToken cancellationToken) : base(message, cancellationToken)
        {
        }

        public override void Execute(IDatabaseSession databaseSession)
        {
            SendMessage("Normalizing organic search traffic data", 5, 100);

            // After this, those rows hold 0, so the `OrganicVisits > 0` filters below leave them
            // out and they get no percentile in this pass.
            Execute(databaseSession, "UPDATE UrlResource SET OrganicVisits = 0 WHERE UrlType = 0 AND OrganicVisits IS NULL");

            var totalUrls = 0;
            var startId = 0;
            var maxId = 0;
            IEnumerable<double> organicVisits = null;

            // The four result sets are read in statement order: count, MAX(Id), MIN(Id), then
            // values.
            Query(databaseSession, (readConnection, transaction) =>
            {
                var query = "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND OrganicVisits > 0;";
                query += "SELECT MAX(Id) FROM UrlResource WHERE UrlType = 0 AND OrganicVisits > 0;";
                query += "SELECT MIN(Id) FROM UrlResource WHERE UrlType = 0 AND OrganicVisits > 0;";
                query += "SELECT DISTINCT OrganicVisits FROM UrlResource WHERE UrlType = 0 AND OrganicVisits > 0 ORDER BY OrganicVisits;";

                using (var result = readConnection.QueryMultiple(query))
                {
                    totalUrls = result.ReadFirstOrDefault<int>();
                    // Zero URLs with visits ends the callback early, and the check after the query
                    // then ends the command.
                    if (totalUrls == 0)
                    {
                        return;
                    }

                    maxId = result.ReadFirstOrDefault<int>();
                    startId = result.ReadFirstOrDefault<int>();

                    // Percentiles are taken over distinct values, so a visit count shared by many
                    // URLs weighs once. Dapper buffers Read by default, so the values stay usable
                    // after the reader is disposed.
                    organicVisits = result.Read<double>();
                }
            });

            if (totalUrls == 0)
            {
                return;
            }

            var completed = 0;

            var repeatedEventLog = new RepeatedEventLog();

            SendMessage("Calculating organic search percentiles", completed, totalUrls);

            if (!organicVisits.HasItems())
            {
                return;
            }

            // visits value -> highest percentile that reaches it
            var percentiles = new Dictionary<double, int>();
            // Several percentile ids can land on one value. The later id overwrites, so if
            // percentiles 40 to 55 all give 120 visits, then 120 maps to 55.
            for (var percentileId = 1; percentileId < 101; percentileId++)
            {
                var visitsAtPercentile = organicVisits.Percentile(percentileId);
                if (!percentiles.ContainsKey(visitsAtPercentile))
                {
                    percentiles.Add(visitsAtPercentile, percentileId);
                }
                else
                {
                    percentiles[visitsAtPercentile] = percentileId;
                }
            }

            // Built once: these depend only on the computed percentiles.
            var organicVisitsPercentiles = percentiles.Keys.OrderBy(k => k).ToArray();
            // This array runs parallel to the sorted keys: index i holds the percentile for key i.
            var percentileValues = organicVisitsPercentiles.Select(k => percentiles[k]).ToArray();

            // Walk Id ranges, so only one batch is alive at a time.
            const int batchSize = 25000;
            var batchStart = startId;
            var batchEnd = batchStart + batchSize;

            // The bounds are advanced before the empty check, so `continue` moves to the next
            // range. For example, with startId 1 and maxId 60000, the ranges [1,25001),
            // [25001,50001) and [50001,75001) are read, and the empty [75001,100001) then ends the
            // loop.
            while (true)
            {
                var min = batchStart;
                var max = batchEnd;

                var urlResources = ProcessDatabaseCommand.Query<UrlResource>(databaseSession,
                    $"SELECT Id, OrganicVisits FROM UrlResource WHERE Id >= {min} AND Id < {max} AND UrlType = 0 AND OrganicVisits > 0").ToList();

                batchStart = batchEnd;
                batchEnd = batchStart + batchSize;

                if (!urlResources.HasItems())
                {
                    // Gaps in the Ids can leave whole ranges empty, so an empty range is only the end once `max >= maxId`.
                    if (max >= maxId)
                    {
                        break;
                    }

                    continue;
                }

                foreach (var urlResource in urlResources)
                {
                    // Cancellation is checked once per URL, so a cancel stops the run mid-range
                    // before that range is written.
                    ThrowIfCancellationRequested();

                    try
                    {
                        // The counter grows even if the calculation below throws, so progress
                        // counts URLs attempted.
                        completed++;

                        var orgVisits = Convert.ToDouble(urlResource.OrganicVisits, System.Globalization.CultureInfo.InvariantCulture);

                        // With keys {5,12,40} and values {30,70,100}, 12 visits is found at index
                        // 1 and gives 70. 20 visits gives complement 2 and so 100.
                        var organicVisitIndex = Array.BinarySearch(organicVisitsPercentiles, orgVisits);
                        if (organicVisitIndex < 0)
                        {
                            organicVisitIndex = ~organicVisitIndex; // index of the first percentile at or above
                        }

                        if (organicVisitIndex < organicVisitsPercentiles.Length)
                        {
                            urlResource.OrganicVisitsPercentile = percentileValues[organicVisitIndex];
                        } // above the highest computed percentile: keep the highest one
                        else if (organicVisitsPercentiles.Length > 0)
                        {
                            urlResource.OrganicVisitsPercentile = percentileValues[organicVisitsPercentiles.Length - 1];
                        }
                    }
                    catch (Exception e)
                    {
                        // Whether or not the error is logged, the loop moves on to the next URL.
                        if (repeatedEventLog.ShouldLog(Logger, PercentileFailedTemplate, e))
                        {
                            Logger.Error(e, PercentileFailedTemplate, urlResource.Id);
                        }
                    }

                    // Report progress every 1000 URLs.
                    if (completed > 0 && completed % 1000 == 0)
                    {
                        SendMessage($"Calculated organic search percentiles for {completed} URLs", completed, totalUrls);
                    }
                }

                // Every row of the range is written, including any whose calculation threw. The
                // select read only Id and OrganicVisits.
                Execute(databaseSession, "UPDATE UrlResource SET OrganicVisitsPercentile = @OrganicVisitsPercentile WHERE Id = @Id", urlResources);

                urlResources.Clear();
            }

            // Reports counts of any errors that ShouldLog held back, after all ranges are done.
            repeatedEventLog.LogSuppressedCounts();

            SendMessage("Completed calculating organic search percentiles", completed, totalUrls);
        }
    }
}
