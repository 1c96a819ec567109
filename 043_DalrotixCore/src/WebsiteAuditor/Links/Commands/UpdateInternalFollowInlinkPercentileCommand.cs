/*
 * Ranks each internal URL that has at least one internal followed inlink by the percentile its
 * InternalFollowInlinkCount falls into, and stores that rank in InternalFollowedInlinkPercentile.
 * A single multi-statement read gets the URL count, the Id range and the sorted distinct counts.
 * MathNet then computes percentiles 1 to 100 of those distinct counts. URLs are walked in Id
 * ranges of 50,000, each range written back in one batch update, with a progress message every
 * 1,000 URLs.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using Dapper;
using Dalrotix.Core.Crawler;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.Data;
using MathNet.Numerics.Statistics;
using System;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Links.Commands
{
    class UpdateInternalFollowInlinkPercentileCommand : ProcessDatabaseCommand
    {
        public UpdateInternalFollowInlinkPercentileCommand(Action<string, int, int, int> message,
            CancellationToken cancellationToken) : base(message, cancellationToken)
        {
            
        }

        public override void Execute(Dalrotix.WebsiteAuditor.Abstractions.Data.IDatabaseSession databaseSession)
        {
            var totalUrls = 0;
            var startId = 0;
            var maxId = 0;

            int currentProgress = 0;

            List<double> internalFollowInlinkCounts = null;

            Query(databaseSession, (readConnection, transaction) => 
                {
                    var query = "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND InternalFollowInlinkCount > 0;";
                    query += "SELECT MAX(Id) FROM UrlResource WHERE UrlType = 0 AND InternalFollowInlinkCount > 0;";
                    query += "SELECT MIN(Id) FROM UrlResource WHERE UrlType = 0 AND InternalFollowInlinkCount > 0;";
                    query += "SELECT DISTINCT InternalFollowInlinkCount FROM UrlResource WHERE UrlType = 0 AND InternalFollowInlinkCount > 0 ORDER BY InternalFollowInlinkCount;";

                    using (var q = readConnection.QueryMultiple(query, transaction: transaction))
                    {
                        // The result sets are read in the order the statements were appended:
                        // count, MAX(Id), MIN(Id), then the distinct counts.
                        totalUrls = q.ReadFirstOrDefault<int>();

                        // Get out if there is nothing to do!
                        if (totalUrls == 0)
                        {
                            // This return leaves only the lambda, which is why totalUrls is
                            // checked again after Query.
                            return;
                        }

                        maxId = q.ReadFirstOrDefault<int>();
                        startId = q.ReadFirstOrDefault<int>();
                        internalFollowInlinkCounts = q.Read<double>()?.ToList();
                    }
                });

            if (totalUrls == 0)
            {
                return;
            }

            SendMessage("Analysing internal link percentiles", currentProgress, totalUrls);

            // Maps each percentile value to the highest percentile number that produced it,
            // because a later i overwrites an earlier one. If percentiles 1 to 40 all come out as
            // 1, key 1 maps to 40.
            var dictOfInlinkCounts = new Dictionary<double, int>();

            for (int i = 1; i < 101; i++)
            {
                // The input is the list of distinct counts, not one value per URL, so a count
                // shared by many URLs weighs no more than a rare one.
                var percentile = MathNet.Numerics.Statistics.Statistics.Percentile(internalFollowInlinkCounts, i);

                if (!dictOfInlinkCounts.ContainsKey(percentile))
                {
                    dictOfInlinkCounts.Add(percentile, i);
                    continue;
                }
                dictOfInlinkCounts[percentile] = i;
            }

            int batchSize = 50000;
            // Ranges are half-open, [startId, startId + 50,000), and begin at the smallest
            // qualifying Id.
            int endId = startId + batchSize;

            while (true)
            {
                var startIdClause = startId;
                var endIdClause = endId;

                var urls = Query<UrlResource>(databaseSession, $"SELECT Id, InternalFollowInlinkCount FROM UrlResource WHERE Id >= {startIdClause} AND Id < {endIdClause} AND UrlType = 0 AND InternalFollowInlinkCount > 0").ToList();

                // The bounds advance before the empty check, so an empty range still moves the
                // window forward.
                startId = endId;
                endId = startId + batchSize;

                if (!urls.HasItems())
                {
                    // An empty range ends the loop only once its upper bound has reached maxId, so
                    // gaps in Ids below maxId are stepped over. After the last populated range,
                    // the next empty range ends the loop.
                    if (endIdClause >= maxId)
                    {
                        break;
                    }
                    continue;
                }

                var urlsToUpdate = new List<InlinkPercentileUrlUpdate>();

                foreach (var url in urls)
                {
                    ThrowIfCancellationRequested();

                    try
                    {
                        currentProgress++;

                        // Find where it fits in the percentile ranking
                        var closestAfter = dictOfInlinkCounts.OrderBy(p => p.Key).FirstOrDefault(p => p.Key >= url.InternalFollowInlinkCount);

                        var percentileRanking = closestAfter.Value;

                        var update = new InlinkPercentileUrlUpdate()
                        {
                            Id = url.Id,
                            InternalFollowedInlinkPercentile = percentileRanking,
                        };

                        urlsToUpdate.Add(update);

                    }
                    catch { }

                    if (currentProgress > 0 && currentProgress % 1000 == 0)
                    {
                        SendMessage($"Analysed internal link percentiles for {currentProgress} URLs", currentProgress, totalUrls);
                    }

                }

                Execute(databaseSession,
                    "UPDATE UrlResource SET InternalFollowedInlinkPercentile = @InternalFollowedInlinkPercentile WHERE Id = @Id", urlsToUpdate);

                urlsToUpdate?.Clear();
                GCManager.CollectAtStageEnd();
            }

            SendMessage("Completed analysing internal link percentiles", currentProgress, totalUrls);
        }
        
        public void Validate()
        {
            
        }

        /// <summary>
        /// The rank is a percentile number from 1 to 100, or 0 when no key matched, held as a
        /// decimal for the update.
        /// </summary>
        private class InlinkPercentileUrlUpdate
        {
            public long Id { get; set; }

            public decimal InternalFollowedInlinkPercentile { get; set; }
        }
    }

}
