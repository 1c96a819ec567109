using System.Net;
using System.Collections.Immutable;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OpenFeature;
using Dalrotix.Monitoring.CorrelationId;

namespace Dalrotix.FeatureFlags.Client;

/// <summary>
/// DI registration. Call once per feature-flag domain:
/// <code>
/// services.AddFeatureFlags("Crawl", configuration);
/// services.AddFeatureFlagsAccessor("Reports");
/// </code>
/// <para>Registered as <b>keyed</b> singletons, so each domain's
/// <see cref="IFeatureFlags"/> and bound <see cref="FeatureFlagsOptions"/> are completely
/// separate. A consumer of two domains injects each with a keyed resolve:
/// <code>
/// public class CrawlProcessor([FromKeyedServices("Crawl")] IFeatureFlags flags) { ... }
/// </code>
/// </para>
/// <para>Options bind the shared <c>FeatureFlags</c> section first and the
/// <c>FeatureFlags:Domains:{domain}</c> section over it. A <c>PublicFlagAllowlist</c> in the
/// domain section replaces the shared one rather than merging into it.</para>
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>The <see cref="IHttpClientFactory"/> client name for a domain.</summary>
    public static string HttpClientName(string domain) => "FeatureFlags:" + domain;

    public static IServiceCollection AddFeatureFlags(
        this IServiceCollection services,
        string domain,
        IConfiguration configuration,
        Action<FeatureFlagsBuilder>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentException.ThrowIfNullOrWhiteSpace(domain);
        ArgumentNullException.ThrowIfNull(configuration);

        // Detection looks for the keyed FeatureFlagsState added below, so the check depends on
        // that registration staying keyed by the exact domain string, compared ordinally.
        if (IsAlreadyRegistered(services, domain))
        {
            // A second registration under one domain would register a second HttpClient, cache
            // and provider under the same key.
            throw new InvalidOperationException(
                $"{nameof(AddFeatureFlags)} has already been called for domain '{domain}'. " +
                $"Register each domain exactly once.");
        }

        var builder = new FeatureFlagsBuilder(services, domain, accessorOnly: false);
        configure?.Invoke(builder);

        // Captured once, after the caller's configuration has run.
        var fallbackFactory = builder.FallbackFactory;
        var providerDecorator = builder.ProviderDecorator;

        var flags = configuration.GetSection("FeatureFlags");
        var domainSection = flags.GetSection("Domains").GetSection(domain);

        services.AddOptions<FeatureFlagsOptions>(domain)
            .Bind(flags)
            .Configure(options =>
            {
                // Only a present key in the domain section triggers the clear. An absent key keeps
                // the shared allowlist intact.
                if (domainSection.GetSection(nameof(FeatureFlagsOptions.PublicFlagAllowlist)).Exists())
                {
                    // Binding merges into the existing list, so the domain's allowlist would
                    // otherwise be combined with the shared one.
                    options.PublicFlagAllowlist.Clear();
                }
            })
            .Bind(domainSection)
            .PostConfigure<IServiceProvider>((options, serviceProvider) => ClampTtls(domain, options, serviceProvider));

        // Decided from raw configuration at registration time, before options are built, with the
        // domain value taking precedence over the shared one. Whether the remote stack is
        // registered is fixed here and does not follow later option reloads.
        var providerConfigured = FeatureFlagProviderStack.TryValidate(
            domainSection[nameof(FeatureFlagsOptions.BaseUrl)] ?? flags[nameof(FeatureFlagsOptions.BaseUrl)],
            domainSection[nameof(FeatureFlagsOptions.ClientSecret)] ?? flags[nameof(FeatureFlagsOptions.ClientSecret)],
            out _);

        var state = new FeatureFlagsState(domain, providerConfigured);
        services.AddKeyedSingleton(domain, state);
        // Only the first domain registered claims the unkeyed state; later domains leave it as it
        // is.
        services.TryAddSingleton(state);
        // One registration token per domain.
        services.AddSingleton(new FeatureFlagsState.Registration(domain));

        if (providerConfigured)
        {
            // Gets the builder's environment settings, which the fallback-only branch does not
            // use.
            RegisterPlatformStack(services, domain, fallbackFactory, providerDecorator, builder.Environment, builder.HonourContextEnvironment);
        }
        else if (fallbackFactory is not null)
        {
            // No provider endpoint configured: serve from the builder's fallback provider.
            services.AddKeyedSingleton<FeatureProvider>(
                domain, (sp, _) => Decorate(providerDecorator, sp, fallbackFactory(sp)));
        }

        // This runs even when neither the provider nor the fallback is registered, so the accessor
        // exists for every domain added here.
        RegisterAccessor(services, domain);

        // TryAdd: a second domain must not register a second initializer.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedService, FeatureFlagsProviderInitializer>());
        return services;
    }

    /// <summary>
    /// Registers <see cref="IFeatureFlags"/> for a domain without binding any flag-source
    /// configuration; the builder supplies whatever the domain needs.
    /// <para>Registration is keyed exactly like <see cref="AddFeatureFlags"/>; an accessor that is
    /// already registered for the domain is left in place.</para>
    /// </summary>
    public static IServiceCollection AddFeatureFlagsAccessor(
        this IServiceCollection services,
        string domain,
        Action<FeatureFlagsBuilder>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentException.ThrowIfNullOrWhiteSpace(domain);

        // Accessor-only: no options, state or provider are registered, so only what the builder
        // itself adds serves this domain.
        var builder = new FeatureFlagsBuilder(services, domain, accessorOnly: true);
        configure?.Invoke(builder);
        RegisterAccessor(services, domain);
        return services;
    }

    private static void RegisterAccessor(IServiceCollection services, string domain)
    {
        // TryAdd rather than Add, so an application that overrides the accessor itself is not
        // clobbered. The context provider is optional.
        services.TryAddKeyedSingleton<IFeatureFlags>(domain,
            (sp, _) => new FeatureFlagsAccessor(
                domain,
                sp.GetKeyedService<IFlagContextProvider>(domain),
                sp.GetService<ILogger<FeatureFlagsAccessor>>()));

        // Unqualified singleton for single-domain services.
        services.TryAddSingleton<IFeatureFlags>(sp => sp.GetRequiredKeyedService<IFeatureFlags>(domain));
    }

    /// <summary>
    /// Runs as a post-configure step, so it sees the merged shared-plus-domain values. Non-positive
    /// TTLs and timeouts fall back to the defaults of a fresh options instance before the StaleTtl
    /// check compares them. For example, with CacheTtl 5m and StaleTtl 2m, StaleTtl is raised to
    /// 5m.
    /// </summary>
    private static void ClampTtls(string domain, FeatureFlagsOptions options, IServiceProvider serviceProvider)
    {
        // The logger factory is optional; without it the clamping still happens, just silently.
        var logger = serviceProvider.GetService<ILoggerFactory>()?.CreateLogger(typeof(ServiceCollectionExtensions));
        var defaults = new FeatureFlagsOptions();

        if (options.CacheTtl <= TimeSpan.Zero)
        {
            logger?.LogWarning(
                "Feature-flags CacheTtl {Configured} for domain {Domain} is not positive; using the default {Default}",
                options.CacheTtl, domain, defaults.CacheTtl);
            options.CacheTtl = defaults.CacheTtl;
        }

        if (options.StaleTtl <= TimeSpan.Zero)
        {
            logger?.LogWarning(
                "Feature-flags StaleTtl {Configured} for domain {Domain} is not positive; using the default {Default}",
                options.StaleTtl, domain, defaults.StaleTtl);
            options.StaleTtl = defaults.StaleTtl;
        }

        if (options.HttpTimeout <= TimeSpan.Zero)
        {
            logger?.LogWarning(
                "Feature-flags HttpTimeout {Configured} for domain {Domain} is not positive; using the default {Default}",
                options.HttpTimeout, domain, defaults.HttpTimeout);
            options.HttpTimeout = defaults.HttpTimeout;
        }

        // Cache retention shorter than the freshness bound it is meant to provide is never
        // intended — a snapshot must not die before the TTL that is supposed to govern it.
        if (options.StaleTtl < options.CacheTtl)
        {
            logger?.LogWarning(
                "Feature-flags StaleTtl {Configured} for domain {Domain} is shorter than CacheTtl {CacheTtl}; raising it to match",
                options.StaleTtl, domain, options.CacheTtl);
            options.StaleTtl = options.CacheTtl;
        }
    }

    private static void RegisterPlatformStack(
        IServiceCollection services, string domain,
        Func<IServiceProvider, FeatureProvider>? fallbackFactory,
        Func<IServiceProvider, FeatureProvider, FeatureProvider>? providerDecorator,
        string environment, bool honourContextEnvironment)
    {
        services.AddHttpClient(HttpClientName(domain), (sp, client) =>
            {
                var options = sp.GetRequiredService<IOptionsMonitor<FeatureFlagsOptions>>().Get(domain);
                if (FeatureFlagProviderStack.TryValidate(options.BaseUrl, options.ClientSecret, out var remote))
                {
                    client.BaseAddress = remote;
                }

                // The handler-level timeout is disabled here; HttpTimeout from options is the only
                // time bound the caller should expect.
                client.Timeout = Timeout.InfiniteTimeSpan;
            })
            .ConfigurePrimaryHttpMessageHandler(sp =>
            {
                // Only the validated provider endpoint is a trusted destination.
                var options = sp.GetRequiredService<IOptionsMonitor<FeatureFlagsOptions>>().Get(domain);
                // When validation fails the destination list is empty, and remote is still passed
                // to the redirect handler below. No redirect target will then match a configured
                // endpoint.
                var destinations = FeatureFlagProviderStack.TryValidate(options.BaseUrl, options.ClientSecret, out var remote)
                    ? new[] { remote }
                    : [];

                var context = new FeatureFlagsContextHandler(
                    new SocketsHttpHandler
                    {
                        SslOptions =
                        {
                            EnabledSslProtocols = OperatingSystem.IsMacOS()
                                ? SslProtocols.Tls12
                                : SslProtocols.Tls12 | SslProtocols.Tls13
                        }
                    },
                    destinations,
                    sp.GetKeyedService<Func<string>>("Dalrotix.CanonicalRequestIdResolver"));

                // The redirect handler sits outside the context handler, so every hop goes through
                // the destination and request-id policy again.
                return new FeatureFlagsRedirectHandler(remote) { InnerHandler = context };
            });

        // One cache per domain, so domains never share entries.
        services.AddKeyedSingleton<IMemoryCache>(domain, (_, _) => new MemoryCache(new MemoryCacheOptions()));

        // The fallback provider is built through the factory on every resolve of this keyed
        // singleton. Because the registration is a singleton, that happens only once per
        // container.
        services.AddKeyedSingleton<FeatureProvider>(domain, (sp, _) => Decorate(
            providerDecorator,
            sp,
            FeatureFlagProviderStack.Build(
                sp.GetRequiredService<IHttpClientFactory>().CreateClient(HttpClientName(domain)),
                sp.GetRequiredService<IOptionsMonitor<FeatureFlagsOptions>>().Get(domain),
                sp.GetRequiredKeyedService<IMemoryCache>(domain),
                fallbackFactory?.Invoke(sp),
                sp.GetService<ILoggerFactory>(),
                environment,
                honourContextEnvironment)));
    }

    private static FeatureProvider Decorate(
        Func<IServiceProvider, FeatureProvider, FeatureProvider>? providerDecorator,
        IServiceProvider serviceProvider,
        FeatureProvider inner)
        => providerDecorator is not null ? providerDecorator(serviceProvider, inner) : inner;

    /// <summary>
    /// Matches only keyed registrations whose key is a string equal to the domain. Unkeyed state
    /// and keys of other types are ignored.
    /// </summary>
    private static bool IsAlreadyRegistered(IServiceCollection services, string domain) =>
        services.Any(descriptor => descriptor.IsKeyedService
            && descriptor.ServiceType == typeof(FeatureFlagsState)
            && domain.Equals(descriptor.ServiceKey as string, StringComparison.Ordinal));
}

/// <summary>
/// Follows HTTP redirects only to destinations trusted for the configured provider endpoint,
/// never from HTTPS to plain HTTP, and never with an <c>Authorization</c> header.
/// </summary>
internal sealed class FeatureFlagsRedirectHandler : DelegatingHandler
{
    /// <summary>A chain is server-controlled, so it needs a bound of its own.</summary>
    private const int MaxHops = 50;

    private Uri _destination;

    public FeatureFlagsRedirectHandler(Uri destination) => _destination = destination;

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The counter counts redirects already followed. When it reaches MaxHops, the 3xx response
        // is returned to the caller as-is instead of being followed.
        for (var redirects = 0; ; redirects++)
        {
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            if (redirects == MaxHops || status is not
                ((int)HttpStatusCode.MultipleChoices or (int)HttpStatusCode.Moved
                or (int)HttpStatusCode.Redirect or (int)HttpStatusCode.SeeOther
                or (int)HttpStatusCode.TemporaryRedirect or (int)HttpStatusCode.PermanentRedirect))
            {
                return response;
            }

            // A redirect status with no Location header cannot be followed and is returned
            // unchanged.
            var location = response.Headers.Location;
            if (location is null)
            {
                return response;
            }

            // Only follow to a trusted destination, and never downgrade from HTTPS.
            var target = new Uri(request.RequestUri!, location);
            // When the target is rejected, the 3xx response is returned undisposed; the caller
            // owns it and sees the redirect itself.
            if (!IsTrusted(target)
                || (request.RequestUri!.Scheme == Uri.UriSchemeHttps && target.Scheme != Uri.UriSchemeHttps))
            {
                return response;
            }

            // 300-302 turn a POST into a GET; 303 turns anything but GET/HEAD into a GET.
            var switchToGet = status is (int)HttpStatusCode.MultipleChoices or (int)HttpStatusCode.Moved
                                      or (int)HttpStatusCode.Redirect
                                  && request.Method == HttpMethod.Post
                           || status == (int)HttpStatusCode.SeeOther
                                  && request.Method != HttpMethod.Get && request.Method != HttpMethod.Head;

            // The earlier response is disposed before the request is resent so its connection can
            // be reused.
            response.Dispose();

            // Credentials are never carried across a redirect.
            request.Headers.Authorization = null;
            // The request object is mutated and resent in place, so the caller's request ends up
            // holding the final URI and method.
            request.RequestUri = target;

            if (switchToGet)
            {
                // 307 and 308 keep the method and body. Only the status and method combinations
                // above reach this branch.
                request.Method = HttpMethod.Get;
                request.Content = null;
                if (request.Headers.TransferEncodingChunked == true)
                {
                    // The body is gone, so the request is no longer chunked.
                    request.Headers.TransferEncodingChunked = false;
                }
            }
        }
    }

    private bool IsTrusted(Uri target) =>
        ServiceHttpContextPolicy.IsTrustedDestination(_destination, target);
}

/// <summary>
/// Applies the service HTTP context policy — trusted destinations and request id — to
/// feature-flag requests sent through the given transport.
/// </summary>
internal sealed class FeatureFlagsContextHandler : DelegatingHandler
{
    private readonly ServiceHttpContextPolicy _policy;

    internal FeatureFlagsContextHandler(
        SocketsHttpHandler transport, IEnumerable<Uri> destinations, Func<string>? requestIdResolver)
    {
        _policy = new ServiceHttpContextPolicy(transport, destinations, requestIdResolver);
        InnerHandler = transport;
    }

    protected override Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
        => _policy.SendAsync(request, cancellationToken, base.SendAsync);

    protected override HttpResponseMessage Send(
        HttpRequestMessage request, CancellationToken cancellationToken)
        => _policy.Send(request, cancellationToken, base.Send);
}
