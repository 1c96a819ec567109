/*
 * Turns a page's raw HTTP response and its JavaScript-rendered HTML into an HTML fragment of
 * tabbed, side-by-side comparisons. The first GetDiffTabs overload parses both strings, runs a
 * ResponseVsRenderAnalyzer over them and hands the filled analyzer to the second overload. That
 * overload writes a tab menu and one pane per tab, each filled by GetDomDiff, GetLinksDiff,
 * GetImagesDiff, GetRenderedTextDiff or GetRenderedHtmlDiff. Those methods read the analyzer's
 * ResponsePageData and RenderedPageData, join lists into newline-separated text, diff them with
 * DiffPlex's SideBySideDiffBuilder and draw each pane through private builders. Colouring comes
 * from ClassName and change arrows from AppendChange, and user-visible text is HTML-encoded before
 * it is written.
 */
using System.Globalization;
using System.Text;
using DiffPlex.DiffBuilder.Model;
using Dalrotix.Common.Extensions;
using Dalrotix.HtmlParser;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Seo;

/// <summary>
/// Stateless helpers: every method builds its markup in a local StringBuilder and returns it or
/// appends to the builder passed in, so calls share nothing except the analyzer they are given.
/// </summary>
public static class ResponseVsRenderUiBuilder
{
    /// <summary>
    /// Any exception thrown while parsing, analysing or rendering is caught here, and the method
    /// then returns an empty string instead of partial markup.
    /// </summary>
    public static string GetDiffTabs(IWebsiteAuditorConfiguration configuration, Uri uri, string responseHtml, string renderedHtml)
    {
        try
        {
            var analyzer = new ResponseVsRenderAnalyzer();
            // A null HTML string becomes a null document, which is passed to the analyzer as it
            // is; an empty but non-null string is still parsed.
            var responseDocument = responseHtml != null ? QueryableHtmlDocumentFactory.ToQueryableFullHtmlDocument(responseHtml.AsMemory()) : null;
            var renderedDocument = renderedHtml != null ? QueryableHtmlDocumentFactory.ToQueryableFullHtmlDocument(renderedHtml.AsMemory()) : null;

            if (string.IsNullOrEmpty(renderedHtml))
                analyzer.Analyze(configuration, uri, responseDocument, renderedDocument);
            else
                analyzer.Analyze(configuration, uri, responseDocument, renderedDocument);

            // Rendering is delegated to the overload that takes an already filled analyzer, so
            // callers that hold one can skip the parsing step.
            return GetDiffTabs(analyzer);
        }
        catch
        {
            // ignore
        }
        // Reached only after an exception, because the try block returns on success.
        return string.Empty;
    }

    /// <summary>
    /// The output is a menu strip followed by five panes, and each menu item's data-tab value must
    /// equal the data-tab of its pane, or the tab will not switch to it.
    /// </summary>
    public static string GetDiffTabs(ResponseVsRenderAnalyzer analyzer)
    {
        var html = new StringBuilder();

        // The DOM item and its pane are the only ones given the active class, so the DOM
        // comparison is the one shown first.
        html.Append("<div class=\"ui menu tabs attached top\">");
        html.Append("<a class=\"active item\" data-tab=\"dom-diff\">DOM</a>");
        html.Append("<a class=\"item\" data-tab=\"links-diff\">Links</a>");
        html.Append("<a class=\"item\" data-tab=\"images-diff\">Images</a>");
        html.Append("<a class=\"item\" data-tab=\"text-diff\">Text</a>");
        html.Append("<a class=\"item\" data-tab=\"html-diff\">HTML</a>");
        html.Append("</div>");

        // Panes are written in the same order as the menu items: DOM, Links, Images, Text, then
        // HTML.
        html.Append("<div class=\"ui active tab attached bottom\" data-tab=\"dom-diff\">");
        html.Append(GetDomDiff(analyzer));
        html.Append("</div>");

        html.Append("<div class=\"ui tab attached bottom\" data-tab=\"links-diff\">");
        html.Append(GetLinksDiff(analyzer));
        html.Append("</div>");

        html.Append("<div class=\"ui tab attached bottom\" data-tab=\"images-diff\">");
        html.Append(GetImagesDiff(analyzer));
        html.Append("</div>");

        html.Append("<div class=\"ui tab attached bottom\" data-tab=\"text-diff\">");
        html.Append(GetRenderedTextDiff(analyzer));
        html.Append("</div>");

        html.Append("<div class=\"ui tab attached bottom\" data-tab=\"html-diff\">");
        html.Append(GetRenderedHtmlDiff(analyzer));
        html.Append("</div>");

        return html.ToString();
    }

    /// <summary>
    /// Writes a three-column grid in which each row holds a label, the response value and the
    /// rendered value. For hreflang, structured data and H1 to H3 it adds a row that diffs the
    /// individual entries. It inserts placeholder entries into the analyzer's rendered lists, so
    /// those lists are changed after this call.
    /// </summary>
    public static string GetDomDiff(ResponseVsRenderAnalyzer analyzer)
    {
        var html = new StringBuilder();
        html.Append("<div class=\"dom-diff\">");

        // Header row: the empty first cell keeps the two titles above the value columns.
        html.Append("<div class=\"diff-line\">");
        html.Append("<div>&nbsp;</div>");
        html.Append("<div class=\"dom-diff-header\">HTTP Response</div>");
        html.Append("<div class=\"dom-diff-header\">JavaScript Rendered</div>");
        html.Append("</div>");

        html.Append("<div class=\"diff-line\">");
        html.Append("<div><strong>Title</strong></div>");
        // Both value cells get the class computed from the same pair, so both sides of a row show
        // the same colour.
        html.Append($"<div class=\"{ClassName(analyzer.ResponsePageData.Title, analyzer.RenderedPageData.Title)}\">{System.Web.HttpUtility.HtmlEncode(analyzer.ResponsePageData.Title)}</div>");
        html.Append($"<div class=\"{ClassName(analyzer.ResponsePageData.Title, analyzer.RenderedPageData.Title)}\">{System.Web.HttpUtility.HtmlEncode(analyzer.RenderedPageData.Title)}</div>");
        html.Append("</div>");

        html.Append("<div class=\"diff-line\">");
        html.Append("<div><strong>Meta Description</strong></div>");
        html.Append($"<div class=\"{ClassName(analyzer.ResponsePageData.MetaDescription, analyzer.RenderedPageData.MetaDescription)}\">{System.Web.HttpUtility.HtmlEncode(analyzer.ResponsePageData.MetaDescription)}</div>");
        html.Append($"<div class=\"{ClassName(analyzer.ResponsePageData.MetaDescription, analyzer.RenderedPageData.MetaDescription)}\">{System.Web.HttpUtility.HtmlEncode(analyzer.RenderedPageData.MetaDescription)}</div>");
        html.Append("</div>");

        html.Append("<div class=\"diff-line\">");
        html.Append("<div><strong>Meta Robots</strong></div>");
        html.Append($"<div class=\"{ClassName(analyzer.ResponsePageData.Robots, analyzer.RenderedPageData.Robots)}\">{System.Web.HttpUtility.HtmlEncode(analyzer.ResponsePageData.Robots)}</div>");
        html.Append($"<div class=\"{ClassName(analyzer.ResponsePageData.Robots, analyzer.RenderedPageData.Robots)}\">{System.Web.HttpUtility.HtmlEncode(analyzer.RenderedPageData.Robots)}</div>");
        html.Append("</div>");

        html.Append("<div class=\"diff-line\">");
        html.Append("<div><strong>Canonical</strong></div>");
        html.Append($"<div class=\"{ClassName(analyzer.ResponsePageData.Canonical, analyzer.RenderedPageData.Canonical)}\">{System.Web.HttpUtility.HtmlEncode(analyzer.ResponsePageData.Canonical)}</div>");
        html.Append($"<div class=\"{ClassName(analyzer.ResponsePageData.Canonical, analyzer.RenderedPageData.Canonical)}\">{System.Web.HttpUtility.HtmlEncode(analyzer.RenderedPageData.Canonical)}</div>");
        html.Append("</div>");

        html.Append("<div class=\"diff-line\">");
        html.Append("<div><strong>Hreflang</strong></div>");
        // Counts are appended with InvariantCulture so the digits do not depend on the server's
        // culture.
        html.Append(CultureInfo.InvariantCulture, $"<div class=\"{ClassName(analyzer.ResponsePageData.HreflangCount, analyzer.RenderedPageData.HreflangCount)}\">{analyzer.ResponsePageData.HreflangCount}</div>");
        // Only the rendered cell carries the percentage arrow from the analyzer. When the change
        // is zero, AppendChange adds nothing and a trailing space is left after the count.
        html.Append(CultureInfo.InvariantCulture, $"<div class=\"{ClassName(analyzer.ResponsePageData.HreflangCount, analyzer.RenderedPageData.HreflangCount)}\">{analyzer.RenderedPageData.HreflangCount} {AppendChange(analyzer.HreflangChange)}</div>");
        html.Append("</div>");

        // The per-entry hreflang row is drawn only when at least one side has hreflang tags.
        if (analyzer.ResponsePageData.HreflangCount > 0 || analyzer.RenderedPageData.HreflangCount > 0)
        {
            // For each response hreflang entry that has no rendered entry with the same Hreflang
            // and Href (ordinal match), a default-constructed entry is inserted into the rendered
            // list at the same index. The index is clamped to the list length so Insert never goes
            // out of range.
            for (var i = 0; i < analyzer.ResponsePageData.Hreflang.Count; i++)
            {
                var tag = analyzer.ResponsePageData.Hreflang[i];
                if (!analyzer.RenderedPageData.Hreflang.Any(t => string.Equals(t.Hreflang, tag.Hreflang, StringComparison.Ordinal) && string.Equals(t.Href, tag.Href, StringComparison.Ordinal)))
                {
                    analyzer.RenderedPageData.Hreflang.Insert(Math.Min(i, analyzer.RenderedPageData.Hreflang.Count), new PageData.RelHreflang());
                }
            }

            // Each entry is written through its ToString, one per line. BuildHreflang later maps a
            // diff line back to its entry by comparing against that same ToString.
            var responseHreflang = string.Join("\n", analyzer.ResponsePageData.Hreflang.Select(i => i.ToString()));
            var renderedHreflang = string.Join("\n", analyzer.RenderedPageData.Hreflang.Select(i => i.ToString()));
            // ignoreWhiteSpace is passed as true to the side-by-side diff. OldText is the response
            // pane and NewText the rendered pane.
            var hreflangDiff = DiffPlex.DiffBuilder.SideBySideDiffBuilder.Diff(responseHreflang, renderedHreflang, ignoreWhiteSpace: true);

            html.Append("<div class=\"diff-line\">");
            html.Append("<div>&nbsp;</div>");
            // Each pane resolves its lines against its own page data: the response pane uses
            // ResponsePageData and the rendered pane uses RenderedPageData.
            BuildHreflang(html, analyzer.ResponsePageData, hreflangDiff.OldText);
            BuildHreflang(html, analyzer.RenderedPageData, hreflangDiff.NewText);
            html.Append("</div>");
        }

        html.Append("<div class=\"diff-line\">");
        html.Append("<div><strong>Structured Data</strong></div>");
        html.Append(CultureInfo.InvariantCulture, $"<div class=\"{ClassName(analyzer.ResponsePageData.SchemaCount, analyzer.RenderedPageData.SchemaCount)}\">{analyzer.ResponsePageData.SchemaCount}</div>");
        html.Append(CultureInfo.InvariantCulture, $"<div class=\"{ClassName(analyzer.ResponsePageData.SchemaCount, analyzer.RenderedPageData.SchemaCount)}\">{analyzer.RenderedPageData.SchemaCount} {AppendChange(analyzer.SchemaChange)}</div>");
        html.Append("</div>");

        // Structured-data strings get the same padding as the headings below: a response string
        // missing from the rendered list causes an empty string to be inserted into the rendered
        // list at the same, clamped, index.
        if (analyzer.ResponsePageData.SchemaCount > 0 || analyzer.RenderedPageData.SchemaCount > 0)
        {
            for (var i = 0; i < analyzer.ResponsePageData.Schema.Count; i++)
            {
                var tag = analyzer.ResponsePageData.Schema[i];
                if (!analyzer.RenderedPageData.Schema.Contains(tag))
                {
                    // Example: response ["A","B"], rendered ["B"]. At i=0 "A" is missing, so ""
                    // goes in at index Min(0,1)=0, giving ["","B"]. At i=1 "B" is present, so
                    // nothing changes. The diff then compares "A\nB" with "\nB".
                    analyzer.RenderedPageData.Schema.Insert(Math.Min(i, analyzer.RenderedPageData.Schema.Count), "");
                }
            }
            var responseSchema = string.Join("\n", analyzer.ResponsePageData.Schema);
            var renderedSchema = string.Join("\n", analyzer.RenderedPageData.Schema);

            var schemaDiff = DiffPlex.DiffBuilder.SideBySideDiffBuilder.Diff(
                responseSchema, renderedSchema, ignoreWhiteSpace: true);

            html.Append("<div class=\"diff-line\">");
            html.Append("<div>&nbsp;</div>");
            // Structured-data lines are shown as plain encoded text, because the entries are plain
            // strings and not tag objects.
            BuildStrings(html, schemaDiff.OldText);
            BuildStrings(html, schemaDiff.NewText);
            html.Append("</div>");
        }

        html.Append("<div class=\"diff-line\">");
        html.Append("<div><strong>Words</strong></div>");
        html.Append(CultureInfo.InvariantCulture, $"<div class=\"{ClassName(analyzer.ResponsePageData.WordCount, analyzer.RenderedPageData.WordCount)}\">{analyzer.ResponsePageData.WordCount}</div>");
        html.Append(CultureInfo.InvariantCulture, $"<div class=\"{ClassName(analyzer.ResponsePageData.WordCount, analyzer.RenderedPageData.WordCount)}\">{analyzer.RenderedPageData.WordCount} {AppendChange(analyzer.WordChange)}</div>");
        html.Append("</div>");

        html.Append("<div class=\"diff-line\">");
        html.Append("<div><strong>H1</strong></div>");
        html.Append(CultureInfo.InvariantCulture, $"<div class=\"{ClassName(analyzer.ResponsePageData.H1TagCount, analyzer.RenderedPageData.H1TagCount)}\">{analyzer.ResponsePageData.H1TagCount}</div>");
        html.Append(CultureInfo.InvariantCulture, $"<div class=\"{ClassName(analyzer.ResponsePageData.H1TagCount, analyzer.RenderedPageData.H1TagCount)}\">{analyzer.RenderedPageData.H1TagCount} {AppendChange(analyzer.H1TagChange)}</div>");
        html.Append("</div>");

        // The H1, H2 and H3 blocks follow one pattern: a count row, then, if either side has tags,
        // pad the rendered list, join both lists and draw the diff with BuildStrings.
        if (analyzer.ResponsePageData.H1TagCount > 0 || analyzer.RenderedPageData.H1TagCount > 0)
        {
            for (var i = 0; i < analyzer.ResponsePageData.H1Tags.Count; i++)
            {
                var tag = analyzer.ResponsePageData.H1Tags[i];
                if (!analyzer.RenderedPageData.H1Tags.Contains(tag))
                {
                    analyzer.RenderedPageData.H1Tags.Insert(Math.Min(i, analyzer.RenderedPageData.H1Tags.Count), "");
                }
            }
            var responseChanges = string.Join("\n", analyzer.ResponsePageData.H1Tags);
            var renderedChanges = string.Join("\n", analyzer.RenderedPageData.H1Tags);
            var headingDiff = DiffPlex.DiffBuilder.SideBySideDiffBuilder.Diff(responseChanges, renderedChanges, ignoreWhiteSpace: true);

            html.Append("<div class=\"diff-line\">");
            html.Append("<div>&nbsp;</div>");
            BuildStrings(html, headingDiff.OldText);
            BuildStrings(html, headingDiff.NewText);
            html.Append("</div>");
        }

        html.Append("<div class=\"diff-line\">");
        html.Append("<div><strong>H2</strong></div>");
        html.Append(CultureInfo.InvariantCulture, $"<div class=\"{ClassName(analyzer.ResponsePageData.H2TagCount, analyzer.RenderedPageData.H2TagCount)}\">{analyzer.ResponsePageData.H2TagCount}</div>");
        html.Append(CultureInfo.InvariantCulture, $"<div class=\"{ClassName(analyzer.ResponsePageData.H2TagCount, analyzer.RenderedPageData.H2TagCount)}\">{analyzer.RenderedPageData.H2TagCount} {AppendChange(analyzer.H2TagChange)}</div>");
        html.Append("</div>");

        if (analyzer.ResponsePageData.H2TagCount > 0 || analyzer.RenderedPageData.H2TagCount > 0)
        {
            for (var i = 0; i < analyzer.ResponsePageData.H2Tags.Count; i++)
            {
                var tag = analyzer.ResponsePageData.H2Tags[i];
                if (!analyzer.RenderedPageData.H2Tags.Contains(tag))
                {
                    analyzer.RenderedPageData.H2Tags.Insert(Math.Min(i, analyzer.RenderedPageData.H2Tags.Count), "");
                }
            }
            var responseChanges = string.Join("\n", analyzer.ResponsePageData.H2Tags);
            var renderedChanges = string.Join("\n", analyzer.RenderedPageData.H2Tags);
            // The H2 diff passes ignoreWhiteSpace false, so whitespace-only differences count
            // here, unlike the H1 and H3 diffs.
            var headingDiff = DiffPlex.DiffBuilder.SideBySideDiffBuilder.Diff(responseChanges, renderedChanges, ignoreWhiteSpace: false);

            html.Append("<div class=\"diff-line\">");
            html.Append("<div>&nbsp;</div>");
            BuildStrings(html, headingDiff.OldText);
            BuildStrings(html, headingDiff.NewText);
            html.Append("</div>");
        }

        html.Append("<div class=\"diff-line\">");
        html.Append("<div><strong>H3</strong></div>");
        html.Append(CultureInfo.InvariantCulture, $"<div class=\"{ClassName(analyzer.ResponsePageData.H3TagCount, analyzer.RenderedPageData.H3TagCount)}\">{analyzer.ResponsePageData.H3TagCount}</div>");
        html.Append(CultureInfo.InvariantCulture, $"<div class=\"{ClassName(analyzer.ResponsePageData.H3TagCount, analyzer.RenderedPageData.H3TagCount)}\">{analyzer.RenderedPageData.H3TagCount} {AppendChange(analyzer.H3TagChange)}</div>");
        html.Append("</div>");

        if (analyzer.ResponsePageData.H3TagCount > 0 || analyzer.RenderedPageData.H3TagCount > 0)
        {
            for (var i = 0; i < analyzer.ResponsePageData.H3Tags.Count; i++)
            {
                var tag = analyzer.ResponsePageData.H3Tags[i];
                if (!analyzer.RenderedPageData.H3Tags.Contains(tag))
                {
                    analyzer.RenderedPageData.H3Tags.Insert(Math.Min(i, analyzer.RenderedPageData.H3Tags.Count), "");
                }
            }
            var responseChanges = string.Join("\n", analyzer.ResponsePageData.H3Tags);
            var renderedChanges = string.Join("\n", analyzer.RenderedPageData.H3Tags);
            var headingDiff = DiffPlex.DiffBuilder.SideBySideDiffBuilder.Diff(responseChanges, renderedChanges, ignoreWhiteSpace: true);

            html.Append("<div class=\"diff-line\">");
            html.Append("<div>&nbsp;</div>");
            BuildStrings(html, headingDiff.OldText);
            BuildStrings(html, headingDiff.NewText);
            html.Append("</div>");
        }

        // The link and image rows show only counts and arrows here. Their per-item lists appear in
        // the Links and Images tabs.
        html.Append("<div class=\"diff-line\">");
        html.Append("<div><strong>Links</strong></div>");
        html.Append(CultureInfo.InvariantCulture, $"<div class=\"{ClassName(analyzer.ResponsePageData.AnchorTagCount, analyzer.RenderedPageData.AnchorTagCount)}\">{analyzer.ResponsePageData.AnchorTagCount}</div>");
        html.Append(CultureInfo.InvariantCulture, $"<div class=\"{ClassName(analyzer.ResponsePageData.AnchorTagCount, analyzer.RenderedPageData.AnchorTagCount)}\">{analyzer.RenderedPageData.AnchorTagCount} {AppendChange(analyzer.AnchorTagChange)}</div>");
        html.Append("</div>");

        html.Append("<div class=\"diff-line\">");
        html.Append("<div><strong>Images</strong></div>");
        html.Append(CultureInfo.InvariantCulture, $"<div class=\"{ClassName(analyzer.ResponsePageData.ImgTagCount, analyzer.RenderedPageData.ImgTagCount)}\">{analyzer.ResponsePageData.ImgTagCount}</div>");
        html.Append(CultureInfo.InvariantCulture, $"<div class=\"{ClassName(analyzer.ResponsePageData.ImgTagCount, analyzer.RenderedPageData.ImgTagCount)}\">{analyzer.RenderedPageData.ImgTagCount} {AppendChange(analyzer.ImgTagChange)}</div>");
        html.Append("</div>");

        // Closes the dom-diff container opened at the start of the method.
        html.Append("</div>");

        return html.ToString();
    }

    /// <summary>
    /// Always writes a total-links row and a full anchor diff, even when both lists are empty. The
    /// content, navigation and external sections are written only when that category is non-empty
    /// on at least one side. Unlike GetDomDiff, no placeholders are inserted, so the lists are
    /// diffed exactly as the analyzer holds them.
    /// </summary>
    public static string GetLinksDiff(ResponseVsRenderAnalyzer analyzer)
    {
        var html = new StringBuilder();
        html.Append("<div class=\"dom-diff\">");
        html.Append("<div class=\"diff-line\">");
        html.Append("<div>&nbsp;</div>");
        html.Append("<div class=\"dom-diff-header\">HTTP Response</div>");
        html.Append("<div class=\"dom-diff-header\">JavaScript Rendered</div>");
        html.Append("</div>");

        html.Append("<div class=\"diff-line\">");
        html.Append("<div><strong>Total Links</strong></div>");
        html.Append(CultureInfo.InvariantCulture, $"<div class=\"{ClassName(analyzer.ResponsePageData.AnchorTagCount, analyzer.RenderedPageData.AnchorTagCount)}\">{analyzer.ResponsePageData.AnchorTagCount}</div>");
        html.Append(CultureInfo.InvariantCulture, $"<div class=\"{ClassName(analyzer.ResponsePageData.AnchorTagCount, analyzer.RenderedPageData.AnchorTagCount)}\">{analyzer.RenderedPageData.AnchorTagCount} {AppendChange(analyzer.AnchorTagChange)}</div>");
        html.Append("</div>");

        // Each anchor becomes one line through its ToString. This is the key BuildAnchorDiff uses
        // to find the anchor again.
        var responseList = string.Join("\n", analyzer.ResponsePageData.AnchorTags.Select(i => i.ToString()));
        var renderedList = string.Join("\n", analyzer.RenderedPageData.AnchorTags.Select(i => i.ToString()));
        var allLinksDiff = DiffPlex.DiffBuilder.SideBySideDiffBuilder.Diff(responseList, renderedList, ignoreWhiteSpace: true);

        // The extra scroll class marks the long per-link panes, unlike the count rows above.
        html.Append("<div class=\"diff-line scroll\">");
        html.Append("<div>&nbsp;</div>");
        BuildAnchorDiff(html, analyzer.ResponsePageData, allLinksDiff.OldText);
        BuildAnchorDiff(html, analyzer.RenderedPageData, allLinksDiff.NewText);
        html.Append("</div>");

        // The category rows show counts only, with no percentage arrow, because the analyzer's
        // change values used here cover all anchors and images.
        if (analyzer.ResponsePageData.ContentAnchorTags.Count > 0 || analyzer.RenderedPageData.ContentAnchorTags.Count > 0)
        {
            html.Append("<div class=\"diff-line\">");
            html.Append("<div><strong>Content Links</strong></div>");
            html.Append(CultureInfo.InvariantCulture, $"<div class=\"{ClassName(analyzer.ResponsePageData.ContentAnchorTags.Count, analyzer.RenderedPageData.ContentAnchorTags.Count)}\">{analyzer.ResponsePageData.ContentAnchorTags.Count}</div>");
            html.Append(CultureInfo.InvariantCulture, $"<div class=\"{ClassName(analyzer.ResponsePageData.ContentAnchorTags.Count, analyzer.RenderedPageData.ContentAnchorTags.Count)}\">{analyzer.RenderedPageData.ContentAnchorTags.Count}</div>");
            html.Append("</div>");

            var responseContentLinks = string.Join("\n", analyzer.ResponsePageData.ContentAnchorTags.Select(i => i.ToString()));
            var renderedContentLinks = string.Join("\n", analyzer.RenderedPageData.ContentAnchorTags.Select(i => i.ToString()));
            var contentLinksDiff = DiffPlex.DiffBuilder.SideBySideDiffBuilder.Diff(responseContentLinks, renderedContentLinks, ignoreWhiteSpace: true);

            html.Append("<div class=\"diff-line scroll\">");
            html.Append("<div>&nbsp;</div>");
            BuildAnchorDiff(html, analyzer.ResponsePageData, contentLinksDiff.OldText);
            BuildAnchorDiff(html, analyzer.RenderedPageData, contentLinksDiff.NewText);
            html.Append("</div>");
        }

        if (analyzer.ResponsePageData.NavigationAnchorTags.Count > 0 || analyzer.RenderedPageData.NavigationAnchorTags.Count > 0)
        {
            html.Append("<div class=\"diff-line\">");
            html.Append("<div><strong>Navigation Links</strong></div>");
            html.Append(CultureInfo.InvariantCulture, $"<div class=\"{ClassName(analyzer.ResponsePageData.NavigationAnchorTags.Count, analyzer.RenderedPageData.NavigationAnchorTags.Count)}\">{analyzer.ResponsePageData.NavigationAnchorTags.Count}</div>");
            html.Append(CultureInfo.InvariantCulture, $"<div class=\"{ClassName(analyzer.ResponsePageData.NavigationAnchorTags.Count, analyzer.RenderedPageData.NavigationAnchorTags.Count)}\">{analyzer.RenderedPageData.NavigationAnchorTags.Count}</div>");
            html.Append("</div>");

            var responseNavigationLinks = string.Join("\n", analyzer.ResponsePageData.NavigationAnchorTags.Select(i => i.ToString()));
            var renderedNavigationLinks = string.Join("\n", analyzer.RenderedPageData.NavigationAnchorTags.Select(i => i.ToString()));
            var navigationDiff = DiffPlex.DiffBuilder.SideBySideDiffBuilder.Diff(responseNavigationLinks, renderedNavigationLinks, ignoreWhiteSpace: true);

            html.Append("<div class=\"diff-line scroll\">");
            html.Append("<div>&nbsp;</div>");
            BuildAnchorDiff(html, analyzer.ResponsePageData, navigationDiff.OldText);
            BuildAnchorDiff(html, analyzer.RenderedPageData, navigationDiff.NewText);
            html.Append("</div>");
        }

        if (analyzer.ResponsePageData.ExternalAnchorTags.Count > 0 || analyzer.RenderedPageData.ExternalAnchorTags.Count > 0)
        {
            html.Append("<div class=\"diff-line\">");
            html.Append("<div><strong>External Links</strong></div>");
            html.Append(CultureInfo.InvariantCulture, $"<div class=\"{ClassName(analyzer.ResponsePageData.ExternalAnchorTags.Count, analyzer.RenderedPageData.ExternalAnchorTags.Count)}\">{analyzer.ResponsePageData.ExternalAnchorTags.Count}</div>");
            html.Append(CultureInfo.InvariantCulture, $"<div class=\"{ClassName(analyzer.ResponsePageData.ExternalAnchorTags.Count, analyzer.RenderedPageData.ExternalAnchorTags.Count)}\">{analyzer.RenderedPageData.ExternalAnchorTags.Count}</div>");
            html.Append("</div>");

            var responseExternalLinks = string.Join("\n", analyzer.ResponsePageData.ExternalAnchorTags.Select(i => i.ToString()));
            var renderedExternalLinks = string.Join("\n", analyzer.RenderedPageData.ExternalAnchorTags.Select(i => i.ToString()));
            var externalDiff = DiffPlex.DiffBuilder.SideBySideDiffBuilder.Diff(responseExternalLinks, renderedExternalLinks, ignoreWhiteSpace: true);

            html.Append("<div class=\"diff-line scroll\">");
            html.Append("<div>&nbsp;</div>");
            BuildAnchorDiff(html, analyzer.ResponsePageData, externalDiff.OldText);
            BuildAnchorDiff(html, analyzer.RenderedPageData, externalDiff.NewText);
            html.Append("</div>");
        }

        html.Append("</div>");

        return html.ToString();
    }


    /// <summary>
    /// Same layout as the links tab but with a single category. The image list diff is skipped when
    /// both sides have no img tags, leaving only the count row.
    /// </summary>
    public static string GetImagesDiff(ResponseVsRenderAnalyzer analyzer)
    {
        var html = new StringBuilder();
        html.Append("<div class=\"dom-diff\">");
        html.Append("<div class=\"diff-line\">");
        html.Append("<div>&nbsp;</div>");
        html.Append("<div class=\"dom-diff-header\">HTTP Response</div>");
        html.Append("<div class=\"dom-diff-header\">JavaScript Rendered</div>");
        html.Append("</div>");

        html.Append("<div class=\"diff-line\">");
        html.Append("<div><strong>Images</strong></div>");
        html.Append(CultureInfo.InvariantCulture, $"<div class=\"{ClassName(analyzer.ResponsePageData.ImgTagCount, analyzer.RenderedPageData.ImgTagCount)}\">{analyzer.ResponsePageData.ImgTagCount}</div>");
        html.Append(CultureInfo.InvariantCulture, $"<div class=\"{ClassName(analyzer.ResponsePageData.ImgTagCount, analyzer.RenderedPageData.ImgTagCount)}\">{analyzer.RenderedPageData.ImgTagCount} {AppendChange(analyzer.ImgTagChange)}</div>");
        html.Append("</div>");

        // Checks ImgTags.Count directly, not ImgTagCount, so the diff depends on the list actually
        // being filled.
        if (analyzer.ResponsePageData.ImgTags.Count > 0 || analyzer.RenderedPageData.ImgTags.Count > 0)
        {
            var responseList = string.Join("\n", analyzer.ResponsePageData.ImgTags.Select(i => i.ToString()));
            var renderedList = string.Join("\n", analyzer.RenderedPageData.ImgTags.Select(i => i.ToString()));
            var imageDiff = DiffPlex.DiffBuilder.SideBySideDiffBuilder.Diff(responseList, renderedList, ignoreWhiteSpace: true);

            html.Append("<div class=\"diff-line scroll\">");
            html.Append("<div>&nbsp;</div>");
            BuildImageDiff(html, analyzer.ResponsePageData, imageDiff.OldText);
            BuildImageDiff(html, analyzer.RenderedPageData, imageDiff.NewText);
            html.Append("</div>");
        }

        html.Append("</div>");

        return html.ToString();
    }

    /// <summary>
    /// Draws the analyzer's precomputed HtmlDiff as two stacked panels, response then rendered. Any
    /// exception, such as a missing diff, turns into an error message box instead of propagating.
    /// </summary>
    public static string GetRenderedHtmlDiff(ResponseVsRenderAnalyzer analyzer)
    {
        try
        {
            var html = new StringBuilder();
            html.Append("<div class=\"diff-results\">");
            // OldText holds the response side and NewText the rendered side, matching the panel
            // titles.
            html.Append(BuildDiffLines(analyzer.HtmlDiff.OldText.Lines, "HTTP Response"));
            html.Append(BuildDiffLines(analyzer.HtmlDiff.NewText.Lines, "JavaScript Rendered"));
            html.Append("</div>");
            return html.ToString();
        }
        catch (Exception)
        {
            // ignore
        }

        // Reached only when building the panels throws.
        return "<div class=\"ui error message\">HTML Differ failed</div>";
    }

    /// <summary>
    /// Same as GetRenderedHtmlDiff but reads analyzer.TextDiff. Its failure message is the same
    /// text as the HTML one.
    /// </summary>
    public static string GetRenderedTextDiff(ResponseVsRenderAnalyzer analyzer)
    {
        try
        {
            var html = new StringBuilder();
            html.Append("<div class=\"diff-results\">");
            html.Append(BuildDiffLines(analyzer.TextDiff.OldText.Lines, "HTTP Response"));
            html.Append(BuildDiffLines(analyzer.TextDiff.NewText.Lines, "JavaScript Rendered"));
            html.Append("</div>");
            return html.ToString();
        }
        catch (Exception)
        {
            // ignore
        }

        return "<div class=\"ui error message\">HTML Differ failed</div>";
    }

    public static string GetRenderedContentDiff(ResponseVsRenderAnalyzer analyzer)
    {
        try
        {
            var html = new StringBuilder();
            return html.ToString();
        }
        catch (Exception)
        {
            // ignore
        }

        return "<div class=\"ui error message\">HTML Differ failed</div>";
    }

    /// <summary>
    /// Writes one row per diff line, showing an image's alt and src. Lines without text become
    /// empty ImaginaryLine rows so the two columns stay aligned line for line.
    /// </summary>
    private static void BuildImageDiff(StringBuilder html, PageData pageData, DiffPaneModel diff)
    {
        html.Append("<div class=\"diff-list\">");
        foreach (var diffPiece in diff.Lines)
        {
            // Blank text covers DiffPlex's imaginary padding lines and also any image whose
            // ToString is empty. Neither can be matched back to an image.
            if (diffPiece.Text.IsNullOrEmpty())
            {
                html.Append("<div class=\"line ImaginaryLine\">");
                html.Append("<strong>alt</strong>");
                html.Append("<span>&nbsp;</span>");
                html.Append("<strong>src</strong>");
                html.Append("<span>&nbsp;</span>");
                html.Append("</div>");
                continue;
            }

            // The diff line is mapped back to an image by ordinal equality with the image's
            // ToString. With duplicates the first match wins, and with no match both cells fall
            // back to &nbsp;.
            var image = pageData.ImgTags.FirstOrDefault(i => string.Equals(i.ToString(), diffPiece.Text, StringComparison.Ordinal));
            var alt = image != null && image.Alt.IsNotNullOrEmpty() ? System.Web.HttpUtility.HtmlEncode(image.Alt) : "&nbsp;";
            var src = image != null && image.Src.IsNotNullOrEmpty() ? System.Web.HttpUtility.HtmlEncode(image.Src) : "&nbsp;";

            // The row class is the DiffPlex change type plus "Line", for example InsertedLine,
            // DeletedLine, ModifiedLine or UnchangedLine, which the stylesheet uses for colouring.
            html.Append($"<div class=\"line {diffPiece.Type}Line\">");
            html.Append("<strong>alt</strong>");
            html.Append($"<span>{alt}</span>");
            html.Append("<strong>src</strong>");
            html.Append($"<span>{src}</span>");
            html.Append("</div>");
        }
        html.Append("</div>");
    }

    /// <summary>
    /// Same row scheme as BuildImageDiff, showing an anchor's text and href. Every call, including
    /// those for the content, navigation and external panes, resolves lines against the full
    /// pageData.AnchorTags list.
    /// </summary>
    private static void BuildAnchorDiff(StringBuilder html, PageData pageData, DiffPaneModel diff)
    {
        html.Append("<div class=\"diff-list\">");
        foreach (var diffPiece in diff.Lines)
        {
            if (diffPiece.Text.IsNullOrEmpty())
            {
                html.Append("<div class=\"line ImaginaryLine\">");
                html.Append("<strong>text</strong>");
                html.Append("<span>&nbsp;</span>");
                html.Append("<strong>href</strong>");
                html.Append("<span>&nbsp;</span>");
                html.Append("</div>");
                continue;
            }

            // Ordinal match on ToString; the first anchor with an equal string supplies the text
            // and href.
            var anchor = pageData.AnchorTags.FirstOrDefault(i => string.Equals(i.ToString(), diffPiece.Text, StringComparison.Ordinal));
            var text = anchor != null && anchor.Text.IsNotNullOrEmpty() ? System.Web.HttpUtility.HtmlEncode(anchor.Text) : "&nbsp;";
            var href = anchor != null && anchor.Href.IsNotNullOrEmpty() ? System.Web.HttpUtility.HtmlEncode(anchor.Href) : "&nbsp;";

            html.Append($"<div class=\"line {diffPiece.Type}Line\">");
            html.Append("<strong>text</strong>");
            html.Append($"<span>{text}</span>");
            html.Append("<strong>href</strong>");
            html.Append($"<span>{href}</span>");
            html.Append("</div>");
        }
        html.Append("</div>");
    }

    /// <summary>
    /// Same row scheme for hreflang entries. Lines are resolved against pageData.Hreflang, which on
    /// the rendered side already holds any placeholders inserted by GetDomDiff.
    /// </summary>
    private static void BuildHreflang(StringBuilder html, PageData pageData, DiffPaneModel hreflangDiff)
    {
        html.Append("<div class=\"diff-hreflangs\">");
        foreach (var diffPiece in hreflangDiff.Lines)
        {
            if (diffPiece.Text.IsNullOrEmpty())
            {
                html.Append("<div class=\"line ImaginaryLine\">");
                html.Append("<strong>hreflang</strong>");
                html.Append("<span>&nbsp;</span>");
                html.Append("<strong>href</strong>");
                html.Append("<span>&nbsp;</span>");
                html.Append("</div>");
                continue;
            }

            // The local href holds the encoded language value and the local anchor holds the
            // encoded URL; they are written under the "hreflang" and "href" labels respectively.
            var hreflang = pageData.Hreflang.FirstOrDefault(i => string.Equals(i.ToString(), diffPiece.Text, StringComparison.Ordinal));
            var href = hreflang != null && hreflang.Hreflang.IsNotNullOrEmpty() ? System.Web.HttpUtility.HtmlEncode(hreflang.Hreflang) : "&nbsp;";
            var anchor = hreflang != null && hreflang.Href.IsNotNullOrEmpty() ? System.Web.HttpUtility.HtmlEncode(hreflang.Href) : "&nbsp;";

            html.Append($"<div class=\"line {diffPiece.Type}Line\">");
            html.Append("<strong>hreflang</strong>");
            html.Append($"<span>{href}</span>");
            html.Append("<strong>href</strong>");
            html.Append($"<span>{anchor}</span>");
            html.Append("</div>");
        }
        html.Append("</div>");
    }

    /// <summary>
    /// Writes each diff line as one div whose class is the change type plus "Line". Empty lines,
    /// including padding, show three non-breaking spaces so the row keeps its height.
    /// </summary>
    private static void BuildStrings(StringBuilder html, DiffPaneModel hreflangDiff)
    {
        html.Append("<div class=\"diff-strings\">");
        foreach (var diffPiece in hreflangDiff.Lines)
        {
            html.Append($"<div class=\"{diffPiece.Type}Line\">");
            // Non-empty text is HTML-encoded, so heading or JSON text that contains markup is
            // displayed rather than interpreted.
            html.Append(diffPiece.Text.IsNullOrEmpty() ? "&nbsp;&nbsp;&nbsp;" : System.Web.HttpUtility.HtmlEncode(diffPiece.Text));
            html.Append("</div>");
        }
        html.Append("</div>");
    }

    /// <summary>
    /// Renders one side of a line-level diff as a titled panel. Each diff line produces a number
    /// cell and a text cell whose class carries the change type.
    /// </summary>
    private static string BuildDiffLines(List<DiffPiece> lines, string title)
    {
        // A middle dot stands in for each space and two dots for each tab, so whitespace-only
        // changes are visible in the panel.
        var Dot = "\u00B7";
        var debugCharacters = Dot + Dot;

        var html = new StringBuilder();
        html.Append("<div>");
        html.Append($"<div class=\"diff-header\"><h2>{title}</h2></div>");
        html.Append("<div class=\"diff-panel\">");

        foreach (var diffPiece in lines)
        {
            // Line number
            var linePosition = diffPiece.Position.HasValue
                ? diffPiece.Position.ToString()
                : "&nbsp;";
            // Lines with a position show it; padding lines have no position and get a non-breaking
            // space, so the number column stays aligned.
            html.Append($"<div class=\"diff-line-number\">{linePosition}</div>");

            // Contents
            html.Append($"<div class=\"diff-line-text {diffPiece.Type}Line\">");

            // Imaginary lines match neither branch below, so they keep this empty text and draw an
            // empty span.
            var title2 = string.Empty;
            if (diffPiece.Type == ChangeType.Inserted || diffPiece.Type == ChangeType.Deleted || diffPiece.Type == ChangeType.Unchanged)
            {
                // Encoding happens before the replacements, so the dots are inserted into already
                // encoded text. Example: "a\tb c" becomes "a··b·c".
                title2 = System.Web.HttpUtility.HtmlEncode(diffPiece.Text).Replace(" ", Dot).Replace("\t", debugCharacters);
            }
            else if (diffPiece.Type == ChangeType.Modified)
            {
                // Inline diff
                var text = new StringBuilder();
                // A modified line is rebuilt from its character-level sub-pieces, leaving out
                // imaginary ones. Only spaces are replaced with dots here; tabs are left as they
                // are.
                foreach (var diffChar in diffPiece.SubPieces)
                {
                    if (diffChar.Type != ChangeType.Imaginary)
                    {
                        text.Append(System.Web.HttpUtility.HtmlEncode(diffChar.Text).Replace(" ", Dot.ToString()));
                    }
                }
                title2 = text.ToString();
            }

            // The same encoded text fills both the title attribute and the span, so hovering shows
            // the full line even when the cell is clipped.
            html.Append(CultureInfo.InvariantCulture, $"<span title=\"{title2}\">{title2}</span>");
            html.Append("</div>");
        }

        html.Append("</div>");
        html.Append("</div>");

        return html.ToString();
    }

    /// <summary>
    /// Chooses the CSS class for a pair of string values. Both empty gives defaultEmptyClass or an
    /// empty string, only rendered present gives positive-change, only response present gives
    /// negative-change, and two different values give warning-change.
    /// </summary>
    private static string ClassName(string response, string rendered, string defaultEmptyClass = null)
    {
        if (response.IsNullOrEmpty() && rendered.IsNullOrEmpty())
        {
            if (defaultEmptyClass.IsNotNullOrEmpty())
                return defaultEmptyClass;

            return string.Empty;
        }
        if (response.IsNullOrEmpty() && rendered.IsNotNullOrEmpty()) return "positive-change";
        if (response.IsNotNullOrEmpty() && rendered.IsNullOrEmpty()) return "negative-change";

        // The comparison is ordinal, so values that differ only in case or whitespace still count
        // as a change.
        if (!response.Equals(rendered, StringComparison.Ordinal)) return "warning-change";

        // Equal non-empty values return defaultEmptyClass, which is null when the argument is left
        // out. A null interpolates as an empty class attribute.
        return defaultEmptyClass;
    }

    /// <summary>
    /// Integer counterpart of the string overload. Example: (0,0) gives "", (0,3) gives
    /// positive-change, (3,0) gives negative-change, (3,5) gives warning-change, and (4,4) gives
    /// "".
    /// </summary>
    private static string ClassName(int response, int rendered)
    {
        if (response == 0 && rendered == 0) return string.Empty;
        if (response == 0 && rendered > 0) return "positive-change";
        if (response > 0 && rendered == 0) return "negative-change";

        // Any other unequal pair, including one with a negative value, falls through to
        // warning-change.
        if (response != rendered) return "warning-change";

        return string.Empty;
    }

    /// <summary>
    /// Turns the analyzer's change percentage into a coloured arrow label. Zero gives an empty
    /// string, so no label is shown.
    /// </summary>
    private static string AppendChange(decimal percentage)
    {
        if (percentage == 0) return string.Empty;
        // The decimal is written as it is, so 12.50 shows as "▲12.50%".
        if (percentage > 0) return $"<strong class=\"positive\">▲{percentage}%</strong>";
        // The minus sign of the value is kept after the arrow, so -12.5 shows as "▼-12.5%".
        return $"<strong class=\"negative\">▼{percentage}%</strong>";
    }
}
