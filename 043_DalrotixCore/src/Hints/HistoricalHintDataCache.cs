/*
 * Builds and holds per-crawl sparkline data for hints. LoadCache queries historical hint rows
 * through the process database session, deserializes each row's JSON history, keeps its ten newest
 * points in ascending date order and stores the hint-to-sparkline map under the crawl id. The
 * static Get, GetAll and DeleteCache read or drop that shared map without a session. Until
 * LoadCache has run for a crawl, Get returns an empty SparklineData and GetAll returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Core.Hints.Queries;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Json;

namespace Dalrotix.Core.Hints;

public sealed class HistoricalHintDataCache
{
    private readonly ProcessDatabaseSession _processDatabaseSession;
    
    /// <summary>
    /// Keyed by crawl id, then hint id; being static, every instance and the static methods share
    /// one map, and entries stay until DeleteCache or a reload replaces them.
    /// </summary>
    private static readonly Dictionary<long, Dictionary<string, SparklineData>> Cache = new();

    public HistoricalHintDataCache(ProcessDatabaseSession processDatabaseSession)
    {
        _processDatabaseSession = processDatabaseSession;
    }

    /// <summary>
    /// Returns the whole hint map for a crawl, or null when none has been loaded.
    /// </summary>
    public static Dictionary<string, SparklineData> GetAll(long websiteAuditCrawlId)
        => Cache == null || !Cache.TryGetValue(websiteAuditCrawlId, out var value) ? null : value;

    /// <summary>
    /// A null crawl is ignored; otherwise the entry for its Id is removed.
    /// </summary>
    public static void DeleteCache(WebsiteAuditCrawl websiteAuditCrawl)
    {
        if (websiteAuditCrawl == null)
        {
            return;
        }

        DeleteCache(websiteAuditCrawl.Id);
    }

    private static void DeleteCache(long websiteAuditCrawlId)
    {
        if (Cache == null || !Cache.ContainsKey(websiteAuditCrawlId))
        {
            return;
        }

        Cache.Remove(websiteAuditCrawlId);
    }

    /// <summary>
    /// Unlike GetAll, a missing crawl or hint yields a new empty SparklineData rather than null.
    /// </summary>
    public static SparklineData Get(long websiteAuditCrawlId, string hinId)
    {
        if (Cache == null || !Cache.TryGetValue(websiteAuditCrawlId, out var value) ||
            !value.TryGetValue(hinId, out var sparklineData))
        {
            return new SparklineData();
        }

        return sparklineData;
    }

    /// <summary>
    /// Categories and Series grow in step, so index i holds the label and value of the same point
    /// and input order becomes display order.
    /// </summary>
    private static SparklineData CreateSparklineData(List<HistoricalData> hintData)
    {
        var sparklineData = new SparklineData();

        foreach (var value in hintData)
        {
            // Invariant culture keeps English month names and AM/PM whatever the thread culture.
            sparklineData.Categories.Add(value.UnixDate.ToDateTimeFromEpoch().ToString("MMMM dd, yyyy h:mm tt", System.Globalization.CultureInfo.InvariantCulture));
            sparklineData.Series.Add(value.Value);
        }

        return sparklineData;
    }

    public void LoadCache(long websiteAuditCrawlId, int versionMajor, int versionMinor)
    {
        // Whether stored JSON might use PascalCase names depends on the version and is checked
        // once per load.
        var isPascalCase = JsonHelper.SerializationIsPossiblyPascalCased(versionMajor, versionMinor);

        // The query takes no crawl id, so the map stored for this crawl is built from every row it
        // returns.
        var allHintData = _processDatabaseSession.Query(new FetchHistoricalHintDataQuery());

        var sparklineDataPerHint = new Dictionary<string, SparklineData>(System.StringComparer.Ordinal);

        if (allHintData != null)
        {
            foreach (var hintData in allHintData)
            {
                // Null rows are skipped, and for repeated hint ids the first row that adds an
                // entry wins.
                if (hintData is null || sparklineDataPerHint.ContainsKey(hintData.HintId))
                {
                    continue;
                }

                // A row with no history still gets an entry, with empty series.
                if (hintData.SerializedHistoricalData.IsNullOrEmpty())
                {
                    sparklineDataPerHint.Add(hintData.HintId, new SparklineData());
                    continue;
                }

                // Options stay null unless the version allows PascalCase and the document itself
                // is detected as PascalCase.
                System.Text.Json.JsonSerializerOptions jsonOptions = null;
                if (isPascalCase && JsonHelper.GetJsonDocumentPropertyCasing(hintData.SerializedHistoricalData.AsMemory()) == JsonPropertyCasing.PascalCase)
                {
                    jsonOptions = DefaultJsonSerializerOptions.PascalJsonSerializerOptions;
                }

                var deserializedHintData = JsonHelper.Deserialize<List<HistoricalData>>(
                    hintData.SerializedHistoricalData.AsMemory(),
                    jsonOptions);

                // A null result adds no entry, so Get falls back to empty data and a later row
                // with the same hint id may still fill it.
                if (deserializedHintData != null)
                {
                    // With 15 points, the 5 oldest are dropped and the remaining 10 run oldest to
                    // newest.
                    sparklineDataPerHint.Add(hintData.HintId, CreateSparklineData(deserializedHintData
                        .OrderByDescending(h => h.UnixDate)
                        .Take(10)
                        .OrderBy(h => h.UnixDate)
                        .ToList()));
                }
            }
        }

        // Replaces any earlier map for this crawl; a null query result stores an empty map.
        Cache[websiteAuditCrawlId] = sparklineDataPerHint;
    }
}
