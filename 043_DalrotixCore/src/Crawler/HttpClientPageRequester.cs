/*
 * Fetches pages for a crawler through HttpClient instances supplied by an HttpRequestBuilder, and
 * fills a CrawledPage taken from a shared object pool with timing, the wrapped response,
 * downloaded content, cookies and any error. Each request method maps the PageToCrawl onto the
 * pooled page, runs the asynchronous send on the thread pool with Task.Run, and blocks the caller
 * with Wait until the task ends or a timeout fires. Timeouts are layered: the SendAsync token is
 * the configured timeout plus a small offset, and the outer waits in MakeRequest and the HEAD path
 * add a larger one, so the inner send normally gives up first. Request failures are recorded on
 * the page by HandleException as an Exception and WebException pair instead of being thrown, so
 * callers inspect the returned page. Status checks either send a plain GET or try HEAD first and
 * fall back to a fresh GET on 403, 405 or no response.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using Dalrotix.Common.Logging;
using Dalrotix.Core.Http;
using Dalrotix.Core.Html;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Utilities;
using System.Diagnostics;
using Serilog.Events;
using Dalrotix.Core.ObjectPooling;

namespace Dalrotix.Core.Crawler
{
    /// <summary>
    /// Temporary class being developed to replace retired WebRequester class. Uses HttpRequestBuilder which wraps HttpClient
    /// to fulfill old crawler API contract. 
    /// </summary>
    public sealed class HttpClientPageRequester : IPageRequester
    {
        #region Private Constants

        /// <summary>
        /// Timeout offsets for different request types
        /// </summary>
        private static class TimeoutOffsets
        {
            /// <summary>
            /// Seconds added to HttpRequestTimeoutInSeconds for the token passed to SendAsync; with
            /// a configured 30 the send is cancelled after 32 seconds.
            /// </summary>
            public const int HttpClientOffset = 2;
            /// <summary>
            /// Seconds added for the outer Wait in MakeRequest and in GetCancellationTokenTimeout;
            /// 30 gives 35 seconds. Being larger than HttpClientOffset, the send's own token
            /// normally fires first and is recorded as an "HTTP Request" timeout.
            /// </summary>
            public const int TaskOffset = 5;
            /// <summary>
            /// Seconds added for the outer wait of the HEAD status path; 30 gives 33 seconds, which
            /// also has to cover any GET fallback run inside that task.
            /// </summary>
            public const int StatusRequestOffset = 3;
            /// <summary>
            /// Seconds added for the SendAsync token of the GET fallback after HEAD; 30 gives 31
            /// seconds.
            /// </summary>
            public const int GetStatusRequestOffset = 1;
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// All logging in this class goes through this logger, tagged with this type as its source
        /// context.
        /// </summary>
        private readonly Serilog.ILogger _logger;
        private readonly IWebsiteAuditorConfiguration _config;
        private readonly IWebContentExtractor _extractor;
        /// <summary>
        /// Builds each HttpRequestMessage and exposes two clients: InternalUrlHttpClientClient,
        /// used by MakeRequest, and ExternalUrlHttpClient, used by the status requests. Close
        /// disposes it.
        /// </summary>
        private readonly HttpRequestBuilder _httpClientRequestBuilder;

        // Concurrency tracking
        private int _activeInternalRequests;
        /// <summary>
        /// Both counters are changed only through Interlocked, raised at the start of MakeRequest
        /// and lowered in its finally block.
        /// </summary>
        private int _activeExternalRequests;

        #endregion

        #region Constructors

        /// <summary>
        /// Passes a null extractor, so the main constructor builds the default WebContentExtractor.
        /// </summary>
        public HttpClientPageRequester(Serilog.ILogger logger, IWebsiteAuditorConfiguration config, CancellationTokenSource cancellationTokenSource)
            : this(logger, config, null, cancellationTokenSource) { }

        public HttpClientPageRequester(Serilog.ILogger logger, IWebsiteAuditorConfiguration config, IWebContentExtractor? contentExtractor, CancellationTokenSource cancellationTokenSource)
            : this(logger, config, contentExtractor, cancellationTokenSource, null) { }

        /// <summary>
        /// A null credentialScope falls back to CrawlCredentialScope.ForAudit, and a null
        /// contentExtractor to a WebContentExtractor built from the configuration.
        /// </summary>
        public HttpClientPageRequester(
            Serilog.ILogger logger,
            IWebsiteAuditorConfiguration config,
            IWebContentExtractor? contentExtractor,
            CancellationTokenSource cancellationTokenSource,
            CrawlCredentialScope? credentialScope)
        {
            // Checks config before any field is set, so a null config throws ArgumentNullException
            // and nothing else runs.
            _ =  config ?? throw new ArgumentNullException(nameof(config));

            // Has to be assigned before the next two lines, since both the default credential
            // scope and the default extractor receive _logger.
            _logger = logger.ForContext(GetType());
            _config = config;
            _httpClientRequestBuilder = new HttpRequestBuilder(config, credentialScope ?? CrawlCredentialScope.ForAudit(config, _logger));
            // The default extractor gets HTML parser options and a repeated-event log, both
            // derived from config.
            _extractor = contentExtractor ?? new WebContentExtractor(_logger, PageHtmlDocuments.GetHtmlParserOptions(config), RepeatedEventLog.For(config));
        }

        #endregion

        #region IPageRequester Implementation

        /// <summary>
        /// Makes an HTTP request for the specified page.
        /// </summary>
        public CrawledPage MakeRequest(
            PageToCrawl pageToCrawl,
            WebsiteAuditCrawl websiteAuditCrawl,
            Serilog.ILogger logger,
            string? acceptedLanguage = null,
            bool enablePerformance = false)
        {
            // Passes a predicate that always returns true, so content is downloaded for every page
            // whose status passes the check in the main overload.
            return MakeRequest(pageToCrawl, websiteAuditCrawl, logger, _ => true, acceptedLanguage, enablePerformance);
        }

        /// <summary>
        /// Tracks the number of active internal and external requests
        /// </summary>
        private void IncrementActiveRequests(bool isInternal)
        {
            // Interlocked keeps the counts right when several threads call MakeRequest on the same
            // instance.
            if (isInternal)
                Interlocked.Increment(ref _activeInternalRequests);
            else
                Interlocked.Increment(ref _activeExternalRequests);
        }

        private void DecrementActiveRequests(bool isInternal)
        {
            if (isInternal)
                Interlocked.Decrement(ref _activeInternalRequests);
            else
                Interlocked.Decrement(ref _activeExternalRequests);
        }

        /// <summary>
        /// Consolidated exception handling with consistent logging and exception mapping
        /// </summary>
        private void HandleException(CrawledPage? crawledPage, Exception exception, string context)
        {
            // Turns an exception into the Exception and WebException pair on the page and never
            // rethrows. With a null page it only logs. The context text is built into the
            // messages, so "HTTP Request" gives "HTTP Request timeout occurred".
            switch (exception)
            {
                // TaskCanceledException derives from OperationCanceledException, so an expired
                // HttpClient token lands in this case and both fields record a timeout.
                case ObjectDisposedException or OperationCanceledException:
                    _logger.Debug("{Operation} timeout occurred for URL {Url}", context, crawledPage?.Uri);
                    if (crawledPage != null)
                        crawledPage.Exception = new HttpRequestException($"{context} timeout occurred", exception);
                    if (crawledPage != null)
                        crawledPage.WebException = new WebException($"{context} timeout occurred", exception);
                    break;

                // GetBaseException returns the innermost exception, so if the HttpRequestException
                // wraps a SocketException, the SocketException is what gets stored.
                case HttpRequestException httpEx:
                    _logger.Debug(httpEx, "HTTP request exception in {Operation} for URL {Url}", context, crawledPage?.Uri);
                    if (crawledPage != null)
                        crawledPage.Exception = httpEx.GetBaseException();

                    // An inner WebException is copied to the page; when its status is
                    // RequestCanceled, both fields are then replaced with a generic "Connection
                    // Timeout" pair whose status is Timeout.
                    if (httpEx.InnerException is WebException innerWebEx)
                    {
                        crawledPage.WebException = innerWebEx;

                        if (innerWebEx.Status == WebExceptionStatus.RequestCanceled)
                        {
                            // Handle connection timeout specially
                            _logger.Debug("Connection timeout detected for URL {Url}", crawledPage?.Uri);
                            if (crawledPage != null)
                                crawledPage.Exception = new Exception("Connection Timeout");
                            if (crawledPage != null)
                                crawledPage.WebException = new WebException("Connection Timeout", WebExceptionStatus.Timeout);
                        }
                    }
                    break;

                // A bare WebException keeps its own status on the page, with its innermost
                // exception as Exception.
                case WebException webEx:
                    _logger.Debug(webEx, "Web exception in {Operation} for URL {Url}: {Status}", context, crawledPage?.Uri, webEx.Status);
                    if (crawledPage != null)
                        crawledPage.Exception = webEx.GetBaseException();
                    if (crawledPage != null)
                        crawledPage.WebException = webEx;
                    break;

                // Errors the remote site can cause (network, TLS, bad data) are logged at Debug
                // and anything else at Warning. Both are stored wrapped with the context name.
                default:
                    _logger.Write(IsWebsiteFailure(exception) ? LogEventLevel.Debug : LogEventLevel.Warning, exception, "Unknown error in {Operation} for URL {Url}", context, crawledPage?.Uri);
                    if (crawledPage != null)
                        crawledPage.Exception = new HttpRequestException($"Unknown error occurred in {context}", exception);
                    if (crawledPage != null)
                        crawledPage.WebException = new WebException($"Error occurred in {context}", exception);
                    break;
            }
        }

        /// <summary>
        /// Type patterns also match subclasses, so any exception derived from IOException, such as
        /// one from a broken stream, counts here.
        /// </summary>
        private static bool IsWebsiteFailure(Exception exception) =>
            exception is IOException or SocketException or AuthenticationException or InvalidDataException;

        /// <summary>
        /// Centralized cookie handling logic
        /// </summary>
        private void HandleCookiesIfNeeded(CrawledPage crawledPage)
        {
            // Cookies are stored only when all three conditions hold: the page is internal, the
            // response content type contains "html", and EnableCookies is set.
            if (crawledPage.IsInternal &&
                IsHtmlContent(crawledPage.HttpWebResponse?.ContentType) &&
                _config.EnableCookies)
            {
                CookieJar.AddCookies(crawledPage.HttpWebResponse);
            }
        }

        /// <summary>
        /// Case-insensitive substring test, so "text/html; charset=utf-8" and
        /// "application/xhtml+xml" both match. A null content type gives false.
        /// </summary>
        private static bool IsHtmlContent(string? contentType) =>
            contentType?.Contains("html", StringComparison.OrdinalIgnoreCase) ?? false;

        /// <summary>
        /// Makes an HTTP request for the specified page with configurable content download.
        /// </summary>
        public CrawledPage MakeRequest(
            PageToCrawl pageToCrawl,
            WebsiteAuditCrawl websiteAuditCrawl,
            Serilog.ILogger logger,
            Func<CrawledPage, bool> shouldDownloadContent,
            string? acceptedLanguage = null,
            bool enablePerformance = false)
        {
            // Measures the whole call, including pool access and the blocking wait. The stopwatch
            // inside the task measures only the send and what follows it.
            var stopwatch = Stopwatch.StartNew();

            // Get CrawledPage from pool and map PageToCrawl data
            var crawledPage = ObjectPoolRegistry.CrawledPagePool!.Get();
            CrawledPageMapper.MapToCrawledPage(pageToCrawl, crawledPage);

            // This token bounds both the start of Task.Run and the blocking Wait. When it fires,
            // Wait throws OperationCanceledException, which the catch below records as a "Page
            // Request" timeout. The catch waits for the inner task to finish before recording it,
            // so the task no longer writes to crawledPage afterwards.
            using var cancellationTokenSource = new CancellationTokenSource(
                TimeSpan.FromSeconds(_config.HttpRequestTimeoutInSeconds + TimeoutOffsets.TaskOffset));

            // Declared outside the lambda so the outer finally can dispose whatever the task
            // assigned to them.
            HttpRequestMessage? request = null;
            HttpResponseMessage? response = null;
            Task? requestTask = null;

            // Raised before the try, so the decrement in finally balances it on every path.
            IncrementActiveRequests(pageToCrawl.IsInternal);

            try
            {
                // Task.Run lets this synchronous method drive the async send. If the outer token
                // has already fired before the task starts, the task is cancelled and Wait throws.
                requestTask = Task.Run(async () =>
                        {
                            // This local shadows the outer stopwatch and stays null until just
                            // before SendAsync, which tells the finally block whether the send
                            // began.
                            ValueStopwatch? stopwatch = null;
                            // With a configured 30 seconds this token fires at 32, three seconds
                            // before the outer wait.
                            using var httpClientTokenSource = new CancellationTokenSource(
                                TimeSpan.FromSeconds(_config.HttpRequestTimeoutInSeconds + TimeoutOffsets.HttpClientOffset));
                            // Disposing the response when this token fires also ends a slow body read.
                            using var responseRegistration = httpClientTokenSource.Token.Register(() => DisposeHttpResponse(response));

                            try
                            {
                                // The accepted language and the page's internal flag are passed to
                                // the builder; the other arguments are fixed for page requests.
                                request = _httpClientRequestBuilder.BuildRequestObject(
                                    crawledPage.Uri, null, null, acceptedLanguage, false, crawledPage.IsInternal);

                                // Only the start is read from the wall clock. RequestCompleted is
                                // derived by adding the measured elapsed time, so the pair stays
                                // consistent even if the system clock shifts.
                                crawledPage.RequestStarted = DateTime.UtcNow;
                                stopwatch = ValueStopwatch.StartNew();
                                // ResponseHeadersRead makes SendAsync return once headers arrive.
                                // The body is read later by the extractor, still within this
                                // token's window through the registration above.
                                response = await _httpClientRequestBuilder.InternalUrlHttpClientClient
                                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, httpClientTokenSource.Token)
                                    .ConfigureAwait(true);

                            }
                            catch (Exception ex)
                            {
                                // On failure response stays null, so the finally block only sets
                                // timing and skips all response handling.
                                HandleException(crawledPage, ex, "HTTP Request");
                            }
                            finally
                            {
                                try
                                {
                                    // If building the request threw, the stopwatch was never
                                    // started and elapsed is 0, making RequestCompleted equal to
                                    // RequestStarted.
                                    var elapsed = stopwatch == null ? 0 : stopwatch.Value.GetElapsedTime().TotalMilliseconds;
                                    crawledPage.RequestCompleted = crawledPage.RequestStarted.AddMilliseconds(elapsed);

                                    // Slow requests over 3000 ms are logged at Information. For
                                    // example, a send taking 3200 ms is logged, and one taking
                                    // 2900 ms is not.
                                    if (elapsed > 3000)
                                    {
                                        _logger.Information("HTTP client page request task took {ElapsedMs}ms for {Url}", elapsed, pageToCrawl.Url);
                                    }

                                    // Wrap the HttpResponseMessage to maintain compatibility
                                    if (response != null)
                                    {
                                        // The wrapper is set for any status code, so callers can
                                        // read non-success statuses even when no content is
                                        // downloaded.
                                        crawledPage.HttpWebResponse = new HttpClientResponseWrapper(response);

                                        // Content download and cookie handling happen only when
                                        // IsOk accepts the status, given the
                                        // CollectHttpResponseDataWhenExceptionThrown setting.
                                        // Otherwise CrawlDecision is left as the mapping set it.
                                        if (response.StatusCode.IsOk(_config.CollectHttpResponseDataWhenExceptionThrown))
                                        {
                                            // The predicate runs after HttpWebResponse is set, so
                                            // it can decide from the response headers and status.
                                            crawledPage.CrawlDecision = shouldDownloadContent(crawledPage);

                                            if (crawledPage.CrawlDecision)
                                            {
                                                try
                                                {
                                                    // Reads the body through the extractor. A failure is
                                                    // recorded as "Content Extraction" and does not stop
                                                    // the cookie step below.
                                                    crawledPage.Data = await _extractor.GetContent(response).ConfigureAwait(true); //Content processing
                                                }
                                                catch (Exception ex)
                                                {
                                                    HandleException(crawledPage, ex, "Content Extraction");
                                                }
                                            }
                                            // Runs whether or not content was downloaded, as long
                                            // as the status passed the check.
                                            HandleCookiesIfNeeded(crawledPage);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Catches failures in wrapping, the predicate or cookie
                                    // handling, so they are recorded instead of escaping the task.
                                    HandleException(crawledPage, ex, "HTTP Response");
                                }
                            }
                      }, cancellationTokenSource.Token);
                // With a configured 30 seconds the wait gives up at 35. Since the task records its
                // own errors, the wait normally ends either when the task completes or when this
                // token fires.
                requestTask.Wait(cancellationTokenSource.Token);
            }
            catch (Exception ex)
            {
                // The inner task is allowed to finish first, so it no longer writes to the page.
                try { requestTask?.Wait(); } catch (AggregateException) { }
                // Runs after the inner task has ended, so a "Page Request" timeout overwrites
                // whatever the task recorded on the page.
                HandleException(crawledPage, ex, "Page Request");
            }
            finally
            {
                // Balances the increment made before the try, on success, timeout and error alike.
                DecrementActiveRequests(pageToCrawl.IsInternal);
                // The inner task has finished by now, so this disposes the request and response
                // it assigned.
                DisposeHttpRequest(request);
                // Both helpers ignore null and swallow disposal errors, so a failed or
                // never-started request is handled the same way.
                DisposeHttpResponse(response);

                // This total includes the wait, so a slow call can log both this message and the
                // task's own slow-request message.
                var elapsed = stopwatch.Elapsed.TotalMilliseconds;
                if (elapsed > 3000)
                {
                    _logger.Information("HTTP client page request took {ElapsedMs}ms for {Url}", elapsed, pageToCrawl.Url);
                }
            }
            // The page is returned on every path; success or failure is read from its Exception,
            // WebException and HttpWebResponse.
            return crawledPage;
        }

        public CrawledPage MakeHttpStatusRequest(
            PageToCrawl pageToCrawl,
            Serilog.ILogger logger,
            bool head = false)
        {
            // head selects HEAD with a GET fallback; otherwise a single GET status request is
            // sent.
            return head ? MakeHeadHttpStatusRequest(pageToCrawl) : MakeGetHttpStatusRequest(pageToCrawl);
        }
        /// <summary>
        /// Uses ExternalUrlHttpClient and sends no accepted language. The outer wait is the timeout
        /// plus 3 seconds, and the send token is the timeout plus 2.
        /// </summary>
        private CrawledPage MakeHeadHttpStatusRequest(PageToCrawl pageToCrawl)
        {
            // Get CrawledPage from pool and map PageToCrawl data
            var crawledPage = ObjectPoolRegistry.CrawledPagePool!.Get();
            CrawledPageMapper.MapToCrawledPage(pageToCrawl, crawledPage);

            using var cancellationTokenSource = new CancellationTokenSource(
                TimeSpan.FromSeconds(_config.HttpRequestTimeoutInSeconds + TimeoutOffsets.StatusRequestOffset));

            try
            {
            // The whole HEAD attempt, including any GET fallback started in its finally block,
            // runs inside this one task and counts against the same outer wait.
            Task.Run(async () =>
                    {
                        HttpRequestMessage? request = null;
                        HttpResponseMessage? response = null;
                        ValueStopwatch? stopwatch = null;

                        using var httpClientTokenSource = new CancellationTokenSource(
                            TimeSpan.FromSeconds(_config.HttpRequestTimeoutInSeconds + TimeoutOffsets.HttpClientOffset));

                        try
                        {
                            request = _httpClientRequestBuilder.BuildRequestObject(
                                crawledPage.Uri, null, null, null, false, crawledPage.IsInternal);

                            // Use HEAD method for efficiency
                            request.Method = HttpMethod.Head;

                            crawledPage.RequestStarted = DateTime.UtcNow;
                            stopwatch = ValueStopwatch.StartNew();

                            // Only headers are awaited; HEAD responses carry no body anyway.
                            response = await _httpClientRequestBuilder.ExternalUrlHttpClient
                                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, httpClientTokenSource.Token)
                                .ConfigureAwait(true);
                        }
                        catch (Exception ex)
                        {
                            HandleException(crawledPage, ex, "HEAD Request");
                        }
                        finally
                        {
                            // Stays equal to RequestStarted when the request could not be built.
                            crawledPage.RequestCompleted = crawledPage.RequestStarted.AddMilliseconds(stopwatch == null ? 0 : stopwatch.Value.GetElapsedTime().TotalMilliseconds);

                            // On 403 or 405, or when the send produced no response, the captured
                            // crawledPage is replaced by a page from a separate GET, so the HEAD
                            // page's error details are not what the caller sees.
                            if (response != null)
                            {
                                // Fall back to GET on 403 Forbidden or 405 Method Not Allowed responses
                                if (response.StatusCode == HttpStatusCode.Forbidden || response.StatusCode == HttpStatusCode.MethodNotAllowed)
                                {
                                    // The fallback takes its own pooled page and uses the shorter
                                    // GET token of the timeout plus 1 second. With 30 configured,
                                    // up to 32 seconds of HEAD and 31 of GET compete with a
                                    // 33-second outer wait.
                                    crawledPage = MakeHttpStatusRequestWithGet(pageToCrawl);
                                }
                                else
                                {
                                    // Wrap the HttpResponseMessage to maintain compatibility
                                    crawledPage.HttpWebResponse = new HttpClientResponseWrapper(response);
                                }

                                // Applies to whichever page is current after the status check, the
                                // HEAD page or the GET fallback page.
                                HandleCookiesIfNeeded(crawledPage);
                            }
                            else
                            {
                                // Fallback to GET request on HEAD failure
                                crawledPage = MakeHttpStatusRequestWithGet(pageToCrawl);
                            }

                            // Manage resources
                            DisposeHttpRequest(request);
                            // Disposes only the HEAD request and response; the fallback disposes
                            // its own in MakeHttpStatusRequestWithGet.
                            DisposeHttpResponse(response);
                        }
                   } , cancellationTokenSource.Token)
                .Wait(cancellationTokenSource.Token);
            }
            catch (Exception ex)
            {
                // An outer timeout or a task fault is recorded on the captured page, which may
                // already be the GET fallback page.
                HandleException(crawledPage, ex, "HEAD Status Request");
            }

            return crawledPage;
        }

        /// <summary>
        /// Has no outer timeout; Wait blocks until the task ends, bounded by the SendAsync token of
        /// the timeout plus 2 seconds (32 for a configured 30).
        /// </summary>
        private CrawledPage MakeGetHttpStatusRequest(PageToCrawl pageToCrawl)
        {
            // Get CrawledPage from pool and map PageToCrawl data
            var crawledPage = ObjectPoolRegistry.CrawledPagePool!.Get();
            CrawledPageMapper.MapToCrawledPage(pageToCrawl, crawledPage);

            Task.Run(async () =>
            {
                HttpRequestMessage? request = null;
                HttpResponseMessage? response = null;
                ValueStopwatch? stopwatch = null;

                // Created inside the task, so the countdown starts when the task begins running,
                // not when the method is called.
                using var cancellationTokenSource = new CancellationTokenSource(
                            TimeSpan.FromSeconds(_config.HttpRequestTimeoutInSeconds + TimeoutOffsets.HttpClientOffset));

                // Set up cancellation token with timeout
                var cancellationToken = cancellationTokenSource.Token;

                try
                {
                    request = _httpClientRequestBuilder.BuildRequestObject(
                        crawledPage.Uri, null, null, null, false, crawledPage.IsInternal);

                    // Forces GET regardless of the method the builder set.
                    request.Method = HttpMethod.Get;

                    crawledPage.RequestStarted = DateTime.UtcNow;

                    stopwatch = ValueStopwatch.StartNew();

                    // Headers only; the body is never read on this path.
                    response = await _httpClientRequestBuilder.ExternalUrlHttpClient.SendAsync(
                        request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    // Recording the exception here also suppresses the "No response" debug message
                    // in the finally block.
                    HandleException(crawledPage, ex, "GET Status Request");
                }
                finally
                {
                    crawledPage.RequestCompleted = crawledPage.RequestStarted.AddMilliseconds(stopwatch == null ? 0 : stopwatch.Value.GetElapsedTime().TotalMilliseconds);

                    if (response != null)
                    {
                        // Wrap the HttpResponseMessage to maintain compatibility
                        crawledPage.HttpWebResponse = new HttpClientResponseWrapper(response);

                        HandleCookiesIfNeeded(crawledPage);
                    }
                    else if (crawledPage.Exception == null)
                    {
                        // Only log if we didn't already handle an exception
                        _logger.Debug("No response received for URL {Url}", crawledPage.Uri);
                    }

                    // Disposed after the wrapper has been assigned to the page.
                    DisposeHttpRequest(request);
                    DisposeHttpResponse(response);
                }
            }).Wait();

            // Returned after the task has fully ended, since the unbounded Wait above does not
            // return earlier.
            return crawledPage;
        }

        /// <summary>
        /// Same flow as MakeGetHttpStatusRequest, but with a send token of the timeout plus 1
        /// second and its own context label for errors.
        /// </summary>
        private CrawledPage MakeHttpStatusRequestWithGet(PageToCrawl pageToCrawl)
        {
            // Get CrawledPage from pool and map PageToCrawl data
            var crawledPage = ObjectPoolRegistry.CrawledPagePool!.Get();
            CrawledPageMapper.MapToCrawledPage(pageToCrawl, crawledPage);

            Task.Run(async () =>
            {
                HttpRequestMessage? request = null;
                HttpResponseMessage? response = null;
                ValueStopwatch? stopwatch = null;

                try
                {
                    // Scoped to the try block, so the token source is disposed as soon as the send
                    // completes or throws, before the finally block runs.
                    using var cancellationTokenSource = new CancellationTokenSource(
                           TimeSpan.FromSeconds(_config.HttpRequestTimeoutInSeconds + TimeoutOffsets.GetStatusRequestOffset));

                    // Set up cancellation token with timeout
                    var cancellationToken = cancellationTokenSource.Token;

                    // Only the page's URI and internal flag vary; the other builder arguments are
                    // the same as in the other status requests.
                    request = _httpClientRequestBuilder.BuildRequestObject(
                    crawledPage.Uri, null, null, null, false, crawledPage.IsInternal);

                    request.Method = HttpMethod.Get;

                    crawledPage.RequestStarted = DateTime.UtcNow;
                    stopwatch = ValueStopwatch.StartNew();

                    response = await _httpClientRequestBuilder.ExternalUrlHttpClient.SendAsync(
                       request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    // Errors land on the fresh page created by this method, not on the HEAD page
                    // that triggered the fallback.
                    HandleException(crawledPage, ex, "GET Status Request with GET");
                }
                finally
                {
                    crawledPage.RequestCompleted = crawledPage.RequestStarted.AddMilliseconds(stopwatch == null ? 0 : stopwatch.Value.GetElapsedTime().TotalMilliseconds);

                    if (response != null)
                    {
                        // Wrap the HttpResponseMessage to maintain compatibility
                        crawledPage.HttpWebResponse = new HttpClientResponseWrapper(response);

                        HandleCookiesIfNeeded(crawledPage);
                    }
                    else
                    {
                        // Unlike the plain GET path, this logs even when an exception was already
                        // recorded.
                        _logger.Debug("No response received for URL {Url}", crawledPage.Uri);
                    }

                    DisposeHttpRequest(request);
                    DisposeHttpResponse(response);
                }
            }).Wait();
            // The caller in the HEAD path uses this page in place of its own.
            return crawledPage;
        }

        #endregion

        #region Additional Methods

        /// <summary>
        /// Makes a resource request (typically for images, CSS, JS files).
        /// </summary>
        public CrawledPage MakeResourceRequest(PageToCrawl pageToCrawl, Serilog.ILogger logger)
        {
            // Resource requests pass no WebsiteAuditCrawl and no accepted language, and they
            // always download content whose status passes the check.
            return MakeRequest(pageToCrawl, null, logger, _ => true);
        }

        /// <summary>
        /// Makes a resource request with custom content download logic.
        /// </summary>
        public CrawledPage MakeResourceRequest(
            PageToCrawl pageToCrawl,
            Serilog.ILogger logger,
            Func<CrawledPage, bool> shouldDownloadContent)
        {
            // Same as above, but the caller's predicate decides whether the body is read.
            return MakeRequest(pageToCrawl, null, logger, shouldDownloadContent);
        }

        /// <summary>
        /// Closes the HTTP client resources.
        /// </summary>
        public void Close()
        {
            try
            {
                // Disposes the builder and the clients it exposes.
                _httpClientRequestBuilder?.Dispose();
            }
            catch (Exception ex)
            {
                // A failure while closing is logged as a warning and swallowed, so Close does not
                // throw.
                _logger?.Warning(ex, "Error occurred while closing HttpClientRequestBuilder");
            }
        }

        /// <summary>
        /// Cancels current requests and closes resources.
        /// </summary>
        public void Cancel()
        {

            // Delegates entirely to Close; there is no separate token here for stopping requests
            // already in flight.
            Close();
        }

        /// <summary>
        /// Gets the cancellation token timeout based on the configuration.
        /// </summary>
        public static int GetCancellationTokenTimeout(IWebsiteAuditorConfiguration config)
        {
            // Returns the outer wait of MakeRequest in milliseconds; a configured 30 seconds gives
            // (30 + 5) × 1000 = 35000.
            return (config.HttpRequestTimeoutInSeconds + TimeoutOffsets.TaskOffset) * 1000;
        }

        /// <summary>
        /// Safely disposes of an HTTP response with proper exception handling.
        /// </summary>
        /// <param name="response">The HTTP response to dispose.</param>
        private static void DisposeHttpResponse(HttpResponseMessage? response)
        {
            try
            {
                // Ignores a null response. Any error from Dispose is dropped by the empty catch
                // below.
                response?.Dispose();
            }
            catch
            {
                // Ignore disposal exceptions to prevent masking original exceptions
                // This is safe because disposal failures shouldn't affect crawl results
            }
        }

        /// <summary>
        /// Safely disposes of an HTTP request with proper exception handling.
        /// </summary>
        /// <param name="request">The HTTP request to dispose.</param>
        private static void DisposeHttpRequest(HttpRequestMessage? request)
        {
            try
            {
                // Ignores a null request, which happens when building the request threw before
                // assignment.
                request?.Dispose();
            }
            catch
            {
                // Ignore disposal exceptions to prevent masking original exceptions
                // This is safe because disposal failures shouldn't affect crawl results
            }
        }

        #endregion
    }
}
