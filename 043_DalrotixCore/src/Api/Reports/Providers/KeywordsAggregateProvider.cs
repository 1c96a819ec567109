/*
 * Serves four keyword rollups from the crawl database as report datasets, dispatched by method
 * name in Invoke. Each method acquires a scoped session lease, runs one aggregate query and treats
 * a null result as an empty list. It then projects the rows into an object with a single Rows
 * list. The branded rollups label each row Branded or Non-Branded with a count, and the position
 * rollup labels each row by position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Serilog;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Keywords.Queries;

namespace Dalrotix.Core.Api.Reports.Providers;

/// <summary>
/// Supplies keyword rollups (clicks / impressions / rankings by branded status, clicks by position).
/// </summary>
public sealed class KeywordsAggregateProvider : IReportDatasetProvider
{
    private readonly Serilog.ILogger _logger;

    /// <summary>
    /// These names must match the switch cases in Invoke exactly, because string switching is
    /// case-sensitive.
    /// </summary>
    public IReadOnlyCollection<string> SupportedMethods { get; } = new[]
    {
        "clicksByBranded",
        "impressionsByBranded",
        "keywordsByBranded",
        "clicksByPosition",
    };

    public KeywordsAggregateProvider(Serilog.ILogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public string Name => "KeywordsAggregate";

    public object Invoke(string method, WebsiteAuditCrawl crawl, IReadOnlyDictionary<string, object?> args, CancellationToken ct)
    {
        // Cancellation is checked only here. The token is not passed to the queries, so it has no
        // effect on a query that is already running.
        ct.ThrowIfCancellationRequested();

        return method switch
        {
            "clicksByBranded" => GetClicksByBranded(crawl),
            "impressionsByBranded" => GetImpressionsByBranded(crawl),
            "keywordsByBranded" => GetKeywordsByBranded(crawl),
            "clicksByPosition" => GetClicksByPosition(crawl),
            _ => throw new InvalidOperationException($"KeywordsAggregateProvider does not implement method '{method}'."),
        };
    }

    private object GetClicksByBranded(WebsiteAuditCrawl crawl)
    {
        using var leased = ProcessDatabaseSessionCache.AcquireScoped(crawl, _logger);
        // ToList runs before the method returns, so the rows are materialized while the lease is
        // still held.
        var query = leased.Session.Query(new ClicksByBrandedQuery()) ?? new List<ClicksByBrandedQuery.DeviceData>();
        // For example, a row with Branded true and 120 clicks becomes { DataType = "Branded",
        // Count = 120 }.
        return new
        {
            Rows = query
                .Select(r => new
                {
                    DataType = r.Branded ? "Branded" : "Non-Branded",
                    Count = r.Clicks,
                })
                .ToList(),
        };
    }

    private object GetImpressionsByBranded(WebsiteAuditCrawl crawl)
    {
        using var leased = ProcessDatabaseSessionCache.AcquireScoped(crawl, _logger);
        var query = leased.Session.Query(new ImpressionsByBrandedQuery()) ?? new List<ImpressionsByBrandedQuery.DeviceData>();
        return new
        {
            Rows = query
                .Select(r => new
                {
                    DataType = r.Branded ? "Branded" : "Non-Branded",
                    Count = r.Impressions,
                })
                .ToList(),
        };
    }

    private object GetKeywordsByBranded(WebsiteAuditCrawl crawl)
    {
        using var leased = ProcessDatabaseSessionCache.AcquireScoped(crawl, _logger);
        // Here Count takes the Rankings value instead of clicks or impressions.
        var query = leased.Session.Query(new KeywordsByBrandedQuery()) ?? new List<KeywordsByBrandedQuery.DeviceData>();
        return new
        {
            Rows = query
                .Select(r => new
                {
                    DataType = r.Branded ? "Branded" : "Non-Branded",
                    Count = r.Rankings,
                })
                .ToList(),
        };
    }

    private object GetClicksByPosition(WebsiteAuditCrawl crawl)
    {
        using var leased = ProcessDatabaseSessionCache.AcquireScoped(crawl, _logger);
        var query = leased.Session.Query(new ClicksByPositionQuery()) ?? new List<ClicksByPositionQuery.ClicksByPosition>();
        // Invariant culture keeps the position label free of locale-specific formatting; for
        // example, position 3 becomes "3".
        return new
        {
            Rows = query
                .Select(r => new
                {
                    Position = r.Position.ToString(CultureInfo.InvariantCulture),
                    Clicks = r.Clicks,
                })
                .ToList(),
        };
    }
}
