/*
 * Serves the built-in JavaScript snippet library and runs a submitted snippet against a test URL
 * in a headless Chrome. Test validates the request, builds a JavaScriptSnippetItem from it,
 * launches a new browser with CreateLaunchOptions, and hands a new page to
 * JavaScriptSnippetTester. Every failure, including validation, a Chrome launch error and any
 * exception, comes back as a JSON object with Success false and an ErrorMessage, not as an HTTP
 * error status.
 */
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.JavaScriptSnippets;
using System;
using System.Threading.Tasks;
using PuppeteerSharp;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Api.Internal
{
    public sealed class JavaScriptSnippetController : BaseController
    {
        public JavaScriptSnippetController()
        {
            // Tags this controller's log entries with its own type.
            Logger = Logger.ForContext(GetType());
        }

        [HttpGet]
        public IActionResult Library()
        {
            var library = JavaScriptSnippetLibrary.GetBuiltInSnippets();

            return Json(library);
        }

        [HttpPost]
        public async Task<IActionResult> Test([FromBody] JavaScriptSnippetTestRequest request)
        {
            // The checks run in order (code, then URL, then the Chrome launch flag), and only the
            // first failure is reported.
            if (string.IsNullOrWhiteSpace(request?.Code))
            {
                return Json(new { Success = false, ErrorMessage = "Snippet code is required." });
            }

            if (string.IsNullOrWhiteSpace(request.TestUrl))
            {
                return Json(new { Success = false, ErrorMessage = "Test URL is required." });
            }

            // Ensure Chrome is ready
            if (ChromeProcess.FatalChromeLaunchError)
            {
                return Json(new { Success = false, ErrorMessage = "Chrome failed to launch. Please restart the application." });
            }

            // SnippetType and Timing arrive as ints and are cast directly to the enums; a
            // TimeoutSeconds of zero or less becomes 5, so 0 or -3 gives 5 while 10 stays 10.
            var snippet = new JavaScriptSnippetItem
            {
                Name = request.Name ?? "Test Snippet",
                Code = request.Code,
                SnippetType = (JavaScriptSnippetType)request.SnippetType,
                Timing = (JavaScriptSnippetTiming)request.Timing,
                TimeoutSeconds = request.TimeoutSeconds > 0 ? request.TimeoutSeconds : 5
            };

            var tester = new JavaScriptSnippetTester(Logger);

            // A browser and page are created for this request only, and await using disposes both
            // when the block exits, whether it returns or throws.
            try
            {
                // Create a fresh browser for testing
                await using var browser = await PuppeteerSharp.Puppeteer.LaunchAsync(
                    CreateLaunchOptions(ChromeProcess.ChromeExecutablePath));

                await using var page = await browser.NewPageAsync();

                // HttpContext.RequestAborted passes the client's disconnect on to the test as a
                // cancellation signal.
                var result = await tester.TestAsync(snippet, page, request.TestUrl, HttpContext.RequestAborted);

                // ErrorMessage prefers the navigation error over the snippet's own error, and
                // ExecutionTimeMs is 0 when there is no result.
                return Json(new
                {
                    Success = result.Success,
                    ErrorMessage = result.NavigationError ?? result.Result?.Error,
                    Result = result.Result?.Value,
                    Results = result.Result?.Values,
                    ExecutionTimeMs = result.Result?.ExecutionTimeMs ?? 0
                });
            }
            catch (Exception ex)
            {
                // The exception is logged with the snippet name, and only its message is returned
                // to the caller.
                Logger.Error(ex, "Error testing snippet {SnippetName}", snippet.Name);
                return Json(new { Success = false, ErrorMessage = "Failed to test snippet: " + ex.Message });
            }
        }

        /// <summary>
        /// Builds headless launch settings for the given Chrome executable, with a 60000 ms (60
        /// second) launch timeout and a fixed set of command-line switches.
        /// </summary>
        internal static LaunchOptions CreateLaunchOptions(string executablePath)
        {
            return new LaunchOptions
            {
                Headless = true,
                ExecutablePath = executablePath,
                Timeout = 60000,
                Args = new[]
                {
                    "--no-sandbox",
                    "--disable-setuid-sandbox",
                    "--disable-gpu",
                    "--disable-extensions",
                    "--disable-cookie-encryption",
                    // Restrict how WebRTC handles IP addresses
                    "--disable-features=WebRtcHideLocalIpsWithMdns",
                    "--force-webrtc-ip-handling-policy=disable_non_proxied_udp"
                }
            };
        }
    }

    /// <summary>
    /// Body of a Test request; SnippetType and Timing hold the numeric values of the snippet enums.
    /// </summary>
    public sealed class JavaScriptSnippetTestRequest
    {
        public string Name { get; set; }
        public string Code { get; set; }
        public int SnippetType { get; set; }
        public int Timing { get; set; }
        /// <summary>
        /// Defaults to 5 when the body omits it, matching the fallback Test applies to values of
        /// zero or less.
        /// </summary>
        public int TimeoutSeconds { get; set; } = 5;
        public string TestUrl { get; set; }
    }
}
