using Dalrotix.Core.ContentSearch;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Html;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Serilog.Core;
using Xunit;

namespace Dalrotix.Tests.Content;

/// <summary>
/// Content search as the URL analyser runs it on a crawled page: the page's parsed documents and
/// its text, one row per search item with a match.
/// </summary>
public sealed class ContentSearcherTests
{
    private const string Html = """
        <html><head><title>Cookie notice</title></head><body>
        <nav><a href="/privacy">Privacy</a></nav>
        <main><p>We use cookies. Read the Cookie policy; this cookie banner asks for consent.</p>
        <p>Contact privacy@a.test or our GDPR officer.</p></main>
        <footer>You may opt out at any time. Cookie settings.</footer>
        </body></html>
        """;

    private static Dictionary<string, int> Search(string url, params ContentSearchItem[] items)
    {
        using var documents = new PageHtmlDocuments(Logger.None, PageHtmlDocuments.GetHtmlParserOptions(parseFullDocument: true));
        documents.AddResponseAndRenderedHtml(Html);
        var page = new CrawledPage(new Uri(url)) { Data = new PageData { HtmlDocument = documents } };

        var rows = ContentSearcher.Create([.. items], Logger.None).Search(page, "page text");
        Assert.All(rows, r => Assert.Equal(page.UriHash, r.UrlHash));
        return rows.ToDictionary(r => r.Term, r => r.Count);
    }

    [Fact]
    public void Simple_term_counts_whole_words_in_the_selected_element_only()
    {
        var anyCase = new ContentSearchItem { Advanced = false, Term = "cookie", IgnoreCase = true, CssSelector = "main" };
        var exactCase = new ContentSearchItem { Advanced = false, Term = "Cookie" };
        var absent = new ContentSearchItem { Advanced = false, Term = "newsletter" };

        var found = Search("https://a.test/", anyCase, exactCase, absent);

        // In <main>: "Cookie" and "cookie" (not "cookies"); on the whole page "Cookie" three times
        // (title, main, footer). A term with no match gives no row.
        Assert.Equal(new Dictionary<string, int> { ["cookie"] = 2, ["Cookie"] = 3 }, found);
    }

    [Fact]
    public void Advanced_item_counts_its_terms_unless_a_negative_term_or_an_excluded_url_matches()
    {
        ContentSearchItem Item(string name, string negativeTerms = "", string urlPatterns = "") => new()
        {
            Name = name, Terms = "privacy\nGDPR", TermsIgnoreCase = true, CssSelector = "body", NegativeTerms = negativeTerms, UrlPatterns = urlPatterns,
        };

        var found = Search("https://a.test/blog/cookies",
            Item("plain"), Item("negated", negativeTerms: "opt out"), Item("excluded", urlPatterns: "-/blog/"), Item("included", urlPatterns: "/blog/"));

        // "Privacy" (link), "privacy" (address) and "GDPR" in the body.
        Assert.Equal(new Dictionary<string, int> { ["plain"] = 3, ["included"] = 3 }, found);
    }

    [Fact]
    public void Advanced_item_with_terms_on_crlf_lines_counts_only_those_terms()
    {
        var item = new ContentSearchItem
        {
            Name = "crlf", Terms = "privacy\r\nGDPR", TermsIgnoreCase = true, CssSelector = "body", NegativeTerms = "newsletter\r\nunsubscribe",
        };

        Assert.Equal(new Dictionary<string, int> { ["crlf"] = 3 }, Search("https://a.test/", item));
    }

    [Fact]
    public void Body_without_links_item_leaves_the_links_for_the_items_after_it()
    {
        var withoutLinks = new ContentSearchItem { Advanced = false, Term = "Privacy", CssSelector = "body-a" };
        var inBody = new ContentSearchItem { Advanced = false, Term = "Privacy", CssSelector = "body" };

        // "Privacy" is only the link text: the body-a item finds nothing, the body item after it
        // still finds the link.
        Assert.Equal(new Dictionary<string, int> { ["Privacy"] = 1 }, Search("https://a.test/", withoutLinks, inBody));
    }
}
