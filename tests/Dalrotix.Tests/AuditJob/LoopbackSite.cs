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
/// A small site on 127.0.0.1 for the audit job: seven pages with titles, meta descriptions, headings and links
/// between them, a permanent redirect, a 404, an image, a robots.txt that disallows /private/ and names the
/// sitemap.xml. Its pages are sound (title, meta description and h1 of the lengths the crawl's defaults ask for)
/// but for these faults: the home page's title is too short, the first blog post has no meta description, the
/// product page has no title (it carries structured data) and is in no sitemap, and one page only the sitemap names.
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

    /// <summary>
    /// The site as it stands for a second crawl: the home page's title mended, and the first blog post removed
    /// (no longer linked or in the sitemap, and answering 404).
    /// </summary>
    public bool Revised { get; set; }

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
        app.MapGet("/", () => Html(
            site.Revised ? "Home page of the loopback site that the audit crawls" : "Home page of the loopback site",
            "The home page of the loopback site, a small website on this machine that the audit crawls from one page to the next by its links.",
            "<h1>The loopback site home page</h1><img src=\"/logo.png\" alt=\"Loopback logo\"><a href=\"/about\">About</a> <a href=\"/old\">Old</a> <a href=\"/missing\">Missing</a> <a href=\"/product\">Product</a> <a href=\"/private/x\">Private</a>"));
        app.MapGet("/about", () => Html("About the loopback site and the people who run it",
            "Who runs the loopback site, why it exists and how it is put together, told in a few plain sentences for anyone who wants to know.",
            "<h1>About the loopback site</h1><img src=\"/logo.png\" alt=\"Loopback logo\"><a href=\"/\">Home</a> <a href=\"/blog\">Blog</a> <a href=\"/contact\">Contact</a>"));
        app.MapGet("/blog", () => Html("The blog of the loopback site, with all of its posts",
            "The blog of the loopback site, where its authors write now and then about what a crawler reads when it walks through a small site.",
            "<h1>The loopback site blog</h1>" + (site.Revised ? "" : "<a href=\"/blog/first-post\">First post</a> ") + "<a href=\"/\">Home</a>"));
        app.MapGet("/blog/first-post", () => site.Revised ? Results.NotFound() : Html("The first post on the blog of the loopback site", null,
            "<h1>The first blog post</h1><p>What a crawler reads on a small site.</p><a href=\"/blog\">Blog</a> <a href=\"/contact\">Contact</a>"));
        app.MapGet("/contact", () => Html("How to contact the people behind the loopback site",
            "How to write to the people behind the loopback site, with the address to use and how long an answer usually takes to arrive.",
            "<h1>Contact the loopback site</h1><a href=\"/\">Home</a>"));
        app.MapGet("/sitemap-only", () => Html("A page of the loopback site that only its sitemap names",
            "A page of the loopback site that no other page links to: the crawler finds it only because the sitemap of the site names it.",
            "<h1>A page only the sitemap names</h1>"));
        app.MapGet("/old", () => Results.Redirect("/about", permanent: true));
        app.MapGet("/product", () => Html(null,
            "The widget, the one product the loopback site sells, with what it does, what it costs and how to order one from the shop today.",
            "<script type=\"application/ld+json\">{\"@context\":\"https://schema.org\",\"@type\":\"Product\",\"name\":\"Widget\"}</script><h1>The widget product page</h1><a href=\"/\">Home</a>"));
        app.MapGet("/logo.png", () => Results.Bytes(Png, "image/png"));
        app.MapGet("/robots.txt", () => Results.Text($"User-agent: *\nDisallow: /private/\nSitemap: {site.Url}sitemap.xml\n"));
        app.MapGet("/sitemap.xml", () => Results.Text(
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\">"
            + string.Concat(new[] { "", "about", "blog", site.Revised ? null : "blog/first-post", "contact", "sitemap-only" }.OfType<string>().Select(path => $"<url><loc>{site.Url}{path}</loc></url>"))
            + "</urlset>",
            "application/xml"));
        await app.StartAsync();
        site.Url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First().TrimEnd('/') + "/";
        return site;
    }

    private static IResult Html(string? title, string? description, string body) =>
        Results.Content("<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\">"
            + (title is null ? "" : $"<title>{title}</title>")
            + (description is null ? "" : $"<meta name=\"description\" content=\"{description}\">")
            + $"</head><body>{body}</body></html>", "text/html");

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
