/*
 * Holds everything ChromeProcess needs to launch a browser: install location, directories,
 * upstream proxy credentials, local proxy port and logging. Every property is settable and
 * defaults to null, 0, false or Warning, so a caller sets only the values it has. Neither shown
 * builder sets EnableLogging or MinimumLogEventLevel.
 */
using PuppeteerSharp.BrowserData;
using Serilog;
using Serilog.Events;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;

namespace Dalrotix.Core.Chrome;

public sealed record ChromeProcessOptions
{
    public InstalledBrowser InstalledBrowser { get; set; } = null;
    public DalrotixConfig DalrotixConfig { get; set; } = null;
    public string TempDirectory { get; set; } = null;
    public string BrowsersDirectory { get; set; } = null;
    public string ProxyHost { get; set; } = null;
    public string ProxyUsername { get; set; } = null;
    public string ProxyPassword { get; set; } = null;
    public int ProxyPort { get; set; } = 0;
    public int LocalProxyPort { get; set; } = 0;
    public ILogger Logger { get; set; } = null;
    public bool EnableLogging { get; set; } = false;
    public LogEventLevel MinimumLogEventLevel { get; set; } = LogEventLevel.Warning;
}
