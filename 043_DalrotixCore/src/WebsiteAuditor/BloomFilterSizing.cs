using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.WebsiteAuditor;

public static class BloomFilterSizing
{
    /// <summary>
    /// Estimates the total number of URLs that will be crawled during an audit,
    /// accounting for page resources (images, scripts, stylesheets, etc.) that
    /// contribute to the total URL count beyond the crawl limit.
    /// </summary>
    public static long EstimateTotalUrls(WebsiteAuditCrawlSettings settings)
    {
        // Base 1.0 counts the pages themselves. Each enabled analysis adds its expected resources
        // per page. For example, images plus CSS give 3.5, so 1,000 pages estimate 3,500 URLs.
        double multiplier = 1.0;

        if (settings.DoImageAnalysis)
            multiplier += 2.0;

        if (settings.DoCssAnalysis)
            multiplier += 0.5;

        if (settings.DoJavaScriptAnalysis)
            multiplier += 1.0;

        if (settings.DoFontAnalysis)
            multiplier += 0.3;

        if (settings.DoVideoAnalysis)
            multiplier += 0.1;

        if (settings.DoAudioAnalysis)
            multiplier += 0.05;

        if (settings.DoIframeAnalysis)
            multiplier += 0.2;

        if (settings.DoExternalUrls)
            multiplier += 2.0;

        // The cast truncates toward zero.
        var estimated = (long)(settings.MaximumPagesToCrawl * multiplier);

        // Subdomains crawled as internal scale the estimate by a further 1.5, truncated again.
        if (settings.SubdomainConfiguration == SubdomainConfiguration.TreatAsInternal)
            estimated = (long)(estimated * 1.5);

        return estimated;
    }

    /// <summary>
    /// Sizes the bloom filter of scheduled (visited) URLs.
    /// </summary>
    public static long ForScheduledUrls(WebsiteAuditCrawlSettings settings)
    {
        var estimated = EstimateTotalUrls(settings);
        // Clamped between 100,000 and 20,000,000, so small crawls still get a usable filter and
        // large ones stay bounded.
        return Clamp(estimated, floor: 100_000, ceiling: 20_000_000);
    }

    /// <summary>
    /// Sizes the bloom filter that records excluded URLs, at 3x the estimated
    /// crawlable count to cover links pointing at URLs that were excluded rather
    /// than crawled.
    /// </summary>
    public static long ForExcludedUrls(WebsiteAuditCrawlSettings settings)
    {
        var crawlable = EstimateTotalUrls(settings);
        // For example, an estimate of 3,500 gives 10,500, which the floor raises to 500,000.
        return Clamp(crawlable * 3, floor: 500_000, ceiling: 20_000_000);
    }

    public static long ForLinkHrefHash(WebsiteAuditCrawlSettings settings)
    {
        // Sized at 100 entries per crawled page. The long literal keeps the multiplication from
        // overflowing int.
        return Clamp(settings.MaximumPagesToCrawl * 100L, floor: 500_000, ceiling: 20_000_000);
    }

    public static long ForLinkHtmlNodeHash(WebsiteAuditCrawlSettings settings)
    {
        // Sized at 30 entries per crawled page, clamped between 200,000 and 10,000,000.
        return Clamp(settings.MaximumPagesToCrawl * 30L, floor: 200_000, ceiling: 10_000_000);
    }

    /// <summary>
    /// Assumes floor &lt;= ceiling. The floor is checked first.
    /// </summary>
    private static long Clamp(long value, long floor, long ceiling)
    {
        if (value < floor) return floor;
        if (value > ceiling) return ceiling;
        return value;
    }
}
