using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using PuppeteerSharp;
using PuppeteerSharp.BrowserData;
using Serilog;
using Dalrotix.Core.Crawler.DecisionMakers;
using Dalrotix.Core.Chrome.Cdp;
using Dalrotix.Core.Frontend;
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
    private static readonly TimeSpan LaunchTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Processes this application started, so Kill never touches a browser the user runs.</summary>
    private static readonly ConcurrentDictionary<int, byte> StartedProcessIds = new();

    private readonly ChromeProcessOptions _options;
    private readonly ILogger _logger;
    private readonly Lock _sync = new();
    private Process? _process;
    private string? _userDataDirectory;
    private bool _headless = true;
    private string? _webSocketEndpoint;
    private IBrowser? _browser;

    public ChromeProcess(ChromeProcessOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        _logger = (options.Logger ?? Serilog.Core.Logger.None).ForContext<ChromeProcess>();
    }

    public static volatile bool FatalChromeLaunchError;

    public static volatile bool StartupLaunchAttempted;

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
        foreach (var processId in StartedProcessIds.Keys)
        {
            try
            {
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

        foreach (var process in Process.GetProcessesByName(ChromeProcessDefaults.ProcessName))
        {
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
                return _process is { HasExited: false };
            }
        }
    }

    public void LaunchNewChromeInstance(bool headless = true)
    {
        lock (_sync)
        {
            _headless = headless;
            StopProcess();

            try
            {
                var executablePath = ResolveExecutablePath()
                    ?? throw new FileNotFoundException("No Chrome executable: none downloaded, none installed under the browsers directory, and no " + SystemChromiumPath);
                _userDataDirectory = Path.Combine(_options.TempDirectory ?? Path.GetTempPath(), "chrome-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(_userDataDirectory);

                var startInfo = new ProcessStartInfo(executablePath)
                {
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                };
                foreach (var argument in Arguments(headless))
                {
                    startInfo.ArgumentList.Add(argument);
                }

                var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Chrome did not start: " + executablePath);
                _process = process;
                StartedProcessIds.TryAdd(process.Id, 0);
                process.OutputDataReceived += (_, _) => { };
                process.BeginOutputReadLine();
                _webSocketEndpoint = WaitUntilListening(process);

                ChromeExecutablePath = executablePath;
                LastLaunchFailureReason = LaunchFailureReason.None;
                _logger.Information("Chrome started {ChromeProcessId} from {ChromeExecutablePath}", process.Id, executablePath);
            }
            catch (Exception exception)
            {
                LastLaunchFailureReason = ChromeLaunchRecovery.Classify(exception);
                StopProcess();
                throw;
            }
        }
    }

    public void RestartIfNeeded()
    {
        if (!IsRunning)
        {
            LaunchNewChromeInstance(_headless);
        }
    }

    public void Close()
    {
        lock (_sync)
        {
            StopProcess();
        }
    }

    /// <summary>
    /// Loads one URL in a new tab of this browser and returns the document's response: the first
    /// hop's status, headers and redirect target as the navigation record, its body as the response
    /// HTML, the DOM after load as the rendered HTML, and the tab's cookies. A navigation error is
    /// returned on the response (Exception, or TimedOut when the load timeout passed).
    /// </summary>
    public ChromeSessionResponse GetResponse(UriCache uriCache, Uri uri, UriSource uriSource,
        IWebsiteAuditorConfiguration config, CdnHostDecisionMaker cdnHostDecisionMaker,
        ConcurrentDictionary<long, ParsedStyleSheet> parsedStyleSheets, ConcurrentDictionary<long, ParsedScript> parsedScripts,
        ILogger logger, ExternalHostDecisionMaker? externalHostDecisionMaker = null, string? acceptedLanguage = null,
        bool enablePerformance = false, ChromeProfilingOptions? profilingOptions = null,
        RenderWaitLedger? renderWaitLedger = null)
    {
        var response = new ChromeSessionResponse(uriCache, uri.OriginalString, config, cdnHostDecisionMaker, logger);
        var timeout = TimeSpan.FromSeconds(config.ChromeSettings?.LoadTimeout is > 0 and var seconds ? seconds : 60);
        try
        {
            NavigateAsync(response, uri, config, acceptedLanguage, timeout).GetAwaiter().GetResult();
        }
        catch (TimeoutException)
        {
            response.TimedOut = true;
        }
        catch (Exception exception)
        {
            response.Exception = exception;
        }

        return response;
    }

    private async Task NavigateAsync(ChromeSessionResponse response, Uri uri, IWebsiteAuditorConfiguration config,
        string? acceptedLanguage, TimeSpan timeout)
    {
        var browser = await ConnectAsync().ConfigureAwait(false);
        var page = await browser.NewPageAsync().ConfigureAwait(false);
        await using (page.ConfigureAwait(false))
        {
            // The crawl's own user agent and, unless the caller names one, its accepted language.
            await page.SetUserAgentAsync(config.UserAgentString).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(acceptedLanguage ??= config.AcceptLanguage))
            {
                await page.SetExtraHttpHeadersAsync(new Dictionary<string, string> { ["Accept-Language"] = acceptedLanguage }).ConfigureAwait(false);
            }

            var waitUntil = config.ChromeSettings?.WaitUntilNavigation switch
            {
                WaitUntilChromeNavigation.DOMContentLoaded => WaitUntilNavigation.DOMContentLoaded,
                WaitUntilChromeNavigation.Networkidle0 => WaitUntilNavigation.Networkidle0,
                WaitUntilChromeNavigation.Networkidle2 => WaitUntilNavigation.Networkidle2,
                _ => WaitUntilNavigation.Load
            };
            var last = await page.GoToAsync(uri.AbsoluteUri, new NavigationOptions
            {
                Timeout = (int)timeout.TotalMilliseconds,
                WaitUntil = [waitUntil]
            }).ConfigureAwait(false);
            if (last is null)
            {
                return;
            }

            // The page's own record is the first hop: a redirect carries its target, the final
            // response its body.
            var chain = last.Request.RedirectChain;
            var first = chain.Length > 0 ? chain[0].Response : last;
            var record = new NetworkRequestRecord
            {
                RequestId = first.Request.Id,
                Url = first.Url,
                IsDocumentRequest = true,
                ResourceType = "Document",
                Method = first.Request.Method.Method,
                StatusCode = (int)first.Status,
                MimeType = first.Headers.TryGetValue("content-type", out var contentType) ? contentType : null,
                RequestHeaders = first.Request.Headers,
                ResponseHeaders = first.Headers,
                ResponseReceivedUtc = DateTime.UtcNow
            };
            if (chain.Length > 0)
            {
                record.RedirectUrl = chain.Length > 1 ? chain[1].Url : last.Url;
                record.RedirectType = RedirectType.HTTPHeader;
            }

            response.NavigationResponse = new NavigationResponse { Timings = [record] };
            if (chain.Length == 0)
            {
                response.AddHtmlResponse(await last.TextAsync().ConfigureAwait(false));
                var rendered = await page.GetContentAsync().ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(rendered))
                {
                    response.PageHtmlDocuments.AddRenderedHtml(rendered);
                }
            }

            response.AddCookies(await page.GetCookiesAsync().ConfigureAwait(false));
            response.BuildStartUrlEntryItem();
        }
    }

    private async Task<IBrowser> ConnectAsync()
    {
        string endpoint;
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

        yield return "about:blank";
    }

    /// <summary>Waits for the browser to report its DevTools endpoint; its error output becomes the failure message.</summary>
    private static string WaitUntilListening(Process process)
    {
        var listening = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var errors = new ConcurrentQueue<string>();
        process.ErrorDataReceived += (_, line) =>
        {
            if (line.Data is null)
            {
                listening.TrySetException(new InvalidOperationException("Chrome exited before listening: " + string.Join(Environment.NewLine, errors)));
                return;
            }

            if (line.Data.StartsWith("DevTools listening on ", StringComparison.Ordinal))
            {
                listening.TrySetResult(line.Data["DevTools listening on ".Length..].Trim());
                return;
            }

            errors.Enqueue(line.Data);
        };
        process.BeginErrorReadLine();

        if (!listening.Task.Wait(LaunchTimeout))
        {
            throw new TimeoutException("Chrome did not open its debugging port within " + LaunchTimeout.TotalSeconds + " s: " + string.Join(Environment.NewLine, errors));
        }

        return listening.Task.Result;
    }

    private string? ResolveExecutablePath()
    {
        if (_options.InstalledBrowser is { } downloaded)
        {
            return downloaded.GetExecutablePath();
        }

        if (ChromeExecutablePath is { } known && File.Exists(known))
        {
            return known;
        }

        if (_options.BrowsersDirectory is { Length: > 0 } browsersDirectory && Directory.Exists(browsersDirectory))
        {
            var fetcher = new BrowserFetcher(new BrowserFetcherOptions { Path = browsersDirectory, Browser = ChromeProcessDefaults.Browser });
            if (fetcher.GetInstalledBrowsers().FirstOrDefault(b => b.Browser == ChromeProcessDefaults.Browser) is { } installed)
            {
                return installed.GetExecutablePath();
            }
        }

        return File.Exists(SystemChromiumPath) ? SystemChromiumPath : null;
    }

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

        _webSocketEndpoint = null;
        if (_process is { } process)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(5000);
                }
            }
            catch (Exception exception)
            {
                _logger.Warning(exception, "Could not stop Chrome process {ChromeProcessId}", process.Id);
            }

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

            _userDataDirectory = null;
        }
    }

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
