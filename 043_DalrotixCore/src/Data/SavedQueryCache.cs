/*
 * Keeps, for each database connection string, an in-memory map from saved-query key to result
 * object, backed by the SavedQuery table. The static constructor finds every concrete class in
 * this assembly that implements ISavedDatabaseQuery<>. GenerateSaveQueryCache can first wipe the
 * table. SyncSavedQueries then runs each query that has no stored row and writes its JSON, and
 * BuildCache fills in the rest from stored rows or by running the query. FetchSavedQueries hands
 * out the map and builds it on first use. When a single query fails, it is logged and skipped, and
 * RepeatedEventLog decides which repeated failures get written.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Dapper;
using Serilog;
using Dalrotix.Common.Logging;
using Dalrotix.Core.Utilities;
using Dalrotix.Json;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Data;

public static class SavedQueryCache
{
    /// <summary>
    /// The outer key is the exact connection string, compared ordinally, so a string that differs
    /// only in case gets a separate entry. Each value is the map that FetchSavedQueries returns,
    /// shared by every caller for that database.
    /// </summary>
    static readonly ConcurrentDictionary<string, Dictionary<string, object>> _savedQueryCache = new(StringComparer.Ordinal);

    static readonly List<Type> SavedQueryTypes;

    internal const string NoConnectionStringTemplate = "No connection string on ProcessDatabaseSession";
    /// <summary>
    /// These texts double as the key passed to RepeatedEventLog.ShouldLog together with the
    /// exception, while {Operation} receives the query key or the type's full name.
    /// </summary>
    internal const string QueryFailedTemplate = "Saved query {Operation} failed";
    internal const string SerializeFailedTemplate = "Saved query {Operation} failed while serializing";

    /// <summary>
    /// Any single Execute call that runs longer than this is logged at Information level with its
    /// duration, e.g. 31500 ms for a 31.5 s query.
    /// </summary>
    internal static readonly TimeSpan SlowQueryThreshold = TimeSpan.FromSeconds(30);

    static SavedQueryCache()
    {
        var savedDatabaseQueryType = typeof(ISavedDatabaseQuery<>);
        SavedQueryTypes = typeof(SavedQueryCache).Assembly.GetTypes()
            .Where(type => type.IsClass && !type.IsAbstract
                                        && DoesTypeSupportInterface(type, savedDatabaseQueryType))
            .ToList();
    }

    /// <summary>
    /// Returns the shared map for the session's database. An empty connection string gives a new
    /// empty map that is not stored. A hit returns the stored instance. A miss runs a full sync and
    /// build without deletion, then reads the entry again.
    /// </summary>
    public static Dictionary<string, object> FetchSavedQueries(ProcessDatabaseSession processDatabaseSession)
    {
        var connectionString = processDatabaseSession.ConnectionString;
        if (string.IsNullOrEmpty(connectionString))
        {
            processDatabaseSession.Logger.Debug(NoConnectionStringTemplate);
            return new Dictionary<string, object>(StringComparer.Ordinal);
        }

        if (_savedQueryCache.TryGetValue(connectionString, out var cached))
        {
            return cached;
        }

        // Callers that miss at the same time each run a build, and each returns whatever entry is
        // present once its own build is done.
        GenerateSaveQueryCache(processDatabaseSession);

        if (_savedQueryCache.TryGetValue(connectionString, out var freshlyBuilt))
        {
            return freshlyBuilt;
        }

        // The empty map returned here is not stored, so the next call tries the build again.
        processDatabaseSession.Logger.Error("No saved queries found for {DataSource}", processDatabaseSession.DataSource);

        return new Dictionary<string, object>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns a snapshot of the cached keys, or null when there is no connection string or no
    /// entry yet. Later cache changes do not alter the returned list.
    /// </summary>
    internal static IReadOnlyCollection<string>? CachedKeys(ProcessDatabaseSession processDatabaseSession)
    {
        var connectionString = processDatabaseSession.ConnectionString;
        return connectionString is { Length: > 0 } && _savedQueryCache.TryGetValue(connectionString, out var cached)
            ? cached.Keys.ToList()
            : null;
    }

    public static void GenerateSaveQueryCache(
        ProcessDatabaseSession processDatabaseSession,
        bool deleteData = false,
        bool buildCache = true,
        ILogger? logger = null,
        CancellationToken cancellationToken = default,
        Action? onDeleted = null)
    {
        GenerateSaveQueryCache(processDatabaseSession, SavedQueryTypes, deleteData, buildCache, logger, cancellationToken, onDeleted);
    }

    /// <summary>
    /// With deleteData, an empty placeholder map is stored first, so readers during the rebuild get
    /// an empty map instead of starting their own build. Then every stored row is deleted and
    /// onDeleted runs. With buildCache false, rows are still synced but the entry is not replaced.
    /// Exceptions reach the caller after the finally block has removed the placeholder.
    /// </summary>
    internal static void GenerateSaveQueryCache(
        ProcessDatabaseSession processDatabaseSession,
        List<Type> types,
        bool deleteData,
        bool buildCache,
        ILogger? logger,
        CancellationToken cancellationToken,
        Action? onDeleted)
    {
        var connectionString = processDatabaseSession.ConnectionString;
        var log = logger ?? processDatabaseSession.Logger;

        if (string.IsNullOrEmpty(connectionString))
        {
            log.Debug(NoConnectionStringTemplate);
            return;
        }

        var preLoad = deleteData ? NewEntry() : null;
        if (preLoad != null)
        {
            _savedQueryCache[connectionString] = preLoad;
        }

        Dictionary<string, object>? builtCache = null;
        try
        {
            if (preLoad != null)
            {
                ClearSavedQueries(processDatabaseSession, log, onDeleted);
            }

            builtCache = SyncAndBuild(processDatabaseSession, types, buildCache, log, cancellationToken);

            if (builtCache != null)
            {
                _savedQueryCache[connectionString] = builtCache;
            }
        }
        finally
        {
            // This TryRemove overload removes the entry only while it still holds this
            // placeholder, so a map stored meanwhile by another build is kept. Example: deleteData
            // true with buildCache false leaves no entry, so the next FetchSavedQueries rebuilds
            // from the freshly synced rows.
            if (builtCache == null && preLoad != null)
            {
                _savedQueryCache.TryRemove(new KeyValuePair<string, Dictionary<string, object>>(connectionString, preLoad));
            }
        }
    }

    /// <summary>
    /// Returns null when buildCache is false. Otherwise it returns a map that starts as a copy of
    /// this pass's synced results, so BuildCache only has to supply the types that sync skipped
    /// because they already had a stored row.
    /// </summary>
    static Dictionary<string, object>? SyncAndBuild(
        ProcessDatabaseSession processDatabaseSession,
        List<Type> types,
        bool buildCache,
        ILogger log,
        CancellationToken cancellationToken)
    {
        Dictionary<string, object>? syncedData = null;
        var repeatedEvents = new RepeatedEventLog();

        try
        {
            ValueStopwatch.LogTimeTakenToDebug(log, "GenerateSaveQueryCache.SyncSavedQueries", () => syncedData = SyncSavedQueries(processDatabaseSession, types, cancellationToken, repeatedEvents: repeatedEvents));

            // SyncSavedQueries stops quietly between types when cancelled. This line turns that
            // into an OperationCanceledException, so a partial result never becomes the cached
            // map.
            cancellationToken.ThrowIfCancellationRequested();

            if (!buildCache)
            {
                return null;
            }

            var cache = new Dictionary<string, object>(syncedData!, StringComparer.OrdinalIgnoreCase);
            ValueStopwatch.LogTimeTakenToDebug(log, "GenerateSaveQueryCache.BuildCache", () => BuildCache(processDatabaseSession, types, cache, repeatedEvents, syncedData, log));

            return cache;
        }
        finally
        {
            // Runs even when sync or build throws.
            repeatedEvents.LogSuppressedCounts();
        }
    }

    // OrdinalIgnoreCase so lookups tolerate a query name stored with a different casing.
    static Dictionary<string, object> NewEntry() => new(StringComparer.OrdinalIgnoreCase);

    static void ClearSavedQueries(ProcessDatabaseSession processDatabaseSession, ILogger log, Action? onDeleted)
    {
        // Delete all rows from the SavedQuery table.
        ValueStopwatch.LogTimeTakenToDebug(log, "GenerateSaveQueryCache.DeleteSaveQueries", () => DeleteSaveQueries(processDatabaseSession));

        // Runs only after the delete statement returns. If the delete throws, the callback is
        // skipped.
        onDeleted?.Invoke();
    }

    // slowQueryThreshold == null defaults to SlowQueryThreshold.
    internal static Dictionary<string, object> SyncSavedQueries(
        ProcessDatabaseSession processDatabaseSession,
        List<Type> types,
        CancellationToken cancellationToken,
        TimeSpan? slowQueryThreshold = null,
        RepeatedEventLog? repeatedEvents = null)
    {
        var log = processDatabaseSession.Logger;

        var slowAfter = slowQueryThreshold ?? SlowQueryThreshold;
        repeatedEvents ??= RepeatedEventLog.None;

        var savedQueryData = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        // Names that already have a stored row. A null result becomes an empty set, so every type
        // gets run.
        var existingQueryNames = processDatabaseSession.Query((connection, transaction) => connection.Query<string>(
            "SELECT QueryName FROM SavedQuery GROUP BY QueryName HAVING Id = MAX(Id)").AsList());

        // The set is case-insensitive, so a stored name that differs from a type's key only in
        // casing still counts as present.
        var querySet = existingQueryNames != null
            ? new HashSet<string>(existingQueryNames, StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        processDatabaseSession.Query((connection, transaction) =>
        {
            // Keep temporary storage on disk for the rest of this connection.
            connection.Execute("PRAGMA temp_store=FILE;", transaction: transaction);

            foreach (var t in types)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                var fullName = t.FullName;
                try
                {
                    if (string.IsNullOrEmpty(fullName))
                    {
                        continue;
                    }

                    var givenName = SavedQueryNaming.KeyFor(t);

                    // Already stored under this name, so nothing to run.
                    if (querySet.Contains(givenName))
                    {
                        continue;
                    }

                    // Each query class has an Execute method - call it reflectively to retrieve the data.
                    var method = t.GetMethod("Execute");
                    if (method == null)
                    {
                        continue;
                    }

                    // Needs a public parameterless constructor. Without one, the exception is
                    // caught below and the type is skipped.
                    var instance = Activator.CreateInstance(t);

                    var timer = ValueStopwatch.StartNew();
                    // Reflection wraps exceptions thrown by Execute in TargetInvocationException,
                    // which is why the catch passes InnerException to the repeat check. A null
                    // result is stored as a plain object, so the key is still recorded and saved.
                    var results = method.Invoke(instance, [connection, transaction]) ?? new object();
                    var elapsed = timer.GetElapsedTime();

                    if (elapsed > slowAfter)
                    {
                        log.Information("Saved query {Operation} took {ElapsedMs}ms for {DataSource}",
                            givenName, (long)elapsed.TotalMilliseconds, processDatabaseSession.DataSource);
                    }

                    // Added before Save, so a result whose serialization fails is still returned,
                    // just not persisted.
                    savedQueryData[givenName] = results;

                    Save(processDatabaseSession, givenName, results, repeatedEvents);
                }
                catch (Exception e)
                {
                    if (repeatedEvents.ShouldLog(processDatabaseSession.Logger, QueryFailedTemplate, e.InnerException ?? e))
                    {
                        processDatabaseSession.Logger.Error(e, QueryFailedTemplate, fullName);
                    }
                }
            }
        });

        return savedQueryData;
    }

    /// <summary>
    /// Writes the JSON under queryName in its own Execute call. A serialization failure is logged
    /// and the write skipped instead of thrown, so one bad result does not stop the loop.
    /// </summary>
    static void Save(ProcessDatabaseSession processDatabaseSession, string queryName, object results, RepeatedEventLog repeatedEvents)
    {
        string serializedData;
        try
        {
            serializedData = JsonHelper.Serialize(results, null);
        }
        catch (Exception e)
        {
            if (repeatedEvents.ShouldLog(processDatabaseSession.Logger, SerializeFailedTemplate, e))
            {
                processDatabaseSession.Logger.Error(e, SerializeFailedTemplate, queryName);
            }

            return;
        }

        processDatabaseSession.Execute((connection, transaction) =>
                processDatabaseSession.SaveQueryData(connection, transaction, serializedData, queryName));
    }

    /// <summary>
    /// Fills cache for every type that is not yet present. Sources are tried in this order: the
    /// existing entry, preloaded results, a stored row under the type's key, a stored row under its
    /// full name, and finally running Execute and saving its JSON under the key. When two types
    /// share a key, the first one in types wins.
    /// </summary>
    static void BuildCache(ProcessDatabaseSession processDatabaseSession, List<Type> types, Dictionary<string, object> cache, RepeatedEventLog repeatedEvents, Dictionary<string, object>? preloaded = null, ILogger? logger = null)
    {
        ValueStopwatch.LogTimeTakenToDebug(logger ?? processDatabaseSession.Logger, "AuditSaveQueryCache", () =>
        {
            // Bulk-fetch every saved-query row in one query so each lookup below is in memory.
            var allSaveQueryData = processDatabaseSession.FetchAllSaveQueryJsonData() ?? new(StringComparer.OrdinalIgnoreCase);

            foreach (var t in types)
            {
                var fullName = t.FullName;
                try
                {
                    var key = SavedQueryNaming.KeyFor(t);

                    // Already cached: skip the DB roundtrip entirely.
                    if (cache.ContainsKey(key))
                    {
                        continue;
                    }

                    // Data that SyncSavedQueries already loaded this pass.
                    if (preloaded != null && preloaded.TryGetValue(key, out var preloadedResults))
                    {
                        cache.Add(key, preloadedResults);
                        continue;
                    }

                    // Stored row under the query's key.
                    if (allSaveQueryData.TryGetValue(key, out var existingData) && existingData != null)
                    {
                        cache.Add(key, existingData);
                        continue;
                    }

                    // Fallback: a stored row keyed by the type's full name.
                    if (allSaveQueryData.TryGetValue(fullName, out var fullNameData) && fullNameData != null)
                    {
                        // A row found under the full name is cached under the query key, so
                        // readers only ever look things up by key.
                        cache.Add(key, fullNameData);
                        continue;
                    }

                    var instance = Activator.CreateInstance(t);

                    // Each query class has an Execute method - call it reflectively to retrieve the data.
                    var method = t.GetMethod("Execute");
                    if (method == null)
                    {
                        continue;
                    }

                    object results = null;

                    // Unlike sync, each query here runs in its own session Query call.
                    processDatabaseSession.Query((connection, transaction) => { results = method.Invoke(instance, [connection, transaction]) ?? new object(); });

                    // A serialization failure throws into the catch, so this type is left out of
                    // the cache. In SyncSavedQueries the result would still be kept.
                    var serializedResults = JsonHelper.Serialize(results, null);
                    processDatabaseSession.Execute((connection, transaction) =>
                            processDatabaseSession.SaveQueryData(connection, transaction, serializedResults, key));

                    if (results != null)
                    {
                        cache.Add(key, results);
                    }
                }
                catch (Exception e)
                {
                    if (repeatedEvents.ShouldLog(processDatabaseSession.Logger, QueryFailedTemplate, e.InnerException ?? e))
                    {
                        processDatabaseSession.Logger.Error(e, QueryFailedTemplate, fullName);
                    }
                }
            }
        });
    }

    /// <summary>
    /// Deletes every row from the SavedQuery table.
    /// </summary>
    static void DeleteSaveQueries(ProcessDatabaseSession processDatabaseSession)
    {
        processDatabaseSession.Execute((connection, transaction) =>
        {
            connection.Execute("DELETE FROM SavedQuery", transaction: transaction);
            return true;
        });
    }

    /// <summary>
    /// True when type is assignable to inter, or when inter is an open generic interface and type
    /// implements some closed form of it. For example, a class implementing
    /// ISavedDatabaseQuery&lt;string&gt; matches ISavedDatabaseQuery&lt;&gt;.
    /// </summary>
    static bool DoesTypeSupportInterface(Type? type, Type inter)
    {
        if (type == null)
        {
            return false;
        }

        if (inter.IsAssignableFrom(type))
        {
            return true;
        }

        return type.GetInterfaces().Any(i => (i.IsGenericType && i.GetGenericTypeDefinition() == inter));
    }
}
