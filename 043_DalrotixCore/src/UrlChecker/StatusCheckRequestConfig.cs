/*
 * Wraps another request configuration passed in at construction and answers each property by
 * reading that configuration at the moment of access. Two properties differ. UserAgentString
 * passes the wrapped value through UserAgentFixer.FixUserAgent. HttpRequestTimeoutInSeconds
 * ignores the wrapped value and returns a constant. Every setter throws a NotSupportedException
 * built by ReadOnly, so the wrapper itself can never be changed.
 */
using Dalrotix.Core.UserAgents;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.UrlChecker;

/// <summary>
/// Read-only request configuration for a status check: forwards the crawl's settings,
/// fixes up its user agent and replaces its timeout with a bounded one.
/// </summary>
internal sealed class StatusCheckRequestConfig : IWebRequesterConfig
{
    /// <summary>
    /// Every read of HttpRequestTimeoutInSeconds returns this 60, whatever timeout the wrapped
    /// configuration holds.
    /// </summary>
    private const int TimeoutInSeconds = 60;

    /// <summary>
    /// Read anew on each property access, so later changes to the wrapped configuration show
    /// through this wrapper.
    /// </summary>
    private readonly IWebRequesterConfig _check;

    public StatusCheckRequestConfig(IWebRequesterConfig check)
    {
        // Null is rejected here, so no getter needs its own null check.
        _check = check ?? throw new ArgumentNullException(nameof(check));
    }

    public string UserAgentString
    {
        // FixUserAgent runs on every read rather than once, so the result follows the wrapped
        // configuration's current user agent.
        get => UserAgentFixer.FixUserAgent(_check.UserAgentString);
        set => throw ReadOnly();
    }

    public int HttpRequestTimeoutInSeconds
    {
        get => TimeoutInSeconds;
        set => throw ReadOnly();
    }

    public int HttpServicePointConnectionLimit
    {
        get => _check.HttpServicePointConnectionLimit;
        set => throw ReadOnly();
    }

    public bool IsHttpRequestAutoRedirectsEnabled
    {
        get => _check.IsHttpRequestAutoRedirectsEnabled;
        set => throw ReadOnly();
    }

    public int HttpRequestMaxAutoRedirects
    {
        get => _check.HttpRequestMaxAutoRedirects;
        set => throw ReadOnly();
    }

    public bool EnableCookies
    {
        get => _check.EnableCookies;
        set => throw ReadOnly();
    }

    public bool IsHttpAuthenticationEnabled
    {
        get => _check.IsHttpAuthenticationEnabled;
        set => throw ReadOnly();
    }

    public string HttpUsername
    {
        get => _check.HttpUsername;
        set => throw ReadOnly();
    }

    public string HttpPassword
    {
        get => _check.HttpPassword;
        set => throw ReadOnly();
    }

    public HttpAuthType HttpAuthType
    {
        get => _check.HttpAuthType;
        set => throw ReadOnly();
    }

    public bool IsHttpRequestAutomaticDecompressionEnabled
    {
        get => _check.IsHttpRequestAutomaticDecompressionEnabled;
        set => throw ReadOnly();
    }

    public string ProxyHost
    {
        get => _check.ProxyHost;
        set => throw ReadOnly();
    }

    public int ProxyPort
    {
        get => _check.ProxyPort;
        set => throw ReadOnly();
    }

    public string ProxyUsername
    {
        get => _check.ProxyUsername;
        set => throw ReadOnly();
    }

    public string ProxyPassword
    {
        get => _check.ProxyPassword;
        set => throw ReadOnly();
    }

    public int LocalProxyPort
    {
        get => _check.LocalProxyPort;
        set => throw ReadOnly();
    }

    public string AcceptLanguage
    {
        get => _check.AcceptLanguage;
        set => throw ReadOnly();
    }

    public List<CustomHeader> CustomHeaders
    {
        // The setter only stops a different list from being assigned. The getter hands back
        // whatever list the wrapped configuration returns.
        get => _check.CustomHeaders;
        set => throw ReadOnly();
    }

    /// <summary>
    /// Each setter throws a new instance from here, so every write attempt fails with the same
    /// message.
    /// </summary>
    private static NotSupportedException ReadOnly() =>
        new("A status check's request configuration is read-only.");
}
