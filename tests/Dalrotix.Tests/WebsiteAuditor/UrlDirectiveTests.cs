/*
 * Checks how UrlDirective matches paths against exclusion lines, and what it answers when it has
 * no rules.
 */
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Xunit;

namespace Dalrotix.Tests.WebsiteAuditor;

public class UrlDirectiveTests
{
    private static UrlDirective Exclusions(params string[] lines) =>
        new(string.Join(Environment.NewLine, lines), allowed: false);

    [Theory]
    [InlineData("/tag/seo", true)]
    [InlineData("/blog/tag/", false)]
    [InlineData("/files/a/report.pdf", true)]
    [InlineData("/files/report.pdf?page=2", false)]
    [InlineData("/cart/checkout", true)]
    public void PathsMatchPrefixWildcardAndAnchoredRules(string path, bool matches)
    {
        // The three lines are a plain prefix, a * wildcard anchored with $, and a Disallow prefix.
        // /files/report.pdf?page=2 fails because the query follows .pdf, and /blog/tag/ fails
        // because /tag/ is not at the start.
        var directive = Exclusions("/tag/", "/files/*.pdf$", "Disallow: /cart");

        Assert.True(directive.HasRules);
        Assert.Equal(matches, directive.IsPathMatch(path));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void WithoutRulesTheAllowedFlagIsTheAnswer(bool allowed)
    {
        // Whitespace-only text yields no rules.
        var directive = new UrlDirective(" " + Environment.NewLine, allowed);

        Assert.False(directive.HasRules);
        Assert.Equal(allowed, directive.IsPathMatch("/anything"));
    }
}
