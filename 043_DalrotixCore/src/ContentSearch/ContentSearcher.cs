/*
 * Builds compiled regular expressions from configured content search items and counts their
 * matches in crawled pages. The private constructor turns each item into a ContentSearchRegex.
 * Advanced items get an alternation of their positive terms and, optionally, one of negative
 * terms; simple items get a single term regex; URL patterns become include and exclude path
 * lookups. Search walks those prepared entries for one page, filters them by URL path, picks the
 * text or HTML to search from the page's DOM, and returns one ContentSearchData per item with at
 * least one match. RebuildContentSearchItems is a separate static step that expands bulk items
 * into one item per term, assigns key hashes and caches the result on the crawl settings.
 */
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Hashing;
using Dalrotix.Common.Logging;
using Dalrotix.Common.Utilities;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Crawler.Scheduling;
using Dalrotix.HtmlParser;
using Dalrotix.HtmlParser.Abstractions.Dom;
using Dalrotix.HtmlParser.Dom;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using System.Text;
using System.Text.RegularExpressions;

namespace Dalrotix.Core.ContentSearch
{
    public sealed class ContentSearcher
    {
        /// <summary>
        /// Compiled form of one ContentSearchItem, holding only what Search needs. Advanced items
        /// set TermsRegex and NegativeTermsRegex, while simple items set TermRegex.
        /// </summary>
        private sealed class ContentSearchRegex
        {
            /// <summary>
            /// Both path lookups stay null when the item has no URL patterns, and Search then
            /// applies no path filtering for that item.
            /// </summary>
            public UriPathDirectiveLookup IncludeUriPathDirectiveLookup { get; set; }
            public UriPathDirectiveLookup ExcludeUriPathDirectiveLookup { get; set; }
            public Regex TermRegex { get; set; }
            public Regex TermsRegex { get; set; }
            /// <summary>
            /// When this matches anywhere in the searched content, an advanced item reports no hit
            /// for the page, even if TermsRegex also matches.
            /// </summary>
            public Regex NegativeTermsRegex { get; set; }
            /// <summary>
            /// The source item, kept so Search can read its selector, TextOnly flag, Name and
            /// KeyHash at match time.
            /// </summary>
            public ContentSearchItem ContentSearchItem { get; set; }
        }

        /// <summary>
        /// Event template used with a <see cref="RepeatedEventLog"/>.
        /// </summary>
        internal const string SearchFailedTemplate = "Error searching for {Term} in content";

        /// <summary>
        /// Scoped to this class in the constructor, and also passed to RegexCleaner and the HTML
        /// document factory.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Throttles repeated search-failure logs; it is never null after construction because a
        /// missing value falls back to RepeatedEventLog.None.
        /// </summary>
        private readonly RepeatedEventLog _repeatedEvents;
        /// <summary>
        /// Holds only the items whose regexes compiled, in configured order, and Search iterates
        /// them in that order.
        /// </summary>
        private readonly List<ContentSearchRegex> _contentSearchItems;

        /// <summary>
        /// Creates a searcher with no search items.
        /// </summary>
        public static ContentSearcher CreateEmpty(ILogger logger) => new(new(), logger);

        /// <summary>
        /// All regex compilation happens eagerly here, so an invalid item is logged and dropped
        /// once rather than on every page searched.
        /// </summary>
        public static ContentSearcher Create(
            List<ContentSearchItem> contentSearchItems,
            ILogger logger,
            RepeatedEventLog repeatedEvents = null)
            => new(contentSearchItems, logger, repeatedEvents);

        /// <summary>
        /// Each configured item is compiled on its own: any failure inside the loop is logged and
        /// the item is skipped with continue, so one bad term does not keep the others from being
        /// searched.
        /// </summary>
        private ContentSearcher(List<ContentSearchItem> contentSearchItems, ILogger logger, RepeatedEventLog repeatedEvents = null)
        {
            _logger = logger.ForContext<ContentSearcher>();
            _repeatedEvents = repeatedEvents ?? RepeatedEventLog.None;

            _contentSearchItems = [];

            foreach (var item in contentSearchItems)
            {
                ContentSearchRegex searchItem;

                try
                {

                    // Advanced search
                    if (item.Advanced)
                    {
                        // Advanced items start empty, and either regex stays null if its terms
                        // text is null or empty; Search treats a null regex as having nothing to
                        // match.
                        searchItem = new();

                        #region Terms

                        // Positive terms
                        if (item.Terms.IsNotNullOrEmpty())
                        {
                            try
                            {
                                ArgumentNullException.ThrowIfNull(item.Terms);

                                // Splitting on both CR and LF, with empty entries dropped, so
                                // "a\r\nb" becomes (\ba\b|\bb\b).
                                var terms = item.Terms.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                                var pattern = new StringBuilder();
                                
                                foreach (var term in terms)
                                {
                                    // Terms that look like regex are inserted verbatim, while
                                    // plain terms are wrapped in word boundaries, so the term cat
                                    // matches 'cat' but not 'category'.
                                    var isRegex = IsRegex(term);

                                    if (!isRegex)
                                        pattern.Append("\\b");
                                    
                                    pattern.Append(term);

                                    if (!isRegex)
                                        pattern.Append("\\b");

                                    pattern.Append('|');
                                }

                                while (pattern.Length > 0 && pattern[^1] == '|') pattern.Length--;
                                // The preceding loop strips the pipe left after the last term, and
                                // the alternation is then grouped, so terms cat and dog give
                                // (\bcat\b|\bdog\b).
                                pattern.Insert(0, '(');
                                pattern.Append(')');

                                var rawPattern = pattern.ToString();

                                // Fix any broken regex leftover from a prior Dalrotix version where
                                // ContentSearchHelper.CreateRegex wrote front-slashes unescaped.
                                var fixedPattern = RegexCleaner.ReplaceInvalidSingleForwardSlash(rawPattern, _logger);

                                try
                                {
                                    // Each match call is limited to one second; a timeout surfaces
                                    // in Search as a RegexMatchTimeoutException, which is caught
                                    // and logged for that item.
                                    searchItem.TermsRegex = new Regex(
                                        fixedPattern,
                                        item.TermsIgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None,
                                        TimeSpan.FromSeconds(1));
                                }
                                catch (ArgumentException ex)
                                {
                                    // Last-ditch fallback — if the fix-up made things worse, retry
                                    // with the unaltered pattern so the original behaviour is
                                    // preserved rather than silently dropping the search item.
                                    _logger.Warning(ex,
                                        "Invalid regex building TermsRegex for {Term} using the fixed pattern; retrying with the unaltered pattern",
                                        item.Name);

                                    // If the raw pattern also fails to compile, its
                                    // ArgumentException reaches the catch just below, which logs
                                    // it and skips the whole item.
                                    searchItem.TermsRegex = new Regex(
                                        rawPattern,
                                        item.TermsIgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None,
                                        TimeSpan.FromSeconds(1));
                                }
                            }
                            catch (ArgumentException ex)
                            {
                                _logger.Warning(ex, "Invalid regex building TermsRegex for {Term}",
                                    item.Name);
                                // Skipping here also discards any negative terms for this item,
                                // because the item is never added to the list.
                                continue;
                            }
                            catch (Exception ex)
                            {
                                _logger.Error(ex, "Unexpected error building TermsRegex for {Term}",
                                    item.Name);
                                continue;
                            }
                        }

                        // Negative terms (if there are any)
                        if (item.NegativeTerms.IsNotNullOrEmpty())
                        {
                            try
                            {
                                // Set up regex and pattern
                                var terms = item.NegativeTerms.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                                // Input made only of line breaks splits into nothing;
                                // NegativeTermsRegex then stays null and the item is searched on
                                // its positive terms alone.
                                if (terms.Length != 0)
                                {
                                    var pattern = new StringBuilder();
                                    foreach (var term in terms)
                                    {
                                        var isRegex = IsRegex(term);

                                        if (!isRegex)
                                            pattern.Append("\\b");

                                        // Unlike positive terms, each space here becomes \s, so
                                        // 'out of stock' also matches when the words are separated
                                        // by a tab or line break, still one whitespace character
                                        // per space.
                                        pattern.Append(term.Replace(" ", "\\s"));

                                        if (!isRegex)
                                            pattern.Append("\\b");

                                        pattern.Append('|');
                                    }

                                    while (pattern.Length > 0 && pattern[^1] == '|') pattern.Length--;
                                    pattern.Insert(0, '(');
                                    pattern.Append(')');

                                    var rawNegativePattern = pattern.ToString();

                                    // Fix any broken regex leftover from a prior Dalrotix version where
                                    // ContentSearchHelper.CreateRegex wrote front-slashes unescaped.
                                    var fixedNegativePattern = RegexCleaner.ReplaceInvalidSingleForwardSlash(rawNegativePattern, _logger);

                                    try
                                    {
                                        // Negative terms use NegativeTermsIgnoreCase, separate
                                        // from the positive terms' case setting.
                                        searchItem.NegativeTermsRegex = new Regex(
                                            fixedNegativePattern,
                                            item.NegativeTermsIgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None,
                                            TimeSpan.FromSeconds(1));
                                    }
                                    catch (ArgumentException ex)
                                    {
                                        // Last-ditch fallback — if the fix-up made things worse, retry
                                        // with the unaltered pattern so the original behaviour is
                                        // preserved rather than silently dropping the search item.
                                        _logger.Warning(ex,
                                            "Invalid regex building NegativeTermsRegex for {Term} using the fixed pattern; retrying with the unaltered pattern",
                                            item.Name);

                                        searchItem.NegativeTermsRegex = new Regex(
                                            rawNegativePattern,
                                            item.NegativeTermsIgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None,
                                            TimeSpan.FromSeconds(1));
                                    }

                                    // Written only when a negative regex was compiled, recording
                                    // the item name and the cleaned pattern's length.
                                    _logger.Debug("NegativeTermsRegex built for {Term} ({PatternLength} characters)",
                                        item.Name, fixedNegativePattern.Length);
                                }
                            }
                            catch (ArgumentException ex)
                            {
                                _logger.Warning(ex, "Invalid negative-terms regex pattern for {Term}",
                                    item.Name);
                                // As with positive terms, a failure here drops the whole item
                                // rather than searching it without its exclusions.
                                continue;
                            }
                            catch (Exception ex)
                            {
                                _logger.Error(ex, "Unexpected error building NegativeTermsRegex for {Term}",
                                    item.Name);
                                continue;
                            }
                        }

                        #endregion
                    }
                    else
                    {
                        // Declared outside the try so the exception filter below can check whether
                        // the term was treated as regex.
                        var isRegex = false;
                        // Simple items read IgnoreCase, whereas advanced items use TermsIgnoreCase
                        // and NegativeTermsIgnoreCase.
                        var options = item.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None;
                        try
                        {
                            // Overwrites the item's Name with its Term, so results and log
                            // messages for simple items report the term itself; this changes the
                            // caller's ContentSearchItem object.
                            item.Name = item.Term;
                            isRegex = IsRegex(item.Term);
                            var pattern = new StringBuilder();

                            if (!isRegex)
                                pattern.Append("\\b");

                            pattern.Append(item.Term);

                            if (!isRegex)
                                pattern.Append("\\b");

                            var rawPattern = pattern.ToString();

                            // Fix any broken regex leftover from a prior Dalrotix version where
                            // ContentSearchHelper.CreateRegex wrote front-slashes unescaped. The
                            // original Term is kept on ContentSearchItem.Term for display, so the
                            // fix-up only affects the compiled regex.
                            var fixedPattern = RegexCleaner.ReplaceInvalidSingleForwardSlash(rawPattern, _logger);

                            try
                            {
                                searchItem = new ContentSearchRegex
                                {
                                    TermRegex = new Regex(fixedPattern, options, TimeSpan.FromSeconds(1))
                                };
                            }
                            catch (ArgumentException)
                            {
                                // Last-ditch fallback — if the fix-up made things worse, retry with
                                // the unaltered pattern so the original behaviour is preserved
                                // rather than silently dropping the search item.
                                searchItem = new ContentSearchRegex
                                {
                                    TermRegex = new Regex(rawPattern, options, TimeSpan.FromSeconds(1))
                                };
                            }
                        }
                        catch (ArgumentException argumentException) when (isRegex && argumentException.Message.Contains("parsing"))
                        {
                            // Reached only when the term looked like regex and the exception
                            // message contains 'parsing'; this retry wraps the uncleaned term in
                            // word boundaries even though it was classed as regex.
                            try
                            {
                                // Don't understand why but in some cases regex will throw (suspect it's to do with .NET version and older regex?)
                                // Error is: parsing ... - Unrecognized Grouping Construct
                                searchItem = new ContentSearchRegex
                                {
                                    TermRegex = new Regex("\\b" + item.Term + "\\b", options, TimeSpan.FromSeconds(1))
                                };
                            }
                            catch (ArgumentException argumentException2) when (argumentException2.Message.Contains("escape sequence"))
                            {
                                // This retry doubles every backslash so that escapes read as
                                // literal backslashes: a term containing \a becomes \\a and no
                                // longer needs a valid escape sequence.
                                try
                                {
                                    // Don't understand why but in some cases regex will throw (suspect it's to do with .NET version and older regex?)
                                    // Error is: "\a - Unrecognized escape sequence']" - unfortunately this found a positioning within a product swatch title
                                    var term2 = item.Term.Replace("\\", "\\\\");
                                    searchItem = new ContentSearchRegex
                                    {
                                        TermRegex = new Regex("\\b" + term2 + "\\b", options, TimeSpan.FromSeconds(1))
                                    };
                                }
                                catch (ArgumentException argumentException3) when (argumentException3.Message.Contains("parsing"))
                                {
                                    // When even the escaped form cannot be parsed, the item is
                                    // skipped without a log entry; other ArgumentExceptions reach
                                    // the outer catch and are logged.
                                    continue;
                                }
                            }
                        }
                    }

                    // Set after either branch, so every stored entry carries its source item.
                    searchItem.ContentSearchItem = item;

                    // Setup URL patterns
                    if (item.UrlPatterns.IsNotNullOrEmpty())
                    {
                        // Patterns are split on the characters of Environment.NewLine, one pattern
                        // per line.
                        var urlPatterns = item.UrlPatterns.Split(Environment.NewLine.ToCharArray());
                        var includes = new List<string>();
                        var excludes = new List<string>();

                        if (urlPatterns.Length != 0)
                        {
                            foreach (var urlPattern in urlPatterns)
                            {
                                // A leading minus marks an exclusion, so the lines '/blog' and
                                // '-/blog/archive' give the include '/blog' and the exclude
                                // '/blog/archive'.
                                if (urlPattern.StartsWith('-'))
                                    excludes.Add(urlPattern.TrimStart('-').Trim());
                                else
                                    includes.Add(urlPattern.Trim());
                            }
                        }

                        // Both lookups are created whenever the pattern text is non-empty, even if
                        // one list is empty; Search checks HasDirectives before using either
                        // lookup.
                        searchItem.IncludeUriPathDirectiveLookup = new UriPathDirectiveLookup(includes, true);
                        searchItem.ExcludeUriPathDirectiveLookup = new UriPathDirectiveLookup(excludes, true);
                    }
                }
                catch (ArgumentException argexc)
                {
                    // An ArgumentException from any step above is logged as a warning and anything
                    // else as an error; in both cases the item is left out.
                    _logger.Warning(argexc, "Error creating content search item {Term}", item.Name);
                    continue;
                }
                catch (Exception exc)
                {
                    _logger.Error(exc, "Error creating content search item {Term}", item.Name);
                    continue;
                }

                // Reached only when no step above hit continue.
                _contentSearchItems.Add(searchItem);
            }
        }

        /// <summary>
        /// Heuristic to decide whether a user-supplied term should be treated as raw regex (not
        /// wrapped in <c>\b</c> word boundaries).
        /// </summary>
        internal static bool IsRegex(string term)
        {
            // Any parenthesis, square bracket or asterisk counts as regex, and a backslash counts
            // only when its first occurrence is not the last character, because && binds tighter
            // than ||. So 'price*' is regex, while 'C#' and 'path\' are plain and get word
            // boundaries.
            return term.IndexOf('(') > -1
                   || term.IndexOf('\\') > -1 && term.IndexOf('\\') < term.Length - 1
                   || term.IndexOf('[') > -1
                   || term.IndexOf('*') > -1;
        }

        /// <summary>
        /// Each prepared item is evaluated on its own, and an item that fails is logged and skipped
        /// without stopping the rest.
        /// </summary>
        internal List<ContentSearchData> Search(CrawledPage crawledPage, string pageText = null)
        {
            if (crawledPage is null)
            {
                _logger?.Warning("Search called with a null crawled page");
                // A null page, or a page without HTML or a parsed DOM, yields an empty list rather
                // than null.
                return new(0);
            }
            // The rendered DOM is preferred when present, so results reflect the page after
            // rendering; otherwise the response DOM is used.
            var document = crawledPage.RenderedDom ?? crawledPage.ResponseDom;
            
            if (!crawledPage.HasHtml || document == null)
            {
                return new(0);
            }
            
            // pageText contains the full content of the page, regardless of whether it's chonked or not
            if (string.IsNullOrWhiteSpace(pageText))
            {
                // With empty page text, the early return happens only when Debug logging is
                // enabled on the logger; otherwise the search continues using the DOM alone.
                if (_logger?.IsEnabled(Serilog.Events.LogEventLevel.Debug) == true)
                    return new(0);
            }

            List<ContentSearchData> contentSearchItems = [];
            
            foreach (var searchRegex in _contentSearchItems)
            {
                // When include directives are present, a page whose path matches none of them is
                // skipped for this item.
                if (searchRegex.IncludeUriPathDirectiveLookup is not null
                    && searchRegex.IncludeUriPathDirectiveLookup.HasDirectives
                    && !searchRegex.IncludeUriPathDirectiveLookup.IsPathMatch(crawledPage.Uri, crawledPage.UriHash))
                {
                    continue;
                }

                // A path matching an exclude directive skips the item even if it also matched an
                // include directive.
                if (searchRegex.ExcludeUriPathDirectiveLookup is not null &&
                    searchRegex.ExcludeUriPathDirectiveLookup.HasDirectives &&
                    searchRegex.ExcludeUriPathDirectiveLookup.IsPathMatch(crawledPage.Uri, crawledPage.UriHash))
                {
                    continue;
                }

                try
                {
                    string pageContentToSearch = null;
                    var foundCount = 0;

                    // An empty selector, or 'html' in any casing, searches the whole document; in
                    // every branch TextOnly chooses text content over inner markup.
                    if (searchRegex.ContentSearchItem.CssSelector.IsNullOrEmpty() ||
                        string.Equals(searchRegex.ContentSearchItem.CssSelector, "html", StringComparison.OrdinalIgnoreCase))
                    {
                        var htmlElem = document.QuerySelector("html");
                        if (htmlElem is not null)
                            pageContentToSearch = searchRegex.ContentSearchItem.TextOnly ?
                                htmlElem.TextContent :
                                htmlElem.InnerHtml;
                    }
                    else if (searchRegex.ContentSearchItem.CssSelector.Equals("body"))
                    {
                        // The named selectors body, body-a and head are compared case-sensitively,
                        // unlike html, so any other casing falls through to the generic
                        // QuerySelector branch.
                        var bodyElem = document.QuerySelector("body");
                        if (bodyElem is not null)
                            pageContentToSearch = searchRegex.ContentSearchItem.TextOnly ?
                                bodyElem.TextContent :
                                bodyElem.InnerHtml;
                    }
                    else if (searchRegex.ContentSearchItem.CssSelector.Equals("body-a"))
                    {
                        // body-a stands for the body with all anchor elements removed, so link
                        // text and link markup are not counted.
                        var bodyElem = document.QuerySelector("body");

                        if (bodyElem is not null)
                        {
                            // Links are removed from a parsed copy of the body, so the page's
                            // shared document keeps them for the items that follow.
                            using var bodyCopy = QueryableHtmlDocumentFactory.ToQueryableFullHtmlDocument(bodyElem.OuterHtml.AsMemory(), _logger);
                            // Removes every anchor inside the copied body; the copy is disposed at
                            // the end of this block, after its content has been read.
                            bodyCopy.QuerySelectorAll("body a")
                                .RemoveAllFromParents();
                            bodyElem = bodyCopy.Body;

                            pageContentToSearch = searchRegex.ContentSearchItem.TextOnly ?
                                bodyElem.TextContent :
                                bodyElem.InnerHtml;
                        }
                    }
                    else if (searchRegex.ContentSearchItem.CssSelector.Equals("head"))
                    {
                        var headElem = document.QuerySelector("head");
                        if (headElem is not null)
                            pageContentToSearch = searchRegex.ContentSearchItem.TextOnly ?
                                headElem.TextContent :
                                headElem.InnerHtml;
                    }
                    else
                    {
                        // Only the first element matching the selector is searched.
                        var elemToParse = document.QuerySelector(searchRegex.ContentSearchItem.CssSelector);
                        if (elemToParse is not null)
                            pageContentToSearch = searchRegex.ContentSearchItem.TextOnly ?
                                elemToParse.TextContent :
                                elemToParse.InnerHtml;
                    }

                    // When the selector found nothing, the full page text passed by the caller is
                    // searched instead; if that is also empty, the item is skipped.
                    pageContentToSearch ??= pageText;

                    if (pageContentToSearch.IsNullOrEmpty())
                        continue;

                    if (searchRegex.ContentSearchItem.Advanced)
                    {
                        if (searchRegex.NegativeTermsRegex is not null)
                        {
                            // Any negative match vetoes the page: foundCount stays 0 and no result
                            // is produced, and the positive regex runs only when no negative term
                            // was found.
                            var assertNotFound = searchRegex.NegativeTermsRegex.Matches(pageContentToSearch).Count == 0;

                            if (assertNotFound && searchRegex.TermsRegex is not null)
                                foundCount = searchRegex.TermsRegex.Matches(pageContentToSearch).Count;
                        }
                        else if (searchRegex.TermsRegex is not null)
                        {
                            foundCount = searchRegex.TermsRegex.Matches(pageContentToSearch).Count;
                        }
                    }
                    else
                    {
                        // Simple items always have TermRegex, because the constructor stores them
                        // only after a regex compiled.
                        foundCount = searchRegex.TermRegex.Matches(pageContentToSearch).Count;
                    }

                    if (foundCount > 0)
                    {
                        // Term carries the item's Name, and KeyHash ties the result back to its
                        // search item. Count is the number of non-overlapping matches, so three
                        // occurrences of a word give 3.
                        contentSearchItems.Add(new()
                        {
                            Term = searchRegex.ContentSearchItem.Name,
                            KeyHash = searchRegex.ContentSearchItem.KeyHash,
                            UrlHash = crawledPage.UriHash,
                            Count = foundCount,
                        });
                    }
                }
                catch (Exception e) when (e is DomException || e is RegexMatchTimeoutException)
                {
                    // DOM failures and regex timeouts are logged as warnings and everything else
                    // as errors; ShouldLog decides whether this repeat of the template is written
                    // at all.
                    if (_repeatedEvents.ShouldLog(_logger, SearchFailedTemplate, e, searchRegex.ContentSearchItem.Name))
                        _logger.Warning(e, SearchFailedTemplate, searchRegex.ContentSearchItem.Name);
                }
                catch (Exception e)
                {
                    if (_repeatedEvents.ShouldLog(_logger, SearchFailedTemplate, e, searchRegex.ContentSearchItem.Name))
                        _logger.Error(e, SearchFailedTemplate, searchRegex.ContentSearchItem.Name);
                }
            }

            return contentSearchItems;
        }

        /// <summary>
        /// Refreshes the content search item <see cref="ContentSearchItem.KeyHash"/>, used to find the content search data
        /// associated with a normal content search item.
        /// </summary>
        /// <remarks>
        /// This is usually because there are content search items which allow for multiple search terms to
        /// be created, though previously only had the ability to add one term okay.  The hash <br />
        /// refreshed was to allow this to work correctly
        /// </remarks>
        public static List<ContentSearchItem> RebuildContentSearchItems(IProcessDatabaseSession processDatabaseSession, WebsiteAuditCrawlSettings websiteAuditCrawlSettings)
        {
            // With no configured items there is nothing to rebuild, and null is returned.
            if (websiteAuditCrawlSettings.ContentSearchItems is null)
                return null;

            // Once built, the display list is cached on the settings and returned as is, so later
            // calls neither query the database nor rehash.
            if (websiteAuditCrawlSettings.DisplayContentSearchItems is not null)
                return websiteAuditCrawlSettings.DisplayContentSearchItems;

            // Loads term and key-hash pairs already stored, so a term keeps the hash its earlier
            // data was saved under.
            var hashedTerms = processDatabaseSession
                .Query(new Queries.FetchContentSearchDataKeysQuery());
            
            // The lookup ignores case, and TryAdd keeps the first hash when stored terms differ
            // only in case.
            var existingTerms = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var hashedTerm in hashedTerms)
            {
                existingTerms.TryAdd(hashedTerm.Term, hashedTerm.KeyHash);
            }

            // Output is deduplicated ordinally, so 'Shoes' and 'shoes' both produce items, even
            // though both look up the same stored hash.
            var allAddedTerms = new HashSet<string>(StringComparer.Ordinal);
            
            var newContentSearchItems = new List<ContentSearchItem>(websiteAuditCrawlSettings.ContentSearchItems.Count);

            foreach (var contentSearchItem in websiteAuditCrawlSettings.ContentSearchItems)
            {
                // A bulk item with terms is expanded into one item per line, and the bulk item
                // itself is not added.
                if (contentSearchItem.Bulk && !string.IsNullOrEmpty(contentSearchItem.Terms))
                {
                    #region When there are bulk search terms, re-unpack them into an AdvancedContentSearchItems and use those

                    // Splitting on the individual newline characters leaves empty entries between
                    // CR and LF, which the whitespace check below discards.
                    var bulkTerms = contentSearchItem.Terms.Split(Environment.NewLine.ToCharArray());

                    foreach (var bulkTerm in bulkTerms)
                    {
                        if (string.IsNullOrWhiteSpace(bulkTerm))
                            continue;
                            
                        // Dictionary rebuild of bulk content search terms should only show unique values
                        if (!allAddedTerms.Add(bulkTerm))
                            continue;

                        // Each expanded item copies the bulk item's settings but gets its own Name
                        // and Term and no Terms, turning one multi-term entry into separate
                        // entries.
                        var newContentSearchItem = new ContentSearchItem
                        {
                            Advanced = contentSearchItem.Advanced,
                            Bulk = contentSearchItem.Bulk,
                            CssSelector = contentSearchItem.CssSelector,
                            IgnoreCase = contentSearchItem.IgnoreCase,
                            NegativeTerms = contentSearchItem.NegativeTerms,
                            NegativeTermsIgnoreCase = contentSearchItem.NegativeTermsIgnoreCase,
                            TermsIgnoreCase = contentSearchItem.TermsIgnoreCase,
                            TextOnly = contentSearchItem.TextOnly,
                            UrlPatternCount = contentSearchItem.UrlPatternCount,
                            UrlPatterns = contentSearchItem.UrlPatterns,
                            Name = bulkTerm,
                            Term = bulkTerm,
                            Terms = null,
                        };

                        if (existingTerms.TryGetValue(bulkTerm, out var existingKeyHash))
                        {
                            newContentSearchItem.KeyHash = existingKeyHash;
                        }
                        else
                        {
                            // A term with no stored data gets a fresh hash of its own text.
                            newContentSearchItem.KeyHash = StringHasher.IntHash(newContentSearchItem.Term);
                        }

                        newContentSearchItems.Add(newContentSearchItem);
                    }
                    #endregion
                }
                else
                {
                    // Dictionary rebuild of content search items should only show unique values
                    if (!allAddedTerms.Add(contentSearchItem.Name))
                        continue;

                    // Non-bulk content search item (or bulk item with no terms defined)
                    if (existingTerms.TryGetValue(contentSearchItem.Term, out var existingKeyHash))
                    {
                        // Non-bulk items are deduplicated by Name but looked up by Term, and the
                        // settings' own object is updated in place.
                        contentSearchItem.KeyHash = existingKeyHash;
                    }
                    else
                    {
                        // Without stored data the hash comes from Key rather than Term, unlike the
                        // expanded bulk items above.
                        contentSearchItem.KeyHash = StringHasher.IntHash(contentSearchItem.Key);
                    }

                    newContentSearchItems.Add(contentSearchItem);
                }
            }
            
            // Caching here is what makes the check at the top of this method return early on the
            // next call.
            websiteAuditCrawlSettings.DisplayContentSearchItems = newContentSearchItems;

            return newContentSearchItems;
        }
    }
    
}
