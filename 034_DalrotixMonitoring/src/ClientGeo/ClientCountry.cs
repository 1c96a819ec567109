/*
 * Derives a visitor's two-letter country code from an edge header, and only when the direct TCP
 * peer is a configured known proxy and a trust header reads exactly "yes". The middleware copies
 * that code onto the request activity, the HTTP metrics tags and the Serilog log context. The
 * extension method registers the middleware before forwarded-headers processing, so Resolve sees
 * the raw connection address rather than the rewritten client address.
 */
using System.Net;
using System.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Primitives;
using Serilog.Context;

namespace Dalrotix.Monitoring.ClientGeo;

/// <summary>Exact non-identifying Cloudflare country contract.</summary>
public static class ClientCountry
{
    public const string HeaderName = "CF-IPCountry";
    public const string TrustHeaderName = "X-Is-Trusted";
    public const string LogPropertyName = "ClientCountryCode";
    public const string AttributeName = "geo.country.iso_code";
    public const string Tor = "T1";
    public const string Unknown = "XX";

    /// <summary>
    /// Accepts exactly two uppercase ASCII letters or "T1". "US" and "XX" pass; "us", "U1" and
    /// "USA" fail.
    /// </summary>
    public static bool IsValid(string? value) => value is { Length: 2 }
        && ((char.IsAsciiLetterUpper(value[0]) && char.IsAsciiLetterUpper(value[1])) || value == Tor);

    public static string? Resolve(HttpContext context, ForwardedHeadersOptions trustedProxies)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(trustedProxies);
        var peer = context.Connection.RemoteIpAddress;
        if (peer is null || !IsKnownProxy(trustedProxies, peer)) return null;
        // Require one canonical country value. An over-broad downstream proxy range may place a user-supplied copy in the same ordered collection.
        var headers = context.Request.Headers;
        // The trust header must occur once and equal "yes" case-sensitively, so "Yes" or two
        // copies return null.
        if (!headers.TryGetValue(TrustHeaderName, out var trust) || trust.Count != 1
            || !string.Equals(trust[0], "yes", StringComparison.Ordinal)) return null;
        // A repeated country header, such as "US" and "FR", is rejected rather than picking one
        // value.
        return headers.TryGetValue(HeaderName, out var country) && country.Count == 1 && IsValid(country[0]) ? country[0] : null;
    }

    internal static bool IsKnownProxy(ForwardedHeadersOptions options, IPAddress peer)
    {
        if (peer.IsIPv4MappedToIPv6) peer = peer.MapToIPv4();
        return options.KnownProxies.Contains(peer) || options.KnownIPNetworks.Any(network => network.Contains(peer));
    }

    public static IApplicationBuilder UseClientCountryAndForwardedHeaders(this IApplicationBuilder app, ForwardedHeadersOptions forwardedHeaders)
    {
        ArgumentNullException.ThrowIfNull(forwardedHeaders);
        // Runs before UseForwardedHeaders, while RemoteIpAddress is still the proxy's own address.
        app.UseMiddleware<ClientCountryMiddleware>(forwardedHeaders);
        return app.UseForwardedHeaders(forwardedHeaders);
    }
}

public sealed class ClientCountryMiddleware
{
    public ClientCountryMiddleware(RequestDelegate next, ForwardedHeadersOptions trustedProxies)
    {
        _next = next;
        _trustedProxies = trustedProxies;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var country = ClientCountry.Resolve(context, _trustedProxies);
        // No country means no tags at all; the request continues untouched.
        if (country is null) { await _next(context).ConfigureAwait(false); return; }
        // JSON and Prometheus use the existing logging and OpenTelemetry contracts.
        context.Features.Get<IHttpActivityFeature>()?.Activity.SetTag(ClientCountry.AttributeName, country);
        context.Features.Get<IHttpMetricsTagsFeature>()?.Tags.Add(new(ClientCountry.AttributeName, country));
        // The log property exists only while the rest of the pipeline runs and is removed on
        // dispose.
        using (LogContext.PushProperty(ClientCountry.LogPropertyName, country))
            await _next(context).ConfigureAwait(false);
    }
    private readonly RequestDelegate _next;
    private readonly ForwardedHeadersOptions _trustedProxies;
}
