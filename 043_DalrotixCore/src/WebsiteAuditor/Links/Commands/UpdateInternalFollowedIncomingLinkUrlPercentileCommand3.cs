/*
 * Computes a percentile from 1 to 100 for each URL row with UrlType 0 and a positive
 * InternalFollowedInlinkUrlCount, and stores it in InternalFollowedInlinkUrlPercentile. Execute
 * first reads the row count, the Id bounds and the distinct count values in one multi-result
 * query. It sorts those distinct values, builds 100 thresholds from them, and then walks the Id
 * range in fixed-width windows. For each window it maps every count through CalculatePercentile
 * and writes the results in one batched update. Percentiles rank a count among the distinct
 * values, not among rows, so a value shared by many URLs weighs the same as a rare one.
 */
using System;
using System.Collections.Generic;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Links.Commands;

public class UpdateInternalFollowedIncomingLinkUrlPercentileCommand3(Action<string, int, int, int> message,
    CancellationToken cancellationToken) : Processes.ProcessDatabaseCommand(message, cancellationToken)
{
    /// <summary>
    /// The window is half-open, [StartId, EndId), so consecutive windows neither overlap nor skip
    /// an Id.
    /// </summary>
    private const string FetchSql = "SELECT Id, InternalFollowedInlinkUrlCount " +
                                    "FROM UrlResource " +
                                    "WHERE Id >= @StartId " +
                                    "AND Id < @EndId " +
                                    "AND UrlType = 0 " +
                                    "AND InternalFollowedInlinkUrlCount > 0";

    /// <summary>
    /// This is the Id width of a window, not a row count, so a sparse window can return far fewer
    /// rows or none.
    /// </summary>
    private const int BatchSize = 25000;
    private const int MessageInterval = 5000;

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private readonly record struct UrlReadDto(long Id, int InternalFollowedInlinkUrlCount);

    public override void Execute(Dalrotix.WebsiteAuditor.Abstractions.Data.IDatabaseSession databaseSession)
    {
        int totalUrlsToUpdate = 0;
        int startId = 0;
        int maxId = 0;
        List<int>? internalFollowInlinkCounts = null;

        Query(databaseSession, (readConnection, transaction) =>
        {
            const string sql =
                "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND InternalFollowedInlinkUrlCount > 0;" +
                "SELECT MAX(Id) FROM UrlResource WHERE UrlType = 0 AND InternalFollowedInlinkUrlCount > 0;" +
                "SELECT MIN(Id) FROM UrlResource WHERE UrlType = 0 AND InternalFollowedInlinkUrlCount > 0;" +
                "SELECT DISTINCT InternalFollowedInlinkUrlCount " +
                "FROM UrlResource WHERE UrlType = 0 AND InternalFollowedInlinkUrlCount > 0;";
            using var multi = readConnection.QueryMultiple(sql, transaction: transaction);
            totalUrlsToUpdate = multi.ReadFirstOrDefault<int>();
            if (totalUrlsToUpdate == 0) return;
            // Reads must follow the SELECT order: count, then MAX, then MIN, then the distinct
            // values.
            maxId = multi.ReadFirstOrDefault<int>();
            startId = multi.ReadFirstOrDefault<int>();
            internalFollowInlinkCounts = [..multi.Read<int>()];
        });

        // The early return inside the query leaves the list null, so this check also covers an
        // empty table.
        if (totalUrlsToUpdate == 0 || internalFollowInlinkCounts is null or { Count: 0 }) return;

        var processedCount = 0;

        SendMessage("Analysing URL Rank", processedCount, totalUrlsToUpdate);

        // Both BuildPercentileThresholds and the binary search need ascending order, and SELECT
        // DISTINCT does not promise an order.
        internalFollowInlinkCounts.Sort();
        var thresholds = BuildPercentileThresholds(internalFollowInlinkCounts);

        var batchEndId = startId + BatchSize;

        List<UrlReadDto> urls;
        List<InlinkUrlPercentileUpdate> urlsToUpdate = new(BatchSize);

        var messageCounter = 0;
        // Using <= makes sure the window holding maxId is fetched. With startId 1 and maxId 60000,
        // the windows are [1, 25001), [25001, 50001) and [50001, 75001).
        while (startId <= maxId)
        {
            // Check for cancellation
            ThrowIfCancellationRequested();

            urls = [..Query<UrlReadDto>(databaseSession, FetchSql, new { StartId = startId, EndId = batchEndId })];
            startId = batchEndId;
            batchEndId = startId + BatchSize;

            // startId has already advanced, so skipping an empty window still makes progress.
            if (urls.Count == 0) continue;

            urlsToUpdate.Clear();
            var urlsSpan = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(urls);
            for (var i = 0; i < urlsSpan.Length; i++)
            {
                ref var url = ref urlsSpan[i];
                processedCount++;
                messageCounter++;
                var percentile = CalculatePercentile(thresholds, url.InternalFollowedInlinkUrlCount);
                urlsToUpdate.Add(new InlinkUrlPercentileUpdate(url.Id, percentile));

                if (messageCounter >= MessageInterval)
                {
                    messageCounter = 0;
                    SendMessage($"Analysed URL Rank for {processedCount} URLs", processedCount,
                        totalUrlsToUpdate);
                }
            }

            if (urlsToUpdate.Count > 0)
            {
                // Dapper runs the UPDATE once per list element and binds Id and
                // InternalFollowedInlinkUrlPercentile by property name.
                databaseSession.Execute((conn, trans) =>
                {
                    conn.Execute("UPDATE UrlResource " +
                                 "SET InternalFollowedInlinkUrlPercentile = @InternalFollowedInlinkUrlPercentile WHERE Id = @Id",
                        urlsToUpdate, trans);
                });
            }
        }

        SendMessage("Completed analysing URL Rank", processedCount, totalUrlsToUpdate);
    }

    private static readonly ThresholdComparer Comparer = new();

    /// <summary>
    /// Uses nearest rank, index = ceil(n*p/100) - 1. With sorted [3, 5, 8, 13] (n = 4), p = 25
    /// gives index 0 and p = 26 gives index 1, so thresholds 1–25 hold 3, 26–50 hold 5, 51–75 hold
    /// 8 and 76–100 hold 13. The indices never decrease, so the array is ascending by count.
    /// </summary>
    private static (int InternalInlinkUrlCount, int Percentile)[] BuildPercentileThresholds(
        List<int> sortedCounts)
    {
        var totalUrlsToUpdate = sortedCounts.Count;

        var thresholds = new (int, int)[100];
        for (var p = 1; p <= 100; p++)
        {
            var index = Math.Clamp((int)Math.Ceiling(totalUrlsToUpdate * p / 100.0) - 1, 0, totalUrlsToUpdate - 1);
            thresholds[p - 1] = (sortedCounts[index], p);
        }

        return thresholds;
    }

    private static int CalculatePercentile((int Count, int Percentile)[] thresholds, int inlinkCount)
    {
        (int, int) key = (inlinkCount, 0);
        // Thresholds repeat when there are fewer than 100 distinct counts, and BinarySearch may
        // return any equal entry, so an exact match moves on to the last tied percentile.
        var index = Array.BinarySearch(thresholds, key, Comparer);
        while (index >= 0 && index + 1 < thresholds.Length && thresholds[index + 1].Count == inlinkCount) index++;
        // With the thresholds above, a count of 5 settles on the last tied entry and returns 50.
        if (index >= 0) return thresholds[index].Item2;
        var insertionPoint = ~index;
        // A count missing from the thresholds takes the percentile of the next larger threshold,
        // for example 6 gives 51. A count above every threshold gives 100.
        return insertionPoint < thresholds.Length ? thresholds[insertionPoint].Item2 : 100;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private readonly record struct InlinkUrlPercentileUpdate(long Id, int InternalFollowedInlinkUrlPercentile);

    /// <summary>
    /// Only Count is compared, so the 0 percentile in the search key never affects the search.
    /// </summary>
    private sealed class ThresholdComparer : IComparer<(int Count, int Percentile)>
    {
        public int Compare((int Count, int Percentile) x, (int Count, int Percentile) y) =>
            x.Count.CompareTo(y.Count);
    }
}
