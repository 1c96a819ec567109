/*
 * Describes one URL that carries hreflang annotations, with its crawl and HTTP outcome and flags
 * for where the annotation was found: page, HTTP header or sitemap. It also holds the parsed parts
 * of the hreflang label and the page's HTML lang attribute. Through ChildrenHreflangUrls,
 * instances nest into a tree of related URLs.
 */
using Dalrotix.Core.Crawler;
using Dalrotix.Json.Convertors;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.WebsiteAuditor.International.Models
{
    public sealed class HreflangUrl
    {
        // URL where hreflang is attached
        public string Url { get; set; }
        /// <summary>
        /// The hash is serialized through LongToStringConverter rather than written as a plain JSON
        /// number.
        /// </summary>
        [JsonConverter(typeof(LongToStringConverter))]
        public long UrlHash { get; set; }
        public string Host { get; set; }
        public CrawlStatus Status { get; set; }
        public int HttpStatus { get; set; }
        public string HttpStatusDescription { get; set; }
        public string SitemapUrl { get; set; }
        /// <summary>
        /// Flags like this one are stored results set by the code that fills the object; this type
        /// computes none of them.
        /// </summary>
        public bool HreflangAndHtmlLanguageMismatch { get; set; }
        public bool ContainsDuplicateOutgoingHreflangAnnotations { get; set; }
        public bool HreflangFoundInPage { get; set; }
        public bool HreflangFoundInHttpHeader { get; set; }
        public bool HreflangFoundInSitemap { get; set; }
        public bool MultipleIncomingHreflangAnnotationTypes { get; set; }
        public bool SelfReferenceHreflangIncluded { get; set; }

        // hreflang label
        public string Hreflang { get; set; }
        /// <summary>
        /// ValidHreflang and IsLanguageMissing describe the hreflang label, while InvalidLanguage
        /// below describes the HTML lang value.
        /// </summary>
        public bool ValidHreflang { get; set; }
        public string HreflangLanguage { get; set; }
        public string HreflangLanguageCode { get; set; }
        public string HreflangRegion { get; set; }
        public string HreflangCountryCode { get; set; }
        public bool IsLanguageMissing { get; set; }

        // attached to: HTML lang attribute property
        public string HtmlLanguage { get; set; }
        public string Language { get; set; }
        public string LanguageCode { get; set; }
        public string Region { get; set; }
        public string RegionCode { get; set; }
        public bool InvalidLanguage { get; set; }

        /// <summary>
        /// The constructor sets this to an empty list, so new instances can be added to without a
        /// null check unless a caller later assigns null.
        /// </summary>
        public List<HreflangUrl> ChildrenHreflangUrls { get; set; }

        public HreflangUrl()
        {
            ChildrenHreflangUrls = new List<HreflangUrl>();
        }
    }
}
