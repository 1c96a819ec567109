/*
 * Resolves the OTLP collector endpoint, preferring the shared variable over the legacy one and
 * falling back to DevelopmentFallback, and builds per-signal URLs that end in /v1/<signal>.
 */
namespace Dalrotix.Monitoring.Logging;

/// <summary>Shared development fallback for Dalrotix OTLP traffic.</summary>
public static class OtlpLoggingDefaults
{
    public const string EndpointVariable = "OTEL_EXPORTER_OTLP_ENDPOINT";

    // Retained for callers that use the earlier log-specific variable. The shared OTLP
    // variable takes precedence.
    public const string LegacyEndpointVariable = "OTEL_LOGS_ENDPOINT";
    public const string DevelopmentFallback = "https://otel.collector.example";

    public static string Endpoint =>
        FirstNonEmpty(
            Environment.GetEnvironmentVariable(EndpointVariable),
            Environment.GetEnvironmentVariable(LegacyEndpointVariable))
        ?? DevelopmentFallback;

    /// <summary>
    /// True only when either variable holds non-whitespace text; the fallback alone does not count.
    /// </summary>
    public static bool IsConfigured =>
        FirstNonEmpty(
            Environment.GetEnvironmentVariable(EndpointVariable),
            Environment.GetEnvironmentVariable(LegacyEndpointVariable)) is not null;

    public static string SignalEndpoint(string? baseEndpoint, string signal)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(signal);

        var endpoint = string.IsNullOrWhiteSpace(baseEndpoint)
            ? Endpoint
            : baseEndpoint.Trim();
        var suffix = "/v1/" + signal.Trim().Trim('/');
        // Signal " /logs/ " gives the suffix "/v1/logs"; base "collector:4318/" becomes
        // "collector:4318/v1/logs", while a base already ending in /V1/LOGS only loses its
        // trailing slashes.
        return endpoint.TrimEnd('/').EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
            ? endpoint.TrimEnd('/')
            : endpoint.TrimEnd('/') + suffix;
    }

    /// <summary>
    /// Trims the first non-blank value and yields null when every value is blank.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();
}
