using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using OpenFeature;

namespace Dalrotix.FeatureFlags.Client;

/// <summary>
/// Binds each registered domain's provider to the process-wide OpenFeature API at startup (the section-driven-host idiom).
/// Degradation is the contract: a domain with no registered provider is not an error (evaluations there
/// simply resolve to <c>defaultValue</c>), and a provider that fails to bind is logged — the host still starts. A misconfigured
/// <c>BaseUrl</c> is never an exception; the provider-construction path evaluates to the register defaults.
/// </summary>
internal sealed class FeatureFlagsProviderInitializer : IHostedService
{
    private readonly IServiceProvider _services;
    private readonly IEnumerable<FeatureFlagsState.Registration> _registrations;
    private readonly ILogger _logger;

    public FeatureFlagsProviderInitializer(IServiceProvider services, IEnumerable<FeatureFlagsState.Registration> registrations)
    {
        _services = services;
        _registrations = registrations;
        // Logging is resolved optionally, so a host without logging registered still starts.
        _logger = services.GetService<ILogger<FeatureFlagsProviderInitializer>>() ?? NullLogger<FeatureFlagsProviderInitializer>.Instance;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        foreach (var registration in _registrations)
        {
            // Cancellation is checked between domains, so shutdown stops the loop before the next
            // bind.
            cancellationToken.ThrowIfCancellationRequested();
            var domain = registration.Domain;
            // A domain with no keyed provider is expected when the URL or secret is missing; it is
            // skipped, not treated as an error.
            var provider = _services.GetKeyedService<FeatureProvider>(domain);
            if (provider is null)
            {
                // No client to fetch with (no BaseUrl/ClientSecret): nothing to bind, and no concern — but the quiet default drifted a
                // wiring mistake (the usual cause) past a restart precisely because it never logged. The cost is one line at startup.
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("No feature flag provider registered for domain {Domain}; evaluations resolve to caller defaults", domain);
                }

                continue;
            }

            try
            {
                // Binds are awaited one at a time, so an earlier domain finishes initializing
                // before the next starts.
                await global::OpenFeature.Api.Instance.SetProviderAsync(domain, provider, cancellationToken).ConfigureAwait(false);
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Feature flag provider {ProviderName} bound to domain {Domain}", provider.GetMetadata()?.Name, domain);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Rethrowing here keeps a host shutdown from being logged as a bind failure.
                throw; // cooperative host shutdown is not a bind failure
            }
            catch (Exception ex)
            {
                // A failed bind is logged and the loop continues, so one bad domain never blocks
                // the others or host startup.
                _logger.LogError(ex, "Binding the feature flag provider for domain {Domain} failed; evaluations resolve to caller defaults", domain);
            }
        }
    }

    /// <summary>
    /// Providers stay bound for the life of the process; nothing is unbound on stop.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
