/*
 * Decides which hosts saved cookies and credentials may be sent to. A scope holds one start host
 * and, optionally, a subdomain decision maker. None has no host and rejects every URI. The
 * factories choose between an exact-host scope and one that also accepts the subdomains the
 * decision maker marks as internal.
 */
using Dalrotix.Core.Crawler.DecisionMakers;
using Dalrotix.Common.Extensions;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using LOG = Serilog.ILogger;

namespace Dalrotix.Core.Http;

/// <summary>
/// The set of hosts that saved cookies and basic auth credentials apply to.
/// </summary>
public sealed class CrawlCredentialScope
{
    /// <summary>
    /// A null start host makes IsInScope return false for any input.
    /// </summary>
    public static readonly CrawlCredentialScope None = new( null, null );

    private readonly string _startHost;
    private readonly SubdomainDecisionMaker _subdomains;

    private CrawlCredentialScope( string startHost, SubdomainDecisionMaker subdomains )
    {
        _startHost = startHost;
        _subdomains = subdomains;
    }
    
    public string StartHost => _startHost;

    /// <summary>
    /// Single-host scope.
    /// </summary>
    public static CrawlCredentialScope ForHost(Uri startUri)
    {
        if (startUri != null && !startUri.Host.IsNullOrEmpty())
            return new CrawlCredentialScope(startUri.Host, null);

        return None;
    }

    /// <summary>
    /// Audit/crawl scope. Optionally includes subdomains when
    /// SubdomainConfiguration is enabled.
    /// </summary>
    public static CrawlCredentialScope ForAudit(IWebsiteAuditorConfiguration configuration, LOG logger)
    {
        if (configuration?.Uri == null)
            return None;

        SubdomainDecisionMaker subdomains = null;
        // The decision maker is built only for TreatAsInternal; any other setting gives an
        // exact-host scope.
        if (configuration.SubdomainConfiguration == SubdomainConfiguration.TreatAsInternal)
            subdomains = new SubdomainDecisionMaker(logger, configuration, null);

        return ForAudit(configuration.Uri, subdomains);
    }

    public static CrawlCredentialScope ForAudit(Uri startUri, SubdomainDecisionMaker subdomains)
    {
        if (startUri == null || startUri.Host.IsNullOrEmpty())
            return None;

        // Subdomain matching is turned off for loopback, IP literal and dotless hosts such as
        // "intranet", where subdomains do not apply.
        bool useDecisionMaker = !startUri.IsLoopback
            && startUri.HostNameType is not (UriHostNameType.IPv4 or UriHostNameType.IPv6)
            && startUri.Host.Contains( '.' )
            && subdomains?.SubdomainConfiguration == SubdomainConfiguration.TreatAsInternal;

        return new CrawlCredentialScope(
            startUri.Host,
            useDecisionMaker ? subdomains : null
        );
    }

    public bool IsInScope(Uri uri)
    {
        if ( _startHost == null || uri == null || !uri.IsAbsoluteUri )
            return false;

        // Matching ignores case, so "EXAMPLE.com" matches a start host of "example.com";
        // "shop.example.com" passes only if the decision maker calls it internal.
        if ( string.Equals( uri.Host, _startHost, StringComparison.OrdinalIgnoreCase ) )
            return true;

        return _subdomains != null && _subdomains.IsInternalSubdomain( uri );
    }
}
