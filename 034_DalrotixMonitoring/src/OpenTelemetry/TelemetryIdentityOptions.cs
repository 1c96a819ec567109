/*
 * Holds the service identity (name, version, instance id, environment and extra resource
 * attributes) shared by telemetry and the Loki logger options. CreateResourceAttributes builds the
 * exported attribute set. ApplyTo writes that set into logger options as labels, and FromLogger
 * rebuilds an identity from such options. Each exported value must pass IsBounded: service values
 * that fail fall back to a fixed default, while extra attributes that fail are dropped.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Dalrotix.Monitoring.Logging;

namespace Dalrotix.Monitoring.OpenTelemetry;

public class TelemetryIdentityOptions
{
    public string ServiceName { get; set; } = Assembly.GetEntryAssembly()?.GetName().Name ?? "Dalrotix";
    public string ServiceVersion { get; set; } = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";

    // A fresh identity is issued per process by design: a restart under the same name
    // is a new instance.
    public string ServiceInstanceId { get; set; } = ProcessInstanceId;
    public string Environment { get; set; } = System.Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "unknown";
    public Dictionary<string, object>? ResourceAttributes { get; set; }

    /// <summary>
    /// Writes this identity into a Serilog sink's options - including Loki labels,
    /// which are set only for the OTLP transport.
    /// </summary>
    public void ApplyTo(LokiLoggerBuilderOptions options)
    {
        options.Application = ServiceName;
        options.SentryEnvironment = Environment;
        if (options.Transport != LogTransport.Otlp)
        {
            return;
        }

        // Every attribute becomes a label, including the service.* and deployment.* entries. This
        // is what lets FromLogger read service.version and service.instance.id back. Each stored
        // value is a string, so ToString returns it unchanged.
        options.LokiLabels = CreateResourceAttributes()
            .Select(pair => new LokiLoggerLabel
            {
                Name = pair.Key,
                Value = pair.Value.ToString()
            })
            .ToArray();
    }

    public Dictionary<string, object> CreateResourceAttributes()
    {
        var attributes = new Dictionary<string, object>();
        foreach (var pair in ResourceAttributes ?? [])
        {
            // Only these six keys pass, and only with a string value that passes IsBounded. For
            // example, an Environment value of "prod/eu" is dropped because '/' is not an allowed
            // character.
            if (pair.Key is "desktop.session.id" or "desktop.component" or "product"
                    or "Application" or "Environment" or "Source"
                && pair.Value is string value
                && IsBounded(value))
            {
                attributes[pair.Key] = value;
            }
        }

        // Service values that fail IsBounded are replaced rather than omitted, so these keys are
        // always present.
        attributes["service.name"] = Safe(ServiceName, "Dalrotix");
        attributes["service.version"] = Safe(ServiceVersion, "unknown");
        attributes["service.instance.id"] = Safe(ServiceInstanceId, ProcessInstanceId);
        var environmentName = NormaliseEnvironment(Environment);
        attributes["deployment.environment.name"] = environmentName;
        attributes["deployment.environment"] = environmentName;
        // On any platform other than these three, os.type is left out.
        if (OsType is { } osType)
        {
            attributes["os.type"] = osType;
        }

        return attributes;
    }

    internal static string? OsType =>
        OperatingSystem.IsWindows() ? "windows"
        : OperatingSystem.IsMacOS() ? "darwin"
        : OperatingSystem.IsLinux() ? "linux"
        : null;

    public static string NormaliseEnvironment(string? environment)
    {
        var normalised = Safe(environment, "unknown").ToLowerInvariant();
        // For example, "Test" lowercases to "test" and is reported as "testing". Null or an
        // unbounded name becomes "unknown".
        return normalised == "test" ? "testing" : normalised;
    }

    internal static TelemetryIdentityOptions FromLogger(LokiLoggerBuilderOptions options)
    {
        // For duplicate label names, the last value wins. All labels, including the service.*
        // keys, also become ResourceAttributes, and CreateResourceAttributes' allow-list filters
        // them out again.
        var labels = (options.LokiLabels ?? [])
            .GroupBy(label => label.Name)
            .ToDictionary(group => group.Key, group => (object)group.Last().Value);
        // Environment prefers SentryEnvironment, then the deployment.environment label, then
        // ASPNETCORE_ENVIRONMENT. ServiceVersion falls back to the entry-assembly default of a
        // fresh instance.
        return new TelemetryIdentityOptions
        {
            ServiceName = options.Application,
            ServiceVersion = labels.GetValueOrDefault("service.version") as string
                             ?? new TelemetryIdentityOptions().ServiceVersion,
            ServiceInstanceId = labels.GetValueOrDefault("service.instance.id") as string
                                ?? ProcessInstanceId,
            Environment = options.SentryEnvironment
                          ?? labels.GetValueOrDefault("deployment.environment") as string
                          ?? System.Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
                          ?? "unknown",
            ResourceAttributes = labels
        };
    }

    /// <summary>
    /// Accepts 1 to 128 characters, each an ASCII letter or digit, a space, '-', '_', '+' or '.'.
    /// Null and empty values fail.
    /// </summary>
    internal static bool IsBounded(string? value) =>
        value is { Length: > 0 and <= 128 }
        && value.All(character => char.IsAsciiLetterOrDigit(character)
                                  || character is ' ' or '-' or '_' or '+' or '.');

    private static string Safe(string? value, string fallback) =>
        IsBounded(value) ? value! : fallback;

    private static readonly string ProcessInstanceId = Guid.NewGuid().ToString("N");
}
