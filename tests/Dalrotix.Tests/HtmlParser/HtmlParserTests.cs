/*
 * Parses one deliberately malformed page through the crawler's own PageHtmlDocuments path. It
 * checks the head metadata, the HTML5 body tree, CSS paths and their hashes, link areas, extracted
 * text and word counts, and duplicate-content hashes and MinHash signatures. Further tests feed
 * their own inputs to srcset selection, attribute stripping, Accept-Language lookup, the sanitizer
 * and the saver's file links. Link-area configuration comes from a DispatchProxy that answers only
 * the getters a test fills and returns defaults for all others.
 */
using System.Reflection;
using Dalrotix.Analysers.Html;
using Dalrotix.Core.Html;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.HtmlParser;
using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.HtmlParser.Abstractions.Dom;
using Dalrotix.HtmlParser.Abstractions.Text;
using Dalrotix.HtmlParser.Css;
using Dalrotix.HtmlParser.Html.Srcset;
using Dalrotix.HtmlParser.QueryExtensions;
using Dalrotix.HtmlParser.TextExtraction;
using Dalrotix.HtmlParser.Uris;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Xunit;

namespace Dalrotix.Tests.HtmlParser;

public class HtmlParserTests
{
    // Malformed on purpose: unclosed <p>, a <div> inside <p> and a stray </span>. A browser
    // repairs all of these.
    private const string Page = """
        <!DOCTYPE html>
        <html lang=" en-GB ">
        <head>
          <meta charset="utf-8">
          <title>  Blue   Widgets |
             Shop </title>
          <meta name="Description" content="All about widgets">
          <meta name="ROBOTS" content="noindex, follow">
          <meta http-equiv="refresh" content="5; URL='/next-page'">
          <link rel="next" href="/page/2">
          <script>var x = "<p>not text</p>";</script>
          <style>p { color: red }</style>
          <noscript><img src="/pixel.gif"></noscript>
        </head>
        <body>
          <header id="site-header"><nav><a href="/">Home</a> <a href="/about">About  us</a></nav></header>
          <main>
            <h1>Blue <b>Widgets</b></h1>
            <p>First paragraph with <a href="../catalogue/item?id=1" data-dalrotix="exclude">a link</a> inside
            <div>block inside p</div>
            <p>Second paragraph</span> still second.
            <p hidden>Hidden text</p>
            <p style="display: none">Also hidden</p>
            <h2>Details</h2>
            <ul class="pagination"><li><a href="?page=2">2</a></li></ul>
          </main>
          <footer><p>Footer words here</p></footer>
        </body>
        </html>
        """;

    /// <summary>
    /// Each call builds a new PageHtmlDocuments with full-document parser options. Two calls on the
    /// same HTML therefore give two separate documents, which the hash tests rely on.
    /// </summary>
    private static IQueryableHtmlDocument ParseAsCrawler(string html)
    {
        // The crawler's own path: PageHtmlDocuments parses response and rendered HTML.
        var documents = new PageHtmlDocuments(Serilog.Core.Logger.None, PageHtmlDocuments.GetHtmlParserOptions(parseFullDocument: true));
        documents.AddResponseAndRenderedHtml(html);
        return documents.HtmlDocument;
    }

    [Fact]
    public void Head_is_read_as_a_browser_reads_it()
    {
        var document = ParseAsCrawler(Page);

        // The title's runs of spaces and its line break collapse to single spaces, and its ends
        // are trimmed.
        Assert.Equal("Blue Widgets | Shop", document.Title());
        // The padded lang value " en-GB " comes back trimmed.
        Assert.Equal("en-GB", document.Lang);
        // The page writes "Description" and "ROBOTS", so both lookups match the meta name whatever
        // its case.
        Assert.Equal("All about widgets", document.Meta("description", "content"));
        Assert.Equal("noindex, follow", document.MetaByName("robots")?.GetAttribute("content"));
        // The URL is taken from after "URL=" in the refresh content, without its single quotes.
        Assert.Equal("/next-page", document.MetaRefreshUrl());
        // The link with rel="next" in the head is enough to report next/prev pagination.
        Assert.True(document.HasNextPrevPagination());
        Assert.Equal("html", document.Document.Doctype.Name);
        // script and style stay in the head; their content is raw text, not elements.
        Assert.Null(document.QuerySelector("script p"));
        Assert.Empty(document.Head.InvalidHeadElements());
        // With scripting on (as in the rendering browser) noscript holds text, so its img neither
        // ends the head nor becomes an element.
        Assert.Contains("<img src=\"/pixel.gif\">", document.Head.QuerySelector("noscript").TextContent);
        // The only img on the page is text inside noscript, so no images are found.
        Assert.Empty(document.Images());
    }

    [Fact]
    public void Body_tree_selectors_and_links_follow_html5_parsing()
    {
        var document = ParseAsCrawler(Page);

        // <div> closes the open <p>, so the div is a sibling of the first paragraph.
        var div = document.QuerySelector("main > div");
        Assert.NotNull(div);
        Assert.Equal("block inside p", div.TextContent);
        Assert.Null(document.QuerySelector("p div"));

        // Links come back in document order, with their href attributes as written and not
        // resolved.
        var links = document.QuerySelectorAll("a[href]");
        Assert.Equal(["/", "/about", "../catalogue/item?id=1", "?page=2"], links.Select(a => a.GetAttribute("href")));
        var pageUri = new Uri("https://example.com/shop/widgets/blue");
        // Resolving against /shop/widgets/blue starts from the folder /shop/widgets/, and ".."
        // climbs to /shop/, which gives /shop/catalogue/item?id=1.
        Assert.Equal("https://example.com/shop/catalogue/item?id=1", new Uri(pageUri, links[2].GetAttribute("href")).AbsoluteUri);
        // This link carries data-dalrotix="exclude", so ShouldExclude reports true for it.
        Assert.True(links[2].ShouldExclude());

        // The same node always comes back as the same wrapper, so ancestors can be compared.
        Assert.Same(document.QuerySelector("main"), links[2].GetAncestors().First(e => e.LocalName == "main"));
        // Exactly one pagination candidate is found on this page, and it counts as having links.
        Assert.Single(document.FindPaginationCandidates());
        Assert.True(document.FindPaginationCandidates().HasPaginationWithLinks());

        // A selector with an unclosed attribute bracket throws DomException rather than matching
        // nothing.
        Assert.Throws<DomException>(() => document.QuerySelectorAll("a[href"));
    }

    [Fact]
    public void Css_path_names_the_element_and_its_hash_is_stable()
    {
        var document = ParseAsCrawler(Page);
        var about = document.QuerySelectorAll("nav a")[1];

        // The path for the "About us" link, the second a inside nav.
        var path = new CssSelectorBuilder(about, true, true, true).ToString();

        // nth-child counts element children only. Head is html's first child, so body is
        // nth-child(2). Header is body's first child, and the About link is nav's second. For html
        // only the presence of lang appears, not its value.
        Assert.Equal("html[lang] > body:nth-child(2) > header#site-header:nth-child(1) > nav:nth-child(1) > a[href]:nth-child(2)", path);
        // Querying with the built path finds the very same element wrapper, so the path
        // round-trips.
        Assert.Same(about, document.QuerySelector(path));
        // Two separate parses of the same HTML give equal hashes, so the hash does not depend on
        // object identity.
        Assert.Equal(new CssSelectorBuilder(about).BuildHash(), new CssSelectorBuilder(ParseAsCrawler(Page).QuerySelectorAll("nav a")[1]).BuildHash());
        // The first link's parent, the nav element, hashes differently from the About link.
        Assert.NotEqual(new CssSelectorBuilder(about).BuildHash(), new CssSelectorBuilder(document.QuerySelectorAll("nav a")[0].ParentElement).BuildHash());
    }

    [Fact]
    public void Link_area_selectors_from_the_configuration_decide_the_area()
    {
        var document = ParseAsCrawler(Page);
        // The footer selector "footer[" cannot be parsed, while the header and content selectors
        // are valid.
        var settings = new HtmlLinkLocationSettings(ConfigurationWith(header: "#site-header", footer: "footer[", content: "main"));

        // The broken footer selector is dropped; the other two are kept.
        Assert.Equal(2, settings.ParsedAreaSelectors.Count);
        // The first "nav a" lies inside #site-header, so its area resolves to Header.
        Assert.True(HtmlLinkLocationSettings.TryResolveArea(document.QuerySelector("nav a"), settings, out var area));
        Assert.Equal(LinkLocation.Header, area);
        // The first "main a" is the catalogue link inside main, so its area resolves to Content.
        Assert.True(HtmlLinkLocationSettings.TryResolveArea(document.QuerySelector("main a"), settings, out area));
        Assert.Equal(LinkLocation.Content, area);
    }

    [Fact]
    public void Text_extraction_gives_the_visible_blocks_and_headings()
    {
        var document = ParseAsCrawler(Page);
        var results = new TextExtractor(Serilog.Core.Logger.None, new TextExtractorOptions()).ExtractText(document);

        // The paragraphs with the hidden attribute or display: none give no block. The header/nav
        // and footer text does not appear in this list. The bold Widgets joins the rest of its h1.
        Assert.Equal(
            ["Blue Widgets", "First paragraph with a link inside", "block inside p", "Second paragraph still second.", "Details", "2"],
            results.Text.Select(t => t.TextAsMemory.ToString()));
        Assert.Equal(1, results.Header1Count);
        Assert.Equal(1, results.Header2Count);
        // Content leaves out header/nav and footer; the document count keeps them.
        Assert.Equal(17, results.TotalContentWords);
        Assert.Equal(17 + 3 + 3, results.TotalDocumentWords);

        // Excluding ul.pagination and h2 removes "2" and "Details", one word each, so the content
        // count falls from 17 to 15.
        var excluded = new TextExtractor(Serilog.Core.Logger.None, new TextExtractorOptions { ContentCssSelector = "main", ExcludedSelectors = ["ul.pagination", "h2"] })
            .ExtractText(document);
        Assert.Equal(15, excluded.TotalContentWords);
        Assert.Equal(0, excluded.Header2Count);

        // The page analyser reads the extracted headings.
        var textResults = new TextAnalyser(Serilog.Core.Logger.None, new TextAnalyserOptions()).Analyse(results);
        Assert.Equal("Blue Widgets", textResults.Header1);
        // The h1 text "Blue Widgets" counts as two words.
        Assert.Equal(2, textResults.Header1WordCount);
        Assert.Equal("Details", textResults.Header2);
    }

    [Fact]
    public void Duplicate_content_hashes_match_identical_pages_only()
    {
        var extractor = new TextExtractor(Serilog.Core.Logger.None, new TextExtractorOptions());
        var words = string.Join(' ', Enumerable.Range(0, 200).Select(i => $"word{i}"));
        var page = $"<html><body><main><p>{words}</p></main></body></html>";
        // samePage differs only by an HTML comment, so its visible text matches page while its
        // source does not.
        var samePage = $"<html><body><main><p>{words}</p></main><!-- other markup --></body></html>";
        // nearPage changes one of the 200 words, and otherPage shares none of them.
        var nearPage = $"<html><body><main><p>{words.Replace("word150", "changed")}</p></main></body></html>";
        var otherPage = $"<html><body><main><p>{string.Join(' ', Enumerable.Range(0, 200).Select(i => $"other{i}"))}</p></main></body></html>";

        var a = extractor.ExtractText(ParseAsCrawler(page)).Text;
        var b = extractor.ExtractText(ParseAsCrawler(samePage)).Text;
        var near = extractor.ExtractText(ParseAsCrawler(nearPage)).Text;
        var other = extractor.ExtractText(ParseAsCrawler(otherPage)).Text;

        // Text hashes agree for page and samePage, while the source hashes checked two lines below
        // differ. The text hash therefore ignores markup that adds no text.
        Assert.Equal(a.Hash(), b.Hash());
        Assert.NotEqual(a.Hash(), near.Hash());
        Assert.NotEqual(ParseAsCrawler(page).Document.Source.Hash, ParseAsCrawler(samePage).Document.Source.Hash);

        // The dictionary is shared by every WordIds call, so the same word gets the same id on
        // every page and the signatures can be compared.
        var ids = new Dictionary<string, int>();
        List<int> WordIds(List<Dalrotix.HtmlParser.Abstractions.TextExtraction.TextExtractorItem> items) =>
            items.SelectMany(i => i.WordsAsMemory).Select(w => ids.TryGetValue(w.ToString(), out var id) ? id : ids[w.ToString()] = ids.Count + 1).ToList();

        var signatureA = MinHashGenerator.Instance.GetMinHashSignatures(WordIds(a));
        var signatureNear = MinHashGenerator.Instance.GetMinHashSignatures(WordIds(near));
        var signatureOther = MinHashGenerator.Instance.GetMinHashSignatures(WordIds(other));

        Assert.Equal(MinHashGenerator.SignatureSize, signatureA.Length);
        Assert.Equal(MinHashGenerator.Instance.GetMinHashSignaturesAsString(WordIds(a)), MinHashGenerator.Instance.GetMinHashSignaturesAsString(WordIds(b)));
        // These are the fractions of signature positions that agree. Near shares 199 of 201
        // distinct words, a Jaccard similarity of about 0.99, which the 0.85 floor leaves room
        // for. The other page shares no words, so its agreement should stay near 0.
        var nearAgreement = signatureA.Zip(signatureNear).Count(p => p.First == p.Second) / (double)signatureA.Length;
        var otherAgreement = signatureA.Zip(signatureOther).Count(p => p.First == p.Second) / (double)signatureA.Length;
        Assert.InRange(nearAgreement, 0.85, 1.0);
        Assert.InRange(otherAgreement, 0.0, 0.05);
        // With no word ids, the string form of the signature is empty.
        Assert.Equal("", MinHashGenerator.Instance.GetMinHashSignaturesAsString([]));
    }

    [Fact]
    public void Srcset_selection_follows_viewport_and_pixel_ratio()
    {
        const string srcset = "small.jpg 480w, medium.jpg 960w, large.jpg 1920w";

        // A 50vw slot on a 1000px screen at 2x needs 1000 pixels: medium (960w) is too small.
        Assert.True(SrcsetSelector.TrySelect("", srcset, "(max-width: 600px) 100vw, 50vw", 0, false, 1000, 2, out var range, out var hasMatch));
        Assert.True(hasMatch);
        Assert.Equal("large.jpg", srcset[range]);

        // At a 500px viewport the max-width query matches, so the slot is 100vw, or 500 pixels at
        // 1x. small (480w) is too narrow, and medium (960w) is the first wide enough.
        Assert.True(SrcsetSelector.TrySelect("", srcset, "(max-width: 600px) 100vw, 50vw", 0, false, 500, 1, out range, out _));
        Assert.Equal("medium.jpg", srcset[range]);

        // With density descriptors and no 1x candidate, src is the 1x image and wins at 1x.
        Assert.True(SrcsetSelector.TrySelect("img.jpg", "img@2x.jpg 2x", "", 0, false, 1000, 1, out _, out hasMatch));
        Assert.False(hasMatch);
        // A srcset made only of a comma and spaces has no candidates, so TrySelect fails.
        Assert.False(SrcsetSelector.TrySelect("", " , ", "", 0, false, 1000, 1, out _, out _));

        // At the common 16px default, 40em is 640px, which a 1000px viewport exceeds.
        Assert.True(SrcsetSelector.TryMatchMedia("screen and (min-width: 40em)", 1000, out var matches) && matches);
        // Only a width is passed in, so the orientation query returns false.
        Assert.False(SrcsetSelector.TryMatchMedia("(orientation: portrait)", 1000, out _));
    }

    [Fact]
    public void Internal_attributes_are_stripped_from_stored_html()
    {
        var document = ParseAsCrawler(Page);

        // Strips the internal attributes from the source of the document parsed above.
        var stripped = document.Document.Source.StripInternalAttributesAsString();

        Assert.DoesNotContain("data-dalrotix", stripped);
        // Apart from the removed attribute, the anchor keeps its href and text exactly.
        Assert.Contains("<a href=\"../catalogue/item?id=1\">a link</a>", stripped);
    }

    [Fact]
    public void Accept_language_follows_the_first_matching_url_pattern()
    {
        var lookup = AcceptedLanguageLookup.Load("en-GB",
        [
            new AcceptLanguage { Code = "fr-FR", UrlPattern = "/fr/" },
            new AcceptLanguage { Code = "de-DE", UrlPattern = "https://example.de/" },
            new AcceptLanguage { Code = "es-ES", UrlPattern = "*lang=es*" },
            new AcceptLanguage { Code = "it-IT", UrlPattern = "" }
        ]);

        // The pattern "/fr/" matches the path "/FR/", so this matching ignores case.
        Assert.Equal("fr-FR", lookup.LanguageCode(new Uri("https://example.com/FR/page")));
        Assert.Equal("de-DE", lookup.LanguageCode(new Uri("https://example.de/any")));
        // An asterisk pattern can match inside the query string, not only the path.
        Assert.Equal("es-ES", lookup.LanguageCode(new Uri("https://example.com/p?lang=es")));
        // A host pattern does not match the path of another host, and no match gives the default.
        Assert.Equal("en-GB", lookup.LanguageCode(new Uri("https://example.com/https://example.de/")));
        // None of the patterns matches here, so the default "en-GB" given to Load is returned.
        Assert.Equal("en-GB", lookup.LanguageCode(new Uri("https://example.com/")));
    }

    // A body header is not the head, and a JSON-LD script does not hide the JavaScript after it.
    [Fact]
    public void Sanitizer_removes_body_scripts_after_a_json_ld_script()
    {
        var result = Dalrotix.HtmlParser.Common.HtmlSanitizer.Sanitize(
            "<html><body><p>Hi</p><header>Top</header><script type=\"application/ld+json\">{}</script><script>go()</script></body></html>",
            new Dalrotix.HtmlParser.Common.HtmlSanitizationOptions { RemoveJavaScriptScriptTags = true });

        // No exception is reported, the JSON-LD script survives, and the plain script after it is
        // removed.
        Assert.Null(result.Exception);
        Assert.Contains("application/ld+json", result.SanitizedHtml);
        Assert.DoesNotContain("go()", result.SanitizedHtml);
    }

    // A saved file for a URL with a query gets the query hash before its extension, so its type is kept.
    [Fact]
    public void Saver_link_for_a_url_with_a_query_keeps_the_extension()
    {
        var saver = new HtmlSaver(new HtmlSaveConfiguration(), null, logger: Serilog.Core.Logger.None);

        var link = saver.BuildLink(new Uri("http://example.com/css/site.css?v=2"));

        // The query ?v=2 no longer appears in the link, and 32 lowercase hex characters sit
        // between the file name and .css.
        Assert.Matches(@"^http://example\.com/css/site\.[0-9a-f]{32}\.css$", link);
    }

    /// <summary>
    /// Builds an IWebsiteAuditorConfiguration without any concrete class. DispatchProxy routes
    /// every interface call to Invoke, and property getters arrive as methods named get_X, which is
    /// why the dictionary keys have that form.
    /// </summary>
    private static IWebsiteAuditorConfiguration ConfigurationWith(string header, string footer, string content)
    {
        var configuration = DispatchProxy.Create<IWebsiteAuditorConfiguration, ConfigurationProxy>();
        ((ConfigurationProxy)configuration).Values = new()
        {
            ["get_HeaderDomCssSelector"] = header,
            ["get_FooterDomCssSelector"] = footer,
            ["get_ContentAreaDomCssSelector"] = content
        };
        return configuration;
    }

    public class ConfigurationProxy : DispatchProxy
    {
        public Dictionary<string, object> Values { get; set; } = new();

        /// <summary>
        /// A member not in Values returns its type's default: a new instance for value types, so 0
        /// or false, and null for reference types.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
            => Values.TryGetValue(targetMethod!.Name, out var value) ? value
                : targetMethod.ReturnType.IsValueType ? Activator.CreateInstance(targetMethod.ReturnType) : null;
    }
}
