/*
 * Parses one HTML string through PageHtmlDocuments, wraps it in a CrawledPage and runs AmpAnalyzer
 * on it, then reads the AMP fields it writes into the UrlResource.
 */
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Html;
using Dalrotix.Core.WebsiteAuditor.Amp;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Licensing;
using Serilog.Core;
using Xunit;

namespace Dalrotix.Tests.WebsiteAuditor;

/// <summary>
/// The AMP fields the URL analyser sets on a page from its served and rendered HTML.
/// </summary>
public sealed class AmpAnalyzerTests
{
    [Fact]
    public void Amphtml_link_in_the_served_html_gives_the_amp_url()
    {
        using var documents = new PageHtmlDocuments(Logger.None, PageHtmlDocuments.GetHtmlParserOptions(parseFullDocument: true));
        // The same markup serves as both the response and the rendered HTML, so the link is
        // present in the served HTML.
        documents.AddResponseAndRenderedHtml("""<html><head><link rel="amphtml" href="/amp/"></head><body>Page</body></html>""");
        var page = new CrawledPage(new Uri("https://a.test/")) { Data = new PageData { HtmlDocument = documents } };
        var urlResource = new UrlResource("https://a.test/");

        new AmpAnalyzer(CancellationToken.None).Analyze(new WebsiteAuditorConfiguration(), page, urlResource);

        Assert.True(urlResource.HasAmpUrl);
        Assert.Equal("https://a.test/amp/", urlResource.AmpUrl);
        // NotEqual(true) accepts both false and null, since the link was also found in the served
        // HTML.
        Assert.NotEqual(true, urlResource.AmpUrlOnlyFoundInRenderedDom);
    }
}
