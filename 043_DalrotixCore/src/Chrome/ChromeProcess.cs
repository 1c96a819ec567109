/*
 * Starts one Chromium process with remote debugging, connects PuppeteerSharp to it over the
 * DevTools websocket, and loads single URLs in fresh tabs to fill a ChromeSessionResponse.
 * LaunchNewChromeInstance picks an executable, makes a per-launch profile folder, starts the
 * process and blocks until standard error reports the websocket endpoint. GetResponse then runs
 * LoadAsync synchronously; LoadAsync connects lazily through ConnectAsync and hands a new tab to
 * LoadPageAsync, which configures, navigates, settles and runs the audits. The process, profile
 * folder, endpoint and browser connection are guarded by _sync and cleared together by
 * StopProcess, which runs before every launch and after a failed one. Static members record the
 * ids of started processes for the static Kill, and the outcome of the last launch.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using PuppeteerSharp;
using PuppeteerSharp.BrowserData;
using PuppeteerSharp.PageCoverage;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Accessibility;
using Dalrotix.Core.Accessibility.Cdp;
using Dalrotix.Core.Axe;
using Dalrotix.Core.Crawler.DecisionMakers;
using Dalrotix.Core.Chrome.Cdp;
using Dalrotix.Core.Frontend;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Chrome;

/// <summary>
/// One browser process started for crawling, with remote debugging on a port the browser picks.
/// The executable is the downloaded build when one is handed in, else the build installed under
/// the browsers directory, else Debian's chromium (/usr/bin/chromium). The static members carry
/// the outcome of the start-up launch test for the scheduler and the UI.
/// </summary>
public sealed class ChromeProcess : Dalrotix.WebsiteAuditor.Abstractions.Chrome.IChromeProcess
{
    private const string SystemChromiumPath = "/usr/bin/chromium";
    /// <summary>
    /// Upper bound for WaitUntilListening; past it the launch throws a TimeoutException carrying
    /// the error lines collected so far.
    /// </summary>
    private static readonly TimeSpan LaunchTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Processes this application started, so Kill never touches a browser the user runs.</summary>
    private static readonly ConcurrentDictionary<int, byte> StartedProcessIds = new();

    private readonly ChromeProcessOptions _options;
    private readonly ILogger _logger;
    /// <summary>
    /// Guards _process, _userDataDirectory, _headless, _webSocketEndpoint and _browser; StopProcess
    /// expects its caller to hold it.
    /// </summary>
    private readonly Lock _sync = new();
    private Process? _process;
    private string? _userDataDirectory;
    /// <summary>
    /// Remembered from the last launch so RestartIfNeeded relaunches in the same mode; before any
    /// launch it is headless.
    /// </summary>
    private bool _headless = true;
    /// <summary>
    /// Set only after a successful launch and cleared by StopProcess; ConnectAsync throws while it
    /// is null.
    /// </summary>
    private string? _webSocketEndpoint;
    /// <summary>
    /// Cached Puppeteer connection, reused by ConnectAsync while it reports IsConnected.
    /// </summary>
    private IBrowser? _browser;

    public ChromeProcess(ChromeProcessOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        // Falls back to Logger.None so the logging calls further down need no null checks.
        _logger = (options.Logger ?? Serilog.Core.Logger.None).ForContext<ChromeProcess>();
    }

    /// <summary>
    /// Volatile, so a thread reading the flag sees a write made on another thread without taking a
    /// lock.
    /// </summary>
    public static volatile bool FatalChromeLaunchError;

    public static volatile bool StartupLaunchAttempted;

    /// <summary>
    /// Every launch writes it: None on success, otherwise ChromeLaunchRecovery.Classify of the
    /// exception that ended the launch.
    /// </summary>
    public static LaunchFailureReason LastLaunchFailureReason { get; private set; }

    /// <summary>The executable the last launch used; null until a launch found one.</summary>
    public static string? ChromeExecutablePath { get; private set; }

    /// <summary>The folder the pinned build is installed in (and its archive downloaded to).</summary>
    public static string BuildInstallDirectory(string applicationDataDirectory)
        => Path.Combine(
            applicationDataDirectory,
            "Browsers",
            ChromeProcessDefaults.Browser.ToString(),
            $"{CurrentPlatform()}-{ChromeProcessDefaults.BuildId}");

    /// <summary>Kills every browser this application started, and leftover headless shells of an earlier run.</summary>
    public static void Kill(ILogger logger)
    {
        // Keys returns a copy of the ids, so removing entries inside the loop is allowed; every id
        // is removed whether the kill succeeded, failed or found no process.
        foreach (var processId in StartedProcessIds.Keys)
        {
            try
            {
                // GetProcessById throws ArgumentException when no process has the id, which the
                // first catch treats as already exited.
                using var process = Process.GetProcessById(processId);
                process.Kill(entireProcessTree: true);
            }
            catch (ArgumentException)
            {
                // already gone
            }
            catch (Exception exception)
            {
                logger.Warning(exception, "Could not kill Chrome process {ChromeProcessId}", processId);
            }

            StartedProcessIds.TryRemove(processId, out _);
        }

        // Second pass matches by process name, so it also reaches browsers started by an earlier
        // run that are not in StartedProcessIds.
        foreach (var process in Process.GetProcessesByName(ChromeProcessDefaults.ProcessName))
        {
            // Disposes each Process handle returned by GetProcessesByName, also when Kill throws.
            using (process)
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch (Exception exception)
                {
                    logger.Warning(exception, "Could not kill leftover Chrome process {ChromeProcessId}", process.Id);
                }
            }
        }
    }

    public int ChromeProcessId
    {
        get
        {
            lock (_sync)
            {
                // Returns -1 while no process is held, for example before the first launch or
                // after Close.
                return _process?.Id ?? -1;
            }
        }
    }

    public bool IsRunning
    {
        get
        {
            lock (_sync)
            {
                // True only while a process is held and has not exited; a browser that crashed on
                // its own reads false, which is what RestartIfNeeded checks.
                return _process is { HasExited: false };
            }
        }
    }

    public void LaunchNewChromeInstance(bool headless = true)
    {
        // The whole launch runs under the lock, including the wait of up to LaunchTimeout for the
        // debugging port, so Close, ConnectAsync's state read and other launches wait for it.
        lock (_sync)
        {
            _headless = headless;
            // Stops any previous browser first, so an instance holds at most one process and the
            // old profile folder is removed before a new one is made.
            StopProcess();

            try
            {
                var executablePath = ResolveExecutablePath()
                    ?? throw new FileNotFoundException("No Chrome executable: none downloaded, none installed under the browsers directory, and no " + SystemChromiumPath);
                // A new folder per launch, named from a GUID in "N" format (32 hex digits, no
                // hyphens), so no two launches share a browser profile.
                _userDataDirectory = Path.Combine(_options.TempDirectory ?? Path.GetTempPath(), "chrome-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(_userDataDirectory);

                // UseShellExecute must be false for standard output and error to be redirected.
                var startInfo = new ProcessStartInfo(executablePath)
                {
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                };
                // Arguments is an iterator, so it runs here, after _userDataDirectory was set
                // above; ArgumentList passes each item as one argument, so a folder path with
                // spaces needs no quoting.
                foreach (var argument in Arguments(headless))
                {
                    startInfo.ArgumentList.Add(argument);
                }

                var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Chrome did not start: " + executablePath);
                _process = process;
                // Recorded right after start and before the port wait, so the static Kill can
                // reach this browser even when the wait times out or throws.
                StartedProcessIds.TryAdd(process.Id, 0);
                // Standard output is read and dropped so its redirected pipe keeps draining while
                // the browser writes to it.
                process.OutputDataReceived += (_, _) => { };
                process.BeginOutputReadLine();
                // Blocks until the endpoint line arrives, or throws on timeout or on the browser
                // closing its error stream first.
                _webSocketEndpoint = WaitUntilListening(process);

                // Saved only after the endpoint was read, so ResolveExecutablePath's second choice
                // is a path that has launched before.
                ChromeExecutablePath = executablePath;
                LastLaunchFailureReason = LaunchFailureReason.None;
                _logger.Information("Chrome started {ChromeProcessId} from {ChromeExecutablePath}", process.Id, executablePath);
            }
            catch (Exception exception)
            {
                // The reason is classified before cleanup; StopProcess then kills the half-started
                // process, drops its id and deletes the profile folder before the original
                // exception is rethrown.
                LastLaunchFailureReason = ChromeLaunchRecovery.Classify(exception);
                StopProcess();
                throw;
            }
        }
    }

    public void RestartIfNeeded()
    {
        // IsRunning takes and releases the lock on its own; the relaunch uses the mode of the last
        // launch.
        if (!IsRunning)
        {
            LaunchNewChromeInstance(_headless);
        }
    }

    public void Close()
    {
        lock (_sync)
        {
            // Stops and cleans up under the lock; a second call finds every field null and does
            // nothing more.
            StopProcess();
        }
    }

    /// <summary>
    /// Loads one URL in a new tab of this browser as the crawl's configuration asks: the crawl's
    /// user agent, headers and accepted language, its viewport, its blocked URL patterns; the
    /// network records of the load (a server-side redirect of the document is recorded and not
    /// followed), the document's body as the response HTML, the DOM after the network settles as
    /// the rendered HTML, and the tab's cookies. With the front-end audit on: console messages and
    /// JavaScript errors, resource bodies, metrics and (with the code-coverage audit) script and
    /// stylesheet coverage; with the accessibility audit on: axe-core, or the Chrome accessibility
    /// engine where the crawl picked it; the screenshots the Chrome settings ask for. A navigation
    /// error is returned on the response (Exception, or TimedOut when the crawl's time ran out).
    /// The external host decision maker is taken for the callers' sake: PageCrawler applies it
    /// where it schedules URLs, and blocking its hosts (google.com, googleapis.com, gstatic.com ...)
    /// in the browser would break the pages' own scripts and fonts. The render wait ledger is read
    /// by LiteNetworkSettler only, which is left out (build/LeftOut.props).
    /// </summary>
    public ChromeSessionResponse GetResponse(UriCache uriCache, Uri uri, UriSource uriSource,
        IWebsiteAuditorConfiguration config, CdnHostDecisionMaker cdnHostDecisionMaker,
        ConcurrentDictionary<long, ParsedStyleSheet> parsedStyleSheets, ConcurrentDictionary<long, ParsedScript> parsedScripts,
        ILogger logger, ExternalHostDecisionMaker? externalHostDecisionMaker = null, string? acceptedLanguage = null,
        bool enablePerformance = false, ChromeProfilingOptions? profilingOptions = null,
        RenderWaitLedger? renderWaitLedger = null)
    {
        // Every outcome of the load is collected on this object: GetResponse returns it even when
        // the load failed instead of throwing.
        var response = new ChromeSessionResponse(uriCache, uri.OriginalString, config, cdnHostDecisionMaker, logger);
        // Navigation timeout: ChromeConsideredLoadedTimeout in milliseconds when positive, else
        // LoadTimeout in seconds when positive, else 60 s; for example 0 and 45 give 45 s, and 0
        // and a null or non-positive LoadTimeout give 60 s.
        var timeout = config.ChromeConsideredLoadedTimeout > 0
            ? TimeSpan.FromMilliseconds(config.ChromeConsideredLoadedTimeout)
            : TimeSpan.FromSeconds(config.ChromeSettings?.LoadTimeout is > 0 and var seconds ? seconds : 60);
        // Bound for the whole load including settling, screenshots and audits; by default the
        // navigation timeout plus 60 s, so 60 s gives 120 s.
        var taskTimeout = config.ChromeTaskTokenTimeout > 0
            ? TimeSpan.FromMilliseconds(config.ChromeTaskTokenTimeout)
            : timeout + TimeSpan.FromSeconds(60);
        try
        {
            // WaitAsync only stops waiting when the bound passes; it does not cancel the load,
            // which keeps running on its tab. GetResult blocks the calling thread and rethrows the
            // original exception rather than an AggregateException.
            LoadAsync(response, uri, uriSource, config, parsedStyleSheets, parsedScripts, acceptedLanguage, enablePerformance,
                profilingOptions, timeout).WaitAsync(taskTimeout).GetAwaiter().GetResult();
        }
        catch (TimeoutException)
        {
            // Any TimeoutException, whichever step threw it, sets TimedOut instead of Exception.
            response.TimedOut = true;
        }
        catch (Exception exception)
        {
            response.Exception = exception;
        }

        return response;
    }

    private async Task LoadAsync(ChromeSessionResponse response, Uri uri, UriSource uriSource, IWebsiteAuditorConfiguration config,
        ConcurrentDictionary<long, ParsedStyleSheet>? parsedStyleSheets, ConcurrentDictionary<long, ParsedScript>? parsedScripts,
        string? acceptedLanguage, bool enablePerformance, ChromeProfilingOptions? profilingOptions, TimeSpan timeout)
    {
        // Reuses the cached connection when it is still connected, otherwise connects to the
        // current endpoint.
        var browser = await ConnectAsync().ConfigureAwait(false);
        // An isolated session loads each page in a browser context of its own; a signed-in crawl
        // (SignedInSessionIsolation) shares the browser's cookies between its pages.
        var isolatedContext = config.ChromeSettings.EnableSessionIsolation
            ? await browser.CreateBrowserContextAsync().ConfigureAwait(false)
            : null;
        try
        {
            // The tab opens in the isolated context when there is one, else in the browser's
            // default context.
            var page = await (isolatedContext?.NewPageAsync() ?? browser.NewPageAsync()).ConfigureAwait(false);
            // Disposing the page closes the tab when the load ends, including when it throws.
            await using (page.ConfigureAwait(false))
            {
                await LoadPageAsync(page, response, uri, uriSource, config, parsedStyleSheets, parsedScripts, acceptedLanguage,
                    enablePerformance, profilingOptions, timeout).ConfigureAwait(false);
            }
        }
        finally
        {
            if (isolatedContext is not null)
            {
                // Closing the context also discards the cookies and storage the page created in
                // it.
                await isolatedContext.CloseAsync().ConfigureAwait(false);
            }
        }
    }

    private async Task LoadPageAsync(IPage page, ChromeSessionResponse response, Uri uri, UriSource uriSource, IWebsiteAuditorConfiguration config,
        ConcurrentDictionary<long, ParsedStyleSheet>? parsedStyleSheets, ConcurrentDictionary<long, ParsedScript>? parsedScripts,
        string? acceptedLanguage, bool enablePerformance, ChromeProfilingOptions? profilingOptions, TimeSpan timeout)
    {
        // Everything from the metrics on runs only with the front-end audit; coverage and
        // web-vitals settings additionally depend on it.
        var doFrontend = config.DoFrontEndAudit;
        var doCoverage = doFrontend && config.DoCodeCoverageAudit;
        var doWebVitals = enablePerformance && doFrontend;
        // AMP validation applies only to URLs found through an AMP link while AMP crawling is on.
        var validateAmp = config.CrawlAmpUrls && uriSource == UriSource.AMP_HTML_Link;
        var client = page.Client;
        // Network events are enabled before any other step, with the parameters the body fetcher
        // defines, so the navigation's requests are reported from its first request on.
        await client.SendAsync("Network.enable", NetworkRequestBodyFetcher.NetworkEnableParameters).ConfigureAwait(false);
        // Certificate errors are ignored so pages behind invalid or self-signed certificates still
        // load.
        await client.SendAsync("Security.setIgnoreCertificateErrors", new { ignore = true }).ConfigureAwait(false);
        // With the cache off, every load fetches from the network, so repeated resources are
        // recorded each time.
        await page.SetCacheEnabledAsync(false).ConfigureAwait(false);
        // Web-vitals runs use their own block list; a null or empty list skips the CDP call.
        var blockedUrlPatterns = doWebVitals ? config.BlockedUrlPatternsForWebVitals : config.BlockedUrlPatterns;
        if (blockedUrlPatterns is { Count: > 0 })
        {
            await client.SendAsync("Network.setBlockedURLs", new { urls = blockedUrlPatterns }).ConfigureAwait(false);
        }

        // The configured user agent is skipped when a mobile crawl emulates a device, and when
        // none is configured.
        if (!(config.ChromeSettings.EmulateDevice && config.IsMobile) && !string.IsNullOrEmpty(config.UserAgentString))
        {
            await page.SetUserAgentAsync(config.UserAgentString).ConfigureAwait(false);
        }

        // A case-insensitive copy, so the Accept-Language set below replaces a configured header
        // in any casing without changing the configuration's dictionary.
        var headers = new Dictionary<string, string>(config.HttpHeaders ?? [], StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrEmpty(acceptedLanguage))
        {
            // For example "de-DE" becomes "de-DE,en;q=0.9", keeping English as a weighted
            // fallback.
            headers["Accept-Language"] = acceptedLanguage + ",en;q=0.9";
        }

        if (headers.Count > 0)
        {
            await page.SetExtraHttpHeadersAsync(headers).ConfigureAwait(false);
        }

        // Set before navigation, so the page loads at the crawl's size from the start.
        var viewport = CrawlViewport.For(config.IsMobile);
        await SetViewportAsync(page, viewport).ConfigureAwait(false);
        // CPU throttling only for mobile web-vitals runs with a positive rate; the rate is the CDP
        // slowdown factor, so 4 runs the page about four times slower.
        if (doWebVitals && config.IsMobile && config.ChromeSettings.CPUThrottlingRate > 0)
        {
            await page.EmulateCPUThrottlingAsync((decimal)config.ChromeSettings.CPUThrottlingRate).ConfigureAwait(false);
        }

        if (validateAmp || doFrontend)
        {
            // The validateAmp flag is passed with each message so the response can tell AMP
            // validator output apart.
            page.Console += (_, e) => response.AddConsoleMessage(e.Message, validateAmp);
        }

        if (doFrontend)
        {
            // Each uncaught page error is recorded twice: as an exception of the load and as a
            // JavaScript error.
            page.PageError += (_, e) =>
            {
                response.AddException(e.Message);
                response.AddJavaScriptError(e.Message);
            };
        }

        if (doCoverage)
        {
            // Coverage starts before navigation so code run during the load is counted;
            // ResetOnNavigation false keeps the counts across navigations within the load.
            await page.Coverage.StartJSCoverageAsync(new CoverageStartOptions { ResetOnNavigation = false }).ConfigureAwait(false);
            await page.Coverage.StartCSSCoverageAsync(new CoverageStartOptions { ResetOnNavigation = false }).ConfigureAwait(false);
        }

        if (profilingOptions?.IsTracingEnabled == true)
        {
            // The trace is written to TracePath when tracing stops after the page settled.
            await page.Tracing.StartAsync(new TracingOptions { Path = profilingOptions.TracePath }).ConfigureAwait(false);
        }

        if (profilingOptions?.IsCpuProfilingEnabled == true)
        {
            // Started before navigation and stopped after settling, so the profile spans the load.
            await client.SendAsync("Profiler.enable").ConfigureAwait(false);
            await client.SendAsync("Profiler.start").ConfigureAwait(false);
        }

        // Set by the collector's redirect callback; the catch and the check below read it after
        // navigation.
        var redirected = false;
        var collector = new NetworkRequestRecordCollector(page, uri);
        await using (collector.ConfigureAwait(false))
        {
            // Called when the document is redirected; a status code of zero or less is not stored,
            // but the redirect still counts.
            await collector.AttachAsync((statusCode, _) =>
            {
                redirected = true;
                if (statusCode > 0)
                {
                    response.RequestRedirectedStatusCode = statusCode;
                }
            }).ConfigureAwait(false);

            IResponse? last = null;
            try
            {
                // For AMP validation the fragment "#development=1" is appended, which makes AMP
                // pages report validation results to the console; fragments are not sent to the
                // server.
                last = await page.GoToAsync(validateAmp ? uri.AbsoluteUri + "#development=1" : uri.AbsoluteUri, new NavigationOptions
                {
                    Timeout = (int)timeout.TotalMilliseconds,
                    WaitUntil = [WaitUntil(config)]
                }).ConfigureAwait(false);
            }
            catch (NavigationException) when (redirected)
            {
                // the collector aborted the document's redirect: the redirect is the page's record
            }

            // After a redirect or when no response came back, only the network timings are
            // recorded: no HTML, cookies or audits.
            if (redirected || last is null)
            {
                response.NavigationResponse = new NavigationResponse { Timings = collector.GetSnapshot().ToList() };
                response.BuildStartUrlEntryItem();
                return;
            }

            // The settler stays attached until the audit steps below finish, since it is disposed
            // only at the end of this block.
            var settler = new GenericNetworkSettler(page, TimeSpan.FromMilliseconds(500), TimeSpan.FromSeconds(ChromeRenderCeiling.Seconds), TimeSpan.FromSeconds(5),
                maxNoiseInflight: 2, imagesEssential: false);
            await using (settler.ConfigureAwait(false))
            {
                await settler.WaitAsync().ConfigureAwait(false);
                // An extra fixed wait after the network settled, in seconds: RenderTimeout 3 waits
                // another 3 s.
                if (config.ChromeSettings.RenderTimeout > 0)
                {
                    await Task.Delay(TimeSpan.FromSeconds(config.ChromeSettings.RenderTimeout)).ConfigureAwait(false);
                }

                // Response HTML is the body the server sent for the navigation; the rendered HTML
                // below is the DOM after scripts ran.
                response.AddHtmlResponse(await last.TextAsync().ConfigureAwait(false));
                var rendered = await page.GetContentAsync().ConfigureAwait(false);
                // A blank DOM adds no rendered document.
                if (!string.IsNullOrWhiteSpace(rendered))
                {
                    response.PageHtmlDocuments.AddRenderedHtml(rendered);
                }

                response.AddCookies(await page.GetCookiesAsync().ConfigureAwait(false));
                // The snapshot is taken after settling, so requests made while the page settled
                // are included.
                response.NavigationResponse = new NavigationResponse { Timings = collector.GetSnapshot().ToList() };
                response.BuildStartUrlEntryItem();
                response.CombineRequestsAndResponses();

                if (profilingOptions?.IsCpuProfilingEnabled == true)
                {
                    // The "profile" property of the Profiler.stop reply is written to the file as
                    // raw JSON.
                    var profile = await client.SendAsync("Profiler.stop").ConfigureAwait(false);
                    await File.WriteAllTextAsync(profilingOptions.CpuProfilePath, profile?.GetProperty("profile").GetRawText()).ConfigureAwait(false);
                    response.CpuProfileFilePath = profilingOptions.CpuProfilePath;
                }

                if (profilingOptions?.IsTracingEnabled == true)
                {
                    // Stopping the trace writes the file at the path given when tracing started.
                    await page.Tracing.StopAsync().ConfigureAwait(false);
                    response.TraceFilePath = profilingOptions.TracePath;
                }

                // The audits read an HTML page the server answered (ChromeSessionInstance.FireLoadEvent).
                if (response.UrlEntry?.StatusCode is not (HttpStatusCode.OK or HttpStatusCode.NotModified)
                    || response.UrlEntry.MimeType?.Contains("html", StringComparison.OrdinalIgnoreCase) != true)
                {
                    // Metrics, resource bodies, coverage, screenshots and accessibility results
                    // are collected only for 200 or 304 responses with an HTML MIME type.
                    return;
                }

                if (doFrontend)
                {
                    response.AddMetrics(await page.MetricsAsync().ConfigureAwait(false));
                    // Bodies are read over the same CDP session that enabled the network domain at
                    // the start.
                    await FetchResourceBodiesAsync(response, new NetworkRequestBodyFetcher(client)).ConfigureAwait(false);
                }

                if (doCoverage)
                {
                    // Coverage is stopped only on pages that passed the check above; the unused
                    // CSS and JS are then measured against the parsed stylesheets and scripts
                    // passed in.
                    response.AddScriptCoverage(await page.Coverage.StopJSCoverageAsync().ConfigureAwait(false));
                    response.AddCssRuleUsage(await page.Coverage.StopCSSCoverageAsync().ConfigureAwait(false));
                    response.CalculateUnusedCss(parsedStyleSheets);
                    response.CalculateUnusedJs(parsedScripts);
                }

                if (config.ChromeSettings.DoScreenCapture)
                {
                    // Screenshots come before the accessibility audit, which then sees the crawl's
                    // viewport restored.
                    await CaptureScreensAsync(page, response, config, viewport).ConfigureAwait(false);
                }

                if (config.DoAccessibilityAudit)
                {
                    try
                    {
                        await RunAccessibilityAuditAsync(page, response, config).ConfigureAwait(false);
                    }
                    catch (Exception exception)
                    {
                        // the page stands without its accessibility findings
                        _logger.Warning(exception, "Accessibility audit failed for {Url}", uri);
                        response.AxeStatus = AxeStatus.EvaluationFailed;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Maps the crawl setting to Puppeteer's wait condition; null settings or any other value wait
    /// for the load event.
    /// </summary>
    private static WaitUntilNavigation WaitUntil(IWebsiteAuditorConfiguration config) => config.ChromeSettings?.WaitUntilNavigation switch
    {
        WaitUntilChromeNavigation.DOMContentLoaded => WaitUntilNavigation.DOMContentLoaded,
        WaitUntilChromeNavigation.Networkidle0 => WaitUntilNavigation.Networkidle0,
        WaitUntilChromeNavigation.Networkidle2 => WaitUntilNavigation.Networkidle2,
        _ => WaitUntilNavigation.Load
    };

    /// <summary>
    /// Used before navigation; after the page loaded, CaptureScreensAsync changes the size over CDP
    /// instead.
    /// </summary>
    private static Task SetViewportAsync(IPage page, CrawlViewport.Metrics viewport) => page.SetViewportAsync(new ViewPortOptions
    {
        Width = viewport.Width,
        Height = viewport.Height,
        DeviceScaleFactor = viewport.DeviceScaleFactor,
        IsMobile = viewport.Mobile
    });

    /// <summary>
    /// The bodies the coverage measure and the resource analysis read: scripts and stylesheets
    /// that loaded, and JPEG images of 4 KB and more.
    /// </summary>
    private static async Task FetchResourceBodiesAsync(ChromeSessionResponse response, NetworkRequestBodyFetcher fetcher)
    {
        // Entries are keyed by request id, which is what the fetcher needs to read a body.
        foreach (var (requestId, entry) in response.Entries)
        {
            var record = entry.NetworkRequestRecord;
            // Scripts and stylesheets are always wanted; images only when JPEG with an encoded
            // size of 4096 bytes or more, so a 3,000-byte JPEG is skipped and a PNG never fetched.
            var wanted = entry.Type is ResourceType.Script or ResourceType.StyleSheet
                         || (entry.Type == ResourceType.Image && entry.MimeType?.Contains("jpeg", StringComparison.OrdinalIgnoreCase) == true && entry.EncodedDataLength >= 4096);
            // Only bodies of 200 or 304 responses whose loading finished are fetched.
            if (!wanted || entry.StatusCode is not (HttpStatusCode.OK or HttpStatusCode.NotModified) || record?.LoadingFinishedUtc is null)
            {
                continue;
            }

            // Fetched one at a time, one CDP round trip per body.
            entry.Body = await fetcher.GetResponseBytesAsync(requestId).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Full-page JPEG screenshots at the mobile and the desktop viewport, then the crawl's viewport
    /// again. The device metrics are overridden over CDP: Puppeteer's SetViewportAsync reloads the
    /// page when the mobile flag changes.
    /// </summary>
    private static async Task CaptureScreensAsync(IPage page, ChromeSessionResponse response, IWebsiteAuditorConfiguration config,
        CrawlViewport.Metrics viewport)
    {
        // Both captures use the same options: JPEG at quality 85, the whole page rather than the
        // visible part.
        var options = new ScreenshotOptions { Type = ScreenshotType.Jpeg, Quality = 85, FullPage = true };
        if (config.ChromeSettings.DoMobileScreenCapture)
        {
            await OverrideDeviceMetricsAsync(page, CrawlViewport.Mobile).ConfigureAwait(false);
            response.ChromeScreenCaptures.Base64MobileScreenCapture = await page.ScreenshotBase64Async(options).ConfigureAwait(false);
        }

        if (config.ChromeSettings.DoDesktopScreenCapture)
        {
            await OverrideDeviceMetricsAsync(page, CrawlViewport.Desktop).ConfigureAwait(false);
            response.ChromeScreenCaptures.Base64DesktopScreenCapture = await page.ScreenshotBase64Async(options).ConfigureAwait(false);
        }

        // Restores the crawl's own viewport so later steps see the page at the size it was loaded
        // with.
        await OverrideDeviceMetricsAsync(page, viewport).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the CDP device metrics override directly, which changes the size without the reload
    /// SetViewportAsync would trigger.
    /// </summary>
    private static Task OverrideDeviceMetricsAsync(IPage page, CrawlViewport.Metrics viewport) => page.Client.SendAsync(
        "Emulation.setDeviceMetricsOverride",
        new { width = viewport.Width, height = viewport.Height, deviceScaleFactor = viewport.DeviceScaleFactor, mobile = viewport.Mobile });

    private static async Task RunAccessibilityAuditAsync(IPage page, ChromeSessionResponse response, IWebsiteAuditorConfiguration config)
    {
        var settings = config.AxeSettings;
        // The Chrome engine captures a snapshot over CDP and evaluates rules in-process; any other
        // engine runs axe-core inside the page.
        if (settings.Engine == AccessibilityEngine.Chrome)
        {
            var capture = new AccessibilityCapture(page.Client);
            // No selector means the whole page; a selector that matches nothing also yields null
            // and so the whole page.
            var context = string.IsNullOrEmpty(settings.ContextCssSelector)
                ? null
                : await capture.QuerySelectorAsync(settings.ContextCssSelector, CancellationToken.None).ConfigureAwait(false);
            var scope = context is null ? AccessibilityScope.WholePage : new AccessibilityScope(context);
            // Rules are picked from the settings and from whether the scope is the whole page.
            var rules = ChromeAccessibilityRules.Select(ChromeAccessibilityRules.All, settings, scope.IsWholePage);
            // One capture serves every rule: the union of their computed styles without
            // duplicates, the OR of their needs flags, and the ids of all frames except the main
            // one.
            var captured = await capture.CaptureAsync(
                rules.SelectMany(rule => rule.ComputedStyles).Distinct(StringComparer.Ordinal).ToList(),
                rules.Aggregate(SnapshotNeeds.None, (needs, rule) => needs | rule.Needs),
                page.Frames.Where(frame => frame != page.MainFrame).Select(frame => frame.Id).ToList(),
                CancellationToken.None).ConfigureAwait(false);
            // Result blocks on the evaluation; hint texts are copied in only when ReturnAllData is
            // set.
            response.AxeResults = ChromeAccessibilityAnalyser.Evaluate(captured.Snapshot, rules, scope, CancellationToken.None,
                settings.ReturnAllData ? new AccessibilityHintCopy(HintsClient.Hints ?? []) : null).Result;
            response.AxeStatus = AxeStatus.Succeeded;
            return;
        }

        // The embedded axe-core script is evaluated in each page; no reply or a reply with
        // exceptionDetails counts as failed injection.
        var injected = await page.Client.SendAsync("Runtime.evaluate", new { expression = AxeScript.Value }).ConfigureAwait(false);
        if (injected is not { } injection || injection.TryGetProperty("exceptionDetails", out _))
        {
            response.AxeStatus = AxeStatus.InjectionFailed;
            return;
        }

        // returnByValue returns the results as JSON instead of a remote object, and awaitPromise
        // waits for the promise the built expression returns.
        var evaluated = await page.Client.SendAsync("Runtime.evaluate", new
        {
            expression = AxeRunBuilder.Build(settings),
            returnByValue = true,
            awaitPromise = true
        }).ConfigureAwait(false);
        if (evaluated is { } evaluation && evaluation.TryGetProperty("exceptionDetails", out _))
        {
            response.AxeStatus = AxeStatus.EvaluationFailed;
            return;
        }

        // Passes the result's "value" when present, otherwise null.
        response.AddAxeResults(evaluated?.GetProperty("result").TryGetProperty("value", out var value) == true ? value : null);
    }

    /// <summary>
    /// The embedded resource is read once, on first use, and the string is shared by every
    /// instance.
    /// </summary>
    private static readonly Lazy<string> AxeScript = new(() => "Dalrotix.Core.Chrome.Scripts.axe.min.js".EmbeddedResourceToString(typeof(ChromeProcess).Assembly));

    private async Task<IBrowser> ConnectAsync()
    {
        string endpoint;
        // The state is read under the lock, but the connect below runs outside it because a lock
        // cannot be held across an await.
        lock (_sync)
        {
            if (_browser is { IsConnected: true } connected)
            {
                return connected;
            }

            endpoint = _webSocketEndpoint ?? throw new InvalidOperationException("Chrome is not running");
        }

        var browser = await Puppeteer.ConnectAsync(new ConnectOptions { BrowserWSEndpoint = endpoint }).ConfigureAwait(false);
        lock (_sync)
        {
            // When another caller connected while this one waited, the new connection is dropped
            // and the existing one returned, so the instance keeps one connection.
            if (_browser is { IsConnected: true } other && !ReferenceEquals(other, browser))
            {
                browser.Disconnect();
                return other;
            }

            _browser = browser;
            return browser;
        }
    }

    private IEnumerable<string> Arguments(bool headless)
    {
        if (headless)
        {
            yield return "--headless";
        }

        // Port 0 lets the browser choose a free port; it reports the endpoint on standard error,
        // which WaitUntilListening reads.
        yield return "--remote-debugging-port=0";
        yield return "--user-data-dir=" + _userDataDirectory;
        yield return "--no-first-run";
        yield return "--no-default-browser-check";

        // Chromium refuses to run as root inside its sandbox.
        if (!OperatingSystem.IsWindows() && Environment.UserName == "root")
        {
            yield return "--no-sandbox";
        }

        // Pages are fetched through the application's local proxy, which applies the user's proxy settings.
        if (_options.LocalProxyPort > 0)
        {
            yield return "--proxy-server=127.0.0.1:" + _options.LocalProxyPort;
        }

        // The browser opens on a blank page; crawled pages get their own tabs.
        yield return "about:blank";
    }

    /// <summary>Waits for the browser to report its DevTools endpoint; its error output becomes the failure message.</summary>
    private static string WaitUntilListening(Process process)
    {
        // RunContinuationsAsynchronously keeps waiters from running inline on the thread that
        // raises ErrorDataReceived.
        var listening = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var errors = new ConcurrentQueue<string>();
        process.ErrorDataReceived += (_, line) =>
        {
            // Null data marks the end of the error stream, which happens when the browser closed
            // it or exited before printing the endpoint.
            if (line.Data is null)
            {
                listening.TrySetException(new InvalidOperationException("Chrome exited before listening: " + string.Join(Environment.NewLine, errors)));
                return;
            }

            if (line.Data.StartsWith("DevTools listening on ", StringComparison.Ordinal))
            {
                // The rest of the line after the prefix, trimmed, is the websocket endpoint
                // ConnectAsync uses.
                listening.TrySetResult(line.Data["DevTools listening on ".Length..].Trim());
                return;
            }

            // Every other line is kept so a failure message shows what the browser printed.
            errors.Enqueue(line.Data);
        };
        process.BeginErrorReadLine();

        // A blocking wait; if the task faulted first, Wait itself throws an AggregateException
        // around the exited-before-listening error.
        if (!listening.Task.Wait(LaunchTimeout))
        {
            throw new TimeoutException("Chrome did not open its debugging port within " + LaunchTimeout.TotalSeconds + " s: " + string.Join(Environment.NewLine, errors));
        }

        return listening.Task.Result;
    }

    /// <summary>
    /// Order of choice: the build handed in, the path of the last successful launch if the file
    /// still exists, a build installed under the browsers directory, then the system chromium; null
    /// when none is found.
    /// </summary>
    private string? ResolveExecutablePath()
    {
        if (_options.InstalledBrowser is { } downloaded)
        {
            // The handed-in build wins without checking that its executable exists.
            return downloaded.GetExecutablePath();
        }

        if (ChromeExecutablePath is { } known && File.Exists(known))
        {
            return known;
        }

        if (_options.BrowsersDirectory is { Length: > 0 } browsersDirectory && Directory.Exists(browsersDirectory))
        {
            // Lists the builds installed in the browsers directory and takes the first of the
            // default browser kind.
            var fetcher = new BrowserFetcher(new BrowserFetcherOptions { Path = browsersDirectory, Browser = ChromeProcessDefaults.Browser });
            if (fetcher.GetInstalledBrowsers().FirstOrDefault(b => b.Browser == ChromeProcessDefaults.Browser) is { } installed)
            {
                return installed.GetExecutablePath();
            }
        }

        return File.Exists(SystemChromiumPath) ? SystemChromiumPath : null;
    }

    /// <summary>
    /// Disconnects, kills the process tree, drops the id and deletes the profile folder; every step
    /// checks its field first, so repeated calls are harmless.
    /// </summary>
    private void StopProcess()
    {
        if (_browser is { } browser)
        {
            try
            {
                browser.Disconnect();
            }
            catch (Exception exception)
            {
                _logger.Debug(exception, "Could not disconnect from Chrome process {ChromeProcessId}", _process?.Id);
            }

            _browser = null;
        }

        // Cleared even when no browser was connected, so ConnectAsync cannot reach a stopped
        // browser's endpoint.
        _webSocketEndpoint = null;
        if (_process is { } process)
        {
            try
            {
                if (!process.HasExited)
                {
                    // Kills the whole tree, including renderer and helper children, then waits up
                    // to 5 s for the exit.
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(5000);
                }
            }
            catch (Exception exception)
            {
                _logger.Warning(exception, "Could not stop Chrome process {ChromeProcessId}", process.Id);
            }

            // The id is removed and the handle disposed even when the kill failed.
            StartedProcessIds.TryRemove(process.Id, out _);
            process.Dispose();
            _process = null;
        }

        if (_userDataDirectory is { } directory)
        {
            try
            {
                Directory.Delete(directory, recursive: true);
            }
            catch (IOException)
            {
                // a browser child may still hold a file; the temp folder is cleared later
            }

            // Cleared whether or not the delete succeeded, so the next launch makes a new folder.
            _userDataDirectory = null;
        }
    }

    /// <summary>
    /// Names the platform part of the install folder; for example 64-bit Windows gives "Win64-"
    /// followed by the build id. Any system other than Windows and macOS, whatever its
    /// architecture, maps to Linux.
    /// </summary>
    private static Platform CurrentPlatform()
    {
        if (OperatingSystem.IsWindows())
        {
            return Environment.Is64BitOperatingSystem ? Platform.Win64 : Platform.Win32;
        }

        if (OperatingSystem.IsMacOS())
        {
            return RuntimeInformation.OSArchitecture == Architecture.Arm64 ? Platform.MacOSArm64 : Platform.MacOS;
        }

        return Platform.Linux;
    }
}
