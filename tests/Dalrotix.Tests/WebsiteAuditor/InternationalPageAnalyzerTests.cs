/*
 * Runs the international page analyser on one page built from inline HTML and optional HTTP
 * headers, then checks the hreflang and language fields it sets on the page's UrlResource. The
 * Analyze helper gives every test the same root URL, configuration and URI cache, and stores the
 * HTML as both the response and the rendered DOM. It attaches a response only when headers are
 * given.
 */
using System.Collections.Specialized;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Html;
using Dalrotix.Core.Http;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.International;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Licensing;
using Serilog.Core;
using Xunit;

namespace Dalrotix.Tests.WebsiteAuditor;

/// <summary>
/// The language and hreflang fields the URL analyser sets on a page from its HTML and Link headers.
/// </summary>
public sealed class InternationalPageAnalyzerTests
{
    private static UrlResource Analyze(string html, NameValueCollection? headers = null)
    {
        var root = new Uri("https://a.test/");
        var configuration = new WebsiteAuditorConfiguration { Uri = root };
        var uriCache = new UriCache(new UriCacheOptions { RootUri = root, DomainUrl = "https://a.test", IncludeFragment = true });
        using var documents = new PageHtmlDocuments(Logger.None, PageHtmlDocuments.GetHtmlParserOptions(parseFullDocument: true));
        documents.AddResponseAndRenderedHtml(html);
        var page = new CrawledPage(root) { Data = new PageData { HtmlDocument = documents } };
        // Without headers the page gets no response object, so the Link-header path is reached
        // only by tests that pass headers.
        if (headers != null) page.HttpWebResponse = new HttpClientResponseWrapper { Headers = headers };
        var urlResource = new UrlResource("https://a.test/");

        new InternationalPageAnalyzer(uriCache, configuration, CancellationToken.None).Analyze(configuration, page, urlResource);
        return urlResource;
    }

    [Fact]
    public void Link_header_hreflang_url_with_a_query_string_is_read_as_the_url()
    {
        // The URL sits in angle brackets, followed by the rel and hreflang parameters. The '?' and
        // '=' inside the brackets must stay part of the URL rather than being read as parameters.
        var headers = new NameValueCollection { ["Link"] = "<https://a.test/de/?lang=de>; rel=\"alternate\"; hreflang=\"de\"" };

        var urlResource = Analyze("<html><head></head><body>a</body></html>", headers);

        Assert.Equal(["https://a.test/de/?lang=de"], urlResource.HreflangsAnnotations.Select(h => h.Url));
        Assert.Equal(1, urlResource.OutgoingHreflangCount);
    }

    [Fact]
    public void Two_outgoing_hreflangs_sharing_a_value_beside_a_self_reference_are_duplicates()
    {
        // The en link points at the page itself, so only the two fr links count as outgoing.
        // Because they share the value fr, they are duplicates.
        var urlResource = Analyze("""
            <html><head><link rel="alternate" hreflang="en" href="https://a.test/"><link rel="alternate" hreflang="fr" href="https://a.test/fr/">
            <link rel="alternate" hreflang="fr" href="https://a.test/fr2/"></head><body>a</body></html>
            """);

        Assert.Equal(2, urlResource.OutgoingHreflangCount);
        Assert.True(urlResource.ContainsDuplicateOutgoingHreflangAnnotations);
    }

    [Fact]
    public void Html_lang_with_unknown_language_and_region_codes_is_invalid()
    {
        // Neither qx nor QQ is accepted as a code, so the html lang attribute is flagged invalid.
        var urlResource = Analyze("""<html lang="qx-QQ"><head></head><body>a</body></html>""");

        Assert.True(urlResource.InvalidLanguage);
    }
}
