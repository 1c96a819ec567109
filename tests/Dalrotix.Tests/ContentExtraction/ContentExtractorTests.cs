/*
 * Parses one fixed HTML snippet into a queryable document and runs ContentExtractor on it, one
 * extraction item at a time. The rows that come back are checked for number formatting, the Check
 * operation, URL resolution of an attribute, and page limits set by URL path.
 */
using Dalrotix.Core.ContentExtraction;
using Dalrotix.Core.Crawler;
using Dalrotix.HtmlParser;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Serilog.Core;
using Xunit;

namespace Dalrotix.Tests.ContentExtraction;

public class ContentExtractorTests
{
    private const string Html = "<html><body><span class=\"p\">Price: 1,250 EUR</span><span class=\"p\">n/a</span>"
                                + "<a href=\"/contact\">Contact</a></body></html>";

    /// <summary>
    /// The default page URL sits under /shop/, so an item limited to "/blog/" does not match it.
    /// </summary>
    private static List<ContentExtractionData> Extract(ContentExtractionItem item, string url = "https://example.com/shop/item", bool testMode = false)
    {
        using var document = QueryableHtmlDocumentFactory.ToQueryableHtmlDocument(Html.AsMemory());
        var extractor = ContentExtractor.Create([item], Logger.None, testMode);
        return extractor.ExtractData(new CrawledPage(new Uri(url)), document);
    }

    [Fact]
    public void NumberFormatDropsValuesWithoutANumber()
    {
        // Of the two span.p elements, "Price: 1,250 EUR" gives 1250 with the comma read as a group
        // separator. "n/a" has no number and gives no row.
        var rows = Extract(new ContentExtractionItem { Name = "price", Path = "span.p", Format = ContentExtractionFormat.Number, Operation = ContentExtractionOperation.All });

        Assert.Equal([1250L], rows.Select(r => r.Value));
    }

    [Fact]
    public void CheckGivesZeroWhenNothingMatchesAndUrlAttributeIsResolved()
    {
        var check = Extract(new ContentExtractionItem { Name = "missing", Path = "div.none", Operation = ContentExtractionOperation.Check });
        var link = Extract(new ContentExtractionItem { Name = "link", Path = "a", Data = ContentExtractionDataType.Attribute, AttributeName = "href", Format = ContentExtractionFormat.Url });

        // Check still yields exactly one row when nothing matches, and its value is 0.
        Assert.Equal(0, Assert.Single(check).Value);
        Assert.Equal("https://example.com/contact", Assert.Single(link).Value);
    }

    [Fact]
    public void UrlPathsLimitPagesUnlessTesting()
    {
        var item = new ContentExtractionItem { Name = "price", Path = "span.p", UrlPaths = "/blog/" };

        Assert.Empty(Extract(item));
        // The same item returns rows with testMode on, even though the page is outside "/blog/".
        Assert.NotEmpty(Extract(item, testMode: true));
    }
}
