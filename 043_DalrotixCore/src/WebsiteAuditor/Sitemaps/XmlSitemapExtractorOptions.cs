/*
 * Settings for extracting sitemaps: the root URI and user agent, proxy and local proxy ports, HTTP
 * authentication type and credentials, extra headers, a cookie container, and credential scope. A
 * callback supplies robots sitemap entries.
 */
using System.Net;
using Dalrotix.Core.Http;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.WebsiteAuditor.Sitemaps;

public class XmlSitemapExtractorOptions
{
    public Uri RootUri { get; set; }

    public string UserAgent { get; set; }

    public bool ParseHreflangUrls { get; set; }

    public string ProxyHost { get; set; }

    public int ProxyPort { get; set; }

    public string ProxyUsername { get; set; }

    public string ProxyPassword { get; set; }

    public int LocalProxyPort { get; set; }

    public bool IsHttpAuthenticationEnabled { get; set; }

    public string HttpUsername { get; set; }

    public string HttpPassword { get; set; }

    public Dictionary<string, string> HttpHeaders { get; set; }

    public HttpAuthType HttpAuthType { get; set; }

    public CookieContainer CookieContainer { get; set; }

    public CrawlCredentialScope CredentialScope { get; set; }

    /// <summary>
    /// This is a delegate that takes a string and returns a read-only list of strings. It is called
    /// rather than stored as data, so the caller chooses how the list is produced.
    /// </summary>
    public Func<string, IReadOnlyList<string>> AuditRobotsSitemaps { get; set; }
}
