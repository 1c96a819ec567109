/*
 * Copies crawl metadata from one PageToCrawl onto another, and does the same to turn a queued page
 * into a CrawledPage. Identity, source, flag, depth, retry and robots fields are always
 * overwritten. Parent and redirect fields are filled only where the destination still holds an
 * empty value (null, empty string, false or zero), so values already on the destination win.
 */
using Dalrotix.HtmlParser.Language;

namespace Dalrotix.Core.Crawler
{
    public static class CrawledPageMapper
    {
        public static void Clone(this PageToCrawl src, PageToCrawl dest)
        {
            dest.Id = src.Id;

            dest.Uri = src.Uri;
            dest.Url = src.Url;
            dest.UriHash = src.UriHash;
            dest.Source = src.Source;
            dest.SitemapUrlHash = src.SitemapUrlHash;

            // Parent and redirect fields keep whatever dest already has; e.g. a dest with
            // RedirectPosition 2 keeps 2 when src has 5, while a dest with 0 takes 5.
            if (dest.ParentUri is null)
            {
                dest.ParentUri = src.ParentUri;
            }

            if (string.IsNullOrEmpty(dest.ParentUrl))
            {
                dest.ParentUrl = src.ParentUrl;
            }

            // RedirectLoop can only go from false to true here; once dest is true, a false in src
            // does not clear it.
            if (!dest.RedirectLoop)
            {
                dest.RedirectLoop = src.RedirectLoop;
            }

            if (dest.RedirectedToUri is null)
            {
                dest.RedirectedToUri = src.RedirectedToUri;
            }

            if (string.IsNullOrEmpty(dest.RedirectedToUrl))
            {
                dest.RedirectedToUrl = src.RedirectedToUrl;
            }

            if (dest.RedirectedToHash == 0)
            {
                dest.RedirectedToHash = src.RedirectedToHash;
            }

            if (dest.RedirectedFromHash == 0)
            {
                dest.RedirectedFromHash = src.RedirectedFromHash;
            }

            if (dest.RedirectedFromUri is null)
            {
                dest.RedirectedFromUri = src.RedirectedFromUri;
            }

            if (string.IsNullOrEmpty(dest.RedirectedFromUrl))
            {
                dest.RedirectedFromUrl = src.RedirectedFromUrl;
            }

            if (dest.RedirectedFrom == null)
            {
                dest.RedirectedFrom = src.RedirectedFrom;
            }

            if (dest.RedirectPosition == 0)
            {
                dest.RedirectPosition = src.RedirectPosition;
            }

            // From here on every field is copied without a check, overwriting dest.
            dest.ExpectedLanguage = src.ExpectedLanguage;

            dest.IsRoot = src.IsRoot;
            dest.IsInternal = src.IsInternal;
            dest.IsSubDomain = src.IsSubDomain;
            dest.IsNofollow = src.IsNofollow;
            dest.CrawlDepth = src.CrawlDepth;
            dest.IsRetry = src.IsRetry;
            dest.RetryAfter = src.RetryAfter;
            dest.RetryCount = src.RetryCount;
            dest.CrawlStart = src.CrawlStart;

            dest.Disallowed = src.Disallowed;
            dest.RobotsTxtRule = src.RobotsTxtRule;
    }

        public static void MapToCrawledPage(this PageToCrawl src, CrawledPage dest)
        {
            // Compiles because CrawledPage is accepted as a PageToCrawl; only the fields Clone
            // knows are set, nothing specific to CrawledPage.
            Clone(src, dest);
        }
    }
}
