/*
 * Carries the results of an on-page HTML audit as a flat set of settable properties covering
 * language, base URL, head contents, title, meta description, anchors, links, analytics tags,
 * forms, resources and media counts. Most flags and counts are nullable, so they start as null
 * rather than false or zero. The anchor counters are plain ints that start at zero.
 */
using Dalrotix.Core.WebsiteAuditor.Links;

namespace Dalrotix.Core.Content
{
    internal class OnPageAnalyzerResults
    {
        public string LanguageAttribute { get; set; }
        /// <summary>
        /// Because this is nullable, a consumer can tell a value that was never assigned from one
        /// set to false.
        /// </summary>
        public bool? IsLanguageAttributeInvalid { get; set; }
        public string Language { get; set; }
        public string LanguageCode { get; set; }
        public bool HtmlResponseContainsContent { get; set; }
        public int WordCount { get; set; }
        public string Region { get; set; }
        public string RegionCode { get; set; }
        /// <summary>
        /// BaseUrl holds the base value, and the three nullable flags after it record problems with
        /// it: a malformed or empty value, more than one occurrence, and occurrences that differ.
        /// </summary>
        public string BaseUrl { get; set; }
        public bool? BaseUrlMalformedOrEmpty { get; set; }
        public bool? BaseFoundMoreThanOnce { get; set; }
        public bool? BaseFoundMoreThanOnceAndDiffers { get; set; }
        public bool? HeadElementContainsNoScript { get; set; }
        public bool? HeadElementContainsNoScriptWithImage { get; set; }
        public bool? ContainsInvalidHeadElements { get; set; }
        public string InvalidHeadElements { get; set; }
        /// <summary>
        /// Title keeps the first title and TitleSecond a second one, alongside the title's hash,
        /// length, word count and count. When TitleCount is above two, no property holds the
        /// further titles.
        /// </summary>
        public string Title { get; set; }
        public string TitleSecond { get; set; }
        public long? TitleHash { get; set; }
        public int? TitleLength { get; set; }
        public int? TitleCount { get; set; }
        public int? TitleWordCount { get; set; }
        public bool? TitleFoundMoreThanOnce { get; set; }
        public bool? MetaRefreshFound { get; set; }
        /// <summary>
        /// These fields follow the same pattern as the title fields: the text, its hash, its
        /// length, its word count, a count of occurrences and a flag for more than one.
        /// </summary>
        public string MetaDescription { get; set; }
        public long? MetaDescriptionHash { get; set; }
        public int? MetaDescriptionLength { get; set; }
        public int? MetaDescriptionWordCount { get; set; }
        public int? MetaDescriptionCount { get; set; }
        public bool? MetaDescriptionFoundMoreThanOnce { get; set; }
        /// <summary>
        /// These anchor counters are non-nullable and start at 0. Unlike the nullable fields, they
        /// cannot show "not counted" apart from "none found".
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
        /// This reference is null until it is assigned.
        /// </summary>
        public HtmlLinks Links { get; set; }
        public bool? ContainsPagination { get; set; }
        /// <summary>
        /// Each tag has a count plus only a first and a second code string, so any codes after the
        /// second are reflected in the count alone.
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
        /// <summary>
        /// The resource and media counts below are nullable ints, so null marks a count that was
        /// never set, while 0 means it was set to zero.
        /// </summary>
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
        /// <summary>
        /// This is a nullable count, so it starts as null and not as zero.
        /// </summary>
        public int? UnsecureResourceCount { get; set; }
    }
}
