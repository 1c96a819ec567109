using Dalrotix.Monitoring.OpenTelemetry;

namespace Dalrotix.FeatureFlags.Client;

/// <summary>
/// Works out the environment name flags are resolved for: the name the host configured ("host"), else
/// DOTNET_ENVIRONMENT or ASPNETCORE_ENVIRONMENT, else production ("default"). Only the deployment
/// environment names of <see cref="DalrotixAttributes.Environments"/> are recognised; an unrecognised
/// name resolves as production and is reported in <see cref="Detection.UnrecognisedName"/>.
/// </summary>
internal static class FeatureFlagEnvironment
{
    private const string DefaultEnvironment = "production";

    internal sealed record Detection(string Environment, string Source, string? UnrecognisedName);

    internal static Detection Detect(string? configured)
    {
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return Resolve(configured, "host");
        }

        foreach (var variable in new[] { "DOTNET_ENVIRONMENT", "ASPNETCORE_ENVIRONMENT" })
        {
            var value = System.Environment.GetEnvironmentVariable(variable);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return Resolve(value, variable);
            }
        }

        return new Detection(DefaultEnvironment, "default", null);
    }

    private static Detection Resolve(string name, string source)
    {
        var known = DalrotixAttributes.Environments.FirstOrDefault(e => e.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
        return known is not null
            ? new Detection(known, source, null)
            : new Detection(DefaultEnvironment, source, name);
    }
}
