/*
 * Finalizes a crawl's statistics in an SQLite audit database in two stages: per-page resource
 * aggregates, then duplicate-content counts. Resource figures come from set-based SQL that builds
 * temp tables, copies them into UrlResource with UPDATE ... FROM and drops them. Body, title,
 * meta-description and H1 duplicate counts come from hash groups streamed out of the
 * ICrawlTimeStatistics store. They are batched into a temp table and joined back onto eligible
 * pages. Title+meta pairs are computed purely in SQL. The store is rebuilt from the database first
 * if it tracks fewer pages than the database holds, and it is cleared only after both stages
 * succeed.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Serilog;

namespace Dalrotix.Core.WebsiteAuditor.Statistics.CrawlTime;

public sealed class FinalizeCrawlTimeStatisticsCommand : ProcessDatabaseCommand
{
    /// <summary>
    /// Store that records content hashes per URL and later streams the groups of URLs sharing each
    /// hash. It is cleared, and possibly rebuilt, by this command.
    /// </summary>
    private readonly ICrawlTimeStatistics _crawlTimeStatistics;
    private readonly ILogger _logger;
    /// <summary>
    /// When true, duplicates only count within the same hreflang value, compared
    /// case-insensitively, with a missing hreflang grouped as "Not Set". When false, hreflang is
    /// ignored.
    /// </summary>
    private readonly bool _processInternationalData;

    // Functional pages used to scope duplicate content calculations.
    // - UrlType = 0: Page
    // - CrawlStatus = 1: Response_200 (fetchable)
    // - ContentType = 1: HTML
    // - IndexableStatus = 0: (HtmlPage) nothing disallows indexing
    private const string EligiblePageScope = @"UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND IndexableStatus = 0
AND (ContainPaginationsCanonical IS NULL OR ContainPaginationsCanonical = 0)
AND (IsPartOfPaginationSeries IS NULL OR IsPartOfPaginationSeries = 0)";

    // Pages the duplicate-content store tracks: eligible pages with a non-zero hash
    // on at least one of the four content columns.
    private const string TrackedPageScope = $@"{EligiblePageScope}
AND (
    COALESCE(BodyTextHash, 0) <> 0 OR COALESCE(TitleHash, 0) <> 0
    OR COALESCE(MetaDescriptionHash, 0) <> 0 OR COALESCE(Header1Hash, 0) <> 0
)";

    /// <summary>
    /// Both dependencies are required and throw ArgumentNullException when null. The logger is
    /// narrowed to this type's context, and message and cancellationToken go to the base command.
    /// </summary>
    public FinalizeCrawlTimeStatisticsCommand(ICrawlTimeStatistics crawlTimeStatistics, ILogger logger,
        bool processInternationalData, Action<string, int, int, int> message, CancellationToken cancellationToken)
        : base(message, cancellationToken)
    {
        // Every duplicate-content method below reads and writes this store, so it must be non-null
        // before Execute runs.
        _crawlTimeStatistics = crawlTimeStatistics ?? throw new ArgumentNullException(nameof(crawlTimeStatistics));
        _logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForContext<FinalizeCrawlTimeStatisticsCommand>();
        _processInternationalData = processInternationalData;
    }

    /// <summary>
    /// Runs the resource stage before the duplicate stage and checks for cancellation between them.
    /// Any exception from either stage is logged with the database file name and swallowed, so
    /// callers see a normal return. ClearAsync is reached only when both stages complete.
    /// </summary>
    public override void Execute(IDatabaseSession databaseSession)
    {
        try
        {
            SendMessage("Finalizing crawl-time statistics", 0, 7);

            // Stage 1
            SendMessage("Analysing page resource statistics", 1, 7);
            // The callback forwards each sub-step text as a progress message with fixed numbers,
            // so the resource stage can report detail without knowing the step counts.
            FinalizeResourceInformation(databaseSession, message => SendMessage(message, 2, 4));
            SendMessage("Finalized page resource statistics", 3, 7);
            ThrowIfCancellationRequested();

            // Stage 2
            SendMessage("Analysing duplicate content statistics", 4, 7);
            FinalizeDuplicateContent(databaseSession, message => SendMessage(message, 5, 4));
            SendMessage("Finalized duplicate content", 6, 7);
            ThrowIfCancellationRequested();

            // Clear the in-memory store now that crawl finalization is complete
            _crawlTimeStatistics.ClearAsync(CancellationToken).GetAwaiter().GetResult();

            SendMessage("Completed finalization of crawl-time statistics", 7, 7);
            _logger.Information("Successfully finalized crawl-time statistics");
        }
        catch (Exception ex)
        {
            // Log the error but don't re-throw as this is a non-fatal operation
            var builder = new SqliteConnectionStringBuilder(databaseSession.ConnectionString ?? string.Empty);
            // Only the DataSource part of the connection string is logged. A null connection
            // string is parsed as empty, so the logging itself does not throw.
            var auditDatabase = builder.DataSource;

            _logger.Error(ex, "Error finalizing crawl-time statistics for {DataSource}", auditDatabase);
        }
    }

    /// <summary>
    /// Each step is a whole-table SQL statement. The order matters because the last UPDATE reads
    /// TotalResourcesTransferSize, which is written by the aggregate step before it.
    /// </summary>
    private void FinalizeResourceInformation(IDatabaseSession databaseSession, Action<string> logMessage)
    {
        try
        {
            _logger.Information("Starting resource information finalization");

            // The check is database-wide. If any fetched row has UrlSource 6, HasFavicon is set on
            // every fetched HTML page at once. Nothing here resets the flag to 0 when no such row
            // exists.
            var anyResources = ExecuteScalar<int>(databaseSession, @"SELECT COUNT(0) FROM UrlResource WHERE CrawlStatus = 1 AND UrlSource = 6 LIMIT 1");

            if (anyResources > 0)
            {
                Execute(databaseSession, @"UPDATE UrlResource SET HasFavicon = 1 WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1");
            }

            ThrowIfCancellationRequested();

            // ---- Incoming resource references -------------------------------------------
            // Distinct parents per UrlHash across the whole Resource table. We build the
            // reference-count stats into a temp table first, then update — avoids a correlated
            // subquery per resource row which gets quadratic on large crawls.
            logMessage("Page Resource Statistics - updating incoming resource reference counts");
            // Temp tables live for the whole SQLite connection, so dropping first keeps a leftover
            // table from an interrupted earlier run from making CREATE fail.
            Execute(databaseSession, "DROP TABLE IF EXISTS tmp_incoming_refs");
            Execute(databaseSession, @"
                CREATE TEMP TABLE tmp_incoming_refs AS
                SELECT UrlHash, COUNT(DISTINCT ParentUrlHash) AS IncomingResourceReferences
                FROM Resource
                GROUP BY UrlHash");
            // Only rows with UrlType 3 or 4 receive the count, and rows with no Resource entries
            // keep their old value. For example, a file referenced by three distinct parents, one
            // of them twice, gets 3.
            Execute(databaseSession, @"
                UPDATE UrlResource
                SET IncomingResourceReferences = r.IncomingResourceReferences
                FROM tmp_incoming_refs r
                WHERE UrlResource.UrlHash = r.UrlHash
                  AND UrlResource.UrlType IN (3, 4)");
            Execute(databaseSession, "DROP TABLE IF EXISTS tmp_incoming_refs");
            ThrowIfCancellationRequested();

            // ---- Page resource aggregates ----------------------------------------------
            // Pre-aggregate per parent in a temp table so subsequent reads (3 conditional SUMs)
            // happen exactly once per parent instead of in a correlated subquery per row.
            logMessage("Page Resource Statistics - pre-aggregating resource statistics");
            Execute(databaseSession, "DROP TABLE IF EXISTS tmp_resource_stats");
            // One row per parent page Id. The inner join keeps only fetched HTML pages as parents.
            // The LEFT JOIN means a Resource row with no matching UrlResource still counts in
            // TotalResources but adds 0 bytes and no status counts. Example: two UrlType 3
            // children of 1,000 and 500 bytes plus one unmatched child give TotalResources 3 and
            // TotalResourcesTransferSize 1,500.
            Execute(databaseSession, @"
                CREATE TEMP TABLE tmp_resource_stats AS
                SELECT
                    p.Id AS ParentId,
                    COUNT(*) AS TotalResources,
                    COALESCE(SUM(CASE WHEN r_url.UrlType IN (3, 4) THEN r_url.FileByteSize ELSE 0 END), 0) AS TotalResourcesTransferSize,
                    SUM(CASE WHEN r_url.CrawlStatus = 2 THEN 1 ELSE 0 END) AS RedirectedResourceCount,
                    SUM(CASE WHEN r_url.CrawlStatus > 2 THEN 1 ELSE 0 END) AS BrokenResourceCount,
                    SUM(CASE WHEN r_url.IndexableStatus = 4 THEN 1 ELSE 0 END) AS DisallowedResourceCount
                FROM Resource res
                JOIN UrlResource p ON p.UrlHash = res.ParentUrlHash
                    AND p.UrlType = 0 AND p.CrawlStatus = 1 AND p.ContentType = 1
                LEFT JOIN UrlResource r_url ON r_url.UrlHash = res.UrlHash
                GROUP BY p.Id");
            ThrowIfCancellationRequested();

            logMessage("Page Resource Statistics - updating page resource counts");
            // Pages with no Resource rows are absent from the temp table and keep whatever
            // aggregate values they already had.
            Execute(databaseSession, @"
                UPDATE UrlResource
                SET TotalResourcesTransferSize = s.TotalResourcesTransferSize,
                    TotalResources = s.TotalResources,
                    RedirectedResourceCount = s.RedirectedResourceCount,
                    BrokenResourceCount = s.BrokenResourceCount,
                    DisallowedResourceCount = s.DisallowedResourceCount
                FROM tmp_resource_stats s
                WHERE UrlResource.Id = s.ParentId");
            Execute(databaseSession, "DROP TABLE IF EXISTS tmp_resource_stats");
            ThrowIfCancellationRequested();

            logMessage("Page Resource Statistics - updating URL page resource sizes");
            // NULL sizes count as 0. A page of 20,000 bytes with 1,500 bytes of resources gets
            // PageByteSize 21,500, and one with no resource total gets just its own FileByteSize.
            Execute(databaseSession, @"
                UPDATE UrlResource
                SET
                    TotalResourcesSize = TotalResourcesTransferSize,
                    PageByteSize = COALESCE(FileByteSize, 0) + COALESCE(TotalResourcesTransferSize, 0)
                WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1");
            _logger.Information("Completed resource information finalization");
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Clears old results, then writes per-type counts from the streamed hash groups, then writes
    /// the title+meta pairs in SQL. A cancellation seen inside the stream loop returns without
    /// writing the lists still pending.
    /// </summary>
    private void FinalizeDuplicateContent(IDatabaseSession databaseSession, Action<string> logMessage)
    {
        try
        {
            // If the store doesn't cover every crawled page (e.g. an import path never analysed),
            // rebuild it from the db so this and subsequent runs are complete and never partial.
            RebuildStoreIfIncomplete(databaseSession, logMessage);

            logMessage("Duplicate Content Statistics - clearing previous duplicate content results");

            // All six result columns are reset on any row holding any of them, so a page that is
            // no longer a duplicate does not keep a stale count. The WHERE clause limits the
            // rewrite to rows that actually carry a value.
            Execute(databaseSession, @"UPDATE UrlResource
SET DuplicateContentCount = NULL,
    DuplicateTitleCount = NULL,
    DuplicateMetaDescriptionCount = NULL,
    DuplicateTitleAndMetaDescriptionCount = NULL,
    DuplicateH1Count = NULL,
    HasDuplicateContent = NULL
WHERE DuplicateContentCount IS NOT NULL
    OR DuplicateTitleCount IS NOT NULL
    OR DuplicateMetaDescriptionCount IS NOT NULL
    OR DuplicateTitleAndMetaDescriptionCount IS NOT NULL
    OR DuplicateH1Count IS NOT NULL
    OR HasDuplicateContent IS NOT NULL");
            ThrowIfCancellationRequested();

            // One pending list per hash type, so each flush can target a single hash column and
            // count column.
            var bodyTextDuplicates = new List<ContentDuplicateRecord>();
            var titleDuplicates = new List<ContentDuplicateRecord>();
            var metaDescriptionDuplicates = new List<ContentDuplicateRecord>();
            var h1Duplicates = new List<ContentDuplicateRecord>();

            var hashesFound = 0;
            var urlsFound = 0;

            logMessage("Duplicate Content Statistics - calculating duplicate content counts");
            var timer = DateTime.UtcNow;
            var batchNumber = 0;

            // Each item pairs a key (type, hash, hreflang) with the URLs that share it. The
            // hreflang setting is passed through so the store groups the same way the SQL updates
            // later match.
            foreach (var item in _crawlTimeStatistics.StreamDuplicateContentCounts(_processInternationalData, message => logMessage("Duplicate Content Statistics - " + message), CancellationToken))
            {
                if (CancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // The count excludes the page itself. A hash shared by 3 URLs gives 2, and that 2
                // is written to each of the 3 pages. A single-URL key gives 0 and is skipped
                // below.
                var dupesThisKey = item.Value.Count - 1;

                // Progress is reported at most about once a second. The totals only include
                // batches already flushed, so they lag behind the stream.
                if ((DateTime.UtcNow - timer).TotalSeconds >= 1)
                {
                    logMessage($@"Duplicate Content Statistics - {hashesFound:N0} duplicates found on ({urlsFound:N0} URLs)");
                    timer = DateTime.UtcNow;
                }

                if (dupesThisKey <= 0)
                {
                    continue;
                }

                if (item.Key.Type == ContentHashType.TitleAndMetaDescription)
                {
                    // Combined title+meta pair; written by the SQL pass below, not per-key.
                    continue;
                }

                // A null hreflang becomes "Not Set" to match the IFNULL(HrefLang, 'Not Set')
                // comparison in the international update, and to satisfy the temp table's NOT NULL
                // column.
                var record = new ContentDuplicateRecord
                {
                    Hash = item.Key.Hash,
                    HrefLang = item.Key.HrefLang ?? "Not Set",
                    UrlCount = dupesThisKey
                };

                // Any type other than the four handled here throws, which aborts the whole
                // duplicate stage.
                var targetList = item.Key.Type switch
                {
                    ContentHashType.BodyText => bodyTextDuplicates,
                    ContentHashType.Title => titleDuplicates,
                    ContentHashType.MetaDescription => metaDescriptionDuplicates,
                    ContentHashType.H1 => h1Duplicates,
                    _ => throw new ArgumentOutOfRangeException()
                };

                targetList.Add(record);

                // Each list flushes on its own once it holds 50,000 records, which bounds memory
                // on large crawls. The other lists keep accumulating.
                if (targetList.Count < 50000)
                {
                    continue;
                }

                batchNumber++;
                _logger.Information("Executing ExecuteContentBatch Batch {BatchNum} with {Count} records", batchNumber, targetList.Count);

                // The flush writes only this key's type, since the list that filled belongs to
                // that type.
                ExecuteContentBatch(databaseSession, targetList, item.Key.Type);
                hashesFound += targetList.Count;
                urlsFound += targetList.Sum(r => r.UrlCount);
                targetList.Clear();

                _logger.Information("Finished ExecuteContentBatch Batch {BatchNum} with {Count} records", batchNumber, targetList.Count);
            }

            ThrowIfCancellationRequested();

            // Execute remaining batches
            if (bodyTextDuplicates.Count > 0)
            {
                logMessage("Duplicate Content Statistics - finishing up duplicate content counts");
                // Leftover records below the 50,000 threshold are written here for each type in
                // turn, adding to the same running totals.
                ExecuteRemainingContentBatches(databaseSession, bodyTextDuplicates, ContentHashType.BodyText, ref hashesFound, ref urlsFound);
                ThrowIfCancellationRequested();
            }

            if (titleDuplicates.Count > 0)
            {
                logMessage("Duplicate Content Statistics - finishing up duplicate title counts");
                ExecuteRemainingContentBatches(databaseSession, titleDuplicates, ContentHashType.Title, ref hashesFound, ref urlsFound);
                ThrowIfCancellationRequested();
            }

            if (metaDescriptionDuplicates.Count > 0)
            {
                logMessage("Duplicate Content Statistics - finishing up duplicate meta description counts");
                ExecuteRemainingContentBatches(databaseSession, metaDescriptionDuplicates, ContentHashType.MetaDescription, ref hashesFound, ref urlsFound);
                ThrowIfCancellationRequested();
            }

            if (h1Duplicates.Count > 0)
            {
                logMessage("Duplicate Content Statistics - finishing up duplicate H1 counts");
                ExecuteRemainingContentBatches(databaseSession, h1Duplicates, ContentHashType.H1, ref hashesFound, ref urlsFound);
                ThrowIfCancellationRequested();
            }

            logMessage("Duplicate Content Statistics - finishing up duplicate title and meta description counts");
            // The number of title+meta pairs is added to the hash total, but urlsFound is not
            // changed by this step.
            var extraHashes = ExecuteTitleAndMetaDescriptionDuplicates(databaseSession);
            hashesFound += extraHashes;
            ThrowIfCancellationRequested();

            // Zero means no group of any type, including title+meta pairs, had more than one URL.
            if (hashesFound == 0)
            {
                _logger.Information("No duplicate content found");
                return;
            }

            _logger.Information("Updated duplicate content for {HashCount} distinct hashes covering {UrlCount} URLs", hashesFound, urlsFound);
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// If the duplicate-content store covers fewer crawled pages than the audit db holds (e.g.
    /// page hashes were persisted by an import path that never analysed them, so the store was
    /// never populated for those pages), re-stream every page's hashes from the db and repopulate
    /// the store. This makes every finalize run — including subsequent ones — see the complete
    /// page set, so duplicate content never calculates as a partial subset.
    /// </summary>
    private void RebuildStoreIfIncomplete(IDatabaseSession databaseSession, Action<string> logMessage)
    {
        // TrackedPageScope selects exactly the pages the rebuild below tracks, so the count
        // compares like with like against the store's tracked count.
        var expectedPages = ExecuteScalar<int>(databaseSession, $@"SELECT COUNT(DISTINCT UrlHash) FROM UrlResource WHERE {TrackedPageScope}");

        if (expectedPages == 0)
        {
            return;
        }

        // Once the store holds at least as many pages as the database, the existing hashes are
        // used as they are. No rebuild happens, even if the store tracks more.
        var tracked = _crawlTimeStatistics.GetTrackedUrlCount();

        if (tracked >= expectedPages)
        {
            return;
        }

        _logger.Information("Duplicate-content store covers {Tracked:N0} of {Expected:N0} crawled pages — rebuilding from the audit database", tracked, expectedPages);
        logMessage($"Duplicate Content Statistics - rebuilding hashes for {expectedPages:N0} pages");

        // The store is emptied before re-tracking, so hashes from a partial earlier population are
        // not mixed with the fresh ones.
        _crawlTimeStatistics.ClearAsync(CancellationToken).GetAwaiter().GetResult();

        int rebuilt = 0;

        Query(databaseSession, (database, transaction) =>
        {
            // One row per UrlHash, keeping the most recently persisted version (MAX(Id)).
            const string sql = $@"SELECT UrlHash, Hreflang, BodyTextHash, TitleHash, MetaDescriptionHash, Header1Hash
FROM UrlResource
WHERE Id IN (SELECT MAX(Id) FROM UrlResource WHERE {TrackedPageScope} GROUP BY UrlHash)";

            // Unbuffered, so rows are streamed through the open reader instead of being loaded
            // into a list first. The MAX(Id) subquery yields one row per UrlHash, so a full read
            // produces exactly expectedPages rows.
            var reader = database.Query<TrackedPage>(sql, transaction: transaction, buffered: false);

            foreach (var page in reader)
            {
                ThrowIfCancellationRequested();

                // Reproduce StreamDuplicateContentCounts' normalization exactly:
                // lower-invariant normalized hreflang when enabled, null when disabled.
                var normalizedHrefLang = _processInternationalData
                    ? page.Hreflang?.ToLowerInvariant()
                    : null;

                // A zero or missing hash is not tracked. This matches TrackedPageScope, which
                // treats 0 as "no hash" for all four columns.
                if (page.BodyTextHash is not null and not 0)
                {
                    _crawlTimeStatistics.TrackContentHash(page.BodyTextHash.Value, page.UrlHash, normalizedHrefLang);
                }

                if (page.TitleHash is not null and not 0)
                {
                    _crawlTimeStatistics.TrackTitleHash(page.TitleHash.Value, page.UrlHash, normalizedHrefLang);
                }

                if (page.MetaDescriptionHash is not null and not 0)
                {
                    _crawlTimeStatistics.TrackMetaDescriptionHash(page.MetaDescriptionHash.Value, page.UrlHash, normalizedHrefLang);
                }

                if (page.Header1Hash is not null and not 0)
                {
                    _crawlTimeStatistics.TrackH1Hash(page.Header1Hash.Value, page.UrlHash, normalizedHrefLang);
                }

                // Counted once per page, not per hash tracked, so the total can be compared with
                // the distinct-page count.
                rebuilt++;
            }
        });

        ThrowIfCancellationRequested();

        // Fail on a short read rather than flushing an incomplete store.
        if (rebuilt < expectedPages)
        {
            throw new InvalidOperationException(
                $"Duplicate-content store rebuild stopped after {rebuilt:N0} of {expectedPages:N0} pages; " +
                $"the underlying error was logged by the database session. Aborting duplicate-content " +
                $"finalization — the still-incomplete store re-triggers the rebuild on the next run.");
        }

        // The store is flushed only after the full page count was read.
        _crawlTimeStatistics.FlushAsync(CancellationToken).GetAwaiter().GetResult();

        _logger.Information("Rebuilt duplicate-content hashes for {Count:N0} pages", rebuilt);
    }

    /// <summary>
    /// Writes whatever the stream loop left below its batch threshold, and adds the record count
    /// and the summed UrlCount to the caller's totals through the ref parameters.
    /// </summary>
    private void ExecuteRemainingContentBatches(IDatabaseSession databaseSession,
        List<ContentDuplicateRecord> batch, ContentHashType hashType,
        ref int totalHashCount, ref int totalUrlCount)
    {
        if (batch.Count > 0)
        {
            ExecuteContentBatch(databaseSession, batch, hashType);
            totalHashCount += batch.Count;
            totalUrlCount += batch.Sum(r => r.UrlCount);
        }
    }

    /// <summary>
    /// Writes one list of hash groups for a single type. The rows go into a temp table, and one
    /// joined UPDATE sets the count column and HasDuplicateContent on the matching eligible pages,
    /// all inside one transaction.
    /// </summary>
    private void ExecuteContentBatch(IDatabaseSession databaseSession, List<ContentDuplicateRecord> batch, ContentHashType hashType)
    {
        _logger.Information("Updating {HashType} records {Count}", hashType, batch.Count);

        // The column names come from nameof on UrlResource properties and are spliced into the
        // SQL, so the property names must match the table's column names. Combined title+meta
        // hashes are rejected here.
        var (hashColumnName, columnName) = hashType switch
        {
            ContentHashType.BodyText => (nameof(UrlResource.BodyTextHash), nameof(UrlResource.DuplicateContentCount)),
            ContentHashType.Title => (nameof(UrlResource.TitleHash), nameof(UrlResource.DuplicateTitleCount)),
            ContentHashType.MetaDescription => (nameof(UrlResource.MetaDescriptionHash), nameof(UrlResource.DuplicateMetaDescriptionCount)),
            ContentHashType.H1 => (nameof(UrlResource.Header1Hash), nameof(UrlResource.DuplicateH1Count)),
            ContentHashType.TitleAndMetaDescription => throw new ArgumentOutOfRangeException(nameof(hashType), hashType,
                "Title+meta pairs are written by ExecuteTitleAndMetaDescriptionDuplicates, not per combined hash."),
            _ => throw new ArgumentOutOfRangeException(nameof(hashType), hashType, null)
        };

        Execute(databaseSession, (database, transaction) =>
        {
            // Dropping inside the transaction first keeps a table left over on this connection
            // from making the CREATE below fail.
            database.Execute(@"DROP TABLE IF EXISTS tmp_dup_content;", transaction: transaction);

            // Create temp table
            const string createTableSql = @"CREATE TEMP TABLE tmp_dup_content (
    Hash INTEGER NOT NULL,
    HrefLang TEXT NOT NULL,
    UrlCount INTEGER NOT NULL
);";

            database.Execute(createTableSql, transaction: transaction);

            // Insert batch
            const string insertSql = @"INSERT INTO tmp_dup_content (Hash, HrefLang, UrlCount) VALUES (@Hash, @HrefLang, @UrlCount);";
            // Given a list, Dapper runs the INSERT once per record, binding @Hash, @HrefLang and
            // @UrlCount from the matching record properties.
            database.Execute(insertSql, batch, transaction: transaction);

            // In international mode, a NULL page hreflang is compared as "Not Set", and NOCASE
            // makes a lower-cased key such as "en-gb" match a stored "EN-GB". In both variants
            // only pages within EligiblePageScope are updated.
            var updateSql = _processInternationalData
                ? $@"UPDATE UrlResource
SET {columnName} = t.UrlCount, HasDuplicateContent = 1
FROM tmp_dup_content t
WHERE UrlResource.{hashColumnName} = t.Hash
  AND IFNULL(UrlResource.HrefLang, 'Not Set') = t.HrefLang COLLATE NOCASE
  AND {EligiblePageScope}"
                : $@"UPDATE UrlResource
SET {columnName} = t.UrlCount, HasDuplicateContent = 1
FROM tmp_dup_content t
WHERE UrlResource.{hashColumnName} = t.Hash
  AND {EligiblePageScope}";

            database.Execute(updateSql, transaction: transaction);
            database.Execute(@"DROP TABLE IF EXISTS tmp_dup_content;", transaction: transaction);
        });

        _logger.Information("Updated batch of {Count} records for {HashType}", batch.Count, hashType);
    }

    /// <summary>
    /// Finds pages that share both a title hash and a meta-description hash, optionally within the
    /// same hreflang. It writes the shared count to each page and returns how many such pairs
    /// exist.
    /// </summary>
    private int ExecuteTitleAndMetaDescriptionDuplicates(IDatabaseSession databaseSession)
    {
        var groups = 0;
        Execute(databaseSession, (database, transaction) =>
        {
            database.Execute(@"DROP TABLE IF EXISTS tmp_dup_title_meta;", transaction: transaction);
            // The current version is the highest Id per UrlHash taken over all rows. If that
            // latest row is not eligible, the page is left out, even when an older row for it was
            // eligible.
            database.Execute(@"DROP TABLE IF EXISTS tmp_current_eligible_page;", transaction: transaction);

            // Duplicate own-page title+meta checks should be computed only from the current version of each
            // eligible page. Historical page versions can remain in UrlResource and must not be counted as
            // duplicates of the current content.
            database.Execute(@"CREATE TEMP TABLE tmp_current_eligible_page AS
SELECT Id
FROM UrlResource
WHERE Id IN (SELECT MAX(Id) FROM UrlResource GROUP BY UrlHash)
  AND UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND IndexableStatus = 0
AND (ContainPaginationsCanonical IS NULL OR ContainPaginationsCanonical = 0)
AND (IsPartOfPaginationSeries IS NULL OR IsPartOfPaginationSeries = 0);", transaction: transaction);

            if (_processInternationalData)
            {
                // UrlCount is the number of distinct pages in the group minus one, so a pair
                // shared by 3 pages stores 2. Pairs where either hash is missing or 0 are never
                // grouped.
                database.Execute(@"CREATE TEMP TABLE tmp_dup_title_meta AS
SELECT
    TitleHash,
    MetaDescriptionHash,
    LOWER(IFNULL(HrefLang, 'Not Set')) AS HrefLang,
    COUNT(DISTINCT UrlHash) - 1 AS UrlCount
FROM UrlResource
WHERE UrlResource.Id IN (SELECT Id FROM tmp_current_eligible_page)
  AND TitleHash IS NOT NULL AND TitleHash <> 0
  AND MetaDescriptionHash IS NOT NULL AND MetaDescriptionHash <> 0
GROUP BY TitleHash, MetaDescriptionHash, LOWER(IFNULL(HrefLang, 'Not Set'))
HAVING COUNT(DISTINCT UrlHash) > 1;", transaction: transaction);

                // The join repeats the LOWER(IFNULL(...)) expression used for grouping, so each
                // page finds its own group key. Only current eligible rows are updated.
                database.Execute(@"UPDATE UrlResource
SET DuplicateTitleAndMetaDescriptionCount = t.UrlCount, HasDuplicateContent = 1
FROM tmp_dup_title_meta t
WHERE UrlResource.Id IN (SELECT Id FROM tmp_current_eligible_page)
  AND UrlResource.TitleHash = t.TitleHash
  AND UrlResource.MetaDescriptionHash = t.MetaDescriptionHash
  AND LOWER(IFNULL(UrlResource.HrefLang, 'Not Set')) = t.HrefLang;", transaction: transaction);
            }
            else
            {
                // Same grouping without hreflang, so identical title and meta pairs count as
                // duplicates across all languages.
                database.Execute(@"CREATE TEMP TABLE tmp_dup_title_meta AS
SELECT
    TitleHash,
    MetaDescriptionHash,
    COUNT(DISTINCT UrlHash) - 1 AS UrlCount
FROM UrlResource
WHERE UrlResource.Id IN (SELECT Id FROM tmp_current_eligible_page)
  AND TitleHash IS NOT NULL AND TitleHash <> 0
  AND MetaDescriptionHash IS NOT NULL AND MetaDescriptionHash <> 0
GROUP BY TitleHash, MetaDescriptionHash
HAVING COUNT(DISTINCT UrlHash) > 1;", transaction: transaction);

                database.Execute(@"UPDATE UrlResource
SET DuplicateTitleAndMetaDescriptionCount = t.UrlCount, HasDuplicateContent = 1
FROM tmp_dup_title_meta t
WHERE UrlResource.Id IN (SELECT Id FROM tmp_current_eligible_page)
  AND UrlResource.TitleHash = t.TitleHash
  AND UrlResource.MetaDescriptionHash = t.MetaDescriptionHash;", transaction: transaction);
            }

            // Read before the drop, because the return value is the number of pairs that had more
            // than one page.
            groups = database.ExecuteScalar<int>(@"SELECT COUNT(*) FROM tmp_dup_title_meta;", transaction: transaction);
            database.Execute(@"DROP TABLE IF EXISTS tmp_dup_title_meta;", transaction: transaction);
            database.Execute(@"DROP TABLE IF EXISTS tmp_current_eligible_page;", transaction: transaction);
        });

        _logger.Information("Updated DuplicateTitleAndMetaDescriptionCount for {GroupCount} pairs", groups);
        return groups;
    }

    // ReSharper disable once MemberCanBePrivate.Local
    // ReSharper disable once UnusedAutoPropertyAccessor.Local
    private sealed class ContentDuplicateRecord
    {
        public long Hash { get; set; }
        /// <summary>
        /// Defaults to empty but is always replaced when records are built, either by the key's
        /// hreflang or by "Not Set".
        /// </summary>
        public string HrefLang { get; set; } = string.Empty;
        public int UrlCount { get; set; }
    }

    /// <summary>
    /// A page row read for the rebuild fallback, keyed by UrlHash. Properties only;
    /// Dapper maps columns by name.
    /// </summary>
    // ReSharper disable once ClassNeverInstantiated.Local
    // ReSharper disable UnusedAutoPropertyAccessor.Local
    private sealed class TrackedPage
    {
        public long UrlHash { get; set; }
        public string? Hreflang { get; set; }
        public long? BodyTextHash { get; set; }
        public long? TitleHash { get; set; }
        public long? MetaDescriptionHash { get; set; }
        public long? Header1Hash { get; set; }
    }
}
