/*
 * Serves three paths from an HttpListener on a free loopback port and fetches each one with
 * HttpClientPageRequester, through a pooled page made from a UriCache entry. The home page's
 * response DOM goes through UriParser with the crawler's parser configuration to check the anchors
 * it finds. /old checks that a 301 comes back as-is with its Location, and /missing that a 404
 * leaves Data null. The requester is closed in finally, so it is shut even when an assert fails,
 * and disposing the site closes the listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Core.Uris;
using Dalrotix.WebsiteAuditor.Licensing;
using Dalrotix.Core.WebsiteAuditor.Links;
using Serilog.Core;
using Xunit;
using UriParser = Dalrotix.Core.Uris.UriParser;

namespace Dalrotix.Tests.Crawler;

/// <summary>
/// The HTML crawler's fetch as PageCrawler does it: HttpClientPageRequester.MakeRequest against a
/// site on loopback, then the response DOM through the crawler's UriParser for the links it schedules.
/// </summary>
public sealed class HttpClientPageRequesterTests
{
    /// <summary>
    /// Three kinds of anchor: a root-relative path, a path relative to the page, and an absolute
    /// external URL.
    /// </summary>
    private const string HomeHtml = """
        <!doctype html><html><head><title>home</title></head><body>
        <a href="/about">About</a> <a href="old">Old</a> <a href="https://example.org/x">Out</a>
        </body></html>
        """;

    [Fact]
    public void Fetches_a_page_with_its_links_a_redirect_unfollowed_and_a_404_without_body()
    {
        using var site = new LoopbackSite();
        var root = new Uri(site.Url);
        var config = new WebsiteAuditorConfiguration { Uri = root, HttpRequestTimeoutInSeconds = 10 };
        // The root and domain are the loopback site itself, so "old" and "/about" resolve under
        // it.
        var uriCache = new UriCache(new UriCacheOptions { RootUri = root, DomainUrl = site.Url, IncludeFragment = true });
        var requester = new HttpClientPageRequester(Logger.None, config, new CancellationTokenSource());
        try
        {
            var home = Fetch(requester, uriCache, root);
            Assert.Null(home.Exception);
            Assert.Equal(HttpStatusCode.OK, home.HttpWebResponse.StatusCode);
            Assert.True(home.HasHtml);

            // IncludeExternalLinks is on, so the example.org anchor is kept among the results.
            var parser = new UriParser(PageCrawler.ParserConfiguration(config),
                new HtmlLinkParser(new HtmlLinkParserOptions(uriCache) { Logger = Logger.None, IncludeExternalLinks = true }), uriCache, Logger.None);
            var links = parser.Parse(new UriParserOptions
            {
                IncludeAnchors = true,
                Uri = home.Uri,
                BaseUri = home.Uri,
                ResponseDom = home.ResponseDom,
                HttpHeaders = home.HttpWebResponse.Headers
            });
            // Sorted ordinally so that the order of the anchors in the page does not matter.
            // "old", relative to the root "/", becomes Url + "old".
            Assert.Equal(
                [site.Url + "about", site.Url + "old", "https://example.org/x"],
                links.AnchorUris.Select(u => u.Uri.AbsoluteUri).Order(StringComparer.Ordinal));

            // Redirects are not followed by the handler: the crawler reads the hop's Location itself.
            var old = Fetch(requester, uriCache, new Uri(root, "old"));
            Assert.Equal(HttpStatusCode.MovedPermanently, old.HttpWebResponse.StatusCode);
            Assert.Equal(site.Url + "about", old.HttpWebResponse.Location);
            // The 301 is sent with no body and no content type, and is expected to have no HTML.
            Assert.False(old.HasHtml);

            var missing = Fetch(requester, uriCache, new Uri(root, "missing"));
            Assert.Equal(HttpStatusCode.NotFound, missing.HttpWebResponse.StatusCode);
            // The 404 is served with an HTML body, yet the fetched page is expected to carry no
            // Data.
            Assert.Null(missing.Data);
        }
        finally
        {
            requester.Close();
        }
    }

    private static CrawledPage Fetch(HttpClientPageRequester requester, UriCache uriCache, Uri uri)
    {
        // TryParse returns whether the URI parsed along with the cache entry that the pooled page
        // is initialized from.
        var (parsed, entry) = uriCache.TryParse(UriType.Link, uri, uri.AbsoluteUri);
        Assert.True(parsed);
        // Taken from the shared pool and not returned in this method.
        var page = ObjectPoolRegistry.PageToCrawlPool.Get();
        page.Initialize(entry);
        return requester.MakeRequest(page, null!, Logger.None);
    }

    private sealed class LoopbackSite : IDisposable
    {
        private readonly HttpListener _listener = new();

        public LoopbackSite()
        {
            // The site's paths are appended straight onto Url, as in Url + "about", so it ends in
            // a slash.
            Url = TestServices.StartOnFreeLoopbackPort(_listener);
            // One background loop answers requests one at a time until the listener stops
            // listening.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContextAsync throws once the listener is closed, and returning here ends
                    // the loop.
                    try { context = await _listener.GetContextAsync(); }
                    catch { return; }
                    // Dispatches on the path alone. Any path other than "/" and "/old" gets the
                    // 404 branch.
                    switch (context.Request.Url!.AbsolutePath)
                    {
                        case "/":
                            var body = Encoding.UTF8.GetBytes(HomeHtml);
                            context.Response.ContentType = "text/html; charset=utf-8";
                            await context.Response.OutputStream.WriteAsync(body);
                            break;
                        case "/old":
                            context.Response.StatusCode = 301;
                            // Location is absolute, which is the value the 301 assert compares
                            // against.
                            context.Response.RedirectLocation = Url + "about";
                            break;
                        default:
                            context.Response.StatusCode = 404;
                            context.Response.ContentType = "text/html";
                            await context.Response.OutputStream.WriteAsync("<html><body>gone</body></html>"u8.ToArray());
                            break;
                    }

                    // Closing the response sends it, even for the redirect, which writes no body.
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        /// <summary>
        /// Closing the listener stops IsListening and makes the pending GetContextAsync throw,
        /// which ends the loop.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
