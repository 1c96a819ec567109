/*
 * Settings for UrlInspectionApiClient. The token, logger and proxy values are read once when the
 * client is built, while CancellationToken is passed to each request.
 */
using System.Threading;
using Serilog;

namespace Dalrotix.Core.Google.UrlInspect;

public sealed class UrlInspectionApiOptions
{
    public CancellationToken CancellationToken { get; set; }
    public ILogger? Logger { get; set; }
    
    public string? AccessToken { get; set; }

    public string? ProxyHost { get; set; }
    public int ProxyPort { get; set; }
    public string? ProxyUsername { get; set; }
    public string? ProxyPassword { get; set; }
    public int LocalProxyPort { get; set; }
}
