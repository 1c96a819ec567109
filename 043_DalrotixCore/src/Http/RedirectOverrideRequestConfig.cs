/*
 * Lets one request use different redirect settings from the rest of a crawl without copying or
 * changing the shared configuration. The redirect values are captured at construction. Every other
 * getter reads the inner configuration on each call, so later changes to it show through.
 */
using System.Collections.Generic;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Http;

/// <summary>
/// An <see cref="IWebRequesterConfig"/> whose only difference from its
/// inner crawl configuration is redirect following. A read-only wrapper:
/// <c>IsHttpRequestAutoRedirectsEnabled</c> and
/// <c>HttpRequestMaxAutoRedirects</c> return the overridden values,
/// delegating to the inner configuration for every other member; every
/// setter throws.
/// </summary>
internal sealed class RedirectOverrideRequestConfig : IWebRequesterConfig
{
    /// <summary>
    /// The wrapped configuration, which cannot be null once the constructor has returned.
    /// </summary>
    private readonly IWebRequesterConfig _inner;
    private readonly bool _autoRedirects;
    /// <summary>
    /// Stored as given with no range check, so zero or negative values pass through unchanged.
    /// </summary>
    private readonly int _maxRedirects;

    public RedirectOverrideRequestConfig(IWebRequesterConfig inner, bool autoRedirects, int maxRedirects)
    {
        // Failing here, rather than on first property access, keeps every delegating getter free
        // of null checks.
        _inner = inner ?? throw new System.ArgumentNullException(nameof(inner));
        _autoRedirects = autoRedirects;
        _maxRedirects = maxRedirects;
    }

    public bool IsHttpRequestAutoRedirectsEnabled
    {
        get => _autoRedirects;
        // Assigning any property throws NotSupportedException; to change a value, construct a new
        // wrapper instead.
        set => throw ReadOnly();
    }

    public int HttpRequestMaxAutoRedirects
    {
        get => _maxRedirects;
        set => throw ReadOnly();
    }

    public int HttpServicePointConnectionLimit
    {
        get => _inner.HttpServicePointConnectionLimit;
        set => throw ReadOnly();
    }

    public string UserAgentString
    {
        get => _inner.UserAgentString;
        set => throw ReadOnly();
    }

    public int HttpRequestTimeoutInSeconds
    {
        get => _inner.HttpRequestTimeoutInSeconds;
        set => throw ReadOnly();
    }

    public bool EnableCookies
    {
        get => _inner.EnableCookies;
        set => throw ReadOnly();
    }

    public bool IsHttpAuthenticationEnabled
    {
        get => _inner.IsHttpAuthenticationEnabled;
        set => throw ReadOnly();
    }

    public string HttpUsername
    {
        get => _inner.HttpUsername;
        set => throw ReadOnly();
    }

    public string HttpPassword
    {
        get => _inner.HttpPassword;
        set => throw ReadOnly();
    }

    public HttpAuthType HttpAuthType
    {
        get => _inner.HttpAuthType;
        set => throw ReadOnly();
    }

    public bool IsHttpRequestAutomaticDecompressionEnabled
    {
        get => _inner.IsHttpRequestAutomaticDecompressionEnabled;
        set => throw ReadOnly();
    }

    public string ProxyHost
    {
        get => _inner.ProxyHost;
        set => throw ReadOnly();
    }

    public int ProxyPort
    {
        get => _inner.ProxyPort;
        set => throw ReadOnly();
    }

    public string ProxyUsername
    {
        get => _inner.ProxyUsername;
        set => throw ReadOnly();
    }

    public string ProxyPassword
    {
        get => _inner.ProxyPassword;
        set => throw ReadOnly();
    }

    public int LocalProxyPort
    {
        get => _inner.LocalProxyPort;
        set => throw ReadOnly();
    }

    public string AcceptLanguage
    {
        get => _inner.AcceptLanguage;
        set => throw ReadOnly();
    }

    public List<CustomHeader> CustomHeaders
    {
        get => _inner.CustomHeaders;
        set => throw ReadOnly();
    }

    /// <summary>
    /// Returns the exception rather than throwing it, so each setter can be a throw expression; a
    /// fresh instance is created for each failed assignment.
    /// </summary>
    private static System.NotSupportedException ReadOnly()
        => new("A request's redirect-override configuration is read-only.");
}
