/*
 * Turns the six configured area CSS selector strings into parsed selectors paired with a link
 * area, and uses them to decide which page area a link element sits in. The constructor copies the
 * strings from the configuration and parses them once, in a fixed precedence order. Blank strings
 * are skipped, and strings that fail to parse are skipped with a logged warning. TryResolveArea
 * then tests the anchor itself and then its ancestors, returning the first area that matches. When
 * no selector exists or none matches, it returns false with Content as the out value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;
using Dalrotix.HtmlParser.Abstractions.Dom;
using Dalrotix.HtmlParser.Css.Parser;
using Dalrotix.HtmlParser.Dom;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.WebsiteAuditor.Links
{
    public sealed class HtmlLinkLocationSettings
    {
        public string ContentAreaDomSelector { get; }
        public string BreadcrumbsDomSelector { get; }
        public string HeaderDomSelector { get; }
        public string FooterDomSelector { get; }
        public string AsideDomSelector { get; }
        public string NavigationDomSelector { get; }

        /// <summary>
        /// The area CSS selectors, parsed once (ordered by precedence, Content last) and ready for matching.
        /// </summary>
        public IReadOnlyList<(Dalrotix.HtmlParser.Abstractions.Css.Dom.ISelector Selector, LinkLocation Area)> ParsedAreaSelectors { get; }

        /// <summary>
        /// Shared empty list used whenever no selector survives parsing, so HasCustomSelectors then
        /// reports false.
        /// </summary>
        private static readonly IReadOnlyList<(Dalrotix.HtmlParser.Abstractions.Css.Dom.ISelector Selector, LinkLocation Area)> NoAreaSelectors = Array.Empty<(Dalrotix.HtmlParser.Abstractions.Css.Dom.ISelector Selector, LinkLocation Area)>().AsReadOnly();

        /// <summary>
        /// Leaves every selector string null and the list empty, so TryResolveArea returns false
        /// for settings built this way.
        /// </summary>
        internal HtmlLinkLocationSettings()
        {
            ParsedAreaSelectors = NoAreaSelectors;
        }

        public HtmlLinkLocationSettings(IWebsiteAuditorConfiguration configuration, ILogger logger = null)
        {
            // When no logger is passed, falls back to the global Serilog logger tagged with this
            // type.
            logger ??= Log.Logger.ForContext<HtmlLinkLocationSettings>();

            ContentAreaDomSelector = configuration.ContentAreaDomCssSelector;
            BreadcrumbsDomSelector = configuration.BreadcrumbsDomCssSelector;
            HeaderDomSelector = configuration.HeaderDomCssSelector;
            FooterDomSelector = configuration.FooterDomCssSelector;
            AsideDomSelector = configuration.AsideDomCssSelector;
            NavigationDomSelector = configuration.NavigationDomCssSelector;

            // Must run after the string properties are assigned, because ParseSelectors reads
            // them.
            ParsedAreaSelectors = ParseSelectors(logger);
        }

        private IReadOnlyList<(Dalrotix.HtmlParser.Abstractions.Css.Dom.ISelector Selector, LinkLocation Area)> ParseSelectors(ILogger logger)
        {
            var parser = new CssSelectorParser();
            var parsed = new List<(Dalrotix.HtmlParser.Abstractions.Css.Dom.ISelector, LinkLocation)>(6);

            void AddSelector(string cssSelector, LinkLocation area)
            {
                // Null, empty or whitespace-only selectors are dropped silently, without a
                // warning.
                if (string.IsNullOrWhiteSpace(cssSelector)) return;

                Dalrotix.HtmlParser.Abstractions.Css.Dom.ISelector selector;
                try
                {
                    selector = parser.ParseSelector(cssSelector);
                }
                catch (Exception ex)
                {
                    // A throwing parse drops only this area; the areas already added and those
                    // still to come are kept.
                    logger.Warning(ex, "The {Area} area CSS selector {CssSelector} could not be parsed; that area falls back to auto-detection", area, cssSelector);
                    return;
                }

                // The parser can also return null instead of throwing; this case is treated like a
                // parse failure.
                if (selector == null)
                {
                    logger.Warning("The {Area} area CSS selector {CssSelector} is not valid or not supported; that area falls back to auto-detection", area, cssSelector);
                    return;
                }

                parsed.Add((selector, area));
            }

            // Ordered by precedence: named areas, Content last.
            AddSelector(BreadcrumbsDomSelector, LinkLocation.Breadcrumb);
            AddSelector(HeaderDomSelector, LinkLocation.Header);
            AddSelector(FooterDomSelector, LinkLocation.Footer);
            AddSelector(NavigationDomSelector, LinkLocation.Navigation);
            AddSelector(AsideDomSelector, LinkLocation.Aside);
            // Content is added last, so at any single element a named area wins over Content. For
            // example, an element matching both the header and content selectors resolves to
            // Header.
            AddSelector(ContentAreaDomSelector, LinkLocation.Content);

            return parsed.Count == 0 ? NoAreaSelectors : parsed.ToArray().AsReadOnly();
        }

        public bool HasCustomSelectors()
        {
            return ParsedAreaSelectors.Count > 0;
        }

        /// <summary>
        /// Resolves which area a link belongs to from its own element and ancestors.
        /// Selectors are checked in precedence order; Content is the fallback.
        /// </summary>
        public static bool TryResolveArea(IElement anchor, HtmlLinkLocationSettings settings, out LinkLocation area)
        {
            // Content is preset so every false return still hands callers a defined area.
            area = LinkLocation.Content;

            var selectors = settings?.ParsedAreaSelectors;
            if (anchor == null || selectors == null || selectors.Count == 0) return false;

            // The anchor's own match wins over any ancestor's. For example, a link that itself
            // matches the footer selector inside a content container resolves to Footer.
            if (TryMatch(anchor, selectors, out area)) return true;

            // Walk ancestors until something matches.
            foreach (var ancestor in anchor.GetAncestors())
            {
                // Ancestors are tried in the order GetAncestors yields them, and the first element
                // with any matching selector decides the area.
                if (TryMatch(ancestor, selectors, out area)) return true;
            }

            return false;
        }

        private static bool TryMatch(IElement element, IReadOnlyList<(Dalrotix.HtmlParser.Abstractions.Css.Dom.ISelector Selector, LinkLocation Area)> selectors, out LinkLocation area)
        {
            for (var i = 0; i < selectors.Count; i++)
            {
                var (selector, candidate) = selectors[i];
                // The second argument to Match is always passed as null here.
                if (selector.Match(element, null))
                {
                    area = candidate;
                    return true;
                }
            }

            // Content is assigned because an out parameter must be set on every return path.
            area = LinkLocation.Content;
            return false;
        }
    }
}
