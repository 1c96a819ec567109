namespace Dalrotix.Core.WebsiteAuditor.Links.Commands;

using Dapper;
using Dalrotix.Core.WebsiteAuditor.Processes;
using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// Ranks every page (UrlType 0) with at least one followed internal inlink by where its count falls
/// among the sorted distinct counts, not among all pages, so many pages sharing one count do not
/// skew the ranks.
/// </summary>
public class UpdateInternalFollowedIncomingLinkUrlPercentileCommand(Action<string, int, int, int> message, CancellationToken cancellationToken) : ProcessDatabaseCommand(message, cancellationToken)
{
    public override void Execute(Dalrotix.WebsiteAuditor.Abstractions.Data.IDatabaseSession databaseSession)
    {
        int totalUrlsToUpdate = 0;
        int startId = 0;
        int maxId = 0;
        List<double>? internalFollowInlinkCounts = null;

        Query(databaseSession, (readConnection, transaction) =>
        {
            // Thresholds are computed from the GLOBAL distinct set of internal-follow
            // inlink counts. This guarantees a URL's percentile is independent of
            // batch ordering.
            var multiQueryTotal = @"SELECT COUNT(0) FROM UrlResource WHERE InternalFollowedInlinkUrlCount > 0 AND UrlType = 0;
SELECT MAX(Id) FROM UrlResource WHERE InternalFollowedInlinkUrlCount > 0 AND UrlType = 0;
SELECT MIN(Id) FROM UrlResource WHERE InternalFollowedInlinkUrlCount > 0 AND UrlType = 0;
SELECT DISTINCT InternalFollowedInlinkUrlCount FROM UrlResource WHERE InternalFollowedInlinkUrlCount > 0 AND UrlType = 0;";

            using var r = readConnection.QueryMultiple(multiQueryTotal, transaction: transaction);
            totalUrlsToUpdate = r.ReadFirstOrDefault<int>();
            if (totalUrlsToUpdate == 0)
            {
                return;
            }
            // Read order must match the statement order in the batch: MAX first, then MIN, then
            // the distinct counts.
            maxId = r.ReadFirstOrDefault<int>();
            startId = r.ReadFirstOrDefault<int>();
            internalFollowInlinkCounts = r.Read<double>().AsList();
        });

        // Returning here leaves every percentile as it was; nothing is cleared when no page
        // qualifies.
        if (totalUrlsToUpdate == 0 || internalFollowInlinkCounts == null || internalFollowInlinkCounts.Count == 0)
        {
            return;
        }

        var urlsUpdated = 0;
        SendMessage("Analysing URL Rank", urlsUpdated, totalUrlsToUpdate);

        // Sort the distinct internal follow inlink counts
        internalFollowInlinkCounts.Sort();

        // Compute 100 percentile thresholds
        var thresholds = new (double Threshold, int Percentile)[100];
        var totalDistinctCounts = internalFollowInlinkCounts.Count;
        for (var percentile = 1; percentile <= 100; percentile++)
        {
            // Find the index for this percentile (roughly 1% increments)
            var index = (int)Math.Ceiling((totalDistinctCounts * percentile) / 100.0) - 1;
            // Keeps the index in range if rounding strays; with at least one count the upper end
            // is never below zero.
            index = Math.Clamp(index, 0, totalDistinctCounts - 1);
            thresholds[percentile - 1] = (internalFollowInlinkCounts[index], percentile);
        }

        // Process UrlResources in increments of 25,000 IDs
        var increment = 25000;
        // Batches are Id ranges, not row counts, so a batch can hold up to 25,000 matching rows or
        // none at all.
        var endId = startId + increment;

        var urlsToUpdate = new List<InlinkUrlPercentileUrlUpdate>(capacity: 25000);
        var thresholdComparer = new ThresholdComparer();
        while (true)
        {
            ThrowIfCancellationRequested();

            // Fetch all UrlResources in the current increment
            var urls = Query<UrlReadDto>(databaseSession, @"SELECT Id, UrlHash, InternalFollowedInlinkUrlCount FROM UrlResource WHERE Id >= @StartId AND Id < @EndId AND UrlType = 0 AND InternalFollowedInlinkUrlCount > 0", new { StartId = startId, EndId = endId }).AsList();

            // Update startId and endId for the next iteration
            startId = endId;
            endId = startId + increment;

            if (urls.Count == 0)
            {
                // Stop if we've passed the maxId
                if (endId >= maxId + increment)
                {
                    break;
                }
                continue; // Skip iteration if batch is empty but maxId is not yet reached
            }

            urlsToUpdate.Clear();

            var span = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(urls);
            for (int i = 0; i < span.Length; i++)
            {
                ref var url = ref span[i];
                urlsUpdated++;

                // Assign each URL the percentile of its inlink count.
                // Binary search on a (count, sentinel) key — comparer ignores the
                // second tuple element so the search lands on an entry with the
                // matched count, or at the insertion point ~bitwise complement.
                var key = ((double)url.InternalFollowedInlinkUrlCount, 0);
                // Thresholds are sorted ascending because counts were sorted before filling them.
                // With repeated thresholds the search may hit any of the equal entries, so an exact
                // match moves on to the last tied percentile.
                int idx = Array.BinarySearch(thresholds, key, thresholdComparer);
                while (idx >= 0 && idx + 1 < thresholds.Length && thresholds[idx + 1].Threshold == key.Item1) idx++;

                int percentile;
                if (idx >= 0)
                {
                    // Found an exact match; use its explicit percentile assignment
                    percentile = thresholds[idx].Percentile;
                }
                else
                {
                    // Not found. Calculate insertion point
                    var insertionPoint = ~idx;

                    // Every count read here is also in the distinct list, so the search normally
                    // finds an exact match and these branches are fallbacks.
                    if (insertionPoint < thresholds.Length)
                    {
                        // Count is less than some threshold. 
                        // Even if it's not exactly equal, it belongs to this bucket 
                        // (e.g. if count is 11, it goes to the first bucket >= 11).
                        percentile = thresholds[insertionPoint].Percentile;
                    }
                    else
                    {
                        // Count is greater than the max threshold 
                        // (should not happen here since the max in DB equals the max threshold)
                        percentile = 100;
                    }
                }

                urlsToUpdate.Add(new InlinkUrlPercentileUrlUpdate(url.Id, url.UrlHash, percentile));
            }

            // Send progress message every 5000 URLs
            if (urlsUpdated % 5000 == 0)
            {
                SendMessage($"Analysed URL Rank for {urlsUpdated} URLs", urlsUpdated, totalUrlsToUpdate);
            }

            if (urlsToUpdate.Count > 0)
            {
                databaseSession.Execute((conn, trans) =>
                {
                    // Dapper runs the statement once per list item; the list is reused, so it must
                    // not be cleared before this returns.
                    conn.Execute(@"UPDATE UrlResource SET InternalFollowedInlinkUrlPercentile = @InternalFollowedInlinkUrlPercentile WHERE Id = @Id", urlsToUpdate, trans);
                });
            }
        }

        SendMessage("Completed analysing URL Rank", urlsUpdated, totalUrlsToUpdate);
    }

    private readonly record struct UrlReadDto(long Id, long UrlHash, int InternalFollowedInlinkUrlCount);

    private readonly record struct InlinkUrlPercentileUrlUpdate(long Id, long UrlHash, decimal InternalFollowedInlinkUrlPercentile);

    private class ThresholdComparer : IComparer<(double Threshold, int Percentile)>
    {
        /// <summary>
        /// Compares only the count, so the percentile in the search key has no effect.
        /// </summary>
        public int Compare((double Threshold, int Percentile) x, (double Threshold, int Percentile) y) => x.Threshold.CompareTo(y.Threshold);
    }
}
