/*
 * Carries the fields of a pre-audit request for one website: address, name, default headers, HTTP
 * credentials, crawl and cookie flags, and custom headers. The boolean flags are read and written
 * through a custom JSON converter.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Api.Internal;

public sealed class PreAuditRequest
{
    public long WebsiteAuditId { get; set; }
    public string Url { get; set; }
    public string Name { get; set; }
    public string DefaultAcceptLanguage { get; set; }
    public string DefaultUserAgent { get; set; }
    public string HttpUsername { get; set; }
    public string HttpPassword { get; set; }
    public HttpAuthType HttpAuthType { get; set; }
    [JsonConverter(typeof(BooleanConverter))]
    public bool CrawlOutsideFolder { get; set; }
    [JsonConverter(typeof(BooleanConverter))]
    public bool RequiresCookies { get; set; }
    [JsonConverter(typeof(BooleanConverter))]
    public bool RequiresFormAuthentication { get; set; }
    /// <summary>
    /// Derived and left out of JSON: saved cookies are sent when either cookies or form
    /// authentication is required.
    /// </summary>
    [JsonIgnore]
    public bool SendsSavedCookies => RequiresCookies || RequiresFormAuthentication;
    public List<CustomHeader> CustomHeaders { get; set; }
}
