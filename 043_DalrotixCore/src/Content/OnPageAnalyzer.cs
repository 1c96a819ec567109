/*
 * Pulls on-page SEO facts out of a crawled page's rendered DOM and writes them onto the
 * UrlResource passed in. AnalyzeBasic records title, meta description and the first base href.
 * Analyze records the same and adds more: it scans the raw head markup for tags outside an allowed
 * set, and compares rendered and response titles and descriptions to classify render changes. It
 * also validates base tags, counts images lacking dimensions or alt text, collects analytics IDs
 * from scripts and detects pagination. Both methods return without writing anything when the token
 * is cancelled or the rendered DOM is empty. In Analyze, an invalid head replaces the working head
 * with a fragment that the later base and link-pagination lookups read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using CsQuery;
using CsQuery.HtmlParser;
using CsQuery.Implementation;
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.UrlResources;

namespace Dalrotix.Core.Content
{
    /// <summary>
    /// Keeps no per-page state, only the configuration and token given at construction, so every
    /// result of a call lands on the UrlResource argument.
    /// </summary>
    internal class OnPageAnalyzer
    {
        /// <summary>
        /// Captures an opening head tag through the nearest closing head tag; each later "&lt;"
        /// must not begin "&lt;/head", and the \b keeps "&lt;header&gt;" from matching. Match
        /// returns only the first such block, or an empty value when none exists.
        /// </summary>
        private static readonly Regex HeadRegex = new Regex(@"<\s*head\b[^<]*(?:(?!<\/head\s*>)<[^<]*)*<\s*\/\s*head\s*>", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// The match includes the "UA-" prefix, for example "UA-12345-1" taken from a longer script
        /// text.
        /// </summary>
        private static readonly Regex GoogleAnalyticsCode = new Regex(@"(UA-[0-9]+-[0-9]+)");

        /// <summary>
        /// The matched value keeps the "GTM-" prefix followed by any run of word characters.
        /// </summary>
        private static readonly Regex GoogleTagManagerCode = new Regex(@"GTM-(\w*)");

        /// <summary>
        /// Lazily spans lines through (?:.|\n) and only matches a bare "&lt;noscript&gt;" opening
        /// tag with no attributes; IgnoreCase lets it match the uppercased head text.
        /// </summary>
        private static readonly Regex NoScriptRegex = new Regex(@"<noscript>(?:.|\n)*?<\/noscript>", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// This pattern and the two below remove paired tags lazily, up to the first matching
        /// closing tag.
        /// </summary>
        private static readonly Regex IframeRegex = new Regex(@"(<iframe[^>]*>[\s\S]*?<\/iframe>)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private static readonly Regex DivRegex = new Regex(@"(<div[^>]*>[\s\S]*?<\/div>)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private static readonly Regex ImgRegex = new Regex(@"(<img[^>]*>[\s\S]*?<\/img>)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Removes the script blocks it matches from the head text, so tag-like text inside script
        /// code is not read as a head element.
        /// </summary>
        private static readonly Regex ScriptRegex = new Regex(@"<script(?![^>]*?\ssrc=(['""])[^>]*?\2)[^>]*>([\s\S]*?)<\/script>", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Same unrolled form as HeadRegex, applied to style blocks so CSS text is not scanned for
        /// tags.
        /// </summary>
        private static readonly Regex StyleReplace = new Regex(@"<\s*style\b[^<]*(?:(?!<\/style\s*>)<[^<]*)*<\s*\/\s*style\s*>", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Matches "&lt;" plus letters plus a whitespace, pipe or "&gt;" character, for example
        /// "&lt;META " or "&lt;TITLE&gt;". Closing tags and comments don't match because the
        /// character after "&lt;" must be a letter.
        /// </summary>
        private static readonly Regex InvalidHeadElementRegex = new Regex(@"(<[A-Z]+[\s|>])", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Needs a space after "svg", so a bare "&lt;svg&gt;" with no attributes is not removed.
        /// </summary>
        private static readonly Regex SvgRegex = new Regex(@"<\s*svg [^<]*(?:(?!<\/svg\s*>)<[^<]*)*<\s*\/\s*svg\s*>", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Checked only on entry to each public method; a cancellation raised mid-analysis does not
        /// stop that call.
        /// </summary>
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Only ResourceAnalysis is read, to gate ImageCount.
        /// </summary>
        private readonly IWebsiteAuditorConfiguration _configuration;

        public OnPageAnalyzer(IWebsiteAuditorConfiguration configuration, CancellationToken cancellationToken)
        {
            _configuration = configuration;
            _cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Lighter pass than Analyze: no head validation, no render status, and the base href is
        /// stored without any format check. TitleCount is assigned whenever a head exists, so a
        /// page without a title gets 0 here.
        /// </summary>
        public void AnalyzeBasic(CrawledPage crawledPage, UrlResource urlResource)
        {
            if (_cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // An empty rendered DOM leaves every field of urlResource untouched.
            if (crawledPage.RenderedDom == null || crawledPage.RenderedDom.Length == 0)
            {
                return;
            }

            // Note this is the RENDERED DOM and not the response... 
            CQ dom = crawledPage.RenderedDom;
            CQ responseDom = crawledPage.ResponseDom;


            // Everything in the block below needs a head; the base lookup after it runs on this
            // selection either way.
            CQ head = dom.Select("head:first");

            if (head?.Length > 0)
            {
                string title = dom.Title();
                urlResource.TitleCount = dom.Select("head title")?.Length ?? 0;

                if (!string.IsNullOrEmpty(title))
                {
                    urlResource.Title = HttpUtility.HtmlDecode(title);
                }

                if (urlResource.TitleCount > 1)
                {
                    // The second title is taken as inner text with whitespace collapsed and
                    // trimmed before decoding, while the first comes from dom.Title().
                    var secondTitle = dom.Select("head title")[1]?.InnerText.ConvertWhitespaceToSpaces().Trim();
                    urlResource.TitleSecond = HttpUtility.HtmlDecode(secondTitle);
                }

                urlResource.TitleLength = urlResource.Title?.Length ?? 0;
                // When no title was set, length and hash both fall back to 0.
                urlResource.TitleHash = urlResource.Title?.GetInt64HashCode() ?? 0;
                urlResource.TitleFoundMoreThanOnce = urlResource.TitleCount > 1;


                // ResponseTitle is set only when the original response has a head title with
                // non-empty text; otherwise it keeps its previous value.
                if ((responseDom.Select(@"head title")?.Length ?? 0) > 0)
                {
                    string title2 = responseDom.Title();
                    if (title2.IsNotNullOrEmpty())
                    {
                        urlResource.ResponseTitle = HttpUtility.HtmlDecode(title2);
                    }
                }

                string metaDescription = dom.Meta("description");
                if (!string.IsNullOrEmpty(metaDescription))
                {
                    urlResource.MetaDescription = HttpUtility.HtmlDecode(metaDescription);
                    // The count is assigned only when a description was found, so an empty
                    // description leaves MetaDescriptionCount as it was.
                    urlResource.MetaDescriptionCount = dom.Select(@"head meta[name='description']")?.Length ?? 0;
                }

                urlResource.MetaDescriptionLength = urlResource.MetaDescription?.Length ?? 0;
                urlResource.MetaDescriptionHash = urlResource.MetaDescription?.GetInt64HashCode() ?? 0;
                urlResource.MetaDescriptionFoundMoreThanOnce = urlResource.MetaDescriptionCount > 1;

                if ((responseDom.Select(@"head meta[name='description']")?.Length ?? 0) > 0)
                {
                    string metaDescription2 = responseDom.Meta("description");
                    if (metaDescription2.IsNotNullOrEmpty())
                    {
                        urlResource.ResponeMetaDescription = HttpUtility.HtmlDecode(metaDescription2);
                    }
                }
            }

            //Parse base url
            CQ baseList = head.Select("base");
            if (baseList != null && baseList.Length > 0)
            {
                // Only the first base tag's href is copied.
                string baseUrl = baseList[0].Attributes["href"];
                urlResource.BaseUrl = baseUrl;
            }
        }

        /// <summary>
        /// Full pass. Head validation runs first because its outcome can swap the head used by the
        /// base and link-pagination checks. Title and description still read the whole rendered
        /// DOM.
        /// </summary>
        public void Analyze(CrawledPage crawledPage, UrlResource urlResource)
        {
            if (_cancellationToken.IsCancellationRequested)
            {
                return;
            }

            if (crawledPage.RenderedDom == null || crawledPage.RenderedDom.Length == 0)
            {
                return;
            }

            // Note this is the RENDERED DOM and not the response... 
            var dom = crawledPage.RenderedDom;
            var responseDom = crawledPage.ResponseDom;

            var head = dom.Select("head:first");

            if (head?.Length > 0)
            {
                var invalidHeadElements = new List<string>();
                string headHtml;
                // Raw markup is scanned instead of the parsed head, so tags are judged where the
                // source put them. Rendered HTML is used when present, otherwise the response
                // HTML.
                if (!string.IsNullOrWhiteSpace(crawledPage.Content?.HtmlDocument?.RenderedHtml))
                {
                    headHtml = HeadRegex.Match(crawledPage.Content.HtmlDocument.RenderedHtml).Value;
                }
                else
                {
                    headHtml = HeadRegex.Match(crawledPage.Content.HtmlDocument.ResponseHtml).Value;
                }

                // Counts IMG tags seen in the head; noscript images found later are subtracted
                // before deciding whether images make the head invalid.
                int validImgTagCount = 0;

                // Scripts and styles go first so their contents can't produce tag matches.
                // cleanedHeadHtml keeps the original case for rebuilding the head, and the
                // uppercased copy is used for matching.
                headHtml = ScriptRegex.Replace(headHtml, string.Empty);
                var cleanedHeadHtml = StyleReplace.Replace(headHtml, string.Empty);
                headHtml = cleanedHeadHtml.ToUpper();

                var invalidHeadNodes = InvalidHeadElementRegex.Matches(headHtml);
                if (invalidHeadNodes.Count > 0)
                {
                    for (var i = 0; i < invalidHeadNodes.Count; i++)
                    {
                        var invalidElement = invalidHeadNodes[i];

                        if (string.IsNullOrWhiteSpace(invalidElement.Value))
                        {
                            continue;
                        }

                        // Strips the brackets and trims, so "<META " becomes "META" and "<TITLE>"
                        // becomes "TITLE".
                        var convertedInvalidElement = invalidElement.Value?.Replace("<", string.Empty)?.Replace(">", string.Empty)?.Trim()?.ToUpper();

                        switch (convertedInvalidElement)
                        {
                            // IMG is not judged here; the noscript check below decides whether it
                            // counts against the head.
                            case "IMG":
                                validImgTagCount++;
                                continue;

                            // Allowed head elements are skipped without effect.
                            case "":
                            case "HEAD":
                            case "TITLE":
                            case "BASE":
                            case "LINK":
                            case "META":
                            case "SCRIPT":
                            case "STYLE":
                            case "TEMPLATE":
                                continue;

                            // NOSCRIPT is allowed, but its presence is recorded.
                            case "NOSCRIPT":
                                urlResource.HeadElementContainsNoScript = true;
                                continue;

                            default:
                                // Each other tag name is kept once, in the order first seen, for
                                // the joined list written later.
                                if (!invalidHeadElements.Contains(convertedInvalidElement))
                                {
                                    invalidHeadElements.Add(convertedInvalidElement);
                                }

                                urlResource.ContainsInvalidHeadElements = true;
                                continue;
                        }
                    }
                }

                var headNoScriptMatches = NoScriptRegex.Matches(headHtml);
                if (headNoScriptMatches.Count > 0)
                {
                    urlResource.HeadElementContainsNoScript = true;

                    for (var i = 0; i < headNoScriptMatches.Count; i++)
                    {
                        var headNoscriptElement = headNoScriptMatches[i];

                        // For a noscript holding "<IMG SRC=x>", this test passes and the next one
                        // passes too, so the count drops by 2 before the break.
                        if ((headNoscriptElement.Value.IndexOf("img ", StringComparison.OrdinalIgnoreCase) > -1 &&
                             headNoscriptElement.Value.IndexOf(" src=", StringComparison.OrdinalIgnoreCase) > -1) ||
                            (headNoscriptElement.Value.IndexOf("img ", StringComparison.OrdinalIgnoreCase) > -1 &&
                             headNoscriptElement.Value.IndexOf(" alt=", StringComparison.OrdinalIgnoreCase) > -1))
                        {
                            validImgTagCount--;
                            urlResource.HeadElementContainsNoScriptWithImage = true;
                        }

                        // The break stops the scan after the first noscript containing "<img ", so
                        // later noscript blocks are not examined.
                        if (headNoscriptElement.Value.IndexOf("<img ", StringComparison.OrdinalIgnoreCase) > -1)
                        {
                            validImgTagCount--;
                            urlResource.HeadElementContainsNoScriptWithImage = true;
                            break;
                        }
                    }
                }

                // Worked example: a head with "<IMG SRC=a>" outside and "<NOSCRIPT><IMG
                // SRC=b></NOSCRIPT>" counts 2, then drops by 2 to 0, so IMG is not flagged. IMG is
                // appended last to the list.
                if (validImgTagCount > 0 && !invalidHeadElements.Contains("IMG"))
                {
                    urlResource.ContainsInvalidHeadElements = true;
                    invalidHeadElements.Add("IMG");
                }

                // When the head is invalid, the working head is rebuilt from the cleaned markup.
                // This only changes the base tag and canonical pagination lookups that follow.
                if (urlResource.ContainsInvalidHeadElements == true)
                {
                    // For example "DIV,IFRAME,IMG". The rebuild starts from the case-preserved
                    // cleaned markup, not the uppercased copy.
                    urlResource.InvalidHeadElements = string.Join(",", invalidHeadElements);
                    headHtml = RemoveInvalidHeadElements(cleanedHeadHtml);
                    if (headHtml.IsNotNullOrEmpty())
                    {
                        // If removal leaves nothing, head stays as the DOM selection.
                        head = CQ.CreateFragment(headHtml);
                    }
                }

                // Unlike AnalyzeBasic, TitleCount is assigned only when a title exists; an empty
                // title leaves it at its prior value.
                string title = dom.Title();
                if (!string.IsNullOrEmpty(title))
                {
                    urlResource.Title = HttpUtility.HtmlDecode(title);
                    urlResource.TitleCount = dom.Select("head title")?.Length ?? 0;
                    if (urlResource.TitleCount == 0)
                    {
                        // This might happen due to invalid head
                        urlResource.TitleCount = 1;
                    }
                }

                if (urlResource.TitleCount > 1)
                {
                    // Same second-title extraction as in AnalyzeBasic.
                    var secondTitle = dom.Select("head title")[1]?.InnerText.ConvertWhitespaceToSpaces().Trim();
                    urlResource.TitleSecond = HttpUtility.HtmlDecode(secondTitle);
                }

                urlResource.TitleLength = urlResource.Title?.Length ?? 0;
                urlResource.TitleHash = urlResource.Title?.GetInt64HashCode() ?? 0;

                urlResource.TitleFoundMoreThanOnce = urlResource.TitleCount > 1;

                // Kept in a variable because the Duplicated test below compares against it.
                var titlesResponse = responseDom.Select("head title")?.Length ?? 0;

                if (titlesResponse > 0)
                {
                    var title2 = responseDom.Title();
                    if (title2.IsNotNullOrEmpty())
                    {
                        urlResource.ResponseTitle = HttpUtility.HtmlDecode(title2);
                    }
                }

                // Checks run in order and the first hit wins. Example: the response has one title
                // "A" and the rendered page has two titles starting with "A", so 2 > 1 gives
                // Duplicated even though the text matches. When both titles are empty, the result
                // is NoChange.
                if (urlResource.ResponseTitle.IsNullOrEmpty() && urlResource.Title.IsNotNullOrEmpty())
                {
                    urlResource.TitleRenderStatus = RenderedStatus.Created;
                }
                else if (urlResource.Title.IsNullOrEmpty() && urlResource.ResponseTitle.IsNotNullOrEmpty())
                {
                    urlResource.TitleRenderStatus = RenderedStatus.Deleted;
                }
                else if (titlesResponse > 0 && urlResource.TitleCount > titlesResponse)
                {
                    urlResource.TitleRenderStatus = RenderedStatus.Duplicated;
                }
                else
                {
                    // Equals is ordinal and case-sensitive, so "Home" against "home" yields
                    // Modified.
                    if (urlResource.ResponseTitle.IsNotNullOrEmpty() && urlResource.Title.IsNotNullOrEmpty() && !urlResource.ResponseTitle.Equals(urlResource.Title))
                    {
                        urlResource.TitleRenderStatus = RenderedStatus.Modified;
                    }
                    else
                    {
                        urlResource.TitleRenderStatus = RenderedStatus.NoChange;
                    }
                }

                var metaDescription = dom.Meta("description");
                if (!string.IsNullOrEmpty(metaDescription))
                {
                    urlResource.MetaDescription = HttpUtility.HtmlDecode(metaDescription);
                    urlResource.MetaDescriptionCount = dom.Select(@"head meta[name='description']")?.Length ?? 0;
                    // Mirrors the title fallback: a description found without a matching head meta
                    // tag still counts as one.
                    if (urlResource.MetaDescriptionCount == 0)
                    {
                        // This might happen due to invalid head
                        urlResource.MetaDescriptionCount = 1;
                    }
                }

                urlResource.MetaDescriptionLength = urlResource.MetaDescription?.Length ?? 0;
                urlResource.MetaDescriptionHash = urlResource.MetaDescription?.GetInt64HashCode() ?? 0;
                urlResource.MetaDescriptionFoundMoreThanOnce = urlResource.MetaDescriptionCount > 1;

                // Kept for the Duplicated comparison in the status chain below.
                var metaDescriptionsResponseCount = responseDom.Select(@"head meta[name='description']")?.Length ?? 0;
                if (metaDescriptionsResponseCount > 0)
                {
                    string metaDescription2 = responseDom.Meta("description");
                    if (metaDescription2.IsNotNullOrEmpty())
                    {
                        urlResource.ResponeMetaDescription = HttpUtility.HtmlDecode(metaDescription2);
                    }
                }

                // Same ordered classification as the title: Created, Deleted, Duplicated,
                // Modified, then NoChange.
                if (urlResource.ResponeMetaDescription.IsNullOrEmpty() && urlResource.MetaDescription.IsNotNullOrEmpty())
                {
                    urlResource.MetaDescriptionRenderedStatus = RenderedStatus.Created;
                }
                else if (urlResource.MetaDescription.IsNullOrEmpty() && urlResource.ResponeMetaDescription.IsNotNullOrEmpty())
                {
                    urlResource.MetaDescriptionRenderedStatus = RenderedStatus.Deleted;
                }
                else if (metaDescriptionsResponseCount > 0 && urlResource.MetaDescriptionCount > metaDescriptionsResponseCount)
                {
                    urlResource.MetaDescriptionRenderedStatus = RenderedStatus.Duplicated;
                }
                else
                {
                    if (urlResource.ResponeMetaDescription.IsNotNullOrEmpty() && urlResource.MetaDescription.IsNotNullOrEmpty() && !urlResource.ResponeMetaDescription.Equals(urlResource.MetaDescription))
                    {
                        urlResource.MetaDescriptionRenderedStatus = RenderedStatus.Modified;
                    }
                    else
                    {
                        urlResource.MetaDescriptionRenderedStatus = RenderedStatus.NoChange;
                    }
                }
            }

            //Parse base url
            CQ baseList = head.Select("base");
            if (baseList != null && baseList.Length > 0)
            {
                string baseUrl = baseList[0].Attributes["href"];
                // An empty href, or one that is neither an http URL nor rooted: "page/" is marked
                // malformed, while "/shop/" is accepted.
                if (string.IsNullOrEmpty(baseUrl) || (!baseUrl.IsHttpUrl() && !baseUrl.StartsWith("/")))
                {
                    urlResource.BaseUrlMalformedOrEmpty = true;
                }
                else
                {
                    urlResource.BaseUrl = baseUrl;
                }

                if (baseList.Length > 1)
                {
                    urlResource.BaseFoundMoreThanOnce = true;
                    // The second href is compared ordinally with the first even when the first was
                    // malformed; third and later base tags are not examined.
                    if (baseList[1].Attributes["href"] != baseUrl)
                    {
                        urlResource.BaseFoundMoreThanOnceAndDiffers = true;
                    }
                }
            }

            // Image counts cover the whole rendered DOM, head and body alike.
            ImageCount(urlResource, dom);

            // analyze GA
            var scripts = dom.Select("script");
            var analyticsCodes = new List<string>();
            var analyticsGtmCodes = new List<string>();
            for (var i = 0; i < scripts.Length; i++)
            {
                var scriptElement = scripts[i];
                string scriptText;

                // A script with a src is matched on its URL only, so an ID in a query string such
                // as "?id=GTM-ABC" is picked up and the inline text is ignored.
                var src = scriptElement.GetAttribute("src");
                if (!string.IsNullOrWhiteSpace(src))
                {
                    scriptText = src;
                }
                else
                {
                    var content = scriptElement.TextContent;
                    if (string.IsNullOrWhiteSpace(content))
                    {
                        continue;
                    }

                    scriptText = content;
                }

                var gaMatches = GoogleAnalyticsCode.Matches(scriptText);

                if (gaMatches.Count > 0)
                {
                    for (var index = 0; index < gaMatches.Count; index++)
                    {
                        Match m = gaMatches[index];

                        // Duplicates are dropped while keeping first-seen order, so First() and
                        // [1] are the first two distinct IDs.
                        if (!analyticsCodes.Contains(m.Value))
                        {
                            analyticsCodes.Add(m.Value);
                        }
                    }
                }

                var gtmMatches = GoogleTagManagerCode.Matches(scriptText);
                if (gtmMatches.Count > 0)
                {
                    for (var index = 0; index < gtmMatches.Count; index++)
                    {
                        Match m = gtmMatches[index];

                        if (!analyticsGtmCodes.Contains(m.Value))
                        {
                            analyticsGtmCodes.Add(m.Value);
                        }
                    }
                }
            }

            if (analyticsCodes.Count > 0)
            {
                urlResource.GoogleAnalyticsCode = analyticsCodes.First();
                // The count is of distinct IDs, not of script tags.
                urlResource.GoogleAnalyticsCodeCount = analyticsCodes.Count;
                if (analyticsCodes.Count > 1)
                {
                    urlResource.GoogleAnalyticsCodeSecond = analyticsCodes[1];
                }
            }
            if (analyticsGtmCodes.Count > 0)
            {
                urlResource.GoogleTagManagerCount = analyticsGtmCodes.Count;
                urlResource.GoogleTagManagerCode = analyticsGtmCodes[0];
                if (analyticsGtmCodes.Count > 1)
                {
                    urlResource.GoogleTagManagerCodeSecond = analyticsGtmCodes[1];
                }
            }

            // Link tags in the (possibly rebuilt) head are checked first; the body heuristics run
            // only when none were found.
            urlResource.ContainPaginationsHtmlElement = ContainsCanonicalPagination(head);
            if (urlResource.ContainPaginationsHtmlElement == false)
            {
                urlResource.ContainPaginationsHtmlElement = ContainsPagination(dom);
            }

            // ContainPaginationsCanonical keeps whatever value it already held; a null there
            // counts as unknown and leaves this flag false.
            urlResource.ContainPaginationsHtmlElementWithoutCanonical =
                urlResource.ContainPaginationsHtmlElement == true &&
                urlResource.ContainPaginationsCanonical.HasValue &&
                urlResource.ContainPaginationsCanonical == false;
            // Paginated when either flag is true; null flags count as false.
            urlResource.IsPaginated = (urlResource.ContainPaginationsHtmlElement.HasValue && urlResource.ContainPaginationsHtmlElement.Value) ||
                                      (urlResource.ContainPaginationsCanonical.HasValue && urlResource.ContainPaginationsCanonical.Value);
        }

        /// <summary>
        /// Writes ImagesWithoutDimensions and ImagesWithoutAltText, resetting both to 0 first so a
        /// repeat call doesn't accumulate.
        /// </summary>
        private void ImageCount(UrlResource urlResource, CQ extractedDocumentFragment)
        {
            if (!_configuration.ResourceAnalysis)
            {
                return;
            }

            urlResource.ImagesWithoutDimensions = 0;
            urlResource.ImagesWithoutAltText = 0;
            //img with width 0 should not be counted as images without dimensions
            //img inside scripts should not be counted
            var imgElements = extractedDocumentFragment.Select("img").Not("script img");
            for (var i = 0; i < imgElements.Length; i++)
            {
                var imgElement = imgElements[i];
                // An img without a src, or with an empty one, is ignored entirely.
                if (imgElement.HasAttribute("src") && !(imgElement.GetAttribute("src")).IsNullOrEmpty())
                {
                    if (imgElement.HasAttribute("width") && imgElement.HasAttribute("height"))
                    {
                        string width = imgElement.GetAttribute("width").Trim();
                        string height = imgElement.GetAttribute("height").Trim();
                        // With both attributes present, a width or height of "1" or "0" after
                        // trimming skips the image, including its alt check. Example: width="1"
                        // height="1" is skipped; width="100" height="50" goes on to the alt test.
                        if (width == "1" || height == "1" || width == "0")
                        {
                            continue;
                        }
                        if (height == "0")
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // Missing either attribute counts once, and the image is still checked for
                        // alt text.
                        urlResource.ImagesWithoutDimensions++;
                    }

                    if (!imgElement.HasAttribute("alt"))
                    {
                        string role = imgElement.GetAttribute("role");
                        // Without an alt attribute the image counts unless role equals
                        // "presentation" in any case, so role="Presentation" is exempt.
                        if (!role.IsNotNullOrEmpty() || !String.Equals(role, "presentation", StringComparison.InvariantCultureIgnoreCase))
                        {
                            urlResource.ImagesWithoutAltText++;
                        }
                    }
                    else if (string.IsNullOrEmpty(imgElement.GetAttribute("alt")))
                    {
                        // An alt attribute that is present but empty always counts, whatever the
                        // role.
                        urlResource.ImagesWithoutAltText++;
                    }
                }
            }
        }

        /// <summary>
        /// Removes noscript, img, div, iframe and svg blocks, in that order, from the head
        /// markup. Only paired img tags with a closing tag match, so a void "&lt;IMG ...&gt;"
        /// stays.
        /// </summary>
        private static string RemoveInvalidHeadElements(string headText)
        {
            // Noscript goes first, so an img inside a noscript is removed along with it.
            headText = NoScriptRegex.Replace(headText, string.Empty);
            headText = ImgRegex.Replace(headText, string.Empty);
            headText = DivRegex.Replace(headText, string.Empty);
            headText = IframeRegex.Replace(headText, string.Empty);
            headText = SvgRegex.Replace(headText, string.Empty);
            return headText;
        }

        /// <summary>
        /// Walks up through parent nodes recursively: true on reaching an IFRAME, false on reaching
        /// HEAD or a node without a name. Names are compared in uppercase exactly as written.
        /// </summary>
        private bool IsParentIframe(IDomContainer element)
        {
            if (string.IsNullOrEmpty(element.NodeName))
            {
                return false;
            }
            else if (element.NodeName == "IFRAME")
            {
                return true;
            }
            else if (element.NodeName == "HEAD")
            {
                return false;
            }
            else
            {
                return IsParentIframe(element.ParentNode);
            }
        }

        /// <summary>
        /// Exact rel values "next" or "prev" on link elements; called with the head selection or
        /// its rebuilt fragment.
        /// </summary>
        private bool ContainsCanonicalPagination(CQ document)
        {
            if (document.Select(@"link[rel='next']")?.Length > 0 ||
                document.Select(@"link[rel='prev']")?.Length > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks class names, ids, anchor rel values and schema.org itemtypes in turn, returning
        /// on the first hit. Attribute matches are exact, so both capitalizations of the itemtype
        /// are listed and only the http form matches.
        /// </summary>
        private bool ContainsPagination(CQ document)
        {
            if (document.Select(@".pagination")?.Length > 0)
            {
                return true;
            }

            if (document.Select(@".paging")?.Length > 0)
            {
                return true;
            }

            if (document.Select(@"#pagination")?.Length > 0)
            {
                return true;
            }

            if (document.Select(@".pager")?.Length > 0)
            {
                return true;
            }

            if (document.Select(@".pagenav")?.Length > 0)
            {
                return true;
            }

            if (document.Select(@"#paging")?.Length > 0)
            {
                return true;
            }

            if (document.Select(@"#pager")?.Length > 0)
            {
                return true;
            }

            if (document.Select(@"#pagenav")?.Length > 0)
            {
                return true;
            }

            if (document.Select(@"a[rel='next']")?.Length > 0 ||
                document.Select(@"a[rel='prev']")?.Length > 0)
            {
                return true;
            }

            if (document.Select(@"*[itemtype='http://schema.org/Pagination']")?.Length > 0)
            {
                return true;
            }

            if (document.Select(@"*[itemtype='http://schema.org/pagination']")?.Length > 0)
            {
                return true;
            }

            return false;
        }
    }
}
