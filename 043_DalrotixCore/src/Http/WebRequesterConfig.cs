/*
 * Mutable request settings for the web requester, built only through the Create factories because
 * the constructor is private. Each factory starts from the same default user agent and then fills
 * a different subset. The Settings overload supplies proxy, accept-language and a 120-second
 * timeout, while the auditor configuration supplies only HTTP authentication. Members that a
 * factory leaves out keep their default values (false, 0 or null).
 */
using System.Collections.Generic;
using Dalrotix.Configuration;
using Dalrotix.Core.UserAgents;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Http;

public class WebRequesterConfig : IWebRequesterConfig
{
    public int HttpServicePointConnectionLimit { get; set; }

    public bool IsHttpRequestAutoRedirectsEnabled { get; set; }

    public string UserAgentString { get; set; }

    public int HttpRequestMaxAutoRedirects { get; set; }

    public bool FollowAllHttpRequestRedirects { get; set; }

    public int HttpRequestTimeoutInSeconds { get; set; }

    public bool EnableCookies { get; set; }

    public bool IsHttpAuthenticationEnabled { get; set; }

    public string HttpUsername { get; set; }

    public string HttpPassword { get; set; }

    public HttpAuthType HttpAuthType { get; set; }

    public bool IsHttpRequestAutomaticDecompressionEnabled { get; set; }

    public string ProxyHost { get; set; }

    public int ProxyPort { get; set; }

    public string ProxyUsername { get; set; }

    public string ProxyPassword { get; set; }

    public int LocalProxyPort { get; set; }

    public string AcceptLanguage { get; set; }

    /// <summary>
    /// No factory assigns this, so it stays null until a caller sets a list.
    /// </summary>
    public List<CustomHeader> CustomHeaders { get; set; }


    private WebRequesterConfig()
    {
        // Runs for every factory, because object initialisers execute after this constructor. An
        // initialiser could still overwrite the user agent, but none of the factories here do.
        UserAgentString = UserAgentFixer
            .FixUserAgent("Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/W.X.Y.Z Safari/537.36 (compatible; Dalrotix/1.1; +https://dalrotix.example)");
    }

    public static WebRequesterConfig Create()
    {
        return new WebRequesterConfig();
    }

    public static WebRequesterConfig Create(Settings settings)
    {
        return new WebRequesterConfig
        {
            ProxyHost = settings.ProxyHost,
            ProxyPort = settings.ProxyPort,
            ProxyPassword = settings.ProxyPassword,
            ProxyUsername = settings.ProxyUsername,
            LocalProxyPort = settings.LocalProxyPort,
            AcceptLanguage = settings.DefaultAcceptLanguage,
            HttpRequestTimeoutInSeconds = 120
        };
    }

    /// <summary>
    /// The timeout stays 0 here, unlike in the Settings overload.
    /// </summary>
    public static WebRequesterConfig Create(IWebsiteAuditorConfiguration configuration)
    {
        return new WebRequesterConfig
        {
            HttpPassword = configuration.HttpPassword,
            HttpUsername = configuration.HttpUsername,
            IsHttpAuthenticationEnabled = configuration.IsHttpAuthenticationEnabled
        };
    }
}
