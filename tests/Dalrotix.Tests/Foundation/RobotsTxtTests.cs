using Dalrotix.Robotstxt;
using Xunit;

namespace Dalrotix.Tests.Foundation;

public class RobotsTxtTests
{
    // The longest matching rule decides; allow wins a tie; a group naming the agent replaces '*'.
    [Fact]
    public void LongestRuleAndSpecificGroupDecide()
    {
        var robots = new ParsedRobots("""
            User-agent: *
            Disallow: /private
            Allow: /private/public

            User-agent: FooBot
            Disallow: /
            Allow: /open$
            """);

        Assert.False(robots.OneAgentAllowed("OtherBot", "https://example.com/private/x"));
        Assert.True(robots.OneAgentAllowed("OtherBot", "https://example.com/private/public/page"));
        Assert.True(robots.OneAgentAllowed("OtherBot", "https://example.com/other"));
        Assert.False(robots.OneAgentAllowed("FooBot", "https://example.com/other"));
        Assert.True(robots.OneAgentAllowed("FooBot", "https://example.com/open"));
        Assert.False(robots.OneAgentAllowed("FooBot", "https://example.com/open/more"));
    }

    // Lines the parser accepts as Google does: a BOM, CRLF endings, comments, a key typo and a
    // forgotten colon; sitemap lines are kept out of the rules, in order.
    [Fact]
    public void ParsesLooseLinesAndSitemaps()
    {
        var body = "\uFEFFUser-agent: *\r\nDisalow: /typo # comment\r\nDisallow /nocolon\r\n# only a comment\r\nSitemap: https://example.com/a.xml\r\nsite-map: https://example.com/b.xml\r\n";
        var robots = new ParsedRobots(body);

        Assert.False(robots.OneAgentAllowed("AnyBot", "https://example.com/typo/x"));
        Assert.False(robots.OneAgentAllowed("AnyBot", "https://example.com/nocolon"));
        Assert.True(robots.OneAgentAllowed("AnyBot", "https://example.com/comment"));
        Assert.Equal(new[] { "https://example.com/a.xml", "https://example.com/b.xml" }, robots.Sitemaps);
    }

    // Past 16 rules a bound view looks rules up through the prefix index; its verdicts must equal
    // the plain scan's for short, long, wildcard and anchored rules alike.
    [Fact]
    public void PrefixIndexGivesTheSameVerdicts()
    {
        var lines = new List<string> { "User-agent: *" };
        for (var i = 0; i < 300; i++)
        {
            lines.Add($"Disallow: /section{i:D3}/");
        }

        lines.Add("Allow: /section007/open");
        lines.Add("Disallow: /a");
        lines.Add("Disallow: /*.pdf$");
        lines.Add("Disallow: /files/*/secret");
        var robots = new ParsedRobots(string.Join("\n", lines));
        var view = robots.ForAgent("AnyBot");

        foreach (var path in new[] { "/section007/x", "/section007/open/y", "/section299/", "/section300/", "/ab", "/b", "/doc.pdf", "/doc.pdfx", "/files/1/secret", "/files/secret" })
        {
            var url = "https://example.com" + path;
            Assert.Equal(robots.OneAgentAllowed("AnyBot", url), view.Allowed(url));
        }

        Assert.False(view.Allowed("https://example.com/section007/x"));
        Assert.True(view.Allowed("https://example.com/section007/open/y"));
        Assert.False(view.Allowed("https://example.com/doc.pdf"));
        Assert.True(view.Allowed("https://example.com/doc.pdfx"));
        Assert.False(view.Allowed("https://example.com/files/1/secret"));
        Assert.True(view.Allowed("https://example.com/section300/"));
    }
}
