/*
 * ChromiumFactAttribute skips a test when chromium is not at its fixed path. Each settler test
 * loads a page, starts the GenericNetworkSettler's wait, and then injects a script that adds a
 * stylesheet one second later. The local server holds that stylesheet back for a set delay. The
 * two tests differ only in the settler's second TimeSpan (15 s against 3 s) and that delay (1.5 s
 * against 30 s). So one wait outlasts the stylesheet and the body turns green, while the other
 * stops first and leaves it unstyled.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Dalrotix.Core.Chrome;
using PuppeteerSharp;
using Xunit;

namespace Dalrotix.Tests.Chrome;

/// <summary>Runs only where Debian's chromium is installed (.ci/run installs it).</summary>
public sealed class ChromiumFactAttribute : FactAttribute
{
    public const string ChromiumPath = "/usr/bin/chromium";

    public ChromiumFactAttribute()
    {
        // Setting Skip makes xUnit report the test as skipped rather than failed.
        if (!File.Exists(ChromiumPath))
        {
            Skip = "needs " + ChromiumPath;
        }
    }
}

public sealed class GenericNetworkSettlerTests
{
    private const string PageHtml = "<!doctype html><html><head><title>t</title></head><body><p>x</p></body></html>";

    // Run once the settler's wait has begun, so the stylesheet's request starts a second after the settler listens, even on a busy machine; the server holds it back for a while.
    private const string AddLateStylesheet =
        "setTimeout(() => { const l = document.createElement('link'); l.rel = 'stylesheet'; l.href = '/slow.css'; document.head.appendChild(l); }, 1000)";

    [ChromiumFact]
    public async Task Waits_for_a_late_stylesheet_before_reading_the_rendered_page()
    {
        await using var site = new LoopbackSite(TimeSpan.FromMilliseconds(1500));
        await using var browser = await LaunchAsync();
        await using var page = await browser.NewPageAsync();
        await page.GoToAsync(site.Url, WaitUntilNavigation.Load);

        var watch = Stopwatch.StartNew();
        await using (var settler = new GenericNetworkSettler(page, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(10), 0, imagesEssential: false))
        {
            var waiting = settler.WaitAsync();
            await page.EvaluateExpressionAsync(AddLateStylesheet);
            await waiting;
        }

        // The stylesheet request starts about 1 s in and is held 1.5 s, arriving near 2.5 s. At
        // least 3.5 s therefore shows the wait did not end before it.
        Assert.True(watch.Elapsed >= TimeSpan.FromMilliseconds(3500), "returned after " + watch.Elapsed);
        // rgb(0, 128, 0) is the colour the slow stylesheet sets, so this proves the stylesheet
        // applied.
        Assert.Equal("rgb(0, 128, 0)", await page.EvaluateExpressionAsync<string>("getComputedStyle(document.body).backgroundColor"));
    }

    [ChromiumFact]
    public async Task Stops_at_the_ceiling_when_a_stylesheet_never_finishes()
    {
        await using var site = new LoopbackSite(TimeSpan.FromSeconds(30));
        await using var browser = await LaunchAsync();
        await using var page = await browser.NewPageAsync();
        await page.GoToAsync(site.Url, WaitUntilNavigation.Load);

        var watch = Stopwatch.StartNew();
        await using (var settler = new GenericNetworkSettler(page, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(10), 0, imagesEssential: false))
        {
            var waiting = settler.WaitAsync();
            await page.EvaluateExpressionAsync(AddLateStylesheet);
            await waiting;
        }

        // The window of 2.9 to 8 s is around the 3 s value. The stylesheet is held 30 s, so the
        // wait must have stopped before it arrived.
        Assert.InRange(watch.Elapsed, TimeSpan.FromSeconds(2.9), TimeSpan.FromSeconds(8));
        Assert.NotEqual("rgb(0, 128, 0)", await page.EvaluateExpressionAsync<string>("getComputedStyle(document.body).backgroundColor"));
    }

    private static Task<IBrowser> LaunchAsync() => Puppeteer.LaunchAsync(new LaunchOptions
    {
        ExecutablePath = ChromiumFactAttribute.ChromiumPath,
        Headless = true,
        Args = ["--no-sandbox", "--disable-gpu", "--no-first-run", "--disable-background-networking", "--disable-component-update", "--disable-sync"],
    });

    /// <summary>Serves the page and a stylesheet answered after a delay, on 127.0.0.1.</summary>
    private sealed class LoopbackSite : IAsyncDisposable
    {
        private readonly HttpListener _listener = new();
        /// <summary>
        /// Cancelled on dispose so that held stylesheet delays and pending writes end.
        /// </summary>
        private readonly CancellationTokenSource _stop = new();
        private readonly Task _loop;

        public LoopbackSite(TimeSpan stylesheetDelay)
        {
            Url = TestServices.StartOnFreeLoopbackPort(_listener);
            _loop = Task.Run(async () =>
            {
                // The loop also ends when the listener is closed, because GetContextAsync then
                // throws and the catch returns.
                while (!_stop.IsCancellationRequested)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch { return; }
                    // Each request is answered on its own task, so a held stylesheet does not
                    // block the page or later requests.
                    _ = Task.Run(() => AnswerAsync(context, stylesheetDelay));
                }
            });
        }

        public string Url { get; }

        private async Task AnswerAsync(HttpListenerContext context, TimeSpan stylesheetDelay)
        {
            try
            {
                var css = context.Request.Url!.AbsolutePath == "/slow.css";
                if (css)
                {
                    // Only /slow.css is delayed. Cancelling _stop makes the delay throw into the
                    // catch below.
                    await Task.Delay(stylesheetDelay, _stop.Token);
                }

                var body = Encoding.UTF8.GetBytes(css ? "body { background-color: rgb(0, 128, 0); }" : PageHtml);
                context.Response.ContentType = css ? "text/css" : "text/html; charset=utf-8";
                await context.Response.OutputStream.WriteAsync(body, _stop.Token);
                context.Response.Close();
            }
            catch
            {
                // On any failure, such as a cancelled delay or a failed write, the connection is
                // aborted rather than closed.
                context.Response.Abort();
            }
        }

        /// <summary>
        /// Cancels first so held answers abort, then closes the listener to end GetContextAsync,
        /// then awaits the accept loop until it has returned.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            _stop.Cancel();
            _listener.Close();
            await _loop;
        }
    }
}
