/*
 * Recomputes per-URL hreflang statistics for successfully crawled UrlResource rows and writes them
 * back in Id-ordered chunks of 50,000. Each chunk's Ids and hashes are copied into temp.tmp_urls.
 * SQL aggregates over HreflangAnnotation then fill temp tables for outgoing annotations, target
 * statuses, incoming annotations and reciprocity, and these are joined into temp.tmp_results.
 * Language fields come from ComputeSelfRef in C#, using self-referencing annotations and the
 * page's HtmlLanguage, and are merged in through temp.tmp_selfref before canonicalised internal
 * pages are blanked. A single UPDATE copies tmp_results into UrlResource, the chunk's transaction
 * commits, and the WAL is checkpointed before the next chunk.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using Dapper;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.WebsiteAuditor.International.Commands;

/// <summary>
/// Runs as a ProcessDatabaseCommand. All database work goes through the base Query helper, and
/// progress is reported with SendMessage as processed and total counts.
/// </summary>
public class UpdateUrlHreflangInformationCommand : ProcessDatabaseCommand
{
    /// <summary>
    /// The crawl id argument is accepted but never stored or read. Only the progress callback and
    /// cancellation token reach the base class.
    /// </summary>
    public UpdateUrlHreflangInformationCommand(long websiteAuditCrawlId,
        Action<string, int, int, int> message, CancellationToken cancellationToken)
        : base(message, cancellationToken)
    {
    }

    public override void Execute(IDatabaseSession databaseSession)
    {
        // Written inside the first lambda. It serves both as the early-exit test and as the
        // denominator of every progress message.
        int totalUrls = 0;
        Query(databaseSession, (conn, _) =>
        {
            // Keeping temp storage in memory matters because every chunk builds and drops about
            // eight temp tables.
            conn.Execute("PRAGMA temp_store = MEMORY;");
            conn.Execute("PRAGMA mmap_size = 268435456;");
            // busy_timeout is in milliseconds, so a locked database is retried for up to five
            // seconds before an error is raised.
            conn.Execute("PRAGMA busy_timeout = 5000;");
            conn.Execute("PRAGMA optimize;");

            // Uses the same filter as the chunk INSERT further down. The chunks therefore add up
            // to this total unless rows change between the count and the loop.
            totalUrls = conn.ExecuteScalar<int>(@"
                    SELECT COUNT(1)
                    FROM UrlResource
                    WHERE UrlType IN (0,1) AND CrawlStatus = @Success AND ContentType = 1;",
                new { Success = (int)CrawlStatus.Success });
        });

        // With no matching URLs the method returns before any progress message is sent, including
        // the completion message.
        if (totalUrls == 0)
        {
            return;
        }

        // === ENUMS (INT CONSTANTS) ===
        int Success = (int)CrawlStatus.Success;
        // Passed into SQL as plain integers, because the queries compare the stored integer
        // columns directly.
        int Redirect = (int)CrawlStatus.Redirect;
        int DisallowedCrawl = (int)CrawlStatus.Disallowed;

        // Dapper expands this array into a parameter list wherever it is bound to "IN
        // @CanonStatuses". It is used both for outgoing targets and for picking canonicalised
        // pages in the chunk.
        int[] canonicalizedStatuses = new[]
        {
            (int)IndexableStatus.Canonicalized,
            (int)IndexableStatus.CanonicalizedNoindex,
            (int)IndexableStatus.CanonicalizedNofollow,
            (int)IndexableStatus.CanonicalizedNoindexNofollow,
        };
        // A target whose IndexableStatus is in this set sets HasNoindexedOutgoingHreflang.
        int[] noindexStatuses = new[]
        {
            (int)IndexableStatus.Noindex,
            (int)IndexableStatus.NoindexNofollow
        };
        // This is the indexability enum value, which is separate from the CrawlStatus value held
        // in DisallowedCrawl. The two go to different columns.
        int DisallowedIndexable = (int)IndexableStatus.Disallowed;

        // These three values are matched against HreflangAnnotation.Type in tmp_in, giving the
        // found-in-page, header and sitemap flags.
        int HreflangOnPage = (int)HreflangType.OnPage;
        int HreflangHeader = (int)HreflangType.HTTPHeader;
        int HreflangSitemap = (int)HreflangType.XMLSitemap;

        // Used only to restrict tmp_canon to internal URLs.
        int Internal = (int)UrlType.Internal;
        int CanonRel = (int)CanonicalStatus.ToSelf;
        int CanonAbs = (int)CanonicalStatus.ToSelf;

        // Keyset cursor. Each chunk takes rows with Id strictly greater than this value, and the
        // value then moves to the chunk's largest Id. Because paging never uses OFFSET, rows
        // updated by earlier chunks cannot shift later pages.
        long lastId = 0;
        int processedUrls = 0;
        // Sends the starting message with 0 processed out of totalUrls.
        SendMessage("Updating Hreflang Information", processedUrls, totalUrls);

        while (true)
        {
            // Checked once per chunk. A cancellation here leaves every earlier chunk committed and
            // starts nothing new.
            ThrowIfCancellationRequested();

            // Set inside the lambda and read after it. A value of 0 is the only signal that ends
            // the loop.
            int rowsInChunk = 0;

            // All statements for the chunk run on the transaction tx, and both exit paths of the
            // lambda commit it. The chunk's writes to UrlResource therefore land together or not
            // at all.
            Query(databaseSession, (conn, tx) =>
            {
                // Every temp table is dropped before it is recreated, so it holds only the current
                // chunk even though the connection's temp schema persists.
                conn.Execute("DROP TABLE IF EXISTS temp.tmp_urls;", transaction: tx);
                // Id is the primary key, which makes the later lookups by Id cheap. UrlHash is the
                // key joined against HreflangAnnotation.
                conn.Execute(@"CREATE TEMP TABLE temp.tmp_urls (Id INTEGER PRIMARY KEY, UrlHash BLOB) WITHOUT ROWID;", transaction: tx);
                conn.Execute(@"
                        INSERT INTO temp.tmp_urls(Id, UrlHash)
                        SELECT Id, UrlHash
                        FROM UrlResource
                        WHERE UrlType IN (0,1)
                          AND CrawlStatus = @Success
                          AND ContentType = 1
                          AND Id > @LastId
                        ORDER BY Id
                        LIMIT @Chunk;",
                    new { Success, LastId = lastId, Chunk = 50_000 }, tx);

                // For example, with 120,000 matching rows the chunks hold 50,000, 50,000, 20,000
                // and then 0 rows. The fourth, empty pass is what stops the loop.
                rowsInChunk = conn.ExecuteScalar<int>("SELECT COUNT(1) FROM temp.tmp_urls;", transaction: tx);
                // The empty-chunk path commits the transaction, which contains only the temp-table
                // statements, and leaves the lambda so the outer loop can break.
                if (rowsInChunk == 0)
                {
                    tx.Commit();
                    return;
                }

                // Taken from the rows actually inserted. A partial last chunk still moves the
                // cursor past every row it contained.
                lastId = conn.ExecuteScalar<long>("SELECT MAX(Id) FROM temp.tmp_urls;", transaction: tx);

                conn.Execute("DROP TABLE IF EXISTS temp.tmp_out;", transaction: tx);
                // Aggregates annotations declared by each chunk page. x-default matching is
                // case-insensitive through UPPER. HasXDefault is a count of x-default entries, not
                // a 0/1 flag. OutgoingUniqueHreflangCount counts distinct value|Type pairs without
                // x-default, so the same code given both on page and in a header counts twice.
                // Urls not starting with "http" are counted as relative. Pages with no annotations
                // get no row here.
                conn.Execute(@"
                        CREATE TEMP TABLE temp.tmp_out AS
                        SELECT
                          ha.ParentUrlHash AS UrlHash,
                          COUNT(*) AS OutgoingHreflangCount,
                          SUM(CASE WHEN UPPER(ha.UrlHreflang) = 'X-DEFAULT' THEN 1 ELSE 0 END) AS HasXDefault,
                          COUNT(DISTINCT CASE WHEN UPPER(ha.UrlHreflang) <> 'X-DEFAULT'
                                THEN ha.UrlHreflang || '|' || ha.Type END) AS OutgoingUniqueHreflangCount,
                          SUM(CASE WHEN COALESCE(ha.IsValid,1)=0 THEN 1 ELSE 0 END) AS InvalidOutgoingHreflangCount,
                          SUM(CASE WHEN ha.Url NOT LIKE 'http%' THEN 1 ELSE 0 END) AS ContainsRelativeHreflangUrls,
                          COUNT(DISTINCT ha.Url) AS DistinctOutgoingUrls
                        FROM HreflangAnnotation ha
                        JOIN temp.tmp_urls u ON u.UrlHash = ha.ParentUrlHash
                        GROUP BY ha.ParentUrlHash;", transaction: tx);

                conn.Execute("DROP TABLE IF EXISTS temp.tmp_out_status;", transaction: tx);
                // Classifies the crawled targets of each page's annotations. DISTINCT folds
                // repeated annotations to the same target into one row. Targets with no
                // UrlResource row are dropped by the inner join and count as neither broken nor
                // redirect. Broken means a crawl status other than success, redirect or disallowed
                // together with an HTTP status other than 200. The three Has flags use MAX, so one
                // matching target is enough to set them.
                conn.Execute(@"
                        CREATE TEMP TABLE temp.tmp_out_status AS
                        WITH targets AS (
                          SELECT DISTINCT
                                 ha.ParentUrlHash AS UrlHash,
                                 ur.Id            AS TargetId,
                                 ur.CrawlStatus,
                                 ur.HttpStatus,
                                 ur.IndexableStatus
                          FROM HreflangAnnotation ha
                          JOIN temp.tmp_urls u ON u.UrlHash = ha.ParentUrlHash
                          JOIN UrlResource ur  ON ur.UrlHash = ha.UrlHash
                        )
                        SELECT UrlHash,
                               SUM(CASE WHEN CrawlStatus NOT IN (@Success, @Redirect, @Disallowed) AND HttpStatus != 200 THEN 1 ELSE 0 END) AS OutgoingBrokenHreflangCount,
                               SUM(CASE WHEN CrawlStatus = @Redirect THEN 1 ELSE 0 END) AS OutgoingRedirectHreflangCount,
                               MAX(CASE WHEN IndexableStatus IN @CanonStatuses THEN 1 ELSE 0 END) AS HasCanonicalOutgoingHreflang,
                               MAX(CASE WHEN IndexableStatus = @DisallowedIndexable THEN 1 ELSE 0 END) AS HasDisallowedOutgoingHreflang,
                               MAX(CASE WHEN IndexableStatus IN @NoindexStatuses THEN 1 ELSE 0 END) AS HasNoindexedOutgoingHreflang
                        FROM targets
                        GROUP BY UrlHash;",
                    new { Success, Redirect, Disallowed = DisallowedCrawl, CanonStatuses = canonicalizedStatuses, NoindexStatuses = noindexStatuses, DisallowedIndexable },
                    transaction: tx);

                conn.Execute("DROP TABLE IF EXISTS temp.tmp_in;", transaction: tx);
                // Aggregates annotations that point at each chunk page as target. The WHERE clause
                // drops x-default rows, so IncomingHreflangCount excludes them, unlike the
                // outgoing count. Each found-in flag becomes 1 when at least one incoming
                // annotation has that Type.
                conn.Execute(@"
                        CREATE TEMP TABLE temp.tmp_in AS
                        SELECT
                          ha.UrlHash AS UrlHash,
                          COUNT(*) AS IncomingHreflangCount,
                          COUNT(DISTINCT CASE WHEN UPPER(ha.UrlHreflang) <> 'X-DEFAULT' THEN ha.UrlHreflang END) AS IncomingUniqueHreflangCount,
                          SUM(CASE WHEN COALESCE(ha.IsValid,1)=0 THEN 1 ELSE 0 END) AS InvalidIncomingHreflangCount,
                          MAX(CASE WHEN ha.Type = @OnPage     THEN 1 ELSE 0 END) AS HreflangFoundInPage,
                          MAX(CASE WHEN ha.Type = @HTTPHeader THEN 1 ELSE 0 END) AS HreflangFoundInHttpHeader,
                          MAX(CASE WHEN ha.Type = @XMLSitemap THEN 1 ELSE 0 END) AS HreflangFoundInSitemap
                        FROM HreflangAnnotation ha
                        JOIN temp.tmp_urls u ON u.UrlHash = ha.UrlHash
                        WHERE UPPER(ha.UrlHreflang) <> 'X-DEFAULT'
                        GROUP BY ha.UrlHash;",
                    new { OnPage = HreflangOnPage, HTTPHeader = HreflangHeader, XMLSitemap = HreflangSitemap },
                    transaction: tx);

                conn.Execute("DROP TABLE IF EXISTS temp.tmp_recip;", transaction: tx);
                // For each outgoing pair (page P to target T), the left join looks for an
                // annotation from T back to P. OutgoingCount counts the pair rows and RecipCount
                // counts those with a reverse match.
                conn.Execute(@"
                        CREATE TEMP TABLE temp.tmp_recip AS
                        WITH pairs AS (
                          SELECT ha.ParentUrlHash AS P, ha.UrlHash AS T
                          FROM HreflangAnnotation ha
                          JOIN temp.tmp_urls u ON u.UrlHash = ha.ParentUrlHash
                        )
                        SELECT
                          p.P AS UrlHash,
                          COUNT(*) AS OutgoingCount,
                          SUM(CASE WHEN x.ParentUrlHash IS NOT NULL THEN 1 ELSE 0 END) AS RecipCount
                        FROM pairs p
                        LEFT JOIN HreflangAnnotation x
                          ON x.ParentUrlHash = p.T AND x.UrlHash = p.P
                        GROUP BY p.P;", transaction: tx);

                // Compose tmp_results with placeholders for self-ref-derived columns (computed below)
                conn.Execute("DROP TABLE IF EXISTS temp.tmp_results;", transaction: tx);
                // Builds one row per chunk URL by left joining the four aggregates onto tmp_urls.
                // COALESCE turns the missing aggregates of pages with no annotations into zeros.
                // Duplicate annotations are flagged when the distinct count falls short of the
                // non-x-default count: with 5 outgoing, 1 x-default and 3 unique, 3 < 4 gives 1.
                // Reciprocal status is Missing when there are no outgoing pairs or none
                // reciprocate, All when every pair does (3 of 3), and Some otherwise (1 of 3).
                conn.Execute(@"
                        CREATE TEMP TABLE temp.tmp_results AS
                        SELECT
                          u.Id,
                          COALESCE(out.OutgoingHreflangCount, 0) AS OutgoingHreflangCount,
                          COALESCE(out.OutgoingUniqueHreflangCount, 0) AS OutgoingUniqueHreflangCount,
                          COALESCE(out.InvalidOutgoingHreflangCount, 0) AS InvalidOutgoingHreflangCount,
                          COALESCE(out.HasXDefault, 0) AS IsDefaultHreflang,
                          CASE WHEN COALESCE(out.OutgoingUniqueHreflangCount,0) < (COALESCE(out.OutgoingHreflangCount,0) - COALESCE(out.HasXDefault,0)) THEN 1 ELSE 0 END AS ContainsDuplicateOutgoingHreflangAnnotations,
                          CASE WHEN COALESCE(out.DistinctOutgoingUrls,0)   < COALESCE(out.OutgoingHreflangCount,0)  THEN 1 ELSE 0 END AS ContainsDuplicateOutgoingHreflangUrls,
                          COALESCE(out.ContainsRelativeHreflangUrls, 0) AS ContainsRelativeHreflangUrls,

                          COALESCE(ins.IncomingHreflangCount, 0) AS IncomingHreflangCount,
                          COALESCE(ins.IncomingUniqueHreflangCount, 0) AS IncomingUniqueHreflangCount,
                          COALESCE(ins.InvalidIncomingHreflangCount, 0) AS InvalidIncomingHreflangCount,
                          COALESCE(ins.HreflangFoundInPage, 0) AS HreflangFoundInPage,
                          COALESCE(ins.HreflangFoundInHttpHeader, 0) AS HreflangFoundInHttpHeader,
                          COALESCE(ins.HreflangFoundInSitemap, 0) AS HreflangFoundInSitemap,

                          COALESCE(st.OutgoingBrokenHreflangCount, 0) AS OutgoingBrokenHreflangCount,
                          COALESCE(st.OutgoingRedirectHreflangCount, 0) AS OutgoingRedirectHreflangCount,
                          COALESCE(st.HasCanonicalOutgoingHreflang, 0) AS HasCanonicalOutgoingHreflang,
                          COALESCE(st.HasDisallowedOutgoingHreflang, 0) AS HasDisallowedOutgoingHreflang,
                          COALESCE(st.HasNoindexedOutgoingHreflang, 0) AS HasNoindexedOutgoingHreflang,

                          /* placeholders to be filled from C# self-ref logic */
                          NULL AS Hreflang,
                          NULL AS ValidHreflang,
                          NULL AS HreflangRegion,
                          NULL AS HreflangCountryCode,
                          NULL AS HreflangLanguageCode,
                          NULL AS HreflangLanguage,
                          NULL AS SelfReferenceHreflangIncluded,
                          NULL AS HreflangAndHtmlLanguageMismatch,
                          0    AS ContainsDuplicateIncomingHreflangAnnotations,

                          CASE
                            WHEN recip.OutgoingCount IS NULL OR recip.OutgoingCount = 0 THEN @RecipMissing
                            WHEN recip.RecipCount = 0                                     THEN @RecipMissing
                            WHEN recip.RecipCount = recip.OutgoingCount                    THEN @RecipAll
                            ELSE @RecipSome
                          END AS HreflangReciprocalStatus,

                          CASE WHEN COALESCE(ins.IncomingHreflangCount,0) > 0
                                 OR COALESCE(out.OutgoingHreflangCount,0) > 0 THEN 1 ELSE 0 END AS HasIncomingOrOutgoingHreflang
                        FROM temp.tmp_urls u
                        LEFT JOIN temp.tmp_out       out   ON out.UrlHash   = u.UrlHash
                        LEFT JOIN temp.tmp_out_status st   ON st.UrlHash    = u.UrlHash
                        LEFT JOIN temp.tmp_in        ins   ON ins.UrlHash   = u.UrlHash
                        LEFT JOIN temp.tmp_recip     recip ON recip.UrlHash = u.UrlHash;",
                    new { RecipAll = (int)HreflangReciprocalStatus.AllReciprocate, RecipSome = (int)HreflangReciprocalStatus.SomeReciprocate, RecipMissing = (int)HreflangReciprocalStatus.Missing },
                    transaction: tx);

                // Identify canonicalised URLs in this chunk
                conn.Execute("DROP TABLE IF EXISTS temp.tmp_canon;", transaction: tx);
                // Internal pages canonicalised to another URL are collected here. Their language
                // and outgoing figures are blanked after the self-reference step.
                conn.Execute(@"
                        CREATE TEMP TABLE temp.tmp_canon AS
                        SELECT u.Id
                        FROM temp.tmp_urls u
                        JOIN UrlResource ur ON ur.Id = u.Id
                        WHERE ur.UrlType = @Internal
                          AND ur.IndexableStatus IN @CanonStatuses;",
                    new { Internal, CanonStatuses = canonicalizedStatuses }, tx);

                // ---- C#-side self-ref computation ----
                // Load HtmlLanguage for this chunk
                var htmlLangByUrl = conn.Query<(long Id, string HtmlLanguage)>(@"
                        SELECT ur.Id, ur.HtmlLanguage
                        FROM UrlResource ur
                        JOIN temp.tmp_urls u ON u.Id = ur.Id;",
                    transaction: tx).ToDictionary(k => k.Id, v => v.HtmlLanguage);

                // Load self-referencing annotations (target == parent)
                var selfRefRows = conn.Query<(long Id, string H)>(@"
                        SELECT u.Id, UPPER(ha.UrlHreflang) AS H
                        FROM HreflangAnnotation ha
                        JOIN temp.tmp_urls u ON u.UrlHash = ha.ParentUrlHash
                        WHERE ha.UrlHash = ha.ParentUrlHash;",
                    transaction: tx);

                // Load all non x-default incoming tokens for this chunk
                var allNonDefaultRows = conn.Query<(long Id, string H)>(@"
                        SELECT u.Id, UPPER(ha.UrlHreflang) AS H
                        FROM HreflangAnnotation ha
                        JOIN temp.tmp_urls u ON u.UrlHash = ha.UrlHash
                        WHERE UPPER(ha.UrlHreflang) <> 'X-DEFAULT';",
                    transaction: tx);

                // Maps each chunk Id to the distinct uppercase non-x-default tokens that other
                // pages use to point at it. An Id whose only tokens are empty still gets an empty
                // set, which is why the Count check below is needed.
                var distinctTokensById = new Dictionary<long, HashSet<string>>();
                foreach (var r in allNonDefaultRows)
                {
                    if (!distinctTokensById.TryGetValue(r.Id, out var set))
                    {
                        distinctTokensById[r.Id] = set = new HashSet<string>(StringComparer.Ordinal);
                    }
                    if (!string.IsNullOrEmpty(r.H))
                    {
                        set.Add(r.H);
                    }
                }

                // Only pages with at least one self-referencing annotation get an entry. Their
                // tokens drop blanks and x-default and are de-duplicated, and they keep the order
                // in which the query returned the rows. A page whose only self-references are
                // x-default ends up with an empty array, and ComputeSelfRef turns that into
                // all-null fields.
                var tokensByIdArrays = selfRefRows
                    .GroupBy(r => r.Id)
                    .ToDictionary(g => g.Key, g => g.Select(x => x.H).Where(h => !string.IsNullOrWhiteSpace(h) && !h.Equals("X-DEFAULT", StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.Ordinal).ToArray());

                // Cache validation results by token
                var validatorCache = new Dictionary<string, HreflangValidatorResults>(StringComparer.Ordinal);

                // Prepare a temp table to insert C# self-ref results in chunk
                conn.Execute(@"DROP TABLE IF EXISTS temp.tmp_selfref;", transaction: tx);
                conn.Execute(@"
                        CREATE TEMP TABLE temp.tmp_selfref (
                            Id INTEGER PRIMARY KEY,
                            Hreflang TEXT,
                            ValidHreflang INTEGER,
                            HreflangRegion TEXT,
                            HreflangCountryCode TEXT,
                            HreflangLanguageCode TEXT,
                            HreflangLanguage TEXT,
                            SelfReferenceHreflangIncluded INTEGER,
                            HreflangAndHtmlLanguageMismatch INTEGER,
                            ContainsDuplicateIncomingHreflangAnnotations INTEGER
                        ) WITHOUT ROWID;",
                    transaction: tx);

                // Rows are collected and flushed 500 at a time. Dapper runs the INSERT once per
                // element of the list inside tx, and the list stays bounded however large the
                // chunk is.
                var batch = new List<object>(500);
                foreach (var kvp in tokensByIdArrays)
                {
                    // Checked per page as well as per chunk. A cancellation in the middle of this
                    // loop exits the lambda before tx.Commit.
                    ThrowIfCancellationRequested();

                    long id = kvp.Key;
                    string[] tokens = kvp.Value;

                    // A page missing from the dictionary, or with a null HtmlLanguage, gets null.
                    // ComputeSelfRef then reports no language mismatch.
                    string htmlLang = htmlLangByUrl.TryGetValue(id, out var hl) ? hl : null;

                    var computed = ComputeSelfRef(tokens, htmlLang, validatorCache);

                    // Set only when the page resolves to a concrete hreflang and other pages reach
                    // it with some different token. Example: self-reference "EN-GB" and incoming
                    // {"EN-GB","FR-FR"} give 1. For the paired form "EN / EN-GB", no single token
                    // equals the combined text, so any non-empty incoming set gives 1.
                    int containsDupIn = 0;
                    if (!string.IsNullOrEmpty(computed.Hreflang) && !string.Equals(computed.Hreflang, "Multiple", StringComparison.OrdinalIgnoreCase))
                    {
                        if (distinctTokensById.TryGetValue(id, out var setAll))
                        {
                            if (setAll.Count > 0 && setAll.Any(h => !h.Equals(computed.Hreflang, StringComparison.OrdinalIgnoreCase)))
                            {
                                containsDupIn = 1;
                            }
                        }
                    }

                    // The nullable bools become 1, 0 or NULL so that the INTEGER columns keep the
                    // "not computed" state apart from false.
                    batch.Add(new
                    {
                        Id = id,
                        Hreflang = computed.Hreflang,
                        ValidHreflang = computed.ValidHreflang.HasValue ? (computed.ValidHreflang.Value ? 1 : 0) : (int?)null,
                        HreflangRegion = computed.HreflangRegion,
                        HreflangCountryCode = computed.HreflangCountryCode,
                        HreflangLanguageCode = computed.HreflangLanguageCode,
                        HreflangLanguage = computed.HreflangLanguage,
                        SelfReferenceHreflangIncluded = computed.SelfReferenceHreflangIncluded.HasValue ? (computed.SelfReferenceHreflangIncluded.Value ? 1 : 0) : (int?)null,
                        HreflangAndHtmlLanguageMismatch = computed.HreflangAndHtmlLanguageMismatch.HasValue ? (computed.HreflangAndHtmlLanguageMismatch.Value ? 1 : 0) : (int?)null,
                        ContainsDuplicateIncomingHreflangAnnotations = containsDupIn
                    });

                    // Flushes when the batch reaches 500, so each INSERT call handles at most 500
                    // rows.
                    if (batch.Count >= 500)
                    {
                        conn.Execute(@"
                                INSERT INTO temp.tmp_selfref (Id, Hreflang, ValidHreflang, HreflangRegion, HreflangCountryCode, HreflangLanguageCode, HreflangLanguage, SelfReferenceHreflangIncluded, HreflangAndHtmlLanguageMismatch, ContainsDuplicateIncomingHreflangAnnotations)
                                VALUES (@Id, @Hreflang, @ValidHreflang, @HreflangRegion, @HreflangCountryCode, @HreflangLanguageCode, @HreflangLanguage, @SelfReferenceHreflangIncluded, @HreflangAndHtmlLanguageMismatch, @ContainsDuplicateIncomingHreflangAnnotations);",
                            batch, tx);
                        batch.Clear();
                    }
                }

                // Writes any remainder below 500 left after the loop.
                if (batch.Count > 0)
                {
                    conn.Execute(@"
                            INSERT INTO temp.tmp_selfref (Id, Hreflang, ValidHreflang, HreflangRegion, HreflangCountryCode, HreflangLanguageCode, HreflangLanguage, SelfReferenceHreflangIncluded, HreflangAndHtmlLanguageMismatch, ContainsDuplicateIncomingHreflangAnnotations)
                            VALUES (@Id, @Hreflang, @ValidHreflang, @HreflangRegion, @HreflangCountryCode, @HreflangLanguageCode, @HreflangLanguage, @SelfReferenceHreflangIncluded, @HreflangAndHtmlLanguageMismatch, @ContainsDuplicateIncomingHreflangAnnotations);",
                        batch, tx);
                    // Clears the batch after the remainder is written.
                    batch.Clear();
                }

                // Copy self-ref computed data into tmp_results (only columns we compute in C#)
                conn.Execute(@"
                        UPDATE temp.tmp_results
                        SET Hreflang = s.Hreflang,
                            ValidHreflang = s.ValidHreflang,
                            HreflangRegion = s.HreflangRegion,
                            HreflangCountryCode = s.HreflangCountryCode,
                            HreflangLanguageCode = s.HreflangLanguageCode,
                            HreflangLanguage = s.HreflangLanguage,
                            SelfReferenceHreflangIncluded = s.SelfReferenceHreflangIncluded,
                            HreflangAndHtmlLanguageMismatch = s.HreflangAndHtmlLanguageMismatch,
                            ContainsDuplicateIncomingHreflangAnnotations = s.ContainsDuplicateIncomingHreflangAnnotations
                        FROM temp.tmp_selfref s
                        WHERE temp.tmp_results.Id = s.Id;",
                    transaction: tx);

                // Apply canonicalised zeroing after self-ref assignment to ensure override rules still hold
                conn.Execute(@"
                        UPDATE temp.tmp_results
                        SET Hreflang = NULL,
                            ValidHreflang = NULL,
                            HreflangRegion = NULL,
                            HreflangCountryCode = NULL,
                            HreflangLanguageCode = NULL,
                            HreflangLanguage = NULL,
                            SelfReferenceHreflangIncluded = NULL,
                            HreflangAndHtmlLanguageMismatch = NULL,
                            IsDefaultHreflang = 0,
                            OutgoingHreflangCount = 0,
                            OutgoingUniqueHreflangCount = 0,
                            InvalidOutgoingHreflangCount = 0
                        WHERE Id IN (SELECT Id FROM temp.tmp_canon);",
                    transaction: tx);

                // Apply final chunk update to UrlResource, now self-ref aggregates are populated
                conn.Execute(@"
                        UPDATE UrlResource
                        SET
                          ValidHreflang = r.ValidHreflang,
                          ContainsDuplicateOutgoingHreflangAnnotations = r.ContainsDuplicateOutgoingHreflangAnnotations,
                          ContainsDuplicateIncomingHreflangAnnotations = r.ContainsDuplicateIncomingHreflangAnnotations,
                          IncomingUniqueHreflangCount = r.IncomingUniqueHreflangCount,
                          OutgoingUniqueHreflangCount = r.OutgoingUniqueHreflangCount,
                          HasIncomingOrOutgoingHreflang = r.HasIncomingOrOutgoingHreflang,
                          HasNoindexedOutgoingHreflang = r.HasNoindexedOutgoingHreflang,
                          HasDisallowedOutgoingHreflang = r.HasDisallowedOutgoingHreflang,
                          HasCanonicalOutgoingHreflang = r.HasCanonicalOutgoingHreflang,
                          OutgoingRedirectHreflangCount = r.OutgoingRedirectHreflangCount,
                          OutgoingBrokenHreflangCount = r.OutgoingBrokenHreflangCount,
                          HreflangRegion = r.HreflangRegion,
                          HreflangCountryCode = r.HreflangCountryCode,
                          HreflangLanguageCode = r.HreflangLanguageCode,
                          HreflangLanguage = r.HreflangLanguage,
                          IncomingHreflangCount = r.IncomingHreflangCount,
                          Hreflang = r.Hreflang,
                          OutgoingHreflangCount = r.OutgoingHreflangCount,
                          InvalidOutgoingHreflangCount = r.InvalidOutgoingHreflangCount,
                          ValidOutgoingHreflangCount = r.OutgoingHreflangCount - r.InvalidOutgoingHreflangCount,
                          IsDefaultHreflang = r.IsDefaultHreflang,
                          ContainsRelativeHreflangUrls = r.ContainsRelativeHreflangUrls,
                          SelfReferenceHreflangIncluded = r.SelfReferenceHreflangIncluded,
                          HreflangAndHtmlLanguageMismatch = r.HreflangAndHtmlLanguageMismatch,
                          HreflangReciprocalStatus = r.HreflangReciprocalStatus,
                          HreflangFoundInPage = r.HreflangFoundInPage,
                          HreflangFoundInHttpHeader = r.HreflangFoundInHttpHeader,
                          HreflangFoundInSitemap = r.HreflangFoundInSitemap,
                          MultipleIncomingHreflangAnnotationTypes =
                            CASE WHEN (COALESCE(r.HreflangFoundInPage,0) + COALESCE(r.HreflangFoundInHttpHeader,0) + COALESCE(r.HreflangFoundInSitemap,0)) >= 2 THEN 1 ELSE 0 END
                        FROM temp.tmp_results r
                        WHERE UrlResource.Id = r.Id;",
                    transaction: tx);

                // Commits the chunk. Only after this do the chunk's UrlResource updates become
                // visible.
                tx.Commit();
            });

            // Reached after a lambda that found no rows. It ends paging before the counters or
            // checkpoint run again.
            if (rowsInChunk == 0)
            {
                break;
            }

            // Counts the rows copied into tmp_urls, whether or not any annotations touched them.
            processedUrls += rowsInChunk;

            // Fires only when the running total is an exact multiple of 50,000. With chunks of
            // 50,000, 50,000 and 12,000, messages go out at 50,000 and 100,000. The 112,000 total
            // is reported only by the completion message.
            if (processedUrls > 0 && processedUrls % 50_000 == 0)
            {
                SendMessage($"Updated Hreflang information for {processedUrls} URLs", processedUrls, totalUrls);
            }

            // Runs in its own Query after the commit. In SQLite, TRUNCATE checkpoints the WAL and
            // resets its file to zero length, which keeps the log from growing across many chunks.
            Query(databaseSession, (conn, _) => { conn.Execute("PRAGMA wal_checkpoint(TRUNCATE);"); });
        }

        // Reports totalUrls from the first count, while processedUrls carries the number of rows
        // the chunks actually covered.
        SendMessage($"Completed updating Hreflang information for {totalUrls} URLs", processedUrls, totalUrls);
    }

    /// <summary>
    /// Holds the language fields derived for one page. Each nullable bool separates "not
    /// determined" (null) from a real false, and that difference survives as NULL in the database.
    /// </summary>
    private sealed class SelfRefComputed
    {
        public string? Hreflang { get; init; }
        public bool? ValidHreflang { get; init; }
        public string? HreflangRegion { get; init; }
        public string? HreflangCountryCode { get; init; }
        public string? HreflangLanguageCode { get; init; }
        public string? HreflangLanguage { get; init; }
        public bool? SelfReferenceHreflangIncluded { get; init; }
        public bool? HreflangAndHtmlLanguageMismatch { get; init; }
    }

    /// <summary>
    /// Tokens must already be uppercased, distinct and free of x-default. The cases are tried in
    /// order: no tokens, one token, a bare language paired with a regional variant, then tokens
    /// that all share the first token's language prefix. Anything else resolves to "Multiple". The
    /// mismatch test is a case-insensitive whole-string comparison, so token "EN" against
    /// HtmlLanguage "en-GB" counts as a mismatch.
    /// </summary>
    private static SelfRefComputed ComputeSelfRef(string[] tokensUpper, string? htmlLanguage, Dictionary<string, HreflangValidatorResults> cache)
    {
        // No self-reference tokens: every field stays null, including
        // SelfReferenceHreflangIncluded.
        if (tokensUpper == null || tokensUpper.Length == 0)
        {
            return new SelfRefComputed
            {
                Hreflang = null,
                ValidHreflang = default(bool?),
                HreflangRegion = null,
                HreflangCountryCode = null,
                HreflangLanguageCode = null,
                HreflangLanguage = null,
                SelfReferenceHreflangIncluded = default(bool?),
                HreflangAndHtmlLanguageMismatch = default(bool?)
            };
        }

        // A single self-reference is reported as is, with the validator's details. Example:
        // "DE-AT" with HtmlLanguage "de-at" gives no mismatch.
        if (tokensUpper.Length == 1)
        {
            string lang = tokensUpper[0];
            var res = ValidateCached(lang, cache);
            return new SelfRefComputed
            {
                Hreflang = lang,
                ValidHreflang = res.Valid,
                HreflangRegion = res.Region,
                HreflangCountryCode = res.RegionCode,
                HreflangLanguageCode = res.LanguageCode,
                HreflangLanguage = res.Language,
                SelfReferenceHreflangIncluded = true,
                HreflangAndHtmlLanguageMismatch = !string.IsNullOrEmpty(htmlLanguage) && !lang.Equals(htmlLanguage, StringComparison.OrdinalIgnoreCase)
            };
        }

        // Handles a pair such as "EN" and "EN-GB". A token counts as having a region when it
        // contains '-' after its first character.
        if (tokensUpper.Length == 2)
        {
            string? noRegion = tokensUpper.FirstOrDefault(h => h.IndexOf('-') < 0);
            string? withRegion = tokensUpper.FirstOrDefault(h => h.IndexOf('-') > 0);
            if (noRegion != null && withRegion != null)
            {
                var nr = ValidateCached(noRegion, cache);
                var wr = ValidateCached(withRegion, cache);

                // The pair is combined only when the validator gives both the same Language, with
                // no Region for the bare token and a Region for the other. The regional token then
                // supplies every detail and is the one compared with HtmlLanguage.
                if (nr != null && wr != null && string.Equals(nr.Language, wr.Language, StringComparison.Ordinal) && nr.Region == null && wr.Region != null)
                {
                    return new SelfRefComputed
                    {
                        Hreflang = noRegion + " / " + withRegion,
                        ValidHreflang = wr.Valid,
                        HreflangRegion = wr.Region,
                        HreflangCountryCode = wr.RegionCode,
                        HreflangLanguageCode = wr.LanguageCode,
                        HreflangLanguage = wr.Language,
                        SelfReferenceHreflangIncluded = true,
                        HreflangAndHtmlLanguageMismatch = !string.IsNullOrEmpty(htmlLanguage) && !withRegion.Equals(htmlLanguage, StringComparison.OrdinalIgnoreCase)
                    };
                }
            }
        }

        // General: single-language (multiple regions) fallback
        {
            // Fallback for several regions of one language. The prefix is the first token's text
            // before its first '-'. {"EN-GB","EN-US"} has prefix "EN", every token matches it, and
            // the result is "EN-GB". {"EN-GB","FR-FR"} fails the test.
            string first = tokensUpper[0];
            if (!string.IsNullOrEmpty(first))
            {
                string firstLangCode = first.Split('-')[0];
                // A token must equal the prefix exactly or start with prefix plus '-'. This keeps
                // "ENX" from matching prefix "EN".
                if (tokensUpper.All(h => string.IsNullOrEmpty(h) || h.StartsWith(firstLangCode + "-", StringComparison.OrdinalIgnoreCase) || h.Equals(firstLangCode, StringComparison.OrdinalIgnoreCase)))
                {
                    var res = ValidateCached(first, cache);
                    return new SelfRefComputed
                    {
                        Hreflang = first,
                        ValidHreflang = res.Valid,
                        HreflangRegion = res.Region,
                        HreflangCountryCode = res.RegionCode,
                        HreflangLanguageCode = res.LanguageCode,
                        HreflangLanguage = res.Language,
                        SelfReferenceHreflangIncluded = true,
                        HreflangAndHtmlLanguageMismatch = !string.IsNullOrEmpty(htmlLanguage) && !first.Equals(htmlLanguage, StringComparison.OrdinalIgnoreCase)
                    };
                }
            }
        }

        // Mixed languages give the label "Multiple" with ValidHreflang false. No language details
        // are set, and the mismatch test is left undetermined.
        return new SelfRefComputed
        {
            Hreflang = "Multiple",
            ValidHreflang = false,
            HreflangRegion = null,
            HreflangCountryCode = null,
            HreflangLanguageCode = null,
            HreflangLanguage = null,
            SelfReferenceHreflangIncluded = true,
            HreflangAndHtmlLanguageMismatch = default(bool?)
        };
    }

    /// <summary>
    /// Memoises HreflangValidator.Validate by uppercase token. The cache is created once per chunk,
    /// so each distinct token is validated at most once within a chunk.
    /// </summary>
    private static HreflangValidatorResults ValidateCached(string tokenUpper, Dictionary<string, HreflangValidatorResults> cache)
    {
        if (!cache.TryGetValue(tokenUpper, out var res))
        {
            res = HreflangValidator.Validate(tokenUpper);
            cache[tokenUpper] = res;
        }
        return res;
    }
}
