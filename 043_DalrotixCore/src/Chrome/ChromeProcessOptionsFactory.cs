/*
 * Builds Chrome launch options by combining the given logger with the temp and browser directories
 * from the shared configuration and the proxy settings from the shared settings.
 */
using Serilog;
using Dalrotix.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;

namespace Dalrotix.Core.Chrome;

public static class ChromeProcessOptionsFactory
{
    public static ChromeProcessOptions Create(ILogger logger)
    {
        // Both sources come from the static service provider on every call rather than being
        // passed in.
        var settings = StaticServiceProvider.Common.SettingsHelper.Settings;
        var config = StaticServiceProvider.Common.DalrotixConfig;
        
        // InstalledBrowser is left null here.
        return new ChromeProcessOptions
        {
            InstalledBrowser = null,
            Logger = logger,
            DalrotixConfig = config,
            TempDirectory = config.DataDirectories.TempDirectory,
            BrowsersDirectory = config.DataDirectories.BrowserDirectory,
            ProxyHost = settings.ProxyHost,
            ProxyUsername = settings.ProxyUsername,
            ProxyPassword = settings.ProxyPassword,
            ProxyPort = settings.ProxyPort,
            LocalProxyPort = settings.LocalProxyPort,
        };
    }
}
