/*
 * Copies Google Analytics metrics from GaUrlData onto the UrlResource rows flagged
 * FoundInGoogleAnalytics, matching the two tables on the URL hash. Execute first reads the count,
 * maximum Id and minimum Id in one query. It then walks fixed Id windows. For each window it reads
 * the joined rows, builds rounded update parameters, and writes them back with one Dapper Execute
 * call. The two lists are reused across windows, and progress is sent after each window that wrote
 * rows.
 */
using System.Runtime.InteropServices;
using Dapper;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Google.GoogleAnalytics.Commands;

public class UpdateGA4UrlMetricsCommand : ProcessDatabaseCommand
{
  /// <summary>
  /// This is the width of each Id window, not a row count, so a window with sparse Ids holds fewer
  /// rows.
  /// </summary>
  private const int BatchInterval = 25_000;

  /// <summary>
  /// The three result sets must be read in this order: count, then max, then min.
  /// </summary>
  private static readonly string CountSql = @"
            SELECT COUNT(0) FROM UrlResource WHERE FoundInGoogleAnalytics = 1;
            SELECT MAX(Id) FROM UrlResource WHERE FoundInGoogleAnalytics = 1;
            SELECT MIN(Id) FROM UrlResource WHERE FoundInGoogleAnalytics = 1;";

  /// <summary>
  /// The range is half-open, from StartId up to but not including EndId. Because of the inner join,
  /// flagged URLs with no GaUrlData row are skipped, so processed can end below totalUrls.
  /// </summary>
  private static readonly string SelectBatchSql = @"
            SELECT
                u.Id,
                g.ScreenPageViews,
                g.Sessions,
                g.BounceRate,
                g.AverageSessionDuration,
                g.ActiveUsers,
                g.Conversions,
                g.EngagedSessions,
                g.TotalRevenue,
                g.NewUsers,
                g.AverageRevenuePerUser,
                g.EngagementRate,
                g.SessionsPerUser,
                g.ScreenPageViewsPerSession,
                g.ScreenPageViewsPerUser,
                g.AvgTimeOnPage
            FROM UrlResource u
            INNER JOIN GaUrlData g ON u.UrlHashWithoutProcotol = g.UrlHashWithoutProcotol
            WHERE u.Id >= @StartId AND u.Id < @EndId AND u.FoundInGoogleAnalytics = 1";

  /// <summary>
  /// Dapper runs this statement once for each element of the list it is given.
  /// </summary>
  private static readonly string UpdateBatchSql = @"
            UPDATE UrlResource SET
                ScreenPageViews = @ScreenPageViews,
                Sessions = @Sessions,
                BounceRate = @BounceRate,
                Users = @Users,
                OrganicVisits = @OrganicVisits,
                Conversions = @Conversions,
                EngagedSessions = @EngagedSessions,
                NewUsers = @NewUsers,
                TotalRevenue = @TotalRevenue,
                EngagementRate = @EngagementRate,
                AverageRevenuePerUser = @AverageRevenuePerUser,
                SessionsPerUser = @SessionsPerUser,
                ScreenPageViewsPerSession = @ScreenPageViewsPerSession,
                ScreenPageViewsPerUser = @ScreenPageViewsPerUser,
                AverageSessionDuration = @AverageSessionDuration,
                AvgTimeOnPage = @AvgTimeOnPage
            WHERE Id = @Id";

  /// <summary>
  /// Lean struct for reading source data — only the properties we actually use.
  /// </summary>
  private readonly record struct GaSourceData(
    int Id,
    int ScreenPageViews,
    int Sessions,
    double BounceRate,
    double AverageSessionDuration,
    int ActiveUsers,
    int Conversions,
    int EngagedSessions,
    double TotalRevenue,
    int NewUsers,
    double AverageRevenuePerUser,
    double EngagementRate,
    double SessionsPerUser,
    double ScreenPageViewsPerSession,
    double ScreenPageViewsPerUser,
    double AvgTimeOnPage
  );

  /// <summary>
  /// Lean struct for update parameters — only the Id and the UrlResource columns we write.
  /// Rounding is applied during population.
  /// </summary>
  private readonly record struct GaUpdateParams(
    int Id,
    int ScreenPageViews,
    int Sessions,
    double BounceRate,
    int Users,
    int OrganicVisits,
    int Conversions,
    int EngagedSessions,
    double TotalRevenue,
    int NewUsers,
    double AverageRevenuePerUser,
    double EngagementRate,
    double SessionsPerUser,
    double ScreenPageViewsPerSession,
    double ScreenPageViewsPerUser,
    double AverageSessionDuration,
    double AvgTimeOnPage
  );

  public UpdateGA4UrlMetricsCommand(Action<string, int, int, int>? message, CancellationToken cancellationToken)
    : base(message, cancellationToken) { }

  public override void Execute(IDatabaseSession databaseSession)
  {
    int totalUrls = 0;
    int startId = 0;
    int maxId = 0;

    databaseSession.Query(
      (connection, transaction) =>
      {
        using var reader = connection.QueryMultiple(CountSql, transaction: transaction);
        totalUrls = reader.ReadFirstOrDefault<int>();

        // When no rows are flagged, max and min are not read, and the method returns before any
        // messages are sent.
        if (totalUrls > 0)
        {
          maxId = reader.ReadFirstOrDefault<int>();
          startId = reader.ReadFirstOrDefault<int>();
        }
      });

    if (totalUrls == 0)
    {
      return;
    }

    int processed = 0;
    SendMessage("Updating Google Analytics data", processed, totalUrls);

    int currentStartId = startId;

    var sourceData = new List<GaSourceData>(BatchInterval);
    var updates = new List<GaUpdateParams>(BatchInterval);

    // Example: with min Id 10 and max Id 60000, the windows are 10–25010, 25010–50010 and
    // 50010–75010. The loop stops once the start reaches 75010.
    while (currentStartId <= maxId)
    {
      int currentEndId = currentStartId + BatchInterval;

      // Clearing keeps rows from the previous window from being written again, while keeping the
      // preallocated capacity.
      sourceData.Clear();
      updates.Clear();

      // Stream results directly into the list — no intermediate buffer
      databaseSession.Query(
        (connection, transaction) =>
        {
          // With buffered false, rows stream from the reader. They must be fully enumerated inside
          // this callback, while the connection and transaction are in use.
          foreach (var row in connection.Query<GaSourceData>(SelectBatchSql,
            new { StartId = currentStartId, EndId = currentEndId }, transaction, buffered: false))
          {
            sourceData.Add(row);
          }
        });

      if (sourceData.Count > 0)
      {
        // Pre-compute all rounded values into a typed struct
        var span = CollectionsMarshal.AsSpan(sourceData);
        for (int i = 0; i < span.Length; i++)
        {
          ref readonly var row = ref span[i];
          // Cancellation is checked per row, so it can stop in the middle of a window. Windows
          // already written stay updated.
          ThrowIfCancellationRequested();

          // ActiveUsers fills both Users and OrganicVisits. Money and ratio values are rounded to
          // two places away from zero, for example 0.125 becomes 0.13. AverageSessionDuration is
          // rounded to whole units, for example 12.5 becomes 13. EngagementRate and AvgTimeOnPage
          // are passed unrounded.
          updates.Add(new GaUpdateParams(
            row.Id,
            row.ScreenPageViews,
            row.Sessions,
            Math.Round(row.BounceRate, 2, MidpointRounding.AwayFromZero),
            row.ActiveUsers, // Column is "Users"
            row.ActiveUsers, // Column is "OrganicVisits"
            row.Conversions,
            row.EngagedSessions,
            Math.Round(row.TotalRevenue, 2, MidpointRounding.AwayFromZero),
            row.NewUsers,
            Math.Round(row.AverageRevenuePerUser, 2, MidpointRounding.AwayFromZero),
            row.EngagementRate,
            Math.Round(row.SessionsPerUser, 2, MidpointRounding.AwayFromZero),
            Math.Round(row.ScreenPageViewsPerSession, 2, MidpointRounding.AwayFromZero),
            Math.Round(row.ScreenPageViewsPerUser, 2, MidpointRounding.AwayFromZero),
            Math.Round(row.AverageSessionDuration, 0, MidpointRounding.AwayFromZero),
            row.AvgTimeOnPage
          ));
        }

        if (updates.Count > 0)
        {
          databaseSession.Execute(
            (connection, transaction) => connection.Execute(UpdateBatchSql, updates, transaction));

          // processed counts rows actually written, not rows counted by CountSql.
          processed += updates.Count;
          SendMessage($"Updated Google Analytics data for {processed} URLs", processed, totalUrls);
        }
      }

      // The loop advances by a full window even when it was empty.
      currentStartId = currentEndId;
    }

    // This message reports totalUrls, even though processed may be smaller.
    SendMessage($"Completed updating Google Analytics data for {totalUrls} URLs", processed, totalUrls);
  }
}
