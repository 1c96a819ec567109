using Dalrotix.Core.Robots;
using Dalrotix.Core.Robots.Caching.Queries;
using Dalrotix.Core.Uris;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.WebsiteAuditor.Licensing;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Dalrotix.Tests.Crawler;

public class RobotsDotTextRulesTests
{
    // robots.txt is checked unless the rule is Ignore or the URL is the start page of a staging-site crawl;
    // disallowed URLs are saved when asked for, or when the rule is IgnoreAndReport (again not for a staging start page).
    [Theory]
    [InlineData(RobotsTxtRule.Respect, false, false, "Anchor", true, false)]
    [InlineData(RobotsTxtRule.Ignore, false, false, "Anchor", false, false)]
    [InlineData(RobotsTxtRule.Respect, true, false, "Root", false, false)]
    [InlineData(RobotsTxtRule.Respect, true, false, "Anchor", true, false)]
    [InlineData(RobotsTxtRule.IgnoreAndReport, false, false, "Anchor", true, true)]
    [InlineData(RobotsTxtRule.IgnoreAndReport, true, false, "Root", false, false)]
    [InlineData(RobotsTxtRule.Respect, true, true, "Root", false, true)]
    public void CheckAndSaveFollowTheRobotsRule(RobotsTxtRule rule, bool staging, bool saveDisallowed, string source,
        bool check, bool save)
    {
        var config = new WebsiteAuditorConfiguration { RobotsTxtRule = rule, IsStagingSite = staging, SaveDisallowedUrls = saveDisallowed };
        var uriSource = Enum.Parse<UriSource>(source);

        Assert.Equal(check, RobotsDotTextHelper.ShouldCheckRobotsTxt(config, uriSource));
        Assert.Equal(save, RobotsDotTextHelper.ShouldSaveDisallowedUris(config, uriSource));
    }

    // IsUrlAllowed takes a relative URL too: it is resolved against the robots.txt host.
    [Fact]
    public void RelativeUrlFollowsTheDisallowRule()
    {
        var robots = new RobotsDotText(new Uri("http://example.test/"), "User-agent: *\nDisallow: /private\n");

        Assert.False(robots.IsUrlAllowed("/private/page", "*", out var rule));
        Assert.Equal("/private", rule);
    }

    // A URI recorded as disallowed gives back its rule when looked up by its hash.
    [Fact]
    public void RecordedDisallowedUriRuleIsFoundByItsHash()
    {
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using (var create = connection.CreateCommand())
        {
            create.CommandText = """
                CREATE TABLE DisallowedUris (UriHash INTEGER PRIMARY KEY, Url TEXT, Rule TEXT, UriSource INTEGER);
                INSERT INTO DisallowedUris VALUES (7, 'http://example.test/private/page', '/private', 0);
                """;
            create.ExecuteNonQuery();
        }
        using var command = connection.CreateCommand();

        Assert.Equal("/private", new GetDisallowedUriRuleQuery(new GetDisallowedUriRuleQuery.QueryParams { UriHash = 7 }).Execute(command));
    }
}
