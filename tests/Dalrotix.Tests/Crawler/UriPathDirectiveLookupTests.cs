using Dalrotix.Core.Crawler.Scheduling;
using Xunit;

namespace Dalrotix.Tests.Crawler;

public class UriPathDirectiveLookupTests
{
    // Include/exclude URL lines follow robots.txt path rules: a prefix of path and query, '*' for any run,
    // a trailing '$' anchoring the end, a line starting with '?' matching that query after any path, case counts.
    [Theory]
    [InlineData("http://127.0.0.1/private/report", true)]
    [InlineData("http://127.0.0.1/privateer", true)]
    [InlineData("http://127.0.0.1/Private/report", false)]
    [InlineData("http://127.0.0.1/docs/guide.pdf", true)]
    [InlineData("http://127.0.0.1/docs/guide.pdf?download=1", false)]
    [InlineData("http://127.0.0.1/shop/list?sort=price", true)]
    [InlineData("http://127.0.0.1/shop/list?page=2", false)]
    public void LinesMatchAsRobotsPathRules(string url, bool expected)
    {
        var lookup = new UriPathDirectiveLookup("/private\n/*.pdf$\r\n?sort=", cachedMatches: true);

        Assert.Equal(expected, lookup.IsPathMatch(url));
        // The cached answer is the same as the first one.
        Assert.Equal(expected, lookup.IsPathMatch(url));
    }

    [Fact]
    public void NoLinesMatchNothing()
    {
        var lookup = new UriPathDirectiveLookup(" \n ", cachedMatches: false);

        Assert.False(lookup.HasDirectives);
        Assert.False(lookup.IsPathMatch("http://127.0.0.1/anything"));
    }
}
