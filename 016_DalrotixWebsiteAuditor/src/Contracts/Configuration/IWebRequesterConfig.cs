/*
 * Settings for outgoing HTTP requests: connection limit, redirects, timeout, cookies,
 * authentication, decompression, proxy, Accept-Language and extra headers.
 * IWebsiteAuditorConfiguration inherits it alongside IHyperLinkParserConfiguration.
 */
namespace Dalrotix.WebsiteAuditor.Contracts.Configuration
{
    using System.Collections.Generic;

    public interface IWebRequesterConfig
    {
        int HttpServicePointConnectionLimit { get; set; }
        bool IsHttpRequestAutoRedirectsEnabled { get; set; }
        string UserAgentString { get; set; }
        int HttpRequestMaxAutoRedirects { get; set; }
        int HttpRequestTimeoutInSeconds { get; set; }
        bool EnableCookies { get; set; }
        bool IsHttpAuthenticationEnabled { get; set; }
        string HttpUsername { get; set; }
        string HttpPassword { get; set; }
        /// <summary>
        /// The property and the enum share the name HttpAuthType, which C# resolves by context; the
        /// property's zero default is Basic.
        /// </summary>
        HttpAuthType HttpAuthType { get; set; }
        bool IsHttpRequestAutomaticDecompressionEnabled { get; set; }
        string ProxyHost { get; set; }
        int ProxyPort { get; set; }
        string ProxyUsername { get; set; }
        string ProxyPassword { get; set; }
        int LocalProxyPort { get; set; }
        string AcceptLanguage { get; set; }
        List<CustomHeader> CustomHeaders { get; set; }
    }
}
