/*
 * Fills a URL resource's AMP fields from a crawled page: whether the rendered DOM is AMP, the
 * resolved amphtml link, validity and errors, whether the canonical points to the page itself, and
 * a content type of AMP or HTML. It returns early when cancelled, when there is no rendered DOM,
 * or when the page neither is AMP nor carries an amphtml link. The result depends on canonical,
 * indexability and crawl status values already on the resource. When the page ends up typed HTML,
 * the AMP-side fields are copied from the page's own status.
 */
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Http;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.HtmlParser.Abstractions.Dom;
using Dalrotix.HtmlParser.QueryExtensions;
using Dalrotix.HtmlParser.QueryExtensions.Amp;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.WebsiteAuditor.Amp;

public class AmpAnalyzer
{
    /// <summary>
    /// Checked only once, at the start of Analyze; a cancellation after that point does not stop
    /// the run.
    /// </summary>
    private readonly CancellationToken _cancellationToken;

    public AmpAnalyzer(CancellationToken cancellationToken)
    {
        _cancellationToken = cancellationToken;
    }

    public void Analyze(IWebsiteAuditorConfiguration configuration, CrawledPage crawledPage, UrlResource urlResource)
    {
        if (_cancellationToken.IsCancellationRequested) { return ; }
        if (crawledPage.RenderedDom == null!) { return; }

        urlResource.IsAmp = crawledPage.RenderedDom.IsAmp();

        // GET THE AMP URL
        var ampUrl = crawledPage.ResponseDom?.QuerySelector("link[rel='amphtml' i]");
        // The response DOM's link takes precedence; the rendered-DOM flag is set only when that
        // lookup yields nothing (including a null response DOM) and the rendered DOM has the link.
        if (ampUrl == null!)
        {
            ampUrl = crawledPage.RenderedDom.QuerySelector("link[rel='amphtml' i]");
            
            if (ampUrl != null!)
            {
                urlResource.AmpUrlOnlyFoundInRenderedDom = true;
            }
        }

        if (ampUrl != null!)
        {
            // HasAmpUrl is set even when href is empty or unresolvable, so it can be true while
            // AmpUrl stays empty.
            urlResource.HasAmpUrl = true;
            var href = ampUrl.GetAttribute("href");
            if (!string.IsNullOrEmpty(href))
            {
                urlResource.HasAmpUrl = true;
                // Resolve against the page’s own URL and publish a consistent string

                if (Uri.TryCreate(crawledPage.Uri, href, out var ampUri))
                {
                    // The href is resolved against the page URI, so a relative "/amp/page" on a
                    // page under "/news/" becomes "/amp/page" on the same host.
                    urlResource.AmpUrl = UriHelper.OriginalUrl(ampUri);
                    urlResource.AmpUrlHash = UriHelper.UriHash(ampUri);
                }
            }
        }

        // Pages that are not AMP and have no amphtml link leave validity, canonical and
        // content-type fields untouched.
        if (urlResource.IsAmp != true && urlResource.HasAmpUrl != true)
        {
            return;
        }

        urlResource.IsAmpValid = crawledPage.IsAmpValid;
        urlResource.AmpErrors = crawledPage.AmpErrors;

        if (urlResource.IsAmp == true)
        {
            if (urlResource.CanonicalUrl.IsNotNullOrEmpty())
            {
                // Ordinal comparison, so a case or trailing-slash difference counts as not
                // pointing to self.
                urlResource.AmpUrlPointsToSelf = string.Compare(urlResource.Url, urlResource.CanonicalUrl, StringComparison.Ordinal) == 0;
                urlResource.AmpMissingCanonical = false;
            }
            else
            {
                urlResource.AmpMissingCanonical = true;
            }
        }

        // This links that the entire site is AMP. Also there is no alternative amp version
        // so duplicate the href the amp-url
        if (configuration.EntireSiteIsAmp && urlResource.AmpUrl.IsNullOrEmpty())
        {
            // In an entire-AMP site, an AMP page without an amphtml link is treated as its own AMP
            // version.
            if (urlResource.IsAmp == true)
            {
                urlResource.AmpUrl = urlResource.Url;
                urlResource.AmpUrlHash = urlResource.UrlHash;
                urlResource.HasAmpUrl = true;
            }
        }

        // make sure we still have the hash
        if (urlResource.AmpUrlHash == null && urlResource.AmpUrl.IsNotNullOrEmpty())
        {
            // Covers an AmpUrl that is set without a hash, such as one assigned before this call.
            urlResource.AmpUrlHash = UriHelper.UriHash(urlResource.AmpUrl);
        }
        
        var singleUrlSite = configuration.EntireSiteIsAmp;

        // all Canonicals first then the rest of the properties 
        if (configuration.EntireSiteIsAmp == false && urlResource.AmpUrlHash == urlResource.UrlHash)
        {
            if (urlResource.CanonicalStatus == null || urlResource.CanonicalStatus == CanonicalStatus.ToSelf)
            {
                // if the URL is indexable and Canonical to self then you can't have an AMP URL
                // so mark this as an Amp page
                // this must be done before any calls to the IndexableStatus set.
                singleUrlSite = true;
            }
        }

        // determine the content type 
        urlResource.ContentType = urlResource.IsAmp == true && configuration.EntireSiteIsAmp == false && singleUrlSite ? ContentType.AMP : ContentType.HTML;


        // AMP requires IsAmp, EntireSiteIsAmp off, and the self-referencing case above; for
        // example, an AMP page canonicalised elsewhere becomes HTML, and every page is HTML when
        // EntireSiteIsAmp is on.
        if (urlResource.ContentType == ContentType.HTML)
        {
            // These assignments overwrite the canonical checks made above, so those results
            // survive only for pages typed AMP.
            urlResource.AmpUrlPointsToSelf = true;
            urlResource.AmpMissingCanonical = false;
            urlResource.AmpUrlIndexable = urlResource.Indexable;
            urlResource.AmpUrlIndexableStatus = urlResource.IndexableStatus;
            urlResource.AmpCanonicalStatus = urlResource.CrawlStatus;
            urlResource.AmpCanonicalIndexable = urlResource.Indexable;
            urlResource.AmpCanonicalIndexableStatus = urlResource.IndexableStatus;
            urlResource.AmpUrlStatus = urlResource.CrawlStatus;
        }

        if (urlResource.IsAmp == true)
        {
            // Only external URLs change type; internal AMP pages keep their UrlType.
            if (urlResource.UrlType == UrlType.External)
            {
                urlResource.UrlType = UrlType.ExternalAmp;
            }
        }
    }
}
