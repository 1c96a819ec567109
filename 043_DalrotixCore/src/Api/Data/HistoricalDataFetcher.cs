/*
 * Loads, rebuilds and caches per-audit crawl summaries that are stored as JSON rows in the
 * WebsiteAuditHistoricalData table. FetchData reads one audit's rows, parses them as snake-case
 * JSON with a camel-case fallback, keeps items with crawled URLs, and caches a non-empty list in a
 * static dictionary keyed by audit id. BuildData walks an audit's rows, rewrites camel-case or
 * damaged rows as snake-case, builds payloads from a crawl's process database where a row is
 * empty, and replaces the cache entry. RefreshData and RebuildWebsiteAuditData reset the cache and
 * run BuildData over many audits with one shared RepeatedEventLog. Failures are logged and
 * swallowed, so callers get null or an empty list rather than an exception.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Serilog;
using Dalrotix.Common.Data;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Logging;
using Dalrotix.Core.Data;
using Dalrotix.Core.Hints;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Json;
using Dalrotix.WebsiteAuditor.Abstractions.Archiving;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Api.Data;

internal static class HistoricalDataFetcher
{
    /// <summary>
    /// Constant templates give each kind of failure the same text when it is passed to
    /// RepeatedEventLog.ShouldLog with the exception.
    /// </summary>
    private const string DeserializeFailedTemplate = "Error Deserializing WebsiteAuditHistorical Data";
    private const string ItemDeserializeFailedTemplate = "Error deserializing a WebsiteAuditHistoricalDataItem {HistoricalDataItemId}.";
    private const string ItemFixFailedTemplate = "Error fixing WebsiteAuditHistoricalDataItem serialization issue {HistoricalDataItemId}.";
    private const string LoopFailedTemplate = "BuildData Loop Error";
    private const string BuildFailedTemplate = "Error Build WebsiteAuditHistorical Data";
    private const string HistoricalDataNullTemplate = "WebsiteAuditHistoricalData is null";

    /// <summary>
    /// Shared by every caller and keyed by WebsiteAudit id. It is not readonly because RefreshData
    /// and RebuildWebsiteAuditData replace the whole dictionary. FetchData hands out the cached
    /// list instance itself, so a caller that changes the list changes the cache. FetchData stores
    /// only non-empty lists, but BuildData may store an empty one.
    /// </summary>
    private static ConcurrentDictionary<long, List<WebsiteAuditHistoricalDataItem>> _cache = new();

    /// <summary>
    /// Snake-case is the format rows are written in. Camel-case options appear only where rows in
    /// the other format are read.
    /// </summary>
    private static readonly JsonSerializerOptions SnakeCaseSettings = Json.DefaultJsonSerializerOptions.SnakeCaseJsonSerializerOptions;

    public static JsonSerializerOptions SnakeCaseJsonSerializerSnakeCaseSettings => SnakeCaseSettings;

    /// <summary>
    /// Removes every historical row of the audit but leaves _cache alone, so FetchData can keep
    /// returning the cached items until the entry is rebuilt or the cache is reset. Errors are
    /// logged and not rethrown.
    /// </summary>
    public static void DeleteAuditData(long websiteAuditId)
    {
        try
        {
            MainDatabaseSessionFactory.CreateWriteableSession().Execute("DELETE FROM WebsiteAuditHistoricalData WHERE WebsiteAuditId = @WebsiteAuditId", new { WebsiteAuditId = websiteAuditId });
        }
        catch (Exception e)
        {
            Logging.LoggerInstance.LokiLogger?.Error(e, "Error Deleting WebsiteAuditHistorical Data");
        }
    }

    /// <summary>
    /// Returns the item with the greatest StartDate from FetchData. Returns null when FetchData
    /// gives null or an empty list, or when anything throws.
    /// </summary>
    public static WebsiteAuditHistoricalDataItem FetchLatestData(long websiteAuditId)
    {
        try
        {
            var dataset = FetchData(websiteAuditId);
            if (dataset == null || dataset.Count == 0)
            {
                return null;
            }

            return dataset.MaxBy(d => d.StartDate);
        }
        catch (Exception e)
        {
            Logging.LoggerInstance.LokiLogger?.Error(e, "Error Featch Latest WebsiteAuditHistorical Data");
        }

        return null;
    }

    public static List<WebsiteAuditHistoricalDataItem> FetchData(long websiteAuditId)
    {
        try
        {
            // A cache hit returns the stored list. An empty cached list, which BuildData can
            // store, is evicted and treated as a miss, so the database is read again.
            if (_cache.TryGetValue(websiteAuditId, out var historicalData))
            {
                if (historicalData.Count > 0)
                {
                    return historicalData;
                }
                _cache.TryRemove(websiteAuditId, out _);
            }

            var sqlQueryResult = MainDatabaseSessionFactory.CreateWriteableSession().Query(
                (connection, transaction) => connection.Query<WebsiteAuditHistoricalData>("SELECT * FROM WebsiteAuditHistoricalData WHERE WebsiteAuditId = @WebsiteAuditId", new { WebsiteAuditId = websiteAuditId })
                );

            var dataset = new List<WebsiteAuditHistoricalDataItem>();
            var repeatedEvents = new RepeatedEventLog();
            // Materializes the Dapper result once so the length check and the loop do not
            // enumerate it twice.
            var sqlQueryArray = sqlQueryResult as WebsiteAuditHistoricalData[] ?? sqlQueryResult.ToArray();
            // No rows gives an empty list, not null, and nothing is cached.
            if (sqlQueryArray.Length == 0)
            {
                Logging.LoggerInstance.LokiLogger?.Warning("No WebsiteAuditHistoricalData for WebsiteAudit {WebsiteAuditId}", websiteAuditId);
                return dataset;
            }

            foreach (var obj in sqlQueryArray)
            {
                try
                {
                    // Rows with no payload are skipped here. Unlike BuildData, FetchData never
                    // builds them from the crawl.
                    if (obj.SerializedData.IsNullOrEmpty())
                    {
                        continue;
                    }

                    // First attempt with snake-case options. The item is accepted only when it
                    // parses and reports at least one crawled URL.
                    var postAuditItemData = obj.SerializedData.AsMemory().Deserialize<WebsiteAuditHistoricalDataItem>(SnakeCaseSettings);
                    if (postAuditItemData != null && postAuditItemData.CrawledUrls > 0)
                    {
                        if (postAuditItemData.SerializedHintStatistics.IsNotNullOrEmpty())
                        {
                            postAuditItemData.HintStatistics = postAuditItemData.SerializedHintStatistics.AsMemory().Deserialize<HintStatistics>(SnakeCaseSettings);
                        }
                        dataset.Add(postAuditItemData);
                    }
                    else if (obj.SerializedData.IndexOf("startDate", StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        obj.Data = obj.SerializedData.AsMemory().Deserialize<WebsiteAuditHistoricalDataItem>(Json.DefaultJsonSerializerOptions.CamelCaseJsonSerializerOptions);
                        if (obj.Data.SerializedHintStatistics.IsNotNullOrEmpty())
                        {
                            obj.Data.HintStatistics = obj.Data.SerializedHintStatistics.AsMemory().Deserialize<HintStatistics>(Json.DefaultJsonSerializerOptions.CamelCaseJsonSerializerOptions);
                        }
                        else
                        {
                            obj.Data.HintStatistics = new HintStatistics();
                        }

                        if (obj.Data.CrawledUrls > 0)
                        {
                            dataset.Add(obj.Data);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failing row is logged, subject to ShouldLog, and the loop goes on with the
                    // next row.
                    var logger = Logging.LoggerInstance.LokiLogger;
                    if (logger != null && repeatedEvents.ShouldLog(logger, DeserializeFailedTemplate, ex))
                    {
                        logger.Error(ex, DeserializeFailedTemplate);
                    }
                }
            }

            repeatedEvents.LogSuppressedCounts();

            // If every row was skipped, the empty list is returned uncached, so the next call
            // queries the database again.
            if (dataset.Count == 0)
            {
                Logging.LoggerInstance.LokiLogger?.Warning("HistoricalDataFetcher.FetchData returned no results.");
                return dataset;
            }

            // The stored list is returned, so later callers and this caller share one instance.
            _cache[websiteAuditId] = dataset;

            return _cache[websiteAuditId];
        }
        catch (Exception e)
        {
            Logging.LoggerInstance.LokiLogger?.Error(e, "HistoricalDataFetcher.FetchData Error");
        }

        // Null means the query or setup failed, as distinct from an empty list, which means no
        // usable rows.
        return null;
    }

    /// <summary>
    /// Rebuilds the cache entry of every audit whose LatestWebsiteAuditCrawlId is greater than
    /// zero. When the server-wide API setting is off, only audits with ApiAccess = 1 are included.
    /// The cache is not cleared first, but BuildData overwrites each audit's entry when it
    /// finishes.
    /// </summary>
    public static void BuildAllDataWithApiAccessEnabled()
    {
        var mutableSession = MainDatabaseSessionFactory.CreateWriteableSession();

        try
        {
            var skipIfApiAccessIsDisabled = !StaticServiceProvider.Common.SettingsHelper.Settings.EnableServerWideApiAccess;
            var sql = "SELECT Id, Url, ScheduledInterval, Name, SerializedSettings FROM WebsiteAudit WHERE LatestWebsiteAuditCrawlId > 0";
            if (skipIfApiAccessIsDisabled)
            {
                sql = "SELECT Id, Url, ScheduledInterval, Name, SerializedSettings FROM WebsiteAudit WHERE ApiAccess = 1 AND LatestWebsiteAuditCrawlId > 0";
            }

            var websiteAudits = mutableSession.Query<IEnumerable<WebsiteAudit>>(
                (connection, transaction) => connection.Query<WebsiteAudit>(sql, transaction)
                );
            // A null result returns without logging and without the summary.
            if (websiteAudits == null)
            {
                return;
            }

            var repeatedEvents = new RepeatedEventLog();
            // Passing one shared log stops BuildData from writing its own summary, so suppressed
            // counts for the whole run are reported once below.
            foreach (var websiteAudit in websiteAudits)
            {
                BuildData(websiteAudit, repeatedEvents: repeatedEvents);
            }

            repeatedEvents.LogSuppressedCounts();
        }
        catch (Exception e)
        {
            Logging.LoggerInstance.LokiLogger?.Error(e, "Error Building All WebsiteAuditHistorical Data");
        }
    }

    /// <summary>
    /// Swapping in a new dictionary drops every entry. Audits the rebuild does not select are
    /// filled again by FetchData from the database when they are next requested.
    /// </summary>
    public static void RefreshData()
    {
        _cache = new();
        BuildAllDataWithApiAccessEnabled();
    }

    /// <summary>
    /// Clears the cache and rebuilds every audit, with no filter on crawl or API access. Audits are
    /// handled in LastCrawled order, most recent first, and force is set on each call.
    /// </summary>
    public static void RebuildWebsiteAuditData()
    {
        var mutableSession = MainDatabaseSessionFactory.CreateWriteableSession();
        _cache = new();
        
        try
        {
            var websiteAudits = mutableSession.Query<IEnumerable<WebsiteAudit>>(
                (connection, transaction) => connection.Query<WebsiteAudit>("SELECT Id, Url, ScheduledInterval, Name, SerializedSettings FROM WebsiteAudit ORDER BY LastCrawled DESC", transaction)
                );

            if (websiteAudits == null)
            {
                return;
            }

            var repeatedEvents = new RepeatedEventLog();
            foreach (var websiteAudit in websiteAudits)
            {
                BuildData(websiteAudit, true, repeatedEvents: repeatedEvents);
            }

            repeatedEvents.LogSuppressedCounts();
        }
        catch (Exception e)
        {
            Logging.LoggerInstance.LokiLogger?.Error(e, "Error Building All WebsiteAuditHistorical Data");
        }
    }

    /// <summary>
    /// For each crawl of the audit that has no historical row yet, builds one from the crawl's
    /// process database. This happens only if the database file exists and the archive state is not
    /// Delete. Every exception is swallowed without logging, and _cache is not updated.
    /// </summary>
    public static void SyncHistoricalData(ILogger logger, WebsiteAudit websiteAudit)
    {
        try
        {
            var mutableSession = MainDatabaseSessionFactory.CreateWriteableSession();

            foreach (var audit in mutableSession.Query<IEnumerable<WebsiteAuditCrawl>>(
                (connection, transaction) => connection.Query<WebsiteAuditCrawl>("SELECT * FROM WebsiteAuditCrawl WHERE WebsiteAuditId = @WebsiteAuditId", new { WebsiteAuditId = websiteAudit.Id }))) 
            {
                // COUNT yields a single row, so LIMIT 1 does not change the value. Any count above
                // zero means the crawl is already recorded.
                var totalRecords = mutableSession.Query<int>(
                    (connection, transaction) => connection.ExecuteScalarSafe<int>("SELECT COUNT(0) FROM WebsiteAuditHistoricalData WHERE WebsiteAuditId = @WebsiteAuditId AND WebsiteAuditCrawlId = @WebsiteAuditCrawlId LIMIT 1", new { WebsiteAuditId = websiteAudit.Id, WebsiteAuditCrawlId = audit.Id }, transaction)
                );
                if (totalRecords <= 0 && 
                    File.Exists(audit.DatabasePath) &&
                    audit.ArchiveState != AwsArchiveState.Delete)
                {
                    var processDatabaseSession = ProcessDatabaseSession.CreateOrGet(audit, logger);
                    AddHistoricalData(mutableSession, processDatabaseSession, websiteAudit, audit);
                }
            }
        }
        catch {}
    }

    /// <summary>
    /// Delete-then-insert keeps at most one row per audit and crawl pair when this is called again.
    /// Nothing is written if Fill produced no Data. Exceptions reach the caller, and the cache is
    /// not touched.
    /// </summary>
    public static void AddHistoricalData(
        IMainDatabaseSession mainDatabaseSession,
        IProcessDatabaseSession processDatabaseSession,
        WebsiteAudit websiteAudit,
        WebsiteAuditCrawl websiteAuditCrawl)
    {
        var data = BuildCrawlHistoricalData(websiteAudit, websiteAuditCrawl, processDatabaseSession);
        if (data is { Data: not null })
        {
            mainDatabaseSession.Execute("DELETE FROM WebsiteAuditHistoricalData WHERE WebsiteAuditId = @WebsiteAuditId AND WebsiteAuditCrawlId = @WebsiteAuditCrawlId", new { WebsiteAuditId = websiteAudit.Id, WebsiteAuditCrawlId = websiteAuditCrawl.Id });
            var insertScript = SqliteSqlBuilder.Insert<WebsiteAuditHistoricalData>();
            mainDatabaseSession.Execute(insertScript, data);
        }
    }

    /// <summary>
    /// force evicts the cached entry before work starts. websiteAuditCrawlId is used only for rows
    /// with an empty payload. With no repeatedEvents, a private log is created and its summary is
    /// written in finally.
    /// </summary>
    public static void BuildData(
        WebsiteAudit websiteAudit,
        bool force = false,
        long websiteAuditCrawlId = 0,
        RepeatedEventLog repeatedEvents = null)
    {
        var shouldLogSummary = repeatedEvents == null;
        repeatedEvents ??= new RepeatedEventLog();

        try
        {
            _cache ??= new();

            if (force)
            {
                // The entry is overwritten when the build finishes in any case. Eviction therefore
                // only matters if the build fails: with force the stale list is gone and FetchData
                // reloads it, and without force it stays.
                _cache?.TryRemove(websiteAudit.Id, out _);
            }

            // Audit settings use the default serializer options, not the snake-case ones.
            if (!string.IsNullOrEmpty(websiteAudit.SerializedSettings))
            {
                websiteAudit.Settings = websiteAudit.SerializedSettings.AsMemory().Deserialize<WebsiteAuditCrawlSettings>();
            }
            else
            {
                websiteAudit.Settings = new WebsiteAuditCrawlSettings();
            }

            var mutableSession = MainDatabaseSessionFactory.CreateWriteableSession();

            var sqlQueryResult = mutableSession.Query<IEnumerable<WebsiteAuditHistoricalData>>(
                (connection, transaction) => connection.Query<WebsiteAuditHistoricalData>("SELECT * FROM WebsiteAuditHistoricalData WHERE WebsiteAuditId = @WebsiteAuditId", new { WebsiteAuditId = websiteAudit.Id }, transaction)
            );
            var dataset = new List<WebsiteAuditHistoricalDataItem>();

            // Logs and returns without changing the cache.
            if (sqlQueryResult == null)
            {
                var logger = Logging.LoggerInstance.LokiLogger;
                if (logger != null && repeatedEvents.ShouldLog(logger, HistoricalDataNullTemplate))
                {
                    logger.Error(HistoricalDataNullTemplate);
                }

                return;
            }

            // The dataset follows row Id order, not StartDate. FetchLatestData picks by StartDate
            // itself.
            foreach (var historicalData in sqlQueryResult.OrderBy(w => w.Id))
            {
                try
                {
                    // Marks a row to be re-parsed with camel-case options and rewritten as
                    // snake-case.
                    var toFix = false;

                    if (historicalData != null && historicalData.SerializedData.IsNotNullOrEmpty())
                    {
                        historicalData.Data = historicalData.SerializedData.AsMemory().Deserialize<WebsiteAuditHistoricalDataItem>(SnakeCaseSettings);

                        try
                        {
                            if (historicalData.Data != null)
                            {
                                // A row that parses as snake-case with crawled URLs takes the fast
                                // path: hint statistics are filled, the item is kept, and nothing
                                // is written back.
                                if (historicalData.Data.CrawledUrls > 0)
                                {
                                    if (historicalData.Data.SerializedHintStatistics.IsNotNullOrEmpty())
                                    {
                                        historicalData.Data.HintStatistics = historicalData.Data.SerializedHintStatistics.AsMemory().Deserialize<HintStatistics>(SnakeCaseSettings);
                                    }
                                    else
                                    {
                                        historicalData.Data.HintStatistics = new HintStatistics();
                                    }

                                    dataset.Add(historicalData.Data);
                                    continue;
                                }

                                // The snake-case parse gave zero crawled URLs. The case-sensitive
                                // camel-case key "crawledUrls" in the raw text marks a row to
                                // repair. Example: {"crawledUrls":40,...} parses to 0 URLs,
                                // contains the key, and is fixed below. Without that key the row
                                // is a real zero-URL row and is skipped.
                                if (historicalData.SerializedData.AsSpan().IndexOf("crawledUrls".AsSpan(), StringComparison.Ordinal) > -1)
                                {
                                    toFix = true;
                                }
                                else
                                {
                                    continue;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors after a successful parse are logged with the row Id and fall
                            // through to the repair check. A throw from the parse itself goes to
                            // the outer per-row catch instead.
                            var logger = Logging.LoggerInstance.LokiLogger;
                            if (logger != null && repeatedEvents.ShouldLog(logger, ItemDeserializeFailedTemplate, ex))
                            {
                                logger.Error(ex, ItemDeserializeFailedTemplate, historicalData.Id);
                            }
                        }

                        // Reached when the row is flagged, when the snake-case parse returned
                        // null, or when the block above threw. A case-sensitive "startDate" key
                        // also forces the repair.
                        toFix = toFix || historicalData.Data is null || historicalData.SerializedData.AsSpan().IndexOf("startDate".AsSpan(), StringComparison.Ordinal) > -1;
                        if (toFix)
                        {
                            try
                            {
                                // Replaces a minimum-date value that JsonHelper flags before the
                                // camel-case parse.
                                if (JsonHelper.ContainsPotentiallyInvalidMinimumDate(historicalData.SerializedData))
                                {
                                    historicalData.SerializedData = JsonHelper.ReplaceInvalidMinimumDate(historicalData.SerializedData);
                                }
                                historicalData.Data = historicalData.SerializedData.AsMemory().Deserialize<WebsiteAuditHistoricalDataItem>(Json.DefaultJsonSerializerOptions.CamelCaseJsonSerializerOptions);
                                if (historicalData.Data.SerializedHintStatistics.IsNotNullOrEmpty())
                                {
                                    historicalData.Data.HintStatistics = historicalData.Data.SerializedHintStatistics.AsMemory().Deserialize<HintStatistics>(Json.DefaultJsonSerializerOptions.CamelCaseJsonSerializerOptions);
                                }
                                else
                                {
                                    historicalData.Data.HintStatistics = new HintStatistics();
                                }

                                // Embedded settings JSON is converted from camel-case to
                                // snake-case as well.
                                if (historicalData.Data.SerializedSettings.IsNotNullOrEmpty())
                                {
                                    var websiteAuditCrawlSettings = historicalData.Data.SerializedSettings.AsMemory().Deserialize<WebsiteAuditCrawlSettings>(Json.DefaultJsonSerializerOptions.CamelCaseJsonSerializerOptions);
                                    historicalData.Data.SerializedSettings = JsonHelper.Serialize(websiteAuditCrawlSettings, SnakeCaseSettings);
                                }

                                // Hint statistics are serialized before the item, so the item's
                                // JSON carries the snake-case form. Once written back, the row
                                // takes the fast path on its next load if it has crawled URLs.
                                historicalData.Data.SerializedHintStatistics = JsonHelper.Serialize(historicalData.Data.HintStatistics, SnakeCaseSettings);
                                historicalData.SerializedData = JsonHelper.Serialize(historicalData.Data, SnakeCaseSettings);
                                var updateScript = SqliteSqlBuilder.Update<WebsiteAuditHistoricalData>();
                                // The rewritten row is stored even when it has zero crawled URLs,
                                // but it joins the dataset only with a positive count.
                                mutableSession.Execute((connection, transaction) => connection.Execute(updateScript, historicalData, transaction));

                                if (historicalData.Data.CrawledUrls > 0)
                                {
                                    dataset.Add(historicalData.Data);
                                }
                            }
                            catch (Exception ex)
                            {
                                if (Logging.LoggerInstance.LokiLogger is { } lokiLogger && 
                                    repeatedEvents.ShouldLog(lokiLogger, ItemFixFailedTemplate, ex))
                                {
                                    lokiLogger.Error(ex, ItemFixFailedTemplate, historicalData.Id);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Handles a null row or a row with an empty payload. The crawl is looked
                        // up by the websiteAuditCrawlId argument. The SQL filters only by Id.
                        var websiteAuditCrawl = mutableSession.Query<WebsiteAuditCrawl>(
                            (connection, transaction) => connection.Query<WebsiteAuditCrawl>(
                                    "SELECT * FROM WebsiteAuditCrawl WHERE Id = @WebsiteAuditCrawlId LIMIT 1",
                                    new
                                    {
                                        WebsiteAuditId = websiteAudit.Id,
                                        WebsiteAuditCrawlId = websiteAuditCrawlId
                                    },
                                    transaction
                                )
                                .FirstOrDefault()
                        );

                        // Skips the row if the crawl is missing, archived for deletion, or its
                        // process database file is absent.
                        if (websiteAuditCrawl == null || websiteAuditCrawl.ArchiveState == AwsArchiveState.Delete || !File.Exists(websiteAuditCrawl.DatabasePath))
                        {
                            continue;
                        }

                        // The crawl's settings and hint statistics are filled before
                        // BuildCrawlHistoricalData serializes them.
                        websiteAuditCrawl.Settings = WebsiteAuditCrawlSettings.Create(websiteAuditCrawl);
                        if (websiteAuditCrawl.SerializedHintStatistics.IsNotNullOrEmpty())
                        {
                            websiteAuditCrawl.HintStatistics = websiteAuditCrawl.SerializedHintStatistics.AsMemory().Deserialize<HintStatistics>();
                        }

                        if (websiteAuditCrawl.SerializedPreviousHintStatistics.IsNotNullOrEmpty())
                        {
                            websiteAuditCrawl.PreviousHintStatistics = websiteAuditCrawl.SerializedPreviousHintStatistics.AsMemory().Deserialize<HintStatistics>();
                        }

                        var processDatabaseSession = ProcessDatabaseSession.CreateOrGet(websiteAuditCrawl, Logging.LoggerInstance.LokiLogger);
                        // A successful build is added to the dataset and inserted as a row.
                        var data = BuildCrawlHistoricalData(websiteAudit, websiteAuditCrawl, processDatabaseSession);
                        if (data is { Data: not null })
                        {
                            dataset.Add(data.Data);
                            var insertScript = SqliteSqlBuilder.Insert<WebsiteAuditHistoricalData>();
                            mutableSession.Execute(insertScript, data);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure in one row is logged, subject to ShouldLog, and does not stop the
                    // remaining rows.
                    var logger = Logging.LoggerInstance.LokiLogger;
                    if (logger != null && repeatedEvents.ShouldLog(logger, LoopFailedTemplate, ex))
                    {
                        logger.Error(ex, LoopFailedTemplate);
                    }
                }
            }

            // Replaces the entry even when the dataset is empty. FetchData treats an empty entry
            // as a miss.
            _cache[websiteAudit.Id] = dataset;
        }
        catch (Exception e)
        {
            // On an outer failure the cache entry is left as it was, or stays removed if force was
            // set.
            var logger = Logging.LoggerInstance.LokiLogger;
            if (logger != null && repeatedEvents.ShouldLog(logger, BuildFailedTemplate, e))
            {
                logger.Error(e, BuildFailedTemplate);
            }
        }
        finally
        {
            // The summary is written only when this call created its own log. Batch callers write
            // theirs after the loop.
            if (shouldLogSummary)
            {
                repeatedEvents.LogSuppressedCounts();
            }
        }
    }

    /// <summary>
    /// Builds an unsaved row for one crawl. Nothing is written to the database here. Fill populates
    /// the item's metrics from the process database.
    /// </summary>
    public static WebsiteAuditHistoricalData BuildCrawlHistoricalData(WebsiteAudit websiteAudit, WebsiteAuditCrawl item, IProcessDatabaseSession processDatabaseSession)
    {
        var historicalData = new WebsiteAuditHistoricalData
        {
            WebsiteAuditId = websiteAudit.Id, 
            WebsiteAuditCrawlId = item.Id, 
            StartDate = item.Started, 
            EndDate = item.Finished, 
            Data = new WebsiteAuditHistoricalDataItem()
        };

        // Populate the data item
        historicalData.Data.Fill(
            processDatabaseSession, 
            websiteAudit, 
            item
        );

        // Statistics and settings are stored as snake-case JSON strings inside the item.
        historicalData.Data.HintStatistics = item.HintStatistics;
        historicalData.Data.SerializedHintStatistics = JsonHelper.Serialize(item.HintStatistics, SnakeCaseSettings);
        historicalData.Data.SerializedSettings = JsonHelper.Serialize(item.Settings, SnakeCaseSettings);
        // GetValueOrDefault turns a missing start or finish into default(DateTime) inside the
        // item, while the row's StartDate and EndDate keep null.
        historicalData.Data.StartDate = item.Started.GetValueOrDefault();
        historicalData.Data.EndDate = item.Finished.GetValueOrDefault();
        // Serialized last, so the row's JSON includes all the fields set above.
        historicalData.SerializedData = JsonHelper.Serialize(historicalData.Data, SnakeCaseSettings);

        return historicalData;
    }
}
