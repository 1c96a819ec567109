using Dalrotix.Core.Uris;
using Dalrotix.Common.Logging;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Robots;

public sealed class SchedulerRobotsDotTextOptions
{
    /// <summary>
    /// Gets the configured UserAgent string or returns "*"
    /// </summary>
    public string SpiderUserAgent => WebsiteAuditorConfiguration?.RobotsDotTextUserAgentString ?? "*";

    /// <summary>
    /// The RootUri, UriCache and WebsiteAuditorConfiguration options must all be set before use.
    /// The scheduler constructor throws on a missing cache or configuration.
    /// </summary>
    public Uri? RootUri { get; set; }

    public UriCache? UriCache { get; set; }

    public IRobotsDotText? RobotsDotText { get; set; }

    public IWebsiteAuditorConfiguration? WebsiteAuditorConfiguration { get; set; }

    /// <summary>
    /// The crawl's per-kind rate limit for repeated log events.
    /// </summary>
    public RepeatedEventLog RepeatedEvents { get; set; } = RepeatedEventLog.None;
}
