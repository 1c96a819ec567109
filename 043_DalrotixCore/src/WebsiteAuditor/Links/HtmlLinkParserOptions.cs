using Dalrotix.Common.Extensions;
using Dalrotix.Common.Logging;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Uris;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Serilog;

namespace Dalrotix.Core.WebsiteAuditor.Links;

/// <summary>
/// Settings for pulling links out of crawled HTML: which link kinds to include, which selectors to
/// skip, and which anchor words count as non-descriptive.
/// </summary>
internal sealed class HtmlLinkParserOptions
{
    public const string DefaultAnchorSelector = "a:not(script a)";
    public const string NotAnchorSelectorPrefix = ":not(";
    public const string NotAnchorSelectorSuffix = ")";
    
    public HtmlLinkParserOptions(UriCache uriCache)
    {
        UriCache = uriCache;
        NonDescriptiveWords = ImmutableHashSet<string>.Empty;
        HtmlLinkLocationSettings = new HtmlLinkLocationSettings();
    }

    public ILogger Logger { get; set; } = null!;

    public UriCache UriCache { get; private set; }

    public RepeatedEventLog RepeatedEvents { get; set; } = RepeatedEventLog.None;

    public bool IncludeLinkLocation { get; set; } = true;

    public bool IncludeSubdomainLinks { get; set; } = true;

    public bool IncludePageResourceLinks { get; set; } = true;
    
    public bool IncludeExternalLinks { get; set; }

    /// <summary>
    /// CSS selector to exclude from page's link-set extraction
    /// </summary>
    public string ExcludedLinkCombinedSelector { get; set; } = string.Empty;

    public ImmutableHashSet<string> NonDescriptiveWords { get; private set; }

    /// <summary>
    /// Add additional words which we will store and use to compare against parsed links.
    /// Words will be added either:
    /// 1. by user adding custom non descriptive anchor text option
    /// 2. by adding non descriptive anchor text from this audit's main audit config
    /// </summary>
    /// <param name="nonDescriptiveAnchorText">Custom details option</param>
    /// <param name="customNonDescriptiveText">Audit config main options page</param>
    public void AddDescriptiveAnchorText(string? nonDescriptiveAnchorText, string? customNonDescriptiveText)
    {
        // When both inputs are blank, this returns early and leaves the current
        // NonDescriptiveWords as they are.
        if (string.IsNullOrWhiteSpace(nonDescriptiveAnchorText) && string.IsNullOrWhiteSpace(customNonDescriptiveText))
        {
            return;
        }

        // Matching ignores case, so "Click Here" and "click here" collapse into one entry.
        var hashSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        BuildNonDescriptiveAnchorTextWords(nonDescriptiveAnchorText, hashSet);
        BuildNonDescriptiveAnchorTextWords(customNonDescriptiveText, hashSet);
        // This replaces the whole set rather than adding to it, so words from an earlier call are
        // dropped.
        NonDescriptiveWords = hashSet.ToImmutableHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private static void BuildNonDescriptiveAnchorTextWords(string? nonDescriptiveText, HashSet<string> hashSet)
    {
        if (string.IsNullOrWhiteSpace(nonDescriptiveText))
        {
            return;
        }

        // Each line is one word or phrase, so a phrase containing spaces stays a single entry.
        var splitter = new SpanSplitter.SplitEnumerator(nonDescriptiveText.AsSpan(), SpanSplitter.Separaters.NewLine);
        foreach (var item in splitter)
        {
            hashSet.Add(item.ToString());
        }
    }

    public HtmlLinkLocationSettings HtmlLinkLocationSettings { get; set; }
    
    public bool UseFastHashing  { get; set; } = true;

    /// <summary>
    /// Controls the number of links we parse off the page.
    /// Available to override via control and developer settings.
    /// </summary>
    public int MaxLinksToProcess { get; set; } = 5000;

    public SchemelessUriDetector SchemelessUriDetector { get; set; } = SchemelessUriDetector.Default;

    /// <summary>
    /// Turns a csv or line string of css selectors into a selector
    /// to exclude from our anchor selector like we do for html audits.
    /// </summary>
    /// <param name="cssSelectors"></param>
    /// <param name="logger"></param>
    public static string BuildExcludedLinkSelector(string? cssSelectors, ILogger? logger = null)
    {
        // With no exclusions configured, this falls back to the plain anchor selector with no :not
        // clauses.
        if (string.IsNullOrWhiteSpace(cssSelectors))
        {
            return DefaultAnchorSelector;
        }

        logger ??= Log.Logger.ForContext<HtmlLinkParserOptions>();
        var stringBuilder = ObjectPools.StringBuilderPool.Get();
        try
        {
            // Capacity is a rough upper bound that assumes one :not( ) per input char. For 20
            // input chars: 20 + 15 + 5*20 + 1*20 = 155.
            stringBuilder.EnsureCapacity(cssSelectors!.Length + DefaultAnchorSelector.Length
                + NotAnchorSelectorPrefix.Length * cssSelectors.Length
                + NotAnchorSelectorSuffix.Length * cssSelectors.Length);
            // Selectors are split on new lines only. A comma-separated list stays as one selector
            // inside a single :not( ).
            var splitter = SpanSplitter.Split(cssSelectors.AsSpan(), SpanSplitter.Separaters.NewLine);
            stringBuilder.Append(DefaultAnchorSelector);
       
            foreach (var parsedSelectorSpan in splitter)
            {
                // Blank or whitespace-only lines are skipped, so stray empty lines add no clause.
                var parsedSelector = parsedSelectorSpan.Trim();
                if (parsedSelector.IsEmpty)
                {
                    continue;
                }

                // Each selector becomes ":not(<sel> a)". For example, "nav" gives "a:not(script
                // a):not(nav a)".
                stringBuilder.Append(NotAnchorSelectorPrefix);
                stringBuilder.Append(parsedSelector);
                stringBuilder.Append(" a");
                stringBuilder.Append(NotAnchorSelectorSuffix);
            }

            return stringBuilder.ToString();
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Error building excluded-link CSS selector from {CssSelector}", cssSelectors);
            // On failure this returns an empty string, not DefaultAnchorSelector, so callers get
            // no selector at all.
            return string.Empty;
        }
        finally
        {
            // The builder goes back to the pool on every path. ToString has already copied the
            // text, so the result is not affected.
            ObjectPools.StringBuilderPool.Return(stringBuilder);
        }
    }
}
