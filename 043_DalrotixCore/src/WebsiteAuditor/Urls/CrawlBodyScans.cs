using System.Runtime.CompilerServices;
using Dalrotix.Core.Lighthouse.Insights;

namespace Dalrotix.Core.WebsiteAuditor.Urls;

/// <summary>
/// Estimates built from crawled bodies that every analyzer of one crawl shares: one set per
/// configuration object (one crawl's IWebsiteAuditorConfiguration).
/// </summary>
internal sealed class CrawlBodyScans
{
    private static readonly ConditionalWeakTable<object, CrawlBodyScans> PerConfiguration = new();

    public MinifyEstimates Minify { get; } = new();

    public static CrawlBodyScans For(object configuration)
    {
        return PerConfiguration.GetValue(configuration, static _ => new CrawlBodyScans());
    }
}
