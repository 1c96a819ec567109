using Dalrotix.Configuration.Crawler;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Api.Core.Projects.Mappers;

/// <summary>
/// Bidirectional value mappers between Dalrotix's enum-typed configuration
/// properties and the API's snake-cased wire shape.
/// </summary>
/// <remarks>
/// Direction is encoded in the method name:
/// <c>ToApi</c> for domain enum &#8594; wire string, and
/// <c>XFromApi</c> for wire string &#8594; domain enum.
/// Each conversion is a single switch expression.
/// </remarks>
public static class SettingsValueMaps
{
    /// <summary>
    /// Maps a <see cref="CrawlerType"/> to its wire <c>crawler_type</c> string.
    /// </summary>
    /// <param name="crawlerType">The domain value.</param>
    /// <returns><c>"html"</c> for <see cref="CrawlerType.Bot"/>; <c>"chrome"</c> otherwise.</returns>
    public static string ToApi(CrawlerType crawlerType) => crawlerType switch
    {
        CrawlerType.Bot => "html",
        _ => "chrome"
    };

    /// <summary>
    /// Maps a <see cref="WebsiteAuditType"/> to its wire <c>audit_type</c> string.
    /// </summary>
    /// <param name="auditType">The domain value.</param>
    /// <returns>The snake-cased wire value.</returns>
    public static string ToApi(WebsiteAuditType auditType) => auditType switch
    {
        WebsiteAuditType.Standard => "standard",
        WebsiteAuditType.Sample => "sample",
        WebsiteAuditType.Data => "data",
        WebsiteAuditType.Extraction => "extraction",
        _ => auditType.ToString().ToLowerInvariant()
    };

    /// <summary>
    /// Maps a <see cref="SubdomainConfiguration"/> to its wire <c>subdomains.mode</c> string.
    /// </summary>
    /// <param name="configuration">The domain value.</param>
    /// <returns>The snake-cased wire value.</returns>
    public static string ToApi(SubdomainConfiguration configuration) => configuration switch
    {
        SubdomainConfiguration.None => "none",
        SubdomainConfiguration.CheckHttpStatus => "check_status",
        SubdomainConfiguration.TreatAsInternal => "audit",
        SubdomainConfiguration.Exclude => "exclude",
        _ => "none"
    };

    /// <summary>
    /// Maps a <see cref="WaitUntilChromeNavigation"/> to its wire <c>wait_until</c> string.
    /// </summary>
    /// <param name="waitUntil">The domain value.</param>
    /// <returns>The snake-cased wire value.</returns>
    public static string ToApi(WaitUntilChromeNavigation waitUntil) => waitUntil switch
    {
        WaitUntilChromeNavigation.Load => "load",
        WaitUntilChromeNavigation.DOMContentLoaded => "dom_content_loaded",
        WaitUntilChromeNavigation.Networkidle0 => "network_idle_0",
        WaitUntilChromeNavigation.Networkidle2 => "network_idle_2",
        WaitUntilChromeNavigation.InteractiveTime => "interactive_time",
        _ => "load"
    };

    /// <summary>
    /// Maps a wire <c>crawler_type</c> string to its <see cref="CrawlerType"/>.
    /// </summary>
    /// <param name="crawlerType">The wire value.</param>
    /// <returns>The domain value.</returns>
    /// <exception cref="ArgumentException">Thrown when <paramref name="crawlerType"/> is not a known wire value.</exception>
    public static CrawlerType CrawlerTypeFromApi(string crawlerType) => crawlerType switch
    {
        "html" => CrawlerType.Bot,
        "chrome" => CrawlerType.Browser,
        _ => throw new ArgumentException($"Unknown crawler_type '{crawlerType}'.", nameof(crawlerType))
    };

    /// <summary>
    /// Maps a wire <c>audit_type</c> string to its <see cref="WebsiteAuditType"/>.
    /// </summary>
    /// <param name="auditType">The wire value.</param>
    /// <returns>The domain value.</returns>
    /// <exception cref="ArgumentException">Thrown when <paramref name="auditType"/> is not a known wire value.</exception>
    public static WebsiteAuditType AuditTypeFromApi(string auditType) => auditType switch
    {
        "standard" => WebsiteAuditType.Standard,
        "sample" => WebsiteAuditType.Sample,
        "data" => WebsiteAuditType.Data,
        "extraction" => WebsiteAuditType.Extraction,
        _ => throw new ArgumentException($"Unknown audit_type '{auditType}'.", nameof(auditType))
    };

    /// <summary>
    /// Maps a wire <c>subdomains.mode</c> string to its <see cref="SubdomainConfiguration"/>.
    /// </summary>
    /// <param name="mode">The wire value.</param>
    /// <returns>The domain value.</returns>
    /// <exception cref="ArgumentException">Thrown when <paramref name="mode"/> is not a known wire value.</exception>
    public static SubdomainConfiguration SubdomainModeFromApi(string mode) => mode switch
    {
        "none" => SubdomainConfiguration.None,
        "check_status" => SubdomainConfiguration.CheckHttpStatus,
        "audit" => SubdomainConfiguration.TreatAsInternal,
        "exclude" => SubdomainConfiguration.Exclude,
        _ => throw new ArgumentException($"Unknown subdomains.mode '{mode}'.", nameof(mode))
    };

    /// <summary>
    /// Maps a wire <c>wait_until</c> string to its <see cref="WaitUntilChromeNavigation"/>.
    /// </summary>
    /// <param name="waitUntil">The wire value.</param>
    /// <returns>The domain value.</returns>
    /// <exception cref="ArgumentException">Thrown when <paramref name="waitUntil"/> is not a known wire value.</exception>
    public static WaitUntilChromeNavigation WaitUntilFromApi(string waitUntil) => waitUntil switch
    {
        "load" => WaitUntilChromeNavigation.Load,
        "dom_content_loaded" => WaitUntilChromeNavigation.DOMContentLoaded,
        "network_idle_0" => WaitUntilChromeNavigation.Networkidle0,
        "network_idle_2" => WaitUntilChromeNavigation.Networkidle2,
        "interactive_time" => WaitUntilChromeNavigation.InteractiveTime,
        _ => throw new ArgumentException($"Unknown wait_until '{waitUntil}'.", nameof(waitUntil))
    };
}
