/*
 * Collects XML sitemaps for a site, either by reading local files (ExtractFiles) or by downloading
 * queued sitemap URLs (Extract), and builds an ExtractedXmlSitemap tree with page URLs and
 * hreflang alternates. Downloading runs in two phases. The first drains the main sitemap queue and
 * interleaves robots.txt lookups that same-domain hreflang links queue up. The second drains a
 * queue of external-hreflang and robots-listed sitemaps. Each queue has dictionaries that block a
 * URL string from being queued or fetched twice. Work is synchronous: the calling thread blocks on
 * each HTTP request and checks for cancellation between steps.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Polly;
using Serilog;
using Dalrotix.Common.Logging;
using Dalrotix.Common.Networking.Tls;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Http;
using Dalrotix.Core.Robots;
using Dalrotix.Core.WebsiteAuditor.International;
using Dalrotix.Proxy;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.WebsiteAuditor.Sitemaps
{
    /// <summary>
    /// One instance holds the queues, dedup dictionaries and HttpClient for a run. Extract and
    /// ExtractFiles rebuild the HttpClient but keep the queues and dictionaries, so URLs seen in an
    /// earlier run stay deduplicated until Clear is called.
    /// </summary>
    public class XmlSitemapExtractor
    {
        /// <summary>
        /// Maximum read write time for a request (20 seconds) 
        /// </summary>
        public const int MaxInternalReadWriteTimeout = 20000;

        /// <summary>
        /// Maximum response content buffer size for the HttpClient (100mb)
        /// </summary>
        public const int MaxResponseContentBufferSize = 100000000;

        /// <summary>
        /// Names are upper-cased and compared with OrdinalIgnoreCase against XmlNode.Name, which
        /// includes any prefix. So 'urlset' and 'URLSET' match, but a prefixed 'sm:urlset' would
        /// not.
        /// </summary>
        private const string SitemapNodeName = "SITEMAP";
        private const string LocNodeName = "LOC";
        /// <summary>
        /// Matched against the qualified name, so hreflang links are found only when the element is
        /// written with the xhtml prefix.
        /// </summary>
        private const string LinkNodeName = "XHTML:LINK";
        private const string UrlSetNodeName = "URLSET";
        private const string SitemapIndexNodeName = "SITEMAPINDEX";
        /// <summary>
        /// Looked up through the attribute collection's name indexer, which matches exactly, so
        /// these lowercase spellings must appear in the document.
        /// </summary>
        private const string HreflangAttributeName = "hreflang";
        private const string HrefAttributeName = "href";

        /// <summary>
        /// Each template is both the log message template and the key passed to
        /// RepeatedEventLog.ShouldLog, which decides whether a repeated failure is written again.
        /// </summary>
        private const string RobotsDownloadFailedTemplate = "Error downloading {Url}";
        private const string SitemapDownloadFailedTemplate = "Error download XML Sitemap {Url}";

        /// <summary>
        /// Rebuilt by InitHttpClient at the start of every Extract or ExtractFiles call and shared
        /// by robots and sitemap downloads for that run.
        /// </summary>
        private HttpClient _httpClient;
        private readonly ILogger _logger;
        private readonly RepeatedEventLog _repeatedEvents;
        private readonly XmlSitemapExtractorOptions _options;
        /// <summary>
        /// Supplied by the creator and checked between steps. Cancel signals it, and
        /// ThrowIfCancellationRequested turns it into an OperationCanceledException.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Holds top-level sitemaps in the order they were fetched or read. Index children hang off
        /// each entry's Sitemaps list rather than being added here. The whole list is passed to
        /// Finished.
        /// </summary>
        private readonly List<ExtractedXmlSitemap> _sitemaps;

        /// <summary>
        /// These byte-valued dictionaries act as ordinal, case-sensitive string sets. The parsed
        /// sets record every URL already queued or listed by an index, so AddSitemap,
        /// AddExternalHreflangSitemap and ParseSitemapIndex skip repeats. A URL that differs only
        /// in case or a trailing slash counts as new.
        /// </summary>
        private readonly Dictionary<string, byte> _sitemapUrlsParsed;
        private readonly Dictionary<string, byte> _externalHreflangSitemapUrlsParsed;

        /// <summary>
        /// Filled as Extract dequeues a URL, so a URL that reaches a queue twice is still fetched
        /// once.
        /// </summary>
        private readonly Dictionary<string, byte> _sitemapUrlsDownloaded;
        private readonly Dictionary<string, byte> _externalHreflangSitemapUrlsDownloaded;

        /// <summary>
        /// Domain roots whose robots.txt has already been queued, keyed by the scheme-and-authority
        /// string built in AddExternalHreflangRobots.
        /// </summary>
        private readonly Dictionary<string, byte> _robotsUrlsParsed;

        /// <summary>
        /// Robots.txt downloaded sitemaps
        /// </summary>
        private readonly Dictionary<string, byte> _robotsSitemapUrlsParsed;

        /// <summary>
        /// Work queues drained by Extract. Main sitemaps are drained in phase one.
        /// External-hreflang and robots-listed sitemaps are drained in phase two. Domain roots for
        /// robots.txt are taken one per phase-one iteration.
        /// </summary>
        private readonly Queue<string> _sitemapUrls;
        private readonly Queue<string> _externalHreflangSitemapUrls;
        private readonly Queue<string> _robotsUrls;
        /// <summary>
        /// Exit flag for each loop in Extract; it is reset to false before each loop starts and
        /// also set true when there is nothing to extract.
        /// </summary>
        private volatile bool _complete;
        /// <summary>
        /// Running count of valid &lt;loc&gt; entries across all urlsets, duplicates included. It
        /// prefixes every Message and is not reset by Clear.
        /// </summary>
        private int _totalUrls;

        public int TotalUrls => _totalUrls;

        /// <summary>
        /// These are plain delegate fields, null-checked before use and invoked synchronously on
        /// the thread doing the extraction. Message receives progress strings.
        /// </summary>
        public Action<string> Message;
        public Action<List<ExtractedXmlSitemap>> Finished;
        /// <summary>
        /// Invoked once per parsed urlset with that sitemap's URLs. Which delegate is used depends
        /// on whether the sitemap was reached through the external-hreflang path.
        /// </summary>
        public Action<List<ExtractedXmlSitemapUrl>> SitemapParsed;
        public Action<List<ExtractedXmlSitemapUrl>> ExternalHreflangSitemapParsed;

        /// <summary>
        /// Gate for the robots overloads and the Uri overload of AddExternalHreflangSitemap, which
        /// do nothing unless it is true. ParseUrlsetSitemap sets it around its same-domain hreflang
        /// calls and clears it straight after.
        /// </summary>
        private bool _parseRobotDotText;

        /// <summary>
        /// Its authority decides IsInternal for sitemaps and URLs, which hreflang links trigger
        /// robots and sitemap guesses, and the base URL given to local files.
        /// </summary>
        private readonly Uri _rootUri;
        /// <summary>
        /// Decides which request URIs receive Basic auth and custom headers, and is handed to
        /// ScopedNtlmCredentials for NTLM.
        /// </summary>
        private readonly CrawlCredentialScope _credentialScope;

        /// <summary>
        /// Only logger, options and the cancellation source are required. The event log and
        /// credential scope fall back to their None instances, so later code calls them without
        /// null checks. All URL sets use ordinal comparison.
        /// </summary>
        internal XmlSitemapExtractor(ILogger logger, XmlSitemapExtractorOptions options, CancellationTokenSource cancellationTokenSource, RepeatedEventLog repeatedEvents = null)
        {
            ArgumentNullException.ThrowIfNull(logger);
            ArgumentNullException.ThrowIfNull(options);
            ArgumentNullException.ThrowIfNull(cancellationTokenSource);

            _rootUri = options.RootUri;
            _credentialScope = options.CredentialScope ?? CrawlCredentialScope.None;
            // ForContext tags every log entry written by this instance with this class as its
            // source context.
            _logger = logger.ForContext(GetType());
            _repeatedEvents = repeatedEvents ?? RepeatedEventLog.None;
            _options = options;
            _cancellationTokenSource = cancellationTokenSource;
            _sitemaps = new List<ExtractedXmlSitemap>();

            _sitemapUrls = new Queue<string>();
            _externalHreflangSitemapUrls = new Queue<string>();
            _robotsUrls = new Queue<string>();

            _sitemapUrlsParsed = new Dictionary<string, byte>(StringComparer.Ordinal);
            _sitemapUrlsDownloaded = new Dictionary<string, byte>(StringComparer.Ordinal);

            _externalHreflangSitemapUrlsDownloaded = new Dictionary<string, byte>(StringComparer.Ordinal);
            _externalHreflangSitemapUrlsParsed = new Dictionary<string, byte>(StringComparer.Ordinal);

            _robotsUrlsParsed = new Dictionary<string, byte>(StringComparer.Ordinal);
            _robotsSitemapUrlsParsed = new Dictionary<string, byte>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Cancels in-flight requests before disposing, so a blocked download ends promptly. Errors
        /// are logged and swallowed, so InitHttpClient and Clear always carry on.
        /// </summary>
        private void DisposeHttpClient()
        {
            try
            {
                if (_httpClient != null)
                {
                    _httpClient.CancelPendingRequests();
                    _httpClient.Dispose();
                }
            }
            catch (Exception e)
            {
                _logger?.Error(e, "Error disposing XmlSitemapExtractor HttpClient");
            }
        }

        private void InitHttpClient()
        {
            // Disposes any client from a previous run first, so each run starts with new handlers
            // and connections.
            DisposeHttpClient();

            try
            {
                var proxy = ProxyFactory.Create(_options.LocalProxyPort, _options.ProxyHost, _options.ProxyPort, _options.ProxyUsername, _options.ProxyPassword);
                // Retries on HttpRequestException, 5xx and 408 responses up to 10 more times with
                // a fixed 500 ms pause. A persistently failing URL therefore costs 11 attempts
                // plus about 5 seconds of waiting.
                var retryPolicy = Polly.Extensions.Http.HttpPolicyExtensions.HandleTransientHttpError().WaitAndRetryAsync(10, retryAttempt => TimeSpan.FromMilliseconds(500));
                // Reusing the options' container means cookies configured for the crawl, and any
                // set by responses here, go out with sitemap requests. A new container is used
                // when none is given.
                var cookies = _options.CookieContainer ?? new CookieContainer();

                // Handler construction is passed to TlsFallbackHandler as a delegate; every
                // handler built from it shares the proxy, cookie container and credentials
                // captured here.
                var socketsHandle = new TlsFallbackHandler(() =>
                {
                    // Automatic redirects are off, so a 301 or 302 reaches GetXmlDocument, which
                    // records RedirectUrl for the caller to queue through the dedup sets.
                    // AutomaticDecompression.All undoes br, gzip and deflate transfer coding
                    // before the body is read.
                    var handler = new SocketsHttpHandler
                    {
                        Proxy = proxy,
                        UseProxy = proxy != null,
                        AllowAutoRedirect = false,
                        AutomaticDecompression = DecompressionMethods.All,
                        SslOptions = CreateSslClientAuthenticationOptions(),
                        PooledConnectionLifetime = TimeSpan.FromMinutes(60),
                        PooledConnectionIdleTimeout = TimeSpan.FromMinutes(10),
                        MaxConnectionsPerServer = 500,
                        ConnectTimeout = TimeSpan.FromMilliseconds(MaxInternalReadWriteTimeout),
                        ResponseDrainTimeout = TimeSpan.FromMilliseconds(MaxInternalReadWriteTimeout),
                        EnableMultipleHttp2Connections = true,
                        CookieContainer = cookies,
                        UseCookies = true
                    };

                    // NTLM needs the handler's challenge-response flow, so its credentials go on
                    // the handler, while Basic auth is added per request in ApplyRequestHeaders.
                    // Either is set only when both username and password are non-empty.
                    if (_options.IsHttpAuthenticationEnabled && _options.HttpAuthType == HttpAuthType.Ntlm)
                    {
                        if (!string.IsNullOrEmpty(_options.HttpUsername) && !string.IsNullOrEmpty(_options.HttpPassword))
                        {
                            // NTLM challenges the first host that demands auth — possibly an external hreflang domain.
                            // Scope to the crawled site (the XML sitemap files live on it) via the handler credential path.
                            handler.Credentials = new ScopedNtlmCredentials(new NetworkCredential(_options.HttpUsername, _options.HttpPassword), _credentialScope);
                        }
                    }

                    return handler;
                }, _logger);

                // The retry policy wraps the TLS handler, so each retry passes through the full
                // handler chain again.
                var policyHttpMessageHandler = new Microsoft.Extensions.Http.PolicyHttpMessageHandler(retryPolicy)
                {
                    InnerHandler = socketsHandle
                };

                // Requests HTTP/2 and accepts a downgrade to HTTP/1.1 when the server offers only
                // that.
                _httpClient = new HttpClient(policyHttpMessageHandler)
                {
                    DefaultRequestVersion = HttpVersion.Version20,
                    DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower
                };

                _httpClient.MaxResponseContentBufferSize = MaxResponseContentBufferSize;
                // TimeSpan(0, 120, 0) is 120 minutes. In practice the 230-second and 60-second
                // cancellation sources in the download methods end a request first.
                _httpClient.Timeout = new TimeSpan(0, 120, 0);
                // Accept-Encoding lists exactly the codings that AutomaticDecompression can undo.
                _httpClient.DefaultRequestHeaders.Clear();
                _httpClient.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("br"));
                _httpClient.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
                _httpClient.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("deflate"));

                // Falls back to a built-in browser-style string when no user agent is configured.
                // TryAddWithoutValidation stores the value without parsing it.
                var userAgent = string.IsNullOrEmpty(_options.UserAgent) ? "Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/W.X.Y.Z Safari/537.36 (compatible; Dalrotix/1.1; +https://auditbot.example)" : _options.UserAgent;
                _httpClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);
            }
            catch (Exception e)
            {
                // A failure here is only logged. Later downloads then fail inside their own catch
                // blocks and record the error on each sitemap.
                _logger?.Error(e, "Error creating XmlSitemapExtractor HttpClient");
            }
        }

        /// <summary>
        /// Allows TLS 1.2 and 1.3 only, with no renegotiation. ALPN offers h2 before http/1.1 to
        /// match the client's HTTP/2 preference, and a null CipherSuitesPolicy leaves suite choice
        /// to the platform default.
        /// </summary>
        private static SslClientAuthenticationOptions CreateSslClientAuthenticationOptions()
        {
            return new SslClientAuthenticationOptions()
            {
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                AllowRenegotiation = false,
                ApplicationProtocols = [SslApplicationProtocol.Http2, SslApplicationProtocol.Http11],
                EncryptionPolicy = EncryptionPolicy.RequireEncryption,
                CipherSuitesPolicy = null
            };
        }

        /// <summary>
        /// Resets the queues, dedup sets and collected sitemaps so the instance can start again
        /// from scratch. _totalUrls and the delegate fields are left as they are, and the next run
        /// rebuilds the disposed client.
        /// </summary>
        public void Clear()
        {
            DisposeHttpClient();

            _sitemaps?.Clear();
            _sitemapUrls?.Clear();
            _externalHreflangSitemapUrls?.Clear();
            _robotsUrls?.Clear();

            _sitemapUrlsParsed?.Clear();
            _externalHreflangSitemapUrlsParsed?.Clear();
            _sitemapUrlsDownloaded?.Clear();
            _externalHreflangSitemapUrlsDownloaded?.Clear();
            _robotsUrlsParsed?.Clear();
            _robotsSitemapUrlsParsed?.Clear();
        }

        /// <summary>
        /// Convenience method which throws a TaskCanceledException if cancellation is requested
        /// </summary>
        protected void ThrowIfCancellationRequested()
        {
            // The token's own check throws OperationCanceledException, whatever the summary above
            // names.
            if (_cancellationTokenSource != null && _cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource.Token.ThrowIfCancellationRequested();
            }
        }

        internal void AddSitemap(string sitemapUrl)
        {
            if (string.IsNullOrEmpty(sitemapUrl))
            {
                return;
            }

            ThrowIfCancellationRequested();

            if (!Uri.TryCreate(sitemapUrl, UriKind.Absolute, out _))
            {
                return;
            }

            if (_sitemapUrlsParsed.ContainsKey(sitemapUrl))
            {
                return;
            }

            ThrowIfCancellationRequested();

            _sitemapUrlsParsed.Add(sitemapUrl, 0);
            _sitemapUrls.Enqueue(sitemapUrl);
        }

        /// <summary>
        /// Follows the same rules as AddSitemap but uses the phase-two queue and its own set, so
        /// one URL can be queued once in each phase.
        /// </summary>
        internal void AddExternalHreflangSitemap(string sitemapUrl)
        {
            if (string.IsNullOrEmpty(sitemapUrl))
            {
                return;
            }

            ThrowIfCancellationRequested();

            if (!Uri.TryCreate(sitemapUrl, UriKind.Absolute, out _))
            {
                return;
            }

            if (_externalHreflangSitemapUrlsParsed.ContainsKey(sitemapUrl))
            {
                return;
            }

            ThrowIfCancellationRequested();

            _externalHreflangSitemapUrlsParsed.Add(sitemapUrl, 0);
            _externalHreflangSitemapUrls.Enqueue(sitemapUrl);
        }

        internal void AddExternalHreflangSitemap(Uri uri)
        {
            if (!_parseRobotDotText)
            {
                return;
            }

            var sitemapUrl = uri.Scheme + "://" + uri.Authority + "/sitemap.xml";
            AddExternalHreflangSitemap(sitemapUrl);

            sitemapUrl = uri.Scheme + "://" + uri.Authority + "/sitemap_index.xml";
            AddExternalHreflangSitemap(sitemapUrl);

            sitemapUrl = uri.Scheme + "://" + uri.Authority + "/sitemapindex.xml";
            AddExternalHreflangSitemap(sitemapUrl);

            sitemapUrl = uri.Scheme + "://" + uri.Authority + "/sitemap";
            AddExternalHreflangSitemap(sitemapUrl);

            sitemapUrl = uri.Scheme + "://" + uri.Authority + "/sitemap/";
            AddExternalHreflangSitemap(sitemapUrl);
        }

        internal void AddExternalHreflangRobots(Uri uri)
        {
            if (!_parseRobotDotText)
            {
                return;
            }

            var robotsUrl = uri.Scheme + "://" + uri.Authority;
            AddExternalHreflangRobots(robotsUrl);
        }

        /// <summary>
        /// The domain string is not validated here; DownloadAndParseRobots drops it if it cannot be
        /// turned into a URI.
        /// </summary>
        internal void AddExternalHreflangRobots(string domainUrl)
        {
            if (!_parseRobotDotText)
            {
                return;
            }

            if (_robotsUrlsParsed.ContainsKey(domainUrl))
            {
                return;
            }

            ThrowIfCancellationRequested();

            _robotsUrlsParsed.Add(domainUrl, 0);
            _robotsUrls.Enqueue(domainUrl);
        }

        /// <summary>
        /// Reads local sitemap files instead of downloading the main ones. The sequence must report
        /// its count without enumeration, as an array or list does; otherwise, or when it is empty,
        /// the run reports nothing to extract. The HttpClient is still built because an index
        /// file's child sitemaps are downloaded.
        /// </summary>
        internal void ExtractFiles(IEnumerable<string> filePaths)
        {
            if (!filePaths.TryGetNonEnumeratedCount(out var fileCount) || fileCount == 0)
            {
                FireMessageEvent("No XML Sitemap Files to Extract");
                _complete = true;
                return;
            }

            InitHttpClient();

            FireMessageEvent($"{fileCount} XML Sitemap Files to Extract");
            _complete = false;

            // enumerate so changes we make to the dictionary don't trip enumerator
            var filePathsEnumerated = filePaths.ToImmutableArray();

            foreach (var filePath in filePathsEnumerated)
            {
                ThrowIfCancellationRequested();
                ParseSitemapFile(filePath);
            }

            var sitemapCount = _sitemaps.Count;
            FireMessageEvent($"Extracting URLs From {sitemapCount} XML Sitemaps");
            ExtractUrlsFromXmlSitemaps(_sitemaps);
            // Finished receives the top-level file entries; index children are reachable through
            // each entry's Sitemaps list.
            Finished?.Invoke(_sitemaps);
        }

        /// <summary>
        /// Phase one drains the main queue, taking one robots.txt lookup per iteration. Phase two
        /// drains the external-hreflang queue, which also holds sitemaps listed in those robots
        /// files. Nothing runs unless a main sitemap was added, whatever the other queues hold.
        /// </summary>
        internal void Extract()
        {
            if (_sitemapUrls.Count == 0)
            {
                FireMessageEvent("No XML Sitemap URL to Extract");
                _complete = true;
                return;
            }

            InitHttpClient();

            FireMessageEvent("Extracting Sitemap URLs");
            _complete = false;

            // Closes the gate, so the guessing overloads act only during ParseUrlsetSitemap's
            // same-domain hreflang handling.
            _parseRobotDotText = false;

            while (!_complete)
            {
                // Handles at most one robots.txt per iteration. Its sitemaps go to the phase-two
                // queue, so they do not lengthen this loop.
                if (!_parseRobotDotText && _robotsUrls.Count > 0)
                {
                    var robotUrl = _robotsUrls.Dequeue();
                    DownloadAndParseRobots(robotUrl);
                }

                ThrowIfCancellationRequested();

                if (_sitemapUrls.Count > 0)
                {
                    var sitemapUrl = _sitemapUrls.Dequeue();

                    // TryAdd on the downloaded set fetches each URL once even if it reaches the
                    // queue more than once.
                    if (_sitemapUrlsDownloaded.TryAdd(sitemapUrl, 0))
                    {
                        DownloadAndParseSitemap(sitemapUrl, false);
                    }
                }

                ThrowIfCancellationRequested();

                // Phase one ends once both the robots and sitemap queues are empty. Parsing a
                // sitemap can refill either queue, which keeps the loop running.
                if (!_parseRobotDotText && _robotsUrls.Count == 0 && _sitemapUrls.Count == 0)
                {
                    _complete = true;
                }
                else if (_parseRobotDotText && _sitemapUrls.Count == 0)
                {
                    _complete = true;
                }

                ThrowIfCancellationRequested();
            }

            // Runs only if some external-hreflang or robots-listed URL was ever registered.
            // Redirect targets and other entries added during this loop are picked up before the
            // queue empties.
            if (_externalHreflangSitemapUrlsParsed.Count > 0)
            {
                _complete = false;

                while (!_complete)
                {
                    ThrowIfCancellationRequested();

                    if (_externalHreflangSitemapUrls.Count > 0)
                    {
                        var sitemapUrl = _externalHreflangSitemapUrls.Dequeue();

                        if (!_externalHreflangSitemapUrlsDownloaded.ContainsKey(sitemapUrl))
                        {
                            _externalHreflangSitemapUrlsDownloaded.Add(sitemapUrl, 0);
                            DownloadAndParseSitemap(sitemapUrl, true);
                        }
                    }

                    ThrowIfCancellationRequested();

                    if (_externalHreflangSitemapUrls.Count == 0)
                    {
                        _complete = true;
                    }

                    ThrowIfCancellationRequested();
                }
            }

            // The count covers top-level entries only, not index children.
            var sitemapCount = _sitemaps.Count;
            FireMessageEvent($"Extracting URLs From {sitemapCount} Sitemaps");
            ExtractUrlsFromXmlSitemaps(_sitemaps);

            ThrowIfCancellationRequested();
            Finished?.Invoke(_sitemaps);
        }

        /// <summary>
        /// Recurses into each sitemap's child Sitemaps and concatenates what the recursive calls
        /// return. Null or empty input returns a new empty list.
        /// </summary>
        internal static List<ExtractedXmlSitemapUrl> ExtractUrlsFromXmlSitemaps(List<ExtractedXmlSitemap> sitemaps)
        {
            var urls = new List<ExtractedXmlSitemapUrl>();

            if (sitemaps == null || sitemaps.Count == 0)
            {
                return urls;
            }

            foreach (var sitemap in sitemaps)
            {
                if (sitemap.Sitemaps.Count > 0)
                {
                    urls.AddRange(ExtractUrlsFromXmlSitemaps(sitemap.Sitemaps));
                }
            }

            return urls;
        }

        /// <summary>
        /// Walks child Sitemaps the same way as ExtractUrlsFromXmlSitemaps. Null or empty input
        /// returns a new empty list.
        /// </summary>
        internal static List<ExtractedXmlSitemap> ExtractXmlSitemaps(List<ExtractedXmlSitemap> sitemaps)
        {
            var xmlSitemaps = new List<ExtractedXmlSitemap>();

            if (sitemaps == null || sitemaps.Count == 0)
            {
                return xmlSitemaps;
            }

            foreach (var sitemap in sitemaps)
            {
                if (sitemap.Sitemaps.Count > 0)
                {
                    xmlSitemaps.AddRange(ExtractXmlSitemaps(sitemap.Sitemaps));
                }
            }

            return xmlSitemaps;
        }

        /// <summary>
        /// Queues the sitemaps a domain's robots.txt declares for phase two. If AuditRobotsSitemaps
        /// returns a list for the host, that list is used and nothing is downloaded. Otherwise the
        /// request runs on the thread pool while this thread waits up to 60 seconds. Timeouts,
        /// failed statuses and empty bodies end quietly; other errors are logged through
        /// RepeatedEventLog.
        /// </summary>
        internal void DownloadAndParseRobots(string robotsUrl)
        {
            var uri = UriHelper.TryCreate(robotsUrl);

            if (uri == null)
            {
                return;
            }

            // Resolves 'robots.txt' against the domain URI; a null result ends the lookup.
            var robotsUri = UriHelper.TryCreate("robots.txt", uri);

            if (robotsUri == null)
            {
                return;
            }

            var robotsSitemaps = _options.AuditRobotsSitemaps?.Invoke(robotsUri.Host);

            if (robotsSitemaps != null)
            {
                FireMessageEvent($"Extracting Sitemaps from {robotsUri}");
                AddRobotsSitemaps(robotsSitemaps);
                return;
            }

            // This source is separate from the shared cancellation source and bounds both the
            // request and the Wait to 60 seconds.
            var cancellationTokenSource = new CancellationTokenSource();

            try
            {
                FireMessageEvent($"Extracting Sitemaps from {robotsUri}");

                cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(60));

                Task.Run(async () =>
                {
                    try
                    {
                        using var request = new HttpRequestMessage(HttpMethod.Get, robotsUri);
                        ApplyRequestHeaders(request);
                        using var response = await _httpClient.SendAsync(request, cancellationTokenSource.Token).ConfigureAwait(false);

                        // Non-success statuses add nothing. Since redirects are not followed, a
                        // 301 or 302 counts as one.
                        if (!response.IsSuccessStatusCode)
                        {
                            return;
                        }

                        var content = await response.Content.ReadAsByteArrayAsync(cancellationTokenSource.Token).ConfigureAwait(false);

                        if (content.Length == 0)
                        {
                            return;
                        }

                        // RobotsDotText parses the bytes, and its Sitemaps list is queued in the
                        // order returned.
                        var robotDoc = new RobotsDotText(robotsUri, null, content);
                        AddRobotsSitemaps(robotDoc.Sitemaps);
                    }
                    catch (Exception e)
                    {
                        // Errors inside the task are caught here, including a cancellation thrown
                        // by AddRobotsSitemaps, so the Wait then completes normally.
                        if (_repeatedEvents.ShouldLog(_logger, RobotsDownloadFailedTemplate, e))
                        {
                            _logger.Warning(e, RobotsDownloadFailedTemplate, robotsUri.AbsoluteUri);
                        }
                    }
                }, cancellationTokenSource.Token).Wait(cancellationTokenSource.Token);
            }
            catch (OperationCanceledException) when (cancellationTokenSource.IsCancellationRequested)
            {
                // Only the 60-second timeout, thrown by Wait when its token fires, is swallowed
                // without logging.
                return;
            }
            catch (Exception e)
            {
                if (_repeatedEvents.ShouldLog(_logger, RobotsDownloadFailedTemplate, e))
                {
                    _logger.Warning(e, RobotsDownloadFailedTemplate, robotsUri.AbsoluteUri);
                }

                return;
            }
            finally
            {
                cancellationTokenSource?.Dispose();
            }
        }

        /// <summary>
        /// Adds the robot sitemaps to the queue, preserving their insertion order.
        /// </summary>
        private void AddRobotsSitemaps(IReadOnlyList<string> sitemaps)
        {
            // Each URL is marked in _robotsSitemapUrlsParsed so DownloadAndParseSitemap can set
            // FoundInRobots, even if another route had already queued it. Robots sitemaps join the
            // external-hreflang queue, so they are parsed with isExternalHreflang true and
            // reported through ExternalHreflangSitemapParsed.
            foreach (var sitemap in sitemaps)
            {
                ThrowIfCancellationRequested();

                _robotsSitemapUrlsParsed.TryAdd(sitemap, 0);

                if (_externalHreflangSitemapUrlsParsed.TryAdd(sitemap, 0))
                {
                    FireMessageEvent("Adding " + sitemap);
                    _externalHreflangSitemapUrls.Enqueue(sitemap);
                }
            }
        }

        /// <summary>
        /// Adds the entry to _sitemaps before downloading, so failures, redirects and empty
        /// responses still reach Finished with their status and error.
        /// </summary>
        private void DownloadAndParseSitemap(string sitemapUrl, bool isExternalHreflang)
        {
            var xmlSitemap = new ExtractedXmlSitemap
            {
                SitemapUrl = sitemapUrl,
                SitemapUrlHash = UriHelper.UriHash(sitemapUrl, false),
                FoundInRobots = _robotsSitemapUrlsParsed.ContainsKey(sitemapUrl)
            };

            _sitemaps.Add(xmlSitemap);
            var xmlSitemapDoc = GetXmlDocument(xmlSitemap);

            if (!string.IsNullOrEmpty(xmlSitemap.RedirectUrl))
            {
                //swap in redirect
                if (isExternalHreflang)
                {
                    AddExternalHreflangSitemap(xmlSitemap.RedirectUrl);
                }
                else
                {
                    AddSitemap(xmlSitemap.RedirectUrl);
                }

                return;
            }

            // Reported as a parse error only when the download threw (null document), or when it
            // left an empty document and set Error. An empty document without Error, such as from
            // a 404 or an empty body, goes on to ParseSitemap, which records the missing root
            // node.
            if (xmlSitemapDoc == null || (xmlSitemapDoc.ChildNodes.Count == 0 && !string.IsNullOrEmpty(xmlSitemap.Error)))
            {
                FireMessageEvent("Error Parsing XML Sitemap " + xmlSitemap.SitemapUrl + " " + xmlSitemap.Error + "");
                xmlSitemap.Error = "Error Parsing XML Sitemap. " + xmlSitemap.Error + "";
                return;
            }
            else
            {
                ParseSitemap(xmlSitemapDoc, xmlSitemap, isExternalHreflang, false);
            }
        }

        private void ParseSitemapFile(string sitemapFilePath)
        {
            var fileName = Path.GetFileName(sitemapFilePath);
            var sitemapUrl = $"{_rootUri.Scheme}://{_rootUri.Authority}/{fileName}";

            var xmlSitemap = new ExtractedXmlSitemap
            {
                SitemapUrl = sitemapUrl,
                SitemapUrlHash = UriHelper.UriHash(sitemapUrl, false),
                SitemapFile = sitemapFilePath,
                IsFile = true
            };

            _sitemaps.Add(xmlSitemap);

            var xmlSitemapDoc = GetXmlDocumentFromFile(xmlSitemap);

            // Only a read or XML error gives null. An empty file yields an empty document, which
            // reaches ParseSitemap and is reported as missing its root node.
            if (xmlSitemapDoc == null)
            {
                FireMessageEvent("Error Parsing XML Sitemap File " + xmlSitemap.SitemapFile + " " + xmlSitemap.Error + "");
                xmlSitemap.Error = "Error Parsing XML Sitemap File. " + xmlSitemap.Error + "";
                return;
            }
            else
            {
                ThrowIfCancellationRequested();
                ParseSitemap(xmlSitemapDoc, xmlSitemap, false, false);
            }
        }

        /// <summary>
        /// Detects gzip from the first two bytes rather than the file name, so compressed files
        /// load whatever they are called. Any read or parse error sets Error and returns null.
        /// </summary>
        private XmlDocument GetXmlDocumentFromFile(ExtractedXmlSitemap xmlSitemap)
        {
            var doc = new XmlDocument();

            try
            {
                var content = File.ReadAllBytes(xmlSitemap.SitemapFile);

                if (content.Length == 0)
                {
                    return doc;
                }

                xmlSitemap.IsZipped = IsGZipHeader(content);

                using var ms = new MemoryStream(content);

                if (xmlSitemap.IsZipped)
                {
                    ms.Seek(0, SeekOrigin.Begin);
                    using var gzip = new GZipStream(ms, CompressionMode.Decompress);
                    doc.Load(gzip);
                }
                else
                {
                    doc.Load(ms);
                }
            }
            catch (Exception e)
            {
                FireMessageEvent("Error Reading File " + xmlSitemap.SitemapFile + " " + e.Message);
                xmlSitemap.Error = e.Message;
                return null;
            }

            return doc;
        }

        private void ApplyRequestHeaders(HttpRequestMessage request)
        {
            // credentials and custom headers are only sent to hosts within the credential scope
            if (!_credentialScope.IsInScope(request.RequestUri))
            {
                return;
            }

            // Basic credentials are 'user:password' encoded as ASCII, then Base64. For example,
            // user 'a' and password 'b' give 'Basic YTpi'.
            if (_options.IsHttpAuthenticationEnabled && _options.HttpAuthType == HttpAuthType.Basic)
            {
                if (!string.IsNullOrEmpty(_options.HttpUsername) && !string.IsNullOrEmpty(_options.HttpPassword))
                {
                    var base64 = Convert.ToBase64String(Encoding.ASCII.GetBytes(_options.HttpUsername + ":" + _options.HttpPassword));
                    request.Headers.TryAddWithoutValidation("Authorization", "Basic " + base64);
                }
            }

            // cookie headers are skipped; all other custom headers are applied
            if (_options.HttpHeaders == null || _options.HttpHeaders.Count == 0)
            {
                return;
            }

            foreach (var header in _options.HttpHeaders)
            {
                // The match ignores case, so 'Cookie' in any casing is skipped and cookies reach
                // requests only through the handler's CookieContainer.
                if (header.Key.Equals("cookie", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        /// <summary>
        /// Downloads one sitemap and returns the filled document. It also sets StatusCode,
        /// Encoding, MimeType, IsZipped, Warning, RedirectUrl or Error on the sitemap. The request
        /// runs on the thread pool with a 230-second token while this thread waits up to 240
        /// seconds. Request and parse errors set Error and return an empty document; null comes
        /// only from a failure outside the task, such as the wait expiring.
        /// </summary>
        private XmlDocument GetXmlDocument(ExtractedXmlSitemap xmlSitemap)
        {
            ThrowIfCancellationRequested();

            var doc = new XmlDocument();

            try
            {
                // An unparseable URL returns an empty document with no Error set, which
                // ParseSitemap then reports as missing its root node.
                if (UriHelper.TryCreate(xmlSitemap.SitemapUrl) == null)
                {
                    return doc;
                }

                FireMessageEvent("Downloading " + xmlSitemap.SitemapUrl);
                var cancellationTokenSource = new CancellationTokenSource();

                try
                {
                    cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(240));

                    Task.Run(async () =>
                    {
                        // This source is distinct from the outer one and ten seconds shorter, so
                        // the request is cancelled and its error recorded inside the task before
                        // the outer wait gives up.
                        var cancellationTokenSource = new CancellationTokenSource();

                        try
                        {
                            cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(230));

                            try
                            {
                                using var request = new HttpRequestMessage(HttpMethod.Get, xmlSitemap.SitemapUrl);
                                ApplyRequestHeaders(request);
                                using var response = await _httpClient.SendAsync(request, cancellationTokenSource.Token).ConfigureAwait(false);
                                xmlSitemap.StatusCode = (int)response.StatusCode;

                                if (response.IsSuccessStatusCode)
                                {
                                    // A missing charset defaults to utf-8 and a missing content
                                    // type to 'unknown'. 'unknown' contains no 'xml', so such
                                    // responses take the lenient path below.
                                    xmlSitemap.Encoding = response.Content.Headers.ContentType?.CharSet ?? "utf-8";
                                    xmlSitemap.MimeType = response.Content.Headers.ContentType?.MediaType ?? "unknown";

                                    var content = await response.Content.ReadAsByteArrayAsync(cancellationTokenSource.Token).ConfigureAwait(false);

                                    if (content.Length == 0)
                                    {
                                        return;
                                    }

                                    // Checks the decoded body bytes. The transport has already
                                    // undone Content-Encoding, so a match here means the payload
                                    // itself is gzip, as with a .xml.gz sitemap.
                                    xmlSitemap.IsZipped = IsGZipHeader(content);

                                    using var ms = new MemoryStream(content);

                                    if (xmlSitemap.IsZipped)
                                    {
                                        ms.Seek(0, SeekOrigin.Begin);
                                        using var gzip = new GZipStream(ms, CompressionMode.Decompress);
                                        doc.Load(gzip);
                                    }
                                    else
                                    {
                                        // Any media type containing 'xml', such as application/xml
                                        // or text/xml, is loaded directly; a parse error there
                                        // falls to the outer catch.
                                        if (xmlSitemap.MimeType.IndexOf("xml", StringComparison.OrdinalIgnoreCase) > -1)
                                        {
                                            doc.Load(ms);
                                        }
                                        else
                                        {
                                            // Other types, such as text/plain, still get a parse
                                            // attempt. Success keeps only the Warning; failure
                                            // sets Error naming the MIME type.
                                            xmlSitemap.Warning = "Invalid MIME Type: " + xmlSitemap.MimeType;

                                            try
                                            {
                                                ms.Seek(0, SeekOrigin.Begin);
                                                doc.Load(ms);
                                            }
                                            catch (Exception e)
                                            {
                                                xmlSitemap.Error = "Invalid MIME Type (" + xmlSitemap.MimeType + ") and XML parsing failed: " + e.Message;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Only 301 and 302 set RedirectUrl. Location is resolved
                                    // against the request URI, so a relative '/new.xml' becomes
                                    // absolute. Other failures leave just StatusCode and an empty
                                    // document.
                                    if (response.StatusCode is HttpStatusCode.Moved or HttpStatusCode.Redirect)
                                    {
                                        xmlSitemap.RedirectUrl = response.Headers.Location == null ? null : new Uri(request.RequestUri, response.Headers.Location).AbsoluteUri;
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // Exceptions land here, including retries exhausted by the Polly
                                // policy and the 230-second timeout. Error gets the message, and
                                // RepeatedEventLog decides whether the warning is logged.
                                xmlSitemap.Error = e.Message;

                                if (_repeatedEvents.ShouldLog(_logger, SitemapDownloadFailedTemplate, e))
                                {
                                    _logger.Warning(e, SitemapDownloadFailedTemplate, xmlSitemap.SitemapUrl);
                                }
                            }
                        }
                        finally
                        {
                            cancellationTokenSource?.Dispose();
                        }
                    }).Wait(cancellationTokenSource.Token);
                }
                finally
                {
                    cancellationTokenSource?.Dispose();
                }
            }
            catch (Exception e)
            {
                FireMessageEvent("Error Downloading URL " + xmlSitemap.SitemapUrl + " " + e.Message);
                xmlSitemap.Error = e.Message;
                return null;
            }

            return doc;
        }

        /// <summary>
        /// Signals the source passed to the constructor, so any other holder of that source sees
        /// the cancellation too. Work stops at the next ThrowIfCancellationRequested.
        /// </summary>
        public void Cancel()
        {
            _cancellationTokenSource.Cancel();
        }

        // Walk the document root, classify the top-level node as either a SitemapIndex (a sitemap of sitemaps) or a Urlset (the leaf URL list), then dispatch.
        private void ParseSitemap(XmlDocument xmlSitemapDoc, ExtractedXmlSitemap extractedXmlSitemap, bool isExternalHreflang, bool parentIsIndex)
        {
            ThrowIfCancellationRequested();
            // Binds the document's namespace to the 'ns' prefix and XHTML to 'xhtml'. The manager
            // is passed to both the index and urlset parsers along with the root node.
            var xmlNamespaceManager = new XmlNamespaceManager(xmlSitemapDoc.NameTable);
            xmlNamespaceManager.AddNamespace("ns", xmlSitemapDoc.NamespaceURI);
            xmlNamespaceManager.AddNamespace("xhtml", "http://www.w3.org/1999/xhtml"); // required for hreflang

            bool isSitemapIndex = false;
            XmlNode rootNode = null;

            // Scans only top-level nodes in document order, passing over the XML declaration,
            // comments and anything else until the first sitemapindex or urlset.
            foreach (XmlNode childNode in xmlSitemapDoc.ChildNodes)
            {
                ThrowIfCancellationRequested();

                if (childNode.Name.Equals(SitemapIndexNodeName, StringComparison.OrdinalIgnoreCase))
                {
                    rootNode = childNode;
                    isSitemapIndex = true;
                    break;
                }

                if (childNode.Name.Equals(UrlSetNodeName, StringComparison.OrdinalIgnoreCase))
                {
                    rootNode = childNode;
                    break;
                }
            }

            if (rootNode == null)
            {
                FireMessageEvent(extractedXmlSitemap.SitemapUrl + " UrlSet Nodes Missing");
                extractedXmlSitemap.Error = "SitemapIndex or UrlSet Nodes Missing";
                return;
            }

            if (isSitemapIndex)
            {
                extractedXmlSitemap.IsIndex = true;

                // Index expansion stops after one level. An index found inside an index is flagged
                // IsNestedIndex, and its children are neither listed nor downloaded.
                if (parentIsIndex)
                {
                    extractedXmlSitemap.IsNestedIndex = true;
                    return;
                }

                ParseSitemapIndex(rootNode, xmlNamespaceManager, extractedXmlSitemap, isExternalHreflang);
            }
            else
            {
                ParseUrlsetSitemap(rootNode, xmlNamespaceManager, extractedXmlSitemap, isExternalHreflang);
            }
        }

        /// <summary>
        /// Turns each sitemap/loc entry into a child ExtractedXmlSitemap under the index, then
        /// downloads and parses those children directly rather than through the queues. Each child
        /// inherits FoundInRobots and points to its parent by hash. Passing parentIsIndex true
        /// stops deeper indexes.
        /// </summary>
        private void ParseSitemapIndex(XmlNode sitemapIndexNode, XmlNamespaceManager xmlNamespaceManager, ExtractedXmlSitemap extractedXmlSitemap, bool isExternalHreflang)
        {
            ThrowIfCancellationRequested();

            FireMessageEvent("Parsing Sitemap Index " + extractedXmlSitemap.SitemapUrl);

            foreach (XmlNode childNode in sitemapIndexNode.ChildNodes)
            {
                ThrowIfCancellationRequested();

                if (!string.Equals(childNode.Name, SitemapNodeName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                foreach (XmlNode doc in childNode.ChildNodes)
                {
                    if (!string.Equals(doc.Name, LocNodeName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var url = doc.InnerText;

                    // Empty or relative locations are skipped without being counted as invalid.
                    if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
                    {
                        continue;
                    }

                    // URLs already queued or fetched in the same phase are skipped, and new ones
                    // are marked parsed so later queue additions ignore them. For example, an
                    // index that lists a.xml twice yields one child.
                    if (isExternalHreflang)
                    {
                        if (_externalHreflangSitemapUrlsParsed.ContainsKey(url) || _externalHreflangSitemapUrlsDownloaded.ContainsKey(url))
                        {
                            continue;
                        }

                        _externalHreflangSitemapUrlsParsed.Add(url, 0);
                    }
                    else
                    {
                        if (_sitemapUrlsParsed.ContainsKey(url) || _sitemapUrlsDownloaded.ContainsKey(url))
                        {
                            continue;
                        }

                        _sitemapUrlsParsed.Add(url, 0);
                    }

                    var xmlSitemap = new ExtractedXmlSitemap
                    {
                        SitemapUrl = uri.OriginalUrl(),
                        IsInternal = string.Equals(uri.Authority, _rootUri.Authority, StringComparison.OrdinalIgnoreCase),
                        SitemapUrlHash = UriHelper.UriHash(uri, false),
                        FoundInRobots = extractedXmlSitemap.FoundInRobots,
                        ParentSitemapUrlHash = extractedXmlSitemap.SitemapUrlHash
                    };

                    extractedXmlSitemap.Sitemaps.Add(xmlSitemap);
                }
            }

            ThrowIfCancellationRequested();

            if (extractedXmlSitemap.Sitemaps.Count <= 0)
            {
                return;
            }

            foreach (var sitemap in extractedXmlSitemap.Sitemaps)
            {
                ThrowIfCancellationRequested();

                try
                {
                    var xmlSitemapDoc = GetXmlDocument(sitemap);

                    // A redirected child is queued rather than parsed here, so its target is
                    // fetched later by the current phase's loop; the child keeps RedirectUrl.
                    if (!string.IsNullOrEmpty(sitemap.RedirectUrl))
                    {
                        FireMessageEvent("Sitemap Redirected from " + sitemap.SitemapUrl + " to " + sitemap.RedirectUrl);

                        //swap in redirect
                        if (isExternalHreflang)
                        {
                            AddExternalHreflangSitemap(sitemap.RedirectUrl);
                        }
                        else
                        {
                            AddSitemap(sitemap.RedirectUrl);
                        }
                    }
                    else if (xmlSitemapDoc == null || (xmlSitemapDoc.ChildNodes.Count == 0 && !string.IsNullOrEmpty(sitemap.Error)))
                    {
                        FireMessageEvent("Error Parsing XML Sitemap " + sitemap.SitemapUrl);
                        sitemap.Error = "Error Parsing XML Sitemap";
                    }
                    else
                    {
                        ParseSitemap(xmlSitemapDoc, sitemap, isExternalHreflang, true);
                    }
                }
                catch (Exception e)
                {
                    // An error from one child is recorded on the parent's Error and the loop moves
                    // on. A cancellation thrown inside GetXmlDocument is caught here too, and a
                    // later ThrowIfCancellationRequested raises it again.
                    FireMessageEvent("Error Parsing XML Sitemap " + sitemap.SitemapUrl + " " + e.Message);
                    extractedXmlSitemap.Error = e.Message;
                    continue;
                }
            }
        }

        /// <summary>
        /// Turns each &lt;url&gt; child into an ExtractedXmlSitemapUrl in two passes. The first
        /// pass reads &lt;loc&gt; and notes whether any xhtml:link exists; the second collects
        /// hreflang alternates. The resulting list goes to SitemapParsed or
        /// ExternalHreflangSitemapParsed and is not stored on the sitemap.
        /// </summary>
        private void ParseUrlsetSitemap(XmlNode rootNode, XmlNamespaceManager xmlNamespaceManager, ExtractedXmlSitemap extractedXmlSitemap, bool isExternalHreflang)
        {
            ThrowIfCancellationRequested();

            var urls = new List<ExtractedXmlSitemapUrl>();

            FireMessageEvent("Parsing Sitemap " + extractedXmlSitemap.SitemapUrl);

            // Duplicates are detected per sitemap by URL hash, so the same page listed in two
            // sitemaps is reported by both.
            var uniqueUrlHashes = new HashSet<long>();
            var sitemapHash = UriHelper.UriHash(extractedXmlSitemap.SitemapUrl, false);

            foreach (XmlNode childNode in rootNode.ChildNodes)
            {
                // Children without a <loc>, such as whitespace or comment nodes, leave Url empty
                // and are dropped below without being counted.
                var url = new ExtractedXmlSitemapUrl();
                var foundHreflang = false;

                ThrowIfCancellationRequested();

                foreach (XmlNode doc in childNode.ChildNodes)
                {
                    ThrowIfCancellationRequested();

                    if (string.Equals(doc.Name, LocNodeName, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(doc.InnerText))
                    {
                        // Validate the URL with Uri.TryCreate just to be sure
                        var uri = UriHelper.TryCreate(doc.InnerText);

                        if (uri == null)
                        {
                            // An unparseable <loc> discards the whole entry and counts it as
                            // invalid.
                            url = null;
                            ++extractedXmlSitemap.InvalidUrls;
                            break;
                        }

                        // Counted before the duplicate check, so duplicates are included in both
                        // totals. For example, three <url> entries where two share a <loc> give
                        // TotalUrls 3, DuplicateUrls 1 and two emitted URLs.
                        ++extractedXmlSitemap.TotalUrls;
                        ++_totalUrls;

                        url.Url = uri.OriginalUrl();
                        url.UrlHash = UriHelper.UriHash(uri, false);

                        if (!uniqueUrlHashes.Add(url.UrlHash))
                        {
                            url = null;
                            ++extractedXmlSitemap.DuplicateUrls;
                            break;
                        }

                        url.IsInternal = string.Equals(uri.Authority, _rootUri.Authority, StringComparison.OrdinalIgnoreCase);
                        url.SitemapUrlHash = sitemapHash;

                    }
                    else if (_options.ParseHreflangUrls && !foundHreflang && string.Equals(doc.Name, LinkNodeName, StringComparison.OrdinalIgnoreCase))
                    {
                        // Only records that links exist. They are read in the second pass, once
                        // <loc> is known, because a link can come before <loc>.
                        foundHreflang = true;
                    }
                }

                ThrowIfCancellationRequested();

                if (url != null && !string.IsNullOrEmpty(url.Url))
                {
                    if (foundHreflang)
                    {
                        foreach (XmlNode doc in childNode.ChildNodes)
                        {
                            ThrowIfCancellationRequested();

                            // Each xhtml:link needs both hreflang and href; a link missing either
                            // is skipped without being counted.
                            if (!doc.Name.Equals(LinkNodeName, StringComparison.OrdinalIgnoreCase) || doc.Attributes == null)
                            {
                                continue;
                            }

                            var xmlAttribute = doc.Attributes[HreflangAttributeName];
                            var xmlAttributeHref = doc.Attributes[HrefAttributeName];

                            if (string.IsNullOrEmpty(xmlAttribute?.Value) || string.IsNullOrEmpty(xmlAttributeHref?.Value))
                            {
                                continue;
                            }

                            // The hreflang value is stored as written, with its validation result,
                            // even when invalid; only the href must parse.
                            var hreflangValidation = HreflangValidator.Validate(xmlAttribute.Value);
                            var uri = UriHelper.TryCreate(xmlAttributeHref.Value);

                            // An unparseable href counts as invalid and stops reading further
                            // links for this URL. The URL and the links gathered so far are kept.
                            if (uri == null)
                            {
                                ++extractedXmlSitemap.InvalidUrls;
                                break;
                            }

                            var hreflangUrl = new ExtractedXmlSitemapHreflang
                            {
                                Hreflang = xmlAttribute.Value,
                                Url = uri.AbsoluteUri,
                                SitemapUrlHash = sitemapHash,
                                Valid = hreflangValidation.Valid,
                                Language = hreflangValidation.Language,
                                LanguageCode = hreflangValidation.LanguageCode,
                                Region = hreflangValidation.Region,
                                RegionCode = hreflangValidation.RegionCode,
                            };

                            url.Hreflangs.Add(hreflangUrl);

                            // Only same-domain alternates found by main-phase sitemaps open the
                            // gate. Each one queues that domain's robots.txt and the five guessed
                            // sitemap paths, and repeats are ignored by the dedup sets.
                            if (!isExternalHreflang && uri.Authority.Equals(_rootUri.Authority, StringComparison.OrdinalIgnoreCase))
                            {
                                //variants on same domain should be added for robots/sitemaps
                                _parseRobotDotText = true;
                                AddExternalHreflangRobots(uri);
                                AddExternalHreflangSitemap(uri);
                                _parseRobotDotText = false;
                            }
                        }
                    }

                    if (url.Hreflangs is { Count: > 0 })
                    {
                        //now fix up any url where the self reference doesn't equal the <url> and undefined precedes a valid
                        var hreflangs = url.Hreflangs.Where(h => string.Equals(h.Url, url.Url, StringComparison.Ordinal) && !h.Hreflang.Equals("X-DEFAULT", StringComparison.OrdinalIgnoreCase)).ToList();

                        if (hreflangs.Count > 0)
                        {
                            bool foundMutliple = false;

                            // With several self-references, the language part of the first one
                            // (the text before '-', such as 'en' from 'en-gb') is checked as a
                            // prefix of the others. For example, en-gb with en-us stays single and
                            // takes en-gb's values. en-gb with fr-fr sets Hreflang to 'Multiple'
                            // and leaves the other hreflang fields and
                            // SelfReferenceHreflangIncluded unset.
                            if (hreflangs.Count > 1)
                            {
                                var hreflang = hreflangs[0].Hreflang;

                                if (!string.IsNullOrEmpty(hreflang))
                                {
                                    var langCode = hreflang.Split('-')[0];
                                    foundMutliple = hreflangs.Any(h => !string.IsNullOrEmpty(h.Hreflang) && !h.Hreflang.StartsWith(langCode,StringComparison.OrdinalIgnoreCase));
                                }
                                
                                if (foundMutliple)
                                {
                                    url.Hreflang = "Multiple";
                                }
                            }

                            if (!foundMutliple)
                            {
                                // not all self referencing urls actually point to the url
                                // so typically we set them to be equal
                                // we won't change the valid state as this is checked earlier
                                url.SelfReferenceHreflangIncluded = true;
                                var firstHreflang = hreflangs.First();
                                url.Hreflang = firstHreflang.Hreflang;
                                url.ValidHreflang = firstHreflang.Valid;
                                url.HreflangLanguage = firstHreflang.Language;
                                url.HreflangLanguageCode = firstHreflang.LanguageCode;
                                url.HreflangRegion = firstHreflang.Region;
                                url.HreflangCountryCode = firstHreflang.RegionCode;
                            }
                        }
                    }

                    urls.Add(url);
                }
            }

            // Fires even when no URL survived, so subscribers get one call per urlset.
            if (isExternalHreflang)
            {
                ExternalHreflangSitemapParsed?.Invoke(urls);
            }
            else
            {
                SitemapParsed?.Invoke(urls);
            }
        }

        private void FireMessageEvent(string message)
        {
            Message?.Invoke($"{_totalUrls} Sitemap URLs Found - {message}");
        }

        private static bool IsGZipHeader(byte[] arr)
        {
            // Tests for the two-byte gzip signature 0x1F 0x8B; arrays shorter than two bytes are
            // never treated as gzip.
            return arr.Length >= 2 && arr[0] == 31 && arr[1] == 139;
        }
    }
}
