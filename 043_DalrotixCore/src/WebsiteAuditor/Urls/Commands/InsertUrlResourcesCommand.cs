/*
 * Writes one batch of crawled URL resources and their child rows to a SQLite database inside the
 * caller's transaction. Execute first removes the batch's hashes from the crawl queue and bulk
 * inserts the UrlResource rows sorted by depth. It then walks each resource, inserts its links,
 * resources, annotations, schema data, captures, HTML and spelling rows through the InsertRows and
 * ExecuteCommand helpers, and clears the resource. After all rows are in, Link crawl statuses are
 * synced from the stored UrlResources, or link stats from the in-memory scheduler are written
 * instead. The static InsertObserved callback and the static plan cache are shared by every
 * instance.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Dapper;
using Microsoft.Data.Sqlite;
using Serilog;
using Dalrotix.Analysers.SpellChecker;
using Dalrotix.Analysers.StructuredData;
using Dalrotix.Common.Data;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Common.Logging;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.ContentExtraction;
using Dalrotix.Core.ContentSearch;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Reports;
using Dalrotix.Core.SpellCheck;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.Wappalyzer;
using Dalrotix.Core.WebsiteAuditor.Cookies;
using Dalrotix.Core.WebsiteAuditor.HtmlData;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.International;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Links.Caching;
using Dalrotix.Core.WebsiteAuditor.Resources;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.WebsiteAuditor.Urls.Commands
{
    /// <summary>
    /// Holds one batch of URL resources and the crawl settings that decide which tables Execute
    /// writes. Failures that are not rethrown go to the enriched logger, throttled by the
    /// repeated-event log.
    /// </summary>
    public sealed class InsertUrlResourcesCommand : DatabaseCommandBase
    {
        // need to share the table insert observer, since inserting using this essentially happens per URL
        internal static Action<string, int, long, long> InsertObserved { get; set; }

        /// <summary>
        /// Process-wide shared pool; Rent may hand back an array longer than requested, which is
        /// why Execute slices it to the batch count.
        /// </summary>
        private readonly ArrayPool<long> _longPool = ArrayPool<long>.Shared;

        // INSERT SQL for the single-row Html and screen capture inserts.
        private static readonly string _htmlInsertSql = SqliteSqlBuilder.Insert<HtmlData.Html>();
        /// <summary>
        /// Both statements are built once per process from the model types and reused for every
        /// row; the screen-capture one is still checked for emptiness before use.
        /// </summary>
        private static readonly string _chromeScreenCapturesInsertSql = SqliteSqlBuilder.Insert<ChromeScreenCaptures>();

        /// <summary>
        /// These templates serve both as log message templates and as keys for the repeated-event
        /// log, so every failure of one kind shares one throttle.
        /// </summary>
        private const string InsertUrlResourceFailedTemplate = "Exception thrown trying to insert url resource {Url}";
        private const string InsertTableFailedTemplate = "Error inserting {Table}";
        private const string ReadLastLinkRowIdFailedTemplate = "Error reading the last Link rowid for a batch of {UrlResourceCount} url resources";

        private readonly List<UrlResource> _urlResources;

        /// <summary>
        /// Removes the batch's URLs from the crawl queue; it runs only when links are not cached in
        /// memory.
        /// </summary>
        private static readonly string DeleteQueuedPageToCrawl = @"DELETE FROM QueuedPageToCrawl WHERE UriHash IN @UrlHashes";

        /// <summary>
        /// For every Link whose target is one of this batch's URLs, copies that UrlResource's
        /// CrawlStatus, with 0 standing in for a NULL status; it relies on SQLite's UPDATE ... FROM
        /// join.
        /// </summary>
        internal static readonly string UpdateLinkCrawlStatus = @"UPDATE Link
SET CrawlStatus = COALESCE(UrlResource.CrawlStatus, 0)
FROM UrlResource
WHERE Link.HrefHash = UrlResource.UrlHash
AND UrlResource.UrlHash IN @UrlHashes";

        // The last Link rowid is read before the batch's link inserts, so that links added by the batch
        // (rowid > @LastLinkRowId) can take the CrawlStatus of a matching UrlResource afterwards.
        // Under in-memory caching there is no Link table to query, so this is skipped.
        internal const string SelectLastLinkRowId = "SELECT IFNULL(MAX(rowid), 0) FROM Link";

        /// <summary>
        /// Touches only rows added after the recorded rowid, and SelectLastLinkRowId gives 0 for an
        /// empty table, so then every row counts as new. Each row takes the CrawlStatus of the
        /// newest UrlResource (highest Id) with the same hash; when none matches, IFNULL writes
        /// back the link's own status. Example: rowids up to 500 exist before the batch and links
        /// 501 to 530 are added, so only those 30 rows are considered.
        /// </summary>
        internal const string UpdateNewLinkCrawlStatus = @"UPDATE Link
SET CrawlStatus = IFNULL(
    (SELECT u.CrawlStatus FROM UrlResource u WHERE u.UrlHash = Link.HrefHash ORDER BY u.Id DESC LIMIT 1),
    Link.CrawlStatus
)
WHERE Link.rowid > @LastLinkRowId";

        private readonly WebsiteAuditCrawlSettings _settings;
        private readonly bool _performanceInsightsEnabled;
        private readonly ILinkScheduler _linkScheduler;
        private readonly ILogger _logger;
        private readonly RepeatedEventLog _repeatedEvents;
        /// <summary>
        /// True when the scheduler is the in-memory one; then the queue delete and Link table
        /// updates are skipped and link stats come from the scheduler instead.
        /// </summary>
        private readonly bool _usingInMemoryCaching;

        /// <summary>
        /// When set, a failed UrlResource bulk insert or any exception escaping the batch is
        /// rethrown to the caller; child-table inserts, single-row commands and the rowid read
        /// still only log their failures.
        /// </summary>
        public bool ThrowOnUrlResourceInsertFailure { get; init; }

        // Static cache for the prepared UrlResource insert plan, keyed by the audit-type scope set joined into a string.
        private static readonly ConcurrentDictionary<string, PreparedInsertPlan<UrlResource>> UrlResourcePlans =
            new(StringComparer.Ordinal);

        /// <summary>
        /// Scopes come from the settings and the performance-insights flag, and joining them gives
        /// the cache key, e.g. scopes A and B give "A,B". A property is included when it has no
        /// AuditTypeScopeAttribute (the null falls through to true) or its attribute reports being
        /// in scope. Under a race GetOrAdd may build a plan more than once, but only one is kept.
        /// </summary>
        internal static PreparedInsertPlan<UrlResource> UrlResourcePlanFor(WebsiteAuditCrawlSettings settings, bool performanceInsightsEnabled)
        {
            var scopes = DataBuilder.AuditTypeScopes<UrlResource>(settings, performanceInsightsEnabled);
            var key = string.Join(",", scopes);
            return UrlResourcePlans.GetOrAdd(key, _ => PreparedInsertPlan<UrlResource>.Create(nameof(UrlResource), false, property => property.GetCustomAttribute<AuditTypeScopeAttribute>(true)?.IsInScope(scopes) ?? true));
        }

        /// <summary>
        /// Dapper type maps are process-wide, so this mapping holds for every Dapper call once this
        /// class is first touched.
        /// </summary>
        static InsertUrlResourcesCommand()
        {
            SqlMapper.AddTypeMap(typeof(string), DbType.String);
        }

        public InsertUrlResourcesCommand(
            WebsiteAuditCrawl websiteAuditCrawl,
            List<UrlResource> urlResources,
            ILinkScheduler linkScheduler,
            ILogger logger,
            RepeatedEventLog repeatedEvents = null)
        {
            _urlResources = urlResources;
            _settings = websiteAuditCrawl.Settings;
            _performanceInsightsEnabled = websiteAuditCrawl.PerformanceInsightsEnabled;
            _linkScheduler = linkScheduler;
            // Every entry from this logger carries the class and the crawl id.
            _logger = logger.ForContext(GetType()).ForContext("WebsiteAuditCrawlId", websiteAuditCrawl.Id);
            _repeatedEvents = repeatedEvents ?? RepeatedEventLog.None;

            // In-memory mode is detected from the scheduler's concrete type alone.
            _usingInMemoryCaching = linkScheduler is LinkSchedulerInMemory;
        }

        public override void Execute(IDbConnection conn, IDbTransaction trans)
        {
            // An empty or missing batch writes nothing, not even the queue delete.
            if (_urlResources == null || _urlResources.Count == 0)
            {
                return;
            }

            // The prepared inserts need the SQLite types; any other provider makes the call return
            // without writing anything.
            if (conn is not SqliteConnection connection || trans is not SqliteTransaction transaction)
            {
                return;
            }

            ValueStopwatch.StartNew();

            // Rent one hash buffer (elements beyond the batch count are stale pool residue and never read).
            // Returned in the finally.
            long[] hashBuffer = null;
            // One prepared-statement session serves every InsertRows call in this batch and is
            // disposed when Execute returns, after the finally block.
            using var session = new PreparedInsertSession(connection);
            try
            {
                int hashCount = _urlResources.Count;
                hashBuffer = _longPool.Rent(hashCount);
                for (int i = 0; i < hashCount; i++)
                {
                    hashBuffer[i] = _urlResources[i].UrlHash;
                }

                Span<long> bulkHashes = hashBuffer.AsSpan(0, hashCount);

                // This list is also the parameter for the later Link status update, so the queue
                // delete and that update cover the same URLs.
                var hashesToDelete = new List<long>(hashCount);
                foreach (var h in bulkHashes)
                {
                    hashesToDelete.Add(h);
                }

                if (!_usingInMemoryCaching)
                {
                    // Dapper expands the `List<long>` `@UrlHashes` argument into one parameter per hash.
                    connection.Execute(DeleteQueuedPageToCrawl, new { UrlHashes = hashesToDelete }, transaction);
                }

                // Sort by Depth ascending before the prepared UrlResource insert.
                var sortedUrlResources = new List<UrlResource>(_urlResources);
                // Ties return 0 and List.Sort is not stable, so resources of equal depth may be
                // written in any order. Only this copy is sorted; the per-item loop below walks
                // the original list.
                sortedUrlResources.Sort((a, b) =>
                {
                    if (a.Depth < b.Depth)
                    {
                        return -1;
                    }
                    return b.Depth < a.Depth ? 1 : 0;
                });
                try
                {
                    InsertRows(
                        "UrlResources",
                        sortedUrlResources,
                        session,
                        UrlResourcePlanFor(_settings, _performanceInsightsEnabled));
                }
                catch (Exception ex)
                {
                    // With the flag off, a failed bulk insert is logged and the child rows are
                    // still written.
                    if (ThrowOnUrlResourceInsertFailure)
                    {
                        throw;
                    }
                    _logger.Error(ex, "Exception thrown trying to bulk insert url resources {UrlResourceCount}", _urlResources.Count);
                }

                var storesHtml = _settings.StoresHtmlRows();

                // Reusable scratch lists for the inserts below; each is cleared before use for a URL resource.
                var spellingBatch = new List<Dalrotix.Core.SpellCheck.Spelling>(64);
                var schemaObjects = new List<StructuredDataObject>(64);
                var schemaProperties = new List<StructuredDataProperty>(128);
                var schemaUnique = new HashSet<string>(StringComparer.Ordinal);   // one set, Clear()ed per UrlResource

                // Read before any Link row of this batch is inserted so the later update can pick
                // out just the new rows; null when link analysis is off, links live in memory, or
                // the read fails.
                long? lastLinkRowId = _settings.DoLinkAnalysis && !_usingInMemoryCaching
                    ? ReadLastLinkRowId(connection, transaction)
                    : default;

                foreach (var item in _urlResources)
                {
                    // Skip insert of external and internal resources to reduce db size
                    if (item.UrlType == UrlType.ExternalResource
                        || item.UrlType == UrlType.InternalResource)
                    {
                        // Cleared here too, since continue skips the Clear at the end of the loop;
                        // no child rows are written for these.
                        item?.Clear();
                        continue;
                    }

                    // A failure anywhere in one resource's writes is logged and the loop moves on
                    // to the next resource.
                    try
                    {
                        if (_settings.DoLinkAnalysis)
                        {
                            if (item.Links.Count > 0)
                            {
                                // In compressed mode Links gets only the Insert-flagged links,
                                // while UrlResourceLinks records every link that has both a text
                                // hash and a parent hash. Example: three links, one flagged, two
                                // carrying both hashes, give one Links row and two
                                // UrlResourceLinks rows.
                                if (_settings.DoCompressedLinkAnalysis)
                                {
                                    // Only links flagged for insert are written to the Link table.
                                    IList<Link> linksToInsert = item.Links;
                                    var trimmed = new List<Link>(linksToInsert.Count);
                                    for (int i = 0; i < linksToInsert.Count; i++)
                                    {
                                        if (linksToInsert[i].Insert)
                                        {
                                            trimmed.Add(linksToInsert[i]);
                                        }
                                    }
                                    // An empty trimmed list is fine; the per-resource InsertRows
                                    // returns before touching the database or the observer.
                                    InsertRows(item, "Links", trimmed, session);

                                    var urlResourceLinks = new List<UrlResourceLink>(linksToInsert.Count);
                                    for (int i = 0; i < linksToInsert.Count; i++)
                                    {
                                        var link = linksToInsert[i];
                                        if (link.HtmlNodeUrlTextHash.HasValue && link.ParentUrlHash.HasValue)
                                        {
                                            urlResourceLinks.Add(new UrlResourceLink
                                            {
                                                HtmlNodeUrlTextHash = link.HtmlNodeUrlTextHash.Value,
                                                HrefHash = link.HrefHash,
                                                ParentUrlHash = link.ParentUrlHash.Value
                                            });
                                        }
                                    }
                                    InsertRows(item, "UrlResourceLinks", urlResourceLinks, session);
                                }
                                else
                                {
                                    // Without compression every link of the resource is written,
                                    // with no UrlResourceLinks rows.
                                    InsertRows(item, "Links", item.Links, session);
                                }
                            }
                        }

                        if (item.Resources.Count > 0)
                        {
                            InsertRows(item, "Resources", item.Resources, session);
                        }
                        if (item.HreflangsAnnotations.Count > 0)
                        {
                            InsertRows(item, "HreflangAnnotations", item.HreflangsAnnotations, session);
                        }
                        if (item.CanonicalUrls.Count > 0)
                        {
                            InsertRows(item, "CanonicalUrls", item.CanonicalUrls, session);
                        }
                        if (_settings.DoFrontend && item.Cookies.Count > 0)
                        {
                            InsertRows(item, "UrlCookieInfos", item.Cookies, session);
                        }
                        if (item.ContentExtractionData.Count > 0)
                        {
                            InsertRows(item, "ContentExtractionData", item.ContentExtractionData, session, PreparedInsertPlan<ContentExtractionData>.ObjectsAsText);
                        }
                        if (item.JavaScriptSnippetResults.Count > 0)
                        {
                            InsertRows(item, "JavaScriptSnippetResult", item.JavaScriptSnippetResults, session, PreparedInsertPlan<JavaScriptSnippets.JavaScriptSnippetResult>.ObjectsAsText);
                        }
                        if (item.ContentSearchData.Count > 0)
                        {
                            InsertRows(item, "ContentSearchData", item.ContentSearchData, session);
                        }
                        if (_settings.DoSchema && item.StructuredDataObjects.HasItems())
                        {
                            // Reset the outer scratch collections (Clear keeps capacity).
                            schemaObjects.Clear();
                            schemaProperties.Clear();
                            schemaUnique.Clear();

                            foreach (var obj in item.StructuredDataObjects)
                            {
                                // Each top-level object seeds a recursive walk that also collects
                                // nested objects; the set, cleared per resource, keeps an object
                                // or property reached twice within this resource from being
                                // written twice.
                                BuildUpSchemaData(schemaUnique, obj, schemaObjects, schemaProperties);
                            }

                            InsertRows(item, "StructuredDataObject", schemaObjects, session);
                            InsertRows(item, "StructuredDataProperty", schemaProperties, session, PreparedInsertPlan<StructuredDataProperty>.ObjectsAsText);
                        }
                        // Technologies and screen captures are written only for the browser crawler
                        // type.
                        if (_settings.CrawlerType == Dalrotix.Configuration.Crawler.CrawlerType.Browser)
                        {
                            if (_settings.DoTechnologies && item.Technologies.Count > 0)
                            {
                                InsertRows(item, "Technologies", item.Technologies, session);
                            }
                            // A capture with a default UrlHash is treated as absent and not
                            // written.
                            if (_settings.DoScreenShots && item.ScreenCaptures != null && item.ScreenCaptures.UrlHash != default)
                            {
                                if (_chromeScreenCapturesInsertSql.IsNotNullOrEmpty())
                                {
                                    ExecuteCommand(item, "ScreenCaptures", _chromeScreenCapturesInsertSql, item.ScreenCaptures, connection, transaction);
                                }
                            }
                        }
                        // Html rows are written only when the settings store HTML and the row has
                        // a non-default hash.
                        if (storesHtml && item.Html != null && item.Html.UrlHash != default)
                        {
                            ExecuteCommand(item, "Html", _htmlInsertSql, item.Html, connection, transaction);
                        }
                        // Resources with no spelling errors skip the table entirely.
                        if (_settings.SpellChecker && item.SpellingResult != null && item.SpellingResult.TotalSpellingErrors > 0)
                        {
                            // Reuse the outer `spellingBatch` scratch List; the insert keeps no reference to it.
                            spellingBatch.Clear();
                            var spellingErrors = item.SpellingResult.SpellingErrors;
                            spellingBatch.EnsureCapacity(spellingErrors.Count);
                            for (int i = 0; i < spellingErrors.Count; i++)
                            {
                                SpellingMistake mistake = spellingErrors[i];
                                // Each mistake becomes one row keyed by the resource's UrlHash, so
                                // all rows of one page share that hash.
                                spellingBatch.Add(new Dalrotix.Core.SpellCheck.Spelling
                                {
                                    UrlHash = item.UrlHash,
                                    Word = mistake.Word,
                                    Suggestions = mistake.Suggestions,
                                    Count = mistake.Count,
                                    LanguageCode = mistake.LanguageCode,
                                    Location = mistake.Location
                                });
                            }

                            InsertRows(item, "SpellingErrors", spellingBatch, session);
                        }
                    }
                    catch (Exception ex)
                    {
                        // repeated per-URL failures are logged only as the repeated event log allows.
                        if (_repeatedEvents.ShouldLog(_logger, InsertUrlResourceFailedTemplate, ex))
                        {
                            _logger.Warning(ex, InsertUrlResourceFailedTemplate, item.Url);
                        }
                    }

                    // Clear runs after every resource that was not skipped, whether its writes
                    // succeeded or not.
                    item?.Clear();
                }

                // Set the crawl status of the links to match the UrlResources.
                if (_settings.DoLinkAnalysis)
                {
                    if (!_usingInMemoryCaching)
                    {
                        // Uses the same hash list as the queue delete, so only links pointing at
                        // this batch's URLs are updated.
                        ExecuteCommand(
                            "UpdateLinkIdsAndCrawlStatus",
                            UpdateLinkCrawlStatus,
                            new { UrlHashes = hashesToDelete },
                            connection,
                            transaction);

                        // Resolve CrawlStatus for the Link rows added by this batch (rowid > @LastLinkRowId).
                        if (lastLinkRowId != null)
                        {
                            // Skipped when the rowid could not be read; this batch's new links
                            // then keep the CrawlStatus they were inserted with.
                            ExecuteCommand(
                                "UpdateNewLinkCrawlStatus",
                                UpdateNewLinkCrawlStatus,
                                new { LastLinkRowId = lastLinkRowId.Value },
                                connection,
                                transaction);
                        }
                    }
                    else
                    {
                        // A result that is not a collection is materialised once with ToList so
                        // the count check and the SQL builder see the same items; a null result
                        // fails the pattern check and nothing is written.
                        var newLinksFound = _linkScheduler.GetNewLinksFound();
                        var newLinks = newLinksFound as ICollection<LinkStats> ?? newLinksFound?.ToList();
                        if (newLinks is { Count: > 0 })
                        {
                            var linkStatsBatchSql = SqlBuilder.BulkInsertLinkStats(newLinks);
                            if (linkStatsBatchSql.IsNotNullOrEmpty())
                            {
                                // The built statement carries its own values, so no parameter
                                // object is passed.
                                ExecuteCommand("LinkStats", linkStatsBatchSql, null, connection, transaction);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // With the flag off, anything escaping the steps above is logged with the batch
                // size and Execute returns normally, leaving whatever was already written inside
                // the caller's transaction.
                if (ThrowOnUrlResourceInsertFailure)
                {
                    throw;
                }
                _logger.Error(ex, "Exception thrown trying to insert url resources {UrlResourceCount}", _urlResources.Count);
            }
            finally  // returns the bulk-hash buffer
            {
                if (hashBuffer != null)
                {
                    _longPool.Return(hashBuffer);
                }
            }
        }

        /// <summary>
        /// Returns the highest Link rowid, or 0 for an empty table; on failure it logs under the
        /// repeated-event throttle and returns null.
        /// </summary>
        private long? ReadLastLinkRowId(SqliteConnection connection, SqliteTransaction transaction)
        {
            try
            {
                return connection.ExecuteScalar<long>(SelectLastLinkRowId, transaction: transaction);
            }
            catch (Exception ex)
            {
                if (_repeatedEvents.ShouldLog(_logger, ReadLastLinkRowIdFailedTemplate, ex))
                {
                    _logger.Error(ex, ReadLastLinkRowIdFailedTemplate, _urlResources.Count);
                }
                // Without the rowid the update of this batch's new links is skipped, but the crawl continues.
                return null;
            }
        }

        // Prepared model-derived INSERT for a whole table's rows; failures are logged, not thrown.
        private void InsertRows<T>(
            string typeInserting,
            IList<T> rows,
            PreparedInsertSession session,
            PreparedInsertPlan<T> plan = null)
        {
            // Used only for the UrlResource bulk insert; unlike the per-resource overload it does
            // not return early on an empty list, and it rethrows when
            // ThrowOnUrlResourceInsertFailure is set. Reading the static once means the start and
            // end measurements go to the same callback, and with no observer the allocation and
            // timestamp reads are skipped.
            var observed = InsertObserved;
            long startAlloc = observed == null ? 0 : GC.GetAllocatedBytesForCurrentThread();
            long startFrame = observed == null ? 0 : Stopwatch.GetTimestamp();

            try
            {
                PreparedInsert.InsertAll(session, rows, plan ?? PreparedInsertPlan<T>.Default);
            }
            catch (Exception ex)
            {
                if (ThrowOnUrlResourceInsertFailure)
                {
                    throw;
                }
                // Repeated per-table warnings are logged only as the repeated event log allows.
                if (_repeatedEvents.ShouldLog(_logger, InsertTableFailedTemplate, ex, typeInserting))
                {
                    _logger.Warning(ex, InsertTableFailedTemplate, typeInserting);
                }
            }

            if (observed != null)
            {
                // Reports table name, row count, bytes allocated on this thread and elapsed
                // Stopwatch ticks; it runs even when the insert failed and was only logged.
                observed(typeInserting, rows.Count, GC.GetAllocatedBytesForCurrentThread() - startAlloc, Stopwatch.GetTimestamp() - startFrame);
            }
        }

        // Prepared model-derived INSERT for the child rows of a url resource; failures are logged with the Url.
        private void InsertRows<T>(
            UrlResource urlResource,
            string typeInserting,
            IList<T> rows,
            PreparedInsertSession session,
            PreparedInsertPlan<T> plan = null)
        {
            // Empty lists return before the observer is read, so they are never reported.
            if (rows.Count == 0)
            {
                return;
            }

            var observed = InsertObserved;
            long startAlloc = observed == null ? 0 : GC.GetAllocatedBytesForCurrentThread();
            long startFrame = observed == null ? 0 : Stopwatch.GetTimestamp();

            try
            {
                PreparedInsert.InsertAll(session, rows, plan ?? PreparedInsertPlan<T>.Default);
            }
            catch (Exception ex)
            {
                // Repeated per-table failures are logged only as the repeated event log allows.
                if (_repeatedEvents.ShouldLog(_logger, InsertTableFailedTemplate, ex, typeInserting))
                {
                    // ShouldLog is given the table name but not the Url; the Url only enriches the
                    // warning that is written. This overload never rethrows, whatever the flag
                    // says.
                    _logger.ForContext("Url", urlResource.Url).Warning(ex, InsertTableFailedTemplate, typeInserting);
                }
            }

            if (observed != null)
            {
                observed(typeInserting, rows.Count, GC.GetAllocatedBytesForCurrentThread() - startAlloc, Stopwatch.GetTimestamp() - startFrame);
            }
        }

        /// <summary>
        /// Executes a single-row command for a url resource; failures are logged with the Url.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ExecuteCommand(UrlResource urlResource, string typeInserting, string sql, object param, SqliteConnection connection, SqliteTransaction transaction)
        {
            // Sends one statement with Dapper's NoCache flag, so these statements are not kept in
            // Dapper's query cache. The observer gets the SQL length in place of a row count and
            // is called whether or not the command failed; this overload never rethrows.
            var observed = InsertObserved;
            long startAlloc = observed == null ? 0 : GC.GetAllocatedBytesForCurrentThread();
            long startFrame = observed == null ? 0 : Stopwatch.GetTimestamp();

            try
            {
                connection.Execute(new CommandDefinition(sql, param, transaction: transaction, commandType: CommandType.Text, flags: CommandFlags.NoCache));
            }
            catch (Exception ex)
            {
                if (_repeatedEvents.ShouldLog(_logger, InsertTableFailedTemplate, ex, typeInserting))
                {
                    _logger.ForContext("Url", urlResource.Url).Warning(ex, InsertTableFailedTemplate, typeInserting);
                }
            }

            if (observed != null)
            {
                observed(typeInserting, sql.Length, GC.GetAllocatedBytesForCurrentThread() - startAlloc, Stopwatch.GetTimestamp() - startFrame);
            }
        }
        /// <summary>
        /// Executes a command that is not tied to a single url resource; failures are logged.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ExecuteCommand(string typeInserting, string sql, object param, IDbConnection connection, IDbTransaction transaction)
        {
            // Unlike the per-resource overload, the observer runs only after a successful command,
            // so failed commands are not reported. Exceptions are logged under the repeated-event
            // throttle and never rethrown.
            var observed = InsertObserved;
            long startAlloc = observed == null ? 0 : GC.GetAllocatedBytesForCurrentThread();
            long startFrame = observed == null ? 0 : Stopwatch.GetTimestamp();

            try
            {
                connection.Execute(new CommandDefinition(sql, param, transaction: transaction, commandType: CommandType.Text, flags: CommandFlags.NoCache));

                if (observed != null)
                {
                    observed(typeInserting, sql.Length, GC.GetAllocatedBytesForCurrentThread() - startAlloc, Stopwatch.GetTimestamp() - startFrame);
                }
            }
            catch (Exception ex)
            {
                if (_repeatedEvents.ShouldLog(_logger, InsertTableFailedTemplate, ex, typeInserting))
                {
                    _logger.Warning(ex, InsertTableFailedTemplate, typeInserting);
                }
            }
        }

        /// <summary>
        /// Depth-first walk that appends an object and its properties to the output lists, then
        /// recurses into any property holding a nested object. Objects are keyed "obj:" plus Key
        /// and properties by ObjectKey plus Key in the same set. Because an object is marked before
        /// any other check, cycles end: A with a property pointing to B, whose property points back
        /// to A, adds A, its property, B and B's property, then stops at A.
        /// </summary>
        public void BuildUpSchemaData(HashSet<string> unqiue, StructuredDataObject @object, List<StructuredDataObject> objectsToInsert, List<StructuredDataProperty> propertiesToInsert)
        {
            if (!unqiue.Add($"obj:{@object.Key}"))
            {
                // Already seen this object or property so skip it
                return;
            }

            // The stub's key stays in the set even though it is skipped, so a later reference to
            // the same object is skipped too.
            if (!_settings.DoSaveThingReferenceStubs)
            {
                // The only property is @id (a link to a Thing with no schema info), so skip it.
                if (string.Equals(@object.SchemaType, "Thing", StringComparison.Ordinal)
                    && !@object.IsGraph
                    && @object.PropertyCount == 1
                    && string.Equals(@object.Properties[0].Name, "@id", StringComparison.Ordinal))
                {
                    return;
                }
            }

            objectsToInsert.Add(@object);

            foreach (var property in @object.Properties)
            {
                // Property keys are joined without a separator and share the set with the "obj:"
                // object keys.
                var key = property.ObjectKey + property.Key;

                if (unqiue.Contains(key))
                {
                    continue;
                }

                propertiesToInsert.Add(property);
                unqiue.Add(key);

                if (property.Object != null)
                {
                    // Recursion happens only for properties added here, so a repeated property
                    // does not revisit its nested object.
                    BuildUpSchemaData(unqiue, property.Object, objectsToInsert, propertiesToInsert);
                }
            }
        }

        /// <summary>
        /// Row shape for the UrlResourceLinks insert; LayoutKind.Auto lets the runtime choose the
        /// order of its fields in memory.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct UrlResourceLink
        {
            public long HrefHash { get; set; }
            public long ParentUrlHash { get; set; }
            public long HtmlNodeUrlTextHash { get; set; }
        }
    }
}
