using Dalrotix.Common.Configuration;

namespace Dalrotix.License.Abstractions.Newsletter
{
    /// <summary>
    /// Settings of the licence client: the licence API's base address (the backend's desktop API,
    /// <see cref="BackendEnvironment.DesktopApiBaseUrl"/>, unless set), the logger and the proxy the
    /// requests go through.
    /// </summary>
    public class LicenseCheckerOptions
    {
        public Uri BaseUri { get; set; } = new(BackendEnvironment.DesktopApiBaseUrl);

        public Serilog.ILogger? Logger { get; set; }

        public int LocalProxyPort { get; set; }
        public string? ProxyHost { get; set; }
        public int ProxyPort { get; set; }
        public string? ProxyUsername { get; set; }
        public string? ProxyPassword { get; set; }
    }
}
