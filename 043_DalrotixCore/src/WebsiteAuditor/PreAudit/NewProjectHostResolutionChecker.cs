/*
 * Decides whether a URL entered for a new project can be loaded. It loads the URL in a
 * single-process headless Chrome pool, follows redirects hop by hop, and reports an outcome with
 * status, landing URL, page text, firewall signs and a screenshot. CheckResolutionStatus rejects
 * bad URLs and builds the request configuration, then starts Chrome through StartChrome. It runs
 * each hop through ResolveFailure and hands the last non-redirect response to BuildResult. A
 * static field shared by every instance remembers a Chrome start-up that was given up on, so later
 * checks can fail fast while Chrome is still downloading. The check returns a result object in
 * every case rather than throwing: timeouts, cancellation and unexpected errors are all turned
 * into outcomes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Dalrotix.Configuration;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Cdn;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Crawler.DecisionMakers;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.PreAudit.Models;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.WebsiteAuditor.Licensing;

namespace Dalrotix.Core.WebsiteAuditor.PreAudit;

/// <summary>
/// Each public check returns a NewProjectHostResolutionResult. Failures are reported through
/// Outcome and HttpDescription, with HttpStatus set to 0.
/// </summary>
public sealed class NewProjectHostResolutionChecker
{
    /// <summary>
    /// The hop loop makes up to MaxRedirectHops + 1 requests, so at most 10 redirects are followed
    /// before the check gives up.
    /// </summary>
    public const int MaxRedirectHops = 10;

    /// <summary>
    /// How long the whole check may take before it is abandoned.
    /// </summary>
    public const int OverallTimeoutSeconds = 120;

    /// <summary>
    /// How long to wait for Chrome to start before giving up on the check.
    /// </summary>
    public const int ChromeStartTimeoutSeconds = 90;

    /// <summary>
    /// Any device type other than this one, compared case-insensitively, is treated as "desktop".
    /// </summary>
    public const string MobileDeviceType = "mobile";

    /// <summary>
    /// How often to check whether Chrome has started. Kept short so the common case of
    /// Chrome starting quickly is not held up waiting on a fixed interval.
    /// </summary>
    private static readonly TimeSpan ChromeStartPollInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// The last Chrome start-up a check gave up waiting on. While it is still running and Chrome
    /// is downloading, further checks fail fast instead of queueing another start-up behind it.
    /// </summary>
    private static Task _abandonedChromeStart;

    private readonly ILogger _logger;
    private readonly IWebRequesterConfig _requesterConfig;
    /// <summary>
    /// Always either "mobile" or "desktop" after construction. It picks both the screenshot Chrome
    /// takes and the one read back.
    /// </summary>
    private readonly string _deviceType;
    private readonly TimeSpan _overallTimeout;
    private readonly TimeSpan _chromeStartTimeout;
    /// <summary>
    /// Called on a background task by StartChrome, so a slow or blocking start-up does not hold the
    /// caller.
    /// </summary>
    private readonly Func<ChromeProcessPool> _createChromeProcessPool;
    /// <summary>
    /// Polled while waiting for Chrome. A true result ends the wait early with ChromeInstalling
    /// instead of waiting out the start timeout.
    /// </summary>
    private readonly Func<bool> _isChromeDownloading;
    /// <summary>
    /// Rebuilt at the start of each CheckResolutionStatus call and passed to every GetResponse hop
    /// of that call.
    /// </summary>
    private IWebsiteAuditorConfiguration _config;

    /// <summary>
    /// Public entry point: a 120-second overall timeout, a 90-second Chrome start timeout, the
    /// default pool factory and the real download flag.
    /// </summary>
    public NewProjectHostResolutionChecker(ILogger logger, IWebRequesterConfig config, string deviceType = null) : this(logger, config, deviceType, TimeSpan.FromSeconds(OverallTimeoutSeconds))
    {
    }

    /// <summary>
    /// Lets the overall timeout be shortened while keeping the default Chrome start-up and download
    /// detection.
    /// </summary>
    internal NewProjectHostResolutionChecker(ILogger logger, IWebRequesterConfig config, string deviceType, TimeSpan overallTimeout)
        : this(logger, config, deviceType, overallTimeout, TimeSpan.FromSeconds(ChromeStartTimeoutSeconds), null, static () => ChromeDownloader.IsDownloading)
    {
    }

    /// <summary>
    /// Full constructor, so both Chrome start-up and the downloading flag can be replaced. A null
    /// createChromeProcessPool falls back to a pool of one Chrome process.
    /// </summary>
    internal NewProjectHostResolutionChecker(ILogger logger, IWebRequesterConfig config, string deviceType, TimeSpan overallTimeout, TimeSpan chromeStartTimeout, Func<ChromeProcessPool> createChromeProcessPool, Func<bool> isChromeDownloading)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(config);

        _logger = logger.ForContext(GetType());
        _requesterConfig = config;
        // For example, "MOBILE" becomes "mobile", while null or "tablet" becomes "desktop".
        _deviceType = string.Equals(deviceType, MobileDeviceType, StringComparison.OrdinalIgnoreCase) ? MobileDeviceType : "desktop";
        _overallTimeout = overallTimeout;
        _chromeStartTimeout = chromeStartTimeout;
        // The lambda captures _logger, which is already set on the line above, so the pool logs
        // with this class as context.
        _createChromeProcessPool = createChromeProcessPool ?? (() => ChromeProcessPoolFactory.Create(_logger, 1));
        _isChromeDownloading = isChromeDownloading;
    }

    /// <summary>
    /// Steps run in order: validate the URL, build the config, check for early cancellation, start
    /// Chrome, follow redirects, then build the result. Any exception from these steps is caught
    /// below and reported as ChromeFailure.
    /// </summary>
    public NewProjectHostResolutionResult CheckResolutionStatus(string url, CookieCollection cookies = null, CancellationToken cancellationToken = default)
    {
        var result = new NewProjectHostResolutionResult();
        var uri = UriHelper.TryCreate(url);

        // A URL that does not parse, or that is a file or UNC path, is rejected before any
        // configuration or Chrome work happens.
        if (IsInvalidUri(uri))
        {
            _logger.Warning("Invalid URL rejected: {Url}", url ?? "<null>");
            result.Outcome = HostResolutionOutcome.InvalidUrl;
            result.HttpDescription = "The URL is invalid.";
            return result;
        }

        try
        {
            _config = BuildConfig(_requesterConfig, uri);

            // The cache is rooted at the entered URL's root and domain and keeps fragments. The
            // same cache is used for every redirect hop.
            var uriCache = new UriCache(new UriCacheOptions
            {
                RootUri = UriHelper.ToRootUri(uri),
                DomainUrl = UriHelper.ToDomainUrl(uri),
                DomainTld = UriHelper.Tld(uri),
                IncludeFragment = true
            }, _logger);

            // Built around the entered URI with no extra CDN hosts.
            var cdnHostDecisionMaker = new CdnHostDecisionMaker(_logger, uri, Array.Empty<string>());
            var totalStopwatch = Stopwatch.StartNew();

            // Returns a user-facing message when the caller cancelled or the total time passed
            // _overallTimeout, and null while the check may go on. The time limit is only checked
            // between steps, so a single slow hop can run past it.
            string CheckAbandoned(Uri checkUri)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    _logger.Warning("Check cancelled by the caller for {Url}", checkUri.AbsoluteUri);
                    return "The URL check was cancelled.";
                }

                if (totalStopwatch.Elapsed > _overallTimeout)
                {
                    _logger.Warning("Check exceeded the {Seconds}s overall timeout for {Url}", _overallTimeout.TotalSeconds, checkUri.AbsoluteUri);
                    return $"The URL took longer than {_overallTimeout.TotalSeconds:0} seconds to check and the check was abandoned.";
                }

                return null;
            }

            // Make sure a cancelled check does not start Chrome just to produce a result nobody reads.
            var abandoned = CheckAbandoned(uri);
            if (abandoned != null)
            {
                result.Outcome = HostResolutionOutcome.Unreachable;
                result.HttpStatus = 0;
                result.HttpDescription = abandoned;
                return result;
            }

            // Declared outside the try so the finally can dispose the pool and every hop response
            // on each exit path, including the early returns inside the loop.
            ChromeProcessPool chromePool = null;
            var hopResponses = new List<ChromeSessionResponse>();

            try
            {
                // Returns null when Chrome was not started, and notStarted then holds the outcome
                // to report (ChromeInstalling, ChromeFailure or a cancellation).
                chromePool = StartChrome(uri, cancellationToken, out var notStarted);
                if (chromePool == null)
                {
                    result.Outcome = notStarted.Outcome;
                    result.HttpStatus = 0;
                    result.HttpDescription = notStarted.Description;
                    return result;
                }

                var enteredUri = uri;
                var redirectResponses = new List<ChromeSessionResponse>();
                ChromeSessionResponse finalResponse = null;

                var currentUri = enteredUri;
                // hop runs from 0 to 10. If all 11 responses are redirects, finalResponse stays
                // null and the "redirected more than" result below is returned.
                for (var hop = 0; hop <= MaxRedirectHops; hop++)
                {
                    abandoned = CheckAbandoned(currentUri);
                    if (abandoned != null)
                    {
                        result.Outcome = HostResolutionOutcome.Unreachable;
                        result.HttpStatus = 0;
                        result.HttpDescription = abandoned;
                        return result;
                    }

                    // Each hop is a full Chrome load of currentUri with the config built for the
                    // entered URL.
                    var hopResponse = chromePool.GetResponse(uriCache, currentUri, UriSource.Anchor, _config, cdnHostDecisionMaker, null, null, _logger);
                    if (hopResponse != null)
                    {
                        hopResponses.Add(hopResponse);
                    }

                    // A null response also returns a failure (ChromeFailure), so hopResponse is
                    // known to be non-null with a UrlEntry past this check.
                    var failure = ResolveFailure(hopResponse);
                    if (failure != null)
                    {
                        // Load failures that belong to the site are logged as warnings. Anything
                        // else, such as a missing response or an unclassified Chrome error, is
                        // logged as an error.
                        switch (failure.Outcome)
                        {
                            case HostResolutionOutcome.ConnectionReset:
                            case HostResolutionOutcome.Unreachable:
                                _logger.Warning("The URL could not be loaded: {Url} outcome={Outcome} error={NavigationError} {Failure}", currentUri.AbsoluteUri, failure.Outcome, failure.NavigationError, failure.Description);
                                break;
                            default:
                                _logger.Error("Chrome fetch failed for {Url}: {Failure}", currentUri.AbsoluteUri, failure.Description);
                                break;
                        }

                        result.Outcome = failure.Outcome;
                        result.HttpStatus = 0;
                        result.HttpDescription = failure.Description;
                        result.NavigationError = failure.NavigationError;
                        return result;
                    }

                    // Only a redirect with a target URL is followed. A redirect entry with an
                    // empty target is treated as the final response.
                    if (hopResponse.UrlEntry.IsRedirect && !hopResponse.UrlEntry.RedirectToUrl.IsNullOrEmpty())
                    {
                        var redirectUri = UriHelper.TryCreate(hopResponse.UrlEntry.RedirectToUrl, currentUri);
                        if (redirectUri == null)
                        {
                            _logger.Warning("Redirect target could not be parsed: {RedirectUrl} for {Url}", hopResponse.UrlEntry.RedirectToUrl, currentUri.AbsoluteUri);
                            result.Outcome = HostResolutionOutcome.Unreachable;
                            result.HttpStatus = 0;
                            result.HttpDescription = "The URL redirects to an invalid address: " + hopResponse.UrlEntry.RedirectToUrl;
                            return result;
                        }

                        // Logged hop numbers start at 1. The redirect response is kept so
                        // BuildResult can look for CDN or firewall headers on it.
                        var hopNumber = hop + 1;
                        _logger.Information("Following redirect hop {Hop} from {Url} to {RedirectUrl}", hopNumber, currentUri.AbsoluteUri, redirectUri.AbsoluteUri);
                        redirectResponses.Add(hopResponse);

                        currentUri = redirectUri;
                        continue;
                    }

                    finalResponse = hopResponse;
                    break;
                }

                // Only reached when the loop ran out without a non-redirect response.
                if (finalResponse == null)
                {
                    _logger.Warning("The URL redirected more than {MaxRedirectHops} times: {Url}", MaxRedirectHops, enteredUri.AbsoluteUri);
                    result.Outcome = HostResolutionOutcome.Unreachable;
                    result.HttpStatus = 0;
                    result.HttpDescription = $"The URL redirected more than {MaxRedirectHops} times and could not be resolved.";
                    return result;
                }

                // BuildResult compares the landing URL with the entered URI, not with the last
                // hop, so a chain A→B→C reports C as the redirected URL.
                return BuildResult(enteredUri, finalResponse, redirectResponses, _deviceType, _logger);
            }
            finally
            {
                // The pool and every hop response collected are disposed on every path out of the
                // try, whether it returns, fails or throws.
                chromePool?.Dispose();

                foreach (var hopResponse in hopResponses)
                {
                    hopResponse.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            // Catches everything, including a failure in BuildConfig or a faulted Chrome start
            // that surfaces from Task.Wait. All of these become ChromeFailure with a generic
            // message.
            _logger.Error(ex, "Host resolution failed for {Url}", url);
            result.Outcome = HostResolutionOutcome.ChromeFailure;
            result.HttpStatus = 0;
            result.HttpDescription = "The URL could not be checked because of an unexpected error.";
            return result;
        }
    }

    /// <summary>
    /// Starts Chrome without letting it block forever. A start-up that is given up on is left
    /// to finish in the background, and the pool it produces is disposed once it does.
    /// </summary>
    private ChromeProcessPool StartChrome(Uri uri, CancellationToken cancellationToken, out HostResolutionFailure notStarted)
    {
        // A previous check gave up on Chrome while it was downloading; the download carries on
        // in the background, so fail fast rather than queueing another start-up behind it.
        var abandonedStart = Volatile.Read(ref _abandonedChromeStart);
        // All three must hold to fail fast: an earlier start-up was abandoned, it is still
        // running, and Chrome is downloading. If the download has finished, a new start is
        // attempted even while the old one runs.
        if (abandonedStart != null && !abandonedStart.IsCompleted && _isChromeDownloading())
        {
            notStarted = ChromeStillDownloading(uri);
            return null;
        }

        // Starting Chrome blocks, so it runs on a background task rather than on the caller.
        var chromeStart = Task.Run(_createChromeProcessPool, CancellationToken.None);
        // The wait is timed from here, separately from the overall check timeout.
        var startStopwatch = Stopwatch.StartNew();
        HostResolutionFailure failure = null;

        // The body runs at least once, so even a zero start timeout gives Chrome one 500 ms poll.
        // With the 90-second default that is about 180 polls.
        do
        {
            bool started;
            try
            {
                // Returns false when the interval passes, and throws OperationCanceledException as
                // soon as the caller's token is cancelled. A faulted start-up makes Wait throw
                // AggregateException, which is left to the caller's catch.
                started = chromeStart.Wait(ChromeStartPollInterval, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                _logger.Warning("Check cancelled by the caller while Chrome was starting for {Url}", uri.AbsoluteUri);
                failure = new HostResolutionFailure(HostResolutionOutcome.Unreachable, "The URL check was cancelled.", null);
                break;
            }

            // Start-up finished within the wait, so its pool is handed to the caller, which then
            // owns and disposes it.
            if (started)
            {
                notStarted = null;
                return chromeStart.Result;
            }

            // Checked after every unfinished poll, so a download ends the wait within about 500 ms
            // instead of after the full timeout.
            if (_isChromeDownloading())
            {
                failure = ChromeStillDownloading(uri);
                break;
            }
        }
        while (startStopwatch.Elapsed < _chromeStartTimeout);

        // A failure that is still null means the loop ended because the start timeout passed.
        if (failure == null)
        {
            _logger.Error("Chrome did not start within {Seconds}s; the check was not run for {Url}", _chromeStartTimeout.TotalSeconds, uri.AbsoluteUri);
            failure = new HostResolutionFailure(HostResolutionOutcome.ChromeFailure, $"Chrome did not start within {_chromeStartTimeout.TotalSeconds:0} seconds.", null);
        }

        notStarted = failure;

        // Recorded for every check that gives up, so the next check can see a start-up that is
        // still running. The write is volatile because the field is static and read by other
        // checks.
        Volatile.Write(ref _abandonedChromeStart, chromeStart);
        // The start-up cannot be cancelled, so it is left running and its pool is disposed when it
        // finishes. A start-up that fails is only logged.
        chromeStart.ContinueWith(task =>
        {
            if (task.IsCompletedSuccessfully)
            {
                task.Result?.Dispose();
                return;
            }

            _logger.Warning(task.Exception, "Chrome failed to start after the check gave up waiting");
        }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);

        return null;
    }

    /// <summary>
    /// Logs the skipped check and builds the ChromeInstalling failure used by both fail-fast paths
    /// in StartChrome.
    /// </summary>
    private HostResolutionFailure ChromeStillDownloading(Uri uri)
    {
        _logger.Warning("Chrome is still downloading; the check was not run for {Url}", uri.AbsoluteUri);
        return new HostResolutionFailure(HostResolutionOutcome.ChromeInstalling, "Dalrotix is still downloading Chrome, which it needs to check the URL.", null);
    }

    /// <summary>
    /// Decides whether the response from Chrome means the URL could not be loaded.
    /// </summary>
    internal static HostResolutionFailure ResolveFailure(ChromeSessionResponse response)
    {
        // Checks run in a fixed order: no response, then a Chrome navigation exception, a web
        // exception, a timeout, and finally a missing URL entry. The first one that matches
        // decides the outcome.
        if (response == null)
        {
            return new HostResolutionFailure(HostResolutionOutcome.ChromeFailure, "Chrome did not return a response for the URL.", null);
        }

        if (response.Exception != null)
        {
            // The code is taken from the exception message. For a message such as
            // "ERR_CONNECTION_RESET: This site can't be reached..." the code is
            // "ERR_CONNECTION_RESET".
            var errorCode = ChromeNavigationErrorClassifier.ExtractErrorCode(response.Exception);

            // Connection resets get their own outcome. Every other recognised code is reported as
            // Unreachable with the code kept.
            if (errorCode != null && ChromeNavigationErrorClassifier.IsConnectionReset(errorCode))
            {
                return new HostResolutionFailure(HostResolutionOutcome.ConnectionReset, $"The site closed the connection before returning a response ({errorCode}).", errorCode);
            }

            if (errorCode != null)
            {
                return new HostResolutionFailure(HostResolutionOutcome.Unreachable, $"Chrome could not load the URL ({errorCode}).", errorCode);
            }

            // An exception with no code that can be extracted is treated as a Chrome problem
            // rather than a site problem.
            return new HostResolutionFailure(HostResolutionOutcome.ChromeFailure, "Chrome errored whilst loading the URL.", null);
        }

        // The web exception's own message becomes the user-facing description.
        if (response.WebException != null)
        {
            return new HostResolutionFailure(HostResolutionOutcome.Unreachable, response.WebException.Message, null);
        }

        if (response.TimedOut)
        {
            return new HostResolutionFailure(HostResolutionOutcome.Unreachable, "The Chrome Crawler timed out whilst processing the URL.", null);
        }

        // The requests and responses are only combined when no entries exist yet, before UrlEntry
        // is read below.
        if (response.Entries.Count == 0)
        {
            response.CombineRequestsAndResponses();
        }

        if (response.UrlEntry == null)
        {
            return new HostResolutionFailure(HostResolutionOutcome.Unreachable, "The web server did not return a HTTP response for the URL.", null);
        }

        // A null result means the hop loaded. CheckResolutionStatus then looks at UrlEntry to see
        // whether it was a redirect.
        return null;
    }

    /// <summary>
    /// Turns the final response into the reported result. It expects finalResponse to have a
    /// UrlEntry, which ResolveFailure has already checked. It always disposes the final response's
    /// page documents, even if building the result throws.
    /// </summary>
    internal static NewProjectHostResolutionResult BuildResult(Uri enteredUri, ChromeSessionResponse finalResponse, IReadOnlyList<ChromeSessionResponse> hopResponses, string deviceType, ILogger logger)
    {
        var result = new NewProjectHostResolutionResult();
        // The status can be missing. It is then reported as 0 with a description saying no status
        // was returned.
        var httpStatus = finalResponse.UrlEntry.StatusCode;

        result.HttpStatus = httpStatus.HasValue ? (int) httpStatus.Value : 0;
        result.HttpDescription = httpStatus.HasValue ? GetStatusDescription(httpStatus.Value) : "The web server did not return a HTTP status for the URL.";

        var finalHeaders = finalResponse.UrlEntry.NetworkRequestRecord?.ResponseHeaders;

        // A CDN or firewall may show itself on the final response or on any redirect before it.
        var firewall = CdnWafDetector.Detect(finalHeaders);
        // Detected providers are combined with |= across the final response and every redirect
        // hop, so a firewall seen only on a redirect is still reported.
        foreach (var hop in hopResponses)
        {
            firewall |= CdnWafDetector.Detect(hop.UrlEntry?.NetworkRequestRecord?.ResponseHeaders);
        }

        if (firewall != CdnWafProvider.None)
        {
            result.IsWebFirewall = true;
            result.WebFirewall = firewall.ToDisplayString();
        }

        // 401, 403 and 429 all count as a block; with a 200 not valid, the outcome below then
        // becomes Blocked rather than HttpError.
        result.BlockedByWaf = httpStatus.HasValue
                              && (httpStatus.Value == HttpStatusCode.Forbidden
                                  || httpStatus.Value == HttpStatusCode.TooManyRequests
                                  || httpStatus.Value == HttpStatusCode.Unauthorized);

        // Keep the evidence the CDN/WAF headers carry: a CDN or firewall that fails the check is named
        // by them, and without them every block reads the same. Only kept when the site was blocked, where
        // the identifier is what makes it actionable, so a normal check carries nothing it does not need.
        if (result.BlockedByWaf)
        {
            // The headers are taken from the final response only, not from redirect hops.
            foreach (var header in Cdn.WafHeaderSnapshot.Capture(finalHeaders).RequestIdDiagnosticHeaders())
            {
                result.DiagnosticHeaders[header.Key] = header.Value;
            }
        }

        // True only when a set-cookie header with a non-empty value is on the final response.
        result.RequiresCookies = HasSetCookie(finalHeaders);

        // Falls back to the originally requested URL when the entry has no resolved URI.
        var landingUrl = finalResponse.UrlEntry.Uri?.AbsoluteUri ?? finalResponse.UrlEntry.OriginalRequestUrl;
        result.RedirectedUrl = GetRedirectedUrl(enteredUri, landingUrl);

        // Page text and login detection run only on HTML responses. PDFs, images and other types
        // leave the title, description, H1 and login fields unset.
        var document = IsHtmlResponse(finalResponse) ? finalResponse.PageHtmlDocuments?.RenderedDocument : null;
        try
        {
            if (document != null)
            {
                result.PageTitle = NormalizeText(document.QuerySelector("title")?.TextContent);
                result.MetaDescription = NormalizeText(document.QuerySelector("meta[name=\"description\"]")?.GetAttribute("content"));
                result.H1 = NormalizeText(document.QuerySelector("h1")?.TextContent);

                var loginGate = new LoginGateDetector(logger).Detect(document, landingUrl);
                result.IsLoginProtected = loginGate.IsLoginProtected;
                result.LoginProtectionType = loginGate.ProtectionType;
            }

            // The screenshot is read whatever the status, but a missing one is only logged when
            // the status was 200.
            result.ScreenCapture = GetScreenCapture(finalResponse.ChromeScreenCaptures, deviceType);
            if (result.ScreenCapture == null && httpStatus == HttpStatusCode.OK)
            {
                logger.Warning("No screen capture returned for {Url} (device {DeviceType})", enteredUri.AbsoluteUri, deviceType);
            }

            // A 200 response only counts when something was actually returned.
            result.IsValid = httpStatus == HttpStatusCode.OK
                             && (finalResponse.PageHtmlDocuments?.RenderedHtml.Length > 0
                                 || finalResponse.PageHtmlDocuments?.ResponseHtml.Length > 0
                                 || finalResponse.UrlEntry.FileByteSize > 0);
            // For example, 200 with rendered HTML gives Ok. 403 gives Blocked. 404, or a 200 with
            // no HTML and 0 bytes, gives HttpError.
            result.Outcome = result.IsValid ? HostResolutionOutcome.Ok
                           : result.BlockedByWaf ? HostResolutionOutcome.Blocked
                           : HostResolutionOutcome.HttpError;

            // Replaces "200 OK" so an empty 200 is not shown as a normal page.
            if (httpStatus == HttpStatusCode.OK && !result.IsValid)
            {
                result.HttpDescription = "200 OK (empty response)";
            }

            // HttpStatus is 0 when no status came back, so a missing status is logged here too.
            if (result.HttpStatus != 200)
            {
                logger.Warning("Non-200 status {HttpStatus} for {Url} (landing: {LandingUrl}) provider={WebFirewall}", result.HttpStatus, enteredUri.AbsoluteUri, landingUrl, string.IsNullOrEmpty(result.WebFirewall) ? "none" : result.WebFirewall);
            }
        }
        finally
        {
            // Disposed here rather than in CheckResolutionStatus. Hop responses are disposed
            // separately by the caller.
            finalResponse.PageHtmlDocuments?.Dispose();
        }

        return result;
    }

    private static bool IsInvalidUri(Uri uri)
    {
        return uri == null || uri.IsFile || uri.IsUnc;
    }

    /// <summary>
    /// Gives the numeric code followed by the enum name passed through SplitCamelCase. For
    /// HttpStatusCode.NotFound that is "404 " plus SplitCamelCase("NotFound").
    /// </summary>
    private static string GetStatusDescription(HttpStatusCode statusCode)
    {
        var status = (int) statusCode;
        return $"{status} {statusCode.ToString().SplitCamelCase()}";
    }

    /// <summary>
    /// Returns null when there is no landing URL, or when the landing URL matches the entered one.
    /// </summary>
    private static string GetRedirectedUrl(Uri enteredUri, string landingUrl)
    {
        if (string.IsNullOrEmpty(landingUrl))
        {
            return null;
        }

        // A landing URL that is not absolute cannot be compared, so it is returned as it is.
        if (!Uri.TryCreate(landingUrl, UriKind.Absolute, out var redirectedUri))
        {
            return landingUrl;
        }

        // The landing URL is passed through the Shopify audit rule with the entered URL before it
        // is compared.
        redirectedUri = new Uri(Core.Crawler.Shopify.ShopifyCrawlDefaults.ResolveAuditUrlAfterRedirect(enteredUri.AbsoluteUri, redirectedUri.AbsoluteUri));

        // A trailing slash or a difference in case alone should not be reported back
        // as a different landing URL.
        var entered = enteredUri.AbsoluteUri.TrimEnd('/');
        var landed = redirectedUri.AbsoluteUri.TrimEnd('/');

        return !string.Equals(entered, landed, StringComparison.OrdinalIgnoreCase) ? redirectedUri.AbsoluteUri : null;
    }

    private static bool HasSetCookie(IDictionary<string, string> responseHeaders)
    {
        if (responseHeaders == null || responseHeaders.Count == 0)
        {
            return false;
        }

        // The keys are scanned with a case-insensitive match because the dictionary's own key
        // comparer is not relied on.
        foreach (var key in responseHeaders.Keys)
        {
            if (string.Equals(key, "set-cookie", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(responseHeaders[key]))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A recorded MIME type decides on its own. For example, "text/html; charset=utf-8" matches,
    /// while "application/json" is not HTML even if the header says otherwise.
    /// </summary>
    private static bool IsHtmlResponse(ChromeSessionResponse response)
    {
        var mimeType = response.UrlEntry.MimeType;
        if (!string.IsNullOrEmpty(mimeType))
        {
            return mimeType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase) || mimeType.StartsWith("application/xhtml", StringComparison.OrdinalIgnoreCase);
        }

        // Without a recorded MIME type, fall back to the Content-Type response header.
        var contentType = response.UrlEntry.NetworkRequestRecord?.ResponseHeaders?.FirstOrDefault(kvp => string.Equals(kvp.Key, "content-type", StringComparison.OrdinalIgnoreCase)).Value;
        // If no content-type header exists, FirstOrDefault gives a pair with a null Value, so the
        // result is false.
        return contentType?.Contains("text/html", StringComparison.OrdinalIgnoreCase) == true || contentType?.Contains("application/xhtml", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Whitespace-only or empty text becomes null, so the result never holds a blank title,
    /// description or H1.
    /// </summary>
    private static string NormalizeText(string text)
    {
        var normalized = text?.Trim();
        return !string.IsNullOrEmpty(normalized) ? normalized : null;
    }

    private static NewProjectScreenCaptureResult GetScreenCapture(ChromeScreenCaptures captures, string deviceType)
    {
        if (captures == null)
        {
            return null;
        }

        // Only the capture for the configured device is read. BuildConfig asks Chrome for just
        // that one.
        var base64Image = string.Equals(deviceType, MobileDeviceType, StringComparison.OrdinalIgnoreCase) ? captures.Base64MobileScreenCapture : captures.Base64DesktopScreenCapture;
        if (string.IsNullOrEmpty(base64Image))
        {
            return null;
        }

        // The format is always reported as "jpeg"; the image data is not inspected.
        return new NewProjectScreenCaptureResult
        {
            DeviceType = deviceType,
            Base64Image = base64Image,
            ImageFormat = "jpeg",
        };
    }

    /// <summary>
    /// Starts from the application's proxy settings, when available. It adds the request's HTTP
    /// auth, cookies, user agent, language and headers, then applies fixed Chrome settings for a
    /// quick single-page check.
    /// </summary>
    private IWebsiteAuditorConfiguration BuildConfig(IWebRequesterConfig config, Uri uri)
    {
        var appSettings = GetApplicationSettings();

        var websiteAuditorConfiguration = new WebsiteAuditorConfiguration();
        // With no application settings, no proxy is set and the user-agent and language fallbacks
        // below are skipped.
        if (appSettings != null)
        {
            websiteAuditorConfiguration.LocalProxyPort = appSettings.LocalProxyPort;
            websiteAuditorConfiguration.ProxyHost = appSettings.ProxyHost;
            websiteAuditorConfiguration.ProxyPassword = appSettings.ProxyPassword;
            websiteAuditorConfiguration.ProxyUsername = appSettings.ProxyUsername;
            websiteAuditorConfiguration.ProxyPort = appSettings.ProxyPort;
        }

        websiteAuditorConfiguration.HttpPassword = config.HttpPassword;
        websiteAuditorConfiguration.HttpUsername = config.HttpUsername;
        websiteAuditorConfiguration.HttpAuthType = config.HttpAuthType;
        websiteAuditorConfiguration.IsHttpAuthenticationEnabled = config.IsHttpAuthenticationEnabled;
        websiteAuditorConfiguration.EnableCookies = config.EnableCookies;
        websiteAuditorConfiguration.UserAgentString = Core.UserAgents.UserAgentFixer.FixUserAgent(config.UserAgentString);
        websiteAuditorConfiguration.AcceptLanguage = config.AcceptLanguage;
        websiteAuditorConfiguration.CustomHeaders = config.CustomHeaders;

        // Falls back to the application default when the request's user agent is empty after
        // fixing. The value "Custom" means the custom user agent is used as entered, without being
        // fixed.
        if (websiteAuditorConfiguration.UserAgentString.IsNullOrEmpty() && appSettings != null)
        {
            websiteAuditorConfiguration.UserAgentString = string.Equals(appSettings.DefaultUserAgent, "Custom", StringComparison.Ordinal) ?
                appSettings.CustomUserAgent : Core.UserAgents.UserAgentFixer.FixUserAgent(appSettings.DefaultUserAgent);
        }

        // The application default language applies only when the request gave none and a default
        // is set.
        if (websiteAuditorConfiguration.AcceptLanguage.IsNullOrEmpty() && appSettings != null && appSettings.DefaultAcceptLanguage.IsNotNullOrEmpty())
        {
            websiteAuditorConfiguration.AcceptLanguage = appSettings.DefaultAcceptLanguage;
        }

        websiteAuditorConfiguration.DoContentExtraction = true;

        // A 5-second render timeout and waiting only for DOMContentLoaded keep each hop short
        // within the overall timeout.
        websiteAuditorConfiguration.ChromeSettings.RenderTimeout = 5;
        websiteAuditorConfiguration.ChromeSettings.WaitUntilNavigation = WaitUntilChromeNavigation.DOMContentLoaded;
        websiteAuditorConfiguration.ChromeSettings.EnableSessionIsolation = true;
        websiteAuditorConfiguration.ChromeSettings.EnableShadowDom = false;
        websiteAuditorConfiguration.ChromeSettings.EnableIframes = false;
        websiteAuditorConfiguration.ChromeSettings.DoScreenCapture = true;

        // Only one capture is requested, matching the device that GetScreenCapture later reads.
        if (string.Equals(_deviceType, MobileDeviceType, StringComparison.OrdinalIgnoreCase))
        {
            websiteAuditorConfiguration.ChromeSettings.DoMobileScreenCapture = true;
        }
        else
        {
            websiteAuditorConfiguration.ChromeSettings.DoDesktopScreenCapture = true;
        }

        // Init is given the entered URL as an absolute URL, even when later hops go to other
        // hosts.
        websiteAuditorConfiguration.Init(UriHelper.ToAbsoluteUrl(uri, false));

        return websiteAuditorConfiguration;
    }

    /// <summary>
    /// Returns null when no service provider is set up, or if reading the settings throws.
    /// BuildConfig then runs with the request config alone.
    /// </summary>
    private static Settings GetApplicationSettings()
    {
        try
        {
            if (StaticServiceProvider.ServiceCollection.Provider == null)
            {
                return null;
            }

            return StaticServiceProvider.Common.SettingsHelper.Settings;
        }
        catch
        {
            return null;
        }
    }
}
