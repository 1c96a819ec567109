using System.Net;
using Dalrotix.Core.Http;
using Dalrotix.Core.UrlChecker;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Resources;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Licensing;
using Serilog.Core;
using Xunit;

namespace Dalrotix.Tests.WebsiteAuditor;

/// <summary>
/// Status checks that follow a URL spot check (the links and resources of the checked page) run
/// under that check's context: the check's cookies go only to its own host, each URL is requested
/// once per check, and a check that is unknown or expired is refused.
/// </summary>
public class UrlSpotCheckerStatusTests
{
    [Fact]
    public void FollowUpStatusChecksSendCookiesInScopeOnlyRequestEachUrlOnceAndRefuseUnknownChecks()
    {
        var sent = new List<(Uri Uri, CookieCollection? Cookies)>();
        var checker = new UrlSpotChecker(Logger.None, null!, null!, null!, (uri, _, cookies, _) =>
        {
            sent.Add((uri, cookies));
            return new HttpRequestHttpWebResponseWrapper(null!) { StatusCode = HttpStatusCode.OK, Content = "body", Bytes = [1] };
        });
        var page = new Uri("http://spot-check-a.test/page");
        CookieJar.AddCoookie(page, new Cookie("session", "s1", "/", "spot-check-a.test"));
        var checkId = checker.KeepContextForFollowUps(new WebsiteAuditorConfiguration(), CrawlCredentialScope.ForHost(page)).CheckId;

        var first = checker.HttpStatusCheck(new Uri("http://spot-check-a.test/other"), new WebsiteAuditCrawlSettings(), checkId);
        var again = checker.HttpStatusCheck(new Uri("http://spot-check-a.test/other"), new WebsiteAuditCrawlSettings(), checkId);
        checker.HttpStatusCheck(new Uri("http://spot-check-b.test/"), new WebsiteAuditCrawlSettings(), checkId);

        Assert.Same(first, again);
        Assert.Equal(HttpStatusCode.OK, first.StatusCode);
        Assert.Null(first.Content);
        Assert.Null(first.Bytes);
        Assert.Equal(2, sent.Count);
        Assert.Equal("s1", sent[0].Cookies?["session"]?.Value);
        Assert.Null(sent[1].Cookies);

        Assert.Null(checker.HttpStatusCheck(page, new WebsiteAuditCrawlSettings(), "no-such-check"));
        Assert.Equal(2, sent.Count);
    }

    [Fact]
    public void ResourcesAreNotDisallowedWhenNoRobotsTxtWasFound()
    {
        var checker = new UrlSpotChecker(Logger.None, null!, null!, null!, (_, _, _, _) => null!);
        var page = new UrlResource { Resources = [new Resource { Url = "http://spot-check-a.test/site.css", UrlHash = 1 }] };

        checker.RecordCheckedPage(null, "", null, page);

        Assert.False(Assert.Single(checker.GetResources()).Disallowed);
    }
}
