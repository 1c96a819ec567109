using PuppeteerSharp;
using Serilog;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.JavaScriptSnippets
{
    /// <summary>
    /// Tries a snippet on one URL before it is saved: loads the page in the given browser page and runs
    /// the snippet through the crawler's executor.
    /// </summary>
    public sealed class JavaScriptSnippetTester
    {
        private readonly ILogger _logger;

        public JavaScriptSnippetTester(ILogger logger)
        {
            _logger = logger;
        }

        public sealed class TestResult
        {
            /// <summary>True when the page loaded and the snippet ran without error.</summary>
            public bool Success { get; set; }

            /// <summary>Why the page could not be loaded; null when it loaded.</summary>
            public string NavigationError { get; set; }

            /// <summary>The snippet's result; null when the page could not be loaded.</summary>
            public JavaScriptSnippetResult Result { get; set; }
        }

        public async Task<TestResult> TestAsync(JavaScriptSnippetItem snippet, IPage page, string testUrl, CancellationToken cancellationToken = default)
        {
            try
            {
                var response = await page.GoToAsync(testUrl, new NavigationOptions { WaitUntil = new[] { WaitUntilNavigation.Load } })
                    .WaitAsync(cancellationToken).ConfigureAwait(false);
                if (response is null)
                {
                    return new TestResult { NavigationError = $"No response from {testUrl}." };
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.Warning(ex, "Snippet test could not load {TestUrl}", testUrl);
                return new TestResult { NavigationError = $"Could not load {testUrl}: {ex.Message}" };
            }

            var result = await new JavaScriptSnippetExecutor(_logger).ExecuteAsync(snippet, page, 0, cancellationToken).ConfigureAwait(false);

            return new TestResult { Success = result.Error is null, Result = result };
        }
    }
}
