/*
 * Decides three things for a crawler: whether a discovered URL is fetched, whether a fetched
 * page's links are followed, and whether a response body is downloaded. Each public method runs an
 * ordered chain of guards that returns false at the first rule that fails and true once every rule
 * passes. Settings are read from crawlContext.CrawlConfiguration on each call, except the
 * downloadable content types, which are split once at construction. The two crawl checks share
 * IsMaximumDepthReached, which also sets crawlContext.MaximumDepthReached the first time a depth
 * beyond the limit is seen.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Uris;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Serilog;
using HttpStatusCodeExtensions = Dalrotix.Common.Extensions.HttpStatusCodeExtensions;

namespace Dalrotix.Core.Crawler.DecisionMakers
{
    public sealed class CrawlDecisionMaker : ICrawlDecisionMaker
    {
        /// <summary>
        /// Uri.Segments counts the leading "/" as a segment, so the repeat scan runs only when a
        /// path has at least seven names after the root.
        /// </summary>
        private const int MaximumRepetitiveSegmentLength = 7;
        /// <summary>
        /// The third occurrence of the same folder name rejects the path, e.g. "/a/b/a/c/a/" fails
        /// at its third "a".
        /// </summary>
        private const int MaximumRepetitiveFolders = 3;
        private readonly string[] _downloadableContentTypes;

        public CrawlDecisionMaker(ILogger logger, IWebsiteAuditorConfiguration crawlConfiguration)
        {
            // Entries are used as written, without trimming or case folding, and are later matched
            // as substrings of the lowercased response content type.
            _downloadableContentTypes = crawlConfiguration.DownloadableContentTypes.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// No per-crawl state is kept, so there is nothing to reset.
        /// </summary>
        public void Clear()
        {
        }

        public bool ShouldCrawlPage(CrawledPage crawledPage, PageToCrawl pageToCrawl, CrawlContext crawlContext)
        {
            // An ordinal "http" prefix admits both http and https, while schemes such as mailto or
            // ftp are rejected.
            if (!pageToCrawl.Uri.Scheme.StartsWith("http", StringComparison.Ordinal))
            {
                return false;
            }
            if (IsMaximumDepthReached(pageToCrawl, crawlContext))
            {
                return false;
            }
            if (crawlContext.MaximumUrlsReached)
            {
                return false;
            }
            // The hop limit applies only to URLs reached through a redirect; with a limit of 5, a
            // page at position 6 is dropped.
            if (pageToCrawl.RedirectedFrom != null
                && pageToCrawl.RedirectPosition > crawlContext.CrawlConfiguration.HttpRequestMaxAutoRedirects)
            {
                return false;
            }

            bool isInternal = pageToCrawl.IsInternal;
            bool isHtmlParse = pageToCrawl.Source.IsHtmlSource();

            // crawledPage is the referring page and may be null; the lifted comparison then yields
            // false and this block is skipped.
            if (crawledPage?.CrawlDepth >= PageToCrawl.DefaultSitemapDepth
                && isHtmlParse
                && pageToCrawl.IsInternal)
            {
                if (crawlContext.CrawlConfiguration.InternationalAnalysis)
                {
                    // special sources that we want to crawl anyway
                    if (pageToCrawl.Source == UriSource.HreflangHTTPHeader
                        || pageToCrawl.Source == UriSource.XMLSitemapHreflang
                        || pageToCrawl.Source == UriSource.HreflangLink)
                    {
                        return true;
                    }
                }

                return false;
            }

            // External sitemap entries are only kept when international analysis is on.
            if (!pageToCrawl.IsInternal && !crawlContext.CrawlConfiguration.InternationalAnalysis)
            {
                if (pageToCrawl.Source == UriSource.XMLSitemapHreflang
                    || pageToCrawl.Source == UriSource.XMLSitemap)
                {
                    return false;
                }
            }

            // With resource analysis off, an HTML-found URL with a resource extension is no longer
            // treated as HTML, so it is dropped below if external and skips the folder and repeat
            // checks if internal.
            if (isHtmlParse && !crawlContext.CrawlConfiguration.ResourceAnalysis)
            {
                isHtmlParse = !pageToCrawl.Uri.HasResourceExtension();
            }

            if (!isInternal)
            {
                if (!isHtmlParse && !crawlContext.CrawlConfiguration.ResourceAnalysis)
                {
                    return false;
                }
            }
            else
            {
                if (isHtmlParse)
                {
                    if (!crawlContext.CrawlConfiguration.ShouldCrawlPagesOutsideOfDirectory)
                    {
                        // This is a prefix test on the root's folder. A file name is dropped and a
                        // trailing '/' is ensured, so with root "/blog", "/blogger/x" does not pass.
                        string baseFolder = GetBaseFolder(crawlContext.RootUri.LocalPath);
                        // The second test admits the root folder itself without its trailing
                        // slash, e.g. "/blog" when the root is "/blog/".
                        if (!pageToCrawl.Uri.LocalPath.StartsWith(baseFolder, StringComparison.Ordinal)
                            && pageToCrawl.Uri.LocalPath != baseFolder.TrimEnd('/'))
                        {
                            return false;
                        }
                    }

                    // Only internal HTML-found links are checked for looping paths such as
                    // calendar or relative-link traps.
                    if (pageToCrawl.Uri.Segments.Length > MaximumRepetitiveSegmentLength
                        && HasTooManyRepetitiveFolders(pageToCrawl.Uri.LocalPath))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Keeps the path up to its last slash when the final name holds a dot, otherwise ensures a
        /// trailing slash: "/docs/index.html" gives "/docs/", "/blog" gives "/blog/", "/" stays
        /// "/".
        /// </summary>
        private static string GetBaseFolder(string rootPath)
        {
            int lastSlash = rootPath.LastIndexOf('/');
            if (rootPath.IndexOf('.', lastSlash + 1) >= 0)
            {
                return rootPath.Substring(0, lastSlash + 1);
            }

            return rootPath.EndsWith("/", StringComparison.Ordinal) ? rootPath : rootPath + "/";
        }

        private static bool HasTooManyRepetitiveFolders(string localPath)
        {
            Dictionary<string, byte> folderOccurrences = new(StringComparer.Ordinal);
            ReadOnlySpan<char> localPathSpan = localPath.AsSpan();
            int segmentStart = -1;

            // The loop runs one past the end so the last name is counted even without a trailing
            // slash; empty names from "//" are never counted because segmentStart stays -1.
            for (int i = 0; i <= localPathSpan.Length; i++)
            {
                bool segmentEnded = i == localPathSpan.Length || localPathSpan[i] == '/';
                if (!segmentEnded)
                {
                    if (segmentStart < 0)
                    {
                        segmentStart = i;
                    }

                    continue;
                }

                if (segmentStart >= 0)
                {
                    ReadOnlySpan<char> segment = localPathSpan.Slice(segmentStart, i - segmentStart);
                    string key = segment.ToString();
                    // Names are compared ordinally, so "Blog" and "blog" are counted apart.
                    if (folderOccurrences.TryGetValue(key, out byte occurrences))
                    {
                        occurrences++;
                        if (occurrences >= MaximumRepetitiveFolders)
                        {
                            return true;
                        }

                        folderOccurrences[key] = occurrences;
                    }
                    else
                    {
                        folderOccurrences.Add(key, 1);
                    }

                    segmentStart = -1;
                }
            }

            return false;
        }

        /// <summary>
        /// Decides whether links found on an already fetched page are queued, using the same depth,
        /// URL-limit and sitemap rules as ShouldCrawlPage plus the nofollow rule.
        /// </summary>
        public bool ShouldCrawlPageLinks(CrawledPage crawledPage, CrawlContext crawlContext)
        {
            if (IsMaximumDepthReached(crawledPage, crawlContext))
            {
                return false;
            }

            if (crawlContext.MaximumUrlsReached)
            {
                return false;
            }

            if (!crawledPage.IsInternal && !crawlContext.CrawlConfiguration.InternationalAnalysis)
            {
                if (crawledPage.Source == UriSource.XMLSitemapHreflang
                    || crawledPage.Source == UriSource.XMLSitemap)
                {
                    return false;
                }
            }

            // Nofollow is honoured for internal pages only when following is switched off. For
            // external pages it is likewise honoured only when FollowExternalNofollowLinks is off.
            if ((crawledPage.IsInternal && !crawlContext.CrawlConfiguration.FollowInternalNofollowLinks)
                || (!crawledPage.IsInternal && !crawlContext.CrawlConfiguration.FollowExternalNofollowLinks))
            {
                if (crawledPage.IsCrawlPageNoFollowed())
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Pages at or beyond DefaultSitemapDepth are exempt from the limit. Otherwise the limit is
        /// exceeded only when depth is strictly greater than MaxCrawlDepth: with a maximum of 2,
        /// depth 2 passes and depth 3 fails.
        /// </summary>
        private static bool IsMaximumDepthReached(PageToCrawl pageToCrawl, CrawlContext crawlContext)
        {
            if (pageToCrawl.CrawlDepth >= PageToCrawl.DefaultSitemapDepth)
            {
                return false;
            }

            bool hasReachedMaxCrawlDepth = pageToCrawl.CrawlDepth > crawlContext.CrawlConfiguration.MaxCrawlDepth;
            if (hasReachedMaxCrawlDepth && !crawlContext.MaximumDepthReached)
            {
                crawlContext.MaximumDepthReached = true;
            }

            return hasReachedMaxCrawlDepth;
        }
        
        /// <summary>
        /// Requires a page, a context and a response with an OK status before looking at size and
        /// content type.
        /// </summary>
        public bool ShouldDownloadPageContent(CrawledPage crawledPage, CrawlContext crawlContext)
        {
            if (crawledPage == null)
            {
                return false;
            }

            if (crawlContext == null)
            {
                return false;
            }

            if (crawledPage.HttpWebResponse == null)
            {
                return false;
            }

            if (!HttpStatusCodeExtensions.IsOk(crawledPage.HttpWebResponse.StatusCode))
            {
                return false;
            }

            // A MaxPageSizeInBytes of zero or less turns the size limit off; the comparison uses
            // the ContentLength the response reports.
            if (crawlContext.CrawlConfiguration.MaxPageSizeInBytes > 0
                && crawledPage.HttpWebResponse.ContentLength > crawlContext.CrawlConfiguration.MaxPageSizeInBytes)
            {
                return false;
            }

            // A missing content type is always refused; with the front-end audit off, only types
            // containing "html" get past this point.
            if (crawledPage.HttpWebResponse.ContentType.IsNullOrEmpty() 
                || (!crawlContext.CrawlConfiguration.DoFrontEndAudit 
                    && (crawledPage.HttpWebResponse.ContentType ?? string.Empty).Contains("html", StringComparison.OrdinalIgnoreCase) == false))
            {
                return false;
            }

            // Any HTML type is downloaded without consulting the configured list.
            if (crawledPage.HttpWebResponse.ContentType.IndexOf("html", StringComparison.OrdinalIgnoreCase) > -1)
            {
                return true;
            }

            // Lowercasing lets a lowercase list entry such as "pdf" match "Application/PDF" as a
            // substring.
            string pageContentType = crawledPage.HttpWebResponse.ContentType.ToLower();

            if (!_downloadableContentTypes.Any(downloadableContentType => pageContentType.Contains(downloadableContentType)))
            {
                return false;
            }

            return true;
        }
    }
}
