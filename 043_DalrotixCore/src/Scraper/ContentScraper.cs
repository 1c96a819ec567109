/*
 * Extracts user-defined pieces of content from a page's HTML. Each piece is described by a
 * ContentScraperSettings item holding a CSS selector, an XPath expression or a regular expression.
 * The constructor records whether any item uses XPath and rewrites XPath patterns that end in an
 * attribute step into a node pattern plus a location. ValidatePatterns checks each pattern's
 * syntax. FindByUrl fetches a page over HTTP or through a Chrome render and passes the HTML to
 * Find. Find runs each enabled item through FindByDom, FindByXPath or FindByRegex, joining
 * multiple matches for one item with "####".
 */
using CsQuery;
using HtmlAgilityPack;
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Common.Extensions;
using Dalrotix.WebsiteAuditor.Contracts.Scraper;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Http;
using Dalrotix.Core.WebsiteAuditor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.XPath;

namespace Dalrotix.Core.Scraper
{
    /// <summary>
    /// Outcome of checking one pattern. It is IsValid true with a null Error, IsValid false with a
    /// message, or false with a null Error for a type the check has no case for.
    /// </summary>
    internal class ContentScraperSettingsValidResult
    {
        public bool IsValid { get; set; }
        public string Error { get; set; }
    }

    internal class ContentScraper
    {
        /// <summary>
        /// The caller's own settings objects. FixXPathPatterns rewrites Pattern, Location and
        /// Attribute on them in place, so the caller sees those changes.
        /// </summary>
        private readonly List<ContentScraperSettings> _customScrapeItems;
        /// <summary>
        /// True when at least one item is XPath. Find parses an HtmlAgilityPack document only in
        /// that case.
        /// </summary>
        private readonly bool _containsXPath;

        public ContentScraper(List<ContentScraperSettings> customScrapeItems)
        {
            _customScrapeItems = customScrapeItems;
            foreach (var customScrapeItem in customScrapeItems.Where(customScrapeItem => customScrapeItem.Type == ContentScraperType.XPath))
            {
                _containsXPath = true;
                break;
            }

            // Runs after _containsXPath is set and changes only XPath items, so the flag stays
            // correct.
            FixXPathPatterns();
        }

        /// <summary>
        /// Returns one result per item in list order, so index i describes item i.
        /// ContentScraperModule reads index 0 for its single item.
        /// </summary>
        public List<ContentScraperSettingsValidResult> ValidatePatterns()
        {
            var results = new List<ContentScraperSettingsValidResult>();
            for (var i = 0; i < _customScrapeItems.Count; i++)
            {
                var item = _customScrapeItems[i];
                var result = new ContentScraperSettingsValidResult();
                results.Add(result);

                switch (item.Type)
                {
                    case ContentScraperType.CSS:
                        // CSS selectors are only checked for being non-empty; their syntax is
                        // first parsed when FindByDom runs.
                        if(item.Pattern.IsNullOrEmpty())
                        {
                            result.Error = "CSS selector pattern is empty";
                        }
                        else
                        {
                            result.IsValid = true;
                        }
                        break;

                    case ContentScraperType.Regex:
                        try
                        {
                            // Matching against an empty string makes Regex parse the pattern. A
                            // malformed pattern throws ArgumentException, and a null pattern
                            // throws ArgumentNullException, which derives from it.
                            Regex.Match(string.Empty, item.Pattern);
                            result.IsValid = true;
                        }
                        catch (ArgumentException)
                        {
                            result.Error = "Regex pattern is not valid";
                        }
                        break;

                    case ContentScraperType.XPath:
                        try
                        {
                            // Compiling checks the syntax only; the expression is not run.
                            XPathExpression.Compile(item.Pattern);
                            result.IsValid = true;
                        }
                        catch (XPathException)
                        {
                            result.Error = "XPath pattern is not valid";
                        }
                        break;
                }
            }

            return results;
        }

        private void FixXPathPatterns()
        {
            for (var i = 0; i < _customScrapeItems.Count; i++)
            {
                try
                {
                    var item = _customScrapeItems[i];
                    if (item.Type != ContentScraperType.XPath)
                    {
                        continue;
                    }

                    if (item.Pattern.Contains("@") && !item.Pattern.Contains("["))
                    {
                        var typeStart = item.Pattern.LastIndexOf("@");
                        var typeLength = item.Pattern.Length - typeStart;

                        if (item.Pattern.EndsWith("@content"))
                        {
                            item.Location = ContentScraperLocation.InnerText;
                            // Taking typeStart - 1 characters also drops the '/' before the '@'.
                            // When '@' is the first character this length is -1, Substring throws,
                            // and the catch below keeps the pattern as it was.
                            item.Pattern = item.Pattern.Substring(0, typeStart - 1);
                        }
                        else
                        {
                            item.Location = ContentScraperLocation.Attribute;
                            item.Attribute = item.Pattern.Substring(typeStart + 1, typeLength - 1);
                            // Replace removes every occurrence of "/@" followed by the attribute
                            // name, not only the last one.
                            item.Pattern = item.Pattern.Replace("/@" + item.Attribute, string.Empty);
                        }
                    }
                }
                catch (Exception)
                {
                    // Exception in catch, keeping original pattern
                }
            }
        }

        /// <summary>
        /// Returns Find's result on success. It returns null when the status is not OK, the page is
        /// empty, or any exception is thrown. userChrome chooses a Chrome render with JavaScript
        /// enabled and renderTimeout applied; otherwise a plain HTTP GET is made.
        /// </summary>
        public List<ContentScraperResult> FindByUrl(Application application, bool userChrome, int renderTimeout, IWebRequesterConfig config, Uri uri)
        {
            var websiteAuditorConfiguration = BuildConfig(application, config, uri);

            if (userChrome)
            {
                try
                {
                    websiteAuditorConfiguration.JavaScriptRendering = true;
                    websiteAuditorConfiguration.ChromeSettings.RenderTimeout = renderTimeout;
                    var chromeSessionResponse = application.ChromeClient.GetResponse(uri, UriSource.Anchor, websiteAuditorConfiguration, null, null, null, null, null, false);
                    if (chromeSessionResponse.HtmlDocument == null || chromeSessionResponse.HtmlDocument.Html.IsNullOrEmpty())
                    {
                        return null;
                    }

                    // The same HTML string feeds both the CsQuery DOM used for CSS items and
                    // Find's own XPath and regex handling.
                    var dom = new CQ(chromeSessionResponse.HtmlDocument.Html);
                    return Find(chromeSessionResponse.HtmlDocument.Html, dom);
                }
                catch
                {
                }
            }
            else
            {
                try
                {
                    var response = HttpRequester.GetString(uri, websiteAuditorConfiguration, null, null, false, false);
                    if (!response.StatusCode.IsOk())
                    {
                        return null;
                    }

                    if (response.Content.IsNullOrEmpty())
                    {
                        return null;
                    }

                    var dom = new CQ(response.Content);
                    return Find(response.Content, dom);
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Combines the application's proxy settings with the request's HTTP authentication, user
        /// agent and accept-language, and turns cookies on. The user agent and accept-language fall
        /// back to application defaults when the request leaves them empty.
        /// </summary>
        private WebsiteAuditorConfiguration BuildConfig(Application application, IWebRequesterConfig config, Uri uri)
        {
            var websiteAuditorConfiguration = new WebsiteAuditorConfiguration();
            websiteAuditorConfiguration.ProxyHost = application.Settings.ProxyHost;
            websiteAuditorConfiguration.ProxyPassword = application.Settings.ProxyPassword;
            websiteAuditorConfiguration.ProxyUsername = application.Settings.ProxyUsername;
            websiteAuditorConfiguration.ProxyPort = application.Settings.ProxyPort;
            websiteAuditorConfiguration.HttpPassword = config.HttpPassword;
            websiteAuditorConfiguration.HttpUsername = config.HttpUsername;
            websiteAuditorConfiguration.IsHttpAuthenticationEnabled = config.IsHttpAuthenticationEnabled;
            websiteAuditorConfiguration.EnableCookies = true;

            websiteAuditorConfiguration.UserAgentString = config.UserAgentString;
            if (websiteAuditorConfiguration.UserAgentString.IsNullOrEmpty())
            {
                // A DefaultUserAgent of "Custom" means the user-entered CustomUserAgent string is
                // used instead.
                websiteAuditorConfiguration.UserAgentString = application.Settings.DefaultUserAgent == "Custom" ? application.Settings.CustomUserAgent : application.Settings.DefaultUserAgent;
            }

            websiteAuditorConfiguration.AcceptLanguage = config.AcceptLanguage;
            if (websiteAuditorConfiguration.AcceptLanguage.IsNullOrEmpty())
            {
                // If both the request value and the default are empty, AcceptLanguage stays empty.
                if (application.Settings.DefaultAcceptLanguage.IsNotNullOrEmpty())
                {
                    websiteAuditorConfiguration.AcceptLanguage = application.Settings.DefaultAcceptLanguage;
                }
            }

            websiteAuditorConfiguration.Init(uri.ToFullUrl());

            return websiteAuditorConfiguration;
        }

        /// <summary>
        /// Returns null for empty HTML or when there are no items. Disabled items and items with an
        /// empty pattern add no entry, and an item that throws adds a null entry. List indices
        /// therefore need not match item indices; ContentScraperResult.Position carries the item's
        /// position instead.
        /// </summary>
        public List<ContentScraperResult> Find(string html, CQ dom)
        {
            if (string.IsNullOrEmpty(html))
            {
                return null;
            }

            if (_customScrapeItems == null || _customScrapeItems.Count == 0)
            {
                return null;
            }

            HtmlNode documentNode = null;
            XPathNavigator navigator = null;
            // The HtmlAgilityPack document is built once per call and shared by all XPath items.
            if (_containsXPath)
            {
                var docForXPath = new HtmlDocument();
                docForXPath.LoadHtml(html);
                documentNode = docForXPath.DocumentNode;
                navigator = docForXPath.CreateNavigator();
            }

            var contentScraperResults = new List<ContentScraperResult>();
            for (var i = 0; i < _customScrapeItems.Count; i++)
            {
                try
                {
                    var customScrapeItem = _customScrapeItems[i];
                    if (customScrapeItem.Type == ContentScraperType.Disabled || string.IsNullOrEmpty(customScrapeItem.Pattern))
                    {
                        continue;
                    }

                    // An item type outside the three handled here keeps this empty string.
                    var result = string.Empty;
                    switch (customScrapeItem.Type)
                    {
                        case ContentScraperType.CSS:
                            result = FindByDom(dom, customScrapeItem);
                            break;

                        case ContentScraperType.XPath:
                            result = FindByXPath(navigator, documentNode, customScrapeItem);
                            break;

                        case ContentScraperType.Regex:
                            result = FindByRegex(html, customScrapeItem);
                            break;
                    }

                    var contentScraperResult = new ContentScraperResult();
                    contentScraperResult.Position = customScrapeItem.Position;
                    result.ConvertWhitespaceToSpaces();
                    // Results longer than 32000 characters are cut to their first 32000.
                    if(result.IsNotNullOrEmpty() && result.Length > 32000)
                    {
                        contentScraperResult.Result = result.Substring(0, 32000);
                    }else
                    {
                        contentScraperResult.Result = result;
                    }
                    contentScraperResults.Add(contentScraperResult);
                }
                catch (Exception)
                {
                    contentScraperResults.Add(null);
                }
            }

            // RemoveAll detaches the parsed nodes once every item has been processed.
            if (_containsXPath && documentNode != null)
            {
                documentNode.RemoveAll();
                documentNode = null;
            }


            return contentScraperResults;
        }

        /// <summary>
        /// Returns every match of the pattern across the whole HTML, joined by "####", or null when
        /// nothing matches; a new Regex is built on each call. TrimEnd removes every trailing '#'.
        /// Matches "a" and "b" give "a####b", and a final match that itself ends in '#' loses those
        /// characters too.
        /// </summary>
        public string FindByRegex(string html, ContentScraperSettings contentScraperSettings)
        {
            // set up regex
            var regex = new Regex(contentScraperSettings.Pattern);

            // find matches
            var matches = regex.Matches(html);
            if (matches.Count == 0)
            {
                return null;
            }

            // Put the results into a string (if multiple)
            var sb = new StringBuilder();
            for (var i = 0; i < matches.Count; i++)
            {
                var match = matches[i];
                sb.Append(match.Value);
                sb.Append("####");
            }

            if (sb.Length == 0)
            {
                return null;
            }

            return sb.ToString().TrimEnd('#');
        }

        /// <summary>
        /// Chooses how to read the expression from its compiled return type. Numbers and strings
        /// are evaluated and converted with ToString, booleans become "Yes" or "No", and errors
        /// give null. Node-sets are selected on documentNode and read according to Location. For
        /// example, count(//a) on a page with 12 links returns "12".
        /// </summary>
        public string FindByXPath(XPathNavigator xPathNavigator, HtmlNode documentNode, ContentScraperSettings contentScraperSettings)
        {
            // Null when Find saw no XPath item and so built no document.
            if (documentNode == null)
            {
                return null;
            }

            var xPath = contentScraperSettings.Pattern;
            var xPathExpression = xPathNavigator.Compile(xPath);
            var xPathResultType = xPathExpression.ReturnType;

            switch(xPathResultType)
            {
                case XPathResultType.Number:
                    return xPathNavigator.Evaluate(xPath).ToString();
                case XPathResultType.String:
                    return xPathNavigator.Evaluate(xPath).ToString();
                case XPathResultType.Boolean:
                    var boolValue = (bool)xPathNavigator.Evaluate(xPath);
                    if (!boolValue)
                    {
                        return "No";
                    }

                    return "Yes";
                case XPathResultType.Error:
                    return null;
                default:
                    // HtmlAgilityPack's SelectNodes returns null, not an empty collection, when
                    // nothing matches.
                    var matched = documentNode.SelectNodes(contentScraperSettings.Pattern);
                    if (matched == null)
                    {
                        return null;
                    }

                    var sb = new StringBuilder();
                    for (var i = 0; i < matched.Count; i++)
                    {
                        var node = matched[i];

                        switch (contentScraperSettings.Location)
                        {
                            case ContentScraperLocation.InnerText:
                                sb.Append(node.InnerText);
                                break;
                            case ContentScraperLocation.Attribute:
                                // A node without the attribute adds nothing but still gets a
                                // separator, so a run of such nodes at the end is removed entirely
                                // by TrimEnd.
                                var attribute = node.Attributes[contentScraperSettings.Attribute];
                                if (attribute != null)
                                {
                                    sb.Append(attribute.Value);
                                }
                                break;
                            // InnerHtml, and any other location, reads the node's inner HTML.
                            default:
                                sb.Append(node.InnerHtml);
                                break;
                        }
                        sb.Append("####");
                    }
                    return sb.ToString().TrimEnd('#');
            }

        }

        /// <summary>
        /// Selects elements through CsQuery with the CSS pattern and joins each element's value
        /// from FindDomElement with "####". When no element matches, the result is an empty string.
        /// </summary>
        public string FindByDom(CQ dom, ContentScraperSettings contentScraperSettings)
        {
            CQ domResult = dom.Select(contentScraperSettings.Pattern);
            if (domResult == null)
            {
                return null;
            }

            var sb = new StringBuilder();
            for (var i = 0; i < domResult.Length; i++)
            {
                var element = domResult[i];
                sb.Append(FindDomElement(contentScraperSettings, element));
                sb.Append("####");
            }

            return sb.ToString().TrimEnd('#');
        }

        /// <summary>
        /// Returns InnerHTML, InnerText or the named attribute according to Location. A missing
        /// attribute or any other location returns null, which StringBuilder.Append adds as
        /// nothing.
        /// </summary>
        private string FindDomElement(ContentScraperSettings contentScraperSettings, IDomObject element)
        {
            switch (contentScraperSettings.Location)
            {
                case ContentScraperLocation.InnerHtml:
                    return element.InnerHTML;
                case ContentScraperLocation.InnerText:
                    return element.InnerText;
                case ContentScraperLocation.Attribute:
                    if (element.HasAttribute(contentScraperSettings.Attribute))
                    {
                        return element.Attributes[contentScraperSettings.Attribute];
                    }

                    break;
            }

            return null;
        }
    }
}
