/*
 * Loads one URL in a single browser tab over a DevTools session and gathers network, HTML,
 * performance, coverage, screenshot and accessibility data into a ChromeSessionResponse.
 * MakeRequest creates a timed CancellationTokenSource, a ManualResetEvent and an abort timer,
 * stores them in instance fields, and runs StartRequest on the thread pool while waiting
 * synchronously up to the same timeout. StartRequest configures the tab, subscribes local handlers
 * that feed the shared response, navigates, and then blocks on the event. The load or DOM-content
 * handler runs FireLoadEvent, whose finally block sets that event and so releases StartRequest.
 * Redirect detection, the abort timer and MakeRequest's cleanup can also set the event and cancel
 * early, and ThrowIfCancelled between steps stops the remaining work. Because the token source,
 * event and cancellation flag are fields that each MakeRequest call replaces, calls on one
 * instance must not overlap.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Dalrotix.Common;
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Blocking;
using Dalrotix.Core.Chrome.Protocol.Chrome.Emulation;
using Dalrotix.Core.Chrome.Protocol.Chrome.Security;
using Dalrotix.Core.Chrome.Protocol.Chrome.Log;
using Dalrotix.Core.Chrome.Protocol.Chrome.Network;
using Dalrotix.Core.Chrome.Protocol.Chrome.Page;
using Dalrotix.Core.Chrome.Protocol.Chrome.DOM;
using Dalrotix.Core.Chrome.Protocol.Chrome.Console;
using Dalrotix.Core.Chrome.Protocol.Chrome.Profiler;
using Dalrotix.Core.Chrome.Protocol.Chrome.Performance;
using Dalrotix.Core.Chrome.Protocol.Chrome.CSS;
using Dalrotix.Core.Chrome.Protocol.Chrome.Tracing;
using Dalrotix.Core.Chrome.Protocol.Chrome.Browser;
using Dalrotix.Core.Chrome.Protocol.Chrome.Runtime;
using Dalrotix.Core.Frontend;
using Dalrotix.Core.Http;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.Wappalyzer;
using Application = Dalrotix.Common.Application;
using String = Dalrotix.Common.Extensions.StringExtensions;
using ResourceType = Dalrotix.Core.Chrome.Protocol.Chrome.Page.ResourceType;
using NetworkEnableCommand = Dalrotix.Core.Chrome.Protocol.Chrome.Network.EnableCommand;
using PageEnableCommand = Dalrotix.Core.Chrome.Protocol.Chrome.Page.EnableCommand;
using DOMEnableCommand = Dalrotix.Core.Chrome.Protocol.Chrome.DOM.EnableCommand;
using SecurityEnableCommand = Dalrotix.Core.Chrome.Protocol.Chrome.Security.EnableCommand;
using RuntimeEnableCommand = Dalrotix.Core.Chrome.Protocol.Chrome.Runtime.EnableCommand;
using ConsoleEnableCommand = Dalrotix.Core.Chrome.Protocol.Chrome.Console.EnableCommand;
using LogEnableCommand = Dalrotix.Core.Chrome.Protocol.Chrome.Log.EnableCommand;
using PerformanceEnableCommand = Dalrotix.Core.Chrome.Protocol.Chrome.Performance.EnableCommand;
using CSSEnableCommand = Dalrotix.Core.Chrome.Protocol.Chrome.CSS.EnableCommand;
using ProfilerEnableCommand = Dalrotix.Core.Chrome.Protocol.Chrome.Profiler.EnableCommand;
using ServiceWorkerEnableCommand = Dalrotix.Core.Chrome.Protocol.Chrome.ServiceWorker.EnableCommand;
using ServiceWorkerEnableCommandResponse = Dalrotix.Core.Chrome.Protocol.Chrome.ServiceWorker.EnableCommandResponse;

namespace Dalrotix.Core.Chrome
{
    /// <summary>
    /// Models a tab in Chrome
    /// </summary>
    internal class ChromeSessionInstance : IDisposable
    {
        /// <summary>
        /// Exposes the DeviceDescriptors table read-only, keyed by DeviceDescriptorName;
        /// SetMobileDevice looks up the configured device in it.
        /// </summary>
        public static IReadOnlyDictionary<DeviceDescriptorName, DeviceDescriptor> Devices => DeviceDescriptors.ToReadOnly();

        /// <summary>
        /// Desktop viewport size, used for the initial desktop emulation and again to restore the
        /// tab after a mobile screenshot; the desktop screenshot keeps this width but swaps the
        /// height for the body's measured height.
        /// </summary>
        private const int DesktopPixelWidth = 1350;
        private const int DesktopPixelHeight = 940;

        /// <summary>
        /// Mobile viewport size used by SetMobileViewport; the mobile screenshot keeps this width
        /// but replaces the height with the body's measured height.
        /// </summary>
        private const int MobilePixelWidth = 360;
        private const int MobilePixelHeight = 640;
        /// <summary>
        /// Set by Dispose and never cleared; while it is true, ThrowIfCancelled returns without
        /// looking at the token.
        /// </summary>
        private bool _isDisposed;
        /// <summary>
        /// Set in MakeRequest's finally block just before the token source is disposed, so that
        /// ThrowIfCancelled stops reading CancelTokenSource from then on.
        /// </summary>
        private bool _isCancelTokenSourceDisposed;
        /// <summary>
        /// The DevTools session for this tab; every command and every event subscription in this
        /// class goes through it.
        /// </summary>
        private readonly IChromeSession _session;
        /// <summary>
        /// Handed to each ChromeSessionResponse, whose IsFirstPartyCdn decides in FireLoadEvent
        /// whether a fetched script body is added to the shared script cache.
        /// </summary>
        private readonly HashSet<string> _cdnHosts;
        /// <summary>
        /// Script texts are loaded once by the static constructor and evaluated in the page during
        /// FireLoadEvent and GetWappalyzer.
        /// </summary>
        private static string FrontEndScript;
        private static string TtiPolyfillScript;
        private static string AxeScript;
        private static string WappalyzerScript;
        private static string WappalyzerWrapper;
        private static string WappalyzerInit;
        private static string WappalyzerApps;
        /// <summary>
        /// Caches keyed by URL hash, passed in by the caller so they outlive this instance.
        /// FireLoadEvent reads bodies from them before asking the browser and adds first-party CDN
        /// scripts to _parsedScript. StartRequest hands both to CalculateUnusedCss and
        /// CalculateUnusedJs. Callers that share them across instances rely on their concurrent
        /// type.
        /// </summary>
        private ConcurrentDictionary<long, ParsedStyleSheet> _parsedStyleSheets;
        private ConcurrentDictionary<long, ParsedScript> _parsedScript;

        /// <summary>
        /// Filled once from ThirdPartyTrackingDecisionMaker in the static constructor.
        /// </summary>
        private static List<string> _blockedDomainPatterns;

        /// <summary>
        /// Recreated by each MakeRequest call. StartRequest blocks on it after a successful
        /// navigation. FireLoadEvent's finally block, the redirect paths in the interception and
        /// scheduled-navigation handlers, the abort timer and MakeRequest's cleanup all set it.
        /// </summary>
        private ManualResetEvent ManualResetRequestEvent;
        /// <summary>
        /// Recreated by each MakeRequest call with the configured timeout, so it cancels itself
        /// once that time passes. It is passed to nearly every DevTools command and is checked by
        /// ThrowIfCancelled.
        /// </summary>
        private CancellationTokenSource CancelTokenSource;
        /// <summary>
        /// Set by MakeRequest when the wait times out and again during cleanup. StartRequest
        /// returns its partial response early when it finds this flag set, and ThrowIfCancelled
        /// treats the flag as a cancellation signal.
        /// </summary>
        private bool _throwIfCancelled;
        /// <summary>
        /// Cached in the static constructor; when it is true, StartRequest skips CPU throttling
        /// even if a rate is configured.
        /// </summary>
        private static bool _isArm64;

        /// <summary>
        /// JavaScript template for string.Format. The {0} placeholder receives the script text, and
        /// the snippet appends a script element carrying it to document.head. It contains no other
        /// braces, so Format only substitutes the placeholder. FireLoadEvent uses it to inject the
        /// TTI polyfill before querying window.ttiPolyfill.
        /// </summary>
        const string addScriptContent = @"
              const script = document.createElement('script');
              script.type = 'text/javascript';
              script.text = {0};
              let error = null;
              script.onerror = e => error = e;
              document.head.appendChild(script);";

        /// <summary>
        /// A Chrome trace category filter. The leading "-*" excludes every category, and the
        /// entries after it add back only the listed ones, including "disabled-by-default"
        /// categories that stay off unless named explicitly.
        /// </summary>
        private static List<string> _defaultCategories = new List<string>()
        {
            "-*",
            "disabled-by-default-lighthouse",
            "loading",
            "v8",
            "v8.execute",
            "blink.user_timing",
            "blink.console",
            "devtools.timeline",
            "disabled-by-default-devtools.timeline",
            "disabled-by-default-devtools.screenshot",
            "disabled-by-default-devtools.timeline.stack"
        };

        /// <summary>
        /// Runs once before the type is first used. It reads every embedded script and the
        /// Wappalyzer app definitions into static strings, so each request reuses them without
        /// reading the resources again.
        /// </summary>
        static ChromeSessionInstance()
        {
            _blockedDomainPatterns = ThirdPartyTrackingDecisionMaker.AllBlockedDomains();

            var assembly = typeof(ChromeSessionInstance).Assembly;
            FrontEndScript = "Dalrotix.Core.Chrome.Scripts.frontend.js".EmbeddedResourceToString(assembly);
            AxeScript = "Dalrotix.Core.Chrome.Scripts.axe.min.js".EmbeddedResourceToString(assembly);
            WappalyzerApps = "Dalrotix.Core.Wappalyzer.Assets.apps.json".EmbeddedResourceToString(assembly);
            WappalyzerInit = "Dalrotix.Core.Wappalyzer.Assets.wappalyzer-init.js".EmbeddedResourceToString(assembly);
            WappalyzerScript = "Dalrotix.Core.Wappalyzer.Assets.wappalyzer.js".EmbeddedResourceToString(assembly);
            WappalyzerWrapper = "Dalrotix.Core.Wappalyzer.Assets.wappalyzer-wrapper.js".EmbeddedResourceToString(assembly);
            TtiPolyfillScript = "Dalrotix.Core.Chrome.Scripts.tti_polyfill.js".EmbeddedResourceToString();
            _isArm64 = Application.Instance.IsArm64;
        }

        /// <summary>
        /// Stores the collaborators as given, without copying them. The two parsed-content
        /// dictionaries stay owned by the caller, and FireLoadEvent reads and adds to them from
        /// thread-pool threads.
        /// </summary>
        public ChromeSessionInstance(IChromeSession session, HashSet<string> cdnHosts,
            ConcurrentDictionary<long, ParsedStyleSheet> parsedStyleSheets,
            ConcurrentDictionary<long, ParsedScript> parsedScripts)
        {
            _parsedStyleSheets = parsedStyleSheets;
            _parsedScript = parsedScripts;
            _session = session;
            _cdnHosts = cdnHosts;
        }

        /// <summary>
        /// Sends a CloseCommand over the session without any cancellation token, so it does not
        /// depend on a request's token source, which may already be disposed.
        /// </summary>
        public async Task Close()
        {
            await _session.SendAsync<CloseCommand>();
        }

        /// <summary>
        /// Only flips _isDisposed and releases nothing. Once the flag is set, later
        /// ThrowIfCancelled calls return immediately.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            if (!_isDisposed)
            {
                _isDisposed = true;
            }
        }

        /// <summary>
        /// Entry point of the standard dispose pattern; the class declares no finalizer, so
        /// SuppressFinalize only follows the pattern.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A second timeout alongside the token source's own. It fires 10 ms before the
        /// cancellation time, for example after 29990 ms for a 30000 ms timeout, then sets the
        /// event to release a blocked StartRequest and cancels the token. The interval must be
        /// positive, so a cancellation time of 10 ms or less makes the Interval assignment throw.
        /// </summary>
        private System.Timers.Timer InitAbortTimer(int cancallationTime)
        {
            var timer = new System.Timers.Timer();
            timer.Interval = cancallationTime - 10;
            timer.Elapsed += (sender, args) =>
            {
                // Disabling first stops this auto-reset timer from raising Elapsed again. Failures
                // from setting, cancelling or disposing, such as handles already disposed by
                // MakeRequest's cleanup, are swallowed so they do not escape on the timer thread.
                timer.Enabled = false;
                try
                {
                    ManualResetRequestEvent?.Set();
                    CancelTokenSource?.Cancel();
                    timer?.Dispose();
                }
                catch
                {

                }
            };
            timer.Enabled = true;
            return timer;
        }

        /// <summary>
        /// Loads uri in the tab and returns a ChromeSessionResponse with the requests, responses,
        /// HTML and whatever audit data the config enables. StartRequest runs on the thread pool
        /// while this thread waits up to the cancellation time; on timeout the response is marked
        /// TimedOut and holds whatever was collected so far. Failures are stored on the response
        /// instead of being thrown. The token source, event and timer created here are always torn
        /// down in the finally block. acceptedLanguage overrides config.AcceptLanguage, and
        /// enablePerformance only takes effect together with DoFrontEndAudit.
        /// </summary>
        public ChromeSessionResponse MakeRequest(
            Uri uri,
            UriSource uriSource,
            IWebsiteAuditorConfiguration config,
            ExternalUrlExclusionHandler externalUrlExclusionHandler = null,
            string acceptedLanguage = null,
            bool enablePerformance = false)
        {
            // Redirect state captured by the closures below. mainDocumentRedirects is set by a 3xx
            // main-document response in the interception handler or by a scheduled navigation away
            // from the URL; once set, StartRequest skips coverage and timing calculations.
            // mainDocumentRedirectsProcessed keeps later document interceptions from calling
            // AddRedirect again. The status code is saved for that call.
            var mainDocumentRedirects = false;
            var mainDocumentRedirectsProcessed = false;
            var mainDocumentRedirectStatusCode = 0;
            // This one value drives the token source timeout, the abort timer (10 ms earlier) and
            // the synchronous wait further down, so all three expire together.
            var cancallationTime = ChromePageRequester.GetCancellationTokenTimeout(config);
            CancelTokenSource = new CancellationTokenSource(cancallationTime);
            ManualResetRequestEvent = new ManualResetEvent(false);

            var abortTimer = InitAbortTimer(cancallationTime);

            var url = uri.ToFullUrl();
            // One response object captured by every handler. Network events can still arrive while
            // StartRequest and FireLoadEvent are working, so it is filled from several callers.
            var chromeSessionResponse = new ChromeSessionResponse(url, config, _cdnHosts);
            var doFrontend = config.DoFrontEndAudit;
            // Web vitals need the frontend audit: with DoFrontEndAudit false, enablePerformance
            // true still yields false.
            var doWebVitals = enablePerformance && config.DoFrontEndAudit;

            // Hook up the event handlers
            void OnStyleSheetAdded(StyleSheetAddedEvent styleSheetAddedEvent)
            {
                // Subscribed only for frontend audits. Unlike the network handlers it has no
                // try/catch, so the OperationCanceledException from ThrowIfCancelled leaves the
                // handler.
                ThrowIfCancelled();

                chromeSessionResponse.AddStyleSheet(styleSheetAddedEvent);
            }

            void OnExceptionThrown(ExceptionThrownEvent messageAddedEvent)
            {
                ThrowIfCancelled();

                chromeSessionResponse.AddException(messageAddedEvent.ExceptionDetails);
            }

            void OnLogEntryAdded(EntryAddedEvent messageAddedEvent)
            {
                ThrowIfCancelled();

                // Log events that carry no entry are dropped.
                if (messageAddedEvent.Entry != null)
                {
                    chromeSessionResponse.AddLogEntry(messageAddedEvent.Entry);
                }
            }

            // Records every request except those with no URL and data: URLs, which carry their
            // content inline. Any exception, cancellation included, is swallowed, so after
            // cancellation recording simply stops.
            void OnRequestWillBeSentEvent(RequestWillBeSentEvent requestWillBeSentEvent)
            {
                try
                {
                    ThrowIfCancelled();

                    if (requestWillBeSentEvent?.Request?.Url == null ||
                        requestWillBeSentEvent.Request.Url.StartsWith("data:",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    chromeSessionResponse.AddRequest(requestWillBeSentEvent);
                }
                catch
                {
                }
            }

            // Same filter as for requests, applied to responses; AddResponse receives only
            // http-style URLs, and failures are swallowed.
            void OnResponseReceived(ResponseReceivedEvent responseReceivedEvent)
            {
                try
                {
                    ThrowIfCancelled();

                    if (responseReceivedEvent?.Response?.Url == null ||
                        responseReceivedEvent.Response.Url.StartsWith("data:",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    chromeSessionResponse.AddResponse(responseReceivedEvent);
                }
                catch
                {
                }
            }

            // Forwards finished-load events to the response. FireLoadEvent later filters entries
            // by IsLoaded, IsFailed and EncodedDataLength. Errors, including cancellation, are
            // swallowed.
            async void OnLoadingFinished(LoadingFinishedEvent loadEventFired)
            {
                try
                {
                    ThrowIfCancelled();

                    chromeSessionResponse?.LoadFinished(loadEventFired);
                }
                catch
                {
                }
            }

            // Has no try/catch, unlike the other network handlers, so a cancellation thrown here
            // surfaces to whatever delivered the event.
            void OnLoadingFailed(LoadingFailedEvent loadingFailedEvent)
            {
                ThrowIfCancelled();

                chromeSessionResponse?.LoadFailed(loadingFailedEvent);
            }

            // Configures the tab (domains, cache, blocking, headers, cookies, user agent,
            // coverage, interception, injected scripts, throttling, viewport), subscribes the
            // handlers, navigates and waits on the event. Failures are caught and turned into
            // WebException or Exception on the response. When no timeout or cleanup intervened and
            // there was no redirect, it finishes the coverage and timing calculations.
            async Task<ChromeSessionResponse> StartRequest()
            {
                // AMP validation applies only to URLs found through AMP HTML links when the config
                // crawls AMP URLs. Console messages and log entries are collected both for that
                // and for the frontend audit.
                var validateAmp = config.CrawlAmpUrls && uriSource == UriSource.AMP_HTML_Link;
                var listenToConsole = validateAmp || doFrontend;
                var chromeSession = _session;
                // These locals are shared by the nested handlers. frameId stays empty until
                // Navigate returns, so scheduled navigations reported before then are compared
                // against an empty id.
                FrameScheduledNavigationEvent navigationEvent = null;
                var frameId = string.Empty;
                var loadedEventFired = false;

                void OnConsoleMessageAdded(MessageAddedEvent messageAddedEvent)
                {
                    ThrowIfCancelled();

                    chromeSessionResponse.AddConsoleMessage(messageAddedEvent, validateAmp);
                }

                // An intercepted document request stays paused in the browser until it is
                // continued, aborted or answered, so every path here sends
                // ContinueInterceptedRequest. The work runs on the thread pool with the request
                // token, and a cancelled token stops it before it starts.
                async void OnRequestIntercepted(RequestInterceptedEvent requestInterceptedEvent)
                {
                    try
                    {
                        ThrowIfCancelled();

                        await Task.Run(async () =>
                        {
                            // For NTLM, the auth challenge is answered with the configured
                            // credentials and the handler returns, so such interceptions skip the
                            // redirect logic. Basic auth is handled separately by an Authorization
                            // header set before navigation.
                            if (requestInterceptedEvent.AuthChallenge != null &&
                                config.IsHttpAuthenticationEnabled && config.HttpAuthType == HttpAuthType.NTLM)
                            {
                                await chromeSession.SendAsync<ContinueInterceptedRequestCommandResponse>(
                                    new ContinueInterceptedRequestCommand()
                                    {
                                        InterceptionId = requestInterceptedEvent.InterceptionId,
                                        AuthChallengeResponse = new AuthChallengeResponse()
                                        {
                                            Password = config.HttpPassword,
                                            Username = config.HttpUsername,
                                            Response = "ProvideCredentials"
                                        }
                                    }, CancelTokenSource.Token);
                                return;
                            }

                            try
                            {
                                // check if the request to serever was redirected
                                if (mainDocumentRedirects)
                                {
                                    // Once the main document has redirected, a non-document
                                    // interception releases the waiter, cancels the whole request
                                    // and aborts that request.
                                    if (requestInterceptedEvent.ResourceType != ResourceType.Document)
                                    {
                                        ManualResetRequestEvent?.Set();
                                        CancelTokenSource.Cancel();
                                        await chromeSession.SendAsync<ContinueInterceptedRequestCommandResponse>(
                                            new ContinueInterceptedRequestCommand()
                                            {
                                                InterceptionId = requestInterceptedEvent.InterceptionId,
                                                ErrorReason = "Aborted"
                                            }, CancelTokenSource.Token);
                                        return;
                                    }

                                    // The first document interception after the redirect, which is
                                    // the redirect target, is recorded with the saved 3xx status
                                    // code.
                                    if (!mainDocumentRedirectsProcessed)
                                    {
                                        mainDocumentRedirectsProcessed = true;
                                        chromeSessionResponse.AddRedirect(mainDocumentRedirectStatusCode,
                                            requestInterceptedEvent);
                                    }
                                }
                                else
                                {
                                    if (requestInterceptedEvent.ResourceType == ResourceType.Document &&
                                        (requestInterceptedEvent.Request.Url.IsNotNullOrEmpty()))
                                    {
                                        var urlRequestedUri = UriUtilities.Create(requestInterceptedEvent.Request.Url);

                                        if ((urlRequestedUri?.OriginalString == uri.OriginalString) ||
                                            (urlRequestedUri?.AbsoluteUri == uri.AbsoluteUri))
                                        {
                                            var urlResponseStatusCode = requestInterceptedEvent.ResponseStatusCode;
                                            // A lifted nullable comparison: at the Request stage
                                            // ResponseStatusCode is null and both comparisons are
                                            // false, so only headers-received interceptions can
                                            // mark a redirect.
                                            if ((urlResponseStatusCode >= 300) && (urlResponseStatusCode < 400))
                                            {
                                                mainDocumentRedirectStatusCode = (int) urlResponseStatusCode.Value;
                                                mainDocumentRedirects = true;
                                            }
                                        }
                                    }
                                }

                                // Continues the request unchanged on every path that reaches here,
                                // including the first sight of a redirect.
                                await chromeSession.SendAsync<ContinueInterceptedRequestCommandResponse>(
                                    new ContinueInterceptedRequestCommand()
                                    {
                                        InterceptionId = requestInterceptedEvent.InterceptionId
                                    }, CancelTokenSource.Token);
                            }
                            catch
                            {
                            }
                        }, CancelTokenSource.Token).ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }

                void OnFrameScheduledNavigation(FrameScheduledNavigationEvent frameScheduledNavigationEvent)
                {
                    try
                    {
                        ThrowIfCancelled();

                        // Only the main frame counts, identified by the frame id that Navigate
                        // returned.
                        if (frameScheduledNavigationEvent.FrameId != frameId)
                        {
                            return;
                        }

                        var urlForLoadedFrame = UriUtilities.Create(frameScheduledNavigationEvent.Url);
                        // A target with the same host and the same path plus query counts as the
                        // same page, so a fragment-only change, or a scheme change on the same
                        // host and path, is ignored. Anything else is treated as a redirect that
                        // ends the load.
                        if (urlForLoadedFrame.Host == uri.Host && urlForLoadedFrame.PathAndQuery == uri.PathAndQuery)
                        {
                            return;
                        }

                        // Marking a redirect makes StartRequest skip timings and coverage. Setting
                        // the event releases the blocked StartRequest, and cancelling the token
                        // stops pending steps at their next ThrowIfCancelled.
                        mainDocumentRedirects = true;
                        navigationEvent = frameScheduledNavigationEvent;

                        chromeSessionResponse?.AddFrameNavigation(frameScheduledNavigationEvent);
                        ManualResetRequestEvent?.Set();
                        CancelTokenSource?.Cancel();
                    }
                    catch
                    {
                    }
                }

                // A fallback for a slow load event. After DOMContentLoaded it waits RenderTimeout
                // seconds, ignoring the token, then runs FireLoadEvent unless OnLoadEventFired has
                // already set the flag. Example: with RenderTimeout 3, DOMContentLoaded at time t
                // and load at t plus 5 seconds, this handler runs FireLoadEvent at t plus 3
                // seconds and the load handler then returns.
                async void OnDomContentEventFired(DomContentEventFiredEvent domContentEventFiredEvent)
                {
                    try
                    {
                        ThrowIfCancelled();

                        await Task.Delay(config.ChromeSettings.RenderTimeout * 1000);

                        if (loadedEventFired)
                        {
                            return;
                        }

                        loadedEventFired = true;

                        await FireLoadEvent(uri, config, chromeSessionResponse, chromeSession,
                            ManualResetRequestEvent, doFrontend, doWebVitals);
                    }
                    catch
                    {
                    }
                }

                // Runs FireLoadEvent as soon as the load event arrives, unless the DOM-content
                // fallback has already set the flag. FireLoadEvent's finally block sets the event
                // that StartRequest is waiting on.
                async void OnLoadEventFired(LoadEventFiredEvent loadEventFired)
                {
                    try
                    {
                        ThrowIfCancelled();

                        if (loadedEventFired)
                        {
                            return;
                        }

                        loadedEventFired = true;

                        await FireLoadEvent(uri, config, chromeSessionResponse, chromeSession,
                            ManualResetRequestEvent, doFrontend, doWebVitals);
                    }
                    catch
                    {
                    }
                }

                try
                {
                    // Domains are enabled before any subscription or navigation so their events
                    // are emitted from the first request on. Performance, lifecycle events, CSS
                    // and Profiler are enabled only for the frontend audit, which reads metrics,
                    // stylesheet events and coverage.
                    await _session.SendAsync<NetworkEnableCommand>(CancelTokenSource.Token);
                    await _session.SendAsync<PageEnableCommand>(CancelTokenSource.Token);
                    await _session.SendAsync<DOMEnableCommand>(CancelTokenSource.Token);
                    await _session.SendAsync<SecurityEnableCommand>(CancelTokenSource.Token);
                    await _session.SendAsync<RuntimeEnableCommand>(CancelTokenSource.Token);
                    await _session.SendAsync<ConsoleEnableCommand>(CancelTokenSource.Token);
                    await _session.SendAsync<LogEnableCommand>(CancelTokenSource.Token);
                    if (doFrontend)
                    {
                        await _session.SendAsync<PerformanceEnableCommand>(CancelTokenSource.Token);

                        // enable lifecycle events so we can monitor the load of the page
                        await _session.SendAsync<SetLifecycleEventsEnabledCommandResponse>(new SetLifecycleEventsEnabledCommand()
                        {
                            Enabled = true
                        }, CancelTokenSource.Token);
                        await _session.SendAsync<CSSEnableCommand>(CancelTokenSource.Token);
                        await _session.SendAsync<ProfilerEnableCommand>(CancelTokenSource.Token);
                    }

                    // Certificate errors are ignored, and the cache is cleared and disabled, so
                    // each load fetches every resource from the network and produces responses to
                    // record.
                    await _session.SendAsync<SetIgnoreCertificateErrorsCommandResponse>(new SetIgnoreCertificateErrorssCommand()
                    {
                        Ignore = true,
                    }, CancelTokenSource.Token);
                    await _session.SendAsync<ClearBrowserCacheCommandResponse>(new ClearBrowserCacheCommand(), CancelTokenSource.Token);
                    await _session.SendAsync<SetCacheDisabledCommandResponse>(new SetCacheDisabledCommand()
                    {
                        CacheDisabled = true
                    }, CancelTokenSource.Token);

                    // Wildcard URL patterns for SetBlockedURLs. The trailing "*" also matches
                    // query strings, so "*.png*" blocks "a.png?v=2". Stylesheets are blocked only
                    // when neither the accessibility audit nor the frontend audit runs. Images,
                    // media and fonts are blocked whenever LoadBrowserResources is off.
                    var blockedDomains = new List<string>();
                    if (!config.ChromeSettings.LoadBrowserResources)
                    {
                        if (!config.DoAccessibilityAudit && !doFrontend)
                        {
                            blockedDomains.Add("*.css*"); // block css images to reduce payload
                        }

                        blockedDomains.Add("*.jpg*"); // block image formats
                        blockedDomains.Add("*.png*");
                        blockedDomains.Add("*.gif*");
                        blockedDomains.Add("*.bmp*");
                        blockedDomains.Add("*.svg*");
                        blockedDomains.Add("*.webp*");
                        blockedDomains.Add("*.mp3*");
                        blockedDomains.Add("*.mp4*");
                        blockedDomains.Add("*.mov*");
                        blockedDomains.Add("*.woff2*");
                        blockedDomains.Add("*.woff*");
                        blockedDomains.Add("*.ttf*");
                        blockedDomains.Add("*.eot*");
                        blockedDomains.Add("*.otf*");
                    }

                    // These form, analytics, tag-manager and chat-widget hosts, and the
                    // translation host below, are blocked only when no frontend audit runs;
                    // frontend audits load them all.
                    if (!doFrontend && config.BlockHubspot)
                    {
                        blockedDomains.Add("*hscollectedforms.net*");
                        blockedDomains.Add("*hsforms.com*");
                        blockedDomains.Add("*hsforms.net*");
                        blockedDomains.Add("*hs-scripts.com*");
                        blockedDomains.Add("*hubspot.com*");
                        blockedDomains.Add("*hs-analytics.com*");
                    }

                    if (!doFrontend && config.BlockThirdPartyTrackingScripts)
                    {
                        blockedDomains.Add("*adobedtm.com*");
                        blockedDomains.Add("*adobetag.com*");
                        blockedDomains.Add("*ensighten.com*");
                        blockedDomains.Add("*tags.tiqcdn.com*");
                        blockedDomains.Add("*bstatic.com*");
                        blockedDomains.Add("*cdn.segment.com*");
                        blockedDomains.Add("*googletagmanager.com*");
                        blockedDomains.Add("*google-analytics.com*");
                        blockedDomains.Add("*widget.intercom.io*");
                        blockedDomains.Add("*js.driftt.com*");
                        blockedDomains.Add("*s.acquire.io*");
                        blockedDomains.Add("*embed.tawk.to*");
                        blockedDomains.Add("*client.relay.crisp.chat*");
                        blockedDomains.Add("*widget.helpcrunch.com*");
                        blockedDomains.Add("*js.gs-chat.com*");
                    }

                    if (!doFrontend)
                    {
                        blockedDomains.Add("*translate.googleapis.com*");
                    }

                    // The list is sent only when it is non-empty, and this command is sent without
                    // the cancellation token, unlike the commands around it.
                    if (blockedDomains.Count > 0)
                    {
                        await _session.SendAsync<SetBlockedURLsCommandResponse>(new SetBlockedURLsCommand()
                        {
                            Urls = blockedDomains.ToArray()
                        });
                    }

                    // Custom headers are assigned by key, so a later header with the same name
                    // overwrites an earlier one.
                    var headers = new Dictionary<string, string>();
                    if (config.CustomHeaders != null && config.CustomHeaders.Count > 0)
                    {
                        for (var i = 0; i < config.CustomHeaders.Count; i++)
                        {
                            var header = config.CustomHeaders[i];
                            headers[header.Name] = header.Value;
                        }
                    }

                    // Basic auth is used only when both username and password are non-empty. For
                    // example, "u" and "p" encode "u:p" to dTpw, giving "Basic dTpw". Add throws
                    // if a custom header already used the exact key "Authorization", and the
                    // catch-all below stores that exception.
                    if (config.IsHttpAuthenticationEnabled && config.HttpAuthType == HttpAuthType.Basic &&
                        !string.IsNullOrEmpty(config.HttpUsername) && !string.IsNullOrEmpty(config.HttpPassword))
                    {
                        var asciiAuthValue = string.Intern(System.Convert.ToBase64String(Encoding.ASCII.GetBytes($"{config.HttpUsername}:{config.HttpPassword}")));
                        headers.Add("Authorization", string.Intern($"Basic {asciiAuthValue}"));
                    }

                    // The argument wins, then config.AcceptLanguage, then "en-US,en". The fixed
                    // suffix is appended to whichever value is chosen, so "de-DE" becomes
                    // "de-DE;q=0.8,af;q=0.4".
                    var acceptedLaguage = string.IsNullOrEmpty(acceptedLanguage)
                        ? (String.IsNullOrEmpty(config.AcceptLanguage) ? "en-US,en" : config.AcceptLanguage)
                        : acceptedLanguage;

                    headers["Accept-Language"] = $"{acceptedLaguage};q=0.8,af;q=0.4";
                    // The page's own URL is sent as Referer on every request of this load.
                    headers["Referer"] = uri.ToFullUrl();

                    // Stored cookies reach the page twice: as a Cookie header on every request and
                    // through SetCookies into the browser. Cookies read back in FireLoadEvent are
                    // stored into CookieJar only when EnableCookies is set.
                    if (config.EnableCookies)
                    {
                        var cookieHeader = CookieJar.GetCookieHeader(uri);
                        if (!string.IsNullOrEmpty(cookieHeader))
                        {
                            headers.Add("Cookie", cookieHeader);
                        }

                        var cookies = CookieJar.GetCookies(uri);
                        if (cookies != null && cookies.Count > 0)
                        {
                            var setCookies = new SetCookiesCommand();
                            var cookieParms = new List<CookieParam>();

                            foreach (System.Net.Cookie cookie in cookies)
                            {
                                cookieParms.Add(new CookieParam()
                                {
                                    Domain = cookie.Domain,
                                    HttpOnly = cookie.HttpOnly,
                                    Secure = cookie.Secure,
                                    Path = cookie.Path,
                                    Name = cookie.Name,
                                    Value = cookie.Value
                                });
                            }

                            setCookies.Cookies = cookieParms.ToArray();

                            await _session.SendAsync<SetCookiesCommandResponse>(setCookies, CancelTokenSource.Token);
                        }
                    }

                    // At this point headers always holds at least Accept-Language and Referer, so
                    // this command is always sent.
                    if ((headers != null) && headers.Count > 0)
                    {
                        await _session.SendAsync<SetExtraHTTPHeadersCommandResponse>(
                            new SetExtraHTTPHeadersCommand()
                            {
                                Headers = headers
                            }, CancelTokenSource.Token);
                    }

                    // The configured user agent is applied unless device emulation runs for a
                    // mobile audit; in this class only SetMobileDevice sets a device-specific user
                    // agent.
                    if (!(config.ChromeSettings.EmulateDevice && config.IsMobile))
                    {
                        await _session.SendAsync<SetUserAgentOverrideCommandResponse>(
                            new SetUserAgentOverrideCommand()
                            {
                                UserAgent = config.UserAgentString
                            }, CancelTokenSource.Token);
                    }

                    // Precise coverage and CSS rule tracking start before navigation so that code
                    // used during the load is counted; FireLoadEvent takes and stops them.
                    if (doFrontend)
                    {
                        if (config.DoCodeCoverageAudit)
                        {
                            await _session.SendAsync<StartPreciseCoverageCommandResponse>(
                                new StartPreciseCoverageCommand()
                                {
                                    CallCount = false,
                                    Detailed = false
                                }, CancelTokenSource.Token);
                            await _session.SendAsync<StartRuleUsageTrackingCommand>(CancelTokenSource.Token);
                        }

                        // Stylesheet and exception handlers only feed the frontend audit, so they
                        // are attached only then.
                        _session.Subscribe<StyleSheetAddedEvent>(OnStyleSheetAdded);
                        _session.Subscribe<ExceptionThrownEvent>(OnExceptionThrown);
                    }

                    if (listenToConsole)
                    {
                        _session.Subscribe<MessageAddedEvent>(OnConsoleMessageAdded);
                        _session.Subscribe<EntryAddedEvent>(OnLogEntryAdded);
                    }

                    // Intercepts only document requests, at both the request stage and the
                    // headers-received stage. Each document is therefore paused twice, and
                    // OnRequestIntercepted can see its status code at the second stage.
                    await _session.SendAsync<SetRequestInterceptionCommandResponse>(
                        new SetRequestInterceptionCommand()
                        {
                            Patterns = new RequestPattern[]
                            {
                                new RequestPattern()
                                {
                                    ResourceType = ResourceType.Document,
                                    InterceptionStage = InterceptionStage.Request,
                                    UrlPattern = "*"
                                },
                                new RequestPattern()
                                {
                                    ResourceType = ResourceType.Document,
                                    InterceptionStage = InterceptionStage.HeadersReceived,
                                    UrlPattern = "*"
                                }
                            }
                        }, CancelTokenSource.Token);

                    // All handlers are attached before Navigate so that no event of the load is
                    // missed.
                    _session.Subscribe<RequestInterceptedEvent>(OnRequestIntercepted);

                    // Record all requests and responses made and returned
                    _session.Subscribe<RequestWillBeSentEvent>(OnRequestWillBeSentEvent);
                    _session.Subscribe<ResponseReceivedEvent>(OnResponseReceived);
                    _session.Subscribe<FrameScheduledNavigationEvent>(OnFrameScheduledNavigation);
                    _session.Subscribe<LoadingFinishedEvent>(OnLoadingFinished);
                    _session.Subscribe<LoadingFailedEvent>(OnLoadingFailed);
                    _session.Subscribe<DomContentEventFiredEvent>(OnDomContentEventFired);
                    _session.Subscribe<LoadEventFiredEvent>(OnLoadEventFired);

                    // Runs in every new document before the page's own scripts. It replaces
                    // attachShadow so every shadow root is created open, which lets the shadow-DOM
                    // flattening in FireLoadEvent read el.shadowRoot; that property is null for
                    // closed roots.
                    _ = (await _session.SendAsync<AddScriptToEvaluateOnNewDocumentCommandResponse>(
                        new AddScriptToEvaluateOnNewDocumentCommand()
                        {
                            Source = @"Element.prototype._attachShadow = Element.prototype.attachShadow;
                                Element.prototype.attachShadow = function () {
                                    return this._attachShadow( { mode: 'open' } );
                                };"
                        }, CancelTokenSource.Token)).Result;

                    if (doWebVitals)
                    {
                        // A buffered long-task observer that pushes name, start time and duration
                        // into window.__lt; FireLoadEvent reads that array to compute
                        // TotalBlockingTime.
                        var jsCls = @"(function(){ window.__lt = []; const longTasksObserver = new PerformanceObserver(function(list) { for (const entry of list.getEntries()) { window.__lt.push({name: entry.name, startTime:entry.startTime, duration: entry.duration}); } }); longTasksObserver.observe( { type: 'longtask', buffered: true } );})()";

                        _ = (await _session.SendAsync<AddScriptToEvaluateOnNewDocumentCommandResponse>(
                            new AddScriptToEvaluateOnNewDocumentCommand()
                            {
                                Source = jsCls,
                            }, CancelTokenSource.Token)).Result;

                        ThrowIfCancelled();

                        // Network and CPU throttling apply only to mobile web-vitals runs. CPU
                        // throttling also needs a positive rate and a host that is not ARM64.
                        if (config.IsMobile)
                        {
                            if (config.ChromeSettings.NetworkSpeed != NetworkSpeed.Unlimited)
                            {
                                await EmulateNetwork(config, chromeSession, CancelTokenSource.Token);
                            }

                            ThrowIfCancelled();

                            if (!_isArm64 && config.ChromeSettings.CPUThrottlingRate > 0)
                            {
                                await EnumlateCPUThrottlingRate(config, chromeSession, CancelTokenSource.Token);
                            }
                        }
                    }

                    // A fixed viewport is always applied before navigating: 360×640 for mobile and
                    // 1350×940 for desktop.
                    if (config.IsMobile)
                    {
                        await SetMobileViewport(config, chromeSession, CancelTokenSource.Token);
                    }
                    else
                    {
                        await SetDesktopViewport(config, chromeSession, CancelTokenSource.Token);
                    }

                    ThrowIfCancelled();

                    // For AMP validation, "#development=1" is appended to the URL, and console
                    // messages are passed to AddConsoleMessage with validateAmp set.
                    var validationUrl = validateAmp ? $"{url}#development=1" : url;
                    var navigate = await _session.SendAsync<NavigateCommandResponse>(
                        new NavigateCommand()
                        {
                            Url = validationUrl
                        }, CancelTokenSource.Token);

                    // After a successful navigation, the main frame id is recorded and this
                    // thread-pool thread blocks until the event is set by FireLoadEvent, a
                    // redirect handler, the abort timer or MakeRequest's cleanup. A null result
                    // skips the wait.
                    var errorText = navigate?.Result?.ErrorText;
                    if (errorText.IsNullOrEmpty())
                    {
                        if (navigate?.Result != null)
                        {
                            frameId = navigate.Result.FrameId;
                            ManualResetRequestEvent?.WaitOne();
                        }
                    }

                    // A navigation error ends the request at once. ERR_TOO_MANY_REDIRECTS is also
                    // recorded as a redirect loop, and the error text becomes an UnknownError
                    // WebException.
                    if (!string.IsNullOrEmpty(errorText))
                    {
                        ThrowIfCancelled();

                        if (string.Equals(errorText, "net::ERR_TOO_MANY_REDIRECTS",
                            StringComparison.CurrentCultureIgnoreCase))
                        {
                            chromeSessionResponse.AddRedirectLoop();
                        }

                        chromeSessionResponse.WebException =
                            new WebException(errorText, WebExceptionStatus.UnknownError);

                        CancelTokenSource.Cancel();

                        return chromeSessionResponse;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation and invalid-operation failures become a timeout WebException
                    // only when the token was cancelled; otherwise they leave no trace on the
                    // response. Any other exception is stored as it is.
                    if (CancelTokenSource.IsCancellationRequested)
                    {
                        chromeSessionResponse.WebException =
                            new WebException("HTTP Request Timeout", WebExceptionStatus.Timeout);
                    }
                }
                catch (InvalidOperationException)
                {
                    if (CancelTokenSource.IsCancellationRequested)
                    {
                        chromeSessionResponse.WebException =
                            new WebException("HTTP Request Timeout", WebExceptionStatus.Timeout);
                    }
                }
                catch (Exception ex)
                {
                    chromeSessionResponse.Exception = ex;
                }

                // Once MakeRequest has timed out or started cleanup, the partial response is
                // returned without running the calculations.
                if (_throwIfCancelled)
                {
                    return chromeSessionResponse;
                }

                // Redirected loads skip both the unused-code calculation and the timing
                // calculation.
                if (!mainDocumentRedirects && doFrontend && config.DoCodeCoverageAudit)
                {
                    chromeSessionResponse.CalculateUnusedCss(_parsedStyleSheets);
                    chromeSessionResponse.CalculateUnusedJs(_parsedScript);
                }

                if (!mainDocumentRedirects)
                {
                    chromeSessionResponse.CalculateTiminigs();
                }

                return chromeSessionResponse;
            }

            Task<ChromeSessionResponse> requestTask = null;
            try
            {
                // Runs StartRequest on the thread pool so this thread can enforce the timeout with
                // a plain wait. If the token is already cancelled when Task.Run starts,
                // StartRequest never runs and the task ends cancelled.
                requestTask = Task.Run<ChromeSessionResponse>(StartRequest, CancelTokenSource.Token);
                var tasks = new Task<ChromeSessionResponse>[] {requestTask};

                // WaitAll returns false after cancallationTime ms. If the task faulted or was
                // cancelled, it throws an AggregateException instead, which the catch below
                // stores.
                if (Task.WaitAll(tasks, cancallationTime))
                {
                    // Returning here still runs the finally block below.
                    return requestTask.Result;
                }
                else
                {
                    // On timeout the flag is set first so ThrowIfCancelled and StartRequest see
                    // it, then the token is cancelled, and the caller receives the partial
                    // response marked TimedOut.
                    _throwIfCancelled = true;
                    CancelTokenSource.Cancel();
                    chromeSessionResponse.TimedOut = true;
                }
            }
            catch (Exception ex)
            {
                chromeSessionResponse.Exception = ex;
            }
            finally
            {
                try
                {
                    // Cleanup order: stop the timer, flag and cancel so handlers and FireLoadEvent
                    // stop at their next check, wake any StartRequest still in WaitOne, mark the
                    // source disposed, then dispose it. Each step has its own try so one failure
                    // does not skip the rest.
                    abortTimer.Enabled = false;
                    abortTimer?.Dispose();

                    _throwIfCancelled = true;
                    if (!CancelTokenSource.IsCancellationRequested)
                    {
                        CancelTokenSource.Cancel();
                    }
                }
                catch
                {
                }

                try
                {
                    // Setting the event before disposing it wakes a StartRequest still blocked
                    // after navigation.
                    ManualResetRequestEvent?.Set();
                    ManualResetRequestEvent?.Dispose();
                }
                catch
                {
                }

                try
                {
                    _throwIfCancelled = true;
                    if (!CancelTokenSource.IsCancellationRequested)
                    {
                        CancelTokenSource.Cancel();
                    }
                }
                catch
                {
                }

                // Must happen before CancelTokenSource is disposed, because ThrowIfCancelled
                // returns early on this flag instead of reading the source.
                _isCancelTokenSourceDisposed = true;

                try
                {
                    // Task.Dispose throws for a task that has not finished, as in the timeout
                    // case, and that exception is swallowed.
                    requestTask?.Dispose();
                }
                catch
                {
                }

                CancelTokenSource?.Dispose();
            }

            return chromeSessionResponse;
        }

        /// <summary>
        /// Throws OperationCanceledException once the request has been cancelled, which stops the
        /// caller's remaining steps. It returns silently after Dispose or after the token source
        /// has been disposed. Any other exception, such as ObjectDisposedException when the source
        /// is disposed between the check and the token read, is swallowed.
        /// </summary>
        private void ThrowIfCancelled()
        {
            try
            {
                if (_isCancelTokenSourceDisposed || _isDisposed)
                {
                    return;
                }

                // If we have called cancel from our timeout timer, then getting HTML doc will fail
                // because we can no longer request DOM nodes.
                if (_throwIfCancelled || (CancelTokenSource != null && CancelTokenSource.IsCancellationRequested))
                {
                    // If only _throwIfCancelled is set and the token itself is not cancelled, this
                    // call does not throw; MakeRequest sets both together.
                    CancelTokenSource?.Token.ThrowIfCancellationRequested();
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Collects everything that needs a loaded page, inside Task.Run. The stages are: main
        /// HTML, rendered DOM, cookies, TTI polyfill, technologies, metrics, the frontend script,
        /// resource bodies, web vitals, coverage, screenshots, axe, and window performance. Early
        /// returns skip all later stages. Any exception in the body, cancellation included, is
        /// stored on the response. The inner finally block always sets requestDone, releasing
        /// StartRequest.
        /// </summary>
        private async Task FireLoadEvent(
            Uri uri,
            IWebsiteAuditorConfiguration config,
            ChromeSessionResponse chromeSessionResponse,
            IChromeSession chromeSession,
            ManualResetEvent requestDone,
            bool doFrontend,
            bool doWebVitals)
        {
            try
            {
                ThrowIfCancelled();

                var sw = Stopwatch.StartNew();

                await Task.Run(async () =>
                {
                    try
                    {
                        chromeSessionResponse.CombineRequestsAndResponses();

                        if (chromeSessionResponse?.UrlEntry?.Response?.Url == null)
                        {
                            return;
                        }

                        if (chromeSessionResponse?.UrlEntry?.Response.Status != 200 &&
                            chromeSessionResponse?.UrlEntry?.Response.Status != 304)
                        {
                            return;
                        }

                        if (chromeSessionResponse?.UrlEntry?.Response.MimeType.IndexOf("html",
                                StringComparison.OrdinalIgnoreCase) == -1)
                        {
                            return;
                        }

                        // The response URL is percent-decoded before its authority is compared.
                        var responseUri = UriUtilities.Create(HttpUtility.UrlDecode(chromeSessionResponse.UrlEntry.Response.Url));
                        if (uri.Authority != responseUri.Authority)
                        {
                            return;
                        }

                        ThrowIfCancelled();
                        ThrowIfCancelled();

                        // The raw server HTML is fetched by the main entry's request id before the
                        // DOM snapshot; without a non-empty body, nothing further is collected.
                        var htmlResponse = (await chromeSession.SendAsync<GetResponseBodyCommandResponse>(
                            new GetResponseBodyCommand
                            {
                                RequestId = chromeSessionResponse.UrlEntry.RequestId
                            }, CancelTokenSource.Token))?.Result;

                        ThrowIfCancelled();

                        if (htmlResponse != null)
                        {
                            chromeSessionResponse.AddHtmlResponse(htmlResponse.Body);
                        }

                        if (chromeSessionResponse.HtmlDocument == null ||
                            chromeSessionResponse.HtmlDocument.ResponseHtml.IsNullOrEmpty())
                        {
                            return;
                        }

                        ThrowIfCancelled();

                        // Waits RenderTimeout seconds so page scripts can change the DOM before
                        // the snapshot. Requests made during the wait are paired right after it.
                        if (config.ChromeSettings.RenderTimeout > 0)
                        {
                            await Task.Delay(config.ChromeSettings.RenderTimeout * 1000);
                        }

                        ThrowIfCancelled();

                        chromeSessionResponse.CombineRequestsAndResponses();

                        var document = await chromeSession.SendAsync<GetDocumentCommandResponse>(
                            new GetDocumentCommand(), CancelTokenSource.Token);
                        var rootNodeId = document.Result?.Root?.NodeId;

                        ThrowIfCancelled();

                        // Appends each shadow root's content to its host's innerHTML, recursing
                        // into nested roots, so the outer HTML snapshot includes it. For example,
                        // a host whose shadow root holds <b>x</b> ends with <b>x</b> added to its
                        // markup. The open-mode override from StartRequest makes shadowRoot
                        // readable.
                        if (rootNodeId.HasValue)
                        {
                            // replace shadow roots with their html
                            _ = (await chromeSession.SendAsync<EvaluateCommandResponse>(
                                new EvaluateCommand()
                                {
                                    ReturnByValue = false,
                                    Expression =
                                        @"const getShadowDomHtml = (shadowRoot) => { let shadowHTML = '';for (let el of shadowRoot.childNodes) {shadowHTML += el.nodeValue || el.outerHTML;}return shadowHTML;};
                                               const replaceShadowDomsWithHtml = (rootElement) => { for (let el of rootElement.querySelectorAll('*')) { if (el.shadowRoot) { replaceShadowDomsWithHtml(el.shadowRoot); el.innerHTML += getShadowDomHtml(el.shadowRoot); } } }; replaceShadowDomsWithHtml(document.body);"
                                }, CancelTokenSource.Token)).Result;

                            ThrowIfCancelled();

                            var outerHtml = (await chromeSession.SendAsync<GetOuterHTMLCommandResponse>(
                                new GetOuterHTMLCommand() {NodeId = rootNodeId}, CancelTokenSource.Token)).Result;

                            ThrowIfCancelled();

                            if (outerHtml != null)
                            {
                                chromeSessionResponse.HtmlDocument.RenderedHtml = outerHtml.OuterHTML;
                            }
                        }

                        // Stops when there is no rendered HTML. The -1 comparison is on a nullable
                        // id, so a null id fails it and only the HTML checks apply.
                        if (rootNodeId == -1 || chromeSessionResponse.HtmlDocument == null ||
                            chromeSessionResponse.HtmlDocument.RenderedHtml.IsNullOrEmpty())
                        {
                            return;
                        }

                        ThrowIfCancelled();

                        // Cookies are read for cookie handling, the frontend audit or the
                        // technology audit, but only EnableCookies writes them back into CookieJar
                        // for later requests. Failures here are ignored so the other stages still
                        // run.
                        if ((config.EnableCookies || doFrontend) || config.DoTechnologiesAudit)
                        {
                            try
                            {
                                var allCookies = (await chromeSession.SendAsync<GetCookiesCommandResponse>(
                                    new GetCookiesCommand(),
                                    CancelTokenSource.Token))?.Result;

                                ThrowIfCancelled();

                                if (allCookies != null)
                                {
                                    chromeSessionResponse.AddCookies(allCookies.Cookies);
                                    if (config.EnableCookies)
                                    {
                                        CookieJar.AddCoookies(uri, allCookies.Cookies);
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }

                        ThrowIfCancelled();

                        if (doWebVitals)
                        {
                            // Injects the TTI polyfill through the addScriptContent template; the
                            // web-vitals block further down calls window.ttiPolyfill.
                            _ = (await chromeSession.SendAsync<EvaluateCommandResponse>(
                                new EvaluateCommand()
                                {
                                    Expression = string.Format(addScriptContent, TtiPolyfillScript)
                                }, CancelTokenSource.Token)).Result;

                            ThrowIfCancelled();
                        }

                        if (doFrontend)
                        {
                            if (config.DoTechnologiesAudit)
                            {
                                // Technology detection runs before the frontend script and the
                                // resource loop.
                                await GetWappalyzer(chromeSession, chromeSessionResponse, CancelTokenSource.Token);

                                ThrowIfCancelled();
                            }

                            // These metrics come from the Performance domain that StartRequest
                            // enables for frontend audits.
                            chromeSessionResponse.AddMetrics((await chromeSession.SendAsync<GetMetricsCommandResponse>(
                                new GetMetricsCommand(), CancelTokenSource.Token)).Result?.Metrics);

                            ThrowIfCancelled();

                            // Runs the embedded frontend script and maps the object it returns
                            // onto the response. A script exception or a missing value leaves
                            // these fields unchanged.
                            var frontendResult = (await chromeSession.SendAsync<EvaluateCommandResponse>(
                                new EvaluateCommand()
                                {
                                    ReturnByValue = true,
                                    Expression = FrontEndScript
                                }, CancelTokenSource.Token))?.Result;

                            ThrowIfCancelled();

                            if (frontendResult?.ExceptionDetails == null)
                            {
                                if (frontendResult?.Result?.Value != null)
                                {
                                    var scriptResult = JObject.FromObject(frontendResult.Result.Value)
                                        .ToObject<FrontendScriptResult>(true);
                                    if (scriptResult != null)
                                    {
                                        if (scriptResult.Images != null)
                                        {
                                            chromeSessionResponse.Images.AddRange(scriptResult.Images);
                                        }

                                        chromeSessionResponse.SmallestFontSize = scriptResult.SmallestFontSize;
                                        chromeSessionResponse.ContentSizesToViewport = scriptResult.ContentSizesToViewport;
                                        chromeSessionResponse.TapTargetsTooSmall = scriptResult.TapTargetsTooSmall;
                                        chromeSessionResponse.MaxNodeDepth = scriptResult.MaxNodeDepth;
                                        chromeSessionResponse.MaxNodeWidth = scriptResult.MaxNodeWidth;
                                        chromeSessionResponse.NodeCount = scriptResult.TotalNodes;
                                    }
                                }
                            }

                            ThrowIfCancelled();

                            // The keys are copied to an array, so entries added by late network
                            // events do not disturb the loop.
                            var urls = chromeSessionResponse.Entries.Keys.ToArray();
                            for (int i = 0; i < urls.Length; i++)
                            {
                                ThrowIfCancelled();

                                var requestId = urls[i];
                                var entry = chromeSessionResponse.Entries[requestId];
                                // Only images, scripts and stylesheets with a response and a URL
                                // pass, and the checks below also require status 200 or 304, a
                                // finished load without failure, and at most 100000 encoded bytes.
                                if ((entry.Type != ResourceType.Image && entry.Type != ResourceType.Script &&
                                     entry.Type != ResourceType.Stylesheet) ||
                                    (entry.Response == null) || string.IsNullOrEmpty(entry.Request?.Url))
                                {
                                    continue;
                                }

                                var response = entry.Response;
                                if (!((response.Status == 200) || (response.Status == 304)))
                                {
                                    continue;
                                }

                                // Without LoadBrowserResources or a frontend audit, no resource
                                // body is gathered.
                                if (!(config.ChromeSettings.LoadBrowserResources || doFrontend))
                                {
                                    entry = null;
                                    continue;
                                }

                                if (!entry.IsLoaded || entry.IsFailed || (entry.EncodedDataLength > 100000))
                                {
                                    continue;
                                }

                                var hash = entry.UrlHash;
                                // Images must be JPEG and at least 4096 bytes. For example, a
                                // 3000-byte JPEG or a 20000-byte PNG is skipped, while a
                                // 20000-byte JPEG gets its body fetched.
                                if ((entry.Type == ResourceType.Image) &&
                                    ((entry.Response.MimeType.IndexOf("jpeg",
                                         StringComparison.InvariantCultureIgnoreCase) == -1) ||
                                     (entry.EncodedDataLength < 4096)))
                                {
                                    continue;
                                }

                                if (entry.Type == ResourceType.Script)
                                {
                                    if (entry.Response.MimeType.IndexOf("javascript",
                                            StringComparison.InvariantCultureIgnoreCase) == -1)
                                    {
                                        continue;
                                    }

                                    // The body comes from the shared cache by URL hash when
                                    // present, so the browser is asked only on a miss.
                                    entry.Body = _parsedScript.ContainsKey(hash)
                                        ? _parsedScript[hash].OrginalText
                                        : string.Empty;
                                }
                                else if (entry.Type == ResourceType.Stylesheet)
                                {
                                    if (entry.Response.MimeType.IndexOf("css",
                                            StringComparison.InvariantCultureIgnoreCase) == -1)
                                    {
                                        continue;
                                    }

                                    entry.Body = _parsedStyleSheets.ContainsKey(hash)
                                        ? _parsedStyleSheets[hash].OrginalText
                                        : string.Empty;
                                }

                                // Missing or empty bodies are requested from the browser, and
                                // Base64Encoded records whether the returned body is base64.
                                if (entry.Body.IsNullOrEmpty())
                                {
                                    var response2 = (await chromeSession.SendAsync<GetResponseBodyCommandResponse>(
                                            new GetResponseBodyCommand
                                            {
                                                RequestId = requestId
                                            }, CancelTokenSource.Token))
                                        ?.Result;
                                    ThrowIfCancelled();
                                    if (response2 != null)
                                    {
                                        entry.Base64Encoded = response2.Base64Encoded;
                                        entry.Body = response2.Body;
                                    }
                                }

                                ThrowIfCancelled();

                                // New script bodies go into the shared cache only when the
                                // response treats the URL as a first-party CDN. With TryAdd, when
                                // several instances add the same hash, the first stored entry
                                // stays.
                                if (entry.Body.IsNotNullOrEmpty() && entry.Type == ResourceType.Script)
                                {
                                    if (!_parsedScript.ContainsKey(hash) || _parsedScript[hash] == null)
                                    {
                                        var ps = new ParsedScript()
                                        {
                                            OrginalText = entry.Body,
                                            UrlHash = entry.UrlHash,
                                            Url = entry.Request.Url,
                                        };

                                        if (chromeSessionResponse.IsFirstPartyCdn(entry.Uri))
                                        {
                                            if (!_parsedScript.ContainsKey(entry.UrlHash))
                                            {
                                                _parsedScript.TryAdd(entry.UrlHash, ps);
                                            }
                                        }
                                    }
                                }

                                // With LoadBrowserResources off, the loop stops after the first
                                // entry that reaches this point, so at most one resource body is
                                // gathered.
                                if (!config.ChromeSettings.LoadBrowserResources)
                                    break;

                                entry = null;
                            }

                            urls = null;
                        }

                        if (doWebVitals)
                        {
                            // TTI comes from the polyfill's promise. AwaitPromise makes Evaluate
                            // wait for the promise and return its number.
                            var enableFcpLcpWebVitals = @"window.ttiPolyfill.getFirstConsistentlyInteractive().then((tti) => { return tti; });";

                            var webVitals = (await chromeSession.SendAsync<EvaluateCommandResponse>(
                                new EvaluateCommand()
                                {
                                    ReturnByValue = true,
                                    AwaitPromise = true,
                                    UserGesture = true,
                                    Expression = enableFcpLcpWebVitals
                                }, CancelTokenSource.Token))?.Result;

                            if (webVitals != null)
                            {
                                if (webVitals.Result?.Value != null)
                                {
                                    chromeSessionResponse.TimeToInteractive =
                                        Convert.ToDouble(webVitals.Result.Value);
                                }
                            }

// CLS and LCP
                            ThrowIfCancelled();
                            // Installs buffered observers, so entries recorded before installation
                            // still count. The layout-shift sum skips shifts that follow recent
                            // input. LCP keeps the last entry's render time, falling back to its
                            // load time. Both observers disconnect when the page becomes hidden.
                            var enableClsLcpWebVitals =
                                @"!function(){window.cumulativeLayoutShiftScore=0;const e=new PerformanceObserver(e=>{for(const t of e.getEntries())t.hadRecentInput||(window.cumulativeLayoutShiftScore+=t.value)});e.observe({type:'layout-shift',buffered:!0}),document.addEventListener('visibilitychange',()=>{'hidden'===document.visibilityState&&(e.takeRecords(),e.disconnect())}),window.largestContentfulPaint=0;const t=new PerformanceObserver(e=>{const t=e.getEntries(),n=t[t.length-1];window.largestContentfulPaint=n.renderTime||n.loadTime});t.observe({type:'largest-contentful-paint',buffered:!0}),document.addEventListener('visibilitychange',()=>{'hidden'===document.visibilityState&&(t.takeRecords(),t.disconnect())})}();";

                            _ = (await chromeSession.SendAsync<EvaluateCommandResponse>(
                                new EvaluateCommand()
                                {
                                    ReturnByValue = true,
                                    Expression = enableClsLcpWebVitals
                                }, CancelTokenSource.Token))?.Result;

                            webVitals = null;
                            ThrowIfCancelled();

                            // Read right after the observers are installed, so the values reflect
                            // the buffered entries up to this moment.
                            webVitals = (await chromeSession.SendAsync<EvaluateCommandResponse>(
                                new EvaluateCommand()
                                {
                                    ReturnByValue = true,
                                    Expression = "window.cumulativeLayoutShiftScore"
                                }, CancelTokenSource.Token))?.Result;

                            ThrowIfCancelled();

                            if (webVitals != null)
                            {
                                if (webVitals.Result?.Value != null)
                                {
                                    chromeSessionResponse.CumulativeLayoutShiftScore =
                                        Convert.ToDouble(webVitals.Result.Value);
                                }
                            }

                            ThrowIfCancelled();

// LCP

                            webVitals = (await chromeSession.SendAsync<EvaluateCommandResponse>(
                                new EvaluateCommand()
                                {
                                    ReturnByValue = true,
                                    Expression = "window.largestContentfulPaint"
                                }, CancelTokenSource.Token))?.Result;

                            ThrowIfCancelled();

                            if (webVitals != null)
                            {
                                if (webVitals.Result?.Value != null)
                                {
                                    chromeSessionResponse.LargestContentfulPaint =
                                        Convert.ToDouble(webVitals.Result.Value);
                                }
                            }

                            ThrowIfCancelled();

// TBT

                            webVitals = (await chromeSession.SendAsync<EvaluateCommandResponse>(
                                new EvaluateCommand()
                                {
                                    ReturnByValue = true,
                                    Expression =
                                        @"const result = {}; window.performance.getEntriesByType('paint').map(entry => { result[entry.name] = entry.startTime; }); result"
                                }, CancelTokenSource.Token))?.Result;

                            ThrowIfCancelled();

                            // FCP is read from the paint entries. TBT starts at 0 and is computed
                            // only when TTI exceeds FCP.
                            if (webVitals != null && webVitals.Result?.Value != null)
                            {
                                var fcpLcp = JObject.FromObject(webVitals.Result.Value);
                                chromeSessionResponse.FirstContentfulPaint =
                                    fcpLcp["first-contentful-paint"].ToObject<double>();
                                chromeSessionResponse.TotalBlockingTime = 0;

                                if (chromeSessionResponse.TimeToInteractive >
                                    chromeSessionResponse.FirstContentfulPaint)
                                {
                                    webVitals = (await chromeSession.SendAsync<EvaluateCommandResponse>(
                                        new EvaluateCommand()
                                        {
                                            ReturnByValue = true,
                                            Expression = "window.__lt"
                                        }, CancelTokenSource.Token))?.Result;

                                    ThrowIfCancelled();

                                    if (webVitals != null && webVitals.Result?.Value != null)
                                    {
                                        var timeToInteractive =
                                            chromeSessionResponse.TimeToInteractive;
                                        var firstContentfulPaint =
                                            chromeSessionResponse.FirstContentfulPaint;
                                        double totalBlockingTime = 0;

                                        var longTasks = JArray.FromObject(webVitals.Result.Value)
                                            .ToObject<List<PerformanceObserverEntry>>(true);
                                        // Each long task of at least 50 ms is clipped to the
                                        // window from FCP to TTI, and the part beyond 50 ms is
                                        // added. Example with FCP 1000 and TTI 5000: a task
                                        // starting at 900 lasting 300 ends at 1200, is clipped to
                                        // 1000–1200, and adds 150. A task starting at 4950 lasting
                                        // 100 clips to 4950–5000, which is 50 ms, and adds 0.
                                        foreach (var task in longTasks)
                                        {
                                            ThrowIfCancelled();

                                            if (task.Duration < 50)
                                            {
                                                continue;
                                            }

                                            var taskEnd = task.StartTime + task.Duration;
                                            if ((taskEnd < firstContentfulPaint)
                                                || (task.StartTime > timeToInteractive))
                                            {
                                                continue;
                                            }

                                            var start = Math.Max(task.StartTime, firstContentfulPaint);
                                            var end = Math.Min(taskEnd, timeToInteractive);

                                            var time = end - start;
                                            if (time < 50)
                                            {
                                                continue;
                                            }

                                            totalBlockingTime += (time - 50);
                                        }

                                        // Taken from the last array element, short tasks included.
                                        if (longTasks.Count > 0)
                                        {
                                            var val = longTasks.Last();
                                            chromeSessionResponse.LastLongTaskStartTime = val.StartTime;
                                        }

                                        chromeSessionResponse.TotalBlockingTime = totalBlockingTime;
                                    }
                                }
                            }

                            ThrowIfCancelled();
                        }

                        if (doFrontend && config.DoCodeCoverageAudit)
                        {
                            // Coverage is taken and then stopped. Stopping rule tracking returns
                            // the CSS rule usage, and both results go to the response.
                            var precisecoverage = (await chromeSession
                                .SendAsync<TakePreciseCoverageCommandResponse>(
                                    new TakePreciseCoverageCommand(),
                                    CancelTokenSource.Token)).Result;

                            ThrowIfCancelled();

                            _ = (await chromeSession.SendAsync<StopPreciseCoverageCommandResponse>(
                                new StopPreciseCoverageCommand(),
                                CancelTokenSource.Token)).Result;

                            ThrowIfCancelled();

                            chromeSessionResponse.AddScriptCoverage(precisecoverage.Result);

                            ThrowIfCancelled();

                            var e = await chromeSession.SendAsync<StopRuleUsageTrackingCommandResponse>(
                                new StopRuleUsageTrackingCommand(), CancelTokenSource.Token);
                            ThrowIfCancelled();

                            chromeSessionResponse.AddCssRuleUsage(e.Result.RuleUsage);
                            ThrowIfCancelled();
                        }

                        // Screenshots need the document root for the body query; the body node's
                        // box model provides each capture height.
                        if (rootNodeId.HasValue && config.ChromeSettings.DoScreenCapture)
                        {
                            CommandResponse<QuerySelectorCommandResponse> bodyResponse = await chromeSession.SendAsync(
                                new QuerySelectorCommand { NodeId = rootNodeId.Value, Selector = "body" },
                                CancelTokenSource.Token);
                            var bodyNodeId = bodyResponse.Result.NodeId;

                            // take screenshots
                            if (config.ChromeSettings.DoScreenCapture && config.ChromeSettings.DoMobileScreenCapture)
                            {
                                // set up viewport and get full page screenshot
                                _ = (await chromeSession.SendAsync<GetLayoutMetricsCommandResponse>(
                                    new GetLayoutMetricsCommand(), CancelTokenSource.Token)).Result;
                                // The mobile capture uses the body's full height. For example, a
                                // body 4200 high gives a 360 by 4200 mobile-mode screenshot at
                                // scale 1, in JPEG at quality 85.
                                var bmr = await chromeSession.SendAsync<GetBoxModelCommandResponse>(
                                    new GetBoxModelCommand() {NodeId = bodyNodeId},
                                    CancelTokenSource.Token);
                                var m = bmr.Result.Model;

                                await chromeSession.SendAsync<SetVisibleSizeCommandResponse>(
                                    new SetVisibleSizeCommand() {Width = MobilePixelWidth, Height = m.Height},
                                    CancelTokenSource.Token);
                                await chromeSession.SendAsync<SetDeviceMetricsOverrideCommandResponse>(
                                    new SetDeviceMetricsOverrideCommand()
                                    {
                                        Width = MobilePixelWidth,
                                        Height = m.Height,
                                        DeviceScaleFactor = 1,
                                        ScreenWidth = MobilePixelWidth,
                                        ScreenHeight = m.Height,
                                        Scale = 1,
                                        Mobile = true,
                                        Fitwindow = false
                                    }, CancelTokenSource.Token);
                                await chromeSession.SendAsync<SetPageScaleFactorCommandResponse>(
                                    new SetPageScaleFactorCommand() {PageScaleFactor = 1}, CancelTokenSource.Token);

                                // Gives the page 120 ms after resizing before the capture.
                                await Task.Delay(120);

                                var cachedMobileResponse =
                                    await chromeSession
                                        .SendAsync<CaptureScreenshotCommandResponse>(
                                            new CaptureScreenshotCommand()
                                            {
                                                Format = "jpeg",
                                                Quality = 85
                                            }, CancelTokenSource.Token);
                                chromeSessionResponse.ChromeScreenCaptures.Base64MobileScreenCapture =
                                    cachedMobileResponse?.Result?.Data;
                            }

                            // The desktop size is restored whether or not a mobile capture ran, so
                            // the tab ends at 1350 by 940 even for a mobile audit.
                            ThrowIfCancelled();

                            // restore viewport
                            await chromeSession.SendAsync<SetDeviceMetricsOverrideCommandResponse>(
                                new SetDeviceMetricsOverrideCommand()
                                {
                                    Width = DesktopPixelWidth,
                                    Height = DesktopPixelHeight,
                                    Scale = 1
                                }, CancelTokenSource.Token);
                            await chromeSession.SendAsync<SetVisibleSizeCommandResponse>(
                                new SetVisibleSizeCommand()
                                {
                                    Width = DesktopPixelWidth,
                                    Height = DesktopPixelHeight
                                }, CancelTokenSource.Token);

                            if (config.ChromeSettings.DoScreenCapture && config.ChromeSettings.DoDesktopScreenCapture)
                            {
                                // The body is measured again at desktop width, and the capture
                                // height follows that measurement.
                                var bmr = await chromeSession.SendAsync<GetBoxModelCommandResponse>(
                                    new GetBoxModelCommand() {NodeId = bodyNodeId},
                                    CancelTokenSource.Token);
                                var m = bmr.Result.Model;

                                await chromeSession.SendAsync<SetVisibleSizeCommandResponse>(
                                    new SetVisibleSizeCommand()
                                    {
                                        Width = DesktopPixelWidth,
                                        Height = m.Height
                                    }, CancelTokenSource.Token);
                                await chromeSession.SendAsync<SetDeviceMetricsOverrideCommandResponse>(
                                    new SetDeviceMetricsOverrideCommand()
                                    {
                                        Width = DesktopPixelWidth,
                                        Height = m.Height,
                                        Scale = 1
                                    }, CancelTokenSource.Token);

                                await Task.Delay(120);

                                // do desktop device screenshot
                                var cachedDeskResponse =
                                    await chromeSession
                                        .SendAsync<CaptureScreenshotCommandResponse>(
                                            new CaptureScreenshotCommand()
                                            {
                                                Format = "jpeg",
                                                Quality = 85
                                            }, CancelTokenSource.Token);
                                chromeSessionResponse.ChromeScreenCaptures.Base64DesktopScreenCapture =
                                    cachedDeskResponse?.Result?.Data;
                            }
                        }

// do axe things, but only when we are requested
                        if (config.DoAccessibilityAudit)
                        {
                            // Injects the axe script, then runs it on the document with WCAG 2 A
                            // and AA tags, without iframes or passing results, and with a few
                            // rules switched on or off.
                            _ = (await chromeSession.SendAsync<EvaluateCommandResponse>(new EvaluateCommand()
                                {
                                    ReturnByValue = true,
                                    Expression = AxeScript
                                }, CancelTokenSource.Token))
                                ?.Result;

                            var axeResult = (await chromeSession.SendAsync<EvaluateCommandResponse>(new EvaluateCommand()
                                {
                                    ReturnByValue = true,
                                    AwaitPromise =  true,
                                    Expression = @"axe.run(window.document, {
                                                                elementRef: false,
                                                                iframes: false,
                                                                runOnly: {
                                                                    type: 'tag',
                                                                    values: ['wcag2a', 'wcag2aa']
                                                                },         
                                                                reporter : 'no-passes',
                                                                rules: {
                                                                    'tabindex': {enabled: true},
                                                                    'table-fake-caption': {enabled: true},
                                                                    'td-has-header': {enabled: true},
                                                                    'area-alt': {enabled: false},
                                                                    'blink': {enabled: false},
                                                                    'server-side-image-map': {enabled: false}
                                                                }
                                                           })"
                                }, CancelTokenSource.Token))
                                .Result;
                            // Whatever value axe resolves to is handed to AddAxeResults, including
                            // null when the evaluation returned nothing.
                            chromeSessionResponse.AddAxeResults(axeResult?.Result?.Value);
                        }

                        ThrowIfCancelled();

                        if (doFrontend)
                        {
                            // Window performance timings are gathered last, only for frontend
                            // audits.
                            chromeSessionResponse.WindowPerformance = await GetPerformanceTimings(chromeSession, CancelTokenSource.Token);

                            ThrowIfCancelled();
                        }
                    }
                    catch (Exception ex1)
                    {
                        // Any failure, including the OperationCanceledException from
                        // ThrowIfCancelled, ends this pass here and is stored as Exception.
                        chromeSessionResponse.Exception = ex1;
                    }
                    finally
                    {
                        try
                        {
                            // Runs on every path, early returns included, releasing the WaitOne in
                            // StartRequest.
                            requestDone.Set();
                        }
                        catch
                        {
                        }
                    }
                }, CancelTokenSource.Token);

                // The time logged covers the whole Task.Run body, including its render delay.
                Debug.WriteLine($"FireLoadEvent->Speed: {sw.ElapsedMilliseconds} ms");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Subscribes handlers that append DataCollected trace events to the response and complete
        /// the source on TracingComplete, sends End, then awaits completion. Once the token is
        /// cancelled, both handlers ignore their events, so completion is never signalled in that
        /// case.
        /// </summary>
        private async Task<bool> StopTracing(IChromeSession chromeSession, ChromeSessionResponse chromeSessionResponse,
            CancellationToken token)
        {
            var taskWrapper = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            chromeSession.Subscribe<DataCollectedEvent>(dataCollectedEvent =>
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                var events =
                    JArray.FromObject(dataCollectedEvent.Value).ToObject<List<Trace>>(true);
                chromeSessionResponse.TraceEvents.AddRange(events);
            });

            chromeSession.Subscribe<TracingCompleteEvent>(tracingCompleteEvent =>
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                taskWrapper.TrySetResult(true);
            });

            var end = await chromeSession.SendAsync<EndCommandResponse>(
                new EndCommand(),
                CancelTokenSource.Token);

            var val = end.Result;
            return await taskWrapper.Task;
        }

        /// <summary>
        /// Defines the app definitions as a page constant, then runs the init script, the library
        /// script, and the wrapper with "####url####" replaced by the response's URL, awaiting the
        /// wrapper's promise. Each returned entry's name becomes a WappalyzerApplication.
        /// </summary>
        private async Task GetWappalyzer(IChromeSession chromeSession, ChromeSessionResponse chromeSessionResponse,
            CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            _ = (await chromeSession.SendAsync<EvaluateCommandResponse>(
                new EvaluateCommand()
                {
                    ReturnByValue = true,
                    Expression = "const wappalyzerApps = " + WappalyzerApps + ";"
                }, token))?.Result;

            _ = (await chromeSession.SendAsync<EvaluateCommandResponse>(
                new EvaluateCommand()
                {
                    ReturnByValue = true,
                    Expression = WappalyzerInit
                }, token))?.Result;

            _ = (await chromeSession.SendAsync<EvaluateCommandResponse>(
                new EvaluateCommand()
                {
                    ReturnByValue = true,
                    Expression = WappalyzerScript
                }, token))?.Result;


            var response = (await chromeSession.SendAsync<EvaluateCommandResponse>(
                new EvaluateCommand()
                {
                    AwaitPromise = true,
                    ReturnByValue = true,
                    Expression = WappalyzerWrapper.Replace("####url####", chromeSessionResponse.Uri.ToFullUrl())
                }, token))?.Result;

            if (response?.Result?.Value != null)
            {
                var technologies = JObject.FromObject(response?.Result?.Value);

                // More than 50 detected entries are discarded entirely; for example, 51 entries
                // add nothing, while 50 are all recorded.
                if (technologies.Count > 50)
                {
                    return;
                }

                foreach (var tech in technologies)
                {
                    if (tech.Value != null)
                    {
                        chromeSessionResponse.Applications
                            .Add(new WappalyzerApplication() {Name = tech.Value["name"].ToObject<string>()});
                    }
                }
            }
        }

        /// <summary>
        /// Parses ChromeSettings.DeviceName case-insensitively into DeviceDescriptorName, falling
        /// back to IPhoneX for an empty or unknown name. It then applies that device's viewport
        /// size, scale and user agent.
        /// </summary>
        public async Task SetMobileDevice(IWebsiteAuditorConfiguration config, IChromeSession chromeSession,
            CancellationToken token)
        {
            DeviceDescriptorName descriptorName = DeviceDescriptorName.IPhoneX;
            if (config.ChromeSettings.DeviceName.IsNotNullOrEmpty())
            {
                if (!Enum.TryParse(config.ChromeSettings.DeviceName, true, out descriptorName))
                {
                    descriptorName = DeviceDescriptorName.IPhoneX;
                }
            }

            var mobileDevice = ChromeSessionInstance.Devices[descriptorName];

            await chromeSession.SendAsync<SetDeviceMetricsOverrideCommandResponse>(
                new SetDeviceMetricsOverrideCommand()
                {
                    Width = mobileDevice.ViewPort.Width,
                    Height = mobileDevice.ViewPort.Height,
                    Scale = mobileDevice.ViewPort.Scale
                }, token);

            await chromeSession.SendAsync<SetVisibleSizeCommandResponse>(new SetVisibleSizeCommand()
            {
                Width = mobileDevice.ViewPort.Width,
                Height = mobileDevice.ViewPort.Height
            }, CancelTokenSource.Token);

            await chromeSession.SendAsync<SetUserAgentOverrideCommandResponse>(
                new SetUserAgentOverrideCommand()
                {
                    UserAgent = mobileDevice.UserAgent
                }, CancelTokenSource.Token);
        }

        /// <summary>
        /// Emulates a 360 by 640 portrait phone with device scale factor 2.625 and sets the visible
        /// size to match.
        /// </summary>
        public async Task SetMobileViewport(IWebsiteAuditorConfiguration config, IChromeSession chromeSession,
            CancellationToken token)
        {
            await chromeSession.SendAsync<SetDeviceMetricsOverrideCommandResponse>(new SetDeviceMetricsOverrideCommand()
            {
                Width = MobilePixelWidth,
                Height = MobilePixelHeight,
                Scale = 1,
                DeviceScaleFactor = 2.625D,
                ScreenOrientation = new Protocol.Chrome.Emulation.ScreenOrientation()
                {
                    Angle = 0,
                    Type = "portraitPrimary"
                }
            }, CancelTokenSource.Token);
            await chromeSession.SendAsync<SetVisibleSizeCommandResponse>(new SetVisibleSizeCommand()
            {
                Width = MobilePixelWidth,
                Height = MobilePixelHeight
            }, CancelTokenSource.Token);
        }

        /// <summary>
        /// Emulates a 1350 by 940 desktop at scale and device scale factor 1, and sets the visible
        /// size to match.
        /// </summary>
        public async Task SetDesktopViewport(IWebsiteAuditorConfiguration config, IChromeSession chromeSession,
            CancellationToken token)
        {
            await chromeSession.SendAsync<SetDeviceMetricsOverrideCommandResponse>(new SetDeviceMetricsOverrideCommand()
            {
                Width = DesktopPixelWidth,
                Height = DesktopPixelHeight,
                Scale = 1,
                DeviceScaleFactor = 1
            }, CancelTokenSource.Token);
            await chromeSession.SendAsync<SetVisibleSizeCommandResponse>(new SetVisibleSizeCommand()
            {
                Width = DesktopPixelWidth,
                Height = DesktopPixelHeight
            }, CancelTokenSource.Token);
        }

        /// <summary>
        /// Enables the ServiceWorker domain for this session.
        /// </summary>
        public async Task EnableServiceWorker(IChromeSession chromeSession, CancellationToken token)
        {
            await chromeSession.SendAsync<ServiceWorkerEnableCommandResponse>(new ServiceWorkerEnableCommand(), token);
        }

        /// <summary>
        /// Passes the configured rate through unchanged; StartRequest calls this only with a
        /// positive rate.
        /// </summary>
        public async Task EnumlateCPUThrottlingRate(IWebsiteAuditorConfiguration config, IChromeSession chromeSession,
            CancellationToken token)
        {
            await chromeSession.SendAsync<SetCPUThrottlingRateCommandResponse>(new SetCPUThrottlingRateCommand()
            {
                Rate = config.ChromeSettings.CPUThrottlingRate
            }, token);
        }

        /// <summary>
        /// Maps NetworkSpeed to latency and throughput values, then scales both throughputs by 1024
        /// divided by 8, rounding halves away from zero. For example, Gsm's 1638.4 gives 209715.2,
        /// sent as 209715, and Lte's 50 gives 6400.
        /// </summary>
        private async Task EmulateNetwork(IWebsiteAuditorConfiguration config,
            IChromeSession chromeSession,
            CancellationToken token)
        {
            int latency = 0;
            decimal downloadThroughput = 0;
            decimal uploadThroughput = 0;

            switch (config.ChromeSettings.NetworkSpeed)
            {
                case NetworkSpeed.Lte:
                    latency = 500;
                    downloadThroughput = 50M;
                    uploadThroughput = 20M;
                    break;
                case NetworkSpeed.LteAdvanced:
                    latency = 300;
                    downloadThroughput = 250M;
                    uploadThroughput = 50M;
                    break;
                case NetworkSpeed.Lte5G:
                    latency = 150;
                    downloadThroughput = 450M;
                    uploadThroughput = 150M;
                    break;
                case NetworkSpeed.Lte4G:
                    latency = 100;
                    downloadThroughput = 750M;
                    uploadThroughput = 250M;
                    break;
                case NetworkSpeed.Dsl:
                    latency = 40;
                    downloadThroughput = 1536.0M;
                    uploadThroughput = 750M;
                    break;
                case NetworkSpeed.Sl4g:
                    latency = 20;
                    downloadThroughput = 4096M;
                    uploadThroughput = 3072M;
                    break;
                case NetworkSpeed.Edge:
                    latency = 5;
                    downloadThroughput = 2048M;
                    uploadThroughput = 1024M;
                    break;
                case NetworkSpeed.EdgeEnhanced:
                    latency = 2;
                    downloadThroughput = 30720M;
                    uploadThroughput = 15360M;
                    break;
                case NetworkSpeed.Gsm:
                    latency = 150;
                    downloadThroughput = 1638.4M;
                    uploadThroughput = 750M;
                    break;
                // Unlimited or any unmapped speed sends nothing, leaving network conditions
                // unchanged.
                default:
                    return;
            }

            await chromeSession.SendAsync<EmulateNetworkConditionsCommandResponse>(
                new EmulateNetworkConditionsCommand()
                {
                    Offline = false,
                    Latency = latency,
                    DownloadThroughput =
                        (int) Math.Round(downloadThroughput * 1024 / 8, 0, MidpointRounding.AwayFromZero),
                    UploadThroughput =
                        (int) Math.Round(uploadThroughput * 1024 / 8, 0, MidpointRounding.AwayFromZero),
                }, token);
        }

        /// <summary>
        /// JSON.stringify turns window.performance and its resource entries into one string, which
        /// is returned by value and deserialized into WindowPerformance. A script exception, a
        /// missing value or a deserialization failure yields null.
        /// </summary>
        private async Task<WindowPerformance> GetPerformanceTimings(IChromeSession chromeSession,
            CancellationToken token)
        {
            var js = "let total = window.performance; let entries = total.getEntriesByType('resource'); JSON.stringify({ total, entries });";

            var result = (await chromeSession.SendAsync<EvaluateCommandResponse>(new EvaluateCommand()
            {
                ReturnByValue = true,
                Expression = js
            }, token))?.Result;
            try
            {
                if ((result?.ExceptionDetails == null) && result != null)
                {
                    if (result.Result?.Value != null)
                    {
                        return JsonConvert.DeserializeObject<WindowPerformance>(result.Result.Value.ToString());
                    }
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
