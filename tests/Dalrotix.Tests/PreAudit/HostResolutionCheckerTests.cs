/*
 * Runs HostResolutionChecker against an HttpListener on a free loopback port, with the request
 * delegate wired straight to HttpRequester.GetString so every probe is a real HTTP call.
 * LoopbackSite counts the requests it serves, which lets the first test prove the checker stopped
 * after the start URL. The second test starts at "/" to get a 301 and then reads every variant the
 * checker recorded. Each test builds its own site and checker and disposes both.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Dalrotix.Configuration;
using Dalrotix.Core.Http;
using Dalrotix.Core.WebsiteAuditor.PreAudit;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.WebsiteAuditor.Licensing;
using Serilog;
using Xunit;

namespace Dalrotix.Tests.PreAudit;

/// <summary>
/// The pre-audit host check against a site on 127.0.0.1, through the real HTTP requester: a start URL that
/// answers 200 ends the check at once, a redirecting one sends it through every scheme variant.
/// </summary>
public sealed class HostResolutionCheckerTests
{
    [Fact]
    public void A_start_url_that_answers_200_is_the_best_option_without_probing_the_variants()
    {
        using var site = new LoopbackSite();
        using var checker = Checker();

        var results = checker.CheckResolutionStatus(site.Url + "home");

        var start = Assert.Single(results.Urls, u => u.IsStartUrl);
        Assert.Equal(site.Url + "home", start.Url);
        Assert.Equal(200, start.HttpStatus);
        Assert.True(results.StartUrlIsBestOption);
        Assert.Equal(0, results.Urls.Single(u => u.Protocol == "https").HttpStatus);
        // One request in total: the 200 on the start URL ended the check before any variant
        // reached the site.
        Assert.Equal(1, site.Requests);
    }

    [Fact]
    public void A_redirecting_start_url_records_where_it_leads_and_is_not_the_best_option()
    {
        using var site = new LoopbackSite();
        using var checker = Checker();

        var results = checker.CheckResolutionStatus(site.Url);

        var start = Assert.Single(results.Urls, u => u.IsStartUrl);
        Assert.Equal(301, start.HttpStatus);
        Assert.True(start.IsCrawlable);
        // The relative Location "/home" comes back resolved against the site, giving Url + "home".
        Assert.Equal(site.Url + "home", start.RedirectedUrl);
        // https against a plain HTTP server gets no answer: it goes last, and no variant answered 200.
        Assert.Equal(0, results.Urls.Last().HttpStatus);
        Assert.False(results.StartUrlIsBestOption);
        Assert.DoesNotContain(results.Urls, u => u.IsBestOption);
    }

    /// <summary>
    /// The delegate passes cookies, certificate verification and the internal flag through by name,
    /// so the checker's choices reach HttpRequester unchanged. The logger has no sinks and discards
    /// everything.
    /// </summary>
    private static HostResolutionChecker Checker() =>
        new(new LoggerConfiguration().CreateLogger(), new SubscriptionLicense(), new WebsiteAuditorConfiguration(), new Settings(),
            (uri, config, cookies, verifyCertificate, isInternal) =>
                HttpRequester.GetString(uri, config, cookies: cookies, verifyCertificate: verifyCertificate, isInternal: isInternal));

    /// <summary>"/" answers 301 to "/home"; "/home" answers a page with a link.</summary>
    private sealed class LoopbackSite : IDisposable
    {
        private readonly HttpListener _listener = new();
        private int _requests;

        public LoopbackSite()
        {
            // The tests append "home" straight onto this address and expect the redirect target to
            // equal it, so the address returned must end with a slash.
            Url = TestServices.StartOnFreeLoopbackPort(_listener);
            // The accept loop runs on the thread pool so the constructor returns at once. It ends
            // when Dispose closes the listener: either IsListening turns false or the pending
            // GetContextAsync throws and is swallowed.
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch { return; }
                    // The counter is written on the loop's thread and read on the test's thread,
                    // hence Interlocked here and Volatile.Read in Requests.
                    Interlocked.Increment(ref _requests);
                    // Only "/" redirects; any other path, including "/home", gets the 200 page.
                    if (context.Request.Url!.AbsolutePath == "/")
                    {
                        context.Response.StatusCode = 301;
                        context.Response.RedirectLocation = "/home";
                        context.Response.Close();
                        continue;
                    }

                    var body = Encoding.UTF8.GetBytes("<html><body><a href=\"/about\">About</a></body></html>");
                    context.Response.ContentType = "text/html; charset=utf-8";
                    context.Response.OutputStream.Write(body);
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        public int Requests => Volatile.Read(ref _requests);

        public void Dispose() => _listener.Close();
    }
}
