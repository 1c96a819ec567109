/*
 * Drives ChromeProcess.GetResponse against a local listener that answers /old with a 301 to /new
 * and every other path with a small HTML page. The first call shows that a redirect is reported as
 * its own hop, with its status, redirect flag and target, rather than being followed to the
 * landing page. The second call shows that an ordinary page comes back with status 200 and its
 * HTML. One launched chromium instance serves both calls.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Dalrotix.WebsiteAuditor.Licensing;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Crawler.DecisionMakers;
using Dalrotix.Core.Uris;
using Xunit;

namespace Dalrotix.Tests.Chrome;

public sealed class ChromeProcessGetResponseTests
{
    [ChromiumFact]
    public void Reports_a_redirect_as_the_first_hop_and_a_page_with_its_html()
    {
        using var site = new RedirectingSite();
        var root = new Uri(site.Url);
        var uriCache = new UriCache(new UriCacheOptions { RootUri = root, DomainUrl = site.Url, IncludeFragment = true });
        var config = new WebsiteAuditorConfiguration();
        var cdn = new CdnHostDecisionMaker(Serilog.Core.Logger.None, root, Array.Empty<string>());
        var process = new ChromeProcess(new ChromeProcessOptions { Logger = Serilog.Core.Logger.None });
        // The finally block closes the launched chromium even when an assertion throws, so a
        // failed run leaves no browser process behind.
        try
        {
            process.LaunchNewChromeInstance();

            using var redirect = process.GetResponse(uriCache, new Uri(root, "old"), UriSource.Anchor, config, cdn, null, null, Serilog.Core.Logger.None);
            Assert.Null(redirect.Exception);
            Assert.Equal(HttpStatusCode.MovedPermanently, redirect.UrlEntry.StatusCode);
            Assert.True(redirect.UrlEntry.IsRedirect);
            Assert.EndsWith("/new", redirect.UrlEntry.RedirectToUrl);

            using var page = process.GetResponse(uriCache, new Uri(root, "new"), UriSource.Anchor, config, cdn, null, null, Serilog.Core.Logger.None);
            Assert.Equal(HttpStatusCode.OK, page.UrlEntry.StatusCode);
            Assert.False(page.UrlEntry.IsRedirect);
            Assert.Contains("<p>landed</p>", page.PageHtmlDocuments.ResponseHtml.ToString());
        }
        finally
        {
            process.Close();
        }
    }

    private sealed class RedirectingSite : IDisposable
    {
        private readonly HttpListener _listener = new();

        public RedirectingSite()
        {
            Url = TestServices.StartOnFreeLoopbackPort(_listener);
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch { return; }
                    // Only /old redirects. Any other path, /new included, gets the landing page,
                    // so the target of the 301 always answers 200.
                    if (context.Request.Url!.AbsolutePath == "/old")
                    {
                        context.Response.StatusCode = 301;
                        context.Response.RedirectLocation = Url + "new";
                    }
                    else
                    {
                        var body = Encoding.UTF8.GetBytes("<!doctype html><html><body><p>landed</p></body></html>");
                        context.Response.ContentType = "text/html; charset=utf-8";
                        await context.Response.OutputStream.WriteAsync(body);
                    }

                    // Closing the response sends it. The loop then waits for the next request
                    // until the listener is closed and the pending accept throws.
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        public void Dispose() => _listener.Close();
    }
}
