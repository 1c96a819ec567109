namespace Dalrotix.Monitoring.OpenTelemetry;
/// <summary>
/// Selects how the metrics endpoint authenticates scrapers; None leaves it open, and Combined
/// requires both an IP allowlist match and an API key.
/// </summary>
public enum MetricsAuthType
{
    /// <summary>
    /// No authentication (not recommended for production).
    /// </summary>
    None = 0,

    /// <summary>
    /// API key in header (recommended).
    /// </summary>
    ApiKey = 1,

    /// <summary>
    /// Basic authentication.
    /// </summary>
    BasicAuth = 2,

    /// <summary>
    /// IP allowlist only.
    /// </summary>
    IpAllowlist = 3,

    /// <summary>
    /// JWT bearer token.
    /// </summary>
    JwtBearer = 4,

    /// <summary>
    /// ASP.NET Core authorization policy.
    /// </summary>
    AuthorizationPolicy = 5,

    /// <summary>
    /// Combined: IP allowlist + API key (most secure).
    /// </summary>
    Combined = 6
}
