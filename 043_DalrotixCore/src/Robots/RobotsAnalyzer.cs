/*
 * Works out how search-engine directives and canonical declarations apply to one crawled URL and
 * writes the outcome onto that URL's UrlResource. The public Analyze unpacks a CrawledPage into
 * the internal Analyze. The internal Analyze fills one RobotsAnalyzerResults from the robots.txt
 * checker, X-Robots-Tag response headers, robots meta tags in the response and rendered DOM,
 * canonical links and headers, and AMP links. GetIndexableStatus and SetIfPassesPageRank then
 * reduce those flags to a status and a page-rank verdict, and BindRobotsAnalyzerResults copies
 * everything onto the UrlResource. Meta content is counted by CountNoindexNofollowDirectives,
 * header and meta content both feed ExtractRobotsRules, and HasHttpNoindex and HasHttpNofollow
 * answer the header question on their own without a results object.
 */
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Logging;
using Dalrotix.Common.Uris;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Core.Content;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Http;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.HtmlParser.Abstractions.Dom;
using Dalrotix.HtmlParser.Dom;
using Dalrotix.HtmlParser.QueryExtensions;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net;

namespace Dalrotix.Core.Robots;

/// <summary>
/// Keeps the robots.txt checker, logger and repeated-event limiter for its whole lifetime; the
/// configuration is replaced on every Analyze call and results live in a local object per call.
/// </summary>
public sealed class RobotsAnalyzer
{
    /// <summary>
    /// Passed to RepeatedEventLog.ShouldLog and used as the warning's message template, with the
    /// page's absolute URI filling {Url}.
    /// </summary>
    internal const string AnalyzeFailedTemplate = "Robots analysis failed for {Url}; results may be incomplete";

    /// <summary>
    /// May be null, in which case the robots.txt disallow check is skipped and DisallowedByTxtFile
    /// keeps its initial value.
    /// </summary>
    readonly SchedulerRobotsDotText _robotsDotText;
    readonly ILogger _logger;
    readonly RepeatedEventLog _repeatedEvents;
    /// <summary>
    /// Overwritten at the start of each Analyze call; within this class it is read only for the two
    /// robots.txt settings that gate the disallow check.
    /// </summary>
    IWebsiteAuditorConfiguration _configuration;

    /// <summary>
    /// A missing logger becomes Serilog's silent logger and a missing RepeatedEventLog becomes
    /// RepeatedEventLog.None, so later code calls both without null checks.
    /// </summary>
    public RobotsAnalyzer(UriCache uriCache, SchedulerRobotsDotText robotsDotText, Uri rootUri, ILogger logger = null, RepeatedEventLog repeatedEvents = null)
    {
        _robotsDotText = robotsDotText;
        _repeatedEvents = repeatedEvents ?? RepeatedEventLog.None;

        // ForContext tags every event from this instance with this class as its source context.
        _logger = (logger ?? Serilog.Core.Logger.None).ForContext(GetType());
    }

    /// <summary>
    /// The user agent to test comes from configuration, and anything that is not HTML is analysed
    /// as a resource, which limits it to the robots.txt check.
    /// </summary>
    public void Analyze(IWebsiteAuditorConfiguration configuration, CrawledPage crawledPage, UrlResource urlResource)
    {
        Analyze(
            configuration,
            urlResource,
            crawledPage.Uri,
            crawledPage.ParsedUris,
            crawledPage.HttpWebResponse,
            crawledPage.ResponseDom,
            crawledPage.RenderedDom,
            configuration.RobotsDotTextUserAgentString,
            isResource: !crawledPage.IsHtml());
    }

    /// <summary>
    /// Fills a fresh RobotsAnalyzerResults in a fixed order: robots.txt, X-Robots-Tag headers and
    /// header canonicals, then, with a rendered DOM, response meta robots, rendered meta robots for
    /// Bot crawls, link canonicals and AMP. The header step must come first because the meta steps
    /// merge with HttpNoindex and HttpNofollow and the canonical step compares against the first
    /// header canonical.
    /// </summary>
    internal void Analyze(
        IWebsiteAuditorConfiguration configuration,
        UrlResource urlResource,
        Uri uri,
        UriParserResults parsedUris,
        IHttpWebResponseWrapper httpWebResponseWrapper,
        IQueryableHtmlDocument responseDom,
        IQueryableHtmlDocument renderedDom,
        string botUserAgentToCheck = null,
        bool isResource = false)
    {
        // One results object per call; each of the two exits derives status and page rank from it
        // and binds it to urlResource.
        RobotsAnalyzerResults results = new RobotsAnalyzerResults();

        if (string.IsNullOrEmpty(botUserAgentToCheck))
        {
            // An empty agent means the generic group: agent-prefixed header values are then
            // ignored, and the meta queries look for tags literally named '*'.
            botUserAgentToCheck = "*";
        }

        // A non-OK status is analysed like a resource: only robots.txt is checked before binding.
        if (!httpWebResponseWrapper.StatusCode.IsOk())
        {
            // IndexableStatus and PassesPageRank are both recomputed before binding, so the
            // lasting effect of a non-OK status is isResource, which skips header, meta and
            // canonical analysis.
            results.IndexableStatus = IndexableStatus.Error;
            results.PassesPageRank = false;
            isResource = true;
        }

        // An external hreflang URL keeps whatever IndexableStatus it already had when the results
        // are bound.
        bool externalHreflang = urlResource.UrlType == UrlType.ExternalHreflang;
        // Only internal pages get the homepage and external-canonical checks; for other URLs
        // CanonicalPointsToExternalUrl stays unset.
        bool internalUrl = urlResource.UrlType == UrlType.Internal || urlResource.UrlType == UrlType.InternalResource;
        _configuration = configuration;

        // This string form of the URI is what the robots.txt rules are matched against.
        string url = UriHelper.OriginalUrl(uri);

        // Starting value; SetIfPassesPageRank recomputes it from the gathered flags before either
        // binding call.
        results.PassesPageRank = true;

        try
        {
            if (_robotsDotText is not null)
            {
                // When both settings are off, the disallow check does not run and
                // DisallowedByTxtFile keeps its initial value.
                if (_configuration.SaveDisallowedUrls
                    || _configuration.CrawlDisallowedUrls)
                {
                    // A URL with no recorded source is passed to IsAllowed as an anchor source.
                    UriSource source = urlResource.UrlSource ?? UriSource.Anchor;
                    bool disallowed = !_robotsDotText.IsAllowed(url, source, out string disallowedDirective);
                    results.DisallowedByTxtFile = disallowed;
                    // the rule that matched
                    if (disallowed)
                    {
                        // An empty matched directive is stored as null, so a blank string is not
                        // carried onto the UrlResource.
                        results.DisallowedByTxtFileDirective = string.IsNullOrEmpty(disallowedDirective)
                            ? null
                            : disallowedDirective;
                    }
                }
            }

            // Created before any early exit so binding can read its Count; header canonicals go in
            // first, which lets the later rendered-canonical dedupe see them.
            results.CanonicalUrls = new List<CanonicalUrl>();
            // First header canonical, kept to compare with the first link canonical; it stays null
            // for resources and for pages without header canonicals.
            CanonicalUrl firstHttpHeaderCanonical = null;

            if (!isResource)
            {
                // Header parsing needs the response and its header collection; when either is
                // missing, the Http flags stay null.
                if (httpWebResponseWrapper is not null && httpWebResponseWrapper.Headers is not null)
                {
                    // Tokens compared case-insensitively against each comma-separated entry;
                    // 'none' stands for both noindex and nofollow.
                    ReadOnlySpan<char> noindexSpan = "noindex".AsSpan();
                    ReadOnlySpan<char> nofollowSpan = "nofollow".AsSpan();
                    ReadOnlySpan<char> noneSpan = "none".AsSpan();
                    ReadOnlySpan<char> xRobotsTagSpan = "X-ROBOTS-TAG".AsSpan();

                    for (int i = 0; i < httpWebResponseWrapper.Headers.AllKeys.Length; i++)
                    {
                        var key = httpWebResponseWrapper.Headers.AllKeys[i];
                        // Header names are compared case-insensitively, so 'x-robots-tag' and
                        // 'X-Robots-Tag' both qualify.
                        if (!xRobotsTagSpan.Equals(key.AsSpan(), StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // A header holding only whitespace contributes nothing.
                        ReadOnlySpan<char> raw = httpWebResponseWrapper.Headers[key].AsSpan().Trim();
                        if (raw.IsEmpty)
                        {
                            continue;
                        }

                        bool matchAll = botUserAgentToCheck.Equals("*", StringComparison.Ordinal);
                        // Only the first colon matters: it separates either an agent prefix
                        // ('somebot: noindex') or a parametric rule ('max-snippet: 20').
                        int colonIndex = raw.IndexOf(':');
                        var directiveList = colonIndex > -1
                            ? raw.Slice(0, colonIndex).Trim()
                            : raw;
                        // True when a colon is present and the text before it contains none of the
                        // four parametric rule names, which marks that text as a user-agent
                        // prefix. Example: 'somebot: noindex' gives prefix 'somebot' and true;
                        // 'max-snippet: 20, noarchive' gives prefix 'max-snippet' and false.
                        bool containsSeparatedRules = colonIndex > -1
                            && !DoesDirectiveContainSeparatedRules(directiveList);

                        // When checking the generic '*' agent, values addressed to a named agent
                        // are ignored entirely.
                        if (matchAll && containsSeparatedRules)
                        {
                            continue;
                        }

                        var directive = directiveList;
                        // For a named agent, a value prefixed for another agent is skipped; the
                        // prefix must equal the agent case-insensitively, so 'SomeBot: noindex'
                        // applies when checking 'somebot'.
                        if (containsSeparatedRules
                            && !directive.Equals(botUserAgentToCheck.AsSpan(), StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // Agent-prefixed values lose the prefix; with no colon, Slice(0) keeps the
                        // whole value; a parametric value is kept whole so ExtractRobotsRules
                        // still sees its name. Example: 'somebot: noindex, nofollow' yields
                        // 'noindex, nofollow'.
                        var rules = containsSeparatedRules || colonIndex <= -1
                            ? raw.Slice(colonIndex + 1).Trim()
                            : raw;
                        // A prefix with nothing after its colon, such as 'somebot:', is skipped.
                        if (rules.IsEmpty)
                        {
                            continue;
                        }

                        // Each entry must equal a token exactly after trimming, so an entry such
                        // as 'max-snippet: 20' or 'noindexed' never counts as noindex.
                        var splitter = new SpanSplitter.SplitEnumerator(rules, SpanSplitter.Separaters.Comma);
                        foreach (var entry in splitter)
                        {
                            var trimmed = entry.Characters.Trim();
                            if (trimmed.IsEmpty)
                            {
                                continue;
                            }

                            // The flags are set only to true and only while still null, so several
                            // headers cannot reset each other, and an absent directive leaves the
                            // flag null rather than false.
                            if (results.HttpNofollow is null
                                && (trimmed.Equals(nofollowSpan, StringComparison.OrdinalIgnoreCase)
                                    || trimmed.Equals(noneSpan, StringComparison.OrdinalIgnoreCase)))
                            {
                                results.HttpNofollow = true;
                            }

                            // With IgnoreNoindex, header noindex is never recorded, so
                            // HttpNoindex, and Noindex copied from it below, stay null.
                            if (!configuration.IgnoreNoindex
                                && results.HttpNoindex is null
                                && (trimmed.Equals(noindexSpan, StringComparison.OrdinalIgnoreCase)
                                    || trimmed.Equals(noneSpan, StringComparison.OrdinalIgnoreCase)))
                            {
                                results.HttpNoindex = true;
                            }
                        }

                        // Runs once per applicable header on the stripped rules, so directives
                        // such as noarchive or max-snippet accumulate across headers.
                        ExtractRobotsRules(rules, results);
                    }

                    // these are always the same as HTTP Header
                    results.Nofollow = results.HttpNofollow;
                    // These seed the overall fields; with a rendered DOM present, the meta steps
                    // below may recompute them from both sources, and otherwise these header
                    // values are final.
                    results.Noindex = results.HttpNoindex;

                    // Add HTTP Header canonical URLs
                    if (parsedUris is not null)
                    {
                        // Each header canonical becomes an HTTP-type CanonicalUrl that keeps the
                        // parser's protocol-relative flag.
                        foreach (var httpHeaderCanonicalUri in parsedUris.HttpHeaderCanonicalUris)
                        {
                            var c = new CanonicalUrl(httpHeaderCanonicalUri.UriEntry);
                            c.IsRelative = httpHeaderCanonicalUri.IsProtocolRelative;
                            c.Type = CanonicalType.HTTP;
                            results.CanonicalUrls.Add(c);
                        }

                        // At this point every list entry is a header canonical, so the list count
                        // is both the header count and the running total that link canonicals are
                        // added to later. Example: two header canonicals give CanonicalCount 2 and
                        // CanonicalFoundMoreThanOnce true.
                        results.CanonicalHttpHeaderCount = results.CanonicalUrls.Count;
                        results.CanonicalCount = results.CanonicalUrls.Count;
                        results.CanonicalFoundMoreThanOnce = results.CanonicalCount > 1;
                        results.CanonicalFound = results.CanonicalCount > 0;

                        // We are only bothered about the first one
                        if (results.CanonicalHttpHeaderCount > 0)
                        {
                            firstHttpHeaderCanonical = results.CanonicalUrls[0];
                        }
                    }
                }
            }

            // Resources, non-OK responses and pages without a rendered DOM stop here with
            // robots.txt and header results only; the response DOM is not examined on this path.
            if (isResource || renderedDom is null || renderedDom.Length == 0)
            {
                results.IndexableStatus = GetIndexableStatus(httpWebResponseWrapper, results);
                SetIfPassesPageRank(results);
                BindRobotsAnalyzerResults(configuration, urlResource, results, externalHreflang);

                // Robots.txt checker can call this with a null rendered dom, so we just stop analysis here
                // because robots checker results we have done already above
                return;
            }

            // Meta tags in Body
            var robotsMetaInBodyExists = responseDom.QuerySelectorAll("body meta[name='robots' i]").Not("iframe meta").Any();
            // The agent name is inserted into the selector as given, the trailing i makes the name
            // match case-insensitive, and meta tags inside iframe content are excluded.
            var botMetaInBodyExists = responseDom.QuerySelectorAll($"body meta[name='{botUserAgentToCheck}' i]").Not("iframe meta").Any();
            // Body-placed tags are only reported here; the directive counts below read head tags
            // only.
            results.RobotsMetaInBody = robotsMetaInBodyExists || botMetaInBodyExists;

            var robotsMetaNodes = responseDom.QuerySelectorAll("head meta[name='robots' i]");
            var botMetaNodes = responseDom.QuerySelectorAll($"head meta[name='{botUserAgentToCheck}' i]");

            // Generic robots tags go first, so whenever a robots tag exists, the first entry, used
            // later for MetaRobotsResponse, is that tag.
            var singleMetaNodes = new List<IElement>();
            singleMetaNodes.AddRange(robotsMetaNodes);
            if (botMetaNodes.Length > 0)
            {
                singleMetaNodes.AddRange(botMetaNodes);
            }

            // These two booleans actually capture +1 to the value, so we need to remove that at the end
            int metaNoindexCount = singleMetaNodes.Count > 0 ? 0 : -1;
            int metaNofollowCount = singleMetaNodes.Count > 0 ? 0 : -1;

            for (int n = 0; n < singleMetaNodes.Count; n++)
            {
                // A missing content attribute gives an empty span and is skipped, leaving the
                // count at 0.
                var content = singleMetaNodes[n].GetAttribute("content").AsSpan().Trim();
                if (content.IsEmpty)
                {
                    continue;
                }

                CountNoindexNofollowDirectives(content, ref metaNoindexCount, ref metaNofollowCount);
                // Meta content also supplies the other directives, accumulating on top of the
                // header results.
                ExtractRobotsRules(content, results);
            }

            // Checking for noindex

            if (!configuration.IgnoreNoindex)
            {
                // Meta noindex
                if (metaNoindexCount > -1)
                {
                    // Example: one tag 'noindex, follow' gives count 1 and MetaNoindex true; one
                    // tag 'index' gives 0 and false; no tags leave null.
                    results.MetaNoindex = (metaNoindexCount > 0);
                }

                // Noindex 'overall' field is a combination of either
                results.Noindex = results.HttpNoindex == true || results.MetaNoindex == true;

                if (results.Noindex == true)
                {
                    // The header counts as one further occurrence. Example: a meta 'noindex' plus
                    // header noindex gives count 1 with HttpNoindex true, so true; two meta tags
                    // each 'none' give count 2, so true.
                    results.NoindexFoundMoreThanOnce = metaNoindexCount > 1 || (metaNoindexCount == 1 && results.HttpNoindex == true);

                    // HttpNoindex is only ever set to true in this class, so once both are
                    // non-null these flags reduce to whether MetaNoindex agrees; a false meta with
                    // a true header marks the sources as differing.
                    if (results.HttpNoindex != null && results.MetaNoindex != null)
                    {
                        results.NoindexFoundInMetaAndHttpheader = results.HttpNoindex == true && results.MetaNoindex == true;
                        results.NoindexFoundInMetaAndHttpheaderDiffers = !results.NoindexFoundInMetaAndHttpheader;
                    }
                }
            }

            // Checking for nofollow

            bool followStagingNofollowLinks = configuration.IsStagingSite && configuration.FollowInternalNofollowLinks;

            // On a staging crawl that follows internal nofollow links, meta nofollow is not
            // evaluated, and Nofollow stays as copied from the header.
            if (!followStagingNofollowLinks)
            {
                // Meta nofollow
                if (metaNofollowCount > -1)
                {
                    results.MetaNofollow = (metaNofollowCount > 0);
                }

                // Nofollow 'overall' field is a combination of either
                results.Nofollow = results.HttpNofollow == true || results.MetaNofollow == true;

                if (results.Nofollow == true)
                {
                    // Same rule as for noindex: the header counts as one further occurrence.
                    results.NofollowFoundMoreThanOnce = metaNofollowCount > 1 || (metaNofollowCount == 1 && results.HttpNofollow == true);

                    if (results.HttpNofollow != null && results.MetaNofollow != null)
                    {
                        results.NofollowFoundInMetaAndHttpheader = results.HttpNofollow == true && results.MetaNofollow == true;
                        results.NofollowFoundInMetaAndHttpHeaderDiffers = !results.NofollowFoundInMetaAndHttpheader;
                    }
                }
            }

            // Check for data-nosnippet
            results.ContainsDataNosnippet = renderedDom.QuerySelectorAll("div[data-nosnippet], span[data-nosnippet], section[data-nosnippet]").Length > 0;

            // The rendered-versus-response comparison runs only for Bot crawls; other crawler
            // types keep the response-DOM results, and the render statuses stay unset.
            if (configuration.CrawlerType == CrawlerType.Bot)
            {
                var metaRobotsNodesRendered = renderedDom.QuerySelectorAll("head meta[name='robots' i]");
                var metaBotNodesRendered = renderedDom.QuerySelectorAll($"head meta[name='{botUserAgentToCheck}' i]");
                var singleMetaNodesRendered = new List<IElement>();
                singleMetaNodesRendered.AddRange(metaRobotsNodesRendered);
                singleMetaNodesRendered.AddRange(metaBotNodesRendered);

                // These two booleans actually capture +1 to the value, so we need to remove that at the end
                int metaNoindexCountRendered = singleMetaNodesRendered.Count > 0 ? 0 : -1;
                // Same -1 convention as the response counts, so the two pairs can be compared
                // directly for MetaRenderStatus; rendered content is not passed to
                // ExtractRobotsRules.
                int metaNofollowCountRendered = singleMetaNodesRendered.Count > 0 ? 0 : -1;

                for (int n = 0; n < singleMetaNodesRendered.Count; n++)
                {
                    var content = singleMetaNodesRendered[n].GetAttribute("content").AsSpan().Trim();
                    if (content.IsEmpty)
                    {
                        continue;
                    }

                    CountNoindexNofollowDirectives(content, ref metaNoindexCountRendered, ref metaNofollowCountRendered);
                }

                // Checking for noindex
                if (!configuration.IgnoreNoindex)
                {
                    // Meta noindex
                    if (metaNoindexCountRendered > -1)
                    {
                        // A true from the response DOM is never downgraded, while a false or null
                        // is replaced by the rendered result. Example: response 'index' and
                        // rendered 'noindex' turn MetaNoindex from false to true.
                        if (results.MetaNoindex is null || results.MetaNoindex == false)
                        {
                            // only update the rendered version if we didn't detect a value on non-rendered
                            results.MetaNoindex = (metaNoindexCountRendered > 0);
                        }
                    }

                    // Noindex 'overall' field is a combination of either
                    results.Noindex = results.HttpNoindex == true || results.MetaNoindex == true;

                    // NoindexFoundMoreThanOnce is not recomputed here, so it reflects the response
                    // DOM and header only.
                    if (results.Noindex == true)
                    {
                        if (results.HttpNoindex != null && results.MetaNoindex != null)
                        {
                            results.NoindexFoundInMetaAndHttpheader = results.HttpNoindex == true && results.MetaNoindex == true;
                            results.NoindexFoundInMetaAndHttpheaderDiffers = !results.NoindexFoundInMetaAndHttpheader;
                        }
                    }
                }

                // Checking for nofollow
                if (!followStagingNofollowLinks)
                {
                    // Meta nofollow
                    if (metaNofollowCountRendered > -1)
                    {
                        // Same upgrade-only rule as for noindex.
                        if (results.MetaNofollow is null || results.MetaNofollow == false)
                        {
                            // only update the rendered version if we didn't detect a value on non-rendered
                            results.MetaNofollow = (metaNofollowCountRendered > 0);
                        }
                    }

                    // Nofollow 'overall' field is a combination of either
                    results.Nofollow = results.HttpNofollow == true || results.MetaNofollow == true;

                    if (results.Nofollow == true)
                    {
                        if (results.HttpNofollow != null && results.MetaNofollow != null)
                        {
                            results.NofollowFoundInMetaAndHttpheader = results.HttpNofollow == true && results.MetaNofollow == true;
                            results.NofollowFoundInMetaAndHttpHeaderDiffers = !results.NofollowFoundInMetaAndHttpheader;
                        }
                    }
                }

                // Compare single nodes
                var renderedCount = singleMetaNodesRendered.Count;
                // Node counts decide the first three cases, and any other count pair falls back to
                // comparing directive counts. Example: one tag 'index' in the response and one
                // 'noindex' after rendering give directive counts 0 and 1, so Modified. When no
                // case applies, MetaRenderStatus keeps its initial value.
                var responseCount = singleMetaNodes.Count;

                if (responseCount == 0 && renderedCount > 0)
                {
                    results.MetaRenderStatus = RenderedStatus.Created;
                }
                else if (responseCount > 0 && renderedCount == 0)
                {
                    results.MetaRenderStatus = RenderedStatus.Deleted;
                }
                else if (responseCount > 0 && renderedCount > responseCount)
                {
                    results.MetaRenderStatus = RenderedStatus.Duplicated;
                }
                else if (metaNoindexCount != metaNoindexCountRendered || metaNofollowCount != metaNofollowCountRendered)
                {
                    results.MetaRenderStatus = RenderedStatus.Modified;
                }

                // Grab the original content for display, if we need to
                if (responseCount > 0)
                {
                    // Only the first tag's content is kept for display; when both a robots tag and
                    // an agent tag exist, that is the robots tag.
                    results.MetaRobotsResponse = singleMetaNodes[0].GetAttribute("content")?.Trim();
                }

                if (renderedCount > 0)
                {
                    results.MetaRobotsRendered = singleMetaNodesRendered[0].GetAttribute("content")?.Trim();
                }

                // Compare noindex/nofollow specifically
                if (!string.IsNullOrEmpty(results.MetaRobotsResponse) || !string.IsNullOrEmpty(results.MetaRobotsRendered))
                {
                    // Only the first tag on each side is counted, so a directive carried by a
                    // second tag does not affect these two statuses; a null content string becomes
                    // an empty span and counts as zero.
                    int responseNoindex = 0;
                    int responseNofollow = 0;
                    CountNoindexNofollowDirectives(results.MetaRobotsResponse.AsSpan(), ref responseNoindex, ref responseNofollow);

                    int renderedNoindex = 0;
                    int renderedNofollow = 0;
                    CountNoindexNofollowDirectives(results.MetaRobotsRendered.AsSpan(), ref renderedNoindex, ref renderedNofollow);

                    // Nofollow
                    if (responseNofollow > 0 && renderedNofollow == 0)
                    {
                        // Only an appearance or a disappearance is recorded; a directive present
                        // on both sides, or on neither, leaves the status untouched.
                        results.NofollowRenderStatus = RenderedStatus.Deleted;
                    }
                    else if (responseNofollow == 0 && renderedNofollow > 0)
                    {
                        results.NofollowRenderStatus = RenderedStatus.Created;
                    }

                    // Noindex
                    if (responseNoindex > 0 && renderedNoindex == 0)
                    {
                        results.NoindexRenderStatus = RenderedStatus.Deleted;
                    }
                    else if (responseNoindex == 0 && renderedNoindex > 0)
                    {
                        results.NoindexRenderStatus = RenderedStatus.Created;
                    }
                }
            }

            // Canonical URLs
            int canonicalCount = renderedDom.QuerySelectorAll("body link[rel='canonical' i]").Length;
            // Canonical links in the body of the rendered document count as outside the head; the
            // response DOM is not checked for this.
            results.CanonicalOutsideOfHead = canonicalCount > 0;

            // Without parser results, none of the link-canonical or AMP checks below run.
            if (parsedUris is not null)
            {
                foreach (var responseCanonicalUri in parsedUris.ResponseCanonicalUris)
                {
                    // Every response and rendered canonical element has its attribute names
                    // checked before any dedupe takes place.
                    CanonicalHasInvalidAttributes(results, responseCanonicalUri.HtmlElement);

                    var c = new CanonicalUrl(responseCanonicalUri.UriEntry);

                    c.IsRelative = responseCanonicalUri.IsProtocolRelative;
                    c.Type = CanonicalType.Link;

                    results.CanonicalUrls.Add(c);
                }

                foreach (var renderedCanonicalUri in parsedUris.RenderedCanonicalUris)
                {
                    CanonicalHasInvalidAttributes(results, renderedCanonicalUri.HtmlElement);

                    // A rendered canonical is listed only if no entry, header or response, has the
                    // same hash. Example: a response and a rendered DOM that both declare /a add
                    // /a once.
                    var matches = results.CanonicalUrls.Exists(c => c.UrlHash == renderedCanonicalUri.UriHash);
                    if (!matches)
                    {
                        var c = new CanonicalUrl(renderedCanonicalUri.UriEntry);

                        c.IsRelative = renderedCanonicalUri.IsProtocolRelative;
                        c.Type = CanonicalType.Link;

                        results.CanonicalUrls.Add(c);
                    }
                }

                int responseCanonicalCount = parsedUris.ResponseCanonicalUris?.Count ?? 0;
                int renderedCanonicalCount = parsedUris.RenderedCanonicalUris?.Count ?? 0;

                // Store flags, we need these to bind to the Url
                ParsedUri canonical = null;

                // The remaining canonical fields are set only when at least one link canonical
                // exists in either DOM; otherwise binding sees header results only.
                if (responseCanonicalCount > 0 || renderedCanonicalCount > 0)
                {
                    // True whenever link canonicals coexist with any header canonical.
                    results.CanonicalLinkAndHttpHeaderFound = results.CanonicalHttpHeaderCount > 0;

                    // The displayed response canonical falls back to the first rendered one when
                    // the response DOM has none, and that case also marks the canonical as
                    // appearing only after rendering.
                    if (responseCanonicalCount == 0 && renderedCanonicalCount > 0)
                    {
                        results.ResponseCanonicalUrl = parsedUris.RenderedCanonicalUris[0].UriEntry.OriginalUrl;
                        results.CanonicalOnlyFoundInRenderedDom = true;
                    }

                    if (responseCanonicalCount > 0)
                    {
                        results.ResponseCanonicalUrl = parsedUris.ResponseCanonicalUris[0].UriEntry.OriginalUrl;
                    }

                    if (configuration.CrawlerType == CrawlerType.Bot)
                    {
                        // Example: 1 response and 0 rendered give Deleted; 0 and 2 give Created; 1
                        // and 2 give Duplicated; any other pair keeps the previous value. The
                        // first-hash comparison below can still turn Duplicated or an unchanged
                        // value into Modified.
                        results.CanonicalRenderStatus = responseCanonicalCount switch
                        {
                            > 0 when renderedCanonicalCount == 0 => RenderedStatus.Deleted,
                            0 when renderedCanonicalCount > 0 => RenderedStatus.Created,
                            > 0 when renderedCanonicalCount > responseCanonicalCount => RenderedStatus.Duplicated,
                            _ => results.CanonicalRenderStatus
                        };
                    }

                    // Overall canonical count
                    // If we have only one rendered canonical, then use that.
                    // If we have more than one rendered canonical, use the greater of the two counts for display purposes.
                    if (responseCanonicalCount > 0 && renderedCanonicalCount > 0)
                    {
                        // Only the first canonical on each side is compared, by hash.
                        ParsedUri renderedCanonical = parsedUris.RenderedCanonicalUris[0];

                        if (parsedUris.ResponseCanonicalUris[0].UriHash != renderedCanonical.UriHash)
                        {
                            results.CanonicalRenderStatus = RenderedStatus.Modified;
                            results.ResponseAndRenderedCanonicalDiffer = true;
                        }
                    }

                    // The link count is the larger of the two DOM counts, not their sum, and the
                    // total adds the header count. Example: 1 header, 1 response and 2 rendered
                    // canonicals give CanonicalLinkCount 2 and CanonicalCount 3.
                    results.CanonicalLinkCount = responseCanonicalCount > renderedCanonicalCount ? responseCanonicalCount : renderedCanonicalCount;
                    results.CanonicalCount = results.CanonicalCount + results.CanonicalLinkCount;
                    results.CanonicalFoundMoreThanOnce = results.CanonicalCount > 1;
                    results.CanonicalFound = results.CanonicalCount > 0;

                    // Only link canonicals from either DOM are taken, so the differs check below
                    // ignores header canonicals even when they contributed to the count.
                    var canonicalLinkUris = parsedUris.DirectiveUris.Where(u => u.Source == UriSource.CanonicalLinkResponse || u.Source == UriSource.CanonicalLinkRendered).ToImmutableArray();

                    if (results.CanonicalFoundMoreThanOnce == true)
                    {
                        // Example: link canonicals /a and /b give true; /a found in both DOMs
                        // gives false.
                        results.CanonicalFoundMoreThanOnceAndDiffers = canonicalLinkUris.Any(u => u.UriHash != canonicalLinkUris[0].UriHash);
                    }

                    // We are only bothered in the first one
                    canonical = canonicalLinkUris[0];

                    // The first link canonical in DirectiveUris order drives every comparison
                    // below.
                    if (canonical is not null)
                    {
                        // Compares the first header canonical with the first link canonical by
                        // hash.
                        if (results.CanonicalLinkAndHttpHeaderFound == true && firstHttpHeaderCanonical != null)
                        {
                            results.CanonicalLinkAndHttpHeaderFoundDiffers = firstHttpHeaderCanonical.UrlHash != canonical.UriEntry.UriHash;
                        }

                        // A canonical that reaches this point is recorded as well-formed and not
                        // relative, with explicit false values rather than null.
                        results.CanonicalIsMalformedOrEmpty = false;
                        results.CanonicalIsRelativeUrl = false;
                        results.CanonicalUrl = canonical.UriEntry.OriginalUrl;

                        if (internalUrl)
                        {
                            // The homepage check is skipped when the page itself is at the root
                            // path, so a homepage pointing to itself is not flagged. Example:
                            // /shop with canonical / sets it true.
                            if (!uri.LocalPath.Equals("/", StringComparison.OrdinalIgnoreCase))
                            {
                                results.CanonicalPointsToHomepage = canonical.UriEntry.Uri.LocalPath.Equals("/", StringComparison.OrdinalIgnoreCase);
                            }
                            // The parsed entry's IsInternal flag decides whether the canonical is
                            // external.
                            results.CanonicalPointsToExternalUrl = !canonical.UriEntry.IsInternal;
                        }

                        // Scheme mismatch between page and canonical: an https page pointing to
                        // http sets CanonicalPointsToHttp, the reverse sets
                        // CanonicalPointsToHttps, and at most one of the two is set.
                        if (UriHelper.IsHttps(uri) && UriHelper.IsHttp(canonical.Uri))
                        {
                            results.CanonicalPointsToHttp = true;
                        }
                        else if (UriHelper.IsHttp(uri) && UriHelper.IsHttps(canonical.Uri))
                        {
                            results.CanonicalPointsToHttps = true;
                        }

                        // For internal pages, the page's hash is compared with the canonical's,
                        // and an external canonical always counts as another URL; for non-internal
                        // pages neither branch runs and the flag stays unset.
                        if (results.CanonicalPointsToExternalUrl == false)
                        {
                            results.CanonicalPointsToAnotherUrl = urlResource.UrlHash != canonical.UriHash;
                        }
                        else if (results.CanonicalPointsToExternalUrl == true)
                        {
                            results.CanonicalPointsToAnotherUrl = true;
                        }
                    }
                    else
                    {
                        results.CanonicalIsMalformedOrEmpty = true;
                    }
                }

                // AMP checks need CrawlAmpUrls and run only on this full-DOM path with parser
                // results.
                if (configuration.CrawlAmpUrls)
                {
                    results.IsAmp = renderedDom.IsAmp();

                    // For an AMP page, the first AmpHtmlUris entry sets AmpUrlPointsToSelf by
                    // comparing its hash with the page's; having no entry sets
                    // AmpMissingCanonical.
                    if (results.IsAmp == true)
                    {
                        var ampHtmlUri = parsedUris.AmpHtmlUris.FirstOrDefault()?.Uri;
                        if (ampHtmlUri is not null)
                        {
                            results.AmpUrlPointsToSelf = parsedUris.AmpHtmlUris.FirstOrDefault().UriHash == UriHelper.UriHash(uri);
                            results.AmpMissingCanonical = false;
                        }
                        else
                        {
                            results.AmpMissingCanonical = true;
                        }
                    }

                    // If we don't have responseDom discovered AMP content, rendering may have added a link rel=amphtml tag to the rendered doc
                    var ampUrlNode = responseDom?.QuerySelector("head link[rel='amphtml' i]");
                    // These writes go straight to urlResource rather than to results, and only
                    // when the response DOM has no amphtml link but the rendered DOM does.
                    if (ampUrlNode is null)
                    {
                        ampUrlNode = renderedDom.QuerySelector("head link[rel='amphtml' i]");
                        if (ampUrlNode is not null)
                        {
                            // HasAmpUrl is set before the href is read, so a link without an href
                            // still marks the page as having an AMP URL.
                            urlResource.HasAmpUrl = true;
                            urlResource.AmpUrlOnlyFoundInRenderedDom = true;

                            var ampUrlLink = ampUrlNode.GetAttribute("href");

                            if (!string.IsNullOrEmpty(ampUrlLink))
                            {
                                urlResource.HasAmpUrl = true;

                                // A relative href is resolved against configuration.Uri; an href
                                // that cannot form a URI leaves AmpUrl and AmpUrlHash unset.
                                if (Uri.TryCreate(configuration.Uri, ampUrlLink, out Uri ampUri))
                                {
                                    urlResource.AmpUrl = UriHelper.OriginalUrl(ampUri);
                                    urlResource.AmpUrlHash = UriHelper.UriHash(ampUri);
                                }
                            }
                        }
                    }

                    // When the whole site is declared AMP and results hold no AMP URL yet, an AMP
                    // page's own URL becomes its AMP URL in results.
                    if (configuration.EntireSiteIsAmp && results.AmpUrl.IsNullOrEmpty())
                    {
                        if (results.IsAmp == true)
                        {
                            results.AmpUrl = uri is not null ? UriHelper.OriginalUrl(uri) : null;
                            results.HasAmpUrl = true;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Rate-limited so that a failure recurring on many pages is not logged once per page
            if (_repeatedEvents.ShouldLog(_logger, AnalyzeFailedTemplate, ex, null))
            {
                _logger.Warning(ex, AnalyzeFailedTemplate, uri?.AbsoluteUri);
            }
            // Execution continues to the normal status and binding below, so whatever was filled
            // before the exception is still written to urlResource.
            results.PassesPageRank = false;
        }

        // Status and page rank must be derived before binding, because BindRobotsAnalyzerResults
        // copies both onto urlResource.
        results.IndexableStatus = GetIndexableStatus(httpWebResponseWrapper, results);
        SetIfPassesPageRank(results);
        BindRobotsAnalyzerResults(configuration, urlResource, results, externalHreflang);

        // Runs after binding has read the values; binding has already copied the canonical list
        // into a new list with ToList.
        results.Clear();
    }

    /// <summary>
    /// Adds exact, case-insensitive token matches in comma-separated content to the caller's
    /// counters, which may start at 0 or -1; 'none' adds to both. Example: 'noindex, none' adds 2
    /// to noindex and 1 to nofollow; 'NOINDEX,NOFOLLOW' adds 1 to each; an empty span adds nothing.
    /// </summary>
    static void CountNoindexNofollowDirectives(ReadOnlySpan<char> content, ref int noindex, ref int nofollow)
    {
        ReadOnlySpan<char> noindexSpan = "noindex".AsSpan();
        ReadOnlySpan<char> nofollowSpan = "nofollow".AsSpan();
        ReadOnlySpan<char> noneSpan = "none".AsSpan();
        var enumerator = new SpanSplitter.SplitEnumerator(content, SpanSplitter.Separaters.Comma).GetEnumerator();
        while (enumerator.MoveNext())
        {
            var trimmed = enumerator.Current.Characters.Trim();
            if (trimmed.IsEmpty)
            {
                continue;
            }

            if (trimmed.Equals(noindexSpan, StringComparison.OrdinalIgnoreCase))
            {
                noindex++;
            }
            else if (trimmed.Equals(nofollowSpan, StringComparison.OrdinalIgnoreCase))
            {
                nofollow++;
            }
            else if (trimmed.Equals(noneSpan, StringComparison.OrdinalIgnoreCase))
            {
                noindex++;
                nofollow++;
            }
        }
    }

    /// <summary>
    /// Sets the other robots flags from header or meta content. They are only ever set to true, so
    /// repeated calls accumulate. The plain directives are found case-insensitively by substring
    /// search anywhere in the content, not by token.
    /// </summary>
    static void ExtractRobotsRules(ReadOnlySpan<char> content, RobotsAnalyzerResults results)
    {
        if (content.IndexOf("nocache".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1)
        {
            results.NoCache = true;
        }

        if (content.IndexOf("noarchive".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1)
        {
            results.NoArchive = true;
        }

        if (content.IndexOf("nositelinkssearchbox".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1)
        {
            results.NoSitelinksSearchBox = true;
        }

        if (content.IndexOf("nosnippet".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1)
        {
            results.NoSnippet = true;
        }

        if (content.IndexOf("indexifembedded".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1)
        {
            results.IndexIfEmbedded = true;
        }

        if (content.IndexOf("notranslate".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1)
        {
            results.NoTranslate = true;
        }

        if (content.IndexOf("noimageindex".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1)
        {
            results.NoImageIndex = true;
        }

        // Parametric rules are parsed only when the content has a colon and one of the four names.
        // Each comma entry is split at its first colon into name and value, and entries with no
        // colon, an empty name or an empty value are ignored.
        if (content.IndexOf(':') > -1 && DoesDirectiveContainSeparatedRules(content))
        {
            var splitter = new SpanSplitter.SplitEnumerator(content, SpanSplitter.Separaters.Comma);
            foreach (var entry in splitter)
            {
                var trimmed = entry.Characters.Trim();
                int colonIndex = trimmed.IndexOf(':');
                if (colonIndex == -1)
                {
                    continue;
                }

                var name = trimmed.Slice(0, colonIndex).Trim();
                if (name.IsEmpty)
                {
                    continue;
                }

                var value = trimmed.Slice(colonIndex + 1).Trim();
                if (value.IsEmpty)
                {
                    continue;
                }

                // Example: 'max-snippet: 50, max-image-preview: LARGE' sets MaxSnippet to 50 and
                // MaxImagePreview to 'large'; '-1' parses to -1; a non-numeric value leaves
                // MaxSnippet unchanged; a later entry with the same name overwrites an earlier
                // one.
                if (name.Equals("max-snippet".AsSpan(), StringComparison.OrdinalIgnoreCase))
                {
                    if (int.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out int snippetValue))
                    {
                        results.MaxSnippet = snippetValue;
                    }
                }
                else if (name.Equals("max-image-preview".AsSpan(), StringComparison.OrdinalIgnoreCase))
                {
                    // Only none, standard and large are kept, stored in lower case; any other
                    // value leaves MaxImagePreview unchanged.
                    if (value.Equals("none".AsSpan(), StringComparison.OrdinalIgnoreCase)
                        || value.Equals("standard".AsSpan(), StringComparison.OrdinalIgnoreCase)
                        || value.Equals("large".AsSpan(), StringComparison.OrdinalIgnoreCase))
                    {
                        results.MaxImagePreview = value.ToString().ToLowerInvariant();
                    }
                }
                else if (name.Equals("max-video-preview".AsSpan(), StringComparison.OrdinalIgnoreCase))
                {
                    if (int.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out int videoValue))
                    {
                        results.MaxVideoPreview = videoValue;
                    }
                }
                else if (name.Equals("unavailable_after".AsSpan(), StringComparison.OrdinalIgnoreCase))
                {
                    // Stored as the raw text after the first colon with no parsing, so a value
                    // that itself contains colons is kept whole.
                    results.UnavailableAfter = value.ToString();
                }
            }
        }
    }

    /// <summary>
    /// Classifies a canonical link's attribute names: rel and href are expected, hreflang, type,
    /// media and lang count as invalid, and any other name counts as superfluous.
    /// </summary>
    static void CanonicalHasInvalidAttributes(RobotsAnalyzerResults results, IElement canonicalLink)
    {
        // Once both flags are true, no later element can change them, so the scan is skipped.
        if (results.CanonicalFoundWithInvalidAttributes == true && results.CanonicalFoundWithSuperfluousAttributes == true)
        {
            return;
        }

        if (canonicalLink?.Attributes is null)
        {
            return;
        }

        var invalidAttributeCount = 0;
        var superfluousAttributeCount = 0;
        foreach (var (key, _) in canonicalLink.Attributes)
        {
            // Matching is on the exact attribute-name string, so a name in any casing other than
            // the listed lowercase form falls to the superfluous branch.
            switch (key.ToString())
            {
                // Allowed attributes
                case "rel":
                case "href":
                    break;

                // Complimentary attributes
                // https://yoast.com/rel-canonical/#non-respected-complimentary-attributes-in-page-level-rel-canonical-usage
                // https://support.google.com/webmasters/answer/139066?hl=en#2
                case "hreflang":
                case "type":
                case "media":
                case "lang":
                    // these attributes are horrible, but are allowed
                    invalidAttributeCount++;
                    break;

                // Superfluous attributes
                default:
                    superfluousAttributeCount++;
                    break;
            }
        }

        // Both flags are assigned from this element alone, so a later call for another element
        // replaces them unless the early exit fired. Example: attributes rel, href and data-x set
        // Superfluous true and Invalid false.
        results.CanonicalFoundWithInvalidAttributes = invalidAttributeCount > 0;
        results.CanonicalFoundWithSuperfluousAttributes = superfluousAttributeCount > 0;
    }

    /// <summary>
    /// True when the text contains max-snippet, max-image-preview, max-video-preview or
    /// unavailable_after anywhere, case-insensitively. Callers apply it to the text before a colon
    /// to tell a parametric rule from a user-agent prefix.
    /// </summary>
    private static bool DoesDirectiveContainSeparatedRules(ReadOnlySpan<char> directive)
    {
        return directive.IndexOf("max-snippet".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1
            || directive.IndexOf("max-image-preview".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1
            || directive.IndexOf("max-video-preview".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1
            || directive.IndexOf("unavailable_after".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1;
    }

    /// <summary>
    /// Copies one analysis onto urlResource; a null results object leaves urlResource untouched.
    /// Many fields are overwritten unconditionally, while the directive-location fields and several
    /// canonical flags are written only when their condition holds, keeping prior values otherwise.
    /// </summary>
    public static void BindRobotsAnalyzerResults(
        IWebsiteAuditorConfiguration configuration,
        UrlResource urlResource,
        RobotsAnalyzerResults robotsAnalyzerResults,
        bool externalHreflang)
    {
        if (robotsAnalyzerResults is null)
        {
            return;
        }

        urlResource.PassesPageRank = robotsAnalyzerResults.PassesPageRank;
        urlResource.NoCache = robotsAnalyzerResults.NoCache;
        urlResource.NoArchive = robotsAnalyzerResults.NoArchive;
        urlResource.NoSitelinksSearchBox = robotsAnalyzerResults.NoSitelinksSearchBox;
        urlResource.NoSnippet = robotsAnalyzerResults.NoSnippet;
        urlResource.IndexIfEmbedded = robotsAnalyzerResults.IndexIfEmbedded;
        urlResource.MaxSnippet = robotsAnalyzerResults.MaxSnippet;
        urlResource.MaxImagePreview = robotsAnalyzerResults.MaxImagePreview;
        urlResource.MaxVideoPreview = robotsAnalyzerResults.MaxVideoPreview;
        urlResource.NoTranslate = robotsAnalyzerResults.NoTranslate;
        urlResource.NoImageIndex = robotsAnalyzerResults.NoImageIndex;
        urlResource.UnavailableAfter = robotsAnalyzerResults.UnavailableAfter;

        // The noindex location is written only when noindex was detected, and a true header with a
        // true meta gives HTTPMeta; with IgnoreNoindex or no noindex, urlResource.Noindex keeps
        // its previous value.
        if (!configuration.IgnoreNoindex)
        {
            if (robotsAnalyzerResults.MetaNoindex == true && robotsAnalyzerResults.HttpNoindex == true)
            {
                urlResource.Noindex = DirectiveLocation.HTTPMeta;
            }
            else if (robotsAnalyzerResults.HttpNoindex == true)
            {
                urlResource.Noindex = DirectiveLocation.HTTP;
            }
            else if (robotsAnalyzerResults.MetaNoindex == true)
            {
                urlResource.Noindex = DirectiveLocation.Meta;
            }
        }

        // The nofollow location follows the same precedence, without any configuration gate.
        if (robotsAnalyzerResults.MetaNofollow == true && robotsAnalyzerResults.HttpNofollow == true)
        {
            urlResource.Nofollow = DirectiveLocation.HTTPMeta;
        }
        else if (robotsAnalyzerResults.HttpNofollow == true)
        {
            urlResource.Nofollow = DirectiveLocation.HTTP;
        }
        else if (robotsAnalyzerResults.MetaNofollow == true)
        {
            urlResource.Nofollow = DirectiveLocation.Meta;
        }

        // For URLs other than external hreflang ones, a redirecting URL reports Redirects whatever
        // status was computed; external hreflang URLs get no status here.
        if (!externalHreflang)
        {
            if (urlResource.RedirectType != RedirectType.None)
            {
                urlResource.IndexableStatus = IndexableStatus.Redirects;
            }
            else
            {
                urlResource.IndexableStatus = robotsAnalyzerResults.IndexableStatus;
            }
        }

        urlResource.NofollowFoundInMetaAndHttpHeaderDiffers = robotsAnalyzerResults.NofollowFoundInMetaAndHttpHeaderDiffers;
        urlResource.NofollowFoundInMetaAndHttpHeader = robotsAnalyzerResults.NofollowFoundInMetaAndHttpheader;
        urlResource.NofollowFoundMoreThanOnce = robotsAnalyzerResults.NofollowFoundMoreThanOnce;
        urlResource.NoindexFoundInMetaAndHttpHeader = robotsAnalyzerResults.NoindexFoundInMetaAndHttpheader;
        urlResource.NoindexFoundInMetaAndHttpHeaderDiffers = robotsAnalyzerResults.NoindexFoundInMetaAndHttpheaderDiffers;
        urlResource.NoindexFoundMoreThanOnce = robotsAnalyzerResults.NoindexFoundMoreThanOnce;

        urlResource.RobotsMetaInBody = robotsAnalyzerResults.RobotsMetaInBody;

        urlResource.DisallowedByTxtFileDirective = robotsAnalyzerResults.DisallowedByTxtFileDirective;

        // Canonical URLs
        urlResource.CanonicalUrl = robotsAnalyzerResults.CanonicalUrl;
        // The hash is recomputed from the stored canonical URL text.
        urlResource.CanonicalUrlHash = UriHelper.UriHash(robotsAnalyzerResults.CanonicalUrl);

        // CanonicalStatus precedence: invalid attributes first, then missing, malformed, pointing
        // to HTTP, pointing to HTTPS, external, another internal URL, and finally self. With
        // invalid attributes, the superfluous flag is not copied.
        if (robotsAnalyzerResults.CanonicalFoundWithInvalidAttributes == true)
        {
            urlResource.CanonicalStatus = CanonicalStatus.InvalidAttributes;
        }
        else
        {
            urlResource.CanonicalHasSuperfluousAttributes = robotsAnalyzerResults.CanonicalFoundWithSuperfluousAttributes;

            // Only an explicit false selects Missing; when CanonicalFound and every later flag are
            // null, as for a resource, the chain ends at ToSelf.
            if (robotsAnalyzerResults.CanonicalFound == false)
            {
                urlResource.CanonicalStatus = CanonicalStatus.Missing;
            }
            else if (robotsAnalyzerResults.CanonicalIsMalformedOrEmpty == true)
            {
                urlResource.CanonicalStatus = CanonicalStatus.MalformedURL;
            }
            else if (robotsAnalyzerResults.CanonicalPointsToHttp == true)
            {
                urlResource.CanonicalStatus = CanonicalStatus.ToHTTP;
            }
            else if (robotsAnalyzerResults.CanonicalPointsToHttps == true)
            {
                urlResource.CanonicalStatus = CanonicalStatus.ToHTTPS;
            }
            else if (robotsAnalyzerResults.CanonicalPointsToExternalUrl == true)
            {
                urlResource.CanonicalStatus = CanonicalStatus.ToExternalURL;
            }
            else if (robotsAnalyzerResults.CanonicalPointsToAnotherUrl == true)
            {
                urlResource.CanonicalStatus = CanonicalStatus.ToInternalURL;
            }
            else
            {
                urlResource.CanonicalStatus = CanonicalStatus.ToSelf;
            }
        }

        // A self-canonical page takes its own IndexableStatus, after the redirect override above.
        if (urlResource.CanonicalStatus.HasValue && urlResource.CanonicalStatus.Value == CanonicalStatus.ToSelf)
        {
            urlResource.CanonicalIndexableStatus = urlResource.IndexableStatus;
        }

        urlResource.CanonicalCount = robotsAnalyzerResults.CanonicalCount;
        urlResource.CanonicalLinkCount = robotsAnalyzerResults.CanonicalLinkCount;
        urlResource.CanonicalHttpHeaderCount = robotsAnalyzerResults.CanonicalHttpHeaderCount;
        urlResource.CanonicalIsRelativeUrl = robotsAnalyzerResults.CanonicalIsRelativeUrl;
        urlResource.CanonicalPointsToHomepage = robotsAnalyzerResults.CanonicalPointsToHomepage;
        urlResource.CanonicalOutsideOfHead = robotsAnalyzerResults.CanonicalOutsideOfHead;
        urlResource.CanonicalFoundMoreThanOnce = robotsAnalyzerResults.CanonicalFoundMoreThanOnce;
        urlResource.CanonicalFoundMoreThanOnceAndDiffers = robotsAnalyzerResults.CanonicalFoundMoreThanOnceAndDiffers;
        urlResource.CanonicalLinkAndHttpHeaderFound = robotsAnalyzerResults.CanonicalLinkAndHttpHeaderFound;
        urlResource.CanonicalLinkAndHttpHeaderFoundDiffers = robotsAnalyzerResults.CanonicalLinkAndHttpHeaderFoundDiffers;

        // Only a true value is copied, so an earlier true on urlResource is not cleared; the same
        // holds for the response and rendered canonical difference below.
        if (robotsAnalyzerResults.CanonicalOnlyFoundInRenderedDom == true)
        {
            urlResource.CanonicalOnlyFoundInRenderedDom = true;
        }

        // Data nosnippet
        urlResource.ContainsDataNosnippet = robotsAnalyzerResults.ContainsDataNosnippet;

        // Rendered Vs Non Rendered

        if (robotsAnalyzerResults.ResponseAndRenderedCanonicalDiffer == true)
        {
            urlResource.ResponseAndRenderedCanonicalDiffer = true;
            urlResource.ResponseCanonicalUrl = robotsAnalyzerResults.ResponseCanonicalUrl;
        }

        // Render-comparison fields are copied only for Bot crawls, which is also the only case
        // where Analyze computes the meta and canonical render statuses.
        if (configuration.CrawlerType == CrawlerType.Bot)
        {
            if (configuration.InternationalAnalysis)
            {
                // Hreflang status
                urlResource.HreflangRenderStatus = robotsAnalyzerResults.HreflangRenderStatus;
            }

            // Meta robots
            urlResource.MetaRobotsRenderStatus = robotsAnalyzerResults.MetaRenderStatus;
            urlResource.MetaRobotsRendered = robotsAnalyzerResults.MetaRobotsRendered;
            urlResource.MetaRobotsResponse = robotsAnalyzerResults.MetaRobotsResponse;

            // Render statuses
            urlResource.CanonicalRenderStatus = robotsAnalyzerResults.CanonicalRenderStatus;
            urlResource.NoindexRenderStatus = robotsAnalyzerResults.NoindexRenderStatus;
            urlResource.NofollowRenderStatus = robotsAnalyzerResults.NofollowRenderStatus;
        }

        // Add multiple canonical-urls
        if (robotsAnalyzerResults.CanonicalUrls.Count != 0)
        {
            // Each canonical is tagged with its parent page hash and crawl id before the list is
            // copied onto the resource; with no canonicals, urlResource.CanonicalUrls keeps its
            // previous value.
            foreach (var c in robotsAnalyzerResults.CanonicalUrls)
            {
                c.ParentUrlHash = urlResource.UrlHash;
                c.WebsiteAuditCrawlId = urlResource.WebsiteAuditCrawlId;
            }
            urlResource.CanonicalUrls = robotsAnalyzerResults.CanonicalUrls.ToList();
        }

        // Pagination - technically this could be set on all URLs, but we'll only trust it on HTML
        if (urlResource.ContentType == Core.Http.ContentType.HTML || urlResource.ContentType == Core.Http.ContentType.AMP)
        {
            // supporting data for presentation
            urlResource.ContainPaginationsCanonical = robotsAnalyzerResults.PrevCanonicalCount > 0
                                                      || robotsAnalyzerResults.NextCanonicalCount > 0
                                                      || !string.IsNullOrEmpty(robotsAnalyzerResults.HttpNextCanonicalUrl)
                                                      || !string.IsNullOrEmpty(robotsAnalyzerResults.HttpPrevCanonicalUrl);

            // A page counts as part of a pagination series only when it has a previous link in
            // HTML or in the HTTP header; a next link alone does not qualify. Example: a first
            // page with only a next link gets ContainPaginationsCanonical true, and
            // IsPartOfPaginationSeries is left unchanged.
            if (urlResource.ContainPaginationsCanonical == true)
            {
                if (robotsAnalyzerResults.PrevCanonicalCount > 0 || !string.IsNullOrEmpty(robotsAnalyzerResults.HttpPrevCanonicalUrl))
                {
                    urlResource.IsPartOfPaginationSeries = true;
                }
            }

            // Hreflang
            if (!externalHreflang && !configuration.DontCrawlAlternateUrls)
            {
                // Update the alternate count
                urlResource.AlternateAnnotationCount = robotsAnalyzerResults.AlternativeAnnotationCount;
            }
        }
    }

    /// <summary>
    /// Page rank is withheld when robots.txt disallows the URL, nofollow applies, or the canonical
    /// points anywhere but this URL. Only explicit true values count, so null flags let it pass.
    /// </summary>
    private static void SetIfPassesPageRank(RobotsAnalyzerResults robotsAnalyzerResults)
    {
        if (robotsAnalyzerResults.DisallowedByTxtFile == true
            || robotsAnalyzerResults.Nofollow == true
            || robotsAnalyzerResults.CanonicalPointsToExternalUrl == true
            || robotsAnalyzerResults.CanonicalPointsToHttps == true
            || robotsAnalyzerResults.CanonicalPointsToHttp == true
            || robotsAnalyzerResults.CanonicalPointsToAnotherUrl == true)
        {
            robotsAnalyzerResults.PassesPageRank = false;
            return;
        }

        robotsAnalyzerResults.PassesPageRank = true;
    }

    /// <summary>
    /// Reduces results to one status in priority order: missing response, robots.txt disallow,
    /// non-200 status code, then combinations of canonical, noindex and nofollow.
    /// </summary>
    internal static IndexableStatus GetIndexableStatus(IHttpWebResponseWrapper httpWebResponseWrapper, RobotsAnalyzerResults robotsAnalyzerResults)
    {
        if (httpWebResponseWrapper is null)
        {
            return IndexableStatus.Error;
        }

        if (robotsAnalyzerResults.DisallowedByTxtFile == true)
        {
            return IndexableStatus.Disallowed;
        }

        // Only exactly 200 counts as loaded. Example: 301 gives Redirects, 410 gives NotFound, and
        // 204 or 500 give Error.
        if (httpWebResponseWrapper.StatusCode != HttpStatusCode.OK)
        {
            return httpWebResponseWrapper.StatusCode switch
            {
                HttpStatusCode.Ambiguous or
                    HttpStatusCode.Moved or
                    HttpStatusCode.Found or
                    HttpStatusCode.RedirectMethod or
                    HttpStatusCode.RedirectKeepVerb or
                    HttpStatusCode.PermanentRedirect
                    => IndexableStatus.Redirects,

                HttpStatusCode.NotFound or
                    HttpStatusCode.Gone
                    => IndexableStatus.NotFound,

                _ => IndexableStatus.Error
            };
        }

        // From here onwards, we know we loaded it

        var isCanonicalized = robotsAnalyzerResults.CanonicalPointsToExternalUrl == true
                              || robotsAnalyzerResults.CanonicalPointsToAnotherUrl == true
                              || robotsAnalyzerResults.CanonicalPointsToHttp == true
                              || robotsAnalyzerResults.CanonicalPointsToHttps == true;

        // Canonicalisation is combined with noindex and nofollow before those two are considered
        // alone. Example: a canonical pointing to another URL plus noindex gives
        // CanonicalizedNoindex; noindex and nofollow with no off-page canonical give
        // NoindexNofollow.
        return isCanonicalized switch
        {
            true when robotsAnalyzerResults.Noindex == true && robotsAnalyzerResults.Nofollow == true =>
                IndexableStatus.CanonicalizedNoindexNofollow,

            true when robotsAnalyzerResults.Noindex == true => IndexableStatus.CanonicalizedNoindex,

            true when robotsAnalyzerResults.Nofollow == true => IndexableStatus.CanonicalizedNofollow,

            true => IndexableStatus.Canonicalized,

            _ when robotsAnalyzerResults.Noindex == true && robotsAnalyzerResults.Nofollow == true => IndexableStatus.NoindexNofollow,

            _ when robotsAnalyzerResults.Noindex == true => IndexableStatus.Noindex,

            _ when robotsAnalyzerResults.Nofollow == true => IndexableStatus.Nofollow,

            _ => IndexableStatus.Indexable
        };
    }

    /// <summary>
    /// Header-only noindex check for one bot: true when an applicable header carries noindex or
    /// none, false when an applicable X-Robots-Tag exists without either, and null when there is no
    /// response or no applicable header.
    /// </summary>
    public static bool? HasHttpNoindex(IHttpWebResponseWrapper httpWebResponseWrapper, string botName)
    {
        var noindex = HasXRobotsTags(httpWebResponseWrapper, "noindex", botName);
        if (noindex == true)
        {
            return noindex;
        }

        return HasXRobotsTags(httpWebResponseWrapper, "none", botName);
    }

    /// <summary>
    /// Same three-valued answer for nofollow, again treating none as a match.
    /// </summary>
    public static bool? HasHttpNofollow(IHttpWebResponseWrapper httpWebResponseWrapper, string botName)
    {
        var nofollow = HasXRobotsTags(httpWebResponseWrapper, "nofollow", botName);
        if (nofollow == true)
        {
            return nofollow;
        }

        return HasXRobotsTags(httpWebResponseWrapper, "none", botName);
    }

    /// <summary>
    /// Returns true on the first applicable entry equal to directive, false when an applicable
    /// header was seen without it, and null when none applied. A null, empty or '*' botName ignores
    /// agent-prefixed values; a named bot reads its own prefixed values and every unprefixed one.
    /// </summary>
    private static bool? HasXRobotsTags(IHttpWebResponseWrapper httpWebResponseWrapper, string directive, string botName)
    {
        if (httpWebResponseWrapper is null || httpWebResponseWrapper.Headers is null)
        {
            return null;
        }

        ReadOnlySpan<char> directiveSpan = directive.AsSpan();
        bool matchAny = string.IsNullOrEmpty(botName) || string.Equals(botName, "*", StringComparison.Ordinal);

        bool? result = null;
        for (int i = 0; i < httpWebResponseWrapper.Headers.AllKeys.Length; i++)
        {
            var key = httpWebResponseWrapper.Headers.AllKeys[i];

            if (!string.Equals(key, "X-ROBOTS-TAG", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            ReadOnlySpan<char> raw = httpWebResponseWrapper.Headers[key].AsSpan().Trim();
            if (raw.IsEmpty)
            {
                continue;
            }

            int colonIndex = raw.IndexOf(':');
            ReadOnlySpan<char> directiveList = colonIndex > -1
                ? raw.Slice(0, colonIndex).Trim()
                : raw;
            // Same agent-prefix test as in Analyze. Example: 'otherbot: noindex' checked for
            // 'somebot' is skipped, so with no other header the result stays null.
            bool containsSeparatedRules = colonIndex > -1 && !DoesDirectiveContainSeparatedRules(directiveList);

            if (containsSeparatedRules
                && (matchAny || !directiveList.Equals(botName.AsSpan(), StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // Unprefixed values, including parametric ones such as 'max-snippet: 20, noindex', are
            // searched whole, and the comma split still isolates 'noindex'.
            ReadOnlySpan<char> values = containsSeparatedRules
                ? raw.Slice(colonIndex + 1).Trim()
                : raw;

            // Reaching here means an applicable header exists, which turns a null answer into
            // false.
            result ??= false;

            var splitter = new SpanSplitter.SplitEnumerator(values, SpanSplitter.Separaters.Comma);
            foreach (var entry in splitter)
            {
                var trimmed = entry.Characters.Trim();
                if (trimmed.Equals(directiveSpan, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return result;
    }
}
