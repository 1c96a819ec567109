/*
 * Starts a local HttpListener that answers /old.xml with a 302 to the relative path /new.xml and
 * every other path with a one-URL sitemap, then runs the sitemap extractor against it. The
 * Finished handler is attached before Extract is called, and the results are read as soon as
 * Extract returns. The test therefore expects the event to have fired by then.
 */
using System.Net;
using Dalrotix.Core.WebsiteAuditor.Sitemaps;
using Serilog.Core;
using Xunit;

namespace Dalrotix.Tests.WebsiteAuditor;

public sealed class XmlSitemapExtractorRedirectTests
{
    // A sitemap answered with 302 and a relative Location is recorded as redirected and the target is fetched.
    [Fact]
    public void RelativeRedirect_IsRecordedAndFollowed()
    {
        using var listener = new HttpListener();
        var root = TestServices.StartOnFreeLoopbackPort(listener);
        // The serving loop runs in the background while the listener is up. Once the listener is
        // disposed at the end of the test, GetContextAsync throws and the catch ends the loop.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch { return; }
                if (context.Request.Url!.AbsolutePath == "/old.xml")
                {
                    context.Response.StatusCode = 302;
                    context.Response.RedirectLocation = "/new.xml";
                }
                else
                {
                    context.Response.ContentType = "application/xml";
                    await context.Response.OutputStream.WriteAsync(
                        "<urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\"><url><loc>http://127.0.0.1/a</loc></url></urlset>"u8.ToArray());
                }
                // Closing the response sends it. Without this the extractor's request would not
                // complete.
                context.Response.Close();
            }
        });

        var options = new XmlSitemapExtractorOptions { RootUri = new Uri(root), HttpHeaders = new() };
        var extractor = new XmlSitemapExtractor(Logger.None, options, new CancellationTokenSource());
        List<ExtractedXmlSitemap> sitemaps = null!;
        extractor.Finished += s => sitemaps = s;
        extractor.AddSitemap(root + "old.xml");
        extractor.Extract();

        // The relative Location is resolved against the listener's root. The original and the
        // target are both recorded as sitemaps, in that order.
        Assert.Equal(root + "new.xml", sitemaps[0].RedirectUrl);
        Assert.Equal([root + "old.xml", root + "new.xml"], sitemaps.Select(s => s.SitemapUrl));
    }
}
