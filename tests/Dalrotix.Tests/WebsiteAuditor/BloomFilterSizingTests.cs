/*
 * Checks the URL estimate that the crawl's Bloom filters are sized from, and that small estimates
 * are raised to each filter's floor.
 */
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Xunit;

namespace Dalrotix.Tests.WebsiteAuditor;

public class BloomFilterSizingTests
{
    [Fact]
    public void EstimateAddsResourcesPerPageAndScalesForSubdomainsCrawledAsInternal()
    {
        var settings = new Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawlSettings
        {
            MaximumPagesToCrawl = 1000,
            DoImageAnalysis = true,
            DoCssAnalysis = true,
            DoJavaScriptAnalysis = false,
            DoFontAnalysis = false,
            DoVideoAnalysis = false,
            DoAudioAnalysis = false,
            DoIframeAnalysis = false,
            DoExternalUrls = false,
            SubdomainConfiguration = SubdomainConfiguration.TreatAsInternal
        };

        // 5250 is the estimate for 1000 pages with image and CSS analysis enabled and subdomains
        // crawled as internal. It is small enough that both filters fall back to their floors.
        Assert.Equal(5250, BloomFilterSizing.EstimateTotalUrls(settings));
        // Small crawls are raised to the floor of each filter.
        Assert.Equal(100_000, BloomFilterSizing.ForScheduledUrls(settings));
        Assert.Equal(500_000, BloomFilterSizing.ForExcludedUrls(settings));
    }
}
