using System.Collections.Concurrent;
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
/// A small site on 127.0.0.1 for the audit job: seven pages with titles, meta descriptions and links between
/// them, a permanent redirect, a 404, an image, a page without a title carrying structured data, a page only
/// the sitemap names, a robots.txt that disallows /private/ and names the sitemap.xml.
/// </summary>
public sealed class LoopbackSite : IAsyncDisposable
{
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    private readonly WebApplication _app;
    private int _requests;

    private LoopbackSite(WebApplication app) => _app = app;

    public string Url { get; private set; } = "";

    /// <summary>Requests the site has answered.</summary>
    public int Requests => _requests;

    /// <summary>The path, User-Agent and Sec-Fetch-Mode (a browser's "navigate") headers of each request.</summary>
    public ConcurrentQueue<(string Path, string UserAgent, string FetchMode)> UserAgents { get; } = new();

    public static async Task<LoopbackSite> StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0));
        var site = new LoopbackSite(builder.Build());
        var app = site._app;
        app.Use((context, next) =>
        {
            Interlocked.Increment(ref site._requests);
            site.UserAgents.Enqueue((context.Request.Path, context.Request.Headers.UserAgent.ToString(), context.Request.Headers["Sec-Fetch-Mode"].ToString()));
            return next(context);
        });
        app.MapGet("/", () => Html("<title>Home page of the loopback site</title>" + Description("The loopback site's home page, with links to every part of it."),
            "<h1>Home</h1><img src=\"/logo.png\" alt=\"Loopback logo\"><a href=\"/about\">About</a> <a href=\"/old\">Old</a> <a href=\"/missing\">Missing</a> <a href=\"/product\">Product</a> <a href=\"/private/x\">Private</a>"));
        app.MapGet("/about", () => Html("<title>About the loopback site</title>" + Description("Who runs the loopback site, and how to reach them."),
            "<h1>About</h1><img src=\"/logo.png\" alt=\"Loopback logo\"><a href=\"/\">Home</a> <a href=\"/blog\">Blog</a> <a href=\"/contact\">Contact</a>"));
        app.MapGet("/blog", () => Html("<title>Blog of the loopback site</title>" + Description("News from the loopback site."),
            "<h1>Blog</h1><a href=\"/blog/first-post\">First post</a> <a href=\"/\">Home</a>"));
        app.MapGet("/blog/first-post", () => Html("<title>First post on the loopback blog</title>",
            "<h1>First post</h1><p>What a crawler reads on a small site.</p><a href=\"/blog\">Blog</a> <a href=\"/contact\">Contact</a>"));
        app.MapGet("/contact", () => Html("<title>Contact the loopback site</title>" + Description("How to write to the people behind the loopback site."),
            "<h1>Contact</h1><a href=\"/\">Home</a>"));
        app.MapGet("/sitemap-only", () => Html("<title>A page only the sitemap names</title>", "<h1>Sitemap only</h1>"));
        app.MapGet("/old", () => Results.Redirect("/about", permanent: true));
        app.MapGet("/product", () => Html("",
            "<script type=\"application/ld+json\">{\"@context\":\"https://schema.org\",\"@type\":\"Product\",\"name\":\"Widget\"}</script><h1>Widget</h1><a href=\"/\">Home</a>"));
        app.MapGet("/logo.png", () => Results.Bytes(Png, "image/png"));
        app.MapGet("/robots.txt", () => Results.Text($"User-agent: *\nDisallow: /private/\nSitemap: {site.Url}sitemap.xml\n"));
        app.MapGet("/sitemap.xml", () => Results.Text(
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\">"
            + string.Concat(new[] { "", "about", "blog", "blog/first-post", "contact", "sitemap-only" }.Select(path => $"<url><loc>{site.Url}{path}</loc></url>"))
            + "</urlset>",
            "application/xml"));
        await app.StartAsync();
        site.Url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First().TrimEnd('/') + "/";
        return site;
    }

    private static string Description(string text) => $"<meta name=\"description\" content=\"{text}\">";

    private static IResult Html(string head, string body) =>
        Results.Content($"<!DOCTYPE html><html lang=\"en\"><head>{head}</head><body>{body}</body></html>", "text/html");

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
