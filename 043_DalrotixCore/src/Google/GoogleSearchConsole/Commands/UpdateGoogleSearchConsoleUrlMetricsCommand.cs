/*
 * Rolls per-keyword Google Search Console rows up into summary metrics on every UrlResource row
 * flagged FoundInGoogleSearchConsole. It first reads the count and the Id range of those rows,
 * then walks the Id range in windows of 25000. For each URL in a window it loads the matching
 * GoogleSearchConsoleData rows by UrlHash and fills in totals, averages, branded figures and
 * organic visits. It then writes the whole window back in one UPDATE call. Cancellation is checked
 * per URL, and progress is reported through SendMessage.
 */
using System.Data;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Google.GoogleSearchConsole.Commands;

/// <summary>
/// Database command that recomputes a URL's Search Console aggregate columns from its stored
/// keyword rows.
/// </summary>
public class UpdateGoogleSearchConsoleUrlMetricsCommand : ProcessDatabaseCommand
{
    /// <summary>
    /// Only the crawl's settings are read, to decide whether branded keyword figures are filled.
    /// </summary>
    private readonly WebsiteAuditCrawl _websiteAuditCrawl;

    /// <summary>
    /// The message callback and cancellation token go to the base class, which backs SendMessage
    /// and ThrowIfCancellationRequested here.
    /// </summary>
    public UpdateGoogleSearchConsoleUrlMetricsCommand(
        WebsiteAuditCrawl websiteAuditCrawl,
        Action<string, int, int, int> message,
        CancellationToken cancellationToken)
        : base(message, cancellationToken)
    {
        _websiteAuditCrawl = websiteAuditCrawl;
    }

    public override void Execute(IDatabaseSession databaseSession)
    {
        var totalUrls = 0;
        var startId = 0;
        var maxId = 0;

        // Get the total and the Id range first
        databaseSession.Query((connection, transaction) =>
        {
            // The three SELECTs run as one batch, and their result sets are read back in this
            // order: count, then max, then min.
            var sql = "SELECT COUNT(0) FROM UrlResource WHERE FoundInGoogleSearchConsole = 1;";
            sql += "SELECT MAX(Id) FROM UrlResource WHERE FoundInGoogleSearchConsole = 1;";
            sql += "SELECT MIN(Id) FROM UrlResource WHERE FoundInGoogleSearchConsole = 1;";

            using var queryResult = connection.QueryMultiple(sql, new { CrawlStatus.Success }, transaction);

            totalUrls = queryResult.ReadFirstOrDefault<int>();
            
            // Returning here leaves the Id results unread; the outer check on totalUrls then ends
            // the whole command.
            if (totalUrls == 0)
            {
                return;
            }

            maxId = queryResult.ReadFirstOrDefault<int>();
            startId = queryResult.ReadFirstOrDefault<int>();
        });

        // Bail if no results
        if (totalUrls == 0)
        {
            return;
        }

        var current = 0;

        SendMessage("Updating Google Search Console data", current, totalUrls);

        // Query URLs in batches by Id
        var batchSize = 25000;
        // Windows are half-open, [startId, endId); with a minimum Id of 1, the first window covers
        // Ids 1 to 25000.
        var endId = startId + batchSize;

        while (true)
        {
            // These copies freeze the current window's bounds for the query, since startId and
            // endId advance right after it.
            var id = startId;
            var id2 = endId;

            var urls = databaseSession.Query(
                (connection, transaction) => connection.Query<UrlResource>(
                    "SELECT Id, UrlHash, OrganicVisits, Title, Url, Header1, MetaDescription FROM UrlResource WHERE Id >= @StartId AND Id < @EndId AND FoundInGoogleSearchConsole = 1",
                    new { StartId = id, EndId = id2 },
                    transaction)
                .AsList()
            );
            
            // Advancing before the empty check lets a window that falls in a gap of Ids move on
            // through continue.
            startId = endId;
            endId = startId + batchSize;

            if (!urls.HasItems())
            {
                // The loop ends only on an empty window. With Ids 1 to 30000, windows start at 1
                // and 25001 and return rows, then the window starting at 50001 is empty and its
                // end of 75001 reaches maxId.
                if (id2 >= maxId)
                {
                    break;
                }

                continue;
            }

            foreach (var urlResource in urls)
            {
                ThrowIfCancellationRequested();

                // One query per URL, fetching all of its keyword rows.
                var searchConsoleData = databaseSession.Query(
                    (connection, transaction) => connection.Query<GoogleSearchConsoleData>(
                        "SELECT Clicks, Ctr, Impressions, Position, Keyword, Branded FROM GoogleSearchConsoleData WHERE UrlHash = @UrlHash",
                        new { UrlHash = urlResource.UrlHash },
                        transaction
                    ).AsList()
                );

                // URLs without keyword rows still count toward progress but get no computed
                // values.
                if (!searchConsoleData.HasItems())
                {
                    current++;
                    continue;
                }

                ThrowIfCancellationRequested();

                urlResource.TotalClicks = searchConsoleData.Sum(d => d.Clicks);
                urlResource.TotalImpressions = searchConsoleData.Sum(d => d.Impressions);

                // CTR is a percentage of the summed values: 3 clicks over 200 impressions gives
                // 1.5. The guard also avoids dividing by zero impressions.
                if (urlResource.TotalClicks > 0 && urlResource.TotalImpressions > 0)
                {
                    urlResource.AverageCtr = Math.Round(
                        (decimal)urlResource.TotalClicks.Value / urlResource.TotalImpressions.Value * 100,
                        2,
                        MidpointRounding.AwayFromZero
                    );
                }
                else
                {
                    urlResource.AverageCtr = 0;
                }

                // Plain mean of each keyword's position, not weighted by impressions.
                urlResource.AveragePosition = Math.Round(
                    searchConsoleData.Average(d => d.Position),
                    2,
                    MidpointRounding.AwayFromZero
                );

                // Keywords is the number of keyword rows for the URL.
                urlResource.Keywords = searchConsoleData.Count;

                // Update branded keywords if the Analysis was enabled and brand keyword list was set.
                if (_websiteAuditCrawl.Settings.DoKeywordsAnalysis && _websiteAuditCrawl.Settings.BrandKeywordList.IsNotNullOrEmpty())
                {
                    var branded = searchConsoleData.Where(d => d.Branded).ToList();
                    // Branded columns are only set when at least one row is branded.
                    if (branded.Count > 0)
                    {
                        urlResource.BrandedKeywords = branded.Count;
                        urlResource.BrandedKeywordsClicks = branded.Sum(d => d.Clicks);
                        urlResource.BrandedKeywordsImpressions = branded.Sum(d => d.Impressions);
                        // Unlike AverageCtr, branded CTR is the mean of the stored per-row Ctr
                        // values, not clicks divided by impressions.
                        urlResource.BrandedKeywordsCtr = Math.Round(
                            branded.Average(d => d.Ctr),
                            2,
                            MidpointRounding.AwayFromZero
                        );

                        urlResource.BrandedKeywordsPosition = Math.Round(
                            branded.Average(d => d.Position),
                            2,
                            MidpointRounding.AwayFromZero
                        );
                    }
                }

                current++;

                // With no organic visits, or fewer visits than clicks, use the total clicks as the organic visits count.
                if (urlResource.OrganicVisits == null ||
                    urlResource.TotalClicks > urlResource.OrganicVisits.Value)
                {
                    // For example, OrganicVisits of 40 with 55 total clicks becomes 55.
                    urlResource.OrganicVisits = urlResource.TotalClicks;
                }

                // Progress is reported every 1000 processed URLs.
                if (current > 0 && current % 1000 == 0)
                {
                    SendMessage($"Updated Google Search Console data for {current} URLs", current, totalUrls);
                }
            }

            // Passing the list makes Dapper run the UPDATE once for each element, matching rows on
            // Id.
            databaseSession.Execute((connection, transaction) =>
            {
                connection.Execute(
                    @"UPDATE UrlResource SET
                                    Keywords = @Keywords,
                                    OrganicVisits = @OrganicVisits,
                                    TotalClicks = @TotalClicks,
                                    TotalImpressions = @TotalImpressions,
                                    AverageCtr = @AverageCtr,
                                    AveragePosition = @AveragePosition,
                                    BrandedKeywords = @BrandedKeywords,
                                    BrandedKeywordsClicks = @BrandedKeywordsClicks,
                                    BrandedKeywordsImpressions = @BrandedKeywordsImpressions,
                                    BrandedKeywordsCtr = @BrandedKeywordsCtr,
                                    BrandedKeywordsPosition = @BrandedKeywordsPosition
                                    WHERE Id = @Id",
                    urls,
                    transaction
                );
            });

            urls?.Clear();
        }

        // The final message reports totalUrls, while current carries the number of URLs actually
        // processed.
        SendMessage($"Completed updating Google Search Console data for {totalUrls} URLs", current, totalUrls);
    }
}
