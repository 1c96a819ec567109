/*
 * Builds the ContentExtraction report dataset. Each content extraction rule in the crawl settings
 * becomes one row holding its settings and the number of URLs the crawl database recorded for it.
 * Invoke dispatches by method name. GetRulesSummary reads the per-rule counts through a scoped
 * session lease and then joins them to the rules by key hash. A rule with no stored count reports
 * 0.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Serilog;
using Dalrotix.Core.ContentExtraction.Queries;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Core.Api.Reports.Providers;

/// <summary>
/// Exposes the crawl's content extraction rules joined with the number of
/// unique URLs that matched each rule.
/// </summary>
public sealed class ContentExtractionProvider : IReportDatasetProvider
{
    private readonly Serilog.ILogger _logger;

    /// <summary>Logger is required and passed on to the crawl-data session lease.</summary>
    public ContentExtractionProvider(Serilog.ILogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public string Name => "ContentExtraction";

    public IReadOnlyCollection<string> SupportedMethods { get; } = new[] { "GetRulesSummary" };

    public object? Invoke(string method, WebsiteAuditCrawl crawl, IReadOnlyDictionary<string, object?> args, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // Method names match case-sensitively, and the args dictionary is not read anywhere in
        // this provider.
        return method switch
        {
            "GetRulesSummary" => GetRulesSummary(crawl, ct),
            _ => throw new InvalidOperationException($"ContentExtractionProvider does not implement method '{method}'."),
        };
    }

    private object? GetRulesSummary(WebsiteAuditCrawl crawl, CancellationToken ct)
    {
        var rules = crawl.Settings?.ContentExtractionItems;
        if (rules is null || rules.Count == 0)
        {
            return Array.Empty<object?>();
        }

        // Without a crawl database the rule definitions are still returned, with counts = 0.
        var counts = new Dictionary<long, int>();
        // The lease is declared inside this block, so it is released before the rows are built
        // rather than held for the whole loop.
        if (!string.IsNullOrEmpty(crawl.DatabasePath))
        {
            ct.ThrowIfCancellationRequested();
            using var leased = ProcessDatabaseSessionCache.AcquireScoped(crawl, _logger);
            var aggregate = leased.Session.Query(new ContentExtractionDataAggregateQuery());
            if (aggregate is not null)
            {
                foreach (var pair in aggregate)
                {
                    // Because this is an indexer assignment, a repeated key hash keeps the last
                    // row's count instead of throwing.
                    counts[pair.KeyHash] = pair.Urls;
                }
            }
        }

        var rows = new List<object?>(rules.Count);
        foreach (var rule in rules)
        {
            ct.ThrowIfCancellationRequested();
            // Compute the key hash so the join key is stable.
            rule.GenerateKeyHash();
            int urls;
            // On a miss TryGetValue leaves urls at 0, so a rule with no aggregate row reports Urls
            // = 0.
            counts.TryGetValue(rule.GetKeyHash(), out urls);

            // Enum-valued settings are emitted as their names through ToString.
            rows.Add(new
            {
                Name = rule.Name,
                Path = rule.Path,
                Data = rule.Data.ToString(),
                AttributeName = rule.AttributeName,
                RegexPattern = rule.RegexPattern,
                Operation = rule.Operation.ToString(),
                Format = rule.Format.ToString(),
                Urls = urls,
            });
        }

        return rows;
    }
}
