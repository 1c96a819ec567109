/*
 * Renders crawled HTML documents into one of three text forms and, when a save directory is
 * configured, writes each page to a file under a folder for the site and the crawl. Save and
 * Render choose the form from the configured save type. Each form first prunes the DOM in place
 * through CleanDom, then formats the CSS selector matches, the body or the whole document. The
 * text form walks elements recursively, strips attributes and keeps only a fixed set of tags.
 * BuildLink maps a URL to a link ending in an html file or its own extension, and BuildFilePath
 * turns that link into a path on disk, creating its directory.
 */
using System.IO;
using System.Linq;
using System.Text;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Logging;
using Dalrotix.HtmlParser.Abstractions.Dom;
using Dalrotix.HtmlParser.Dom;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Html;

public class HtmlSaver
{
    /// <summary>
    /// Message template with the Url placeholder. Save and Render pass the same text as a literal,
    /// so the repeated-event check and the warning share one template.
    /// </summary>
    internal const string SaveFailedTemplate = "Failed saving html for {Url}";

    private readonly HtmlSaveConfiguration _htmlSaveConfiguration;

    private readonly Dalrotix.WebsiteAuditor.Contracts.Configuration.IWebsiteAuditorConfiguration _configuration;

    private readonly Serilog.ILogger _logger;

    /// <summary>
    /// Per-crawl output folder ending in a path separator. It stays null when no crawl is passed or
    /// no save directory is configured.
    /// </summary>
    private readonly string _saveDirectory;

    public HtmlSaver(HtmlSaveConfiguration htmlSaveConfiguration, Dalrotix.WebsiteAuditor.Contracts.Configuration.IWebsiteAuditorConfiguration configuration, Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawl websiteAuditCrawl = null, Serilog.ILogger logger = null)
    {
        _htmlSaveConfiguration = htmlSaveConfiguration;
        _configuration = configuration;
        _logger = (logger ?? Log.Logger).ForContext(base.GetType());
        // Without a crawl there is no creation time to name the folder, so the constructor stops
        // here and _saveDirectory stays null.
        if (websiteAuditCrawl == null || _htmlSaveConfiguration.SaveDirectory.IsNullOrEmpty())
        {
            return;
        }

        // Timestamp parts are not zero-padded, so a crawl created at minute 7 ends in "_7" rather
        // than "_07". Two crawls created within the same minute share a folder.
        string text = $"{websiteAuditCrawl.Created.Year}_{websiteAuditCrawl.Created.Month}_{websiteAuditCrawl.Created.Day}_{websiteAuditCrawl.Created.Hour}_{websiteAuditCrawl.Created.Minute}";
        // Windows gets backslashes; every other platform, including macOS and Linux, gets forward slashes.
        if (!System.OperatingSystem.IsWindows())
        {
            _saveDirectory = $"{_htmlSaveConfiguration.SaveDirectory}/{_configuration.Uri.DnsSafeHost.Replace(".", "_")}/{text}/";
        }
        else
        {
            _saveDirectory = $"{_htmlSaveConfiguration.SaveDirectory}\\{_configuration.Uri.DnsSafeHost.Replace(".", "_")}\\{text}\\";
        }
    }

    public string Save(Dalrotix.HtmlParser.Abstractions.IQueryableHtmlDocument dom, System.Uri uri)
    {
        // Saving is off when no directory is configured. The null result then means nothing was
        // rendered or written.
        if (_htmlSaveConfiguration.SaveDirectory.IsNullOrEmpty())
        {
            return null;
        }

        string text = null;
        try
        {
            switch (_htmlSaveConfiguration.SaveType)
            {
                case HtmlSaveType.Body:
                    // Each renderer prunes the passed document in place through CleanDom, so the
                    // caller's DOM is changed by saving.
                    text = RenderBody(dom, uri, true);
                    break;
                case HtmlSaveType.Text:
                    text = RenderTextElements(dom, uri, true);
                    break;
                default:
                    text = RenderHtml(dom, uri, true);
                    break;
            }

            using StreamWriter streamWriter = new StreamWriter(BuildFilePath(_saveDirectory, uri));
            // BuildFilePath creates a missing target directory. StreamWriter replaces an existing
            // file, so two URLs that map to the same link end up in one file.
            streamWriter.Write(text);
            streamWriter.Close();
        }
        catch (System.Exception exception)
        {
            // RepeatedEventLog decides from the template and exception whether this failure is
            // logged again; with no auditor configuration the None instance decides.
            if ((_configuration == null ? RepeatedEventLog.None : RepeatedEventLog.For(_configuration)).ShouldLog(_logger, "Failed saving html for {Url}", exception))
            {
                _logger.Warning(exception, "Failed saving html for {Url}", uri.AbsoluteUri);
            }
        }

        // Text is assigned before the write, so a failed write still returns the rendered text,
        // while a failed render returns null.
        return text;
    }

    public string Render(Dalrotix.HtmlParser.Abstractions.IQueryableHtmlDocument dom, System.Uri uri)
    {
        // Picks the same form as Save but writes nothing.
        string result = null;
        try
        {
            switch (_htmlSaveConfiguration.SaveType)
            {
                case HtmlSaveType.Body:
                    result = RenderBody(dom, uri);
                    break;
                case HtmlSaveType.Text:
                    result = RenderTextElements(dom, uri);
                    break;
                default:
                    result = RenderHtml(dom, uri);
                    break;
            }
        }
        catch (System.Exception exception)
        {
            // Unlike Save, every failure is logged here with no repeat check, and the method then
            // returns null.
            _logger.Warning(exception, "Failed saving html for {Url}", uri.AbsoluteUri);
        }

        return result;
    }

    public string RenderHtml(Dalrotix.HtmlParser.Abstractions.IQueryableHtmlDocument dom, System.Uri uri, bool updateUrlPaths = false)
    {
        CleanDom(dom, uri, updateUrlPaths);
        // A configured selector replaces the whole document with the formatted matches of that
        // selector.
        if (_htmlSaveConfiguration.CssSelector.IsNotNullOrEmpty())
        {
            return HtmlFormatter.FormatFragment(dom.QuerySelectorAll(_htmlSaveConfiguration.CssSelector));
        }

        return HtmlFormatter.Format(dom);
    }

    public string RenderBody(Dalrotix.HtmlParser.Abstractions.IQueryableHtmlDocument dom, System.Uri uri, bool updateUrlPaths = false)
    {
        CleanDom(dom, uri, updateUrlPaths);
        if (_htmlSaveConfiguration.CssSelector.IsNotNullOrEmpty())
        {
            return HtmlFormatter.FormatFragment(dom.QuerySelectorAll(_htmlSaveConfiguration.CssSelector));
        }

        // Without a selector, only the matches of "body" are formatted as a fragment.
        return HtmlFormatter.FormatFragment(dom.QuerySelectorAll("body"));
    }

    public string RenderTextElements(Dalrotix.HtmlParser.Abstractions.IQueryableHtmlDocument dom, System.Uri uri, bool updateUrlPaths = false)
    {
        CleanDom(dom, uri, updateUrlPaths);
        if (_htmlSaveConfiguration.CssSelector.IsNotNullOrEmpty())
        {
            // BuildHtml produces the reduced markup described at RenderDomObject.
            return BuildHtml(dom.QuerySelectorAll(_htmlSaveConfiguration.CssSelector));
        }

        return BuildHtml(dom.QuerySelectorAll("body"));
    }

    private void CleanDom(Dalrotix.HtmlParser.Abstractions.IQueryableHtmlDocument dom, System.Uri uri, bool updateUrlPaths = false)
    {
        if (_htmlSaveConfiguration.NotCssSelectors.IsNotNullOrEmpty())
        {
            // Each comma-separated piece is queried and removed on its own, and empty pieces are
            // dropped. For example, "nav,footer,,.ad" removes the matches of three selectors.
            string[] array = _htmlSaveConfiguration.NotCssSelectors.Split(',', System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string selectors in array)
            {
                dom.QuerySelectorAll(selectors).RemoveAllFromParents();
            }
        }

        // Iframes are stripped unless the Chrome settings enable them.
        if (!_configuration.ChromeSettings.EnableIframes)
        {
            dom.QuerySelectorAll("iframe").RemoveAllFromParents();
        }
    }

    private string BuildHtml(Dalrotix.HtmlParser.Abstractions.Dom.IHtmlCollection<Dalrotix.HtmlParser.Abstractions.Dom.IElement> dom)
    {
        StringBuilder stringBuilder = new StringBuilder();
        BuildHtml(stringBuilder, dom);
        return stringBuilder.ToString();
    }

    private void BuildHtml(StringBuilder html, Dalrotix.HtmlParser.Abstractions.Dom.IHtmlCollection<Dalrotix.HtmlParser.Abstractions.Dom.IElement> dom)
    {
        // Top-level matches are rendered in document order into one shared builder.
        foreach (IElement item in dom)
        {
            RenderDomObject(html, item);
        }
    }

    /// <summary>
    /// Elements with child elements are rendered recursively inside the tag; other elements keep only
    /// their trimmed text.
    /// </summary>
    private void RenderChildren(StringBuilder html, Dalrotix.HtmlParser.Abstractions.Dom.IElement element, string nodeName)
    {
        // For example, <ul><li>One </li></ul> gives "<ul>\n", then "<li>One</li>\n" for the
        // childless li, then "</ul>\n".
        if (element.Children.Any())
        {
            html.Append($"<{nodeName}>\n");
            BuildHtml(html, element);
            html.Append($"</{nodeName}>\n");
        }
        else
        {
            html.Append($"<{nodeName}>{element.TextContent.TrimEnd()}</{nodeName}>\n");
        }
    }

    private static void RemoveAttributes(Dalrotix.HtmlParser.Abstractions.Dom.IElement element)
    {
        if (element.Attributes == null)
        {
            return;
        }

        // Names are gathered first and removed afterwards, so the attribute collection is not
        // changed while it is being enumerated.
        System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
        foreach (var attribute in element.Attributes)
        {
            // Only the listed attribute names survive. Every other attribute is queued for
            // removal.
            switch (attribute.Item1.ToString())
            {
                default:
                    list.Add(attribute.Item1.ToString());
                    break;
                case "id":
                case "src":
                case "alt":
                case "href":
                case "data-href":
                case "data-src":
                case "src-set":
                case "srcset":
                case "title":
                    break;
            }
        }

        foreach (string item in list)
        {
            element.RemoveAttribute(item);
        }
    }

    private void RenderDomObject(StringBuilder html, Dalrotix.HtmlParser.Abstractions.Dom.IElement element)
    {
        // Attributes are stripped only from this element. Elements copied whole through OuterHtml
        // keep their descendants' attributes.
        RemoveAttributes(element);
        switch (element.NodeName)
        {
            case "#text":
                html.Append(element.NodeValue.TrimEnd());
                break;
            case "a":
                // Links are copied as markup with their kept attributes and their full inner
                // content.
                html.Append(element.OuterHtml.TrimEnd());
                html.Append('\n');
                break;
            case "li":
                RenderChildren(html, element, "li");
                break;
            case "strong":
                RenderChildren(html, element, "strong");
                break;
            case "b":
                RenderChildren(html, element, "b");
                break;
            case "i":
                RenderChildren(html, element, "i");
                break;
            case "em":
                RenderChildren(html, element, "em");
                break;
            case "span":
                RenderChildren(html, element, "span");
                break;
            case "font":
                RenderChildren(html, element, "font");
                break;
            case "p":
                RenderChildren(html, element, "p");
                break;
            case "ul":
                RenderChildren(html, element, "ul");
                break;
            case "ol":
                RenderChildren(html, element, "ol");
                break;
            case "h1":
                // Headings keep only their trimmed text, so any markup inside them is flattened.
                html.Append($"<h1>{element.TextContent.TrimEnd()}</h1>");
                html.Append('\n');
                break;
            case "h2":
                html.Append($"<h2>{element.TextContent.TrimEnd()}</h2>");
                html.Append('\n');
                break;
            case "h3":
                html.Append($"<h3>{element.TextContent.TrimEnd()}</h3>");
                html.Append('\n');
                break;
            case "h4":
                html.Append($"<h4>{element.TextContent.TrimEnd()}</h4>");
                html.Append('\n');
                break;
            case "h5":
                html.Append($"<h5>{element.TextContent.TrimEnd()}</h5>");
                html.Append('\n');
                break;
            case "h6":
                html.Append($"<h6>{element.TextContent.TrimEnd()}</h6>");
                html.Append('\n');
                break;
            case "table":
            case "address":
                // Tables and address blocks lose every attribute, even those RemoveAttributes
                // kept. ToList takes a copy first, so removing attributes does not alter the
                // collection being enumerated.
                if (element.Attributes != null)
                {
                    foreach (var attribute in element.Attributes.ToList())
                    {
                        element.RemoveAttribute(attribute.Item1.ToString());
                    }
                }

                html.Append(element.OuterHtml.TrimEnd());
                html.Append('\n');
                break;
            case "video":
            case "audio":
            case "picture":
            case "img":
            case "svg":
                // Media and svg elements are copied as markup with their children unchanged.
                html.Append(element.OuterHtml.TrimEnd());
                html.Append('\n');
                break;
            case "frame":
            case "form":
            case "html":
            case "head":
            case "frameset":
                // These elements are dropped together with all their content.
                break;
            default:
                // Any other element, such as div or section, is unwrapped: its own tag is omitted
                // and only its children are rendered.
                BuildHtml(html, element);
                break;
        }
    }

    private void BuildHtml(StringBuilder html, Dalrotix.HtmlParser.Abstractions.Dom.IElement element)
    {
        foreach (IElement child in element.Children)
        {
            RenderDomObject(html, child);
        }
    }

    /// <summary>
    /// Updates the src and href paths of all elements in the given HTML document
    /// to use local directory paths for saving to disk.
    /// </summary>
    /// <param name="dom">The HTML document containing elements to update.</param>
    public void UpdateSrcAndHrefPathsWhenSavingToDisk(Dalrotix.HtmlParser.Abstractions.IQueryableHtmlDocument dom, System.Uri uri)
    {
        // Each element with href or src is visited once, and href is handled before src.
        foreach (IElement item in dom.QuerySelectorAll("*[href], *[src]"))
        {
            string attribute = item.GetAttribute("href");
            if (attribute.IsNotNullOrEmpty())
            {
                if (!attribute.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase) && !attribute.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase))
                {
                    System.Uri uri2 = new System.Uri(uri, attribute);
                    item.SetAttribute("href", BuildLink(uri2));
                }
                else
                {
                    System.Uri uri3 = new System.Uri(attribute);
                    // An absolute href to another authority is left as is, and the continue also
                    // skips this element's src.
                    if (!string.Equals(uri3.Authority, uri.Authority, System.StringComparison.Ordinal))
                    {
                        continue;
                    }

                    item.SetAttribute("href", BuildLink(uri3));
                }
            }

            string attribute2 = item.GetAttribute("src");
            if (!string.IsNullOrEmpty(attribute2))
            {
                if (!attribute2.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase) && !attribute2.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase))
                {
                    System.Uri uri4 = new System.Uri(uri, attribute2);
                    item.SetAttribute("src", BuildLink(uri4));
                    // This continue only ends the current iteration, since the src step is the
                    // last one.
                    continue;
                }

                System.Uri uri5 = new System.Uri(attribute2);
                // An absolute src pointing to another authority is left untouched.
                if (string.Equals(uri5.Authority, uri.Authority, System.StringComparison.Ordinal))
                {
                    item.SetAttribute("src", BuildLink(uri5));
                }
            }
        }
    }

    public string BuildLink(System.Uri uri)
    {
        // Links whose scheme does not begin with "http", such as mailto or data, are returned
        // unchanged.
        if (!uri.Scheme.StartsWith("http", System.StringComparison.OrdinalIgnoreCase))
        {
            return uri.AbsoluteUri;
        }

        System.Collections.Generic.List<string> list = uri.Segments.ToList();
        string text = list.LastOrDefault();
        string text2 = string.Empty;
        if (uri.Query.IsNotNullOrEmpty())
        {
            using System.Security.Cryptography.MD5 mD = System.Security.Cryptography.MD5.Create();
            // The query, including its leading "?", is hashed with MD5 over its UTF-8 bytes. The
            // result is 32 lowercase hex characters, prefixed with a dot.
            text2 = "." + string.Join(string.Empty, from b in mD.ComputeHash(System.Text.Encoding.UTF8.GetBytes(uri.Query))
                                                     select b.ToString("x2"));
        }

        if (string.Equals(uri.AbsolutePath, "/", System.StringComparison.Ordinal))
        {
            list[uri.Segments.Length - 1] = "index" + text2 + ".html";
        }
        else if (text != null && text.IndexOf('.') > -1)
        {
            // A last segment containing a dot is treated as a file name. Without a query it is
            // kept unchanged.
            if (uri.Query.IsNotNullOrEmpty())
            {
                // For a segment with an extension the hash goes before the last dot, e.g. "a.b.css" with
                // a query gives "a.b.<hash>.css".
                list[uri.Segments.Length - 1] = text.Insert(text.LastIndexOf('.'), text2);
            }
        }
        else if (_htmlSaveConfiguration.AddIndexFile)
        {
            // With AddIndexFile on, /blog/post becomes blog/post/index.html and /blog/ becomes
            // blog/index.html.
            if (text != null && !text.EndsWith('/'))
            {
                list.Add("/index" + text2 + ".html");
            }
            else
            {
                list.Add("index" + text2 + ".html");
            }
        }
        else if (!_htmlSaveConfiguration.AddIndexFile && text != null)
        {
            // With AddIndexFile off, the last segment becomes an html file: /blog/post becomes
            // blog/post.html and /blog/ becomes blog.html.
            list[uri.Segments.Length - 1] = text.TrimEnd('/') + text2 + ".html";
        }

        // The link uses the host without the port, drops any fragment, and keeps the query only as
        // the hash. TrimStart removes the leading slash that the first "/" segment adds.
        return $"{uri.Scheme}://{uri.Host}/{string.Join(string.Empty, list).TrimStart('/')}";
    }

    public string BuildFilePath(string rootDirectory, System.Uri uri, bool createDirectory = true)
    {
        // The URL is first passed through BuildLink, so file names follow the same rules as
        // rewritten links.
        System.Uri text = new System.Uri(BuildLink(uri));
        string subPath = System.IO.Path.Combine((from s in text.Segments
                                                 select s.Trim('/')).ToArray());
        string text2 = System.IO.Path.Combine(rootDirectory, subPath);
        string directoryName = System.IO.Path.GetDirectoryName(text2);
        // With createDirectory false, only the path is computed and nothing is created on disk.
        if (createDirectory && !System.IO.Directory.Exists(directoryName))
        {
            Dalrotix.Common.IO.DirectoryManager.CreateDirectory(directoryName);
        }

        return text2;
    }
}
