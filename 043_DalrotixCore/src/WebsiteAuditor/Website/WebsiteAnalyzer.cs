/*
 * Audits a site's entry point in one background run. It fetches the start page once, then runs
 * three probes in parallel: host-form resolution, robots.txt rules and not-found handling. Each
 * probe writes its own fields of a shared WebsiteAnalyzerResults, and in its finally block bumps a
 * lock-guarded completion counter. Analyze must be the entry point, because it creates the results
 * object and the start-page response that the probes read. Complete fires with the filled results,
 * or with null when waiting on the probes throws. All HTTP traffic goes through the replaceable
 * Get and ResolveHosts delegates, each request carrying a fresh session-cookie snapshot.
 */
using System.Net;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Http;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Robots;
using Dalrotix.Core.WebsiteAuditor.PreAudit;
using Dalrotix.HtmlParser;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.WebsiteAuditor.Website
{
    /// <summary>
    /// One instance drives one run; _results, _robotsDotText and _webResponseWrapper are replaced
    /// by each Analyze call, so running it twice on the same instance at once would mix both runs'
    /// state.
    /// </summary>
    public class WebsiteAnalyzer
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Uri _uri;
        private readonly IWebRequesterConfig _config;
        private readonly SubscriptionLicense _license;
        private readonly bool _sendsSessionCookies;

        /// <summary>
        /// Guards _processesComplete, which the three probe tasks increment from different threads.
        /// </summary>
        private readonly Lock _sync = new();
        private int _processesComplete;
        /// <summary>
        /// Matches the three probe tasks started in Analyze.
        /// </summary>
        private readonly int _totalProcesses = 3;

        /// <summary>
        /// Pause between consecutive not-found probe requests.
        /// </summary>
        internal TimeSpan NotFoundProbeDelay { get; init; } = TimeSpan.FromMilliseconds(500);

        public WebsiteAnalyzer(Uri uri, IWebRequesterConfig config, SubscriptionLicense license) : this(CancellationToken.None, uri, config, license)
        {
        }

        public WebsiteAnalyzer(CancellationToken cancellationToken, Uri uri, IWebRequesterConfig config, SubscriptionLicense license)
        {
            if (uri == null) throw new ArgumentNullException(nameof(uri));
            if (config == null) throw new ArgumentNullException(nameof(config));
            if (license == null) throw new ArgumentNullException(nameof(license));

            _cancellationToken = cancellationToken;
            // Captured once here, so changing config.EnableCookies after construction has no
            // effect on this analyzer.
            _sendsSessionCookies = config.EnableCookies;

            _uri = uri;
            _config = config;
            _license = license;

            // Default fetcher; since Get is init-only, an object initializer runs after this
            // constructor and can replace it.
            Get = (target, requestConfig, cookies) =>
                HttpRequester.GetString(target, requestConfig, null, cookies, false);
            // Each call builds a new HostResolutionChecker over the analyzer's license and config.
            ResolveHosts = (target, cookies) =>
                new HostResolutionChecker(LoggerInstance.LokiLogger, _license, _config)
                    .CheckResolutionStatus(target, cookies, false, true);
        }

        /// <summary>
        /// Invoked with the live results object, so a handler may see fields still being written by
        /// other probes.
        /// </summary>
        public Action<string, WebsiteAnalyzerResults> Message;
        public Action<WebsiteAnalyzerResults> Complete;

        /// <summary>
        /// Written concurrently by the three probes, each touching only its own properties.
        /// </summary>
        WebsiteAnalyzerResults _results;
        RobotsDotText _robotsDotText;
        /// <summary>
        /// Fetched once in Analyze before the probes start; the robots probe reuses it to find the
        /// page's stylesheets and scripts.
        /// </summary>
        HttpRequestHttpWebResponseWrapper _webResponseWrapper;

        /// <summary>
        /// Fetcher used for every request the analyzer makes; the target, request
        /// configuration and cookies are passed explicitly.
        /// </summary>
        internal Func<Uri, IWebRequesterConfig, CookieCollection, HttpRequestHttpWebResponseWrapper> Get { get; init; }

        /// <summary>
        /// Host-resolution probe; by default runs the real <see cref="HostResolutionChecker"/>.
        /// </summary>
        internal Func<Uri, CookieCollection, HostResolutionResults> ResolveHosts { get; init; }

        /// <summary>
        /// The session cookies to send a request to <paramref name="uri"/> with, snapshotted
        /// just before the request; null when cookie sessions are disabled.
        /// </summary>
        internal CookieCollection SessionCookiesFor(Uri uri) =>
            _sendsSessionCookies ? CookieJar.CopyCookies(uri) : null;

        private void SendMessage(string message)
        {
            // Returns without reporting when called while the current thread holds _sync.
            if (_sync.IsHeldByCurrentThread) return;

            int percentComplete = 0;

            using (_sync.EnterScope())
            {
                if (_processesComplete > 0)
                {
                    percentComplete = (int)((decimal)_totalProcesses / (decimal)_processesComplete * 100);
                }
            }

            // Raised outside the lock, so a slow handler does not block probes incrementing the
            // counter.
            Message?.Invoke(message, _results);
        }

        public void Analyze()
        {
            // The outer task gets the analyzer's token; if that token is cancelled before the task
            // starts, the body never runs and Complete is never raised.
            var analyzerTask = Task.Run(
                () =>
                {
                    var tasks = new List<Task>();

                    // Must exist before the probes start, since each writes into it directly.
                    _results = new WebsiteAnalyzerResults();
                    // Fetched synchronously, ahead of the probes, so _webResponseWrapper is
                    // already set when the robots probe reads it.
                    _webResponseWrapper = GetWebPageResponse();

                    // Unlike the other two probes, this one is not started with the analyzer's
                    // token.
                    tasks.Add(CheckHostResolution());
                    tasks.Add(CheckSiteRobotsDirectives());
                    tasks.Add(Custom404Page());

                    // Each probe catches its own exceptions, so this wait returns once all three
                    // finish; it ignores the analyzer's token. A probe cancelled before it starts
                    // leaves the results partial: Complete is raised with no results, so nothing
                    // is saved as complete and a resumed run fetches them again.
                    try
                    {
                        Task.WaitAll(tasks.ToArray(), CancellationToken.None);
                    }
                    catch (AggregateException)
                    {
                        Complete?.Invoke(null);
                        return;
                    }

                    // Set only on this path, so a null Complete argument and a true Complete flag
                    // never occur together.
                    _results.Complete = true;
                    Complete?.Invoke(_results);
                }, _cancellationToken);
        }

        public HttpRequestHttpWebResponseWrapper GetWebPageResponse()
        {
            return GetInternal(_uri);
        }

        /// <summary>
        /// Sends a request carrying a snapshot of the site's session cookies, using the
        /// given request configuration or the analyzer's own.
        /// </summary>
        private HttpRequestHttpWebResponseWrapper GetInternal(Uri uri, IWebRequesterConfig requestConfig = null) =>
            Get(uri, requestConfig ?? _config, SessionCookiesFor(uri));

        /// <summary>
        /// Which host forms resolve and where they end up: when every form
        /// lands on a single URL, the protocol of that URL is reported as the
        /// one the other redirects into.
        /// </summary>
        private Task CheckHostResolution() => Task.Run(() =>
        {
            try
            {
                var results = ResolveHosts(_uri, SessionCookiesFor(_uri));
                // Stored before the empty check, so an empty list is still recorded.
                _results.ResolvingUrls = results.Urls;

                if (!results.Urls.HasItems()) return;

                var uris = new List<string>();

                foreach (var hostResolutionResult in results.Urls)
                {
                    var uri = hostResolutionResult.Url;

                    // Only a redirect that ended in 200 replaces the form's own URL; other forms
                    // are compared by the URL they started from.
                    if (hostResolutionResult.RedirectedHttpStatus == 200)
                    {
                        uri = hostResolutionResult.RedirectedUrl;
                    }

                    // List.Contains compares strings ordinally and case-sensitively, so URLs
                    // differing only in case count as distinct.
                    if (!uris.Contains(uri))
                    {
                        uris.Add(uri);
                    }
                }

                // With two or more distinct landing URLs neither redirect flag is set, both
                // staying at their defaults.
                if (uris.Count == 1)
                {
                    // The ordinal comparison matches only a lowercase "https" prefix.
                    if (uris[0].StartsWith("https", StringComparison.Ordinal))
                    {
                        _results.HttpRedirectsToHttps = true;
                    }
                    else
                    {
                        _results.HttpsRedirectsToHttp = true;
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerInstance
                    .LokiLogger
                    .ForContext<WebsiteAnalyzer>()
                    .Error(ex, "Host resolution check failed for {Url}", _uri.AbsoluteUri);
            }
            finally
            {
                // Runs whether the check succeeded, returned early or threw.
                using (_sync.EnterScope())
                {
                    _processesComplete++;
                }
            }
        });

        private Task CheckSiteRobotsDirectives() => Task.Run(() =>
        {
            SendMessage("Checking Robots Access");

            try
            {

                // robots.txt is always read from the root of the start URL's scheme and authority,
                // whatever the start path.
                var url = UriHelper.TryCreate(string.Concat(_uri.Scheme, "://", _uri.Authority, "/robots.txt"));
                var status = GetInternal(url);

                // Each early return leaves every robots field at its default, and the finally
                // block still counts this probe as finished.
                if (string.IsNullOrEmpty(status.Content))
                {
                    return;
                }

                if (status.Exception != null)
                {
                    return;
                }

                if (status.StatusCode == HttpStatusCode.NotFound)
                {
                    // missing
                    return;
                }

                if (status.WebException != null)
                {
                    return;
                }

                if (string.IsNullOrEmpty(status.Content))
                {
                    // missing
                    return;
                }

                if (!status.StatusCode.IsOk())
                {
                    return;
                }

                // Example: "text/plain; charset=utf-8" gives false here, while "text/html" gives
                // true.
                _results.IsRobotsTxtNotPlainText = !IsMediaType(status.ContentType, "text/plain");

                _robotsDotText = new RobotsDotText(_uri, status.Content, status.Bytes);
                // status.Bytes holds the raw response, which keeps any byte-order mark for the
                // check.
                _results.RobotsTxtUtfBomFound = HasBom(status.Bytes);
                _results.RobotsTxt = status.Content;

                // is the start URL disallowed for all bots and for each major bot
                _results.AllBotsDisallowed = !_robotsDotText.IsUrlAllowed(_uri.AbsoluteUri, "*", out _);
                _results.GoogleBotDisallowed = !_robotsDotText.IsUrlAllowed(_uri.AbsoluteUri, "Googlebot", out _);
                _results.BingBotDisallowed = !_robotsDotText.IsUrlAllowed(_uri.AbsoluteUri, "Bingbot", out _);
                _results.YahooBotDisallowed = !_robotsDotText.IsUrlAllowed(_uri.AbsoluteUri, "Slurp", out _);
                _results.DuckDuckGoBotDisallowed = !_robotsDotText.IsUrlAllowed(_uri.AbsoluteUri, "DuckDuckBot", out _);
                _results.BaiduBotDisallowed = !_robotsDotText.IsUrlAllowed(_uri.AbsoluteUri, "Baiduspider", out _);
                _results.YandexBotDisallowed = !_robotsDotText.IsUrlAllowed(_uri.AbsoluteUri, "YandexBot", out _);

                // Local copy of the response fetched in Analyze before this task started.
                var webPageResponse = _webResponseWrapper;

                if (webPageResponse.StatusCode.IsOk() && !string.IsNullOrEmpty(webPageResponse.Content))
                {
                    var document = QueryableHtmlDocumentFactory.ToQueryableHtmlDocument(webPageResponse.Content.AsMemory(), null);

                    // Relative hrefs resolve against the site root, not the start page's own path,
                    // so "a.css" on /blog/ becomes /a.css.
                    var baseUri = UriHelper.TryCreate($"{_uri.Scheme}://{_uri.Authority}");

                    var cssLinkNodes = document.QuerySelectorAll("link[rel='stylesheet' i]");

                    for (var i = 0; i < cssLinkNodes.Length; i++)
                    {
                        var href = cssLinkNodes[i].GetAttribute("href");

                        if (!string.IsNullOrEmpty(href))
                        {
                            var uri = UriHelper.TryCreate(href, baseUri);

                            // Resources on other hosts are skipped, as this site's robots.txt does
                            // not govern them; the host compare ignores case.
                            if (uri != null && string.Equals(uri.Host, _uri.Host, StringComparison.OrdinalIgnoreCase))
                            {
                                // Stylesheets and scripts are judged against the Googlebot rules
                                // only.
                                bool isCssDisallowed = !_robotsDotText.IsUrlAllowed(uri.AbsoluteUri, "Googlebot", out _);

                                if (isCssDisallowed)
                                {
                                    _results.DisallowedStyleSheetExamples.Add(uri.AbsoluteUri);
                                    _results.StyleSheetsDisallowed = true;

                                    // Stops scanning after five examples; the results object is
                                    // new for this run, so the count starts at zero.
                                    if (_results.DisallowedStyleSheetExamples.Count == 5)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    var jsNodes = document.QuerySelectorAll("script[src]");

                    for (var i = 0; i < jsNodes.Length; i++)
                    {
                        var src = jsNodes[i].GetAttribute("src");

                        if (!string.IsNullOrEmpty(src))
                        {
                            var uri = UriHelper.TryCreate(src, baseUri);

                            if (uri != null && string.Equals(uri.Host, _uri.Host, StringComparison.OrdinalIgnoreCase))
                            {
                                bool isJsDisallowed = !_robotsDotText.IsUrlAllowed(uri.AbsoluteUri, "Googlebot", out _);

                                if (isJsDisallowed)
                                {
                                    _results.DisallowedJavaScriptExamples.Add(uri.AbsoluteUri);
                                    _results.JavaScriptDisallowed = true;

                                    // Same five-example cap as for stylesheets, tracked in its own
                                    // list.
                                    if (_results.DisallowedJavaScriptExamples.Count == 5)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // something went wrong, ignore issue
            }
            finally
            {
                using (_sync.EnterScope())
                {
                    _processesComplete++;
                }

                // Sent after the increment, so the counter already includes this probe when
                // handlers run.
                SendMessage("Finished Checking Robots Access");
            }

        }, _cancellationToken);

        private Task Custom404Page() => Task.Run(() =>
        {
            SendMessage("Checking Custom 404 Page");

            // Every probe request uses this override, built from the analyzer's config and its
            // HttpRequestMaxAutoRedirects value.
            var probeConfig = new RedirectOverrideRequestConfig(_config, false, _config.HttpRequestMaxAutoRedirects);

            // Seven paths of different kinds, so a site that serves some file types differently
            // from pages shows up in the per-probe statuses.
            var probes = new List<string>
            {
                "dalrotix_testing_page_not_found.html",
                "dalrotix_testing_page_not_found",
                "dalrotix_testing_folder_not_found/",
                "dalrotix_testing_image_not_found.jpg",
                "dalrotix_testing_css_not_found.css",
                "dalrotix_testing_text_not_found.txt",
                "dalrotix_testing_xml_not_found.xml",
            };

            try
            {
                for (int i = 0; i < probes.Count; i++)
                {
                    var probe = probes[i];

                    var result = new WebsiteAnalyzerNotFoundResult();
                    // Added before the request, so a probe whose request throws still leaves an
                    // entry holding only its default status.
                    _results.NotFoundResults.Add(result);

                    // Probes sit at the site root regardless of the start URL's path.
                    result.Url = $"{_uri.Scheme}://{_uri.Authority}/{probe}";
                    var url = UriHelper.TryCreate(result.Url);

                    // An exception here ends the loop, so later probes get no entries at all.
                    var status = GetInternal(url, probeConfig);

                    result.HttpStatus = (int)status.StatusCode;

                    if (result.HttpStatus == 404)
                    {
                        // Set when any probe returns 404, while the custom-page flag below is
                        // overwritten by each 404 probe, so the last one decides.
                        _results.NotFoundReturns404 = true;
                        _results.NotFoundReturnsCustom404 = IsCustom404(status.Content);
                    }

                    // pace consecutive probes
                    Thread.Sleep(NotFoundProbeDelay);
                }
            }
            catch
            {
                // something went wrong, can probs be ignored for now
            }
            finally
            {
                // Counted whether all probes ran or the loop stopped early.
                using (_sync.EnterScope())
                {
                    _processesComplete++;
                }

                SendMessage("Finished Checking Custom 404 Page");
            }

        }, _cancellationToken);

        /// <summary>
        /// Case-insensitive media-type equality against the Content-Type header's type
        /// component, with parameters (charset and friends) stripped.
        /// </summary>
        private static bool IsMediaType(string contentType, string mediaType)
        {
            // Null or empty header means no match, as does a header carrying only parameters.
            if (string.IsNullOrEmpty(contentType))
            {
                return false;
            }

            // Everything from the first semicolon on is dropped, then whitespace trimmed, so "
            // text/plain ;charset=x" compares as "text/plain".
            int parameterStart = contentType.IndexOf(';');

            return (parameterStart < 0 ? contentType : contentType.Substring(0, parameterStart))
                .Trim()
                .AsSpan()
                .Equals(mediaType.AsSpan(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A 404 page counts as custom when it links a stylesheet or carries any links;
        /// an empty page, or one with neither, does not.
        /// </summary>
        private static bool IsCustom404(string html)
        {
            // Null, empty or whitespace-only bodies are reported as not custom without parsing.
            if (html.IsNullOrWhiteSpace())
            {
                return false;
            }

            var document = QueryableHtmlDocumentFactory.ToQueryableHtmlDocument(html.AsMemory(), null);

            // A single stylesheet link or a single anchor with an href is enough to count the page
            // as custom.
            if (document.QuerySelectorAll("link[rel='stylesheet' i]").Length == 0 &&
                document.QuerySelectorAll("a[href]").Length == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Detects a byte-order mark at the start of a robots.txt document:
        /// UTF-8, UTF-16 (BE and LE), UTF-32 (BE and LE), or UTF-7.
        /// </summary>
        internal static bool HasBom(Stream stream)
        {
            // Needs at least five bytes in total even though no listed mark is longer than four,
            // so shorter documents report false.
            if (stream == null || stream.Length < 5)
            {
                return false;
            }

            var headers = new byte[5];

            // Reads from the stream's current position and advances it by five bytes, so a caller
            // rereading the stream must rewind first.
            stream.ReadExactly(headers, 0, 5);

            return HasBom(headers);
        }

        /// <summary>
        /// Byte-array form of <see cref="HasBom(Stream)"/>.
        /// </summary>
        internal static bool HasBom(byte[] buffer)
        {
            // Same five-byte minimum as the stream form; a three-byte body holding only a UTF-8
            // mark returns false.
            if (buffer == null || buffer.Length < 5)
            {
                return false;
            }

            // UTF-8
            if (buffer[0] == 0xef && buffer[1] == 0xbb && buffer[2] == 0xbf)
            {
                return true;
            }

            // UTF-16 (BE / LE)
            if ((buffer[0] == 0xfe && buffer[1] == 0xff) ||
                (buffer[0] == 0xff && buffer[1] == 0xfe))
            {
                return true;
            }

            // UTF-32 (BE / LE)
            if ((buffer[0] == 0x00 && buffer[1] == 0x00 && buffer[2] == 0xfe && buffer[3] == 0xff) || 
                (buffer[0] == 0xff && buffer[1] == 0xfe && buffer[2] == 0x00 && buffer[3] == 0x00))
            {
                return true;
            }

            // UTF-7
            if (buffer[0] == 0x2b && buffer[1] == 0x2f && buffer[2] == 0x76)
            {
                return true;
            }

            return false;
        }
    }
}
