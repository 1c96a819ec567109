using Dalrotix.Configuration.Crawler;
using Xunit;

namespace Dalrotix.Tests.Configuration;

// The crawler blocks what the user types into the resource-blocking settings as Chrome URL
// patterns: typed domains are cut to the bare host, and each host blocks itself and its subdomains.
public class ResourceBlockingTests
{
    [Fact]
    public void Typed_domains_become_one_host_each_and_block_host_and_subdomains()
    {
        var domains = ResourceBlockingInputSanitizer.SanitizeDomains(
            ["https://Tracker.example.com:8443/path?q=1", "*.tracker.example.com.", "  ", "ads.test#x"]);

        Assert.Equal(new[] { "tracker.example.com", "ads.test" }, domains);
        Assert.Equal(
            new[] { "*://tracker.example.com/*", "*://*.tracker.example.com/*", "*://ads.test/*", "*://*.ads.test/*" },
            ResourceBlockingInputSanitizer.DomainsToChromePatterns(domains));
    }

    [Fact]
    public void Typed_url_patterns_match_both_schemes_and_wildcards_pass_through()
    {
        Assert.Equal(
            new[] { "*://cdn.test/lib.js*", "*://*.cdn.test/*", "*://cdn.test/*", "*track*" },
            ResourceBlockingInputSanitizer.SanitizeUrlPatterns(["http://cdn.test/lib.js", "cdn.test", "*track*", "https://cdn.test/lib.js"]));
    }

    [Fact]
    public void Legacy_switch_off_keeps_only_downloads_blocked()
    {
        Assert.Equal(ResourceBlockingCategory.Downloads, ResourceBlockingSettings.FromLegacySettings(false).EnabledCategories);
        Assert.Equal(ResourceBlockingCategory.Default, ResourceBlockingSettings.FromLegacySettings(true).EnabledCategories);
    }
}
