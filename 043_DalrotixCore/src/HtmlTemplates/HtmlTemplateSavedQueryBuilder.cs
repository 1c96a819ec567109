/*
 * Builds and caches, per audit crawl id, a map from "QueryName-TemplateNumber" keys to JSON
 * strings holding the results of saved queries run against each HTML template. The cache is
 * static, so every builder instance shares it. A build first tries the cache, then the
 * SavedHtmlTemplateQuery table. Only when that table is empty does it run each saved-query type
 * found by reflection against every template, serialize the results and bulk-insert them. Passing
 * deleteData clears the audit's cache entry and the whole table first, forcing a full rerun.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Reflection;
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using Dalrotix.Common.Data;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Logging;
using Dalrotix.Core.Data;
using Dalrotix.Core.HtmlTemplates.Queries;
using Dalrotix.Data.Sqlite;
using Dalrotix.Json;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Serilog;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.HtmlTemplates;

public class HtmlTemplateSavedQueryBuilder
{
    internal const string SavedQueryFailedTemplate = "{QueryName} Saved Query Error for {Name} HTML Template";

    internal const string SerializeFailedTemplate = "Error in HtmlTemplateSavedQueryBuilder when serializing {QueryName}";

    private readonly IProcessDatabaseSession _databaseSession;

    private readonly ILogger _logger;

    /// <summary>
    /// Computed once when the class is first used: every concrete class in the assembly that holds
    /// SavedQueryCache and implements ISavedSegmentDatabaseQuery&lt;&gt; in some closed form.
    /// </summary>
    private static readonly List<Type> SavedQueryTypes = InitSavedQueryTypes();

    private static List<Type> InitSavedQueryTypes()
    {
        var savedDatabaseQueryType = typeof(ISavedSegmentDatabaseQuery<>);
        var savedSegmentsDataQueryCacheType = typeof(SavedQueryCache);
        var assembly = savedSegmentsDataQueryCacheType.Assembly;

        return assembly.GetTypes()
                        .Where(type => type is { IsClass: true, IsAbstract: false } && DoesTypeSupportInterface(type, savedDatabaseQueryType))
                        .ToList();
    }

    /// <summary>
    /// Static and shared by every builder instance, keyed by audit crawl id; concurrent so builds
    /// for different audits on separate threads can add their entries at the same time.
    /// </summary>
    private static readonly ConcurrentDictionary<long, Dictionary<string, string>> AuditsSavedQueryCache = new();

    public HtmlTemplateSavedQueryBuilder(IProcessDatabaseSession databaseSession, ILogger logger)
    {
        _databaseSession = databaseSession;
        // ForContext tags every log event from this builder with its runtime type.
        _logger = logger.ForContext(GetType());
    }

    public Dictionary<string, string> GetSavedQueries(long websiteAuditCrawlId)
    {
        // Passing false means that the data is not deleted, and existing cache will be returned.
        // Only typically done during building the HTML templates

        if (AuditsSavedQueryCache.ContainsKey(websiteAuditCrawlId) && AuditsSavedQueryCache[websiteAuditCrawlId].Count > 0)
        {
            return AuditsSavedQueryCache[websiteAuditCrawlId];
        }

        return BuildSavedQueries(websiteAuditCrawlId);
    }

    /// <summary>
    /// If deleteData is true, all cached data will be removed before building.
    /// </summary>
    /// <param name="websiteAuditCrawlId"></param>
    /// <param name="deleteData"></param>
    /// <returns></returns>
    public Dictionary<string, string> BuildSavedQueries(long websiteAuditCrawlId, bool deleteData = false)
    {
        // The DELETE has no WHERE clause, so it removes stored rows for all templates, not just
        // those of this audit.
        if (deleteData)
        {
            if (AuditsSavedQueryCache.ContainsKey(websiteAuditCrawlId))
            {
                AuditsSavedQueryCache[websiteAuditCrawlId] = new Dictionary<string, string>(StringComparer.Ordinal);
            }

            _databaseSession.Execute((connection, transaction) => connection.Execute("DELETE FROM SavedHtmlTemplateQuery", transaction));
        }

        // After an optional reset, a non-empty entry is returned as is; a missing one is added
        // empty and then filled in place below.
        if (AuditsSavedQueryCache.ContainsKey(websiteAuditCrawlId))
        {
            if (AuditsSavedQueryCache[websiteAuditCrawlId].Count > 0)
            {
                return AuditsSavedQueryCache[websiteAuditCrawlId];
            }
        }
        else
        {
            AuditsSavedQueryCache.TryAdd(websiteAuditCrawlId, new Dictionary<string, string>(StringComparer.Ordinal));
        }

        // Safe to index here because the branches above guarantee the key exists.
        var savedQueryCache = AuditsSavedQueryCache[websiteAuditCrawlId];

        var htmlTemplates = _databaseSession.Query<IList<HtmlTemplate>>(new FetchHtmlTemplatesQuery());

        // With no templates the empty entry is returned, so the next call will try to build again.
        if (!htmlTemplates.HasItems())
        {
            return savedQueryCache;
        }

        // Any row in the table at all makes this return true, so generation is skipped and pairs
        // without a stored row stay absent from the cache.
        if (TryGetSavedQueries(savedQueryCache, out var queries, out var savedQueries))
        {
            return savedQueries;
        }

        // RepeatedEventLog throttles repeated errors; the finally block writes its suppressed
        // counts even if generation throws.
        var repeatedEvents = new RepeatedEventLog();
        try
        {
            GenerateSavedQueries(htmlTemplates, savedQueryCache, queries, repeatedEvents);
        }
        finally
        {
            repeatedEvents.LogSuppressedCounts();
        }

        return savedQueryCache;
    }

    /// <summary>
    /// Runs every saved-query type for one template at a time, collects raw results in
    /// queriesToSave, then serializes them into the shared cache and inserts them in one batch per
    /// template.
    /// </summary>
    private void GenerateSavedQueries(IList<HtmlTemplate> htmlTemplates, Dictionary<string, string> savedQueryCache,
        List<SavedHtmlTemplateQuery> queries, RepeatedEventLog repeatedEvents)
    {
        var queriesToSave = new List<HtmlInsertDto>();

        foreach (var htmlTemplate in htmlTemplates)
        {
            foreach (var type in SavedQueryTypes)
            {
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();

                // Store the type of the saved query, so we can handle any errors in the template loop

                var queryName = type.Name;

                try
                {
                    // For example, type FooQuery on template 3 gives the key "FooQuery-3".
                    var cacheKey = GetKey(type.Name, htmlTemplate.TemplateNumber);

                    // If for some reason, a query has been run more than once for a template, skip it

                    if (savedQueryCache.ContainsKey(cacheKey))
                    {
                        continue;
                    }

                    // Reuse a query that has already been serialized and stored in the table, if there is one.
                    var existingQuery = queries?.FirstOrDefault(q => q.TemplateNumber == htmlTemplate.TemplateNumber
                                                                     && string.Equals(q.QueryName, queryName, StringComparison.Ordinal));

                    if (existingQuery != null)
                    {
                        // Get serialized data from the table by type, and the store in the cache using the cache key
                        savedQueryCache.Add(cacheKey, existingQuery.SerializedData);

                        continue;
                    }

                    // Each query gets its own new SQLite connection and transaction built from the
                    // session's connection string, rather than the session's own connection.
                    using (var connection = new SqliteConnection(_databaseSession.ConnectionString))
                    {
                        connection.OpenConnection(true);

                        using (var transaction = connection.BeginTransaction())
                        {
                            try
                            {
                                //Create instance of the saved query

                                var arguments = new object[] {htmlTemplate.TemplateNumber, 0};
                                // Each saved-query type needs a constructor taking the template
                                // number and a second integer, passed here as 0; a missing
                                // constructor throws and is logged by the inner catch.
                                var instance = Activator.CreateInstance(type, arguments);

                                // Looked up by name through reflection, since the closed generic
                                // interface type varies per class; a type with no public Execute
                                // is skipped.
                                var methodInfo = type.GetMethod(nameof(IDatabaseQuery<object>.Execute));

                                if (methodInfo == null)
                                {
                                    continue;
                                }

                                // A null result is replaced by an empty object so the pair is
                                // still serialized and stored.
                                var serializedData = methodInfo.Invoke(instance, new object[] { connection, transaction }) ?? new object();

                                // Serialization is deferred until every type has run for this
                                // template; Data holds the raw result until then.
                                queriesToSave.Add(new HtmlInsertDto
                                                  {
                                                      TemplateNumber = htmlTemplate.TemplateNumber,
                                                      Data = serializedData,
                                                      QueryName = queryName,
                                                      CacheKey = cacheKey,
                                                  });
                                
                            }
                            catch (Exception e)
                            {
                                DatabaseSession.LogDatabaseException(e, _databaseSession.ConnectionString, _logger);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // ShouldLog decides whether this occurrence is written or only counted, keyed
                    // by the template text and query name.
                    if (repeatedEvents.ShouldLog(_logger, SavedQueryFailedTemplate, ex, queryName))
                    {
                        _logger.Error(ex, SavedQueryFailedTemplate, queryName, htmlTemplate.Name);
                    }
                }
                finally
                {
                    stopwatch.Stop();
                }
            }

            // check if there is data to process
            if (queriesToSave.Count <= 0)
            {
                // A template that produced no new results needs no insert.
                continue;
            }

            foreach (var toSave in queriesToSave)
            {
                try
                {
                    // Add throws if the key is already cached; that lands in the catch below, and
                    // the row is still part of the insert batch.
                    toSave.SerializedData = JsonHelper.Serialize(toSave.Data);
                    savedQueryCache.Add(toSave.CacheKey, toSave.SerializedData);
                    // Clearing the raw result after it is serialized releases it before the insert
                    // runs.
                    toSave.Data = null;
                    toSave.CacheKey = null;
                }
                catch (Exception ex)
                {
                    if (repeatedEvents.ShouldLog(_logger, SerializeFailedTemplate, ex, toSave.QueryName))
                    {
                        _logger.Error(ex, SerializeFailedTemplate, toSave.CacheKey);
                    }
                }
            }

            var insertSql = SqliteSqlBuilder.BulkInsert<SavedHtmlTemplateQuery>(queriesToSave, false);

            // One batch insert per template goes through the session, separate from the per-query
            // connections above.
            _databaseSession.Execute((connection, transaction) => connection.Execute(insertSql, queriesToSave, transaction));

            // The list is reused across templates, so it must be emptied before the next one.
            queriesToSave.Clear();
        }
    }
    
    /// <summary>
    /// Loads every stored row, with no filter by audit, into the given cache. It returns true with
    /// that cache when at least one row exists; otherwise it returns false with a null dictionary,
    /// while queries is always set.
    /// </summary>
    private bool TryGetSavedQueries(Dictionary<string, string> savedQueryCache, out List<SavedHtmlTemplateQuery>? queries, out Dictionary<string, string>? dictionary)
    {
        queries = _databaseSession.Query(
            (connection, transaction) => connection.Query<SavedHtmlTemplateQuery>("SELECT * FROM SavedHtmlTemplateQuery", transaction))
            .AsList();

        // Duplicate the data in the new cache for later types
        if (queries.Count > 0)
        {
            foreach (var query in queries)
            {
                var key = GetKey(query.QueryName, query.TemplateNumber);
                // Keys already in the cache win; stored rows never overwrite them.
                if (!savedQueryCache.ContainsKey(key))
                {
                    savedQueryCache.Add(key, query.SerializedData);
                }
            }

            dictionary = savedQueryCache;
            return true;
        }

        dictionary = null;
        return false;
    }
    
    /// <summary>
    /// Joins name and number with a hyphen, e.g. ("BarQuery", 12) gives "BarQuery-12";
    /// BuildSavedQueries and TryGetSavedQueries both depend on this format.
    /// </summary>
    public static string GetKey(string queryName, int templateNumber)
    {
        return $"{queryName}-{templateNumber}";
    }

    /// <summary>
    /// Inserts one row through the caller's connection and transaction; a null payload is skipped
    /// and any insert failure is swallowed.
    /// </summary>
    public static void SavedHtmlTemplateQueryData(IDbConnection connection, IDbTransaction transaction,
        string serializedData, string queryName, int templateNumber)
    {
        if (serializedData == null)
        {
            return;
        }

        try
        {
            connection.Execute(
                "INSERT INTO SavedHtmlTemplateQuery (QueryName, SerializedData, TemplateNumber) " +
                "VALUES (@QueryName, @SerializedData, @TemplateNumber)",
                new
                {
                    queryName,
                    serializedData,
                    templateNumber,
                },
                transaction);
        }
        catch (Exception)
        {
            // ignored
        }
    }
    
    /// <summary>
    /// IsAssignableFrom covers a non-generic interface or exact match; the second check catches
    /// classes that implement the open generic interface in a closed form, since an open definition
    /// is never assignable from a closed implementation.
    /// </summary>
    private static bool DoesTypeSupportInterface(Type type, Type inter)
    {
        if (inter.IsAssignableFrom(type))
        {
            return true;
        }

        if (type.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == inter))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Derives from the table row type so the same list can feed the bulk insert while carrying the
    /// cache key and the unserialized result alongside.
    /// </summary>
    internal class HtmlInsertDto : SavedHtmlTemplateQuery
    {
        public string CacheKey { get; set; } = null!;

        public object? Data { get; set; }
    }
}
