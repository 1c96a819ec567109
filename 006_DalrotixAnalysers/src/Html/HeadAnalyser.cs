/*
 * Inspects the HEAD element of a parsed HTML document and fills a HeadAnalyserResults with
 * findings on the title, meta description, base href, noscript, invalid elements, social tags and
 * article dates. Analyse runs a fixed sequence of private checks, and each check writes into the
 * same results object. AnalyseBasic only reads the first title and the first meta description.
 * NoScript must run before InvalidHeadElements, because InvalidHeadElements reads the noscript
 * flag and also detaches invalid elements from the head, so the checks after it see the pruned
 * head. Errors raised during the checks are caught and logged through the repeated-event log
 * instead of being thrown, so a caller may get results that are only partly filled.
 */
using System;
using System.Collections.Immutable;
using System.Text;
using Dalrotix.Common.Extensions;
using Serilog;
using Dalrotix.Common.Logging;
using Dalrotix.HtmlParser;
using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.HtmlParser.Abstractions.Dom;
using Dalrotix.HtmlParser.Dom;
using Dalrotix.HtmlParser.QueryExtensions;
using static Dalrotix.Core.ObjectPools;

namespace Dalrotix.Analysers.Html;

public sealed class HeadAnalyser
{
    /// <summary>
    /// Serilog message templates with a {Url} property; each one is also passed to ShouldLog as the
    /// identity of the event, so the repeated-event log can tell the events apart.
    /// </summary>
    internal const string NoHeadTemplate = "No Head Element Found for {Url}";
    internal const string AnalyseFailedTemplate = "Error analysing HTML document HEAD for {Url}";
    internal const string InvalidHeadElementsListFailedTemplate = "Error building invalid HEAD elements list for {Url}";
    internal const string InvalidHeadElementsCheckFailedTemplate = "Error checking HEAD for invalid DOM Elements for {Url}";

    private readonly ILogger _logger;
    /// <summary>
    /// Never null after construction: it falls back to RepeatedEventLog.None when the caller passes
    /// no log.
    /// </summary>
    private readonly RepeatedEventLog _repeatedEvents;

    public HeadAnalyser(
        ILogger logger,
        HeadAnalyserOptions options,
        RepeatedEventLog? repeatedEvents = null)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(options);

        // Attaches this class as the Serilog source context to every event written through
        // _logger.
        _logger = logger.ForContext(GetType());
        _repeatedEvents = repeatedEvents ?? RepeatedEventLog.None;
    }

    /// <summary>
    /// Runs all checks in a fixed order against one document and returns the results even when a
    /// check throws; in that case the fields that later checks would set keep their defaults.
    /// </summary>
    public HeadAnalyserResults Analyse(IQueryableHtmlDocument htmlDocument)
    {
        HeadAnalyserResults results = new HeadAnalyserResults();

        try
        {
            var head = htmlDocument.Head();

            if (head is null)
            {
                // A missing head is reported through Error and an Information event, and no other
                // field is set.
                results.Error = "No Head Element Found";

                if (_repeatedEvents.ShouldLog(_logger, NoHeadTemplate))
                {
                    _logger.Information(NoHeadTemplate, htmlDocument.Uri);
                }

                return results;
            }

            // Must come before InvalidHeadElements, which reads
            // HeadElementContainsNoScriptWithImage to decide whether to list IMG.
            NoScript(head, results);
            // Removes invalid elements from the head, so BaseHref, PageTitle and MetaDescription
            // below query the head without them.
            InvalidHeadElements(head, results, htmlDocument.Uri);

            BaseHref(head, results);
            PageTitle(htmlDocument, head, results);
            MetaDescription(htmlDocument, head, results);
            // The social-tag and date checks query the whole document, not just the head.
            SocialTags(htmlDocument, results);
            PublishDate(htmlDocument, results);
            ModifiedDate(htmlDocument, results);
        }
        catch (Exception ex)
        {
            // Any exception from a step ends the sequence, but the results gathered so far are
            // still returned.
            if (_repeatedEvents.ShouldLog(_logger, AnalyseFailedTemplate, ex))
            {
                _logger.Warning(ex, AnalyseFailedTemplate, htmlDocument.Uri);
            }
        }

        return results;
    }

    /// <summary>
    /// Lighter variant: it records only the count and first value of the title and meta
    /// description, with no lengths, no duplicate or outside-head flags, and no change to the DOM.
    /// </summary>
    public HeadAnalyserResults AnalyseBasic(IQueryableHtmlDocument htmlDocument)
    {
        var results = new HeadAnalyserResults();

        try
        {
            var head = htmlDocument.Head();

            if (head == null)
            {
                results.Error = "No Head Element Found";

                if (_repeatedEvents.ShouldLog(_logger, NoHeadTemplate))
                {
                    _logger.Information(NoHeadTemplate, htmlDocument.Uri);
                }

                return results;
            }

            var titles = head.QuerySelectorAll("title");
            if (titles.Length > 0)
            {
                results.TitleCount = titles.Length;
                results.Title = titles[0].TextContent;
            }

            // The i flag matches the name value case-insensitively, so name="Description" also
            // counts.
            var metaDescriptions = head.QuerySelectorAll("meta[name='description' i]");
            if (metaDescriptions.Length > 0)
            {
                results.MetaDescriptionCount = metaDescriptions.Length;
                results.MetaDescription = metaDescriptions[0].GetAttributeValue("content");
            }
        }
        catch (Exception ex)
        {
            if (_repeatedEvents.ShouldLog(_logger, AnalyseFailedTemplate, ex))
            {
                _logger.Warning(ex, AnalyseFailedTemplate, htmlDocument.Uri);
            }
        }

        return results;
    }

    /// <summary>
    /// Sets ContainsInvalidHeadElements and, when there is anything to report, builds a
    /// comma-separated list of uppercase node names, detaching each listed element from its parent
    /// as it goes. Errors while building the list and errors in the check itself are logged under
    /// separate templates and are not rethrown.
    /// </summary>
    private void InvalidHeadElements(IElement head, HeadAnalyserResults results, Uri url)
    {
        try
        {
            var elements = head.InvalidHeadElements();
            // A null list counts as no invalid elements.
            results.ContainsInvalidHeadElements = elements is { Count: > 0 };

            if (results.HeadElementContainsNoScriptWithImage is true ||
                results.ContainsInvalidHeadElements is true && elements is not null)
            {
                var sb = StringBuilderPool.Get();

                try
                {
                    if (results.HeadElementContainsNoScriptWithImage is true)
                    {
                        sb.Append("IMG, ");
                    }

                    if (results.ContainsInvalidHeadElements is true && elements is not null)
                    {
                        foreach (var element in elements)
                        {
                            AppendUppercase(sb, element.NodeName);
                            sb.Append(',');
                            sb.Append(' ');
                            // The element is removed inside the loop, so the DOM changes while the
                            // names are being collected.
                            element.RemoveFromParent();
                        }
                    }

                    // Drops the trailing ", "; this path always appends at least one entry first,
                    // e.g. "IMG, DIV, " becomes "IMG, DIV".
                    results.InvalidHeadElements = sb.Remove(sb.Length - 2, 2).ToString();
                }
                catch (Exception ex)
                {
                    if (_repeatedEvents.ShouldLog(_logger, InvalidHeadElementsListFailedTemplate, ex))
                    {
                        _logger.Warning(ex, InvalidHeadElementsListFailedTemplate, url);
                    }
                }
                finally
                {
                    // Sits in finally so the pooled builder is returned even when building the
                    // list fails.
                    StringBuilderPool.Return(sb);
                }
            }
        }
        catch (Exception ex)
        {
            if (_repeatedEvents.ShouldLog(_logger, InvalidHeadElementsCheckFailedTemplate, ex))
            {
                _logger.Warning(ex, InvalidHeadElementsCheckFailedTemplate, url);
            }
        }
    }

    /// <summary>
    /// Flags any noscript in the head, then searches the text of each one for image markup and
    /// stops at the first match.
    /// </summary>
    private static void NoScript(IElement head, HeadAnalyserResults results)
    {
        var noScript = head.QuerySelectorAll("noscript");

        if (noScript.Length > 0)
        {
            results.HeadElementContainsNoScript = true;

            foreach (var element in noScript)
            {
                var content = element.TextContent.AsSpan();

                // Matches "<img " anywhere, or "img " together with " src=" or " alt=" anywhere in
                // the same text, all case-insensitively; e.g. "<IMG SRC=a.gif>" passes the first
                // test.
                if (content.IndexOf("<img ".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1 || 
                    (content.IndexOf("img ".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1 && content.IndexOf(" src=".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1) ||
                    (content.IndexOf("img ".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1 && content.IndexOf(" alt=".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1))
                {
                    results.HeadElementContainsNoScriptWithImage = true;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Reads the first base[href] and flags it as malformed when it is empty or is neither an HTTP
    /// URL per IsHttpUrl nor a path starting with '/'; e.g. "/shop/" passes while "shop/" is
    /// flagged.
    /// </summary>
    private static void BaseHref(IElement head, HeadAnalyserResults results)
    {
        var baseElements = head.QuerySelectorAll("base[href]");

        if (baseElements.Length > 0)
        {
            results.BaseHref = baseElements[0].GetAttribute("href");

            if (string.IsNullOrEmpty(results.BaseHref) || (!results.BaseHref.IsHttpUrl() && !results.BaseHref.StartsWith('/')))
            {
                results.BaseHrefMalformedOrEmpty = true;
            }

            // Only the first two base elements are compared. The comparison is ordinal, so a
            // difference in case alone counts, while an empty second href never counts as
            // differing.
            if (baseElements.Length > 1)
            {
                results.BaseHrefFoundMoreThanOnce = true;

                var secondHref = baseElements[1].GetAttribute("href");

                if (!string.IsNullOrEmpty(secondHref) && !string.Equals(secondHref, results.BaseHref, StringComparison.Ordinal))
                {
                    results.BaseHrefFoundMoreThanOnceAndDiffers = true;
                }
            }
        }
    }

    #region Open Graph & X Cards

    /// <summary>
    /// Flags Open Graph and twitter: meta tags found under body whose direct parent is not a head
    /// element.
    /// </summary>
    private static void SocialTags(IQueryableHtmlDocument htmlDocument, HeadAnalyserResults results)
    {
        results.OpenGraphTagsOutsideOfHead = HasElementOutsideHead(
            htmlDocument,
            "body meta[property^='og:' i]",
            "head"
        );

        results.XCardsOutsideOfHead = HasElementOutsideHead(
            htmlDocument,
            "body meta[name^='twitter:' i], body meta[property^='twitter:' i]",
            "head"
        );
    }

    #endregion

    #region Article Modified/Published Date

    /// <summary>
    /// Uses article:published_time first, and otherwise falls back to the first element with a
    /// pubdate attribute, preferring its datetime attribute over its text. Parsing uses the current
    /// culture with AdjustToUniversal; text that cannot be parsed leaves PublishedDateTime null.
    /// </summary>
    private static void PublishDate(IQueryableHtmlDocument htmlDocument, HeadAnalyserResults results)
    {
        var content = htmlDocument.QuerySelector("meta[property='article:published_time' i]")?.GetAttribute("content");

        if (string.IsNullOrEmpty(content))
        {
            var element = htmlDocument.QuerySelector("[pubdate]");
            var datetime = element?.GetAttribute("datetime");
            content = string.IsNullOrEmpty(datetime) ? element?.TextContent : datetime;
        }

        if (!string.IsNullOrEmpty(content) &&
            DateTime.TryParse(content, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var pubDate))
        {
            results.PublishedDateTime = pubDate;
        }
    }

    /// <summary>
    /// Reads only article:modified_time, with no fallback as in PublishDate.
    /// </summary>
    private static void ModifiedDate(IQueryableHtmlDocument htmlDocument, HeadAnalyserResults results)
    {
        var content = htmlDocument.QuerySelector("meta[property='article:modified_time' i]")?.GetAttribute("content");

        if (!string.IsNullOrEmpty(content) &&
            DateTime.TryParse(content, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var modDate))
        {
            results.ModifiedDateTime = modDate;
        }
    }

    #endregion

    private static void MetaDescription(IQueryableHtmlDocument htmlDocument, IElement head, HeadAnalyserResults results)
    {
        var metaDescriptions = head.QuerySelectorAll("meta[name='description' i]");

        if (metaDescriptions.Length > 0)
        {
            results.MetaDescriptionCount = metaDescriptions.Length;
            results.MetaDescription = metaDescriptions[0].GetAttributeValue("content");

            // An empty or missing content attribute leaves MetaDescriptionLength null, while
            // MetaDescriptionCount still counts the tag.
            if (!string.IsNullOrEmpty(results.MetaDescription))
            {
                results.MetaDescriptionLength = results.MetaDescription.Length;
            }

            if (results.MetaDescriptionCount > 1)
            {
                results.MetaDescriptionFoundMoreThanOnce = true;
            }
        }

        results.MetaDescriptionOutsideOfHead = HasMetaDescriptionOutsideHead(htmlDocument);
    }

    /// <summary>
    /// Records the first title's text and length, and keeps the second title's text when there are
    /// duplicates. Titles under body count as outside the head unless their direct parent is an svg
    /// element.
    /// </summary>
    private static void PageTitle(IQueryableHtmlDocument htmlDocument, IElement head, HeadAnalyserResults results)
    {
        var titles = head.QuerySelectorAll("title");

        if (titles.Length > 0)
        {
            results.TitleCount = titles.Length;
            results.Title = titles[0].TextContent;

            if (!string.IsNullOrEmpty(results.Title))
            {
                results.TitleLength = results.Title.Length;
            }

            if (results.TitleCount > 1)
            {
                results.TitleFoundMoreThanOnce = true;
                results.TitleSecond = titles[1].TextContent;
            }
        }

        results.TitleOutsideOfHead = HasElementOutsideHead(htmlDocument, "body title:not(svg title)", "svg");
    }

    /// <summary>
    /// Returns true on the first body meta description that has no iframe ancestor; tags nested at
    /// any depth inside an iframe are ignored.
    /// </summary>
    private static bool HasMetaDescriptionOutsideHead(IQueryableHtmlDocument doc)
    {
        // Selects `<meta name="description" content="…">` tags within the body
        var tags = doc.QuerySelectorAll("body meta[name='description' i]");

        // Test to see if they are within an `<iframe>` - if not they are outside head
        foreach (var tag in tags)
        {
            var parent = tag.ParentElement;
            var inIframe = false;

            while (parent is not null)
            {
                if (parent.NodeName.Equals("iframe", StringComparison.OrdinalIgnoreCase))
                {
                    inIframe = true;
                    break;
                }
                parent = parent.ParentElement;
            }

            if (!inIframe)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true as soon as one match has no parent, or has a direct parent whose node name
    /// differs from excludeParent, compared case-insensitively. Only the immediate parent is
    /// checked, not the ancestors above it, and an empty match list returns false.
    /// </summary>
    private static bool HasElementOutsideHead(IQueryableHtmlDocument doc, string selector, string excludeParent)
    {
        var elements = doc.QuerySelectorAll(selector);

        foreach (var element in elements)
        {
            var parent = element.ParentElement;

            if (parent is null)
            {
                return true;
            }

            if (!parent.NodeName.Equals(excludeParent, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static void AppendUppercase(StringBuilder sb, string value)
    {
        foreach (var c in value)
        {
            // Invariant casing keeps the listed names independent of the current culture.
            sb.Append(char.ToUpperInvariant(c));
        }
    }
}
