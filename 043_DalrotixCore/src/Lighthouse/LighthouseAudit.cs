using System.Net;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.FeatureManagement;
using Dalrotix.Core.Lighthouse.Capture;
using Dalrotix.Core.Lighthouse.Insights;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Lighthouse;

/// <summary>
/// Runs the Lighthouse performance insights for a crawled page and writes
/// their results onto the page's URL resource.
/// </summary>
public sealed class LighthouseAudit
{
    private readonly IWebsiteAuditorConfiguration _configuration;

    private readonly PerformanceBudget? _performanceBudget;

    private readonly MinifyEstimates _minifyEstimates;

    public LighthouseAudit(
        IWebsiteAuditorConfiguration configuration,
        MinifyEstimates? minifyEstimates = null)
    {
        _configuration = configuration;
        _minifyEstimates = minifyEstimates ?? new MinifyEstimates();

        _performanceBudget = configuration.PerformanceBudget;

        // Constructing a lookup is done only for its side effect; the instance is discarded.
        _ = new TldLookup();
    }

    /// <summary>
    /// Computes the insights for one crawled page. Nothing is written when
    /// the page has no network capture; a failing insight never fails the audit.
    /// </summary>
    public void Check(CrawledPage crawledPage, UrlResource urlResource)
    {
        // Pages without a captured resource list get no insights written at all.
        if (crawledPage.Resources is null)
        {
            return;
        }

        // Insights run in this order and share one try block, so an exception stops every insight
        // after the failing one.
        try
        {
            ResourceBudget.Apply(crawledPage, urlResource, _configuration, _performanceBudget);
            FontDisplayInsight.Apply(crawledPage, urlResource, _configuration);
            RenderBlockingInsight.Apply(crawledPage, urlResource);
            CacheInsight.Apply(urlResource);
            ImageDeliveryInsight.Apply(crawledPage, urlResource, _configuration.IsMobile);
            UnsizedImagesInsight.Apply(crawledPage, urlResource);
            UnusedCodeInsight.Apply(urlResource);
            MinifyInsight.Apply(crawledPage, urlResource, _minifyEstimates);
            LegacyJavaScriptInsight.Apply(crawledPage, urlResource, _configuration);
            // These insights need the performance-insights result and are skipped when it was not
            // produced.
            if (crawledPage.PerformanceInsights is { } perf)
            {
                LcpBreakdownInsight.Write(perf, urlResource);
                LcpDiscoveryInsight.Write(perf, urlResource);
                ClsCulpritsInsight.Write(perf, urlResource);
                ForcedReflowInsight.Write(perf, urlResource);
                DomSizeInsight.Write(perf, urlResource);
                NetworkDependencyTreeInsight.Write(perf, urlResource);
            }
            ModernHttpInsight.Apply(crawledPage, urlResource);
            DocumentLatencyInsight.Apply(crawledPage, urlResource);
            ViewportInsight.Apply(crawledPage, urlResource, _configuration.IsMobile);
        }
        catch
        {
            // Defensive: a thrown exception must never fail the Chrome audit.
        }
    }

    /// <summary>
    /// Writes the HTTP protocol and cache columns from the page's captured
    /// document request.
    /// </summary>
    internal static void ApplyToResourceRow(CrawledPage crawledPage, UrlResource urlResource, HttpStatusCode? statusCode)
    {
        // The protocol comes from the captured document request; a missing entry passes null to
        // the mapper.
        urlResource.HttpProtocol = ModernHttpInsight.MapHttpProtocol(
            crawledPage.ChromeRequestEntry?.Protocol);
        CacheInsight.ApplyToResourceRow(crawledPage, urlResource, statusCode);
    }
}

/// <summary>
/// Feature flag for the Lighthouse 13 performance insights.
/// </summary>
public static class LighthouseFeature
{
    public const string FlagKey = "lighthouse-13-performance-insights";

    /// <summary>
    /// Resolves the feature flag for the given evaluation context.
    /// </summary>
    public static Task<bool> IsEnabledAsync(FeatureEvaluationContext context, CancellationToken cancellationToken = default)
    {
        return FeatureFlagService.IsEnabledAsync(FlagKey, context, cancellationToken);
    }
}
