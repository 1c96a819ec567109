/*
 * Holds the results of analyzing one HTML page. Each check is a settable property: language and
 * region, base URL, head contents, title and meta description, anchor problems, tracking codes,
 * forms, resources, media counts and doctype. The class has no logic, so whatever code fills it
 * must keep related fields consistent. Most flags and counts are nullable and start as null. The
 * core counts, such as WordCount and the anchor counts, are plain value types that start at 0 or
 * false.
 */
using System.Text.Json.Serialization;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Seo
{
    public class OnPageAnalyzerResults
    {
        public string LanguageAttribute { get; set; }
        /// <summary>
        /// A nullable flag can stay null, which is distinct from an explicit false. Nothing here
        /// sets it, so it is null until the analyzer assigns it.
        /// </summary>
        public bool? IsLanguageAttributeInvalid { get; set; }

        public string Language { get; set; }
        public string LanguageCode { get; set; }

        /// <summary>
        /// These two are not nullable, so a result that was never filled reads as false and 0
        /// rather than null.
        /// </summary>
        public bool HtmlResponseContainsContent { get; set; }
        public int WordCount { get; set; }

        public string Region { get; set; }
        public string RegionCode { get; set; }
        
        public string BaseUrl { get; set; }
        /// <summary>
        /// The three base-element flags are independent nullable values. Nothing here makes
        /// BaseFoundMoreThanOnceAndDiffers imply BaseFoundMoreThanOnce.
        /// </summary>
        public bool? BaseUrlMalformedOrEmpty { get; set; }
        public bool? BaseFoundMoreThanOnce { get; set; }
        public bool? BaseFoundMoreThanOnceAndDiffers { get; set; }
        

        public bool? HeadElementContainsNoScript { get; set; }
        public bool? HeadElementContainsNoScriptWithImage { get; set; }
        public bool? ContainsInvalidHeadElements { get; set; }
        public string InvalidHeadElements { get; set; }
        
        public string Title { get; set; }
        /// <summary>
        /// TitleSecond sits beside TitleCount and TitleFoundMoreThanOnce. No code here ties the
        /// three together.
        /// </summary>
        public string TitleSecond { get; set; }
        
        /// <summary>
        /// Uses a custom JSON converter instead of default number handling. A 64-bit hash can
        /// exceed 2^53, and readers that parse JSON numbers as doubles cannot hold such a value
        /// exactly.
        /// </summary>
        [JsonConverter(typeof(NullableLongToStringConverter))]
        public long? TitleHash { get; set; }
        
        public int? TitleLength { get; set; }
        public int? TitleCount { get; set; }
        public int? TitleWordCount { get; set; }
        public bool? TitleFoundMoreThanOnce { get; set; }
        public bool? MetaRefreshFound { get; set; }

        public string MetaDescription { get; set; }
        
        /// <summary>
        /// Same converter as TitleHash, for the same 64-bit range reason.
        /// </summary>
        [JsonConverter(typeof(NullableLongToStringConverter))]
        public long? MetaDescriptionHash { get; set; }
        
        public int? MetaDescriptionLength { get; set; }
        public int? MetaDescriptionWordCount { get; set; }
        public int? MetaDescriptionCount { get; set; }
        public bool? MetaDescriptionFoundMoreThanOnce { get; set; }

        /// <summary>
        /// The anchor counts are non-nullable, so 0 cannot tell "no such anchors" apart from "not
        /// checked". This differs from the nullable counts further down.
        /// </summary>
        public int AnchorsWithUrlInOnclickAttribute { get; set; }
        public int AnchorsWithMalformedHref { get; set; }
        public int AnchorsWithNoText { get; set; }
        public int AnchorsWithNonDescriptiveText { get; set; }
        public int ImageAnchorsWithNoAltText { get; set; }
        public int AnchorsWithEmptyHref { get; set; }
        public int AnchorsWithLeadingOrTrailingWhitespaceCharacters { get; set; }
        public int AnchorsWithUsernameAndPasswordInUrl { get; set; }
        public int AnchorsPointToNoHttpProtocol { get; set; }
        public int AnchorsWithLocalHost { get; set; }
        public int AnchorsWithLocalFile { get; set; }
        /// <summary>
        /// A reference type, so it is null until the analyzer assigns a link collection.
        /// </summary>
        public HtmlLinks Links { get; set; }
        public bool? ContainsPagination { get; set; }

        /// <summary>
        /// Each tracking code has a first value, a second value and a count. The class does not
        /// enforce the count against how many code fields are set.
        /// </summary>
        public int? GoogleAnalyticsCodeCount { get; set; }
        public string GoogleAnalyticsCode { get; set; }
        public string GoogleAnalyticsCodeSecond { get; set; }
        public string GoogleTagManagerCode { get; set; }
        public string GoogleTagManagerCodeSecond { get; set; }
        public int? GoogleTagManagerCount { get; set; }
        public bool? ContainsFormWithGetMethod { get; set; }
        public bool? ContainsFormHttpsToHttp { get; set; }
        public bool? ContainsPasswordFieldOnHttp { get; set; }
        public int? JavaScriptResourcesInHeadCount { get; set; }
        public int? StylesheetResourcesInHeadCount { get; set; }
        public bool? BlockingStylesheetResources { get; set; }
        public bool? BlockingJavaScriptResources { get; set; }
        public bool? ContainsElementsWithInlineStyles { get; set; }
        public bool? ContainsInlineStyles { get; set; }
        public bool? ContainsViewport { get; set; }
        public bool? ContainsMobileViewport { get; set; }
        public int? ImageCount { get; set; }
        public int? ImagesWithoutAltText { get; set; }
        public int? ImagesWithoutSrc { get; set; }
        public int? Videos { get; set; }
        public int? Iframes { get; set; }
        public int? AudioFiles { get; set; }
        public int? Pictures { get; set; }
        public int? Plugins { get; set; }
        public int? ImageMaps { get; set; }
        public int? StyleSheetFiles { get; set; }
        public int? JavaScriptFiles { get; set; }
        
        public string DocType { get; set; }
        public bool? JavaScriptFoundInHead { get; set; }
        public bool? JavaScriptBeforeEndOfDocument { get; set; }

        public bool? ContainsStyledMarkup { get; set; }
        public bool? ContainsStyleSheetsOutsideOfHead { get; set; }
        public int? ResourcesWithEmptySrcOrHref { get; set; }
        public int? UnsecureResourceCount { get; set; }
    }
}
