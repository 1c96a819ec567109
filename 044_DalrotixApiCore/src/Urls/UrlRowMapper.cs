using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Api.Core.Urls;

/// <summary>
/// Converts engine report rows (dictionaries keyed by column name) into API response dictionaries,
/// and converts a full <see cref="UrlResource"/> into the equivalent full-detail dictionary.
/// </summary>
public static class UrlRowMapper
{
    /// <summary>
    /// Only public, non-indexed properties that carry a report column attribute, plus UrlHash,
    /// appear in the detail dictionary; the reflection scan runs once and is reused for every call.
    /// </summary>
    private static readonly Lazy<PropertyInfo[]> ReportProperties = new(() =>
        typeof(UrlResource)
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p =>
                p.GetIndexParameters().Length == 0
                && (Attribute.IsDefined(p, typeof(ReportColumnAttribute)) || string.Equals(p.Name, "UrlHash", StringComparison.Ordinal)))
            .ToArray());

    /// <summary>
    /// Projects an engine report row (dictionary keyed by column name) down to the requested
    /// response columns, normalising the value types.
    /// </summary>
    public static IReadOnlyDictionary<string, object?> ProjectRow(
        IDictionary<string, object> row,
        IReadOnlyList<string> returnColumns)
    {
        var result = new Dictionary<string, object?>(returnColumns.Count, StringComparer.Ordinal);
        foreach (var column in returnColumns)
        {
            // A requested column missing from the engine row yields null for that key rather than
            // throwing, so every requested column is always present in the result.
            row.TryGetValue(column, out var raw);
            result[column] = NormaliseValue(column, raw);
        }

        return result;
    }

    /// <summary>
    /// Converts a <see cref="UrlResource"/> into the full-detail response dictionary, keyed by
    /// property name. Performance-insight columns are excluded when the crawl does not have them.
    /// </summary>
    public static IReadOnlyDictionary<string, object?> ToDetailDictionary(UrlResource urlResource, WebsiteAuditCrawl crawl)
    {
        // Performance-insight properties are skipped for crawls that lack those columns, so such
        // crawls return a smaller key set.
        var includePerformanceInsights = DataBuilder.HasPerformanceInsightsColumns(crawl);
        var result = new Dictionary<string, object?>(StringComparer.Ordinal);

        foreach (var property in ReportProperties.Value)
        {
            if (!includePerformanceInsights && DataBuilder.IsPerformanceInsightsColumn(property))
            {
                continue;
            }

            var value = property.GetValue(urlResource);
            result[property.Name] = NormaliseValue(property.Name, value);
        }

        return result;
    }

    /// <summary>
    /// Hash columns are serialised as strings so wide hash values do not lose precision for
    /// JSON consumers.
    /// </summary>
    private static object? NormaliseValue(string column, object? value)
    {
        if (value is null)
        {
            return null;
        }

        // Only long values in columns whose names end in "Hash" become invariant-culture strings;
        // for example, 9007199254740993 stays exact instead of rounding in a double-based JSON
        // reader.
        if (value is long longValue && column.EndsWith("Hash", StringComparison.Ordinal))
        {
            return longValue.ToString(CultureInfo.InvariantCulture);
        }

        return value;
    }
}
