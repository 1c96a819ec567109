/*
 * Pulls SEO facts out of one parsed HTML document in a single constructor pass. It collects the
 * formatted HTML and its length, structured-data features, title, meta description and robots,
 * canonical and hreflang links, extracted text with word counts, links, images and h1 to h3
 * headings. The steps run in a fixed order on the same document: noscript and style elements are
 * removed before structured data is read, and script elements are removed after it. Links are
 * resolved against the page URI and split into internal and external by host, and internal ones
 * are bucketed by where the location parser places them.
 */
using Dalrotix.Analysers.StructuredData;
using Dalrotix.Core.Html;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.HtmlParser.Abstractions.Dom;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Uris;
using Dalrotix.Common.Utilities;
using Dalrotix.HtmlParser.Dom;
using Dalrotix.HtmlParser.QueryExtensions;
using Dalrotix.HtmlParser.TextExtraction;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Seo
{
    public class PageData
    {
        private readonly ILogger _logger;

        public string Title { get; set; }

        public string Canonical { get; set; }

        /// <summary>
        /// Every link whose href resolves against the page URI, internal and external alike; the
        /// navigation, breadcrumb, content and external lists hold the same Anchor objects, not
        /// copies.
        /// </summary>
        public List<Anchor> AnchorTags { get; set; } = [];

        public List<Anchor> ContentAnchorTags { get; set; } = [];

        public List<Anchor> NavigationAnchorTags { get; set; } = [];

        public List<Anchor> BreadcrumbAnchorTags { get; set; } = [];

        public List<Anchor> ExternalAnchorTags { get; set; } = [];

        public List<Image> ImgTags { get; set; } = [];

        public List<string> H1Tags { get; set; } = [];

        public List<string> H2Tags { get; set; } = [];

        public List<string> H3Tags { get; set; } = [];

        public string MetaDescription { get; set; }

        public string Robots { get; set; }

        public string Html { get; set; }

        /// <summary>
        /// Length in characters of Html, not a byte size; zero makes the constructor stop before
        /// any other extraction.
        /// </summary>
        public int HtmlSize { get; set; }

        public List<string> Schema { get; set; } = [];

        public List<RelHreflang> Hreflang { get; set; } = [];

        public string HtmlText { get; set; }

        public string Content { get; set; }

        public int ContentCount { get; set; }

        public int WordCount { get; set; }

        public int AnchorTagCount { get; set; }

        public int ImgTagCount { get; set; }

        public int H1TagCount { get; set; }

        public int H2TagCount { get; set; }

        public int H3TagCount { get; set; }

        public int SchemaCount { get; set; }

        public int HreflangCount { get; set; }

        public class Anchor
        {
            public string Href { get; set; }

            public string Text { get; set; }

            public string Location { get; set; }

            public bool IsInternal { get; set; }

            public override string ToString() => $"{Text}-{Href}-{IsInternal}-{Location}";
        }

        public class Image
        {
            public string Src { get; set; }

            public string Alt { get; set; }

            public override string ToString() => Alt + "-" + Src;
        }

        public class RelHreflang
        {
            public string Hreflang { get; set; }

            public string Href { get; set; }

            public override string ToString() => Hreflang + "-" + Href;
        }

        public PageData(
            ILogger logger,
            IWebsiteAuditorConfiguration configuration,
            Uri uri,
            IQueryableHtmlDocument dom)
        {
            _logger = logger.ForContext(GetType());

            var linkParser = new HtmlLinkLocationSettings(configuration);

            // Html is taken before any element is removed, so it still holds the noscript, style
            // and script markup that later steps strip out.
            this.Html = HtmlFormatter.Format(dom);

            this.HtmlSize = this.Html.Length;

            // On an empty formatted document every list stays empty, every count stays zero and
            // every string property other than Html stays null.
            if (this.HtmlSize == 0)
            {
                return;
            }

            // Remove all noscript & style tags
            dom.QuerySelectorAll("noscript")
                .RemoveAllFromParents();

            dom.QuerySelectorAll("style")
                .RemoveAllFromParents();

            // Schema
            var structuredDataAnalyzer = new StructuredDataAnalyzer(_logger, new StructuredDataAnalyzerOptions { CollectBreadcrumbs = true });
            // Structured data is analysed after noscript and style removal but before script
            // removal, so script elements are still in the document here.
            var structuredDataResults = structuredDataAnalyzer.Analyse(dom, uri);

            if (structuredDataResults.GraphEntities.Count > 0)
            {
                // One entry per graph entity with a non-empty search feature; entities without one
                // are skipped and repeated features are kept, so two entities with the same
                // feature count twice.
                this.Schema = structuredDataResults.GraphEntities
                    .Where(g => g.GoogleSearchFeature.IsNotNullOrEmpty())
                    .Select(g => g.GoogleSearchFeature).ToList();
            }

            this.SchemaCount = this.Schema.Count;

            // Remove all script tags
            dom.QuerySelectorAll("script")
                .RemoveAllFromParents();

            this.Title = dom.Title();

            this.MetaDescription = dom.Meta("description", "content");

            this.Robots = dom.Meta("robots", "content");

            // The selector's i flag matches rel case-insensitively; only the first canonical link
            // is used and its href is kept untrimmed.
            this.Canonical = dom.QuerySelectorAll("link[rel='canonical' i]")?.FirstOrDefault()?.GetAttribute("href");

            foreach (var linked in dom.QuerySelectorAll("link[rel='alternate' i]"))
            {
                var hreflangValue = linked?.GetAttribute("hreflang")?.Trim();
                // Alternate links without a non-blank hreflang are not recorded; Href is not
                // required and is trimmed only when present.
                if (hreflangValue.IsNullOrEmpty())
                {
                    continue;
                }

                this.Hreflang.Add(new RelHreflang
                {
                    Href = linked?.GetAttribute("href")?.Trim(),
                    Hreflang = hreflangValue!
                });
            }

            this.HreflangCount = Hreflang.Count;

            var textExtractorOptions = new TextExtractorOptions();
            var extractor = new TextExtractor(_logger, textExtractorOptions);
            var results = extractor.ExtractText(dom);

            // The pooled builder must go back to the pool, which the finally block does even when
            // appending throws.
            var sb = ObjectPools.StringBuilderPool.Get();

            try
            {
                foreach (var textExtractorItem in results.Text)
                {
                    // Each extracted item ends with a line break, so HtmlText holds one item per
                    // line.
                    sb.AppendLine(textExtractorItem.TextAsMemory.ToString());
                }

                this.HtmlText = sb.ToString();
            }
            catch (Exception ex)
            {
                // A failure here only leaves HtmlText null; construction carries on.
                _logger.Error(ex, "Error while extracting text content for {Url}", uri?.AbsoluteUri);
            }
            finally
            {
                sb.Return();
            }

            // Word counts come straight from the extraction result, so they are set even if
            // building HtmlText failed.
            this.WordCount = results.TotalDocumentWords;
            this.ContentCount = results.TotalContentWords;

            foreach (var item in dom.QuerySelectorAll("a[href]"))
            {
                var href = item.GetAttribute("href")?.Trim();
                // Hrefs that cannot be resolved against the page URI are dropped and appear in no
                // list or count.
                var (success, absoluteUri) = UriHelper.TryCreate(uri, href, true);

                if (!success)
                {
                    continue;
                }

                if (href.StartsWith(' ') || href.EndsWith(' '))
                {
                    href = href.Trim();
                }

                var locationResult = HtmlLinkParser.GetPageDataLocation(linkParser, item);

                // Links the location parser cannot place get an empty Location string.
                var locationString = string.Empty;
                if (locationResult.Location.HasValue)
                {
                    locationString = locationResult.Location.ToString();
                }

                var anchor = new Anchor
                {
                    Href = href,
                     Location = locationString
                };

                if (absoluteUri != null)
                {
                    anchor.IsInternal = string.Equals(absoluteUri.Host, uri.Host, StringComparison.Ordinal);
                }

                // For image links the text is the alt of the first direct img child, even when the
                // link also holds text; otherwise it is the whole text content.
                if (item.Children.Any(a => string.Equals(a.NodeName, "img", StringComparison.OrdinalIgnoreCase)))
                {
                    var img = item.Children.FirstOrDefault(a => string.Equals(a.NodeName, "img", StringComparison.OrdinalIgnoreCase));
                    anchor.Text = img.GetAttribute("alt");
                }
                else
                {
                    anchor.Text = item.TextContent;
                }

                this.AnchorTags.Add(anchor);

                // External links go only to the external list, whatever their location; internal
                // links are bucketed by location below.
                if (!anchor.IsInternal)
                {
                    this.ExternalAnchorTags.Add(anchor);
                }
                else
                {
                    // Internal links with no location, or with a location outside the cases below,
                    // stay only in AnchorTags.
                    if (locationResult.Location.HasValue)
                    {
                        switch (locationResult.Location.Value)
                        {
                            case LinkLocation.Header:
                            case LinkLocation.Footer:
                            case LinkLocation.Navigation:
                            case LinkLocation.Aside:
                                this.NavigationAnchorTags.Add(anchor);
                                break;
                            case LinkLocation.Breadcrumb:
                                this.BreadcrumbAnchorTags.Add(anchor);
                                break;
                            case LinkLocation.Content:
                            case LinkLocation.Comments:
                            case LinkLocation.Related:
                                this.ContentAnchorTags.Add(anchor);
                                break;
                        }
                    }
                }
            }

            foreach (var item in dom.QuerySelectorAll("img[src]"))
            {
                this.ImgTags.Add(new Image
                {
                    Src = item.GetAttribute("src")?.Trim(),
                    Alt = item.GetAttribute("alt")
                });
            }

            foreach (var item in dom.QuerySelectorAll("h1"))
            {
                if (item.Children.Any(e => string.Equals(e.NodeName, "img", StringComparison.OrdinalIgnoreCase)))
                {
                    // A heading with a direct img child is recorded as this fixed marker instead
                    // of its text; h2 and h3 below follow the same rule.
                    this.H1Tags.Add("IMG Tag");
                }
                else
                {
                    this.H1Tags.Add(item.TextContent);
                }
            }

            foreach (var item in dom.QuerySelectorAll("h2"))
            {
                if (item.Children.Any(e => string.Equals(e.NodeName, "img", StringComparison.OrdinalIgnoreCase)))
                {
                    this.H2Tags.Add("IMG Tag");
                }
                else
                {
                    this.H2Tags.Add(item.TextContent);
                }
            }

            foreach (var item in dom.QuerySelectorAll("h3"))
            {
                if (item.Children.Any(e => string.Equals(e.NodeName, "img", StringComparison.OrdinalIgnoreCase)))
                {
                    this.H3Tags.Add("IMG Tag");
                }
                else
                {
                    this.H3Tags.Add(item.TextContent);
                }
            }

            // Counts are snapshots of the lists at this point; adding to a list later does not
            // update its count.
            this.AnchorTagCount = AnchorTags.Count;
            this.ImgTagCount = ImgTags.Count;
            this.H1TagCount = H1Tags.Count;
            this.H2TagCount = H2Tags.Count;
            this.H3TagCount = H3Tags.Count;
        }
    }
}
