/*
 * Copies Google Analytics traffic and page-speed figures onto every URL row flagged as found in
 * Analytics. It first counts the flagged rows and reads their lowest and highest Id. It then walks
 * the Ids in ranges of 25,000: it loads each range's URLs and looks up at most one GaUrlData and
 * one GaSpeedData row per URL by its protocol-less hash. Each range's metrics are written back
 * with one Dapper Execute over the list. Progress goes through SendMessage at the start, every
 * 1,000 URLs and at the end, and cancellation is checked before each URL.
 */
using Dalrotix.Core.Crawler;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System;
using System.Linq;
using System.Text;
using System.Threading;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.Google.GoogleAnalytics.Commands;

public class UpdateGoogleAnalyticsUrlMetricsCommand : ProcessDatabaseCommand
{
    public UpdateGoogleAnalyticsUrlMetricsCommand(Action<string, int, int, int> message, CancellationToken cancellationToken)
        : base(message, cancellationToken)
    {
    }


    public override void Execute(IDatabaseSession databaseSession)
    {

        // All three stay 0 when no row is flagged, which makes the first range 0 to 25,000 and
        // lets the loop end on its first empty pass.
        int totalUrls = 0;
        int startId = 0;
        int maxId = 0;

        databaseSession.Query((connection, transaction) =>
        {
            var sql = @"SELECT COUNT(0) FROM UrlResource WHERE FoundInGoogleAnalytics = 1;";
            sql += "SELECT MAX(Id) FROM UrlResource WHERE FoundInGoogleAnalytics = 1;";
            sql += "SELECT MIN(Id) FROM UrlResource WHERE FoundInGoogleAnalytics = 1;";

            using (var multi = connection.QueryMultiple(sql, new
            {
                Status = CrawlStatus.Success
            }, transaction))
            {
                // Result sets are read in statement order (count, then MAX, then MIN). When the
                // count is 0 the last two are never read.
                totalUrls = multi.ReadFirstOrDefault<int>();

                if (totalUrls > 0)
                {
                    maxId = multi.ReadFirstOrDefault<int>();
                    startId = multi.ReadFirstOrDefault<int>();
                }
            }
        });

        int completed = 0;
        SendMessage("Updating Google Analytics data", completed, totalUrls);

        int batchQty = 25000; // BATCHSIZE
        // Ranges are half-open, [start, start + 25,000). With MIN 7 and MAX 60,000 they are
        // 7–25,006, then 25,007–50,006, then 50,007–75,006.
        int endId = startId + batchQty;

        var sb = new StringBuilder();
        sb.Append(@"SELECT Pageviews, Sessions, PageviewsPerSession, UniquePageviews, BounceRate, AvgTimeOnPage, EntranceRate, Users, GoalCompletionsAll, GoalConversionRateAll FROM GaUrlData WHERE UrlHashWithoutProcotol = @UrlHash LIMIT 1;");
        sb.Append(@"SELECT AvgPageLoadTime, AvgDomainLookupTime, AvgPageDownloadTime, AvgServerConnectionTime, AvgServerResponseTime, AvgDomContentLoadedTime, AvgRedirectionTime, SpeedMetricsSample FROM GaSpeedData WHERE UrlHashWithoutProcotol = @UrlHash LIMIT 1;");

        string sql = sb.ToString();

        while (true)
        {
            // These fixed copies bound this pass's query. The test on end below still needs this
            // pass's upper bound after startId and endId have moved on.
            var start = startId;
            var end = endId;

            var urls = databaseSession.Query((connection, transaction) => connection.Query<UrlResource>(
                "SELECT Id, UrlHashWithoutProcotol FROM UrlResource WHERE Id >= @Start AND Id < @End AND FoundInGoogleAnalytics = 1", new { Start = start, End = end }, transaction: transaction).AsList());

            startId = endId;
            endId = startId + batchQty;

            // Id gaps can leave a range empty before maxId is reached, so the loop only stops on
            // an empty range whose end is at or past maxId. With MAX 60,000, the range
            // 75,007–100,006 is the first such range.
            if (!urls.HasItems())
            {
                if (end >= maxId)
                    break;

                // Proceed through batches until one has a URL
                continue;
            }

            foreach (UrlResource urlResource in urls)
            {
                // A cancellation here throws before this range's UPDATE, so changes already made
                // to objects in the current range are not written.
                ThrowIfCancellationRequested();

                GaUrlData data = null;
                GaSpeedData speed = null;

                databaseSession.Query((connection, transaction) =>
                {
                    using (var multi = connection.QueryMultiple(sql, new
                    {
                        UrlHash = urlResource.UrlHashWithoutProcotol
                    }, transaction))
                    {
                        // LIMIT 1 keeps each result set to at most one row. With no match the
                        // value is null and the matching properties keep what the object was
                        // loaded with, only Id and hash coming from the database.
                        data = multi.Read<GaUrlData>().SingleOrDefault();
                        speed = multi.Read<GaSpeedData>().SingleOrDefault();
                    }
                });

                if (data != null)
                {
                    urlResource.Pageviews = data.Pageviews;
                    urlResource.Sessions = data.Sessions;
                    // AwayFromZero sends a midpoint up in magnitude: 1.125 becomes 1.13, where the
                    // default to-even rounding would give 1.12.
                    urlResource.PageviewsPerSession = Math.Round(data.PageviewsPerSession, 2, MidpointRounding.AwayFromZero);
                    urlResource.UniquePageviews = data.UniquePageviews;
                    urlResource.BounceRate = Math.Round(data.BounceRate, 2, MidpointRounding.AwayFromZero);
                    urlResource.AvgTimeOnPage = Math.Round(data.AvgTimeOnPage, 2, MidpointRounding.AwayFromZero);
                    urlResource.EntranceRate = Math.Round(data.EntranceRate, 2, MidpointRounding.AwayFromZero);
                    urlResource.Users = data.Users;
                    urlResource.GoalCompletionsAll = data.GoalCompletionsAll;
                    urlResource.GoalConversionRateAll = Math.Round(data.GoalConversionRateAll, 2, MidpointRounding.AwayFromZero);
                    // OrganicVisits is filled from the Users figure just copied.
                    urlResource.OrganicVisits = urlResource.Users;
                }

                if (speed != null)
                {
                    urlResource.AvgPageLoadTime = speed.AvgPageLoadTime;
                    urlResource.AvgDomainLookupTime = speed.AvgDomainLookupTime;
                    urlResource.AvgPageDownloadTime = speed.AvgPageDownloadTime;
                    urlResource.AvgServerConnectionTime = speed.AvgServerConnectionTime;
                    urlResource.AvgServerResponseTime = speed.AvgServerResponseTime;
                    urlResource.AvgDomContentLoadedTime = speed.AvgDomContentLoadedTime;
                    urlResource.AvgRedirectionTime = speed.AvgRedirectionTime;
                    urlResource.SpeedMetricsSample = speed.SpeedMetricsSample;
                }

                completed++;

                // Reports at 1,000, 2,000 and so on, counting across all ranges.
                if (completed > 0 && completed % 1000 == 0)
                    SendMessage($"Updated Google Analytics data for {completed} URLs", completed, totalUrls);
            }

            // Dapper runs the statement once per URL in the list, binding each @ name to the
            // property of the same name. This step is only reached for non-empty ranges.
            databaseSession.Execute((connection, transaction) => connection.Execute(@"UPDATE UrlResource SET
                                    AvgPageLoadTime = @AvgPageLoadTime,
                                    AvgDomainLookupTime = @AvgDomainLookupTime,
                                    AvgPageDownloadTime = @AvgPageDownloadTime,
                                    AvgServerConnectionTime = @AvgServerConnectionTime,
                                    AvgServerResponseTime = @AvgServerResponseTime,
                                    AvgDomContentLoadedTime = @AvgDomContentLoadedTime,
                                    AvgRedirectionTime = @AvgRedirectionTime,
                                    SpeedMetricsSample = @SpeedMetricsSample,
                                    OrganicVisits = @OrganicVisits,
                                    Pageviews = @Pageviews,
                                    Sessions = @Sessions,
                                    PageviewsPerSession = @PageviewsPerSession,
                                    UniquePageviews = @UniquePageviews,
                                    BounceRate = @BounceRate,
                                    AvgTimeOnPage = @AvgTimeOnPage,
                                    EntranceRate = @EntranceRate,
                                    GoalConversionRateAll = @GoalConversionRateAll,
                                    GoalCompletionsAll = @GoalCompletionsAll,
                                    Users = @Users
                                    WHERE Id = @Id", urls, transaction));

            // Drops the range's list before the next query loads another one.
            urls?.Clear();
            urls = null;

        }
        // totalUrls comes from the initial count, while completed counts the URLs actually
        // processed in the loop.
        SendMessage($"Completed updating Google Analytics data for {totalUrls} URLs", completed, totalUrls);
    }
}
