/*
 * Prepares Chrome at application start and checks that it can launch. Under Docker,
 * DownloadAndStart runs a test launch at once. Otherwise it schedules a background task that
 * downloads the browser through ChromeDownloader, strips the macOS quarantine attribute from the
 * executable and then runs the same test launch. The test launch builds ChromeProcessOptions from
 * the stored settings and local proxy port, starts an instance and closes it again. Results are
 * reported through the static ChromeProcess.FatalChromeLaunchError and StartupLaunchAttempted
 * flags, not through return values.
 */
using System.Threading;
using Serilog;
using Dalrotix.Common.Configuration;
using Dalrotix.Configuration;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.IO;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using PuppeteerSharp.BrowserData;

namespace Dalrotix.Core.Chrome;

/// <summary>
/// Service for managing Chrome process lifecycle and installation
/// </summary>
public sealed class ChromeProcessManager
{
    private readonly ILogger _logger;
    private readonly IDataDirectories _dataDirectories;
    private readonly DalrotixConfig _dalrotixConfig;
    private readonly Settings _settings;
    /// <summary>
    /// A new source is created for each download run and disposed in that run's finally block.
    /// </summary>
    private CancellationTokenSource _chromeDownloadCancellationTokenSource;
    /// <summary>
    /// Stays 0 until SetLocalProxyPort is called. StartChrome reads it only when it builds the
    /// options, which may happen later on the background task, so set it before DownloadAndStart.
    /// </summary>
    private int _localProxyPort;

    /// <summary>
    /// Initializes a new instance of the <see cref="ChromeProcessManager"/> class.
    /// </summary>
    /// <param name="logger">Logger instance</param>
    /// <param name="dalrotixConfig">Dalrotix configuration</param>
    /// <param name="settings">Application settings</param>
    public ChromeProcessManager(ILogger logger, DalrotixConfig dalrotixConfig, Settings settings)
    {
        _logger = logger.ForContext(GetType());
        _dataDirectories = dalrotixConfig.DataDirectories;
        _dalrotixConfig = dalrotixConfig;
        _settings = settings;
    }

    /// <summary>
    /// Sets the local proxy port for Chrome
    /// </summary>
    /// <param name="port">Local proxy port</param>
    public void SetLocalProxyPort(int port)
    {
        _localProxyPort = port;
    }

    /// <summary>
    /// Downloads and starts Chrome with the specified configuration
    /// </summary>
    /// <param name="testing">Whether this is for testing purposes</param>
    public void DownloadAndStart(bool testing = false)
    {
        // Under Docker there is no download step. The test launch runs on the calling thread with
        // no installed browser, headless whatever the testing flag is.
        if (EnvironmentConfigurationHelper.IsDocker())
        {
            _logger.Information("Docker environment detected, starting Chrome directly");
            StartChrome(null, true);
            return;
        }

        DownloadAndInstallChromeOnStartup(testing);
    }

    private void DownloadAndInstallChromeOnStartup(bool testing = false, bool headless = true)
    {
        _logger.Information("Starting Chrome download and installation with testing={Testing}, headless={Headless}", testing, headless);
        
        _chromeDownloadCancellationTokenSource = new CancellationTokenSource();
        // The ten-minute limit is passed only to Task.Run, so it can stop the task from starting
        // but is never handed to the downloader.
        _chromeDownloadCancellationTokenSource.CancelAfter(TimeSpan.FromMinutes(10));

        try
        {
            var task = Task.Run(() =>
            {
                try
                {
                    if (EnvironmentConfigurationHelper.IsDocker())
                    {
                        _logger.Information("Docker environment detected in task, starting Chrome directly");
                        StartChrome(null, headless);
                        return;
                    }
                    
                    var downloader = new ChromeDownloader(_dalrotixConfig, _logger);
                    
                    downloader.Download(
                        downloaded: browser =>
                        {
                            if (browser != null)
                            {
                                // The quarantine step runs only when the downloader supplies a
                                // browser, but StartChrome is called even when it is null.
                                RemoveQuarantineAttribute(browser.GetExecutablePath());
                            }

                            _logger.Information("Chrome download completed successfully");
                            StartChrome(browser, headless);
                        },
                        error: () =>
                        {
                            // A failed download is only logged and leaves FatalChromeLaunchError
                            // unchanged.
                            _logger.Warning("Chrome did not download whilst starting application {Directory}", _dataDirectories.BrowserDirectory);
                        }
                    );
                }
                catch (Exception e)
                {
                    ChromeProcess.FatalChromeLaunchError = true;
                    _logger.Warning(e, "Chrome Downloader failed on start up {Directory}", _dataDirectories.BrowserDirectory);
                }
                finally
                {
                    // Marks the startup attempt as done whether the download led to a launch,
                    // failed or threw.
                    ChromeProcess.StartupLaunchAttempted = true;
                }
            }, _chromeDownloadCancellationTokenSource.Token);

            // Without testing, the method returns as soon as the task is scheduled. With testing
            // it blocks, and if the token was already cancelled, Wait throws and the outer catch
            // records a fatal error.
            if (testing)
                task.Wait(CancellationToken.None);
        }
        catch (Exception e)
        {
            _logger.Error(e, "Error Downloading and Installing Chrome {Directory}", _dataDirectories.BrowserDirectory);
            ChromeProcess.FatalChromeLaunchError = true;
            ChromeProcess.StartupLaunchAttempted = true;
        }
        finally
        {
            _logger.Information("Chrome download and installation process completed");
            DisposeChromeDownloadCancellationToken();
        }
    }

    private void RemoveQuarantineAttribute(string chromiumPath)
    {
        if (string.IsNullOrEmpty(chromiumPath))
        {
            _logger.Warning("Chromium path is empty, skipping quarantine attribute removal");
            return;
        }

        // On other platforms this method does nothing. The -dr flags remove the attribute from the
        // path and everything beneath it.
        if (OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst())
        {
            try
            {
                using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "xattr",
                    ArgumentList = { "-dr", "com.apple.quarantine", chromiumPath },
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                });

                if (process != null)
                {
                    // If xattr is still running after ten seconds, reading ExitCode throws and the
                    // catch below logs it as a warning.
                    process.WaitForExit(10000); // 10 second timeout
                    
                    if (process.ExitCode != 0)
                    {
                        var error = process.StandardError.ReadToEnd();
                        _logger.Warning("xattr error: {ErrorMessage} {FilePath}", error, chromiumPath);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Warning(e, "An error occurred while removing quarantine attribute {FilePath}", chromiumPath);
            }
        }
    }

    private void DisposeChromeDownloadCancellationToken()
    {
        try
        {
            // Any dispose error is swallowed, so this finally step cannot throw.
            _chromeDownloadCancellationTokenSource.Dispose();
        }
        catch { }
    }

    private void StartChrome(InstalledBrowser installedBrowser, bool headless = true)
    {
        _logger.Information("Starting Chrome test with headless={Headless}", headless);

        // Both flags are cleared first, so a reader sees an attempt in progress until the finally
        // block sets StartupLaunchAttempted again.
        ChromeProcess.FatalChromeLaunchError = false;
        ChromeProcess.StartupLaunchAttempted = false;
        
        ChromeProcess chromeProcess = null;

        try
        {
            var options = new ChromeProcessOptions
            {
                InstalledBrowser = installedBrowser,
                Logger = _logger,
                DalrotixConfig = _dalrotixConfig,
                TempDirectory = _dataDirectories.TempDirectory,
                BrowsersDirectory = _dataDirectories.BrowserDirectory,
                ProxyHost = _settings.ProxyHost,
                ProxyUsername = _settings.ProxyUsername,
                ProxyPassword = _settings.ProxyPassword,
                ProxyPort = _settings.ProxyPort,
                LocalProxyPort = _localProxyPort,
            };
            chromeProcess = new ChromeProcess(options);
            chromeProcess.LaunchNewChromeInstance(headless);

            _logger.Information("Chrome test instance launched successfully");
        }
        catch (Exception e)
        {
            ChromeProcess.FatalChromeLaunchError = true;
            _logger.Error(e, "Error testing Chrome launch {ChromePort}", _localProxyPort);
        }
        finally
        {
            // The instance is closed whether or not the launch succeeded, because this method only
            // checks that Chrome can start.
            chromeProcess?.Close();
            ChromeProcess.StartupLaunchAttempted = true;
            _logger.Information("Chrome test process completed");
        }
    }
}
