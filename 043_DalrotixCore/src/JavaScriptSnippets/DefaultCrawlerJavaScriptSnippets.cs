using System.Text;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.JavaScriptSnippets
{
    public static class DefaultCrawlerJavaScriptSnippets
    {
        /// <summary>
        /// The selectors are joined into a single querySelectorAll list, so one invalid selector
        /// makes the whole script throw in the page.
        /// </summary>
        private const string Prefix = "document.querySelectorAll('";
        private const string DoNotCrawlSuffix = "').forEach(link => link.setAttribute('data-dalrotix', 'do-not-crawl'));";
        private const string ExcludeSuffix = "').forEach(link => link.setAttribute('data-dalrotix', 'exclude'));";
        private const string Separator = ", ";

        /// <summary>
        /// Returns the default javascript snippets, if enabled, to run on every url that Dalrotix crawls that renders the page
        /// in order to automatically resolve known pattern issues (e.g. links built using javascript)
        /// </summary>
        public static List<JavaScriptSnippetItem> GetSnippets(IWebsiteAuditorConfiguration config, ILogger logger)
        {
            // Only the DOM-container exclusion is ever added. Do-not-crawl scripts are built
            // through the public builder method.
            List<JavaScriptSnippetItem> snippets = [];

            // Exclude Links by DOM Container — applies when the user has
            // configured a DOM container (header/footer/sidebar).
            if (!string.IsNullOrEmpty(config.ExcludedLinkDomCssSelectors))
            {
                string? excludeScript = BuildExcludeLinkJavaScript(config.ExcludedLinkDomCssSelectors, logger);
                if (!string.IsNullOrEmpty(excludeScript))
                {
                    // Runs before extraction, and the HTML is fetched again afterwards, so the
                    // data-dalrotix attributes are in the HTML that is parsed.
                    snippets.Add(new JavaScriptSnippetItem()
                    {
                        Name = "Exclude Links by DOM Container",
                        Code = excludeScript,
                        SnippetType = JavaScriptSnippetType.BeforeExtraction,
                        Timing = JavaScriptSnippetTiming.ImmediatelyAfterLoad,
                        TimeoutSeconds = 5,
                        IsSystem = true,
                        RequiresHtmlRefetch = true,
                        Enabled = true,
                    });
                }
            }

            return snippets;
        }

        /// <summary>
        /// Build the snippet that tags DOM-container links with <c>data-dalrotix="do-not-crawl"</c>.
        /// </summary>
        public static string? BuildDoNotCrawlLinkJavaScript(string? cssSelectors, ILogger logger) =>
            BuildLinkJavaScript(cssSelectors, DoNotCrawlSuffix, logger);

        /// <summary>
        /// Build the snippet that tags DOM-container links with <c>data-dalrotix="exclude"</c> so they're
        /// recognised as DOM-container-excluded.
        /// </summary>
        public static string? BuildExcludeLinkJavaScript(string? cssSelectors, ILogger logger) =>
            BuildLinkJavaScript(cssSelectors, ExcludeSuffix, logger);

        /// <summary>
        /// Splits the input by newline and skips blank lines. For example, "header a" and "footer
        /// a" on two lines become querySelectorAll('header a, footer a') followed by the suffix. It
        /// returns an empty string, never null, when there is nothing to emit or the build fails.
        /// </summary>
        private static string? BuildLinkJavaScript(string? cssSelectors, string suffix, ILogger logger)
        {
            if (string.IsNullOrWhiteSpace(cssSelectors))
            {
                return string.Empty;
            }

            StringBuilder sb = ObjectPools.StringBuilderPool.Get();

            try
            {
                // Only a capacity hint. Escaping can make the output longer than this.
                sb.EnsureCapacity(cssSelectors.Length + Prefix.Length + suffix.Length);

                bool wasEmpty = true;
                SpanSplitter.SplitEnumerator enumerator = cssSelectors.AsSpan().Split(SpanSplitter.Separaters.NewLine);

                foreach (ReadOnlySpan<char> css in enumerator)
                {
                    ReadOnlySpan<char> trimmed = css.Trim();
                    if (trimmed.IsEmpty)
                    {
                        continue;
                    }

                    if (wasEmpty)
                    {
                        sb.Append(Prefix);
                        wasEmpty = false;
                    }
                    else
                    {
                        sb.Append(Separator);
                    }

                    foreach (char ch in trimmed)
                    {
                        // Backslashes and single quotes are escaped because each selector is
                        // placed inside a single-quoted JS string literal.
                        if (ch is '\\' or '\'')
                        {
                            sb.Append('\\');
                        }

                        sb.Append(ch);
                    }
                }

                if (wasEmpty)
                {
                    return string.Empty;
                }

                sb.Append(suffix);
                return sb.ToString();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error building JavaScript snippet for {CssSelectors}", cssSelectors);
                return string.Empty;
            }
            finally
            {
                // The builder goes back to the pool on every path, so the string has to be taken
                // with ToString before the return.
                ObjectPools.StringBuilderPool.Return(sb);
            }
        }
    }
}
