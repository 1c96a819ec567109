/*
 * Turns the links parsed from a crawled page into the page's UrlResource link list, flags and
 * counts. Analyze walks the links once, tallying them and deciding for each whether it goes
 * straight into the list or must be checked through the optional ILinkScheduler. Deferred links go
 * to the scheduler in one AddIfNewBatch call, then receive protocol, nofollow, noindex, canonical
 * and link-equity flags before joining the list. The anchor statistics are then copied across, the
 * list is deduplicated by anchor text hash, and the outgoing and content-area counts are
 * recomputed from it. Failures are logged through RepeatedEventLog and never rethrown.
 */
using System.Runtime.CompilerServices;
using Serilog;
using Dalrotix.Common.Logging;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using ZLinq;

namespace Dalrotix.Core.WebsiteAuditor.Links;

public sealed class LinkAnalyzer
{
    /// <summary>
    /// Serilog message templates; each is also passed to ShouldLog with the exception, and that
    /// call decides whether the warning is written.
    /// </summary>
    private const string AddLinkFailedTemplate = "Error adding link to UrlResource for {Url}";
    private const string AnalyzeFailedTemplate = "Error analysing UrlResource links for {Url}";

    private readonly ILogger _logger;
    private readonly RepeatedEventLog _repeatedEvents;

    public LinkAnalyzer(ILogger logger, CancellationToken cancellationToken, RepeatedEventLog? repeatedEvents = null)
    {
        // Tags every entry with this class as the source context; a null repeatedEvents falls back
        // to RepeatedEventLog.None.
        _logger = logger.ForContext(GetType());
        _repeatedEvents = repeatedEvents ?? RepeatedEventLog.None;
    }

    /// <summary>
    /// Populates the UrlResource Links collection from the crawled page, which contains the parsed links 
    /// </summary>
    /// <param name="configuration"></param>
    /// <param name="crawledPage"></param>
    /// <param name="urlResource"></param>
    /// <param name="linkScheduler"></param>
    public void Analyze(IWebsiteAuditorConfiguration configuration, CrawledPage crawledPage, UrlResource urlResource,
        ILinkScheduler? linkScheduler)
    {
        // Only run if page has links -- null Links but 2 force passes crawl complete check with no links being analysed
        // Note that for LINKS crawl, rendered dom won't exist but links will be there (we should treat as a 2)

        if (crawledPage.ParsedUris?.HtmlLinks is not { Links.Count: not 0 })
            return;

        // An exception escaping the per-link handling lands in the outer catch, which logs it and
        // leaves urlResource with whatever had been assigned up to that point.
        try
        {
            var htmlLinks = crawledPage.HtmlLinks;

            // Should we be parsing the links on this page?
            var parseLinks = false;
            // Link equity is only granted for web-crawled pages whose indexable status is not yet
            // set or is one of these three values.
            if (urlResource.CrawlSource == CrawlSource.Crawler)
            {
                // Canonicalized is not in the list, so links on a canonicalised page never get
                // HasLinkEquity. Pages whose CrawlSource is not Crawler are excluded in every
                // case.
                if (urlResource.IndexableStatus == null ||
                    urlResource.IndexableStatus == IndexableStatus.Indexable ||
                    urlResource.IndexableStatus == IndexableStatus.Noindex ||
                    urlResource.IndexableStatus == IndexableStatus.CanonicalizedNoindex)
                {
                    parseLinks = true;
                }
            }

            // A null HtmlLinks leaves the page with an empty list and skips the anchor statistics
            // and counts.
            var links = crawledPage.HtmlLinks;
            if (links is null)
            {
                urlResource.Links = Array.Empty<Link>().ToList();
                return;
            }

            // The counters are reset here before the loop increments them. Their final values are
            // overwritten at the end from the deduplicated list.
            urlResource.Links = new List<Link>(links.Links.Count);
            urlResource.OutgoingExternalLinkCount = 0;
            urlResource.OutgoingInternalLinkCount = 0;
            urlResource.ContentAreaInternalLinkCount = 0;
            urlResource.ContentAreaExternalLinkCount = 0;

            // Both sets record only links with a nonzero text hash. seenLinkHashes is keyed on
            // HrefHash, so the first link to an address is flagged unseen and later ones are
            // flagged seen.
            var seenTextHashes = new HashSet<long>(crawledPage.HtmlLinks.Links.Count);
            var seenLinkHashes = new HashSet<long>(crawledPage.HtmlLinks.Links.Count);
            // Links held back for the scheduler, each with whether its href and its anchor text
            // had already appeared earlier on this page.
            var linksToCheck = new List<(Link link, bool linkHashSeen, bool textHashSeen)>();

            for (int i = 0; i < crawledPage.HtmlLinks.Links.Count; i++)
            {
                try
                {
                    var link = crawledPage.HtmlLinks.Links[i];

                    if (link.ParentUrlHash is null or 0)
                        link.ParentUrlHash = urlResource.UrlHash;

                    // Perhaps this is a bit of an odd place to do this stuff, but we already have to loop through ALL the links anyway 2x...
                    if (link.IsInternal)
                    {
                        urlResource.OutgoingInternalLinkCount = urlResource.OutgoingInternalLinkCount + 1;
                        if (link.Location == LinkLocation.Content)
                            urlResource.ContentAreaInternalLinkCount = urlResource.ContentAreaInternalLinkCount + 1;
                    }
                    else
                    {
                        urlResource.OutgoingExternalLinkCount = urlResource.OutgoingExternalLinkCount + 1;
                        if (link.Location == LinkLocation.Content)
                            urlResource.ContentAreaExternalLinkCount = urlResource.ContentAreaExternalLinkCount + 1;
                    }

                    // Insert starts true and is cleared below for links that cannot be checked.
                    // Self bookmarks keep it true and skip all flagging.
                    link.Insert = true;

                    //parse the link
                    if (link.BookmarkToSelf == true)
                    {
                        urlResource.Links.Add(link);
                        continue;
                    }


                    // Links with no text hash are added as they are with Insert false. They are
                    // never sent to the scheduler and are never removed by the text-hash
                    // deduplication later.
                    var textHash = link.HtmlNodeUrlTextHash.GetValueOrDefault();
                    if (textHash != 0)
                    {
                        var seenText = !seenTextHashes.Add(textHash);
                        var seenLink = !seenLinkHashes.Add(link.HrefHash);

                        if (linkScheduler is not null && link.HtmlNodeUrlTextHash is not null and not 0)
                        {
                            // With a scheduler present, every link with a text hash is deferred
                            // here. It is added only after all non-deferred links, so list order
                            // differs from page order.
                            linksToCheck.Add((link, seenLink, seenText));
                            continue;
                        }
                        else
                        {
                            // We don't have a linkscheduler to check, so leave as is
                            // We probably don't have links to make new (Find & Replace, for instance)
                            link.Insert = false;
                        }
                    }
                    else
                    {
                        link.Insert = false;
                    }

                    urlResource.Links.Add(link);
                }
                catch (Exception ex)
                {
                    // A link that throws is logged and left out of urlResource.Links, and the loop
                    // carries on with the next one.
                    if (_repeatedEvents.ShouldLog(_logger, AddLinkFailedTemplate, ex))
                        _logger.Warning(ex, AddLinkFailedTemplate, urlResource.Url);
                }
            }

            // Necessary evil to batch and emit SQLite instead of one by one
            if (linkScheduler is not null && linksToCheck.Count > 0)
            {
                // batch and seenFlags are parallel lists: seenFlags[i] tells AddIfNewBatch whether
                // the href of batch[i] appeared earlier on this page.
                var batch = new List<Link>(linksToCheck.Count);
                var seenFlags = new List<bool>(linksToCheck.Count);
                foreach (var entry in linksToCheck)
                {
                    var (link, seenLink, _) = entry;
                    batch.Add(link);
                    seenFlags.Add(seenLink);
                }

                linkScheduler.AddIfNewBatch(batch, seenFlags);

                foreach (var entry in linksToCheck)
                {
                    var (link, _, seenText) = entry;
                    // A repeated anchor text disqualifies the link. Insert is read only after
                    // AddIfNewBatch, so whatever that call leaves in it also decides whether the
                    // link gets flagged.
                    if (seenText)
                        link.Insert = false;

                    if (!link.Insert)
                    {
                        urlResource.Links.Add(link);
                        continue;
                    }

                    //are we dealing with a mixed protocol??
                    if (link.IsInternal || link.IsMalformed == true)
                    {
                        if (link.Uri != null)
                        {
                            link.IsCorrectProtocol =
                                string.Equals(urlResource.Uri.Scheme, link.Uri.Scheme, StringComparison.Ordinal);
                            if (link.IsCorrectProtocol == false)
                            {
                                urlResource.LinksToMixedProtocol = true;
                            }
                        }
                    }

                    // A page-level robots nofollow (any DirectiveLocation other than None) applies
                    // to every link on the page.
                    link.IsRobotsNofollow = urlResource.Nofollow is not null &&
                                            urlResource.Nofollow != DirectiveLocation.None;

                    // if this is a staging site, then add extra details to the link
                    var nofollowCleared = false;
                    if (configuration.IsStagingSite)
                    {
                        // On staging sites, when the matching follow setting is off, all three
                        // nofollow flags are cleared so the link is treated as followed.
                        if (
                            (link.IsInternal && !configuration.FollowInternalNofollowLinks) ||
                            (link.IsInternal == false && !configuration.FollowExternalNofollowLinks))
                        {
                            link.IsRelNofollow = false;
                            link.IsRobotsNofollow = false;
                            link.IsNofollow = false;
                            nofollowCleared = true;
                        }
                    }

                    if (!nofollowCleared)
                    {
                        // Net effect: IsNofollow ends true if it was already true or the page
                        // carries a robots nofollow directive, and false otherwise. For example,
                        // null with page Nofollow None gives false.
                        if (link.IsNofollow is null or false)
                            link.IsNofollow = link.IsRobotsNofollow;

                        if (link.IsNofollow != true)
                            link.IsNofollow = urlResource.Nofollow is not null &&
                                              urlResource.Nofollow != DirectiveLocation.None;
                    }

                    // noindex flags + canonicalised
                    switch (urlResource.IndexableStatus)
                    {
                        // Page indexability is copied onto each link. Indexable, null and any
                        // other status leave both flags as they were.
                        case IndexableStatus.Noindex:
                            link.IsNoindex = true;
                            break;
                        case IndexableStatus.Canonicalized:
                            link.IsCanonicalised = true;
                            break;
                        case IndexableStatus.CanonicalizedNoindex:
                            link.IsNoindex = true;
                            link.IsCanonicalised = true;
                            break;
                    }

                    // explicitly mark as link equity
                    if (parseLinks && link.IsInternal)
                    {
                        // Equity needs a crawler-sourced page with an allowed status, an internal
                        // target, and a link that does not end up nofollow. Clearing nofollow on a
                        // staging site above can therefore grant it.
                        if (link.IsNofollow != true)
                            link.HasLinkEquity = true;
                    }

                    urlResource.Links.Add(link);
                }
            }

            // htmlLinks is the object checked non-null above, so these anchor statistics come
            // straight from the parser, unaffected by the deduplication below.
            urlResource.BrokenBookmarks = htmlLinks.BrokenBookmarks;
            urlResource.AnchorsWithBookmarks = htmlLinks.AnchorsWithBookmarks;
            urlResource.AnchorsWithEmptyHref = htmlLinks.AnchorsWithEmptyHref;
            urlResource.AnchorsWithMalformedHref = htmlLinks.AnchorsWithMalformedHref;
            urlResource.AnchorsWithNoText = htmlLinks.AnchorsWithNoText;
            urlResource.AnchorsWithNonDescriptiveText = htmlLinks.AnchorsWithNonDescriptiveText;
            urlResource.AnchorsWithLocalFile = htmlLinks.AnchorsWithLocalFile;
            urlResource.AnchorsWithLocalHost = htmlLinks.AnchorsWithLocalHost;
            urlResource.ImageAnchorsWithNoAltText = htmlLinks.ImageAnchorsWithNoAltText;
            urlResource.AnchorsWithUrlInOnclickAttribute = htmlLinks.AnchorsWithUrlInOnclickAttribute;
            urlResource.AnchorsPointToNoHttpProtocol = htmlLinks.AnchorsPointToNoHttpProtocol;
            urlResource.AnchorsWithLeadingOrTrailingWhitespaceCharacters =
                htmlLinks.AnchorsWithLeadingOrTrailingWhitespaceCharacters;
            urlResource.AnchorsWithUsernameAndPasswordInUrl = htmlLinks.AnchorsWithUsernameAndPasswordInUrl;

            // Keeps the first link for each nonzero text hash in urlResource.Links order, and
            // keeps every link without a text hash. urlResource.Links itself is not replaced.
            var dedupTextHashes = new HashSet<long>();
            var deDuplicatedLinks = new List<Link>(urlResource.Links.Count);
            foreach (var link in urlResource.Links)
            {
                if (link.HtmlNodeUrlTextHash is not null and not 0 && !dedupTextHashes.Add(link.HtmlNodeUrlTextHash.Value))
                    continue;
                deDuplicatedLinks.Add(link);
            }

            // Self bookmarks and links whose href hash equals the page's own hash are left out of
            // the internal, nofollow and navigation counts. The external count starts from
            // deDuplicatedLinks without these filters.
            var dedupedLinks = deDuplicatedLinks.AsValueEnumerable()
                .Where(l => !(l.BookmarkToSelf == true))
                .Where(l => l.HrefHash != urlResource.UrlHash);

            var internalLinks = dedupedLinks.Where(l => l.IsInternal);
            var externalLinks = deDuplicatedLinks.AsValueEnumerable().Where(l => !l.IsInternal);

            var internalLinkCount = internalLinks.Count();
            var externalLinkCount = externalLinks.Count();

            var nofollowLinks = dedupedLinks.Where(l => l.IsNofollow == true);
            var linksWithRelAttribute = nofollowLinks.Count();

            // Counts internal links whose Location is anything but Content, including null.
            var internalNavigationLinks =
                dedupedLinks.Count(l => l.IsInternal && l.Location != LinkLocation.Content);

            // Example: 10 internal and 4 external links give an OutgoingLinkCount of 14, replacing
            // the tallies made in the loop.
            var totalLinks = internalLinkCount + externalLinkCount;

            urlResource.OutgoingLinkCount = totalLinks;
            urlResource.OutgoingExternalLinkCount = externalLinkCount;
            urlResource.OutgoingInternalLinkCount = internalLinkCount;
            urlResource.OutgoingRelNofollowLinkCount = linksWithRelAttribute;
            urlResource.OutgoingNavigationLinkCount = internalNavigationLinks;

            // The pattern matches exactly LinkLocation.Content, so links with a null Location
            // count toward neither content-area total.
            var internalContentAreaLinkCount = internalLinks.Count(l =>
                l.Location is not null and LinkLocation.Content);
            var externalContentAreaLinkCount =
                externalLinks.Count(l => l.Location is not null and LinkLocation.Content);

            var contentAreaNofollowLinkCount = nofollowLinks
                .Count(l => l.Location is not null and LinkLocation.Content);

            // Outgoing content area links
            var contentAreaLinkCount = internalContentAreaLinkCount + externalContentAreaLinkCount;

            urlResource.ContentAreaLinkCount = contentAreaLinkCount;
            urlResource.ContentAreaInternalLinkCount = internalContentAreaLinkCount;
            urlResource.ContentAreaExternalLinkCount = externalContentAreaLinkCount;
            urlResource.ContentAreaRelNofollowLinkCount = contentAreaNofollowLinkCount;
        }
        catch (Exception ex)
        {
            // Covers failures outside the per-link catch, such as the batch call or the counting,
            // after some fields may already have been updated.
            if (_repeatedEvents.ShouldLog(_logger, AnalyzeFailedTemplate, ex))
                _logger.Warning(ex, AnalyzeFailedTemplate, urlResource.Url);
        }
    }
}
