/*
 * Tests the Chrome accessibility engine on pages served over loopback. The first test renders a
 * page in chromium through PuppeteerSharp and selects three rules. It captures a snapshot over CDP
 * with what those rules need, evaluates them, and checks the one flagged node. The second test
 * checks which tags a WCAG 2.2 level A audit selects. The third runs a whole page load through
 * ChromeProcess with the Chrome engine configured and checks the violations and their targets. The
 * nested LoopbackSite answers "/" with the given HTML and every other path with 404.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Dalrotix.Core.Accessibility;
using Dalrotix.Core.Accessibility.Cdp;
using Dalrotix.Core.Axe;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Crawler.DecisionMakers;
using Dalrotix.Core.Uris;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.WebsiteAuditor.Licensing;
using PuppeteerSharp;
using Serilog.Core;
using Xunit;

namespace Dalrotix.Tests.Chrome;

/// <summary>
/// The Chrome accessibility engine on a page rendered in chromium: the DOM snapshot and the
/// accessibility tree captured over CDP, the rules an audit selects run over them, findings in
/// axe's result form; and the page load that runs it where the crawl picked it.
/// </summary>
public sealed class ChromeAccessibilityEngineTests
{
    /// <summary>
    /// Three images: #bad has no alt, #good has one, and #hidden is aria-hidden. The first test
    /// expects only #bad to be flagged.
    /// </summary>
    private const string PageHtml = """
        <!doctype html><html lang="en"><head><title>shop</title></head><body><main>
        <h1>Shop</h1><img id="bad" src="/a.png" width="20" height="20"><img id="good" src="/b.png" alt="Logo" width="20" height="20">
        <img id="hidden" src="/c.png" aria-hidden="true" width="20" height="20">
        </main></body></html>
        """;

    /// <summary>
    /// #colour carries an attribute that is not an ARIA attribute, and #greeting has an
    /// unrecognised lang value while the fr paragraph is valid. The third test expects exactly
    /// these two findings.
    /// </summary>
    private const string AriaAndLangPageHtml = """
        <!doctype html><html lang="en"><head><title>shop</title></head><body><main>
        <h1>Shop</h1><p id="colour" aria-colour="red">Red</p><p id="greeting" lang="zz">Hello</p><p lang="fr">Bonjour</p>
        </main></body></html>
        """;

    [ChromiumFact]
    public async Task Flags_the_image_without_a_text_alternative_and_only_that_one()
    {
        using var site = new LoopbackSite(PageHtml);
        await using var browser = await Puppeteer.LaunchAsync(new LaunchOptions
        {
            ExecutablePath = ChromiumFactAttribute.ChromiumPath,
            Headless = true,
            Args = ["--no-sandbox", "--disable-gpu", "--no-first-run", "--disable-background-networking", "--disable-component-update", "--disable-sync"],
        });
        await using var page = await browser.NewPageAsync();
        await page.GoToAsync(site.Url, WaitUntilNavigation.Load);

        // Selects the rules for WCAG 2 AA over the whole page and then keeps three ids. The count
        // of 3 checks that the standard selected all three.
        var rules = ChromeAccessibilityRules.Select(ChromeAccessibilityRules.All, new AxeSettings { Standard = AxeTag.wcag2aa }, wholePage: true)
            .Where(r => r.Id is "image-alt" or "document-title" or "input-image-alt").ToList();
        Assert.Equal(3, rules.Count);
        var capture = new AccessibilityCapture(page.Client);
        // The capture gets the distinct computed-style names all the rules ask for, and their
        // needs OR'd together starting from None.
        var captured = await capture.CaptureAsync(
            rules.SelectMany(r => r.ComputedStyles).Distinct(StringComparer.Ordinal).ToList(),
            rules.Aggregate(SnapshotNeeds.None, (needs, rule) => needs | rule.Needs),
            [],
            CancellationToken.None);
        var result = ChromeAccessibilityAnalyser.Evaluate(captured.Snapshot, rules, AccessibilityScope.WholePage, CancellationToken.None,
            new AccessibilityHintCopy([]));

        // BackendNodeIds is read at the violation's index, so it runs in step with Violations.
        var index = result.Result.Violations.FindIndex(v => v.Id == "image-alt");
        Assert.True(index >= 0, "violations: " + string.Join(",", result.Result.Violations.Select(v => v.Id)));
        var bad = await capture.QuerySelectorAsync("#bad", CancellationToken.None);
        Assert.Equal([bad!.Value], result.BackendNodeIds[index]);
        // A rule tagged level A is selected under the AA standard.
        Assert.Contains("wcag2a", result.Result.Violations[index].Tags);
        // #good, #hidden, document-title and input-image-alt raised nothing.
        Assert.Single(result.Result.Violations);
    }

    [Fact]
    public void A_WCAG_22_level_A_audit_selects_no_AA_tag()
    {
        // Order sorts ordinally, so the set's own order does not matter: "wcag21a" comes before
        // "wcag22a", which comes before "wcag2a", because '1' < '2' < 'a'.
        Assert.Equal(["wcag21a", "wcag22a", "wcag2a"], ChromeAccessibilityRules.StandardTags(AxeTag.wcag22a).Order(StringComparer.Ordinal));
    }

    [ChromiumFact]
    public void A_page_load_with_the_Chrome_engine_flags_an_unknown_ARIA_attribute_and_an_invalid_lang()
    {
        using var site = new LoopbackSite(AriaAndLangPageHtml);
        var root = new Uri(site.Url);
        var uriCache = new UriCache(new UriCacheOptions { RootUri = root, DomainUrl = site.Url, IncludeFragment = true });
        var config = new WebsiteAuditorConfiguration
        {
            DoAccessibilityAudit = true,
            AxeSettings = new AxeSettings { Engine = AccessibilityEngine.Chrome, Standard = AxeTag.wcag2aa, ReturnAllData = true }
        };
        // Close runs in finally, so the launched chromium is closed even when an assertion fails.
        var process = new ChromeProcess(new ChromeProcessOptions { Logger = Logger.None });
        try
        {
            process.LaunchNewChromeInstance();
            using var response = process.GetResponse(uriCache, root, UriSource.Anchor, config,
                new CdnHostDecisionMaker(Logger.None, root, []), null, null, Logger.None);

            Assert.Equal(AxeStatus.Succeeded, response.AxeStatus);
            // The findings come in this order, so Violations[0] is the ARIA attribute and
            // Violations[1] the lang.
            Assert.Equal(["aria-valid-attr", "valid-lang"], response.AxeResults.Violations.Select(v => v.Id));
            Assert.Equal(["#colour"], response.AxeResults.Violations[0].Nodes.SelectMany(n => n.Target));
            Assert.Equal(["#greeting"], response.AxeResults.Violations[1].Nodes.SelectMany(n => n.Target));
        }
        finally
        {
            process.Close();
        }
    }

    private sealed class LoopbackSite : IDisposable
    {
        private readonly HttpListener _listener = new();

        public LoopbackSite(string pageHtml)
        {
            Url = TestServices.StartOnFreeLoopbackPort(_listener);
            // A background loop answers one request at a time until the listener is closed.
            // GetContextAsync then throws, and the catch ends the loop.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch { return; }
                    // Only the root path gets the page. The image sources such as /a.png get a 404
                    // with an empty body.
                    if (context.Request.Url!.AbsolutePath == "/")
                    {
                        var body = Encoding.UTF8.GetBytes(pageHtml);
                        context.Response.ContentType = "text/html; charset=utf-8";
                        await context.Response.OutputStream.WriteAsync(body);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }

                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        /// <summary>
        /// Closing the listener makes the pending GetContextAsync throw, which stops the loop.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
