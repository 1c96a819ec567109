/*
 * Gives every UrlResource row with UrlType 0 and a positive InternalFollowedInlinkUrlCount a 1–100
 * percentile in a single SQL UPDATE. Execute counts those rows, reports start and end through
 * SendMessage, checks for cancellation and then runs the update in a session transaction.
 */
namespace Dalrotix.Core.WebsiteAuditor.Links.Commands;

using Dapper;
using Dalrotix.Core.WebsiteAuditor.Processes;
using System;
using System.Linq;
using System.Threading;

/// <summary>
/// Updates the percentile of InternalFollowedInlinkUrlCount for each url.
/// </summary>
public class UpdateInternalFollowedIncomingLinkUrlPercentileCommand2(Action<string, int, int, int> message, CancellationToken cancellationToken) : ProcessDatabaseCommand(message, cancellationToken)
{

    public override void Execute(Dalrotix.WebsiteAuditor.Abstractions.Data.IDatabaseSession databaseSession)
    {
        // This count only decides the early return and the progress totals; the UPDATE recomputes
        // its own row set.
        var urlsToUpdate = Query<int>(databaseSession, @"SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND InternalFollowedInlinkUrlCount > 0").FirstOrDefault();
        if (urlsToUpdate == 0)
        {
            SendMessage("No URLs to analyse for URL Rank", 0, 0);
            return;
        }
        SendMessage("Analysing URL Rank", 0, urlsToUpdate);

        ThrowIfCancellationRequested();
        ExecuteSingleUpdateStatement(databaseSession);
        SendMessage("Completed analysing URL Rank", urlsToUpdate, urlsToUpdate);
    }

    private static void ExecuteSingleUpdateStatement(Dalrotix.WebsiteAuditor.Abstractions.Data.IDatabaseSession databaseSession)
    {
        databaseSession.Execute((conn, trans) =>
        {
            // Percentile comes from the rank among distinct counts, so URLs with equal counts
            // share one value. For example, with 4 distinct counts 2, 5, 9 and 40, positions 1–4
            // give percentiles 1, 26, 51 and 76. The top rank stays below 101 because
            // (Total-1)*100/Total is under 100.
            conn.Execute(@"UPDATE UrlResource
SET InternalFollowedInlinkUrlPercentile = ctp.Percentile
FROM (
    WITH DistinctCounts AS (
        SELECT DISTINCT InternalFollowedInlinkUrlCount AS Count
        FROM UrlResource
        WHERE InternalFollowedInlinkUrlCount > 0 AND UrlType = 0
    ),
    NumberedCounts AS (
        SELECT
            Count,
            ROW_NUMBER() OVER (ORDER BY Count) AS Position
        FROM DistinctCounts
    ),
    TotalCount AS (
        SELECT COUNT(*) AS Total FROM DistinctCounts
    )
    SELECT
        nc.Count,
        CAST(FLOOR((nc.Position - 1) * 100.0 / tc.Total) + 1 AS INTEGER) AS Percentile
    FROM NumberedCounts nc, TotalCount tc
) AS ctp
WHERE UrlResource.InternalFollowedInlinkUrlCount = ctp.Count
  AND UrlResource.InternalFollowedInlinkUrlCount > 0
  AND UrlResource.UrlType = 0", transaction: trans);
        });
    }
}
