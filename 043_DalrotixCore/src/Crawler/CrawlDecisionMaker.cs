/*
 * Decides at each stage of a crawl whether a URL may be queued, whether its response body is
 * downloaded, whether its links are followed and whether a failed request is retried, returning a
 * CrawlDecision with a reason when it refuses. The checks in each method run in a fixed order, and
 * the first refusal wins. Some refusals also set ShouldHardStopCrawl and write
 * crawlContext.ReasonForStop. Error counts for external hosts are kept in a shared dictionary
 * keyed by a hash of the host name. Once a host's count passes 10, through repeated errors or
 * AddExternalHostBlock, both CanStillCrawlExternalPage and ShouldCrawlPage refuse its pages until
 * Clear resets the counts.
 */
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.WebsiteAuditor.ExcludedUrls;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace Dalrotix.Core.Crawler
{
    internal class CrawlDecisionMaker : ICrawlDecisionMaker
    {
        /// <summary>
        /// A path segment seen this many times in one internal HTML URL marks the URL as circular.
        /// </summary>
        private const int MaximumRepetitiveFolders = 3;

        private readonly SchedulerRobotsDotText _robotsDotText;
        private readonly ExternalUrlExclusionHandler _externalUrlExclusionHandler;

        /// <summary>
        /// Maps a 64-bit hash of a host name to the number of errors recorded for it. Collisions
        /// between different hosts share one count.
        /// </summary>
        private ConcurrentDictionary<long, int> _externalHostErrorRepository = new ConcurrentDictionary<long, int>();

        /// <summary>
        /// Extensions are compared with the default case-sensitive comparer and include the leading
        /// dot, as Path.GetExtension returns them.
        /// </summary>
        private static readonly HashSet<string> ResourceExtensions = new HashSet<string> { ".jpg", ".png", ".gif", ".jpeg", ".webp", ".svg" };

        /// <summary>
        /// Filled once in the constructor and read only by ShouldDownloadPageContent for non-HTML
        /// content.
        /// </summary>
        private string[] _downloadableContentTypes;

        public void Clear()
        {
            // Empties the current dictionary before replacing it, so the shared error counts
            // restart at zero.
            _externalHostErrorRepository?.Clear();
            _externalHostErrorRepository = new ConcurrentDictionary<long, int>();
        }

        public void AddExternalHostError(CrawledPage crawledPage)
        {
            AddExternalHostError(crawledPage.Uri.Host);
        }

        public void AddExternalHostError(string host)
        {
            // Keyed by the same hash that CanStillCrawlExternalPage and ShouldCrawlPage compute,
            // so counts recorded here are what those checks read.
            var hash = host.GetInt64HashCode();
            
            if (_externalHostErrorRepository.ContainsKey(hash))
            {
                var errorCount = _externalHostErrorRepository[hash];
                _externalHostErrorRepository[hash] = errorCount + 1;
            }
            else
            {
                // The first error stores 1 and later errors increment it. For example, the
                // eleventh error makes the count 11, which is above the limit of 10.
                _externalHostErrorRepository.TryAdd(hash, 1);
            }
        }

        public void AddExternalHostBlock(string host)
        {
            var hash = host.GetInt64HashCode();

            if (_externalHostErrorRepository.ContainsKey(hash))
            {
                // 1000000 is far above the limit of 10, so one call blocks the host at once,
                // whatever its earlier count.
                _externalHostErrorRepository[hash] = 1000000;
            }
            else
            {
                _externalHostErrorRepository.TryAdd(hash, 1000000);
            }
        }

        public bool CanStillCrawlExternalPage(PageToCrawl pageToCrawl)
        {
            var hash = pageToCrawl.Uri.Host.GetInt64HashCode();
            // Counts of 10 or less still allow crawling. Hosts with no entry are always allowed.
            if (_externalHostErrorRepository.ContainsKey(hash) && _externalHostErrorRepository[hash] > 10)
            {
                return false;
            }

            return true;
        }

        public CrawlDecisionMaker(IWebsiteAuditorConfiguration crawlConfiguration, SchedulerRobotsDotText robotsDotText, ExternalUrlExclusionHandler externalUrlExclusionHandler)
        {
            _robotsDotText = robotsDotText;
            _externalUrlExclusionHandler = externalUrlExclusionHandler;
            
            // Splits the comma-separated setting and drops empty entries. For example,
            // "application/pdf,,text/css" gives two types, each used as given for substring
            // matching.
            _downloadableContentTypes = crawlConfiguration.DownloadableContentTypes.Split(new [] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public CrawlDecision ShouldCrawlPage(CrawledPage crawledPage, PageToCrawl pageToCrawl, CrawlContext crawlContext)
        {
            if (pageToCrawl == null)
            {
                // Must come first, because every later check dereferences pageToCrawl and
                // crawlContext.
                return new CrawlDecision { Allow = false, Reason = "Page to crawl was empty" };
            }

            if (crawlContext == null)
            {
                return new CrawlDecision { Allow = false, Reason = "No crawl context" };
            }

            // URL missing protocol (usually http:// or https://)
            if (!pageToCrawl.Uri.Scheme.StartsWith("http"))
            {
                // Any scheme beginning with "http" passes, so "https" is accepted and "ftp" or
                // "mailto" is refused.
                return new CrawlDecision { Allow = false, Reason = "URL Protocol is not HTTP or HTTPS" };
            }

            // Check to see if this is bottlenecked by redirect limits
            if (pageToCrawl.RedirectedFrom != null && pageToCrawl.RedirectPosition > crawlContext.CrawlConfiguration.HttpRequestMaxAutoRedirects)
            {
                // Applies only to redirect targets. With a limit of 5, RedirectPosition 6 is
                // refused and 5 is allowed.
                return new CrawlDecision { Allow = false, Reason = $"Maximum redirects of {crawlContext.CrawlConfiguration.HttpRequestMaxAutoRedirects} reached" };
            }

            // A limit of 0 or less disables this check. With a limit of 100, a CrawledCount of 101
            // stops the whole crawl, not just this page.
            if (crawlContext.CrawlConfiguration.MaxPagesToCrawl > 0 && crawlContext.CrawledCount > crawlContext.CrawlConfiguration.MaxPagesToCrawl)
            {
                crawlContext.ReasonForStop = $"Maximum URLs to crawl limit of {crawlContext.CrawlConfiguration.MaxPagesToCrawl} reached";
                return new CrawlDecision { Allow = false, ShouldHardStopCrawl = true, Reason = crawlContext.ReasonForStop, MaximumUrlsReached = true};
            }

            if (!pageToCrawl.IsInternal)
            {
                // Same rule as CanStillCrawlExternalPage: an external host with more than 10
                // recorded errors is refused.
                var hash = pageToCrawl.Uri.Host.GetInt64HashCode();
                if (_externalHostErrorRepository.ContainsKey(hash) && _externalHostErrorRepository[hash] > 10)
                {
                    return new CrawlDecision { Allow = false, Reason = "External host returned too many errors" };
                }
            }
            
            var isRootHost = pageToCrawl.IsInternal;
            var isHtmlSource = pageToCrawl.IsHtmlSource();

            // If crawledPage is null, the lifted comparison is false and this block is skipped.
            // Internal HTML links found on a parent at depth 500000000 or more are refused, unless
            // international analysis is on and the link came from an hreflang source.
            if (crawledPage?.CrawlDepth >= 500000000 && isHtmlSource && pageToCrawl.IsInternal)
            {
                if (crawlContext.CrawlConfiguration.InternationalAnalysis)
                {
                    if (pageToCrawl.Source == UriSource.HreflangHTTPHeader || pageToCrawl.Source == UriSource.XMLSitemapHreflang || pageToCrawl.Source == UriSource.HreflangLink)
                    {
                        return new CrawlDecision { Allow = true };
                    }
                }

                return new CrawlDecision { Allow = false, Reason = "Can't crawl internal links" };
            }

            if (!pageToCrawl.IsInternal)
            {
                if (!crawlContext.CrawlConfiguration.InternationalAnalysis)
                {
                    // Without international analysis, external URLs that came from an XML sitemap
                    // are never crawled.
                    if (pageToCrawl.Source == UriSource.XMLSitemapHreflang || pageToCrawl.Source == UriSource.XMLSitemap)
                    {
                        return new CrawlDecision { Allow = false, Reason = "External XML Sitemap URL" };
                    }
                }
            }

            // Uses a strict greater-than. With MaxCrawlDepth 3, a page at depth 4 hard-stops the
            // crawl. Depths of 500000000 or more skip this check.
            if (pageToCrawl.CrawlDepth < 500000000 && pageToCrawl.CrawlDepth > crawlContext.CrawlConfiguration.MaxCrawlDepth)
            {
                crawlContext.ReasonForStop = $"Maximum Crawl depth limit of {crawlContext.CrawlConfiguration.MaxCrawlDepth} reached";
                return new CrawlDecision { Allow = false, ShouldHardStopCrawl = true, Reason = crawlContext.ReasonForStop };
            }
            
            if (!crawlContext.CrawlConfiguration.ResourceAnalysis)
            {
                var uriPath = pageToCrawl.Uri.AbsolutePath;

                // Skips Path.GetExtension for paths with no dot. For example, "/img/logo.png" is
                // refused, but "/img/logo.PNG" passes because the set is case-sensitive.
                if (uriPath.IndexOf(".", StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    var directoryEndsWithExtension = Path.GetExtension(uriPath);

                    if (!string.IsNullOrEmpty(directoryEndsWithExtension) && ResourceExtensions.Contains(directoryEndsWithExtension))
                    {
                        return new CrawlDecision { Allow = false, Reason = "Linked image resource" };
                    }
                }
            }

            // The folder and repetition checks below apply only to internal HTML sources.
            if (isRootHost && isHtmlSource)
            {
                if (!crawlContext.CrawlConfiguration.ShouldCrawlPagesOutsideOfDirectory)
                {
                    // Don't want to exclude the root here - we want to exclude all the non-HTML URIs associated with the non-root paths,
                    // but crucially we want to allow the root URL and all subfolders
                    var rootPath = crawlContext.RootUri.PathAndQuery;
                    var pagePath = pageToCrawl.Uri.PathAndQuery;

                    // A plain prefix test on path and query. With a root of "/blog/", "/blog/post"
                    // passes and "/shop/item" is excluded. This returns an exclusion decision
                    // rather than a refusal.
                    if (!pagePath.StartsWith(rootPath))
                    {
                        return new CrawlDecision
                        {
                            Excluded = true,
                            Reason = "Outside of Start Folder",
                            ExcludedUrlReason = ExcludedUrlReason.OutsideStartUrlFolder
                        };
                    }
                }

                // Uri.Segments counts the leading "/" as a segment, so "/a/b/c/d" has 5 segments.
                // The repetition scan only runs for URLs with at least four path parts.
                if (pageToCrawl.Uri.Segments.Length > 4)
                {
                    var splitSegments = pageToCrawl.Uri.LocalPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

                    var segments = new Dictionary<string, int>();

                    for (int i = 0; i < splitSegments.Length; i++)
                    {
                        var part = splitSegments[i];

                        if (segments.ContainsKey(part))
                        {
                            var count = segments[part];

                            count++;

                            // Refuses on the third occurrence of a segment. For example,
                            // "/a/x/a/y/a" splits into a, x, a, y, a, and the third "a" reaches 3.
                            if (count == MaximumRepetitiveFolders)
                            {
                                // stop crawl down this path - seems to be circular
                                return new CrawlDecision
                                {
                                    Allow = false,
                                    Reason = $"URL has too many repetitive folders."
                                };
                            }

                            segments[part] = count;
                        }
                        else
                        {
                            segments[part] = 1;
                        }
                    }
                }
            }

            return new CrawlDecision { Allow = true };
        }

        public CrawlDecision ShouldCrawlPageLinks(CrawledPage crawledPage, CrawlContext crawlContext)
        {
            // Link following needs a crawled page, a context, a response and non-blank HTML,
            // checked in this order.
            if (crawledPage == null)
            {
                return new CrawlDecision { Allow = false, Reason = "No crawled page" };
            }

            if (crawlContext == null)
            {
                return new CrawlDecision { Allow = false, Reason = "No crawl context" };
            }

            if (crawledPage.HttpWebResponse == null)
            {
                return new CrawlDecision { Allow = false, Reason = "No HTTP Response" };
            }

            if (string.IsNullOrWhiteSpace(crawledPage.Content.HtmlDocument?.Html))
            {
                return new CrawlDecision { Allow = false, Reason = "No HTML" };
            }

            // A response whose content type lacks "html" is not parsed for links, even if HTML
            // text was stored.
            if (crawledPage.HttpWebResponse.ContentType.IndexOf("html", StringComparison.OrdinalIgnoreCase) == -1)
            {
                return new CrawlDecision { Allow = false, Reason = "Content Type is not HTML" };
            }

            if (!crawledPage.IsInternal)
            {
                if (!crawlContext.CrawlConfiguration.InternationalAnalysis)
                {
                    if (crawledPage.Source == UriSource.XMLSitemapHreflang || crawledPage.Source == UriSource.XMLSitemap)
                    {
                        return new CrawlDecision { Allow = false, Reason = "External XML Sitemap URL" };
                    }
                }
            }

            // Uses greater-than-or-equal. With MaxCrawlDepth 3, a page at depth 3 is itself
            // crawled, but its links are not followed. Unlike the depth check in ShouldCrawlPage,
            // this does not stop the crawl.
            if (crawledPage.CrawlDepth < 500000000 && crawledPage.CrawlDepth >= crawlContext.CrawlConfiguration.MaxCrawlDepth)
            {
                return new CrawlDecision { Allow = false, Reason = "Crawl depth has reached maximum" };
            }

            // A meta nofollow is obeyed only when following nofollow links is switched off for the
            // page's side (internal or external).
            if ((crawledPage.IsInternal && !crawlContext.CrawlConfiguration.FollowInternalNofollowLinks) ||
                (!crawledPage.IsInternal && !crawlContext.CrawlConfiguration.FollowExternalNofollowLinks))
            {
                if (crawledPage.IsCrawlPageNoFollowed())
                {
                    if (crawledPage.IsRoot)
                    {
                        // The root page gets its own reason, so a nofollow on the start URL can be
                        // told apart from one on any other page.
                        return new CrawlDecision { Allow = false, Reason = "Root URL has meta nofollow directive" };
                    }

                    return new CrawlDecision { Allow = false, Reason = "URL has meta nofollow directive" };
                }
            }

            return new CrawlDecision { Allow = true };
        }

        public CrawlDecision ShouldDownloadPageContent(CrawledPage crawledPage, CrawlContext crawlContext)
        {
            if (crawledPage == null)
            {
                return new CrawlDecision { Allow = false, Reason = "No crawled page" };
            }

            if (crawlContext == null)
            {
                return new CrawlDecision { Allow = false, Reason = "No crawl context" };
            }
            if (crawledPage.HttpWebResponse == null)
            {
                return new CrawlDecision { Allow = false, Reason = "No HTTP Response" };
            }

            // 429 HTTP Status - Too Many Requests

            if (crawledPage.IsInternal && crawledPage.HttpWebResponse.StatusCode == (HttpStatusCode)429)
            {
                crawlContext.ReasonForStop = "Website returned a HTTP Status of 429 'Too Many Requests'. Audit was stopped, as no more URLs could be audited.";
                return new CrawlDecision { Allow = false, ShouldHardStopCrawl = true, Reason = crawlContext.ReasonForStop };
            }


            // Statuses that IsOk rejects are never downloaded.
            if (!crawledPage.HttpWebResponse.StatusCode.IsOk())
            {
                return new CrawlDecision { Allow = false, Reason = "HTTP Status Code is not 200" };
            }

            // A limit of 0 or less disables the size check. The comparison uses the ContentLength
            // reported in the response.
            if (crawlContext.CrawlConfiguration.MaxPageSizeInBytes > 0 &&
                crawledPage.HttpWebResponse.ContentLength > crawlContext.CrawlConfiguration.MaxPageSizeInBytes)
            {
                return new CrawlDecision
                {
                    Allow = false,
                    Reason = $"HTML size was {crawledPage.HttpWebResponse.ContentLength} bytes exceeds maximum allowed {crawlContext.CrawlConfiguration.MaxPageSizeInBytes} bytes"
                };
            }

            // Without a front-end audit, only HTML content types are downloaded.
            if (!crawlContext.CrawlConfiguration.DoFrontEndAudit)
            {
                if ((crawledPage.HttpWebResponse.ContentType ?? string.Empty).IndexOf("html", StringComparison.OrdinalIgnoreCase) == -1)
                {
                    return new CrawlDecision { Allow = false, Reason = "Content Type is not HTML" };
                }
            }
            

            // content type is html, so download it
            if ((crawledPage.HttpWebResponse.ContentType ?? string.Empty).IndexOf("html", StringComparison.OrdinalIgnoreCase) > -1)
            {
                return new CrawlDecision { Allow = true };
            }

            // Lowercased before matching, so "Application/PDF" matches a configured
            // "application/pdf". The configured entries themselves are not lowercased.
            var pageContentType = (crawledPage.HttpWebResponse.ContentType ?? string.Empty).ToLower();

            // A substring match against any configured type is enough. An empty configured list
            // refuses all non-HTML content.
            if (!_downloadableContentTypes.Any(downloadableContentType => pageContentType.Contains(downloadableContentType)))
            {
                return new CrawlDecision { Allow = false, Reason = "Content type is not Auditable" };
            }

            return new CrawlDecision { Allow = true };
        }

        public CrawlDecision ShouldRecrawlPage(CrawledPage crawledPage, CrawlContext crawlContext)
        {
            if (crawledPage == null)
            {
                return new CrawlDecision { Allow = false, Reason = "Null crawled page" };
            }

            if (crawlContext == null)
            {
                return new CrawlDecision { Allow = false, Reason = "Null crawl context" };
            }

            // A MaxRetryCount of 0 or less turns retries off entirely.
            if (crawlContext.CrawlConfiguration.MaxRetryCount < 1)
            {
                return new CrawlDecision { Allow = false, Reason = "MaxRetryCount is less than 1" };
            }

            // With MaxRetryCount 3, a page with RetryCount 3 is not retried, so retries stop after
            // three attempts.
            if (crawledPage.RetryCount >= crawlContext.CrawlConfiguration.MaxRetryCount)
            {
                return new CrawlDecision { Allow = false, Reason = "MaxRetryCount has been reached" };
            }

            if (crawledPage.HttpWebResponse == null)
            {
                return new CrawlDecision { Allow = false, Reason = "HTTP Response was empty" };
            }

            return new CrawlDecision { Allow = true };
        }
    }
}
