/*
 * Serves the GetSection dataset method, which produces one row per Lost & Found hint aggregate in
 * the requested section. Invoke dispatches by method name. GetSection checks for a comparison
 * crawl and for a lost-and-found.db beside the crawl database, then queries the aggregates through
 * a scoped session. It keeps only hint ids found in the section's insight map and adds each hint's
 * title and importance. The property names of the anonymous rows are the ones
 * LostAndFoundProjection reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Dalrotix.Core.Data;
using Dalrotix.Core.LostAndFound;
using Dalrotix.Core.LostAndFound.Queries;
using Dalrotix.Core.Hints;
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Core.Api.Reports.Providers;

/// <summary>
/// Read-only dataset provider for Lost &amp; Found hint statistics, scoped to a
/// single section's hint-id prefixes via <see cref="LostAndFoundHelper"/>.
/// Reads the comparison crawl's <c>LostAndFoundHintAggregate</c> rows from
/// <c>lost-and-found.db</c>, combines them with def metadata from
/// <see cref="HintsClient.Hints"/>.
/// </summary>
public sealed class LostAndFoundProvider : IReportDatasetProvider
{
    private readonly Serilog.ILogger _logger;

    public LostAndFoundProvider(Serilog.ILogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public string Name => "LostAndFound";

    /// <summary>
    /// These are the only method names Invoke accepts; any other name throws.
    /// </summary>
    public IReadOnlyCollection<string> SupportedMethods { get; } = new[] { "GetSection" };

    public object Invoke(string method, WebsiteAuditCrawl crawl, IReadOnlyDictionary<string, object> args, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        return method switch
        {
            "GetSection" => GetSection(crawl, args, ct),
            _ => throw new InvalidOperationException($"LostAndFoundProvider does not implement method '{method}'.")
        };
    }

    private object GetSection(WebsiteAuditCrawl crawl, IReadOnlyDictionary<string, object> args, CancellationToken ct)
    {
        if (args is null || !args.TryGetValue("section", out var sectionObj) || sectionObj is null)
        {
            throw new InvalidOperationException("LostAndFoundProvider.GetSection requires a 'section' argument.");
        }

        // Any non-null argument is turned into text with ToString.
        var section = sectionObj.ToString() ?? string.Empty;

        // Each early return below yields an empty array rather than throwing, so a crawl without
        // comparison data gives an empty row list.
        if (crawl.PreviousHintStatistics is null)
        {
            // No comparison crawl — empty result.
            return Array.Empty<object>();
        }

        if (string.IsNullOrEmpty(crawl.DatabasePath))
        {
            return Array.Empty<object>();
        }

        // The lost-and-found database must sit in the same directory as the crawl database; when
        // the path has no directory part, the file name is combined with an empty string.
        var lostAndFoundPath = Path.Combine(Path.GetDirectoryName(crawl.DatabasePath) ?? string.Empty, "lost-and-found.db");
        if (!File.Exists(lostAndFoundPath))
        {
            return Array.Empty<object>();
        }

        ct.ThrowIfCancellationRequested();

        // The lease is disposed when the method returns, after all rows are built.
        using var lease = ProcessDatabaseSessionCache.AcquireScoped(crawl, _logger);
        var session = lease.Session;

        var aggregates = session.QueryWithAttach(new GetLostAndFoundHintAggregatesQuery(crawl.Id, lostAndFoundPath));

        if (aggregates == null || aggregates.Count == 0)
        {
            return Array.Empty<object>();
        }

        // Maps each hint id in the section to its title; aggregates whose ids are missing from
        // this map are skipped below.
        var insights = LostAndFoundHelper.LostAndFoundInsights(section);

        // Build a hint-id → Hint lookup from the static Hints client.
        var hintsById = HintsClient.Hints?
            .Where(h => h?.Id is not null)
            .GroupBy(h => h.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal)
            ?? new Dictionary<string, Hint>(StringComparer.Ordinal);

        // The capacity covers every aggregate, although section filtering can leave fewer rows.
        var rows = new List<object>(aggregates.Count);

        foreach (var agg in aggregates)
        {
            ct.ThrowIfCancellationRequested();

            if (!insights.TryGetValue(agg.HintId, out var title))
            {
                continue; // hint id not in this section
            }

            // A hint missing from the lookup leaves def null, which gives an empty Importance. The
            // lookup keeps the first hint per id, so duplicate ids do not make ToDictionary throw.
            hintsById.TryGetValue(agg.HintId, out var def);

            // LostAndFoundProjection reads HintTitle, Importance and the five counts by property
            // name, so renaming any of them changes what it reads.
            rows.Add(new
            {
                agg.HintId,
                HintTitle = title,
                Importance = def?.Importance.ToString() ?? string.Empty,
                agg.RemainedCount,
                agg.AddedCount,
                agg.NewCount,
                agg.RemovedCount,
                agg.MissingCount
            });
        }

        return rows;
    }
}
