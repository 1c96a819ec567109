/*
 * Builds crawler limits for a license type and caches the last result. Every limit starts at the
 * machine's logical processor count. The switch then sets the per-crawl URL cap, and for Lite and
 * unlisted types it also lowers threads, Chrome instances and rates. Repeated calls with the same
 * license type return the cached object until a different type is passed.
 */
using Serilog;
using Dalrotix.License.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Crawler;

namespace Dalrotix.Desktop.Core.Crawler;

public sealed class DesktopCrawlerLimitsClient : ICrawlerLimitsClient
{
    const int DefaultUrlsPerSecond = 4;
    const int DefaultMaximumChromeInstances = 4;
    const int DefaultMaximumHtmlThreads = 4;

    /// <summary>
    /// License type the cached configuration was built for; it only matters once
    /// _crawlerConfiguration is non-null.
    /// </summary>
    LicenseType _currentLicenseType;
    readonly ILogger _logger;

    CrawlerConfiguration? _crawlerConfiguration;

    public DesktopCrawlerLimitsClient(ILogger logger)
    {
        // Tags this client's log events with its own type as the Serilog source context.
        _logger = logger.ForContext(GetType());
    }

    public CrawlerConfiguration GetLimits(LicenseType licenseType)
    {
        // The null check is needed because on the first call the cache is empty whatever the
        // default license type is. Callers share the returned instance, so changes they make to it
        // persist.
        if (_crawlerConfiguration != null && _currentLicenseType == licenseType)
        {
            return _crawlerConfiguration;
        }

        _currentLicenseType = licenseType;
        _crawlerConfiguration = new CrawlerConfiguration();

        // Baseline for every limit; the Pro, Trial, Friend and Ninja branches keep it for threads,
        // instances and rates.
        var processorCount = Environment.ProcessorCount;
        _crawlerConfiguration.MaximumHtmlThreads = processorCount;
        _crawlerConfiguration.MaximumChromeInstances = processorCount;
        _crawlerConfiguration.MaximumHtmlUrlsPerSecond = processorCount;
        _crawlerConfiguration.MaximumChromeUrlsPerSecond = processorCount;

        switch (licenseType)
        {
            case LicenseType.Pro:
            case LicenseType.Trial:
            case LicenseType.Friend:
                _crawlerConfiguration.MaximumUrlsPerCrawl = 2000000;
                _crawlerConfiguration.MaximumChromeInstances = processorCount;
                _crawlerConfiguration.MaximumHtmlThreads = processorCount;
                _logger.Information("{LicenseType} License CrawlerConfiguration", licenseType);
                break;
            case LicenseType.Lite:
                _crawlerConfiguration.MaximumUrlsPerCrawl = 10000;
                // Takes the smaller of processor count and 4: with 8 processors this gives 4, and
                // with 2 it gives 2.
                _crawlerConfiguration.MaximumHtmlUrlsPerSecond = processorCount > DefaultUrlsPerSecond ? DefaultUrlsPerSecond : processorCount;
                _crawlerConfiguration.MaximumChromeUrlsPerSecond = processorCount > DefaultUrlsPerSecond ? DefaultUrlsPerSecond : processorCount;
                _crawlerConfiguration.MaximumHtmlThreads = processorCount > DefaultMaximumHtmlThreads ? DefaultMaximumHtmlThreads : processorCount;
                _crawlerConfiguration.MaximumChromeInstances = processorCount > DefaultMaximumChromeInstances ? DefaultMaximumChromeInstances : processorCount;
                _logger.Information("Lite License CrawlerConfiguration");
                break;
            case LicenseType.Ninja:
                _crawlerConfiguration.MaximumUrlsPerCrawl = 100000000;
                _logger.Information("Ninja License CrawlerConfiguration");
                break;
            default:
                // Any license type not matched above, including values outside the named cases,
                // gets fixed limits of 4 regardless of processor count.
                _crawlerConfiguration.MaximumUrlsPerCrawl = 500;
                _crawlerConfiguration.MaximumHtmlThreads = DefaultMaximumHtmlThreads;
                _crawlerConfiguration.MaximumChromeInstances = DefaultMaximumChromeInstances;
                _crawlerConfiguration.MaximumChromeUrlsPerSecond = DefaultUrlsPerSecond;
                _crawlerConfiguration.MaximumHtmlUrlsPerSecond = DefaultUrlsPerSecond;
                _logger.Information("Default License CrawlerConfiguration");
                break;
        }

        return _crawlerConfiguration;
    }
}
