/*
 * Builds the ContentSearch report dataset by pairing each content search rule from the crawl
 * settings with the total hits and page count stored for it in the crawl database. The aggregates
 * are read once, through a scoped session lease, into a dictionary keyed by rule key hash. Each
 * rule then looks up its own entry, and a rule with no entry reports zeros.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Serilog;
using Dalrotix.Core.ContentExtraction.Queries;
using Dalrotix.Core.ContentSearch.Queries;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Core.Api.Reports.Providers;

/// <summary>
/// Exposes the crawl's content search rules joined with the number of
/// unique URLs and total hits that matched each rule during the crawl.
/// </summary>
public sealed class ContentSearchProvider : IReportDatasetProvider
{
    private readonly Serilog.ILogger _logger;

    /// <summary>Logger is required and passed on to the crawl-data session lease.</summary>
    public ContentSearchProvider(Serilog.ILogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public string Name => "ContentSearch";

    public IReadOnlyCollection<string> SupportedMethods { get; } = new[] { "GetRulesSummary" };

    public object? Invoke(string method, WebsiteAuditCrawl crawl, IReadOnlyDictionary<string, object?> args, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        return method switch
        {
            "GetRulesSummary" => GetRulesSummary(crawl, ct),
            _ => throw new InvalidOperationException($"ContentSearchProvider does not implement method '{method}'."),
        };
    }

    private object? GetRulesSummary(WebsiteAuditCrawl crawl, CancellationToken ct)
    {
        var items = crawl.Settings?.ContentSearchItems;
        if (items is null || items.Count == 0)
        {
            return Array.Empty<object?>();
        }

        // Maps each rule key hash to (Total, Urls). It stays empty when the crawl has no database
        // path, so every row then reports 0 hits on 0 pages.
        var aggregates = new Dictionary<long, (long Total, int Urls)>();
        if (!string.IsNullOrEmpty(crawl.DatabasePath))
        {
            ct.ThrowIfCancellationRequested();
            using var leased = ProcessDatabaseSessionCache.AcquireScoped(crawl, _logger);
            var dataset = leased.Session.Query(new ContentSearchDataAggregateQuery());
            if (dataset is not null)
            {
                foreach (var pair in dataset)
                {
                    // A duplicate key hash overwrites the earlier pair.
                    aggregates[pair.KeyHash] = (pair.Total, pair.Urls);
                }
            }
        }

        var rows = new List<object?>(items.Count);
        foreach (var item in items)
        {
            ct.ThrowIfCancellationRequested();
            // The rule's stored KeyHash is used as-is, with no GenerateKeyHash call. On a miss,
            // agg is the default tuple (0, 0).
            aggregates.TryGetValue(item.KeyHash, out var agg);

            // A TextOnly value of true yields "Text" and false yields "Html". Pages carries the
            // aggregate's Urls value.
            rows.Add(new
            {
                Name = item.Name,
                Selector = item.CssSelector,
                Data = item.TextOnly ? "Text" : "Html",
                UrlPatterns = item.UrlPatterns,
                Total = agg.Total,
                Pages = agg.Urls,
            });
        }

        return rows;
    }
}
