/*
 * Turns configured extraction items into per-item rules once, in the constructor, then applies
 * every rule to each page passed to ExtractData. A rule is skipped when its URL path directives do
 * not match the page. SelectValues gathers raw strings from the selected elements, ToFormat
 * normalises each one or drops it, and Reduce cuts the list down by the item's operation. Each
 * remaining value becomes a row keyed by the item's hash and the page's hash. A DOM, regex-timeout
 * or argument failure instead gives a single error row, logged through the repeated-event log.
 * After construction the rule list is only read.
 */
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Logging;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Crawler.Scheduling;
using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.HtmlParser.Abstractions.Dom;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Dalrotix.Core.ContentExtraction
{
    /// <summary>
    /// Runs the configured content extraction items over a crawled page: each item selects elements
    /// by CSS path, takes their text, HTML, an attribute or a regex group, keeps the values that fit
    /// its format and reduces them by its operation. One row per stored value; an item that fails
    /// gives one row with the error.
    /// </summary>
    public sealed class ContentExtractor
    {
        /// <summary>
        /// The same template goes both to ShouldLog and to the warning, so it identifies this kind
        /// of failure when repeats are counted.
        /// </summary>
        internal const string ExtractionFailedTemplate = "Error extracting {Name} from content";

        /// <summary>
        /// Per-item state prepared once: Regex is set only for regex items, and UrlPaths is null in
        /// test mode, which turns the path check off.
        /// </summary>
        private sealed class ExtractionRule
        {
            public ContentExtractionItem Item { get; init; }
            public Regex Regex { get; init; }
            public UriPathDirectiveLookup UrlPaths { get; init; }
        }

        /// <summary>
        /// All four patterns time out after one second; a timeout raises
        /// RegexMatchTimeoutException, which ExtractData turns into an error row. Example: "-1,234
        /// apples" matches "-1,234", which becomes -1234 once the commas are removed.
        /// </summary>
        private static readonly Regex NumberRegex = new(@"-?\d[\d,]*", RegexOptions.Compiled, TimeSpan.FromSeconds(1));
        /// <summary>
        /// Example: "Price 1,299.50" matches "1,299.50", which is parsed as 1299.50 once the comma
        /// is removed.
        /// </summary>
        private static readonly Regex DecimalRegex = new(@"-?\d[\d,]*(\.\d+)?", RegexOptions.Compiled, TimeSpan.FromSeconds(1));
        private static readonly Regex EmailRegex = new(@"[^\s@<>""'(),;:]+@[^\s@<>""'(),;:]+\.[^\s@<>""'(),;:]+", RegexOptions.Compiled, TimeSpan.FromSeconds(1));
        /// <summary>
        /// Requires at least seven characters, starting with a digit, "(" or "+" and ending with a
        /// digit; for example "+1 (555) 123-4567" matches whole.
        /// </summary>
        private static readonly Regex TelephoneRegex = new(@"\+?[\d(][\d\s().-]{5,}\d", RegexOptions.Compiled, TimeSpan.FromSeconds(1));
        private static readonly char[] WordSeparators = [' ', '\t', '\r', '\n'];

        private readonly ILogger _logger;
        private readonly RepeatedEventLog _repeatedEvents;
        private readonly List<ExtractionRule> _rules = [];

        /// <summary>
        /// Creates an extractor with no items.
        /// </summary>
        public static ContentExtractor CreateEmpty(ILogger logger) => new([], logger, false, null);

        /// <summary>
        /// With <paramref name="testMode"/> the items' URL path restrictions are not applied, since a
        /// test page stands under a placeholder URL.
        /// </summary>
        public static ContentExtractor Create(
            List<ContentExtractionItem> contentExtractionItems,
            ILogger logger,
            bool testMode = false,
            RepeatedEventLog repeatedEvents = null)
            => new(contentExtractionItems ?? [], logger, testMode, repeatedEvents);

        private ContentExtractor(List<ContentExtractionItem> items, ILogger logger, bool testMode, RepeatedEventLog repeatedEvents)
        {
            _logger = logger.ForContext<ContentExtractor>();
            _repeatedEvents = repeatedEvents ?? RepeatedEventLog.None;

            // An item whose regex fails to compile is logged and skipped entirely, so it produces
            // no rows, not even an error row.
            foreach (var item in items)
            {
                // Stored rows are matched to items by the generated hash (see the exports).
                item.GenerateKeyHash();

                Regex regex = null;
                if (item.Data == ContentExtractionDataType.Regex)
                {
                    try
                    {
                        // A null pattern becomes the empty pattern, which matches empty text at
                        // every position; ToFormat drops those empty values.
                        regex = new Regex(item.RegexPattern ?? string.Empty,
                            item.RegexIgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None,
                            TimeSpan.FromSeconds(1));
                    }
                    catch (ArgumentException ex)
                    {
                        _logger.Warning(ex, "Invalid regex for content extraction item {Name}", item.Name);
                        continue;
                    }
                }

                _rules.Add(new ExtractionRule
                {
                    Item = item,
                    Regex = regex,
                    UrlPaths = testMode ? null : new UriPathDirectiveLookup(item.UrlPaths, true),
                });
            }
        }

        public List<ContentExtractionData> ExtractData(CrawledPage crawledPage, IQueryableHtmlDocument document)
        {
            var results = new List<ContentExtractionData>();
            // A null page or document yields an empty list, not an error row.
            if (crawledPage is null || document is null)
                return results;

            foreach (var rule in _rules)
            {
                var item = rule.Item;
                // A lookup without directives means the item applies to every page.
                if (rule.UrlPaths is { HasDirectives: true } && !rule.UrlPaths.IsPathMatch(crawledPage.Uri, crawledPage.UriHash))
                    continue;

                try
                {
                    // All values are selected before any row is added, so a bad selector or a
                    // regex timeout leaves only the error row for this item.
                    var values = SelectValues(rule, document, crawledPage.Uri);
                    foreach (var value in Reduce(item.Operation, values))
                    {
                        results.Add(new ContentExtractionData { KeyHash = item.GetKeyHash(), UrlHash = crawledPage.UriHash, Value = value });
                    }
                }
                catch (Exception e) when (e is DomException or RegexMatchTimeoutException or ArgumentException)
                {
                    // The error row is added whether or not ShouldLog lets the warning through.
                    if (_repeatedEvents.ShouldLog(_logger, ExtractionFailedTemplate, e, item.Name))
                        _logger.Warning(e, ExtractionFailedTemplate, item.Name);

                    results.Add(new ContentExtractionData { KeyHash = item.GetKeyHash(), UrlHash = crawledPage.UriHash, Error = e.Message });
                }
            }

            return results;
        }

        /// <summary>
        /// The non-empty values of the elements the item's path selects (the whole document for an
        /// empty path), in document order, each cleaned to the item's format; values that do not fit
        /// the format are dropped.
        /// </summary>
        private static List<object> SelectValues(ExtractionRule rule, IQueryableHtmlDocument document, Uri pageUri)
        {
            var item = rule.Item;
            // An empty path targets the html element alone; QuerySelector may return null, which
            // the loop skips.
            IEnumerable<IElement> elements = item.Path.IsNullOrWhiteSpace()
                ? [document.QuerySelector("html")]
                : document.QuerySelectorAll(item.Path);

            var values = new List<object>();
            foreach (var element in elements)
            {
                if (element is null)
                    continue;

                var raw = new List<string>(1);
                switch (item.Data)
                {
                    case ContentExtractionDataType.InnerHtml:
                        raw.Add(element.InnerHtml);
                        break;
                    case ContentExtractionDataType.OuterHtml:
                        raw.Add(element.OuterHtml);
                        break;
                    case ContentExtractionDataType.Attribute:
                        raw.Add(element.GetAttribute(item.AttributeName));
                        break;
                    case ContentExtractionDataType.Regex:
                        // The regex runs over outer HTML, so tags and attributes can match too; an
                        // out-of-range group falls back to the whole match, e.g. RegexGroup 2 on a
                        // pattern with one group uses group 0.
                        foreach (Match match in rule.Regex.Matches(element.OuterHtml))
                        {
                            var group = item.RegexGroup >= 0 && item.RegexGroup < match.Groups.Count ? match.Groups[item.RegexGroup] : match.Groups[0];
                            raw.Add(group.Value);
                        }
                        break;
                    default:
                        raw.Add(element.TextContent);
                        break;
                }

                foreach (var text in raw)
                {
                    // Values are trimmed before formatting, so whitespace-only text counts as
                    // empty and is dropped.
                    var value = ToFormat(item.Format, text?.Trim(), pageUri);
                    if (value is not null)
                        values.Add(value);
                }
            }

            return values;
        }

        private static object ToFormat(ContentExtractionFormat format, string text, Uri pageUri)
        {
            if (text.IsNullOrEmpty())
                return null;

            switch (format)
            {
                case ContentExtractionFormat.Number:
                    var number = NumberRegex.Match(text);
                    // A value beyond long's range fails TryParse and is dropped rather than
                    // clamped.
                    return number.Success && long.TryParse(number.Value.Replace(",", string.Empty), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var l) ? l : null;
                case ContentExtractionFormat.Decimal:
                    var dec = DecimalRegex.Match(text);
                    return dec.Success && decimal.TryParse(dec.Value.Replace(",", string.Empty), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : null;
                case ContentExtractionFormat.Email:
                    // Removes a leading "mailto:" (seven characters) in any letter case before
                    // matching.
                    var email = EmailRegex.Match(text.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ? text[7..] : text);
                    return email.Success ? email.Value : null;
                case ContentExtractionFormat.Telephone:
                    var tel = TelephoneRegex.Match(text.StartsWith("tel:", StringComparison.OrdinalIgnoreCase) ? text[4..] : text);
                    return tel.Success ? tel.Value.Trim() : null;
                case ContentExtractionFormat.Url:
                    return Uri.TryCreate(pageUri, text, out var url) && (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps)
                        ? url.AbsoluteUri
                        : null;
                default:
                    return text;
            }
        }

        /// <summary>
        /// First, Last: one value; FirstFive: up to five; All: every value. Count: how many values;
        /// Check: 1 when any value was found, else 0. Length and WordCount: characters and words of
        /// the first value.
        /// </summary>
        private static IEnumerable<object> Reduce(ContentExtractionOperation operation, List<object> values)
        {
            switch (operation)
            {
                case ContentExtractionOperation.Count:
                    // Count and Check give one row even when nothing was found, while the other
                    // operations then give none.
                    return [values.Count];
                case ContentExtractionOperation.Check:
                    return [values.Count > 0 ? 1 : 0];
                case ContentExtractionOperation.Length:
                    // Measures the first value's invariant string form, so a Number value 1234 has
                    // length 4.
                    return values.Count > 0 ? [Convert.ToString(values[0], CultureInfo.InvariantCulture)!.Length] : [];
                case ContentExtractionOperation.WordCount:
                    return values.Count > 0
                        ? [Convert.ToString(values[0], CultureInfo.InvariantCulture)!.Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries).Length]
                        : [];
                case ContentExtractionOperation.Last:
                    return values.Count > 0 ? [values[^1]] : [];
                case ContentExtractionOperation.FirstFive:
                    // Take is lazy, but it reads a list that is already complete.
                    return values.Take(5);
                case ContentExtractionOperation.All:
                    return values;
                default:
                    // Any other operation, First included, keeps only the first value.
                    return values.Count > 0 ? [values[0]] : [];
            }
        }
    }
}
