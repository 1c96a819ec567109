/*
 * Carries one fetched URL through the crawler: the HTTP request and response wrappers, parsed
 * documents and links, Chrome timing and size metrics, and audit results, on top of the
 * PageToCrawl base. Three answers are computed lazily and cached in nullable fields: whether the
 * page is HTML, the response body hash and the nofollow decision. A cached value stays fixed until
 * Reset, so read these only after the response and Data are filled in. Reset clears every field,
 * returns nested pooled objects (images, resource pages, page data, parsed URIs) to the
 * ObjectPoolRegistry pools, and then releases the references.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Hashing;
using Dalrotix.Core.Axe;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Chrome.Cdp;
using Dalrotix.Core.Html;
using Dalrotix.Core.JavaScriptSnippets;
using Dalrotix.Core.Lighthouse.Capture;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.Wappalyzer;
using Dalrotix.Core.Http;
using Dalrotix.Common.Uris;
using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.HtmlParser.QueryExtensions;

namespace Dalrotix.Core.Crawler
{
    public sealed class CrawledPage : PageToCrawl, IPoolable<CrawledPage>
    {
        /// <summary>
        /// A null value in these fields means not computed yet. Only Reset sets them back to null.
        /// </summary>
        private bool? _isHtml;
        private long? _responseBodyHash;
        private bool? _metaNofollow;

        public bool IsFirstLease { get; set; }
        public bool IsCheckedOut { get; set; }

        public ChromeScreenCaptures ChromeScreenCaptures { get; set; }

        /// <summary>
        /// This is null until ParsedUris is assigned.
        /// </summary>
        public HtmlLinks HtmlLinks => ParsedUris?.HtmlLinks;

        public AxeResult? AxeResults { get; set; }
        public AxeStatus AxeStatus { get; set; }

        public List<JavaScriptSnippetResult> JavaScriptSnippetResults { get; set; }
        public List<UrlWappalyzerApplication> Applications { get; set; }

        public bool? IsAmpValid { get; set; }
        public int? AmpErrors { get; set; }

        public List<string> TagManagerGoogleAnalyticsCodes { get; set; }
        public List<string> JavascriptErrors { get; set; }

        public bool HasHtml => Data?.HasHtml == true;

        /// <summary>
        /// RenderedDom is the document after Chrome rendering and ResponseDom is the document as
        /// received. Both are null without Data or an HtmlDocument.
        /// </summary>
        public IQueryableHtmlDocument RenderedDom => Data?.HtmlDocument?.RenderedDocument;
        public IQueryableHtmlDocument ResponseDom => Data?.HtmlDocument?.ResponseDocument;

        // New HTTP abstractions
        public IHttpWebResponseWrapper HttpWebResponse { get; set; }
        public IHttpRequestWrapper HttpWebRequest { get; set; }

        public WebException WebException { get; set; }
        public Exception Exception { get; set; }

        public bool ChromeNotRunning { get; set; }

        public UriParserResults ParsedUris { get; set; }
        public List<CrawledPage> Resources { get; set; }
        public PageData Data { get; set; }

        public DateTime RequestStarted { get; set; }
        public DateTime RequestCompleted { get; set; }

        public double TimeToFirstByte { get; set; }
        public bool FrontedChecked { get; set; }
        public double LargestContentfulPaint { get; set; }
        public double CumulativeLayoutShift { get; set; }
        public double TimeToInteractive { get; set; }
        public double FirstContentfulPaint { get; set; }
        public double TotalBlockingTime { get; set; }
        public double LastLongTaskStartTime { get; set; }
        public PerformanceInsightsResult PerformanceInsights { get; set; }

        public List<NetworkRequestRecord> RenderBlockingRequests { get; set; }

        public EntryItem ChromeRequestEntry { get; set; }

        public bool? IsLinkPreload { get; set; }
        public CrawledPage RedirectedTo { get; set; }

        public DateTime? LastRequest { get; set; }
        public DateTime? CrawlEnd { get; set; }

        public string ContentType
        {
            // The getter can write to the response. When the wrapper has no content type, it
            // stores "text/html" if the HTML has at least one character and "unknown" otherwise,
            // so later reads and IsHtml see that stored value.
            get
            {
                // Prevent NullReferenceException when HttpWebResponse is null
                if (HttpWebResponse == null)
                {
                    return string.Empty;
                }

                // Ensure we always return a valid content-type
                if (HttpWebResponse.ContentType.IsNullOrEmpty())
                    HttpWebResponse.ContentType = Data?.HtmlDocument?.Html.Length > 0 ? "text/html" : "unknown";

                return HttpWebResponse.ContentType;
            }
        }

        public double FileByteSize { get; set; } = 0; // total bytes
        public double TransferredFileSize { get; set; } = 0; // the exact size of the received response (i.e. Content-Length)
        public double EncodedFileSize { get; set; } = 0; // the size of the received response after removing any applied content-codings (i.e. GzipSize)
        public double PageByteSize { get; set; } = 0;
        public double PageEncodedFileSize { get; set; } = 0;
        public long EncodingImageSaving { get; set; } = 0;

        public bool IsDownload { get; set; } = false;

        public bool CrawlDecision { get; set; } = false;

        public int? BodyFontSize { get; set; }
        public bool? TapTargetsTooSmall { get; set; }
        public bool? ContentSizesToViewport { get; set; }

        public int? TotalNodes { get; set; }
        public int? MaxNodeDepth { get; set; }
        public int? MaxNodeWidth { get; set; }

        public int? UnsizedImageCount { get; set; }

        public List<ChromeImage> Images { get; set; } = null;
        public bool AlreadyDownloaded { get; set; } = false;

        public ChromeImage Image { get; set; }

        public double? WastedCssBytes { get; set; }
        public double? WastedCssPercentage { get; set; }
        public double? WastedJsBytes { get; set; }
        public double? WastedJsPercentage { get; set; }
        public double? WastedBytes { get; set; }
        public double? WastedPercentage { get; set; }

        public int? FailedFontDisplayUrls { get; set; }
        public int? PassedFontDisplayUrls { get; set; }

        // new logs stuff
        public int JavaScriptErrorCount { get; set; }
        public int ConsoleMessageCount { get; set; }
        public int LogErrorCount { get; set; }
        public int LogWarningCount { get; set; }
        public int LogInfoCount { get; set; }

        /// <summary>
        /// Computed only for a response whose status passes IsOk. The HTML span is hashed first,
        /// then the resource body, then the raw bytes. When none of these has content or the status
        /// is not OK, the value stays null and is tried again on the next read. After a hash is
        /// stored, later changes to Data do not alter it until Reset.
        /// </summary>
        public long? ResponseBodyHash
        {
            get
            {
                if (!_responseBodyHash.HasValue && HttpWebResponse != null && HttpWebResponse.StatusCode.IsOk())
                {
                    // For HTML pages, hash the HTML content
                    if (Data?.HtmlDocument?.Html.Length > 0)
                    {
                        // The HTML path uses IntHash over the span, while the other branches use
                        // Hash.
                        _responseBodyHash = StringHasher.IntHash(Data.HtmlDocument.Html.Span);
                    }
                    else if (Data?.ResourceBody != null && Data.ResourceBody.IsNotNullOrEmpty())
                    {
                        _responseBodyHash = StringHasher.Hash(Data.ResourceBody);
                    }
                    else if (Data?.Bytes is { Length: > 0 } bytes)
                    {
                        // Generic bytes fallback
                        _responseBodyHash = StringHasher.Hash(Data.Bytes);
                    }
                }


                return _responseBodyHash;
            }
        }

        public string DownloadFileName { get; set; }

        /// <summary>
        /// Url and UriHash are derived from the same uri, so all three fields stay consistent.
        /// </summary>
        public CrawledPage(System.Uri uri)
        {
            Uri = uri;
            Url = uri.OriginalUrl();
            UriHash = uri.UriHash();
        }

        /// <summary>
        /// A null entry leaves Uri, Url and the flags at their defaults, the same as the
        /// parameterless constructor.
        /// </summary>
        public CrawledPage(UriEntry uriEntry)
        {
            if (uriEntry != null)
            {
                Uri = uriEntry.Uri;
                Url = Uri.OriginalUrl();
                IsInternal = uriEntry.IsInternal;
                IsSubDomain = uriEntry.IsSubdomain;
                UriHash = uriEntry.UriHash;
            }
        }

        public CrawledPage()
        {
        }

        /// <summary>
        /// Matches "html" anywhere in the content type, ignoring case. For example, "text/html;
        /// charset=utf-8" and "application/xhtml+xml" both give true. The first call caches the
        /// answer, which reflects any fallback ContentType wrote.
        /// </summary>
        public bool IsHtml()
        {
            if (_isHtml.HasValue)
                return _isHtml.Value;

            _isHtml = !string.IsNullOrEmpty(ContentType) &&
                     ContentType.IndexOf("html", StringComparison.OrdinalIgnoreCase) > -1;

            return _isHtml.Value;
        }

        /// <summary>
        /// Only image sources can qualify. An image qualifies when the response is missing or OK
        /// and it is at most 5 bytes, when the Chrome image is hidden, CSS or a picture element, or
        /// when the status is OK and it has at most 10000 pixels. For example, a 100 by 100 image
        /// (10000 pixels) counts, while 101 by 100 does not.
        /// </summary>
        public bool IsScriptImage()
        {
            if (Source is UriSource.ImageTag or UriSource.StyleSheetImage or UriSource.ImageSrcSet or UriSource.FaviconImage)
            {
                // didn't return a response, but 0 byte size will catch it.
                var httpStatusOk = HttpWebResponse == null || HttpWebResponse.StatusCode.IsOk();
                if (httpStatusOk && FileByteSize <= 5)
                {
                    return true;
                }

                if (Image != null)
                {
                    if (Image.IsHidden || Image.IsCss || Image.IsPicture || (httpStatusOk && Image.TotalPixels <= 10000))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Gives the original URL, plus the numeric status in brackets when a response exists, for
        /// example the URL followed by "[404]".
        /// </summary>
        public override string ToString()
        {
            if (HttpWebResponse == null)
            {
                return Uri?.OriginalUrl();
            }

            var statusCode = (int)HttpWebResponse.StatusCode;
            return $"{Uri.OriginalUrl()}[{statusCode}]";
        }

        /// <summary>
        /// Looks first at robots meta tags and then at the X-Robots-Tag header, and treats any
        /// value containing "nofollow" or "none" (ignoring case) as nofollow. The result is cached
        /// in _metaNofollow until Reset.
        /// </summary>
        public bool IsCrawlPageNoFollowed()
        {
            if (_metaNofollow.HasValue)
            {
                return _metaNofollow.Value;
            }

            var isNoFollow = false;
            // Only the response document is searched, so meta tags added during rendering do not
            // count.
            var robotsMeta = ResponseDom?.NamedRobotsMeta("robots");
            if (robotsMeta != null)
            {
                foreach (var node in robotsMeta)
                {
                    var content = node.GetAttribute("content");

                    if (string.IsNullOrEmpty(content))
                    {
                        continue;
                    }

                    isNoFollow = content.IndexOf("nofollow", StringComparison.OrdinalIgnoreCase) > -1 ||
                                 content.IndexOf("none", StringComparison.OrdinalIgnoreCase) > -1;

                    // Each node overwrites isNoFollow, so the loop stops at the first match to
                    // keep a true result.
                    if (isNoFollow)
                    {
                        break;
                    }
                }
            }

            if (isNoFollow)
            {
                _metaNofollow = true;
                return _metaNofollow.Value;
            }

            // Check the abstraction for X-ROBOTS
            var wrapper = HttpWebResponse;
            // Header names are compared ignoring case, so "x-robots-tag" also matches.
            if (HttpWebResponse != null)
            {
                for (var i = 0; i < wrapper.Headers.AllKeys.Length; i++)
                {
                    var key = wrapper.Headers.AllKeys[i];
                    if (string.Equals(key, "X-ROBOTS-TAG", StringComparison.OrdinalIgnoreCase))
                    {
                        var value = wrapper.Headers[key];
                        if (!string.IsNullOrEmpty(value) &&
                            (value.IndexOf("nofollow", StringComparison.OrdinalIgnoreCase) > -1 ||
                             value.IndexOf("none", StringComparison.OrdinalIgnoreCase) > -1))
                        {
                            _metaNofollow = true;
                            return _metaNofollow.Value;
                        }
                    }
                }
            }

            // Default to false if no nofollow found
            _metaNofollow = false;
            return _metaNofollow.Value;
        }


        /// <summary>
        /// Because this is declared new rather than override, a call made through a
        /// PageToCrawl-typed reference runs only the base Reset. Base state is cleared first, then
        /// the caches, then pooled children are returned.
        /// </summary>
        public new void Reset()
        {
            base.Reset();

            _isHtml = null;
            _responseBodyHash = null;

            _metaNofollow = null;
            ChromeScreenCaptures = null;
            AxeResults = null;
            AxeStatus = AxeStatus.NotAttempted;

            // Clearing before dropping the reference empties the list for any other holder of the
            // same list instance.
            JavaScriptSnippetResults?.Clear();

            JavaScriptSnippetResults = null;

            Applications?.Clear();

            Applications = null;
            IsAmpValid = null;
            AmpErrors = 0;

            TagManagerGoogleAnalyticsCodes?.Clear();

            TagManagerGoogleAnalyticsCodes = null;

            JavascriptErrors?.Clear();

            JavascriptErrors = null;

            HttpWebResponse = null;
            HttpWebRequest = null;

            WebException = null;
            Exception = null;
            ChromeNotRunning = false;

            // Return ChromeImage objects to pool before shared references can outlive the page.
            if (Images != null)
            {
                for (var i = 0; i < Images.Count; i++)
                {
                    var chromeImage = Images[i];
                    // When the primary Image is also in Images, it is returned here once and
                    // nulled, so the block below cannot return it a second time.
                    if (Image != null && ReferenceEquals(chromeImage, Image))
                    {
                        Image = null;
                    }

                    ObjectPoolRegistry.ChromeImagePool.Return(chromeImage);
                }

                Images?.Clear();

                Images = null;
            }


            // Return primary ChromeImage to pool only if it's not shared with Images
            if (Image != null)
            {
                // An image with no Src is reset in place rather than returned to the pool.
                if (string.IsNullOrEmpty(Image.Src))
                {
                    Image.Reset();
                }
                else
                {
                    ObjectPoolRegistry.ChromeImagePool.Return(Image);
                }
                Image = null;
            }

            // Return resource CrawledPage objects to pool
            if (Resources != null)
            {
                // Each resource page goes back to the same CrawledPage pool this object belongs
                // to.
                foreach (var resource in Resources)
                {
                    ObjectPoolRegistry.CrawledPagePool.Return(resource);
                }
                Resources?.Clear();
                Resources = null;
            }

            // Return PageData to pool
            if (Data != null)
            {
                // After this, HasHtml is false and both DOM properties return null.
                ObjectPoolRegistry.PageDataPool.Return(Data);
                Data = null;
            }

            // Return UriParserResults to pool
            if (ParsedUris != null)
            {
                ObjectPoolRegistry.UriParserResultsPool.Return(ParsedUris);
                ParsedUris = null;
            }

            if (ChromeRequestEntry != null)
            {
                // The Chrome request entry is only dropped and is not returned to any pool.
                ChromeRequestEntry = null;
            }

            // The remaining scalars go back to the same values as their initializers, so a reused
            // page starts like a new one.
            RequestStarted = default;
            RequestCompleted = default;
            TimeToFirstByte = 0;
            FrontedChecked = false;
            LargestContentfulPaint = 0;
            CumulativeLayoutShift = 0;
            TimeToInteractive = 0;
            FirstContentfulPaint = 0;
            TotalBlockingTime = 0;
            LastLongTaskStartTime = 0;

            PerformanceInsights = null;
            RenderBlockingRequests = null;

            IsLinkPreload = null;
            RedirectedTo = null;
            LastRequest = null;
            CrawlEnd = null;
            FileByteSize = 0;
            TransferredFileSize = 0;
            EncodedFileSize = 0;
            PageByteSize = 0;
            PageEncodedFileSize = 0;
            EncodingImageSaving = 0;
            IsDownload = false;
            CrawlDecision = false;
            BodyFontSize = null;
            TapTargetsTooSmall = null;
            ContentSizesToViewport = null;
            TotalNodes = null;
            MaxNodeDepth = null;
            MaxNodeWidth = null;
            UnsizedImageCount = null;
            AlreadyDownloaded = false;
            WastedCssBytes = null;
            WastedCssPercentage = null;
            WastedJsBytes = null;
            WastedJsPercentage = null;
            WastedBytes = null;
            WastedPercentage = null;
            FailedFontDisplayUrls = null;
            PassedFontDisplayUrls = null;
            JavaScriptErrorCount = 0;
            ConsoleMessageCount = 0;
            LogErrorCount = 0;
            LogWarningCount = 0;
            LogInfoCount = 0;

            DownloadFileName = null;
        }
    }
}
