/*
 * Runs a minimal ASP.NET Core app on a free loopback port, serves fixed pages for an audit to
 * crawl, and counts every request it receives. StartAsync registers a counting middleware and the
 * routes and starts the app. Only after that does it read the bound address into Url, which
 * robots.txt and sitemap.xml embed when requested. DisposeAsync stops the app.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Dalrotix.Tests.AuditJob;

/// <summary>
/// A small site on 127.0.0.1 for the audit job: pages with links, a permanent redirect, a 404, a page
/// without a title carrying structured data, a robots.txt that disallows /private/ and names the sitemap.xml.
/// </summary>
public sealed class LoopbackSite : IAsyncDisposable
{
    private readonly WebApplication _app;
    private int _requests;

    private LoopbackSite(WebApplication app) => _app = app;

    public string Url { get; private set; } = "";

    /// <summary>Requests the site has answered.</summary>
    public int Requests => _requests;

    public static async Task<LoopbackSite> StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the system pick a free port.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0));
        var site = new LoopbackSite(builder.Build());
        var app = site._app;
        // Runs before routing, so requests to paths with no route, such as /missing and
        // /private/x, which answer 404, are counted too.
        app.Use((context, next) => { Interlocked.Increment(ref site._requests); return next(context); });
        app.MapGet("/", () => Html("<title>Home page of the loopback site</title>",
            "<h1>Home</h1><a href=\"/about\">About</a> <a href=\"/old\">Old</a> <a href=\"/missing\">Missing</a> <a href=\"/product\">Product</a> <a href=\"/private/x\">Private</a>"));
        app.MapGet("/about", () => Html("<title>About the loopback site</title>", "<h1>About</h1><a href=\"/\">Home</a>"));
        // A permanent redirect answers 301 with Location /about.
        app.MapGet("/old", () => Results.Redirect("/about", permanent: true));
        app.MapGet("/product", () => Html("",
            "<script type=\"application/ld+json\">{\"@context\":\"https://schema.org\",\"@type\":\"Product\",\"name\":\"Widget\"}</script><h1>Widget</h1><a href=\"/\">Home</a>"));
        app.MapGet("/robots.txt", () => Results.Text($"User-agent: *\nDisallow: /private/\nSitemap: {site.Url}sitemap.xml\n"));
        app.MapGet("/sitemap.xml", () => Results.Text(
            $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\"><url><loc>{site.Url}</loc></url><url><loc>{site.Url}about</loc></url></urlset>",
            "application/xml"));
        await app.StartAsync();
        // The first bound address, made to end in exactly one slash, so that appending "about" or
        // "sitemap.xml" gives a valid URL.
        site.Url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First().TrimEnd('/') + "/";
        return site;
    }

    private static IResult Html(string head, string body) =>
        Results.Content($"<!DOCTYPE html><html lang=\"en\"><head>{head}</head><body>{body}</body></html>", "text/html");

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
