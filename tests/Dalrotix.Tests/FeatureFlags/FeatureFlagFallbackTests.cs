/*
 * Feature-flag tests. StartAsync registers a flag domain from in-memory configuration with
 * SnapshotFeatureProvider as the fallback. It builds the service provider and starts every hosted
 * service that the registration added, as a host would. Each test then resolves the flags by their
 * domain key, pins snapshot values and checks the answers. The last test runs a real web app on a
 * free loopback port to check how an exception thrown by a route behind a feature flag is
 * reported.
 */
using System.Net;
using System.Net.Sockets;
using Dalrotix.Api.Endpoints.FeatureFlags;
using Dalrotix.FeatureFlags.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Dalrotix.Tests.FeatureFlags;

/// <summary>
/// The "crawl" flags as Program wires them: the remote flag service from configuration, with
/// SnapshotFeatureProvider as the fallback.
/// </summary>
public class FeatureFlagFallbackTests
{
    /// <summary>
    /// The provider is returned to the caller, which disposes it. The snapshot is returned too, so
    /// the test can pin values after startup.
    /// </summary>
    private static async Task<(ServiceProvider Services, SnapshotFeatureProvider Snapshot)> StartAsync(string domain, string baseUrl)
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["FeatureFlags:BaseUrl"] = baseUrl,
                ["FeatureFlags:ClientSecret"] = "test-secret",
            })
            .Build();

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<SnapshotFeatureProvider>();
        // The domain name also becomes the key under which IFeatureFlags and FeatureFlagsState are
        // resolved below.
        services.AddFeatureFlags(domain, configuration,
            flags => flags.WithFallback(sp => sp.GetRequiredService<SnapshotFeatureProvider>()));

        var provider = services.BuildServiceProvider();
        // No host runs these services, so they are started here by hand before any flag is read.
        foreach (var hosted in provider.GetServices<IHostedService>())
        {
            await hosted.StartAsync(CancellationToken.None);
        }

        return (provider, provider.GetRequiredService<SnapshotFeatureProvider>());
    }

    private static string UnreachableLoopbackUrl()
    {
        // A port that was just free and is closed again: the remote service refuses the connection.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}/";
    }

    [Fact]
    public async Task Remote_unreachable_the_pinned_snapshot_answers()
    {
        var (services, snapshot) = await StartAsync("crawl-fallback-test", UnreachableLoopbackUrl());
        // Disposing the provider asynchronously also disposes the services it created.
        await using var _ = services;
        snapshot.Pin(new Dictionary<string, bool> { ["crawl.frontier"] = true, ["crawl.off"] = false });

        // Flags are resolved by the domain key given to StartAsync.
        var flags = services.GetRequiredKeyedService<IFeatureFlags>("crawl-fallback-test");

        Assert.True(await flags.IsEnabledAsync("crawl.frontier"));
        Assert.False(await flags.IsEnabledAsync("crawl.off"));
        // Neither the remote service nor the snapshot knows it: the caller's default, off.
        Assert.False(await flags.IsEnabledAsync("crawl.unknown"));
    }

    [Fact]
    public async Task Invalid_remote_address_registers_the_snapshot_alone()
    {
        // An address that does not parse leaves the remote service unconfigured, as
        // PlatformConfigured shows. The pinned snapshot still answers the flag.
        var (services, snapshot) = await StartAsync("crawl-invalid-url-test", "not a url");
        await using var _ = services;
        snapshot.Pin(new Dictionary<string, bool> { ["crawl.frontier"] = true });

        Assert.False(services.GetRequiredKeyedService<FeatureFlagsState>("crawl-invalid-url-test").PlatformConfigured);
        Assert.True(await services.GetRequiredKeyedService<IFeatureFlags>("crawl-invalid-url-test").IsEnabledAsync("crawl.frontier"));
    }

    [Fact]
    public async Task Public_web_surface_reads_its_own_domains_allowlist()
    {
        // Only the marketing allowlist is configured, holding one key, web.banner, and no remote
        // address is given.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["FeatureFlags:Domains:marketing:PublicFlagAllowlist:0"] = "web.banner",
            })
            .Build();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<SnapshotFeatureProvider>();
        services.AddFeatureFlags("marketing", configuration, flags => flags
            .WithFallback(sp => sp.GetRequiredService<SnapshotFeatureProvider>())
            .AsPublicWebSurface());
        await using var provider = services.BuildServiceProvider();
        foreach (var hosted in provider.GetServices<IHostedService>())
        {
            await hosted.StartAsync(CancellationToken.None);
        }

        provider.GetRequiredService<SnapshotFeatureProvider>().Pin(new Dictionary<string, bool> { ["web.banner"] = true, ["internal.beta"] = true });
        var flags = provider.GetRequiredKeyedService<IFeatureFlags>("marketing");

        Assert.True(await flags.IsEnabledAsync("web.banner"));
        // internal.beta is pinned true but is not on the allowlist, so it reads false.
        Assert.False(await flags.IsEnabledAsync("internal.beta"));
    }

    [Fact]
    public async Task An_enabled_routes_own_exception_is_a_server_error_not_a_404()
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets Kestrel choose a free port, and app.Urls holds the address actually bound
        // once the app has started.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        // Every flag is on, so the route's flag check passes and the handler runs.
        builder.Services.AddSingleton<IFeatureFlags>(new AlwaysOn());
        await using var app = builder.Build();
        // The handler throws. The test requires this to come back as a 500, not as the 404
        // returned for a route whose flag is off.
        app.MapGet("/on", string () => throw new InvalidOperationException("endpoint failed")).RequireFeatureFlag("api.on");
        await app.StartAsync();

        using var client = new HttpClient();
        var response = await client.GetAsync(app.Urls.First() + "/on");

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
    }

    /// <summary>
    /// Answers true for every key, with or without an evaluation context.
    /// </summary>
    private sealed class AlwaysOn : IFeatureFlags
    {
        public Task<bool> IsEnabledAsync(string key, CancellationToken cancellationToken = default) => Task.FromResult(true);
        public Task<bool> IsEnabledAsync(string key, OpenFeature.Model.EvaluationContext context, CancellationToken cancellationToken = default) => Task.FromResult(true);
    }
}
