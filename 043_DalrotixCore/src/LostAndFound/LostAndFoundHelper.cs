/*
 * Holds fixed lookup data for Lost and Found insight reporting. A method maps a report section
 * name to the insight keys shown under that section, each paired with its display label. A shared
 * static list holds hint identifiers in declared order. Section names are matched
 * case-insensitively. Each call builds a new dictionary, so a caller can change its result without
 * affecting later calls or other callers.
 */
using System;
using System.Collections.Generic;

namespace Dalrotix.Core.LostAndFound
{
    /// <summary>
    /// Static and stateless apart from the hint list, so the method can be called from any thread
    /// without setup.
    /// </summary>
    public static class LostAndFoundHelper
    {
        /// <summary>
        /// Tests the section against each known name in turn and returns the first match. For
        /// example, "internalurls" matches the second branch and returns the eight internal
        /// entries. The section must not be null, because Equals is called on it directly and would
        /// throw.
        /// </summary>
        public static Dictionary<string, string> LostAndFoundInsights(string section)
        {

            // Three keys in this top-level section, "InternalUrls", "ExternalUrls" and
            // "ResourceUrls", are also section names this method accepts. A caller can pass one of
            // them back in to get its breakdown.
            if (section.Equals("CrawlReport", StringComparison.OrdinalIgnoreCase))
            {
                return new Dictionary<string, string>
                    {
                        { "TotalUrls" , "Crawled URLs" },
                        { "InternalUrls" , "Internal URLs" },
                        { "ExternalUrls" , "External URLs" },
                        { "ResourceUrls" , "Resource URLs" },
                    };
            }
            else if (section.Equals("InternalUrls", StringComparison.OrdinalIgnoreCase))
            {
                // Internal URLs get the six status buckets, plus a split between HTML pages and
                // download (non-HTML) URLs.
                return new Dictionary<string, string>
                    {
                        {"InternalSuccessfulUrls", "Successful (2XX)"},
                        {"InternalNotFoundUrls", "Not Found (4XX)"},
                        {"InternalRedirectedUrls", "Redirected (3XX)"},
                        {"InternalTimedOutUrls", "Timed Out"},
                        {"InternalForbiddenUrls", "Forbidden"},
                        {"InternalErrorUrls", "Error (5XX)"},
                        {"InternalHtmlUrls", "HTML Pages"},
                        {"internalNonHtmlUrls", "Download URLs"},
                    };
            }
            else if (section.Equals("ResourceUrls", StringComparison.OrdinalIgnoreCase))
            {
                // Resource URLs get the same six status buckets, plus a breakdown by type:
                // stylesheets, images and JavaScript.
                return new Dictionary<string, string>
                    {
                        {"ResourceSuccessfulUrls", "Successful (2XX)"},
                        {"ResourceNotFoundUrls", "Not Found (4XX)"},
                        {"ResourceRedirectedUrls", "Redirected (3XX)"},
                        {"ResourceTimedOutUrls", "Timed Out"},
                        {"ResourceForbiddenUrls", "Forbidden"},
                        {"ResourceErrorUrls", "Error (5XX)"},
                        {"ResourceCssUrls", "Stylesheet URLs"},
                        {"ResourceImagesUrls", "Image URLs"},
                        {"ResourceJavaScriptUrls", "JavaScript URLs"},
                    };
            }
            else if (section.Equals("ExternalUrls", StringComparison.OrdinalIgnoreCase))
            {
                // External URLs get only the six status buckets, with no split by content type.
                return new Dictionary<string, string>
                    {
                        {"ExternalSuccessfulUrls", "Successful (2XX)"},
                        {"ExternalNotFoundUrls", "Not Found (4XX)"},
                        {"ExternalRedirectedUrls", "Redirected (3XX)"},
                        {"ExternalTimedOutUrls", "Timed Out"},
                        {"ExternalForbiddenUrls", "Forbidden"},
                        {"ExternalErrorUrls", "Error (5XX)"},
                    };
            }
            else
            {
                // An unknown section returns an empty dictionary rather than null, so callers can
                // enumerate the result without checking it first.
                return new Dictionary<string, string>();
            }
        }

        // Hint order is easier to understand, use an actual list this time
        public static readonly List<string> InsightHintIds = new()
        {
            "AllBrokenLinks",
            "AmpUrls",
            "CrawledDisallowedUrls",
            "ExternalAmpUrls",
            "ExternalBrokenUrls",
            "ExternalHreflangUrls",
            "ExternalHtmlUrls",
            "ExternalLinks",
            "ExternalNonHtmlUrls",
            "ExternalRedirectedUrls",
            "ExternalUrls",

            "ExternalSuccessfulUrls",
            "ExternalNotFoundUrls",
            "ExternalTimedOutUrls",
            "ExternalForbiddenUrls",
            "ExternalErrorUrls",

            "FailedGoogleSearchFeatures",
            "FailedSchemaEntities",
            "ImagesMissingAltText",
            "ImagesWithAltText",
            "IndexableHtmlUrls",
            "InternalBrokenUrls",
            "InternalHtmlUrls",
            "InternalLinks",
            "InternalNonHtmlUrls",
            "InternalRedirectLinks",
            "InternalRedirectedUrls",
            "InternalUrls",
            "NearDuplicate",
            "NofollowUrls",
            "NonIndexableHtmlUrls",
            "NonIndexableSitemapUrls",
            "NotFoundInSitemaps",
            "PassedGoogleSearchFeatures",
            "PassedSchemaEntities",

            "ResourceCssUrls",
            "ResourceImagesUrls",
            "ResourceJavaScriptUrls",

            "ResourceSuccessfulUrls",
            "ResourceNotFoundUrls",
            "ResourceRedirectedUrls",
            "ResourceTimedOutUrls",
            "ResourceForbiddenUrls",
            "ResourceErrorUrls",

            "ResourceUrls",
            "SelfReferencingAmpUrls",
            "SitemapUrls",
            "Sitemaps",
            "SubDomainUrls",
            "TotalBrandedKeywords",
            "TotalKeywords",
            "TotalUrls",
            "UncrawledUrls",
            "UniqueHreflangAnnotations",
            "UniqueInternalLinks",
            "UrlsMissingAmpAlternative",
            "UrlsMissingHreflangAnnotations",
            "UrlsOnlyFoundInSitemaps",
            "UrlsWithAmpUrls",
            "UrlsWithDuplicateContent",
            "UrlsWithDuplicateH1",
            "UrlsWithDuplicateTitle",
            "UrlsWithFailedGoogleSearchFeatures",
            "UrlsWithFailedSchemaEntities",
            "UrlsWithGoogleSearchFeatures",
            "UrlsWithHreflangAnnotations",
            "UrlsWithImagesWithoutAltText",
            "UrlsWithPassedGoogleSearchFeatures",
            "UrlsWithPassedSchemaEntities",
            "UrlsWithStructuredData",
            "UrlsWithoutGoogleSearchFeatures",
            "UrlsWithoutStructuredData",
        };

    }
}
