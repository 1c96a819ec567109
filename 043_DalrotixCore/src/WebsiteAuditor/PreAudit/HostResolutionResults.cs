/*
 * Mutable summary of a whole host resolution run: validity flags, the user agent and
 * accept-language values, the domain parts, how the http, https and www variants resolve and
 * redirect, the per-URL results, firewall and CDN/WAF data, cookie need and a TLS 1.3 flag with
 * its message. It holds no logic; the code that fills it decides what each flag means.
 */
using System.Collections.Generic;
using Dalrotix.Core.Cdn;

namespace Dalrotix.Core.WebsiteAuditor.PreAudit;

public sealed class HostResolutionResults
{
    public bool IsValid { get; set; }
    public bool AllUrlsAreValid { get; set; }
    public bool SomeUrlsAreValid { get; set; }
    public bool StartUrlIsBestOption { get; set; }

    public string UserAgentName { get; set; }
    public string UserAgent { get; set; }
    public string AcceptLanguage { get; set; }

    public string Domain { get; set; }
    public string RootDomain { get; set; }
    public string Protocol { get; set; }
    public string Tld { get; set; }

    public bool MutlipleResolutions { get; set; }
    public bool IsWww { get; set; }
    public bool HttpsResolves { get; set; }
    public bool HttpResolves { get; set; }
    public bool HttpsRedirectsToHttp { get; set; }
    public bool HttpRedirectsToHttps { get; set; }
    /// <summary>
    /// Urls has no initializer, so it is null until a caller assigns a list.
    /// </summary>
    public List<HostResolutionResult> Urls { get; set; }

    public bool IsWebFirewall { get; set; }
    public string WebFirewall { get; set; }

    public bool RequiresCookies { get; set; }

    public CdnWafProvider CdnWafProviders { get; set; }

    public bool IsTls13Required { get; set; }
    public string Tls13Message { get; set; }
}
