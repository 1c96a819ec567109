/*
 * Supplies the fixture shared by the desktop job tests. xUnit calls InitializeAsync once before
 * the class's tests and DisposeAsync after them. The loopback site starts first, so its address is
 * known, then the desktop host starts, writing its console output into Log, and is signed in.
 * Disposal stops the host before the site.
 */
using System.Collections.Concurrent;
using System.Net;
using Dalrotix.Tests.Start;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Dalrotix.Tests.Jobs;

/// <summary>
/// One signed-in desktop host (its console log kept in <see cref="Log"/>) and a loopback site whose
/// home page has a title, a heading, a link and a JSON-LD Organization.
/// </summary>
public sealed class DesktopJobsFixture : IAsyncLifetime
{
    /// <summary>
    /// This is public and const because the structured-data tests post the same HTML directly.
    /// </summary>
    public const string HomePage = """
        <html><head><title>Home</title>
        <script type="application/ld+json">{"@context":"https://schema.org","@type":"Organization","name":"Acme","url":"https://acme.test/"}</script>
        </head><body><h1>Hello from the loopback site</h1><a href="/about">About</a></body></html>
        """;

    private WebApplication? _site;

    public DesktopHost Host { get; private set; } = null!;

    public ConcurrentQueue<string> Log { get; } = new();

    public string SiteUrl { get; private set; } = "";

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the system pick a free port, so the real address is read back once the site
        // has started.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0));
        _site = builder.Build();
        _site.MapGet("/", () => Results.Content(HomePage, "text/html"));
        _site.MapGet("/about", () => Results.Content("<html><head><title>About</title></head><body>About</body></html>", "text/html"));
        await _site.StartAsync();
        // The address is trimmed and then given a single trailing slash, so tests can append paths
        // such as "a" straight onto SiteUrl.
        SiteUrl = _site.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First().TrimEnd('/') + "/";

        Host = await DesktopHost.StartAsync(output: Log.Enqueue);
        // Every test in the class relies on a signed-in host, so a failed sign-in fails the
        // fixture.
        Assert.True((await Host.SignInAsync()).IsSuccessStatusCode);
    }

    public async Task DisposeAsync()
    {
        await Host.DisposeAsync();
        if (_site != null)
        {
            await _site.DisposeAsync();
        }
    }
}
