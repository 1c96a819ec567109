using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Dapper;
using Serilog;
using Dalrotix.Core.Data;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Resources;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.Api.Reports.Providers;

/// <summary>
/// Fetches sample URLs for a hint by translating its predicates into SQL against the crawl database.
/// </summary>
public sealed class HintUrlSampleUrlsProvider : ISampleUrlsProvider
{
    /// <summary>Frozen property map for the UrlResource shape — cached so SQL translation does not reflect per call.</summary>
    private static readonly FrozenDictionary<string, Type> UrlResourcePropertyMap = BuildUrlResourcePropertyMap();

    /// <summary>Frozen property map for the Resource-join shape (UrlResource properties plus the Resource properties).</summary>
    private static readonly FrozenDictionary<string, Type> ResourceJoinPropertyMap = BuildResourceJoinPropertyMap();

    private readonly Serilog.ILogger _logger;

    /// <summary>Logger used to record query failures before an empty result is returned.</summary>
    public HintUrlSampleUrlsProvider(Serilog.ILogger logger)
    {
        _logger = logger.ForContext(GetType());
    }

    public IReadOnlyList<string> GetSampleUrls(WebsiteAuditCrawl crawl, Hint hint, int max = 5)
    {
        // Null inputs, a non-positive max or no predicates all return an empty list before the
        // database is touched.
        if (crawl is null || hint is null)
        {
            return Array.Empty<string>();
        }
        if (max <= 0)
        {
            return Array.Empty<string>();
        }
        if (hint.Predicates is null || hint.Predicates.Count == 0)
        {
            return Array.Empty<string>();
        }

        // Both SQL building and query failures are logged and turned into an empty list, so a bad
        // hint never fails the report.
        try
        {
            if (!TryBuildSampleUrlsQuery(hint.Predicates, hint.Join, max, out var sql, out var parameters))
            {
                return Array.Empty<string>();
            }

            using var leased = ProcessDatabaseSessionCache.AcquireScoped(crawl, _logger);
            var rows = leased.Session.Query<string>(new CommandDefinition(sql, parameters));
            return rows?.ToList() ?? (IReadOnlyList<string>)Array.Empty<string>();
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to fetch sample URLs for hint {HintId} on crawl {WebsiteAuditCrawlId}", hint.Id, crawl.Id);
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Translates the hint's predicates into a SQL <c>SELECT DISTINCT</c>
    /// projecting the appropriate URL column for the hint's join, with a parameterised
    /// <c>LIMIT</c>.
    /// </summary>
    internal static bool TryBuildSampleUrlsQuery(
        IList<Predicate> predicates,
        TableJoin? join,
        int max,
        out string sql,
        out Dictionary<string, object?> parameters)
    {
        // The property map decides which names the predicate builder may reference; for a join it
        // includes Resource columns as well.
        var propertyMap = PropertyMapFor(join);
        var whereResult = PredicateBuilder.Build(predicates, propertyMap, null, null);

        // If the predicates produce no WHERE text the method returns false instead of running an
        // unfiltered SELECT.
        if (string.IsNullOrWhiteSpace(whereResult.Sql))
        {
            sql = string.Empty;
            parameters = new Dictionary<string, object?>(StringComparer.Ordinal);
            return false;
        }

        var urlColumn = SampleUrlColumnFor(join);
        var fromSql = BuildFromClause(join);
        // Null and empty URLs are excluded, so DISTINCT never spends a LIMIT slot on a blank
        // sample.
        sql = $"SELECT DISTINCT {urlColumn} {fromSql} WHERE {whereResult.Sql} AND {urlColumn} IS NOT NULL AND {urlColumn} <> '' LIMIT @__max";

        // Combine predicate-builder parameters with `__max`.
        parameters = new Dictionary<string, object?>(whereResult.Parameters, StringComparer.Ordinal)
        {
            ["__max"] = max,
        };
        return true;
    }

    /// <summary>
    /// Every branch aliases the seed table as u; resource joins add r, and the Resource branch also
    /// adds the parent page pg, which the projected column relies on.
    /// </summary>
    private static string BuildFromClause(TableJoin? join) => join switch
    {
        TableJoin.ResourceByParent => "FROM UrlResource u LEFT JOIN Resource r ON r.ParentUrlHash = u.UrlHash",
        TableJoin.ResourceByUrl or TableJoin.ResourceByUrlWithParent => "FROM UrlResource u LEFT JOIN Resource r ON r.UrlHash = u.UrlHash LEFT JOIN UrlResource pg ON pg.UrlHash = r.ParentUrlHash",
        _ => "FROM UrlResource u",
    };

    /// <summary>
    /// Returns the SQL expression that surfaces a sample URL for the hint join. For
    /// <c>ResourceByUrl</c> and <c>ResourceByUrlWithParent</c> this is the URL of the
    /// joined parent page; otherwise the URL of the seed row.
    /// </summary>
    private static string SampleUrlColumnFor(TableJoin? join) => join switch
    {
        TableJoin.ResourceByUrl or TableJoin.ResourceByUrlWithParent => "pg.Url",
        _ => "u.Url",
    };

    /// <summary>
    /// Raw-connection variant of <see cref="GetSampleUrls"/> for callers that already own an
    /// open IDbConnection and therefore do not go through <see cref="ProcessDatabaseSessionCache.AcquireScoped"/>.
    /// </summary>
    internal IReadOnlyList<string> ExecuteForConnection(IDbConnection connection, Hint hint, int max = 5)
    {
        // Same guards and failure handling as GetSampleUrls, but the caller owns the connection
        // and this method does not dispose it.
        if (connection is null || hint is null)
        {
            return Array.Empty<string>();
        }
        if (max <= 0)
        {
            return Array.Empty<string>();
        }
        if (hint.Predicates is null || hint.Predicates.Count == 0)
        {
            return Array.Empty<string>();
        }

        try
        {
            if (!TryBuildSampleUrlsQuery(hint.Predicates, hint.Join, max, out var sql, out var parameters))
            {
                return Array.Empty<string>();
            }

            var rows = connection.Query<string>(new CommandDefinition(sql, parameters));
            return rows?.ToList() ?? (IReadOnlyList<string>)Array.Empty<string>();
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to fetch sample URLs for hint {HintId}", hint.Id);
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// <see cref="UrlResource"/> property shape — used for hints without a resource join.
    /// </summary>
    private static FrozenDictionary<string, Type> BuildUrlResourcePropertyMap()
    {
        var props = typeof(UrlResource).GetProperties();
        var dict = new Dictionary<string, Type>(props.Length, StringComparer.Ordinal);
        foreach (var prop in props)
        {
            // Nullable unwrap — map to the underlying value type.
            var underlying = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            dict[prop.Name] = underlying;
        }
        return dict.ToFrozenDictionary(StringComparer.Ordinal);
    }

    /// <summary>
    /// Combined <c>UrlResource ∪ Resource</c> property shape — used for hint joins that
    /// bring in <c>Resource</c> rows.
    /// </summary>
    private static FrozenDictionary<string, Type> BuildResourceJoinPropertyMap()
    {
        // The map starts from the UrlResource map, so a property name present on both types keeps
        // its UrlResource type.
        var dict = new Dictionary<string, Type>(UrlResourcePropertyMap, StringComparer.Ordinal);
        var resourceProperties = typeof(Resource).GetProperties();
        foreach (var prop in resourceProperties)
        {
            var underlying = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            // UrlResource properties take precedence.
            dict.TryAdd(prop.Name, underlying);
        }
        return dict.ToFrozenDictionary(StringComparer.Ordinal);
    }

    /// <summary>
    /// Every join that brings in Resource rows gets the combined map; no join, or any other join,
    /// gets the UrlResource map.
    /// </summary>
    private static FrozenDictionary<string, Type> PropertyMapFor(TableJoin? join) => join switch
    {
        TableJoin.ResourceByParent or TableJoin.ResourceByUrl or TableJoin.ResourceByUrlWithParent => ResourceJoinPropertyMap,
        _ => UrlResourcePropertyMap,
    };
}
