/*
 * Extracts on-page SEO facts from a parsed HTML page: the decoded title and meta description with
 * their lengths, the body word count, the Google Analytics and Tag Manager IDs found in script
 * tags, the page's links, and the first two h1 and h2 headings. The CrawledPage overload parses
 * links into the page if it has none, then calls AnalyzeHtmlElements. The overload for callers
 * without a CrawledPage calls it directly. That method fills a new
 * BasicHtmlDocumentAnalyzerResults object and returns it. If cancellation was already requested,
 * the results come back with every property at its default.
 */
using CsQuery;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.Crawler;

namespace Dalrotix.Core.Content
{
    internal class BasicHtmlDocumentAnalyzer
    {
        /// <summary>
        /// Checked only once, at the start of AnalyzeHtmlElements, so a cancellation requested
        /// after that point does not stop the analysis.
        /// </summary>
        private readonly CancellationToken _cancellationToken;
        private readonly UrlRewriter _urlRewriter;

        /// <summary>
        /// Matches "UA-", then digits, a dash and more digits, and yields the whole ID, for example
        /// "UA-12345-1".
        /// </summary>
        private static readonly Regex GoogleAnalyticsCode = new Regex(@"(UA-[0-9]+-[0-9]+)");
        /// <summary>
        /// The match value includes the "GTM-" prefix, for example "GTM-ABC123". Because \w* allows
        /// zero characters, a bare "GTM-" also matches.
        /// </summary>
        private static readonly Regex GoogleTagManagerCode = new Regex(@"GTM-(\w*)");

        public BasicHtmlDocumentAnalyzer(CancellationToken cancellationToken, UrlRewriter urlRewriter)
        {
            _cancellationToken = cancellationToken;
            _urlRewriter = urlRewriter;
        }

        public BasicHtmlDocumentAnalyzerResults Analyze(CrawledPage crawledPage, CQ bodyDom)
        {
            // The links are parsed once from the body fragment and stored on the page, so later
            // analyses of the same page reuse them.
            if (crawledPage.HtmlLinks == null)
            {
                // Parse the links
                crawledPage.HtmlLinks = HtmlLinkParser.Instance.Links(crawledPage.UriHash, crawledPage.Uri, bodyDom, _urlRewriter, false, true);
            }

            // Response HTML is preferred when it holds any non-whitespace text. Otherwise the
            // rendered HTML is passed, and it may be null.
            if (!string.IsNullOrWhiteSpace(crawledPage.Content?.HtmlDocument?.ResponseHtml))
            {
                return AnalyzeHtmlElements(crawledPage.UriHash, crawledPage.Uri, crawledPage.RenderedDom, bodyDom, crawledPage.Content?.HtmlDocument?.ResponseHtml, crawledPage.HtmlLinks);
            }

            return AnalyzeHtmlElements(crawledPage.UriHash, crawledPage.Uri, crawledPage.RenderedDom, bodyDom, crawledPage.Content?.HtmlDocument?.RenderedHtml, crawledPage.HtmlLinks);
        }

        /// <summary>
        /// Lets callers supply the DOM and links directly. If links is null, they are parsed from
        /// the full document rather than from bodyDom.
        /// </summary>
        public BasicHtmlDocumentAnalyzerResults Analyze(long currentPageUriHash, Uri uri, CQ document,CQ bodyDom, string html, HtmlLinks links)
        {
            return AnalyzeHtmlElements(currentPageUriHash, uri, document, bodyDom, html, links);
        }

        private BasicHtmlDocumentAnalyzerResults AnalyzeHtmlElements(long currentPageUriHash,Uri uri, CQ document, CQ bodyDom, string html, HtmlLinks links)
        {
            var results = new BasicHtmlDocumentAnalyzerResults();

            // The caller gets an empty results object, not null, so it needs no null check.
            if (_cancellationToken.IsCancellationRequested)
            {
                return results;
            }

            // Get the page title
            var title = document.Title();
            var titles = document.Select("title");
            // Counts every title element, so a page with duplicate titles can be reported.
            var titleCount = titles?.Length ?? 0;

            if (!string.IsNullOrEmpty(title))
            {
                results.Title = System.Web.HttpUtility.HtmlDecode(title);
            }

            // Length is taken after HTML decoding, so "Fish &amp; Chips" counts as 11 characters,
            // not 15.
            results.TitleLength = results.Title?.Length ?? 0;

            if (titleCount > 1)
            {
                // The second title is taken from the raw element text, with whitespace collapsed
                // and trimmed before decoding. The first title comes from the Title() helper
                // instead.
                var secondTitle = document.Select("title")[1]?.InnerText.ConvertWhitespaceToSpaces().Trim();
                results.TitleSecond = System.Web.HttpUtility.HtmlDecode(secondTitle);
            }

            // Get the Meta description
            var description = document.Meta("description");
            if (!string.IsNullOrEmpty(description))
            {
                results.MetaDescription = System.Web.HttpUtility.HtmlDecode(description);
            }

            // Measured after decoding. It is 0 when no description exists, never null.
            results.MetaDescriptionLength = results.MetaDescription?.Length ?? 0;

            // Get the wordcount from the doc
            var bodies = document.Select("body");
            // Only the first body element is counted.
            if (bodies.Length > 0)
            {
                var bodyText = bodies[0].InnerText?.ConvertWhitespaceToSpaces();
                if (bodyText.IsNotNullOrEmpty())
                {
                    // Splitting on spaces with RemoveEmptyEntries ignores runs of spaces, so
                    // "Hello   world" counts as 2 words.
                    results.WordCount = bodyText.Split((new[] { ' ' }), StringSplitOptions.RemoveEmptyEntries).Length;
                }
            }

            // Extract any GA or GTM codes from the JavaScript
            var scriptElements = document.Select("script");

            var gaMatches = new System.Collections.Generic.List<string>();
            var gtmMatches = new System.Collections.Generic.List<string>();

            for (var i = 0; i < scriptElements.Length; i++)
            {
                var scriptElement = scriptElements[i];

                var scriptCode = string.Empty;

                // A src attribute takes precedence, so an external script's URL is scanned instead
                // of its inline text. For example, "gtm.js?id=GTM-ABC123" yields "GTM-ABC123".
                var src = scriptElement.GetAttribute("src");
                if (!string.IsNullOrWhiteSpace(src))
                {
                    scriptCode = src;
                }
                else
                {
                    var contents = scriptElement.TextContent;
                    // Inline scripts that are empty or whitespace-only are skipped.
                    if (string.IsNullOrWhiteSpace(contents))
                    {
                        continue;
                    }

                    scriptCode = contents;
                }

                var gaMatchResults = GoogleAnalyticsCode.Matches(scriptCode);
                if (gaMatchResults.Count > 0)
                {
                    for (var g = 0; g < gaMatchResults.Count; g++)
                    {
                        var foundMatch = gaMatchResults[g];
                        // IDs are de-duplicated across all scripts, and first-seen document order
                        // is kept, so index 0 is the earliest distinct ID.
                        if (!gaMatches.Contains(foundMatch.Value))
                        {
                            gaMatches.Add(foundMatch.Value);
                        }
                    }
                }

                var gtmMatchResults = GoogleTagManagerCode.Matches(scriptCode);
                if (gtmMatchResults.Count > 0)
                {
                    for (var g = 0; g < gtmMatchResults.Count; g++)
                    {
                        var foundMatch = gtmMatchResults[g];
                        if (!gtmMatches.Contains(foundMatch.Value))
                        {
                            gtmMatches.Add(foundMatch.Value);
                        }
                    }
                }
            }

            if (gaMatches.Count > 0)
            {
                results.GoogleAnalyticsCode = gaMatches[0];
                // The count is the number of distinct IDs, not the number of occurrences. Three
                // scripts repeating one ID give 1.
                results.GoogleAnalyticsCodeCount = gaMatches.Count;

                if (gaMatches.Count > 1)
                {
                    results.GoogleAnalyticsCodeSecond = gaMatches[1];
                }
            }

            if (gtmMatches.Count > 0)
            {
                results.GoogleTagManagerCount = gtmMatches.Count;
                results.GoogleTagManagerCode = gtmMatches[0];

                if (results.GoogleTagManagerCount > 1)
                {
                    results.GoogleTagManagerCodeSecond = gtmMatches[1];
                }
            }

            // get the links from the HTML
            if (links == null)
            {
                // This fallback parses the whole document, while Analyze(CrawledPage, ...) parses
                // only bodyDom.
                links = HtmlLinkParser.Instance.Links(currentPageUriHash, uri, document, _urlRewriter, false, true);
            }

            results.Links = links;

            var header1 = document.Select("h1").ToList();
            // Heading text is taken raw, unlike the title: it is neither HTML-decoded nor trimmed.
            // Its length is set only when the text is non-empty, and otherwise stays null.
            results.Header1 = header1.Count > 0 ? header1[0].InnerText : null;
            if (results.Header1.IsNotNullOrEmpty())
            {
                results.Header1Length = results.Header1.Length;
            }
            results.Header1Second = header1.Count > 1 ? header1[1].InnerText : null;

            // Same rules as h1: the first and second h2 in document order.
            var header2 = document.Select("h2").ToList();
            results.Header2 = header2.Count > 0 ? header2[0].InnerText : null;
            if (results.Header2.IsNotNullOrEmpty())
            {
                results.Header2Length = results.Header2.Length;
            }
            results.Header2Second = header2.Count > 1 ? header2[1].InnerText : null;

            return results;
        }
    }

    /// <summary>
    /// Holds the values filled by AnalyzeHtmlElements. Nullable lengths and counts stay null unless
    /// the matching value was found.
    /// </summary>
    internal class BasicHtmlDocumentAnalyzerResults
    {
        public int WordCount { get; set; }

        public string Title { get; set; }
        public string TitleSecond { get; set; }
        public int? TitleLength { get; set; }

        public string MetaDescription { get; set; }
        public int? MetaDescriptionLength { get; set; }

        public HtmlLinks Links { get; set; }

        public int? GoogleAnalyticsCodeCount { get; set; }
        public string GoogleAnalyticsCode { get; set; }
        public string GoogleAnalyticsCodeSecond { get; set; }

        public string GoogleTagManagerCode { get; set; }
        public string GoogleTagManagerCodeSecond { get; set; }
        public int? GoogleTagManagerCount { get; set; }

        public string Header1 { get; set; }
        public int? Header1Length { get; set; }

        public string Header1Second { get; set; }
        public int? Header1SecondLength { get; set; }

        public string Header2 { get; set; }
        public int? Header2Length { get; set; }

        public string Header2Second { get; set; }
        public int? Header2SecondLength { get; set; }
    }
}
