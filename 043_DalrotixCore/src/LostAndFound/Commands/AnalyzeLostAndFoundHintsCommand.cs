/*
 * Compares each URL's previous and current triggered-hint sets for one crawl and writes per-hint
 * totals of remained, added, new, removed and missing. Execute attaches the Lost and Found
 * database and the previous crawl's database, then reads the crawl's Lost and Found rows in pages.
 * It passes each row to LostAndFoundHintAnalyzer, which fills five stack-allocated count arrays
 * indexed by hint index. It then turns the non-zero entries into aggregate rows and inserts them
 * in one transaction. The databases are detached in a finally block, so they are released on
 * success, failure or cancellation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using Dapper;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.LostAndFound.Commands;

/// <summary>
/// Command that analyzes hint changes between crawls to calculate hint aggregates.
/// </summary>
public sealed class AnalyzeLostAndFoundHintsCommand : ProcessDatabaseCommand
{
    private readonly long _websiteAuditCrawlId;
    private readonly string _lostAndFoundDbPath;
    private readonly WebsiteAuditCrawl _previousWebsiteAuditCrawl;
    private readonly string _currentMainDbPath;

    /// <summary>
    /// Initializes a new instance of the AnalyzeLostAndFoundHintsCommand.
    /// </summary>
    /// <param name="websiteAuditCrawlId">The current crawl ID to analyze.</param>
    /// <param name="currentMainDbPath">The path to the current main database file.</param>
    /// <param name="lostAndFoundDbPath">The path to the Lost and Found database file.</param>
    /// <param name="previousWebsiteAuditCrawl">The previous crawl for comparison.</param>
    /// <param name="message">Progress message action.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public AnalyzeLostAndFoundHintsCommand(
        long websiteAuditCrawlId,
        string currentMainDbPath,
        string lostAndFoundDbPath,
        WebsiteAuditCrawl previousWebsiteAuditCrawl,
        Action<string, int, int, int> message,
        CancellationToken cancellationToken)
        : base(message, cancellationToken)
    {
        _websiteAuditCrawlId = websiteAuditCrawlId;
        _currentMainDbPath = currentMainDbPath ?? throw new ArgumentNullException(nameof(currentMainDbPath));
        _lostAndFoundDbPath = lostAndFoundDbPath ?? throw new ArgumentNullException(nameof(lostAndFoundDbPath));
        // AttachDatabases reads DatabasePath from this crawl to attach it under the alias prev.
        _previousWebsiteAuditCrawl = previousWebsiteAuditCrawl;
    }

    public override void Execute(IDatabaseSession databaseSession)
    {
        var stopwatch = ValueStopwatch.StartNew();

        try
        {
            Logger.Information("Starting Lost and Found hint analysis for crawl {WebsiteAuditCrawlId}", _websiteAuditCrawlId);

            // Attaching, counting, writing and detaching all run on the single connection that
            // ExecuteWithAttach hands to this callback, so the laf alias stays valid throughout.
            databaseSession.ExecuteWithAttach(connection =>
            {
                // Attach all databases
                AttachDatabases(connection);

                try
                {
                    // Initialize count arrays
                    var maxIndex = LostAndFoundHintAnalyzer.GetMaxHintIndex();
                    
                    // The five spans share one length, maxIndex, so any hint index from 0 to
                    // maxIndex - 1 can address each of them. They live only for this callback, so
                    // every count must be written out before it returns.
                    Span<int> remainedCounts = stackalloc int[maxIndex];
                    Span<int> addedCounts = stackalloc int[maxIndex];
                    Span<int> newCounts = stackalloc int[maxIndex];
                    Span<int> removedCounts = stackalloc int[maxIndex];
                    Span<int> missingCounts = stackalloc int[maxIndex];
                    
                    // Clear arrays
                    remainedCounts.Clear();
                    // Clearing makes the zero starting value explicit, whatever the runtime's
                    // stackalloc initialization is.
                    addedCounts.Clear();
                    newCounts.Clear();
                    removedCounts.Clear();
                    missingCounts.Clear();

                    // Process all URLs and accumulate counts
                    ProcessAllUrls(connection, remainedCounts, addedCounts, newCounts, removedCounts, missingCounts);
                    
                    // Begin transaction for writing aggregates
                    var transaction = connection.BeginTransaction();
                    
                    // All aggregate inserts share one transaction, so a failure in a later batch
                    // rolls back earlier batches as well and leaves no partial set.
                    try
                    {
                        // Write aggregates to database
                        WriteHintAggregates(connection, transaction, remainedCounts, addedCounts, newCounts, removedCounts, missingCounts);
                        
                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }

                    // Elapsed time covers the whole run from the stopwatch start, including
                    // attach, counting and writing.
                    Logger.Information("Lost and Found hint analysis completed in {ElapsedMilliseconds}ms", stopwatch.GetElapsedTime().TotalMilliseconds);
                }
                finally
                {
                    // Always detach databases
                    DetachDatabases(connection);
                }
            });
        }
        catch (Exception ex)
        {
            // Add context about this operation to the exception
            ex.Data["WebsiteAuditCrawlId"] = _websiteAuditCrawlId;
            // The crawl id is added to Exception.Data for callers and logs, and the bare throw
            // keeps the original stack trace.
            throw;
        }
    }

    private void AttachDatabases(IDbConnection connection)
    {
        // Queries here use the aliases laf and prev, so these names must match the table prefixes
        // in the SQL below.
        connection.Execute("ATTACH DATABASE @Path AS laf", new { Path = _lostAndFoundDbPath });

        connection.Execute("ATTACH DATABASE @Path AS prev", new { Path = _previousWebsiteAuditCrawl.DatabasePath });
    }

    private static void DetachDatabases(IDbConnection connection)
    {
        // These run from the finally block, so they also run after a failed attach or an error
        // partway through.
        connection.Execute("DETACH DATABASE laf");
        connection.Execute("DETACH DATABASE prev");
    }

    private void ProcessAllUrls(IDbConnection connection, Span<int> remainedCounts, Span<int> addedCounts, Span<int> newCounts, Span<int> removedCounts, Span<int> missingCounts)
    {
        Logger.Information("Processing URLs for hint analysis");
        
        var processedCount = 0;
        // The total is counted once, before paging starts. It drives both the loop's end and the
        // progress percentage.
        var totalUrls = Dapper.SqlMapper.ExecuteScalar<int>(connection, 
            "SELECT COUNT(*) FROM laf.LostAndFoundUrl WHERE CurrentWebsiteAuditCrawlId = @CrawlId",
            new { CrawlId = _websiteAuditCrawlId });

        // When there are no rows, all counts stay zero, so WriteHintAggregates later finds nothing
        // to insert and returns early.
        if (totalUrls == 0)
        {
            Logger.Warning("No URLs found in Lost and Found database for {WebsiteAuditCrawlId}", _websiteAuditCrawlId);
            return;
        }

        // Query to get LaF URLs for the current crawl with both hint sets
        var sql = @"SELECT
    laf.UriHash,
    laf.LostAndFoundState,
    laf.PreviousTriggeredHints as PreviousHints,
    laf.CurrentTriggeredHints as CurrentHints
FROM laf.LostAndFoundUrl laf
WHERE laf.CurrentWebsiteAuditCrawlId = @CrawlId
LIMIT @BatchSize OFFSET @Offset";

        const int batchSize = 10_000;
        var offset = 0;

        // Offset grows by the full batch size and not by the number of rows returned, so the loop
        // stops once offset reaches the count taken earlier.
        while (offset < totalUrls)
        {
            // Cancellation is checked only between pages, so a page that has started is always
            // fully analyzed first.
            ThrowIfCancellationRequested();

            // AsList materializes the page before analysis, so the rows are fully read before the
            // next paged query is issued.
            var urls = Dapper.SqlMapper.Query<LostAndFoundUrlWithHints>(connection, sql, 
                new { CrawlId = _websiteAuditCrawlId, BatchSize = batchSize, Offset = offset })
                .AsList();

            foreach (var url in urls)
            {
                // Analyze hint changes for this URL (includes classification)
                LostAndFoundHintAnalyzer.AnalyzeHints(
                    url.PreviousHints, 
                    url.CurrentHints, 
                    remainedCounts, 
                    addedCounts, 
                    newCounts, 
                    removedCounts, 
                    missingCounts, 
                    url.LostAndFoundState);
            }

            processedCount += urls.Count;
            offset += batchSize;
            
            // Update progress with phase mapping (10% to 80% for this phase)
            var phaseProgress = 10 + (int)((double)processedCount / totalUrls * 70);
            SendMessage($"Analyzed {processedCount:N0} URLs", phaseProgress, processedCount);
        }

        Logger.Information("Processed {Count} URLs for hint analysis", processedCount);
    }

    private void WriteHintAggregates(IDbConnection connection, IDbTransaction transaction, 
        ReadOnlySpan<int> remainedCounts, ReadOnlySpan<int> addedCounts, ReadOnlySpan<int> newCounts, 
        ReadOnlySpan<int> removedCounts, ReadOnlySpan<int> missingCounts)
    {
        Logger.Information("Writing hint aggregates to database");
        
        // Get hint ID mapping
        var hintIndexToIdMap = GetHintIndexMapping();
        
        // Create aggregates from computed counts
        var regularAggregates = new List<LostAndFoundHintAggregate>();
        // The loop bound repeats the value used for the span length, so each index read here
        // exists in all five spans.
        for (int hintIndex = 0; hintIndex < LostAndFoundHintAnalyzer.GetMaxHintIndex(); hintIndex++)
        {
            var remained = remainedCounts[hintIndex];
            var added = addedCounts[hintIndex];
            var newCount = newCounts[hintIndex];
            var removed = removedCounts[hintIndex];
            var missing = missingCounts[hintIndex];

            // Only create aggregates for hints that have some data
            if (remained == 0 && added == 0 && newCount == 0 && removed == 0 && missing == 0)
            {
                continue;
            }

            // Counts for an index with no matching hint definition are dropped after a warning.
            // They are not written.
            if (!hintIndexToIdMap.TryGetValue(hintIndex, out var hintId))
            {
                Logger.Warning("No hint ID found for index {HintIndex}, skipping", hintIndex);
                continue;
            }

            var aggregate = new LostAndFoundHintAggregate
            {
                WebsiteAuditCrawlId = _websiteAuditCrawlId,
                HintId = hintId,
                HintIndex = hintIndex,
                RemainedCount = remained,
                AddedCount = added,
                NewCount = newCount,
                RemovedCount = removed,
                MissingCount = missing
            };
            
            regularAggregates.Add(aggregate);
        }
        
        if (regularAggregates.Count == 0)
        {
            Logger.Information("No hint aggregates to write (all counts are zero)");
            return;
        }

        // Insert new aggregates in batches for better performance
        const int batchSize = 100;
        // With 250 aggregates this makes three calls, for rows 0–99, 100–199 and 200–249.
        for (int i = 0; i < regularAggregates.Count; i += batchSize)
        {
            var batch = regularAggregates.Skip(i).Take(batchSize);
            
            // When Dapper's Execute gets a sequence of objects, it runs the INSERT once for each
            // element, binding that element's properties by name. Every call carries the shared
            // transaction.
            Dapper.SqlMapper.Execute(connection, @"INSERT INTO laf.LostAndFoundHintAggregate
(WebsiteAuditCrawlId, HintId, HintIndex, RemainedCount, AddedCount, NewCount, RemovedCount, MissingCount)
VALUES (@WebsiteAuditCrawlId, @HintId, @HintIndex, @RemainedCount, @AddedCount, @NewCount, @RemovedCount, @MissingCount)",
                batch, transaction);
        }

        Logger.Information("Wrote {Count} hint aggregates to database", regularAggregates.Count);
    }
    
    /// <summary>
    /// The map is rebuilt from the HintsClient.Hints catalogue on each call and takes only hints
    /// that have an index. If two hints share an index, the later one in the catalogue wins.
    /// </summary>
    private static Dictionary<int, string> GetHintIndexMapping()
    {
        var mapping = new Dictionary<int, string>();
        
        // This comes from the search for all hints with HintIndex property
        var allHints = HintsClient.Hints.Where(h => h.HintIndex.HasValue).ToList();
        
        foreach (var hint in allHints)
        {
            if (hint.HintIndex.HasValue)
            {
                mapping[hint.HintIndex.Value] = hint.Id;
            }
        }
        
        return mapping;
    }

    /// <summary>
    /// Dapper fills these properties by column name, so the aliases PreviousHints and CurrentHints
    /// in the paging query must match them. Either byte array may be null, and it is handed to the
    /// analyzer unchanged.
    /// </summary>
    private readonly record struct LostAndFoundUrlWithHints
    {
        public long UriHash { get; init; }
        public LostAndFoundState LostAndFoundState { get; init; }
        public byte[]? PreviousHints { get; init; }
        public byte[]? CurrentHints { get; init; }
    }
}
