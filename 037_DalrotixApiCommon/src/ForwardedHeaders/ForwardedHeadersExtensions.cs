using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Net;

namespace Dalrotix.Api.Common.ForwardedHeaders;

/// <summary>
/// Provides extension methods for configuring forwarded headers handling in ASP.NET Core applications.
/// </summary>
public static class ForwardedHeadersExtensions {
    /// <summary>
    /// The configuration key used to specify trusted networks for forwarded headers.
    /// </summary>
    public const string KnownNetworksKey = "ForwardedHeaders:KnownNetworks";

    /// <summary>
    /// Enables forwarded headers middleware in the application request pipeline using the specified configuration.
    /// </summary>
    /// <remarks>
    /// This method sets up trusted proxy handling for X-Forwarded headers based on the provided configuration. 
    /// Use this to ensure the application correctly processes client IP addresses and protocol information when 
    /// deployed behind reverse proxies or load balancers.
    /// </remarks>
    /// <param name="app">The web application builder to configure with forwarded headers middleware. Cannot be null.</param>
    /// <param name="config">The application configuration that contains forwarded headers settings.</param>
    /// <returns>The same WebApplication instance with forwarded headers middleware configured.</returns>
    public static WebApplication UseDalrotixForwardedHeaders(this WebApplication app, IConfiguration config) {
        // Options are read from configuration once, when the middleware is registered; later
        // configuration changes are not applied.
        app.UseForwardedHeaders(BuildForwardedHeadersOptions(config, app.Logger));

        return app;
    }

    /// <summary>
    /// Creates forwarded headers options using the specified configuration and logger.
    /// </summary>
    /// <remarks>
    /// This method is used to configure which known networks are trusted when processing forwarded headers in ASP.NET Core applications. 
    /// If no valid networks are found in the configuration, the method logs a warning and retains the default trusted networks.
    /// </remarks>
    /// <param name="config">The application configuration that contains settings for trusted networks.</param>
    /// <param name="logger">The logger used to record warnings when no valid networks are configured.</param>
    /// <returns>The configured forwarded headers options with trusted networks set, or default settings if none are found.</returns>
    public static ForwardedHeadersOptions BuildForwardedHeadersOptions(IConfiguration config, ILogger logger) {
        // Only client address and scheme are taken from forwarded headers; the host header is
        // never rewritten.
        var options = new ForwardedHeadersOptions {
            ForwardedHeaders = Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedFor | Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedProto
        };

        var trustedNetworks = new List<IPNetwork>();
        var configSection = config.GetSection(KnownNetworksKey);
        var children = configSection.GetChildren();
        foreach (var child in children) {
            var value = child.Value;

            // Blank entries, such as empty array slots in configuration, are skipped without a
            // warning.
            if (string.IsNullOrWhiteSpace(value)) {
                continue;
            }

            if (IPNetwork.TryParse(value, out var network)) {
                trustedNetworks.Add(network);

                continue;
            }

            logger.LogWarning(
                "[ForwardedHeadersExtensions.BuildForwardedHeadersOptions] Ignoring invalid {ConfigKey} value {KnownNetwork}",
                KnownNetworksKey,
                value
            );
        }

        // If nothing valid was read, the framework default trust, loopback only, stays in force
        // rather than trusting nothing.
        if (trustedNetworks.Count == 0) {
            logger.LogWarning(
                "[ForwardedHeadersExtensions.BuildForwardedHeadersOptions] No forwarded-header trusted networks configured at {ConfigKey}; using ASP.NET Core defaults.",
                KnownNetworksKey
            );
        }
        else {
            // Both lists are cleared so the default loopback entries are no longer trusted once
            // networks are configured; KnownProxies is left empty, so trust comes only from the
            // listed networks.
            options.KnownIPNetworks.Clear();
            options.KnownProxies.Clear();

            foreach (var network in trustedNetworks) {
                options.KnownIPNetworks.Add(network);
            }
        }

        return options;
    }
}
