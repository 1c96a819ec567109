/*
 * Gates the Prometheus scraping endpoint. The middleware picks one check from
 * MetricsAuthenticationOptions.AuthType and turns its outcome into 200, 401 or 403. It calls the
 * next delegate only on 200. The options classes carry the endpoint path and the credentials that
 * the checks read on every request. Shared secrets are compared in fixed time as UTF-8 bytes.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Dalrotix.Monitoring.OpenTelemetry;

/// <summary>
/// Options of <see cref="OpenTelemetryExtensions.UseObservability"/>: whether the Prometheus scraping
/// endpoint is served, on which path, and how scrapers authenticate.
/// </summary>
public sealed class ObservabilityMiddlewareOptions
{
    public bool UsePrometheusScrapingEndpoint { get; set; }

    public string PrometheusEndpointPath { get; set; } = "/metrics";

    public MetricsAuthenticationOptions? Authentication { get; set; }
}

/// <summary>
/// How the metrics endpoint authenticates scrapers, and the credentials each <see cref="MetricsAuthType"/> checks.
/// </summary>
public sealed class MetricsAuthenticationOptions
{
    public MetricsAuthType AuthType { get; set; } = MetricsAuthType.None;

    public string ApiKeyHeaderName { get; set; } = "X-API-Key";

    public string? ApiKey { get; set; }

    public string? Username { get; set; }

    public string? Password { get; set; }

    /// <summary>
    /// Entries are parsed again on each request, and an entry that doesn't parse as an address
    /// never matches.
    /// </summary>
    public List<string> AllowedIpAddresses { get; set; } = [];

    /// <summary>The authentication scheme for <see cref="MetricsAuthType.JwtBearer"/>.</summary>
    public string JwtScheme { get; set; } = "Bearer";

    /// <summary>The policy for <see cref="MetricsAuthType.AuthorizationPolicy"/>.</summary>
    public string? PolicyName { get; set; }
}

/// <summary>
/// Lets a scrape through only when it passes the configured check; otherwise answers 401 (no or wrong
/// credentials) or 403 (address not allowed, policy not met). Missing credentials in the options
/// refuse every scrape.
/// </summary>
public sealed class MetricsAuthenticationMiddleware(RequestDelegate next, MetricsAuthenticationOptions options)
{
    public async Task InvokeAsync(HttpContext context)
    {
        // Each arm yields a status code instead of writing the response, so a rejection is written
        // in one place below. An enum value with no arm falls to 403. Combined checks the address
        // first, so a scraper from an address not on the list gets 403 even with the right key.
        var status = options.AuthType switch
        {
            MetricsAuthType.None => StatusCodes.Status200OK,
            MetricsAuthType.ApiKey => HasApiKey(context.Request) ? StatusCodes.Status200OK : StatusCodes.Status401Unauthorized,
            MetricsAuthType.BasicAuth => HasBasicCredentials(context.Request) ? StatusCodes.Status200OK : StatusCodes.Status401Unauthorized,
            MetricsAuthType.IpAllowlist => IsAllowedAddress(context) ? StatusCodes.Status200OK : StatusCodes.Status403Forbidden,
            MetricsAuthType.Combined => !IsAllowedAddress(context) ? StatusCodes.Status403Forbidden
                : HasApiKey(context.Request) ? StatusCodes.Status200OK : StatusCodes.Status401Unauthorized,
            MetricsAuthType.JwtBearer => (await context.AuthenticateAsync(options.JwtScheme).ConfigureAwait(false)).Succeeded
                ? StatusCodes.Status200OK : StatusCodes.Status401Unauthorized,
            MetricsAuthType.AuthorizationPolicy => await AuthorizeAsync(context).ConfigureAwait(false),
            _ => StatusCodes.Status403Forbidden,
        };

        if (status != StatusCodes.Status200OK)
        {
            // Only Basic gets a challenge header, which tells clients to send credentials. Other
            // 401s carry none.
            if (status == StatusCodes.Status401Unauthorized && options.AuthType == MetricsAuthType.BasicAuth)
            {
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"metrics\"";
            }

            context.Response.StatusCode = status;
            return;
        }

        await next(context).ConfigureAwait(false);
    }

    /// <summary>
    /// An unset ApiKey fails every request, including one that sends an empty header. Several
    /// values of the header are joined by StringValues into one comma-separated string, which then
    /// doesn't match.
    /// </summary>
    private bool HasApiKey(HttpRequest request)
        => !string.IsNullOrEmpty(options.ApiKey)
           && request.Headers.TryGetValue(options.ApiKeyHeaderName, out var supplied)
           && FixedTimeEquals(supplied.ToString(), options.ApiKey);

    private bool HasBasicCredentials(HttpRequest request)
    {
        if (string.IsNullOrEmpty(options.Username) || string.IsNullOrEmpty(options.Password))
        {
            return false;
        }

        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string decoded;
        try
        {
            // Text after "Basic " that isn't valid Base64 throws FormatException and counts as a
            // failed check rather than an error response.
            decoded = Encoding.UTF8.GetString(Convert.FromBase64String(header["Basic ".Length..].Trim()));
        }
        catch (FormatException)
        {
            return false;
        }

        // The split is at the first colon, so "ops:pa:ss" gives user "ops" and password "pa:ss".
        // The check separator > 0 rejects an empty user name. The single & runs both comparisons
        // even when the user name is wrong.
        var separator = decoded.IndexOf(':');
        return separator > 0
               && FixedTimeEquals(decoded[..separator], options.Username)
               & FixedTimeEquals(decoded[(separator + 1)..], options.Password);
    }

    private bool IsAllowedAddress(HttpContext context)
    {
        var remote = context.Connection.RemoteIpAddress;
        if (remote is null)
        {
            return false;
        }

        if (remote.IsIPv4MappedToIPv6)
        {
            remote = remote.MapToIPv4();
        }

        return options.AllowedIpAddresses.Any(allowed => IPAddress.TryParse(allowed, out var address) && address.Equals(remote));
    }

    private async Task<int> AuthorizeAsync(HttpContext context)
    {
        // With no authorization service registered or no policy named, every scrape is refused
        // with 403.
        var authorization = context.RequestServices.GetService<IAuthorizationService>();
        if (authorization is null || string.IsNullOrEmpty(options.PolicyName))
        {
            return StatusCodes.Status403Forbidden;
        }

        var result = await authorization.AuthorizeAsync(context.User, options.PolicyName).ConfigureAwait(false);
        return result.Succeeded ? StatusCodes.Status200OK : StatusCodes.Status403Forbidden;
    }

    /// <summary>
    /// CryptographicOperations.FixedTimeEquals returns false at once for inputs of different
    /// length. For equal lengths its time doesn't depend on where the bytes differ.
    /// </summary>
    private static bool FixedTimeEquals(string supplied, string expected)
        => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(supplied), Encoding.UTF8.GetBytes(expected));
}
