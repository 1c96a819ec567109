/*
 * Runs one JavaScript snippet on a PuppeteerSharp page and reports the outcome as a
 * JavaScriptSnippetResult, catching failures from wrapping and evaluation and putting them in the
 * result's Error text rather than rethrowing. ExecuteAsync wraps the code according to the snippet
 * type and evaluates it under a linked token that adds the snippet's own timeout. It then records
 * the elapsed time and either an error message or, for extraction snippets only, the returned
 * value or values through ProcessExtractionResult. Failures are split into caller cancellation,
 * timeout, destroyed execution context, other Puppeteer errors and any other exception; the last
 * two are logged only when RepeatedEventLog allows it.
 */
using System.Diagnostics;
using PuppeteerSharp;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Logging;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.JavaScriptSnippets
{
    /// <summary>
    /// Executes JavaScript snippets on a PuppeteerSharp page and processes the results.
    /// </summary>
    public sealed class JavaScriptSnippetExecutor
    {
        /// <summary>
        /// The same template is passed to both RepeatedEventLog.ShouldLog and the logger call, so
        /// the check and the written message use identical text.
        /// </summary>
        internal const string SnippetFailedTemplate = "Snippet {SnippetName} failed";

        private readonly ILogger _logger;
        private readonly RepeatedEventLog _repeatedEvents;

        public JavaScriptSnippetExecutor(ILogger logger, RepeatedEventLog? repeatedEvents = null)
        {
            _logger = logger.ForContext("SourceContext", nameof(JavaScriptSnippetExecutor));
            // With no RepeatedEventLog supplied, RepeatedEventLog.None is used, so the ShouldLog
            // calls below never dereference null.
            _repeatedEvents = repeatedEvents ?? RepeatedEventLog.None;
        }

        /// <summary>
        /// Executes a snippet on the given page and returns the result.
        /// </summary>
        /// <param name="snippet">The snippet to execute</param>
        /// <param name="page">The PuppeteerSharp page</param>
        /// <param name="urlHash">Hash of the URL being processed</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>The snippet execution result</returns>
        public async Task<JavaScriptSnippetResult> ExecuteAsync(
            JavaScriptSnippetItem snippet,
            IPage page,
            long urlHash,
            CancellationToken cancellationToken = default)
        {
            var result = new JavaScriptSnippetResult
            {
                KeyHash = snippet.GetKeyHash(),
                UrlHash = urlHash,
            };

            var stopwatch = Stopwatch.StartNew();

            try
            {
                // Wrapping happens inside the try, so an exception thrown while wrapping is
                // recorded in the result like any other failure.
                string wrappedCode = JavaScriptSnippetWrapper.WrapSnippet(snippet.Code, snippet.SnippetType);

                // Create a linked cancellation token with snippet's timeout
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The timeout starts here, not when the snippet is created. For example, the
                // DOM-container exclude snippet has TimeoutSeconds = 5, so the linked token
                // cancels five seconds after this line unless the caller cancels first.
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(snippet.TimeoutSeconds));

                var returnValue = await page
                    .EvaluateExpressionAsync<SnippetReturnValue>(wrappedCode)
                    .WaitAsyncObservingAbandoned(timeoutCts.Token)
                    .ConfigureAwait(false);

                stopwatch.Stop();
                result.ExecutionTimeMs = stopwatch.Elapsed.TotalMilliseconds;

                // A null or error-bearing return value produces a result with Error set and no
                // Value or Values, and it skips extraction processing.
                if (returnValue is null)
                {
                    result.Error = "Snippet returned null";
                    _logger.Warning("Snippet {SnippetName} returned null for URL hash {UrlHash}", snippet.Name, urlHash);
                    return result;
                }

                if (!string.IsNullOrEmpty(returnValue.Error))
                {
                    result.Error = returnValue.Error;
                    _logger.Warning("Snippet {SnippetName} returned error: {ErrorMessage}",
                        snippet.Name, returnValue.Error);
                    return result;
                }

                // Process result based on snippet type
                if (snippet.SnippetType == JavaScriptSnippetType.Extraction)
                {
                    // Only Extraction snippets get Value or Values filled; other snippet types
                    // return a result that has only its hashes and timing.
                    ProcessExtractionResult(returnValue, result);
                }

                _logger.Debug("Snippet {SnippetName} executed successfully in {ExecutionTimeMs}ms",
                    snippet.Name, result.ExecutionTimeMs);
            }
            catch (OperationCanceledException ex)
            {
                stopwatch.Stop();
                result.ExecutionTimeMs = stopwatch.Elapsed.TotalMilliseconds;

                // Both the caller's cancellation and the snippet timeout arrive here, and checking
                // the caller's token tells them apart. A 5-second snippet that overruns while the
                // crawl is still running is recorded as "Timeout after 5s".
                if (cancellationToken.IsCancellationRequested)
                {
                    result.Error = "Crawl cancelled";
                    // Don't log - this is expected during cancellation
                }
                else
                {
                    result.Error = $"Timeout after {snippet.TimeoutSeconds}s";
                    _logger.Warning(ex, "Snippet {SnippetName} timed out after {TimeoutSeconds}s",
                        snippet.Name, snippet.TimeoutSeconds);
                }
            }
            catch (PuppeteerException ex) when (ex.Message.Contains("Execution context was destroyed"))
            {
                // This case is matched by the exception's message text and is logged on every
                // occurrence, unlike the general Puppeteer case below.
                stopwatch.Stop();
                result.ExecutionTimeMs = stopwatch.Elapsed.TotalMilliseconds;
                result.Error = "Execution context destroyed (page navigation)";
                _logger.Warning(ex, "Snippet {SnippetName} failed - execution context destroyed", snippet.Name);
            }
            catch (PuppeteerException ex)
            {
                stopwatch.Stop();
                result.ExecutionTimeMs = stopwatch.Elapsed.TotalMilliseconds;
                result.Error = ex.Message;
                // Error is always set from the exception message; only the log line depends on
                // ShouldLog.
                if (_repeatedEvents.ShouldLog(_logger, SnippetFailedTemplate, ex, snippet.Name))
                {
                    _logger.Warning(ex, SnippetFailedTemplate, snippet.Name);
                }
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                result.ExecutionTimeMs = stopwatch.Elapsed.TotalMilliseconds;
                result.Error = ex.Message;
                if (_repeatedEvents.ShouldLog(_logger, SnippetFailedTemplate, ex, snippet.Name))
                {
                    _logger.Error(ex, SnippetFailedTemplate, snippet.Name);
                }
            }

            // Every caught failure falls through to here, so callers check Error instead of
            // catching exceptions.
            return result;
        }

        /// <summary>
        /// Processes extraction snippet results.
        /// </summary>
        private static void ProcessExtractionResult(SnippetReturnValue returnValue, JavaScriptSnippetResult result)
        {
            // Value is cleared and Values is left unset.
            if (returnValue.Value is null)
            {
                result.Value = null;
                return;
            }

            // PuppeteerSharp returns JsonElement for complex types
            if (returnValue.Value is System.Text.Json.JsonElement jsonElement)
            {
                // A JSON array becomes Values, one string per element. For example, ["a", 3] gives
                // Values = {"a", "3"}, because JsonElement.ToString returns a string's contents
                // and a number's raw text.
                if (jsonElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    int arrayLength = jsonElement.GetArrayLength();
                    result.Values = new string[arrayLength];

                    for (int i = 0; i < arrayLength; i++)
                    {
                        result.Values[i] = jsonElement[i].ToString();
                    }
                }
                else
                {
                    result.Value = jsonElement.ToString();
                }
            }
            else
            {
                // Values that are not JsonElement are stored as they are.
                result.Value = returnValue.Value;
            }
        }
    }
}
