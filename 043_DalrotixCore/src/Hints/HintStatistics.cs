/*
 * Keeps a flat record of numbers for one crawl, tied to it by WebsiteAuditCrawlId. It holds int
 * and long counts, decimal ...Coverage figures beside many of those counts, category ...Hints and
 * ...PassedHints pairs, int scores and nullable HintScoreResults. Every member but three is an
 * auto-property with no logic, so each value starts at 0 or null and holds whatever a caller last
 * assigned. No count is checked against another count, a total or its coverage. The three
 * getter-only non-branded keyword properties subtract and clamp at zero, and JsonIgnore keeps them
 * out of JSON. HintIgnore marks some members; six alt-text members carry Obsolete.
 */
using System;
using System.Text.Json.Serialization;


namespace Dalrotix.Core.Hints
{
    /// <summary>
    /// Sealed, so no type can derive from it, and any new figure has to be declared here. There is
    /// no constructor, so new HintStatistics() gives 0 in every int, long and decimal, and null in
    /// every HintScoreResults property. A stored 0 therefore cannot show whether an item was
    /// counted as zero or was never assigned, and code that reads these values cannot use 0 to tell
    /// the two cases apart.
    /// </summary>
    public sealed class HintStatistics
    {
		/// <summary>
		/// Id and WebsiteAuditCrawlId are the two long keys of the record. Both carry HintIgnore,
		/// which puts them in one marked set with TotalUrls, ScheduledCount, HreflangHosts,
		/// UniqueHreflangAnnotations, the whole Depth and link-total block and three response-time
		/// members. The class only declares the marker and never reads it; whatever the marked set
		/// means is decided by the code that inspects the attribute.
		/// </summary>
		[HintIgnore]
		public long Id { get; set; }
		/// <summary>
		/// Holds the crawl key as a bare number. There is no navigation property and no check, so
		/// this class accepts 0 or any other long value without complaint.
		/// </summary>
		[HintIgnore]
		public long WebsiteAuditCrawlId { get; set; }

        /// <summary>
        /// Page-level check counts start here. Many have a decimal partner in the next block with
        /// the same name plus Coverage, such as LargeStyleSheet and LargeStyleSheetCoverage. Some
        /// have no such partner, including CacheResourceUrls, TextContentResourceUrls,
        /// ResourcesNotSettingCacheHeaders, ResourcesDoNotSpecifyLongCacheHeaders, the three web
        /// font counts, TooManyRequestsPerDomain and every count from HtmlNotValid down. Any code
        /// that pairs a count with its coverage by name must handle a count that stands alone.
        /// </summary>
        public int LargeStyleSheet { get; set; }
        public int ContentDoesNotScaleToDevice { get; set; }
        public int TapTargetsTooSmall { get; set; }
        public int PageResourceRedirects { get; set; }
        public int MobilePageByteSizeTooBig { get; set; }
        public int JsNotMinified { get; set; }
        public int CssNotMinified { get; set; }
        public int PrintStyleSheets { get; set; }
        public int ImageSizeTooBig { get; set; }
        public int UnoptimizedImages { get; set; }
        public int UnsupportedBrowserPlugins { get; set; }
        public int DomExceedsMaximumTotalNodes { get; set; }
        public int DomExceedsMaximumNodeDepth { get; set; }
        public int DomExceedsMaximumNodeWidth { get; set; }
        /// <summary>
        /// The viewport counts are independent ints. MissingViewport, MultipleViewports and the
        /// per-attribute Has... counts are not derived from one another or from a URL total. The
        /// class stores any combination it is given, including values that could not all be true of
        /// the same pages.
        /// </summary>
        public int MissingViewport { get; set; }
        public int MultipleViewports { get; set; }
        public int HasViewportWidthMissing { get; set; }
        public int HasViewportWidthErrorSet { get; set; }
        public int HasViewportInitialScaleMissing { get; set; }
        public int HasViewportInitialScaleSet { get; set; }
        public int HasViewportUserScalableSet { get; set; }
        public int HasViewportMaximumScaleSet { get; set; }
        public int HasViewportMinimumScaleSet { get; set; }
        public int FontSizeTooSmall { get; set; }
        public int HasConsoleMessages { get; set; }
        public int HasJavaScriptErrors { get; set; }
        public int SlowServerResponseTime { get; set; }
        /// <summary>
        /// CacheResourceUrls and TextContentResourceUrls sit beside the problem counts but get no
        /// coverage figure. The class does not compare TextContentResourcesNotCompressed with
        /// TextContentResourceUrls, so a not-compressed count larger than the resource count is
        /// stored as given.
        /// </summary>
        public int CacheResourceUrls { get; set; }
        public int TextContentResourceUrls { get; set; }
        public int TextContentResourcesNotCompressed { get; set; }
        public int ResourcesConnectionClosed { get; set; }
        public int ResourcesNotSettingCacheHeaders { get; set; }
        public int StaticContentResourcesCacheControlPrivateHeaders { get; set; }
        public int ResourcesDoNotSpecifyLongCacheHeaders { get; set; }
        public int HtmlSizeTooBig { get; set; }
        public int HtmlResponseDoesNotContainContent { get; set; }
        public int TotalCombinedFontSizeTooBig { get; set; }
        public int TooManyWebfonts { get; set; }
        public int OverWeightedWebfonts { get; set; }
        public int TooManyRequestsPerDomain { get; set; }
        /// <summary>
        /// HtmlNotValid and HtmlValid are both stored. Neither is computed from the other or from a
        /// URL total, so assigning one leaves the other at its previous value, which is 0 on a
        /// fresh instance.
        /// </summary>
        public int HtmlNotValid { get; set; }
        public int HtmlValid { get; set; }
        /// <summary>
        /// The HTML syntax counts from here to AttributeHasDoubleQuotes form a group with no
        /// coverage figures anywhere in the class. They are also separate from InvalidHtmlUrls much
        /// further down, and nothing keeps the two in step.
        /// </summary>
        public int DuplicateHtmlIds { get; set; }
        public int SpecialCharacterNotEscaped { get; set; }
        public int TagPairMissing { get; set; }
        public int UppercaseTagName { get; set; }
        public int DuplicateAttribute { get; set; }
        public int UppercaseAttribute { get; set; }
        public int AttributeHasUnsafeCharacter { get; set; }
        public int AttributeHasDoubleQuotes { get; set; }

		/// <summary>
		/// Coverage figures for the page-level checks. Each decimal is set on its own: nothing here
		/// computes it from a count, bounds it or rounds it, so its scale is whatever the assigning
		/// code uses. decimal keeps base-10 digits exactly, so 12.5 assigned here reads back as
		/// 12.5. The first eleven, StyleSheetsLoadedBeforeJavascriptCoverage, both
		/// LoadsCriticalCssInHead figures, TooManySynchronousJavascriptRequestsCoverage and
		/// HtmlNotMinifiedCoverage have no same-named int anywhere in the class.
		/// </summary>
		public decimal DocumentCompatibilityModeNotSetCoverage { get; set; }
		public decimal DocumentCompatibilityModeInHeadAndHeadersDifferCoverage { get; set; }
		public decimal DocumentCompatibilityModeMetaPositionInvalidCoverage { get; set; }
		public decimal CharSetIsNotUtf8Coverage { get; set; }
		public decimal CharSetIsNotSpecifiedInHeadOrHeadersCoverage { get; set; }
		public decimal CharSetMetaIsNotFirstElementInHeadCoverage { get; set; }
		public decimal IdenticalCssResourcesCoverage { get; set; }
		public decimal DuplicateCssResourcesCoverage { get; set; }
		public decimal TotalCombinedCssSizeTooBigCoverage { get; set; }
		public decimal TotalCombinedJsSizeTooBigCoverage { get; set; }
		public decimal TotalCombinedImageSizeTooBigCoverage { get; set; }
		public decimal LargeStyleSheetCoverage { get; set; }
		public decimal ContentDoesNotScaleToDeviceCoverage { get; set; }
		public decimal TapTargetsTooSmallCoverage { get; set; }
		public decimal StyleSheetsLoadedBeforeJavascriptCoverage { get; set; }
		public decimal LoadsCriticalCssInHeadCoverage { get; set; }
		public decimal LoadsCriticalCssInHeadFirstCoverage { get; set; }
		/// <summary>
		/// PageResourceRedirectsCoverage is separate from the redirect coverage figures declared in
		/// the crawl-status part of the class. Neither is derived from the other, so changing one
		/// leaves the other unchanged.
		/// </summary>
		public decimal PageResourceRedirectsCoverage { get; set; }
		public decimal TooManySynchronousJavascriptRequestsCoverage { get; set; }
		public decimal MobilePageByteSizeTooBigCoverage { get; set; }
		public decimal HtmlNotMinifiedCoverage { get; set; }
		public decimal JsNotMinifiedCoverage { get; set; }
		public decimal CssNotMinifiedCoverage { get; set; }
		public decimal PrintStyleSheetsCoverage { get; set; }
		public decimal ImageSizeTooBigCoverage { get; set; }
		public decimal UnoptimizedImagesCoverage { get; set; }
		public decimal UnsupportedBrowserPluginsCoverage { get; set; }
		public decimal DomExceedsMaximumTotalNodesCoverage { get; set; }
		public decimal DomExceedsMaximumNodeDepthCoverage { get; set; }
		public decimal DomExceedsMaximumNodeWidthCoverage { get; set; }
		public decimal MissingViewportCoverage { get; set; }
		public decimal MultipleViewportsCoverage { get; set; }
		public decimal HasViewportWidthMissingCoverage { get; set; }
		public decimal HasViewportWidthErrorSetCoverage { get; set; }
		public decimal HasViewportInitialScaleMissingCoverage { get; set; }
		public decimal HasViewportInitialScaleSetCoverage { get; set; }
		public decimal HasViewportUserScalableSetCoverage { get; set; }
		public decimal HasViewportMaximumScaleSetCoverage { get; set; }
		public decimal HasViewportMinimumScaleSetCoverage { get; set; }
		public decimal FontSizeTooSmallCoverage { get; set; }
		public decimal HasConsoleMessagesCoverage { get; set; }
		public decimal HasJavaScriptErrorsCoverage { get; set; }
		public decimal SlowServerResponseTimeCoverage { get; set; }
		public decimal TextContentResourcesNotCompressedCoverage { get; set; }
		public decimal ResourcesConnectionClosedCoverage { get; set; }
		public decimal StaticContentResourcesCacheControlPrivateHeadersCoverage { get; set; }
		public decimal HtmlSizeTooBigCoverage { get; set; }
		public decimal HtmlResponseDoesNotContainContentCoverage { get; set; }

		/// <summary>
		/// From here, each category has a pair: a ...Hints count and a ...PassedHints count.
		/// PassedHints and Hints are the overall pair and are declared with passed first. The class
		/// does not sum the category pairs into the overall pair and does not compare passed with
		/// total. For example, Hints = 40 with PassedHints = 55 is accepted and stored exactly as
		/// set.
		/// </summary>
		public int PassedHints { get; set; }
        public int Hints { get; set; }
        public int InternalUrlsHints { get; set; }
        public int InternalUrlsPassedHints { get; set; }
        public int DuplicateContentHints { get; set; }
        public int DuplicateContentPassedHints { get; set; }
        public int SocialHints { get; set; }
        public int SocialPassedHints { get; set; }
        public int RedirectsHints { get; set; }
        public int RedirectsPassedHints { get; set; }
        public int IndexabilityHints { get; set; }
        public int IndexabilityPassedHints { get; set; }
        public int CanonicalHints { get; set; }
        public int CanonicalPassedHints { get; set; }
        public int RobotsHints { get; set; }
        public int RobotsPassedHints { get; set; }
        public int ExternalUrlsHints { get; set; }
        public int ExternalUrlsPassedHints { get; set; }
        public int InternationalHints { get; set; }
        public int InternationalPassedHints { get; set; }
        public int FrontendHints { get; set; }
        public int FrontendPassedHints { get; set; }
        public int PageSpeedHints { get; set; }
        public int PageSpeedPassedHints { get; set; }
        /// <summary>
        /// PerformanceHints and PageSpeedHints are separate pairs, as are SeoHints and
        /// SeoReportHints. None of these is computed from another, so each pair must be assigned on
        /// its own.
        /// </summary>
        public int PerformanceHints { get; set; }
        public int PerformancePassedHints { get; set; }
        public int MobileFriendlyHints { get; set; }
        public int MobileFriendlyPassedHints { get; set; }
        public int SecurityHints { get; set; }
        public int SecurityPassedHints { get; set; }
        public int AccessibilityHints { get; set; }
        public int AccessibilityPassedHints { get; set; }
        public int LinksHints { get; set; }
        public int LinksPassedHints { get; set; }
        public int OnPageHints { get; set; }
        public int OnPagePassedHints { get; set; }
        public int SeoHints { get; set; }
        public int SeoPassedHints { get; set; }
        public int SeoReportHints { get; set; }
        public int SeoReportPassedHints { get; set; }
        public int HtmlHints { get; set; }
        public int HtmlPassedHints { get; set; }
        public int ResourcesHints { get; set; }
        public int ResourcesPassedHints { get; set; }
        public int OrganicSearchTrafficHints { get; set; }
        public int OrganicSearchTrafficPassedHints { get; set; }
        public int XmlSitemapsHints { get; set; }
        public int XmlSitemapsPassedHints { get; set; }
        public int RenderedHints { get; set; }
        public int RenderedPassedHints { get; set; }

        /// <summary>
        /// TotalUrls and, further down, ScheduledCount carry HintIgnore. The Crawled...,
        /// Internal..., Resource... and External... counts around them do not, so these two are the
        /// only marked members in this block. TotalUrls is not computed from the crawled or
        /// internal counts below and starts at 0.
        /// </summary>
        [HintIgnore]
        public int TotalUrls { get; set; }
        /// <summary>
        /// The crawled counts are split by outcome: success, not found, redirected, disallowed,
        /// timed out, forbidden and error. The class does not check that the outcome counts add up
        /// to CrawledUrls. For example, CrawledUrls = 100 with CrawledSuccessUrls = 95 and
        /// CrawledNotFoundUrls = 10 is stored as given.
        /// </summary>
        public int CrawledUrls { get; set; }
        public int CrawledSuccessUrls { get; set; }
        public int CrawledNotFoundUrls { get; set; }
        public int CrawledRedirectedUrls { get; set; }
        public int CrawledDisallowedUrls { get; set; }
        public int CrawledTimedOutUrls { get; set; }
        public int CrawledForbiddenUrls { get; set; }
        public int CrawledErrorUrls { get; set; }
        /// <summary>
        /// The same outcome split repeats for internal, resource and external URLs. Each scope
        /// total, such as InternalUrls, is an ordinary settable int and not a sum of its outcome
        /// counts. Each outcome count is likewise independent of the matching Crawled... count
        /// above.
        /// </summary>
        public int InternalUrls { get; set; }
        public int InternalSuccessfulUrls { get; set; }
        public int InternalNotFoundUrls { get; set; }
        public int InternalRedirectedUrls { get; set; }
        public int InternalDisallowedUrls { get; set; }
        /// <summary>
        /// The only coverage figure inside the outcome split. Coverage for the redirected outcomes
        /// of internal, resource and external URLs is declared further down with the other redirect
        /// coverage. The remaining outcome counts have no coverage figure in this class.
        /// </summary>
        public decimal InternalDisallowedUrlsCoverage { get; set; }
        public int InternalTimedOutUrls { get; set; }
        public int InternalForbiddenUrls { get; set; }
        public int InternalErrorUrls { get; set; }
        public int ResourceUrls { get; set; }
        public int ResourceSuccessfulUrls { get; set; }
        public int ResourceNotFoundUrls { get; set; }
        public int ResourceRedirectedUrls { get; set; }
        public int ResourceDisallowedUrls { get; set; }
        public int ResourceTimedOutUrls { get; set; }
        public int ResourceForbiddenUrls { get; set; }
        public int ResourceErrorUrls { get; set; }
        public int ExternalUrls { get; set; }
        public int ExternalSuccessfulUrls { get; set; }
        public int ExternalNotFoundUrls { get; set; }
        /// <summary>
        /// Within this outcome split, only the external set has a Broken count. Internal broken
        /// URLs are counted separately by InternalBrokenUrls and its indexable triple further down,
        /// and nothing copies values between these properties.
        /// </summary>
        public int ExternalBrokenUrls { get; set; }
        public int ExternalRedirectedUrls { get; set; }
        public int ExternalTimedOutUrls { get; set; }
        public int ExternalForbiddenUrls { get; set; }
        public int ExternalErrorUrls { get; set; }
        /// <summary>
        /// AllBrokenLinks has its coverage directly after it, unlike most counts in this block. It
        /// is not derived from the internal, resource or external broken or not-found counts, so it
        /// has to be assigned explicitly.
        /// </summary>
        public int AllBrokenLinks { get; set; }
        public decimal AllBrokenLinksCoverage { get; set; }
        /// <summary>
        /// Marked with HintIgnore, like TotalUrls. UncrawledUrls below is not marked and is not
        /// computed from ScheduledCount, TotalUrls or CrawledUrls. The class stores all three as
        /// given, even when they do not agree.
        /// </summary>
        [HintIgnore]
        public int ScheduledCount { get; set; }
        public int UncrawledUrls { get; set; }
        /// <summary>
        /// The HTML and non-HTML counts split URLs by content type for internal and external
        /// scopes, with SubDomainUrls alongside. None of them is derived from InternalUrls or
        /// ExternalUrls; InternalAmpHtmlUrls is an independent count, not a part subtracted from
        /// InternalHtmlUrls.
        /// </summary>
        public int InternalHtmlUrls { get; set; }
        public int InternalSuccessfulHtmlUrls { get; set; }
        public int InternalAmpHtmlUrls { get; set; }
        public int InternalNonHtmlUrls { get; set; }
        public int ExternalHtmlUrls { get; set; }
        public int ExternalNonHtmlUrls { get; set; }
        public int SubDomainUrls { get; set; }
        /// <summary>
        /// These counts are stored, not computed. For example, InternalUrls = 100 and
        /// InternalSuccessfulUrls = 90 do not set InternalNotSuccessfulUrls to 10; it stays 0 until
        /// a caller assigns it. ResourceNotSuccessfulUrls behaves the same way with the resource
        /// counts.
        /// </summary>
        public int InternalNotSuccessfulUrls { get; set; }
        public int ResourceNotSuccessfulUrls { get; set; }
        public int LoadsUnsecureResources { get; set; }
        public decimal LoadsUnsecureResourcesCoverage { get; set; }
        /// <summary>
        /// BrokenResources has no coverage partner and is separate from ResourceNotFoundUrls and
        /// ResourceErrorUrls above. No arithmetic links it to them.
        /// </summary>
        public int BrokenResources { get; set; }
        /// <summary>
        /// These counts split resource, internal and external URLs by type: CSS, JavaScript and
        /// images. The type counts are not summed into ResourceUrls, InternalUrls or ExternalUrls,
        /// and other types have no count here, so the three never need to add up to the scope
        /// total.
        /// </summary>
        public int ResourceCssUrls { get; set; }
        public int ResourceJavaScriptUrls { get; set; }
        public int ResourceImagesUrls { get; set; }
        public int InternalCssUrls { get; set; }
        public int InternalJavaScriptUrls { get; set; }
        public int InternalImagesUrls { get; set; }
        public int ExternalCssUrls { get; set; }
        public int ExternalJavaScriptUrls { get; set; }
        public int ExternalImagesUrls { get; set; }
        /// <summary>
        /// Redirect problem counts for internal, external and resource URLs. Not every kind exists
        /// for every scope. ExternalRedirectHostChangedUrls has no internal or resource twin,
        /// ping-pong counts exist only for internal and resource, and MetaRefreshRedirectUrls
        /// carries no scope at all.
        /// </summary>
        public int InternalRedirectLoopUrls { get; set; }
        public int ExternalRedirectLoopUrls { get; set; }
        public int ResourceRedirectLoopUrls { get; set; }
        public int ExternalRedirectHostChangedUrls { get; set; }
        public int InternalBrokenRedirectUrls { get; set; }
        public int ExternalBrokenRedirectUrls { get; set; }
        public int ResourceBrokenRedirectUrls { get; set; }
        public int MetaRefreshRedirectUrls { get; set; }
        public int InternalRedirectPingPongUrls { get; set; }
        public int ResourceRedirectPingPongUrls { get; set; }
        /// <summary>
        /// Coverage figures for the redirected outcomes and the redirect problem counts, all
        /// declared after the counts rather than beside each one. Declaration order means nothing
        /// to the class itself, so pair each figure with its count by name.
        /// ExternalRedirectHostChangedUrlsCoverage comes last even though its count comes earlier.
        /// </summary>
        public decimal InternalRedirectedUrlsCoverage{ get; set; }
        public decimal InternalRedirectLoopUrlsCoverage{ get; set; }
        public decimal ExternalRedirectLoopUrlsCoverage{ get; set; }
        public decimal ResourceRedirectedUrlsCoverage{ get; set; }
        public decimal ResourceRedirectLoopUrlsCoverage{ get; set; }
        public decimal InternalBrokenRedirectUrlsCoverage{ get; set; }
        public decimal ExternalBrokenRedirectUrlsCoverage{ get; set; }
        public decimal ExternalRedirectedUrlsCoverage{ get; set; }
        public decimal ResourceBrokenRedirectUrlsCoverage{ get; set; }
        public decimal MetaRefreshRedirectUrlsCoverage{ get; set; }
        public decimal InternalRedirectPingPongUrlsCoverage{ get; set; }
        public decimal ResourceRedirectPingPongUrlsCoverage{ get; set; }
        public decimal ExternalRedirectHostChangedUrlsCoverage{ get; set; }
        /// <summary>
        /// From here to LinkedFromIsolatedCoverage, each count is followed directly by its
        /// coverage. The two values are still independent properties, and assigning one does
        /// nothing to the other.
        /// </summary>
        public int RedirectTrailingSlashMistmatch { get; set; }
        public decimal RedirectTrailingSlashMistmatchCoverage { get; set; }
        public int RedirectCaseNormalisation { get; set; }
        public decimal RedirectCaseNormalisationCoverage { get; set; }
        /// <summary>
        /// The FoundVia... counts and the LinkedFromIsolated pair are independent ints. The class
        /// keeps no per-URL data, so how many of these a single URL adds to depends only on the
        /// code that fills them in.
        /// </summary>
        public int FoundViaRedirect { get; set; }
        public decimal FoundViaRedirectCoverage { get; set; }
        public int FoundViaCanonical { get; set; }
        public decimal FoundViaCanonicalCoverage { get; set; }
        public int FoundViaAlternate { get; set; }
        public decimal FoundViaAlternateCoverage { get; set; }
        public int FoundViaNoindexFollow { get; set; }
        public decimal FoundViaNoindexFollowCoverage { get; set; }
        public int FoundViaIframe { get; set; }
        public decimal FoundViaIframeCoverage { get; set; }
        public int LinkedFromIsolated { get; set; }
        public decimal LinkedFromIsolatedCoverage { get; set; }
        /// <summary>
        /// Their coverage figures sit in a later coverage block and are declared in a different
        /// order there: JavaScript, then style sheets, then images. Pair them by name, not by
        /// position.
        /// </summary>
        public int DisallowedStyleSheets { get; set; }
        public int DisallowedJavascriptFiles { get; set; }
        public int DisallowedImages { get; set; }
        /// <summary>
        /// Canonical checks, one int each. Every count from CanonicalPointsToInternalUrl to
        /// ResponseAndRenderedCanonicalDiffer has a coverage figure in the later canonical coverage
        /// block. The ...Differs counts are separate from their plain counterparts and are not
        /// subtracted from them.
        /// </summary>
        public int CanonicalPointsToInternalUrl { get; set; }
        public int CanonicalPointsToExternalUrl { get; set; }
        public int CanonicalIsRelativeUrl { get; set; }
        public int CanonicalPointsToHomepage { get; set; }
        public int CanonicalIsMalformedOrEmpty { get; set; }
        public int CanonicalPointsToHTTP { get; set; }
        public int CanonicalPointsToHTTPS { get; set; }
        public int CanonicalLinkHasInvalidAttributes { get; set; }
        public int CanonicalHasSuperfluousAttributes { get; set; }
        public int CanonicalOutsideOfHead { get; set; }
        public int CanonicalFoundMoreThanOnce { get; set; }
        public int CanonicalFoundMoreThanOnceAndDiffers { get; set; }
        public int CanonicalLinkAndHttpHeaderFound { get; set; }
        public int CanonicalLinkAndHttpHeaderFoundDiffers { get; set; }
        public int CanonicalLoopUrls { get; set; }
        public int CanonicalPointsToCanonicalUrls { get; set; }
        public int CanonicalPointsToDisallowedUrls { get; set; }
        public int CanonicalPointsToNoindexUrls { get; set; }
        public int CanonicalPointsToErrorUrls { get; set; }
        public int CanonicalPointsToNotFoundUrls { get; set; }
        public int CanonicalPointsToRedirectUrls { get; set; }
        /// <summary>
        /// CanonicalOnlyFoundInRenderedDom and ResponseAndRenderedCanonicalDiffer are distinct from
        /// UrlsWithCanonicalOnlyInRenderedHtml and UrlsWithResponseRenderedCanonicalMismatch,
        /// declared much further down with indexable triples. The class never copies one pair into
        /// the other.
        /// </summary>
        public int CanonicalOnlyFoundInRenderedDom { get; set; }
        public int ResponseAndRenderedCanonicalDiffer { get; set; }
        /// <summary>
        /// Noindex and nofollow directive counts. Each ...Differs count is its own property, not a
        /// part of the ...FoundInMetaAndHttpHeader count before it. RobotsMetaInBody is the only
        /// one here with its coverage directly after it.
        /// </summary>
        public int NoindexFoundMoreThanOnce { get; set; }
        public int NoindexFoundInMetaAndHttpHeader { get; set; }
        public int NoindexFoundInMetaAndHttpHeaderDiffers { get; set; }
        public int RobotsMetaInBody { get; set; }
        public decimal RobotsMetaInBodyCoverage { get; set; }
        /// <summary>
        /// IndexableHtmlUrls and NonIndexableHtmlUrls are both stored. Neither is InternalHtmlUrls
        /// minus the other, and both start at 0. Of this group, only NofollowUrls,
        /// NonIndexableHtmlUrls, NoindexHtmlUrls, NoindexNofollowUrls and
        /// CanonicalizedNoindexNofollowUrls get coverage figures, declared later; IndexableHtmlUrls
        /// and DisallowedUrls get none.
        /// </summary>
        public int IndexableHtmlUrls { get; set; }
        public int NofollowUrls { get; set; }
        public int NonIndexableHtmlUrls { get; set; }
        public int NoindexHtmlUrls { get; set; }
        public int NoindexNofollowUrls { get; set; }
        public int CanonicalizedNoindexNofollowUrls { get; set; }
        public int DisallowedUrls { get; set; }
        public int NofollowFoundMoreThanOnce { get; set; }
        public int NofollowFoundInMetaAndHttpHeader { get; set; }
        public int NofollowFoundInMetaAndHttpHeaderDiffers { get; set; }
        /// <summary>
        /// Directive usage counts, one int each. All of them, from ContainsDataNosnippet to
        /// UrlsWithUnavailableAfter, have coverage figures at the end of the later robots coverage
        /// block, declared in the same order.
        /// </summary>
        public int ContainsDataNosnippet { get; set; }
        public int UrlsWithNoCache { get; set; }
        public int UrlsWithNoArchive { get; set; }
        public int UrlsWithNoSitelinksSearchBox { get; set; }
        public int UrlsWithNoSnippet { get; set; }
        public int UrlsWithIndexIfEmbedded { get; set; }
        public int UrlsWithMaxSnippet { get; set; }
        public int UrlsWithMaxImagePreview { get; set; }
        public int UrlsWithMaxVideoPreview { get; set; }
        public int UrlsWithNoTranslate { get; set; }
        public int UrlsWithNoImageIndex { get; set; }
        public int UrlsWithUnavailableAfter { get; set; }
        /// <summary>
        /// Paired with its coverage on the next line. The limit it refers to is not held anywhere
        /// in this class, so the count depends only on the assigning code.
        /// </summary>
        public int InternalHtmlExceedsGoogleFileSizeLimit { get; set; }
        public decimal InternalHtmlExceedsGoogleFileSizeLimitCoverage { get; set; }
        /// <summary>
        /// From here, each check appears as a triple: the plain count, then ...Indexable, then
        /// ...NotIndexable. Nothing in the class adds the two halves or compares them with the
        /// plain count. For example, InternalBrokenUrls = 10 with 6 indexable and 3 not indexable
        /// is stored unchanged, even though 6 + 3 is 9.
        /// </summary>
        public int InternalBrokenUrls { get; set; }
        public int InternalBrokenUrlsIndexable { get; set; }
        public int InternalBrokenUrlsNotIndexable { get; set; }
        /// <summary>
        /// The query-string and URL-path checks keep the same triple shape. Their coverage triples
        /// are in the block after UrlsWithMixedProtocols, except for the session-id and tracking
        /// groups, whose coverage triples follow their ints directly. Look for each coverage by
        /// name, not in one fixed place.
        /// </summary>
        public int InternalQueryStringContainsQuestionMark { get; set; }
        public int InternalQueryStringContainsQuestionMarkIndexable { get; set; }
        public int InternalQueryStringContainsQuestionMarkNotIndexable { get; set; }
        public int InternalQueryStringExceedsThreeKeys { get; set; }
        public int InternalQueryStringExceedsThreeKeysIndexable { get; set; }
        public int InternalQueryStringExceedsThreeKeysNotIndexable { get; set; }
        public int InternalQueryStringContainsSortedParameters { get; set; }
        public int InternalQueryStringContainsSortedParametersIndexable { get; set; }
        public int InternalQueryStringContainsSortedParametersNotIndexable { get; set; }
        public int InternalQueryStringContainsSearchParameters { get; set; }
        public int InternalQueryStringContainsSearchParametersIndexable { get; set; }
        public int InternalQueryStringContainsSearchParametersNotIndexable { get; set; }
        public int InternalQueryStringContainsPaginatedParameters { get; set; }
        public int InternalQueryStringContainsPaginatedParametersIndexable { get; set; }
        public int InternalQueryStringContainsPaginatedParametersNotIndexable { get; set; }
        public int InternalUrlPathContainRepetitiveElements { get; set; }
        public int InternalUrlPathContainRepetitiveElementsIndexable { get; set; }
        public int InternalUrlPathContainRepetitiveElementsNotIndexable { get; set; }
        public int InternalUrlPathContainDoubleSlash { get; set; }
        public int InternalUrlPathContainDoubleSlashIndexable { get; set; }
        public int InternalUrlPathContainDoubleSlashNotIndexable { get; set; }
        public int InternalUrlContainNonLowerCaseCharacters { get; set; }
        public int InternalUrlContainNonLowerCaseCharactersIndexable { get; set; }
        public int InternalUrlContainNonLowerCaseCharactersNotIndexable { get; set; }
        public int InternalUrlContainSpaceCharacters { get; set; }
        public int InternalUrlContainSpaceCharactersIndexable { get; set; }
        public int InternalUrlContainSpaceCharactersNotIndexable { get; set; }
        public int InternalUrlContainNonAsciiCharacters { get; set; }
        public int InternalUrlContainNonAsciiCharactersIndexable { get; set; }
        public int InternalUrlContainNonAsciiCharactersNotIndexable { get; set; }
        public int InternalQueryStringContainRepetitiveParameters { get; set; }
        public int InternalQueryStringContainRepetitiveParametersIndexable { get; set; }
        public int InternalQueryStringContainRepetitiveParametersNotIndexable { get; set; }
        public int InternalQueryStringContainsSessionIdParameters { get; set; }
        public int InternalQueryStringContainsSessionIdParametersIndexable { get; set; }
        public int InternalQueryStringContainsSessionIdParametersNotIndexable { get; set; }
        /// <summary>
        /// Each coverage in this triple is independent. Setting the plain coverage does not rescale
        /// the indexable or not-indexable coverage, and no value is derived from
        /// InternalQueryStringContainsSessionIdParameters.
        /// </summary>
        public decimal InternalQueryStringContainsSessionIdParametersCoverage{ get; set; }
        public decimal InternalQueryStringContainsSessionIdParametersIndexableCoverage{ get; set; }
        public decimal InternalQueryStringContainsSessionIdParametersNotIndexableCoverage{ get; set; }
        public int InternalQueryStringContainsTrackingParameters { get; set; }
        public int InternalQueryStringContainsTrackingParametersIndexable { get; set; }
        public int InternalQueryStringContainsTrackingParametersNotIndexable { get; set; }
        public decimal InternalQueryStringContainsTrackingParametersCoverage{ get; set; }
        public decimal InternalQueryStringContainsTrackingParametersIndexableCoverage{ get; set; }
        public decimal InternalQueryStringContainsTrackingParametersNotIndexableCoverage{ get; set; }
        /// <summary>
        /// UrlsWithMixedProtocols ends the triple group. Its coverage triple is the last triple in
        /// the next block, after the repetitive-parameters figures.
        /// </summary>
        public int UrlsWithMixedProtocols { get; set; }
        public int UrlsWithMixedProtocolsIndexable { get; set; }
        public int UrlsWithMixedProtocolsNotIndexable { get; set; }

		/// <summary>
		/// Coverage triples matching the count triples above, in the same order. Each of the three
		/// decimals is set separately, so InternalBrokenUrlsCoverage is not recomputed when
		/// InternalBrokenUrlsIndexableCoverage changes, and none of them changes when a count
		/// changes.
		/// </summary>
		public decimal InternalBrokenUrlsCoverage { get; set; }
		public decimal InternalBrokenUrlsIndexableCoverage { get; set; }
		public decimal InternalBrokenUrlsNotIndexableCoverage { get; set; }
		public decimal InternalQueryStringContainsQuestionMarkCoverage { get; set; }
		public decimal InternalQueryStringContainsQuestionMarkIndexableCoverage { get; set; }
		public decimal InternalQueryStringContainsQuestionMarkNotIndexableCoverage { get; set; }
		public decimal InternalQueryStringExceedsThreeKeysCoverage { get; set; }
		public decimal InternalQueryStringExceedsThreeKeysIndexableCoverage { get; set; }
		public decimal InternalQueryStringExceedsThreeKeysNotIndexableCoverage { get; set; }
		public decimal InternalQueryStringContainsSortedParametersCoverage { get; set; }
		public decimal InternalQueryStringContainsSortedParametersIndexableCoverage { get; set; }
		public decimal InternalQueryStringContainsSortedParametersNotIndexableCoverage { get; set; }
		public decimal InternalQueryStringContainsSearchParametersCoverage { get; set; }
		public decimal InternalQueryStringContainsSearchParametersIndexableCoverage { get; set; }
		public decimal InternalQueryStringContainsSearchParametersNotIndexableCoverage { get; set; }
		public decimal InternalQueryStringContainsPaginatedParametersCoverage { get; set; }
		public decimal InternalQueryStringContainsPaginatedParametersIndexableCoverage { get; set; }
		public decimal InternalQueryStringContainsPaginatedParametersNotIndexableCoverage { get; set; }
		public decimal InternalUrlPathContainRepetitiveElementsCoverage { get; set; }
		public decimal InternalUrlPathContainRepetitiveElementsIndexableCoverage { get; set; }
		public decimal InternalUrlPathContainRepetitiveElementsNotIndexableCoverage { get; set; }
		public decimal InternalUrlPathContainDoubleSlashCoverage { get; set; }
		public decimal InternalUrlPathContainDoubleSlashIndexableCoverage { get; set; }
		public decimal InternalUrlPathContainDoubleSlashNotIndexableCoverage { get; set; }
		public decimal InternalUrlContainNonLowerCaseCharactersCoverage { get; set; }
		public decimal InternalUrlContainNonLowerCaseCharactersIndexableCoverage { get; set; }
		public decimal InternalUrlContainNonLowerCaseCharactersNotIndexableCoverage { get; set; }
		public decimal InternalUrlContainSpaceCharactersCoverage { get; set; }
		public decimal InternalUrlContainSpaceCharactersIndexableCoverage { get; set; }
		public decimal InternalUrlContainSpaceCharactersNotIndexableCoverage { get; set; }
		public decimal InternalUrlContainNonAsciiCharactersCoverage { get; set; }
		public decimal InternalUrlContainNonAsciiCharactersIndexableCoverage { get; set; }
		public decimal InternalUrlContainNonAsciiCharactersNotIndexableCoverage { get; set; }
		public decimal InternalQueryStringContainRepetitiveParametersCoverage { get; set; }
		public decimal InternalQueryStringContainRepetitiveParametersIndexableCoverage { get; set; }
		public decimal InternalQueryStringContainRepetitiveParametersNotIndexableCoverage { get; set; }
		public decimal UrlsWithMixedProtocolsCoverage { get; set; }
		public decimal UrlsWithMixedProtocolsIndexableCoverage { get; set; }
		public decimal UrlsWithMixedProtocolsNotIndexableCoverage { get; set; }
		/// <summary>
		/// Coverage for DisallowedJavascriptFiles, DisallowedStyleSheets and DisallowedImages. The
		/// order here differs from the order of the counts, which start with style sheets.
		/// </summary>
		public decimal DisallowedJavascriptFilesCoverage { get; set; }
		public decimal DisallowedStyleSheetsCoverage { get; set; }
		public decimal DisallowedImagesCoverage { get; set; }
		/// <summary>
		/// One coverage figure for each canonical count, in the same order as the counts. Each pair
		/// is two unrelated properties as far as the class is concerned.
		/// </summary>
		public decimal CanonicalPointsToInternalUrlCoverage { get; set; }
		public decimal CanonicalPointsToExternalUrlCoverage { get; set; }
		public decimal CanonicalIsRelativeUrlCoverage { get; set; }
		public decimal CanonicalPointsToHomepageCoverage { get; set; }
		public decimal CanonicalIsMalformedOrEmptyCoverage { get; set; }
		public decimal CanonicalPointsToHTTPCoverage { get; set; }
		public decimal CanonicalPointsToHTTPSCoverage { get; set; }
		public decimal CanonicalLinkHasInvalidAttributesCoverage { get; set; }
		public decimal CanonicalHasSuperfluousAttributesCoverage { get; set; }
		public decimal CanonicalOutsideOfHeadCoverage { get; set; }
		public decimal CanonicalFoundMoreThanOnceCoverage { get; set; }
		public decimal CanonicalFoundMoreThanOnceAndDiffersCoverage { get; set; }
		public decimal CanonicalLinkAndHttpHeaderFoundCoverage { get; set; }
		public decimal CanonicalLinkAndHttpHeaderFoundDiffersCoverage { get; set; }
		public decimal CanonicalLoopUrlsCoverage { get; set; }
		public decimal CanonicalPointsToCanonicalUrlsCoverage { get; set; }
		public decimal CanonicalPointsToDisallowedUrlsCoverage { get; set; }
		public decimal CanonicalPointsToNoindexUrlsCoverage { get; set; }
		public decimal CanonicalPointsToErrorUrlsCoverage { get; set; }
		public decimal CanonicalPointsToNotFoundUrlsCoverage { get; set; }
		public decimal CanonicalPointsToRedirectUrlsCoverage { get; set; }
		public decimal CanonicalOnlyFoundInRenderedDomCoverage { get; set; }
		public decimal ResponseAndRenderedCanonicalDifferCoverage { get; set; }
		/// <summary>
		/// Coverage for the noindex and nofollow directive counts and the indexability counts.
		/// There is no figure here for RobotsMetaInBody, whose coverage sits next to its count, or
		/// for IndexableHtmlUrls and DisallowedUrls, which have none.
		/// </summary>
		public decimal NoindexFoundMoreThanOnceCoverage { get; set; }
		public decimal NoindexFoundInMetaAndHttpHeaderCoverage { get; set; }
		public decimal NoindexFoundInMetaAndHttpHeaderDiffersCoverage { get; set; }
		public decimal NofollowUrlsCoverage { get; set; }
		public decimal NonIndexableHtmlUrlsCoverage { get; set; }
		public decimal NoindexHtmlUrlsCoverage { get; set; }
		public decimal NoindexNofollowUrlsCoverage { get; set; }
		public decimal CanonicalizedNoindexNofollowUrlsCoverage { get; set; }
		public decimal NofollowFoundMoreThanOnceCoverage { get; set; }
		public decimal NofollowFoundInMetaAndHttpHeaderCoverage { get; set; }
		public decimal NofollowFoundInMetaAndHttpHeaderDiffersCoverage { get; set; }
		/// <summary>
		/// Coverage for the directive usage counts, ending the block. As elsewhere, each value is
		/// only what was assigned; nothing checks it against SitemapUrls, CrawledUrls or any other
		/// total.
		/// </summary>
		public decimal ContainsDataNosnippetCoverage { get; set; }
		public decimal UrlsWithNoCacheCoverage { get; set; }
		public decimal UrlsWithNoArchiveCoverage { get; set; }
		public decimal UrlsWithNoSitelinksSearchBoxCoverage { get; set; }
		public decimal UrlsWithNoSnippetCoverage { get; set; }
		public decimal UrlsWithIndexIfEmbeddedCoverage { get; set; }
		public decimal UrlsWithMaxSnippetCoverage { get; set; }
		public decimal UrlsWithMaxImagePreviewCoverage { get; set; }
		public decimal UrlsWithMaxVideoPreviewCoverage { get; set; }
		public decimal UrlsWithNoTranslateCoverage { get; set; }
		public decimal UrlsWithNoImageIndexCoverage { get; set; }
		public decimal UrlsWithUnavailableAfterCoverage { get; set; }

		/// <summary>
		/// Counts for Amp URLs and the canonical URLs they point to. ExternalAmpUrls, AmpUrls,
		/// UrlsWithAmpUrls and the two sitemap counts have no coverage figure. Every count from
		/// UrlsMissingAmpAlternative on is paired in the next block. AmpUrlsNotFoundInSitemaps is
		/// not AmpUrls minus AmpUrlsFoundInSitemaps: with AmpUrls = 50 and found = 30, the
		/// not-found count stays at whatever was assigned.
		/// </summary>
		public int ExternalAmpUrls { get; set; }
        public int AmpUrls { get; set; }
        public int UrlsWithAmpUrls { get; set; }
        public int AmpUrlsFoundInSitemaps { get; set; }
        public int AmpUrlsNotFoundInSitemaps { get; set; }
        public int UrlsMissingAmpAlternative { get; set; }
        public int AmpUrlNotAmpHtml { get; set; }
        public int AmpUrlLoops { get; set; }
        public int SelfReferencingAmpUrls { get; set; }
        public int AmpUrlsMissingCanonical { get; set; }
        public int AmpUrlsNotFound { get; set; }
        public int AmpUrlsForbidden { get; set; }
        public int AmpUrlsRedirect { get; set; }
        public int AmpUrlsDisallowed { get; set; }
        public int AmpUrlsError { get; set; }
        public int AmpUrlsCanonicalized { get; set; }
        public int AmpUrlsNoindex { get; set; }
        public int AmpCanonicalUrlsNotFound { get; set; }
        public int AmpCanonicalUrlsForbidden { get; set; }
        public int AmpCanonicalUrlsRedirect { get; set; }
        public int AmpCanonicalUrlsDisallowed { get; set; }
        public int AmpUrlOnlyFoundInRenderedDom { get; set; }
        public int AmpCanonicalUrlsError { get; set; }
        public int AmpCanonicalUrlsNotIndexable { get; set; }
        public int AmpCanonicalUrlsCanonicalized { get; set; }
        public int AmpCanonicalUrlsNoindex { get; set; }
        public int AmpInvalid { get; set; }

		/// <summary>
		/// Coverage figures for the Amp counts, from UrlsMissingAmpAlternative to AmpInvalid, in
		/// the same order as the counts. After AmpInvalidCoverage, the link-check triples begin
		/// without a blank line, but they form a separate group.
		/// </summary>
		public decimal UrlsMissingAmpAlternativeCoverage { get; set; }
		public decimal AmpUrlNotAmpHtmlCoverage { get; set; }
		public decimal AmpUrlLoopsCoverage { get; set; }
		public decimal SelfReferencingAmpUrlsCoverage { get; set; }
		public decimal AmpUrlsMissingCanonicalCoverage { get; set; }
		public decimal AmpUrlsNotFoundCoverage { get; set; }
		public decimal AmpUrlsForbiddenCoverage { get; set; }
		public decimal AmpUrlsRedirectCoverage { get; set; }
		public decimal AmpUrlsDisallowedCoverage { get; set; }
		public decimal AmpUrlsErrorCoverage { get; set; }
		public decimal AmpUrlsCanonicalizedCoverage { get; set; }
		public decimal AmpUrlsNoindexCoverage { get; set; }
		public decimal AmpCanonicalUrlsNotFoundCoverage { get; set; }
		public decimal AmpCanonicalUrlsForbiddenCoverage { get; set; }
		public decimal AmpCanonicalUrlsRedirectCoverage { get; set; }
		public decimal AmpCanonicalUrlsDisallowedCoverage { get; set; }
		public decimal AmpUrlOnlyFoundInRenderedDomCoverage { get; set; }
		public decimal AmpCanonicalUrlsErrorCoverage { get; set; }
		public decimal AmpCanonicalUrlsNotIndexableCoverage { get; set; }
		public decimal AmpCanonicalUrlsCanonicalizedCoverage { get; set; }
		public decimal AmpCanonicalUrlsNoindexCoverage { get; set; }
		public decimal AmpInvalidCoverage { get; set; }
		/// <summary>
		/// Link-check counts, mostly in triples. UrlsWithBrokenOnPageBookmarks gets coverage only
		/// for its plain count, and UrlsWithNoLinks gets no coverage at all. Most other triples
		/// here have a full coverage triple in the block after OrphanedNextPrevUrl.
		/// </summary>
		public int UrlsWithBrokenOnPageBookmarks { get; set; }
        public int UrlsWithBrokenOnPageBookmarksIndexable { get; set; }
        public int UrlsWithBrokenOnPageBookmarksNotIndexable { get; set; }
        public int UrlsWithNofollowedIncomingLinks { get; set; }
        public int UrlsWithNofollowedIncomingLinksIndexable { get; set; }
        public int UrlsWithNofollowedIncomingLinksNotIndexable { get; set; }
        public int UrlsWithNoOutgoingLinks { get; set; }
        public int UrlsWithNoOutgoingLinksIndexable { get; set; }
        public int UrlsWithNoOutgoingLinksNotIndexable { get; set; }
        /// <summary>
        /// OrphanedUrls is separate from OrphanedCanonicalUrl, OrphanedNextPrevUrl and
        /// OrphanUrlsWithOrganicVisits further down. None of these is a subset computed from
        /// another.
        /// </summary>
        public int OrphanedUrls { get; set; }
        public int OrphanedUrlsIndexable { get; set; }
        public int OrphanedUrlsNotIndexable { get; set; }
        public int UrlsWithNoLinks { get; set; }
        public int UrlsWithNoLinksIndexable { get; set; }
        public int UrlsWithNoLinksNotIndexable { get; set; }
        public int UrlsWithOnlyOneFollowedLink { get; set; }
        public int UrlsWithOnlyOneFollowedLinkIndexable { get; set; }
        public int UrlsWithOnlyOneFollowedLinkNotIndexable { get; set; }
        /// <summary>
        /// These four are single counts with no indexable split. Each has one coverage figure in
        /// the later link coverage block.
        /// </summary>
        public int UrlsLinkingToNoindexAndNofollowUrls { get; set; }
        public int UrlsLinkingToDisallowedUrls { get; set; }
        public int UrlsLinkingToCanonicalizedUrls { get; set; }
        public int UrlsLinkingToRedirectingUrls { get; set; }
        /// <summary>
        /// This triple has the same shape as the others. The class records only the numbers it is
        /// given and holds no link graph from which they could be checked.
        /// </summary>
        public int CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRank { get; set; }
        public int CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRankIndexable { get; set; }
        public int CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRankNotIndexable { get; set; }
        public int HasAnchorWithUrlInOnclickAttribute { get; set; }
        public int HasAnchorWithUrlInOnclickAttributeIndexable { get; set; }
        public int HasAnchorWithUrlInOnclickAttributeNotIndexable { get; set; }
        public int HasAnchorWithMalformedHref { get; set; }
        public int HasAnchorWithMalformedHrefIndexable { get; set; }
        public int HasAnchorWithMalformedHrefNotIndexable { get; set; }
        public int HasAnchorWithNoText { get; set; }
        public int HasAnchorWithNoTextIndexable { get; set; }
        public int HasAnchorWithNoTextNotIndexable { get; set; }
        public int HasAnchorWithNonDescriptiveText { get; set; }
        public int HasAnchorWithNonDescriptiveTextIndexable { get; set; }
        public int HasAnchorWithNonDescriptiveTextNotIndexable { get; set; }
        public int HasIncomingFollowLinksWithNonDescriptiveText { get; set; }
        public int HasIncomingFollowLinksWithNonDescriptiveTextIndexable { get; set; }
        public int HasIncomingFollowLinksWithNonDescriptiveTextNotIndexable { get; set; }
        public int HasImageAnchorWithNoAltText { get; set; }
        public int HasImageAnchorWithNoAltTextIndexable { get; set; }
        public int HasImageAnchorWithNoAltTextNotIndexable { get; set; }
        public int HasAnchorWithEmptyHref { get; set; }
        public int HasAnchorWithEmptyHrefIndexable { get; set; }
        public int HasAnchorWithEmptyHrefNotIndexable { get; set; }
        public int LinksAreMixOfFollowAndNofollow { get; set; }
        public int LinksAreMixOfFollowAndNofollowIndexable { get; set; }
        public int LinksAreMixOfFollowAndNofollowNotIndexable { get; set; }
        public int HasLinkWithLeadingOrTrailingWhitespaceCharacters { get; set; }
        public int HasLinkWithLeadingOrTrailingWhitespaceCharactersIndexable { get; set; }
        public int HasLinkWithLeadingOrTrailingWhitespaceCharactersNotIndexable { get; set; }
        public int HasLinkWithUsernameAndPasswordInUrl { get; set; }
        public int HasLinkWithUsernameAndPasswordInUrlIndexable { get; set; }
        public int HasLinkWithUsernameAndPasswordInUrlNotIndexable { get; set; }
        public int HasLinkPointToNoHttpProtocol { get; set; }
        public int HasLinkPointToNoHttpProtocolIndexable { get; set; }
        public int HasLinkPointToNoHttpProtocolNotIndexable { get; set; }
        public int HttpsUrlLinkingToHttpUrl { get; set; }
        public int HttpsUrlLinkingToHttpUrlIndexable { get; set; }
        public int HttpsUrlLinkingToHttpUrlNotIndexable { get; set; }
        /// <summary>
        /// InternalHttpUrls stands alone with no coverage. HttpUrls has an indexable triple, with
        /// its coverage triple directly after it rather than in the link coverage block. The class
        /// does not derive HttpUrls from InternalHttpUrls.
        /// </summary>
        public int InternalHttpUrls { get; set; }
        public int HttpUrls { get; set; }
        public int HttpUrlsIndexable { get; set; }
        public int HttpUrlsNotIndexable { get; set; }
        public decimal HttpUrlsCoverage { get; set; }
        public decimal HttpUrlsIndexableCoverage { get; set; }
        public decimal HttpUrlsNotIndexableCoverage { get; set; }
        public int HasAnchorReferencingLocalHost { get; set; }
        public int HasAnchorReferencingLocalHostIndexable { get; set; }
        public int HasAnchorReferencingLocalHostNotIndexable { get; set; }
        public int HasAnchorReferencingFilePath { get; set; }
        public int HasAnchorReferencingFilePathIndexable { get; set; }
        public int HasAnchorReferencingFilePathNotIndexable { get; set; }
        public int OrphanedCanonicalUrl { get; set; }
        public int OrphanedCanonicalUrlIndexable { get; set; }
        public int OrphanedCanonicalUrlNotIndexable { get; set; }
        public int OrphanedNextPrevUrl { get; set; }
        public int OrphanedNextPrevUrlIndexable { get; set; }
        public int OrphanedNextPrevUrlNotIndexable { get; set; }

		/// <summary>
		/// Coverage for the link checks, in triples except for
		/// UrlsWithBrokenOnPageBookmarksCoverage, which is a single figure, and the four
		/// UrlsLinkingTo... figures, which are single too. HttpUrls coverage is not repeated here,
		/// since it was declared next to its count.
		/// </summary>
		public decimal UrlsWithBrokenOnPageBookmarksCoverage { get; set; }
		public decimal UrlsWithNofollowedIncomingLinksCoverage { get; set; }
		public decimal UrlsWithNofollowedIncomingLinksIndexableCoverage { get; set; }
		public decimal UrlsWithNofollowedIncomingLinksNotIndexableCoverage { get; set; }
		public decimal UrlsWithNoOutgoingLinksCoverage { get; set; }
		public decimal UrlsWithNoOutgoingLinksIndexableCoverage { get; set; }
		public decimal UrlsWithNoOutgoingLinksNotIndexableCoverage { get; set; }
		public decimal OrphanedUrlsCoverage { get; set; }
		public decimal OrphanedUrlsIndexableCoverage { get; set; }
		public decimal OrphanedUrlsNotIndexableCoverage { get; set; }
		public decimal UrlsWithOnlyOneFollowedLinkCoverage { get; set; }
		public decimal UrlsWithOnlyOneFollowedLinkIndexableCoverage { get; set; }
		public decimal UrlsWithOnlyOneFollowedLinkNotIndexableCoverage { get; set; }
		public decimal UrlsLinkingToNoindexAndNofollowUrlsCoverage { get; set; }
		public decimal UrlsLinkingToDisallowedUrlsCoverage { get; set; }
		public decimal UrlsLinkingToCanonicalizedUrlsCoverage { get; set; }
		public decimal UrlsLinkingToRedirectingUrlsCoverage { get; set; }
		public decimal CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRankCoverage { get; set; }
		public decimal CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRankIndexableCoverage { get; set; }
		public decimal CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRankNotIndexableCoverage { get; set; }
		public decimal HasAnchorWithUrlInOnclickAttributeCoverage { get; set; }
		public decimal HasAnchorWithUrlInOnclickAttributeIndexableCoverage { get; set; }
		public decimal HasAnchorWithUrlInOnclickAttributeNotIndexableCoverage { get; set; }
		public decimal HasAnchorWithMalformedHrefCoverage { get; set; }
		public decimal HasAnchorWithMalformedHrefIndexableCoverage { get; set; }
		public decimal HasAnchorWithMalformedHrefNotIndexableCoverage { get; set; }
		public decimal HasAnchorWithNoTextCoverage { get; set; }
		public decimal HasAnchorWithNoTextIndexableCoverage { get; set; }
		public decimal HasAnchorWithNoTextNotIndexableCoverage { get; set; }
		public decimal HasAnchorWithNonDescriptiveTextCoverage { get; set; }
		public decimal HasAnchorWithNonDescriptiveTextIndexableCoverage { get; set; }
		public decimal HasAnchorWithNonDescriptiveTextNotIndexableCoverage { get; set; }
		public decimal HasIncomingFollowLinksWithNonDescriptiveTextCoverage { get; set; }
		public decimal HasIncomingFollowLinksWithNonDescriptiveTextIndexableCoverage { get; set; }
		public decimal HasIncomingFollowLinksWithNonDescriptiveTextNotIndexableCoverage { get; set; }
		public decimal HasImageAnchorWithNoAltTextCoverage { get; set; }
		public decimal HasImageAnchorWithNoAltTextIndexableCoverage { get; set; }
		public decimal HasImageAnchorWithNoAltTextNotIndexableCoverage { get; set; }
		public decimal HasAnchorWithEmptyHrefCoverage { get; set; }
		public decimal HasAnchorWithEmptyHrefIndexableCoverage { get; set; }
		public decimal HasAnchorWithEmptyHrefNotIndexableCoverage { get; set; }
		public decimal LinksAreMixOfFollowAndNofollowCoverage { get; set; }
		public decimal LinksAreMixOfFollowAndNofollowIndexableCoverage { get; set; }
		public decimal LinksAreMixOfFollowAndNofollowNotIndexableCoverage { get; set; }
		public decimal HasLinkWithLeadingOrTrailingWhitespaceCharactersCoverage { get; set; }
		public decimal HasLinkWithLeadingOrTrailingWhitespaceCharactersIndexableCoverage { get; set; }
		public decimal HasLinkWithLeadingOrTrailingWhitespaceCharactersNotIndexableCoverage { get; set; }
		public decimal HasLinkWithUsernameAndPasswordInUrlCoverage { get; set; }
		public decimal HasLinkWithUsernameAndPasswordInUrlIndexableCoverage { get; set; }
		public decimal HasLinkWithUsernameAndPasswordInUrlNotIndexableCoverage { get; set; }
		public decimal HasLinkPointToNoHttpProtocolCoverage { get; set; }
		public decimal HasLinkPointToNoHttpProtocolIndexableCoverage { get; set; }
		public decimal HasLinkPointToNoHttpProtocolNotIndexableCoverage { get; set; }
		public decimal HttpsUrlLinkingToHttpUrlCoverage { get; set; }
		public decimal HttpsUrlLinkingToHttpUrlIndexableCoverage { get; set; }
		public decimal HttpsUrlLinkingToHttpUrlNotIndexableCoverage { get; set; }
		public decimal HasAnchorReferencingLocalHostCoverage { get; set; }
		public decimal HasAnchorReferencingLocalHostIndexableCoverage { get; set; }
		public decimal HasAnchorReferencingLocalHostNotIndexableCoverage { get; set; }
		public decimal HasAnchorReferencingFilePathCoverage { get; set; }
		public decimal HasAnchorReferencingFilePathIndexableCoverage { get; set; }
		public decimal HasAnchorReferencingFilePathNotIndexableCoverage { get; set; }
		public decimal OrphanedCanonicalUrlCoverage { get; set; }
		public decimal OrphanedCanonicalUrlIndexableCoverage { get; set; }
		public decimal OrphanedCanonicalUrlNotIndexableCoverage { get; set; }
		public decimal OrphanedNextPrevUrlCoverage { get; set; }
		public decimal OrphanedNextPrevUrlIndexableCoverage { get; set; }
		public decimal OrphanedNextPrevUrlNotIndexableCoverage { get; set; }

		/// <summary>
		/// Hreflang-related counts, one int each. Most have a coverage figure in the block after
		/// HreflangHosts and UniqueHreflangAnnotations. PossibleHreflangUrls, ExternalHreflangUrls
		/// and UrlsWithHtmlHreflangAnnotations have none. UrlsWithHreflangAnnotations is not the
		/// sum of the HTTP header, HTML and sitemap counts above it.
		/// </summary>
		public int PossibleHreflangUrls { get; set; }
        public int ExternalHreflangUrls { get; set; }
        public int MixedXDefaultAndHreflang { get; set; }
        public int HreflangUrlMissingCanonical { get; set; }
        public int HasDisallowedOutgoingHreflang { get; set; }
        public int HasCanonicalOutgoingHreflang { get; set; }
        public int HasNoindexedOutgoingHreflang { get; set; }
        public int UrlsMissingHtmlLang { get; set; }
        public int UrlsWithInvalidHtmlLang { get; set; }
        public int UrlsMissingHreflangAnnotations { get; set; }
        public int MissingSelfReferenceHreflangAnnotations { get; set; }
        public int OutgoingBrokenHreflangUrls { get; set; }
        public int OutgoingRedirectHreflangUrls { get; set; }
        public int UrlsWithRelativeHreflangUrls { get; set; }
        public int UrlsWithDuplicateIncomingHreflangAnnotations { get; set; }
        public int UrlsWithDuplicateOutgoingHreflangAnnotations { get; set; }
        public int ContainsDuplicateOutgoingHreflangUrls { get; set; }
        public int InvalidIncomingHreflangAnnotations { get; set; }
        public int InvalidOutgoingHreflangAnnotations { get; set; }
        public int MissingReciprocalHreflangAnnotations { get; set; }
        public int CanonicalizedUrlsWithHreflangAnnotations { get; set; }
        public int NoindexedUrlsWithHreflangAnnotations { get; set; }
        public int DisallowedUrlsWithHreflangAnnotations { get; set; }
        public int UrlsWithHreflangHtmlLanguageMismatchs { get; set; }
        public int UrlsWithHreflangMissingHtmlLanguage { get; set; }
        public int UrlsWithMultipleHreflangTypes { get; set; }
        public int UrlHasMultipleSelfReferencesHreflangAnnotations { get; set; }
        public int UrlsWithHttpHeaderHreflangAnnotations { get; set; }
        public int UrlsWithHtmlHreflangAnnotations { get; set; }
        public int UrlsWithHttpXmlSitemapHreflangAnnotations { get; set; }
        public int UrlsContainingUnsupportedHreflangTags { get; set; }
        public int UrlsXDefaultHreflangAnnotations { get; set; }
        public int UrlsWithHreflangAnnotations { get; set; }

		/// <summary>
		/// HreflangHosts and UniqueHreflangAnnotations carry HintIgnore, while the hreflang counts
		/// before them do not. They also have no coverage figure.
		/// </summary>
		[HintIgnore]
		public int HreflangHosts { get; set; }
		
		[HintIgnore]
		public int UniqueHreflangAnnotations { get; set; }

		/// <summary>
		/// Coverage figures for the hreflang counts, in the same order with gaps where a count has
		/// none. UrlsWithHttpXmlSitemapHreflangAnnotationsCoverage directly follows the HTTP header
		/// figure, because no HTML figure exists.
		/// </summary>
		public decimal MixedXDefaultAndHreflangCoverage { get; set; }
		public decimal HreflangUrlMissingCanonicalCoverage { get; set; }
		public decimal HasDisallowedOutgoingHreflangCoverage { get; set; }
		public decimal HasCanonicalOutgoingHreflangCoverage { get; set; }
		public decimal HasNoindexedOutgoingHreflangCoverage { get; set; }
		public decimal UrlsMissingHtmlLangCoverage { get; set; }
		public decimal UrlsWithInvalidHtmlLangCoverage { get; set; }
		public decimal UrlsMissingHreflangAnnotationsCoverage { get; set; }
		public decimal MissingSelfReferenceHreflangAnnotationsCoverage { get; set; }
		public decimal OutgoingBrokenHreflangUrlsCoverage { get; set; }
		public decimal OutgoingRedirectHreflangUrlsCoverage { get; set; }
		public decimal UrlsWithRelativeHreflangUrlsCoverage { get; set; }
		public decimal UrlsWithDuplicateIncomingHreflangAnnotationsCoverage { get; set; }
		public decimal UrlsWithDuplicateOutgoingHreflangAnnotationsCoverage { get; set; }
		public decimal ContainsDuplicateOutgoingHreflangUrlsCoverage { get; set; }
		public decimal InvalidIncomingHreflangAnnotationsCoverage { get; set; }
		public decimal InvalidOutgoingHreflangAnnotationsCoverage { get; set; }
		public decimal MissingReciprocalHreflangAnnotationsCoverage { get; set; }
		public decimal CanonicalizedUrlsWithHreflangAnnotationsCoverage { get; set; }
		public decimal NoindexedUrlsWithHreflangAnnotationsCoverage { get; set; }
		public decimal DisallowedUrlsWithHreflangAnnotationsCoverage { get; set; }
		public decimal UrlsWithHreflangHtmlLanguageMismatchsCoverage { get; set; }
		public decimal UrlsWithHreflangMissingHtmlLanguageCoverage { get; set; }
		public decimal UrlsWithMultipleHreflangTypesCoverage { get; set; }
		public decimal UrlHasMultipleSelfReferencesHreflangAnnotationsCoverage { get; set; }
		public decimal UrlsWithHttpHeaderHreflangAnnotationsCoverage { get; set; }
		public decimal UrlsWithHttpXmlSitemapHreflangAnnotationsCoverage { get; set; }
		public decimal UrlsContainingUnsupportedHreflangTagsCoverage { get; set; }
		public decimal UrlsXDefaultHreflangAnnotationsCoverage { get; set; }
		public decimal UrlsWithHreflangAnnotationsCoverage { get; set; }

		/// <summary>
		/// Every member from Depth to Subdomains carries HintIgnore. Depth is an int; the link
		/// figures are long. A long holds totals above int.MaxValue, 2,147,483,647, which an int
		/// property could not store without overflow.
		/// </summary>
		[HintIgnore]
		public int Depth { get; set; }
		[HintIgnore]
		public long InternalLinks { get; set; }
		[HintIgnore]
		public long InternalFollowedLinks { get; set; }
		[HintIgnore]
		public long InternalNofollowedLinks { get; set; }
		[HintIgnore]
		public long InternalBrokenLinks { get; set; }
		[HintIgnore]
		public long InternalRedirectLinks { get; set; }
		/// <summary>
		/// The Unique... figures are separate properties from their non-unique counterparts. The
		/// class does not check that a unique count is no larger than the total; for example,
		/// UniqueInternalLinks = 900 with InternalLinks = 500 is stored as given.
		/// </summary>
		[HintIgnore]
		public long UniqueInternalLinks { get; set; }
		[HintIgnore]
		public long UniqueInternalFollowedLinks { get; set; }
		[HintIgnore]
		public long UniqueInternalNofollowedLinks { get; set; }
		/// <summary>
		/// Separate from InternalUniqueBrokenLinks further down, which has no HintIgnore. The two
		/// properties are never copied into each other, so a value set on one is not visible
		/// through the other.
		/// </summary>
		[HintIgnore]
		public long UniqueInternalBrokenLinks { get; set; }
		[HintIgnore]
		public long UniqueInternalRedirectLinks { get; set; }
		[HintIgnore]
		public long ExternalLinks { get; set; }
		[HintIgnore]
		public long ExternalFollowedLinks { get; set; }
		[HintIgnore]
		public long ExternalNofollowedLinks { get; set; }
		[HintIgnore]
		public long ExternalBrokenLinks { get; set; }
		[HintIgnore]
		public long ExternalRedirectLinks { get; set; }
		[HintIgnore]
		public long UniqueExternalLinks { get; set; }
		[HintIgnore]
		public long UniqueExternalFollowedLinks { get; set; }
		[HintIgnore]
		public long UniqueExternalNofollowedLinks { get; set; }
		/// <summary>
		/// Separate from ExternalUniqueBrokenLinks further down, which has no HintIgnore. The same
		/// applies to the other Unique... External... pairs, such as UniqueExternalNofollowedLinks
		/// and ExternalUniqueNofollowedLinks.
		/// </summary>
		[HintIgnore]
		public long UniqueExternalBrokenLinks { get; set; }
		[HintIgnore]
		public long UniqueExternalRedirectLinks { get; set; }
		[HintIgnore]
		public long ExternalDomains { get; set; }
		[HintIgnore]
		public long InternalJavaScriptLinks { get; set; }
		[HintIgnore]
		public long UniqueInternalJavaScriptLinks { get; set; }
		[HintIgnore]
		public long ExternalJavaScriptLinks { get; set; }
		[HintIgnore]
		public long UniqueExternalJavaScriptLinks { get; set; }
		[HintIgnore]
		public long Subdomains { get; set; }

		/// <summary>
		/// Duplicate-content counts, each with a coverage figure in the next block.
		/// UrlsWithDuplicateTitleAndMetaDescription is its own count, not the overlap of the title
		/// and meta description counts, and it is separate from TitleMetaDescriptionDuplicated much
		/// further down.
		/// </summary>
		public int NearDuplicate { get; set; }
        public int UrlsWithDuplicateContent { get; set; }
        public int UrlsWithDuplicateTitle { get; set; }
        public int UrlsWithDuplicateH1 { get; set; }
        public int UrlsWithDuplicateMetaDescription { get; set; }
        public int UrlsWithDuplicateTitleAndMetaDescription { get; set; }
        public int DuplicateUrlsWithSamePathAndQueryStringInDifferentOrder { get; set; }

		public decimal NearDuplicateCoverage { get; set; }
		public decimal UrlsWithDuplicateContentCoverage { get; set; }
		public decimal UrlsWithDuplicateTitleCoverage { get; set; }
		public decimal UrlsWithDuplicateH1Coverage { get; set; }
		public decimal UrlsWithDuplicateMetaDescriptionCoverage { get; set; }
		public decimal UrlsWithDuplicateTitleAndMetaDescriptionCoverage { get; set; }
		public decimal DuplicateUrlsWithSamePathAndQueryStringInDifferentOrderCoverage { get; set; }

		/// <summary>
		/// A count triple followed by its full coverage triple. No coverage value is computed from
		/// the counts above it.
		/// </summary>
		public int UrlsWithLoremIpsum { get; set; }
        public int UrlsWithLoremIpsumIndexable { get; set; }
        public int UrlsWithLoremIpsumNotIndexable { get; set; }

		public decimal UrlsWithLoremIpsumCoverage { get; set; }
		public decimal UrlsWithLoremIpsumIndexableCoverage { get; set; }
		public decimal UrlsWithLoremIpsumNotIndexableCoverage { get; set; }

		/// <summary>
		/// Long link counts without HintIgnore, unlike the link totals above. InternalSuccessLinks,
		/// InternalNotFoundLinks and the other outcome counts are not checked against
		/// InternalLinks.
		/// </summary>
		public long InternalSuccessLinks { get; set; }
        public long InternalNotFoundLinks { get; set; }
        public long InternalErrorLinks { get; set; }
        public long InternalForbiddenLinks { get; set; }
        public long InternalTimeoutLinks { get; set; }
        /// <summary>
        /// The section counts for navigation, header, footer, content, aside and breadcrumb are
        /// stored independently. Nothing checks that they add up to a link total, and the unique
        /// section counts further down are not derived from them.
        /// </summary>
        public long InternalNavigationLinks { get; set; }
        public long InternalHeaderLinks { get; set; }
        public long InternalFooterLinks { get; set; }
        public long InternalContentLinks { get; set; }
        public long InternalAsideLinks { get; set; }
        public long InternalBreadcrumbLinks { get; set; }
        /// <summary>
        /// The NotCrawled counts are stored with nothing computed from the crawled outcome counts.
        /// InternalUniqueNotCrawledLinks is a separate property and is not bounded by
        /// InternalNotCrawledLinks.
        /// </summary>
        public long InternalNotCrawledLinks { get; set; }
        public long InternalUniqueNotCrawledLinks { get; set; }
        public long InternalUniqueBrokenLinks { get; set; }
        public long InternalUniqueNofollowedLinks { get; set; }
        public long InternalUniqueFollowedLinks { get; set; }
        public long InternalUniqueSuccessLinks { get; set; }
        public long InternalUniqueRedirectLinks { get; set; }
        public long InternalUniqueNotFoundLinks { get; set; }
        public long InternalUniqueErrorLinks { get; set; }
        public long InternalUniqueForbiddenLinks { get; set; }
        public long InternalUniqueTimeoutLinks { get; set; }
        public long InternalUniqueNavigationLinks { get; set; }
        public long InternalUniqueHeaderLinks { get; set; }
        public long InternalUniqueFooterLinks { get; set; }
        public long InternalUniqueContentLinks { get; set; }
        public long InternalUniqueAsideLinks { get; set; }
        public long InternalUniqueBreadcrumbLinks { get; set; }
        public long ExternalSuccessLinks { get; set; }
        public long ExternalNotFoundLinks { get; set; }
        public long ExternalErrorLinks { get; set; }
        public long ExternalForbiddenLinks { get; set; }
        public long ExternalTimeoutLinks { get; set; }
        public long ExternalNotCrawledLinks { get; set; }
        public long ExternalUniqueNotCrawledLinks { get; set; }
        /// <summary>
        /// The Ugc and sponsored link counts exist only for external links, each with a unique twin
        /// further down. Neither twin is computed from the other.
        /// </summary>
        public long ExternalUgcLinks { get; set; }
        public long ExternalSponseredLinks { get; set; }
        public long ExternalNavigationLinks { get; set; }
        public long ExternalHeaderLinks { get; set; }
        public long ExternalFooterLinks { get; set; }
        public long ExternalContentLinks { get; set; }
        public long ExternalAsideLinks { get; set; }
        public long ExternalBreadcrumbLinks { get; set; }
        public long ExternalUniqueNavigationLinks { get; set; }
        public long ExternalUniqueHeaderLinks { get; set; }
        public long ExternalUniqueFooterLinks { get; set; }
        public long ExternalUniqueContentLinks { get; set; }
        public long ExternalUniqueAsideLinks { get; set; }
        public long ExternalUniqueBreadcrumbLinks { get; set; }
        public long ExternalUniqueBrokenLinks { get; set; }
        public long ExternalUniqueNofollowedLinks { get; set; }
        public long ExternalUniqueSponsoredLinks { get; set; }
        public long ExternalUniqueUgcLinks { get; set; }
        public long ExternalUniqueFollowedLinks { get; set; }
        public long ExternalUniqueSuccessLinks { get; set; }
        public long ExternalUniqueRedirectLinks { get; set; }
        public long ExternalUniqueNotFoundLinks { get; set; }
        public long ExternalUniqueErrorLinks { get; set; }
        public long ExternalUniqueForbiddenLinks { get; set; }
        public long ExternalUniqueTimeoutLinks { get; set; }
        /// <summary>
        /// Anchor counts by number of words: one, two, three, four, five or more, and missing. The
        /// class does not check that the six buckets add up to InternalAnchorCount. For example,
        /// 100 anchors split 40/25/15/10/6/4 do add up, but any split is stored as given. The
        /// external set behaves the same way.
        /// </summary>
        public long InternalAnchorCount { get; set; }
        public long InternalOneWordAnchorCount { get; set; }
        public long InternalTwoWordAnchorCount { get; set; }
        public long InternalThreeWordAnchorCount { get; set; }
        public long InternalFourWordAnchorCount { get; set; }
        public long InternalFivePlusWordAnchorCount { get; set; }
        public long InternalMissingWordAnchorCount { get; set; }
        public long ExternalAnchorCount { get; set; }
        public long ExternalOneWordAnchorCount { get; set; }
        public long ExternalTwoWordAnchorCount { get; set; }
        public long ExternalThreeWordAnchorCount { get; set; }
        public long ExternalFourWordAnchorCount { get; set; }
        public long ExternalFivePlusWordAnchorCount { get; set; }
        public long ExternalMissingWordAnchorCount { get; set; }
        /// <summary>
        /// HeadElementContainsNoScript begins a long stretch in which each count is followed
        /// directly by its coverage.
        /// </summary>
        public int HeadElementContainsNoScript { get; set; }

		/// <summary>
		/// From here to the image counts, count and coverage alternate line by line, and the
		/// Indexable and NotIndexable variants carry their own coverage. Each decimal is still
		/// assigned on its own and does not follow its count.
		/// </summary>
		public decimal HeadElementContainsNoScriptCoverage { get; set; }
		public int HeadElementContainsNoScriptIndexable { get; set; }
		public decimal HeadElementContainsNoScriptIndexableCoverage { get; set; }
		public int HeadElementContainsNoScriptNotIndexable { get; set; }
		public decimal HeadElementContainsNoScriptNotIndexableCoverage { get; set; }
		/// <summary>
		/// A separate count from HeadElementContainsNoScript. It is neither subtracted from nor
		/// added to that count, so the two can be read side by side only as the assigning code
		/// meant them.
		/// </summary>
		public int HeadElementContainsNoScriptWithImage { get; set; }
		public decimal HeadElementContainsNoScriptWithImageCoverage { get; set; }
		public int HeadElementContainsNoScriptWithImageIndexable { get; set; }
		public decimal HeadElementContainsNoScriptWithImageIndexableCoverage { get; set; }
		public int HeadElementContainsNoScriptWithImageNotIndexable { get; set; }
		public decimal HeadElementContainsNoScriptWithImageNotIndexableCoverage { get; set; }
		public int ContainsInvalidHeadElements { get; set; }
		public decimal ContainsInvalidHeadElementsCoverage { get; set; }
		public int ContainsInvalidHeadElementsIndexable { get; set; }
		public decimal ContainsInvalidHeadElementsIndexableCoverage { get; set; }
		public int ContainsInvalidHeadElementsNotIndexable { get; set; }
		public decimal ContainsInvalidHeadElementsNotIndexableCoverage { get; set; }
		/// <summary>
		/// Separate from HtmlNotValid and HtmlValid near the top of the class, with its own
		/// coverage and indexable split. Nothing keeps the two sets in step.
		/// </summary>
		public int InvalidHtmlUrls { get; set; }
		public decimal InvalidHtmlUrlsCoverage { get; set; }
		public int InvalidHtmlUrlsIndexable { get; set; }
		public decimal InvalidHtmlUrlsIndexableCoverage { get; set; }
		public int InvalidHtmlUrlsNotIndexable { get; set; }
		public decimal InvalidHtmlUrlsNotIndexableCoverage { get; set; }
		/// <summary>
		/// Separate from HtmlResponseDoesNotContainContent near the top, which has a coverage
		/// figure but no indexable split. Neither count is computed from the other.
		/// </summary>
		public int NoContentUrls { get; set; }
		public decimal NoContentUrlsCoverage { get; set; }
		public int NoContentUrlsIndexable { get; set; }
		public decimal NoContentUrlsIndexableCoverage { get; set; }
		public int NoContentUrlsNotIndexable { get; set; }
		public decimal NoContentUrlsNotIndexableCoverage { get; set; }
		public int BaseUrlMalformedOrEmpty { get; set; }
		public decimal BaseUrlMalformedOrEmptyCoverage { get; set; }
		public int BaseUrlMalformedOrEmptyIndexable { get; set; }
		public decimal BaseUrlMalformedOrEmptyIndexableCoverage { get; set; }
		public int BaseUrlMalformedOrEmptyNotIndexable { get; set; }
		public decimal BaseUrlMalformedOrEmptyNotIndexableCoverage { get; set; }
		public int BaseFoundMoreThanOnce { get; set; }
		public decimal BaseFoundMoreThanOnceCoverage { get; set; }
		public int BaseFoundMoreThanOnceIndexable { get; set; }
		public decimal BaseFoundMoreThanOnceIndexableCoverage { get; set; }
		public int BaseFoundMoreThanOnceNotIndexable { get; set; }
		public decimal BaseFoundMoreThanOnceNotIndexableCoverage { get; set; }
		/// <summary>
		/// Its own count, not a subset subtracted from BaseFoundMoreThanOnce. Both triples and both
		/// coverage triples are set independently.
		/// </summary>
		public int BaseFoundMoreThanOnceAndDiffers { get; set; }
		public decimal BaseFoundMoreThanOnceAndDiffersCoverage { get; set; }
		public int BaseFoundMoreThanOnceAndDiffersIndexable { get; set; }
		public decimal BaseFoundMoreThanOnceAndDiffersIndexableCoverage { get; set; }
		public int BaseFoundMoreThanOnceAndDiffersNotIndexable { get; set; }
		public decimal BaseFoundMoreThanOnceAndDiffersNotIndexableCoverage { get; set; }
		/// <summary>
		/// Length checks on headings and titles. The limits behind "too long" and "too short" are
		/// not held in this class, so these counts depend only on the code that assigns them.
		/// </summary>
		public int Header1TooLong { get; set; }
		public decimal Header1TooLongCoverage { get; set; }
		public int Header1TooLongIndexable { get; set; }
		public decimal Header1TooLongIndexableCoverage { get; set; }
		public int Header1TooLongNotIndexable { get; set; }
		public decimal Header1TooLongNotIndexableCoverage { get; set; }
		public int Header1TooShort { get; set; }
		public decimal Header1TooShortCoverage { get; set; }
		public int Header1TooShortIndexable { get; set; }
		public decimal Header1TooShortIndexableCoverage { get; set; }
		public int Header1TooShortNotIndexable { get; set; }
		public decimal Header1TooShortNotIndexableCoverage { get; set; }
		public int TitleTooLong { get; set; }
		public decimal TitleTooLongCoverage { get; set; }
		public int TitleTooLongIndexable { get; set; }
		public decimal TitleTooLongIndexableCoverage { get; set; }
		public int TitleTooLongNotIndexable { get; set; }
		public decimal TitleTooLongNotIndexableCoverage { get; set; }
		public int TitleTooShort { get; set; }
		public decimal TitleTooShortCoverage { get; set; }
		public int TitleTooShortIndexable { get; set; }
		public decimal TitleTooShortIndexableCoverage { get; set; }
		public int TitleTooShortNotIndexable { get; set; }
		public decimal TitleTooShortNotIndexableCoverage { get; set; }
		/// <summary>
		/// TitleMissing and TitleEmpty are separate triples. A page counted in one is not taken out
		/// of the other by anything here, because each figure is just the value it was given.
		/// </summary>
		public int TitleMissing { get; set; }
		public decimal TitleMissingCoverage { get; set; }
		public int TitleMissingIndexable { get; set; }
		public decimal TitleMissingIndexableCoverage { get; set; }
		public int TitleMissingNotIndexable { get; set; }
		public decimal TitleMissingNotIndexableCoverage { get; set; }
		public int TitleEmpty { get; set; }
		public decimal TitleEmptyCoverage { get; set; }
		public int TitleEmptyIndexable { get; set; }
		public decimal TitleEmptyIndexableCoverage { get; set; }
		public int TitleEmptyNotIndexable { get; set; }
		public decimal TitleEmptyNotIndexableCoverage { get; set; }
		/// <summary>
		/// Separate from UrlsWithDuplicateTitleAndMetaDescription in the duplicate-content group.
		/// The two properties are never synchronised, so a value set on one is not seen through the
		/// other.
		/// </summary>
		public int TitleMetaDescriptionDuplicated { get; set; }
		public decimal TitleMetaDescriptionDuplicatedCoverage { get; set; }
		public int TitleMetaDescriptionDuplicatedIndexable { get; set; }
		public decimal TitleMetaDescriptionDuplicatedIndexableCoverage { get; set; }
		public int TitleMetaDescriptionDuplicatedNotIndexable { get; set; }
		public decimal TitleMetaDescriptionDuplicatedNotIndexableCoverage { get; set; }
		public int TitleFoundMoreThanOnce { get; set; }
		public decimal TitleFoundMoreThanOnceCoverage { get; set; }
		public int TitleFoundMoreThanOnceIndexable { get; set; }
		public decimal TitleFoundMoreThanOnceIndexableCoverage { get; set; }
		public int TitleFoundMoreThanOnceNotIndexable { get; set; }
		public decimal TitleFoundMoreThanOnceNotIndexableCoverage { get; set; }
		public int TitleOutsideOfHead { get; set; }
		public decimal TitleOutsideOfHeadCoverage { get; set; }
		public int TitleOutsideOfHeadIndexable { get; set; }
		public decimal TitleOutsideOfHeadIndexableCoverage { get; set; }
		public int TitleOutsideOfHeadNotIndexable { get; set; }
		public decimal TitleOutsideOfHeadNotIndexableCoverage { get; set; }
		public int MetaDescriptionOutsideOfHead { get; set; }
		public decimal MetaDescriptionOutsideOfHeadCoverage { get; set; }
		public int MetaDescriptionOutsideOfHeadIndexable { get; set; }
		public decimal MetaDescriptionOutsideOfHeadIndexableCoverage { get; set; }
		public int MetaDescriptionOutsideOfHeadNotIndexable { get; set; }
		public decimal MetaDescriptionOutsideOfHeadNotIndexableCoverage { get; set; }
		public int Header1Empty { get; set; }
		public decimal Header1EmptyCoverage { get; set; }
		public int Header1EmptyIndexable { get; set; }
		public decimal Header1EmptyIndexableCoverage { get; set; }
		public int Header1EmptyNotIndexable { get; set; }
		public decimal Header1EmptyNotIndexableCoverage { get; set; }
		public int Header1Missing { get; set; }
		public decimal Header1MissingCoverage { get; set; }
		public int Header1MissingIndexable { get; set; }
		public decimal Header1MissingIndexableCoverage { get; set; }
		public int Header1MissingNotIndexable { get; set; }
		public decimal Header1MissingNotIndexableCoverage { get; set; }
		public int Header1FoundMoreThanOnce { get; set; }
		public decimal Header1FoundMoreThanOnceCoverage { get; set; }
		public int Header1FoundMoreThanOnceIndexable { get; set; }
		public decimal Header1FoundMoreThanOnceIndexableCoverage { get; set; }
		public int Header1FoundMoreThanOnceNotIndexable { get; set; }
		public decimal Header1FoundMoreThanOnceNotIndexableCoverage { get; set; }
		/// <summary>
		/// The meta description checks repeat the same pattern as the title and heading checks:
		/// count, coverage, indexable, indexable coverage, not indexable, not indexable coverage.
		/// </summary>
		public int MetaDescriptionFoundMoreThanOnce { get; set; }
		public decimal MetaDescriptionFoundMoreThanOnceCoverage { get; set; }
		public int MetaDescriptionFoundMoreThanOnceIndexable { get; set; }
		public decimal MetaDescriptionFoundMoreThanOnceIndexableCoverage { get; set; }
		public int MetaDescriptionFoundMoreThanOnceNotIndexable { get; set; }
		public decimal MetaDescriptionFoundMoreThanOnceNotIndexableCoverage { get; set; }
		public int MetaDescriptionMissing { get; set; }
		public decimal MetaDescriptionMissingCoverage { get; set; }
		public int MetaDescriptionMissingIndexable { get; set; }
		public decimal MetaDescriptionMissingIndexableCoverage { get; set; }
		public int MetaDescriptionMissingNotIndexable { get; set; }
		public decimal MetaDescriptionMissingNotIndexableCoverage { get; set; }
		public int MetaDescriptionEmpty { get; set; }
		public decimal MetaDescriptionEmptyCoverage { get; set; }
		public int MetaDescriptionEmptyIndexable { get; set; }
		public decimal MetaDescriptionEmptyIndexableCoverage { get; set; }
		public int MetaDescriptionEmptyNotIndexable { get; set; }
		public decimal MetaDescriptionEmptyNotIndexableCoverage { get; set; }
		public int MetaDescriptionTooLong { get; set; }
		public decimal MetaDescriptionTooLongCoverage { get; set; }
		public int MetaDescriptionTooLongIndexable { get; set; }
		public decimal MetaDescriptionTooLongIndexableCoverage { get; set; }
		public int MetaDescriptionTooLongNotIndexable { get; set; }
		public decimal MetaDescriptionTooLongNotIndexableCoverage { get; set; }
		public int MetaDescriptionTooShort { get; set; }
		public decimal MetaDescriptionTooShortCoverage { get; set; }
		public int MetaDescriptionTooShortIndexable { get; set; }
		public decimal MetaDescriptionTooShortIndexableCoverage { get; set; }
		public int MetaDescriptionTooShortNotIndexable { get; set; }
		public decimal MetaDescriptionTooShortNotIndexableCoverage { get; set; }
		/// <summary>
		/// TotalImagesElements and the with/missing alt-text pairs for image URLs and for images
		/// are stored side by side with no arithmetic between them. For example, ImagesWithAltText
		/// = 70 and ImagesMissingAltText = 20 do not update TotalImagesElements, which stays at
		/// whatever was assigned.
		/// </summary>
		public int TotalImagesElements { get; set; }
		public int ImageUrlsWithAltText { get; set; }
		public int ImageUrlsMissingAltText { get; set; }
		public int ImagesWithAltText { get; set; }
		public int ImagesMissingAltText { get; set; }
		public decimal ImagesMissingAltTextCoverage { get; set; }
		/// <summary>
		/// UrlsWithImagesWithoutAltText and its variants have the same count, coverage, indexable
		/// and not-indexable shape as the six Obsolete members below. Nothing copies values between
		/// the two sets.
		/// </summary>
		public int UrlsWithImagesWithoutAltText { get; set; }
		public decimal UrlsWithImagesWithoutAltTextCoverage { get; set; }
		public int UrlsWithImagesWithoutAltTextIndexable { get; set; }
		public decimal UrlsWithImagesWithoutAltTextIndexableCoverage { get; set; }
		public int UrlsWithImagesWithoutAltTextNotIndexable { get; set; }
		public decimal UrlsWithImagesWithoutAltTextNotIndexableCoverage { get; set; }

		/// <summary>
		/// Obsolete makes the compiler warn at every use of this member and the next five, but they
		/// remain ordinary settable properties. System.Text.Json does not act on ObsoleteAttribute,
		/// so they are still written and read during serialization. Removing them would change the
		/// JSON shape produced with default options.
		/// </summary>
		[Obsolete]
		public int ImagesWithoutAltText { get; set; }

		/// <summary>
		/// Like the other five Obsolete members, this stays at its default of 0 unless a caller
		/// sets it, since no other property writes to it.
		/// </summary>
		[Obsolete]
		public decimal ImagesWithoutAltTextCoverage { get; set; }

		[Obsolete]
		public int ImagesWithoutAltTextIndexable { get; set; }

		[Obsolete]
		public decimal ImagesWithoutAltTextIndexableCoverage { get; set; }

		[Obsolete]
		public int ImagesWithoutAltTextNotIndexable { get; set; }

		[Obsolete]
		public decimal ImagesWithoutAltTextNotIndexableCoverage { get; set; }

		/// <summary>
		/// Form checks. Only the GET-method check has an indexable split; the HTTPS-to-HTTP and
		/// password-on-HTTP checks have just a count and a coverage.
		/// </summary>
		public int ContainsFormWithGetMethod { get; set; }
		public decimal ContainsFormWithGetMethodCoverage { get; set; }
		public int ContainsFormWithGetMethodIndexable { get; set; }
		public decimal ContainsFormWithGetMethodIndexableCoverage { get; set; }
		public int ContainsFormWithGetMethodNotIndexable { get; set; }
		public decimal ContainsFormWithGetMethodNotIndexableCoverage { get; set; }
		public int ContainsFormHttpsToHttp { get; set; }
		public decimal ContainsFormHttpsToHttpCoverage { get; set; }
		public int ContainsPasswordFieldOnHttp { get; set; }
		public decimal ContainsPasswordFieldOnHttpCoverage { get; set; }
		/// <summary>
		/// ContainsBrokenLink and ContainsRedirectLink have no coverage figure. They are separate
		/// from InternalBrokenUrls, AllBrokenLinks and the redirect link counts, and nothing links
		/// the values.
		/// </summary>
		public int ContainsBrokenLink { get; set; }
		public int ContainsRedirectLink { get; set; }
		/// <summary>
		/// These analytics and tag manager checks repeat the count, coverage, indexable and
		/// not-indexable pattern. The "more than one" and "no code found" triples are independent,
		/// so nothing prevents both from counting the same page.
		/// </summary>
		public int HasMoreThanOneGoogleAnalyticsCode { get; set; }
		public decimal HasMoreThanOneGoogleAnalyticsCodeCoverage { get; set; }
		public int HasMoreThanOneGoogleAnalyticsCodeIndexable { get; set; }
		public decimal HasMoreThanOneGoogleAnalyticsCodeIndexableCoverage { get; set; }
		public int HasMoreThanOneGoogleAnalyticsCodeNotIndexable { get; set; }
		public decimal HasMoreThanOneGoogleAnalyticsCodeNotIndexableCoverage { get; set; }
		public int HasMoreThanOneGoogleTagManagerCode { get; set; }
		public decimal HasMoreThanOneGoogleTagManagerCodeCoverage { get; set; }
		public int HasMoreThanOneGoogleTagManagerCodeIndexable { get; set; }
		public decimal HasMoreThanOneGoogleTagManagerCodeIndexableCoverage { get; set; }
		public int HasMoreThanOneGoogleTagManagerCodeNotIndexable { get; set; }
		public decimal HasMoreThanOneGoogleTagManagerCodeNotIndexableCoverage { get; set; }
		public int NoGoogleAnalyticsCodeFound { get; set; }
		public decimal NoGoogleAnalyticsCodeFoundCoverage { get; set; }
		public int NoGoogleAnalyticsCodeFoundIndexable { get; set; }
		public decimal NoGoogleAnalyticsCodeFoundIndexableCoverage { get; set; }
		public int NoGoogleAnalyticsCodeFoundNotIndexable { get; set; }
		public decimal NoGoogleAnalyticsCodeFoundNotIndexableCoverage { get; set; }
		public int NoGoogleTagManagerCodeFound { get; set; }
		public decimal NoGoogleTagManagerCodeFoundCoverage { get; set; }
		public int NoGoogleTagManagerCodeFoundIndexable { get; set; }
		public decimal NoGoogleTagManagerCodeFoundIndexableCoverage { get; set; }
		public int NoGoogleTagManagerCodeFoundNotIndexable { get; set; }
		public decimal NoGoogleTagManagerCodeFoundNotIndexableCoverage { get; set; }
		/// <summary>
		/// Render-status counts, each with its coverage next to it. They are separate from the
		/// UrlsWithNoindexOnlyInResponseHtml and UrlsWithNofollowOnlyInResponseHtml triples below.
		/// </summary>
		public int NoindexRenderStatus { get; set; }
		public decimal NoindexRenderStatusCoverage { get; set; }
		public int NofollowRenderStatus { get; set; }
		public decimal NofollowRenderStatusCoverage { get; set; }
		/// <summary>
		/// For each response-versus-rendered group from here to UrlsWithH1UpdatedInRenderedHtml,
		/// the three ints come first and only the plain count has a coverage figure. The soft-404
		/// group further on is the only one here with coverage for all three.
		/// </summary>
		public int UrlsWithJavaScriptlinks { get; set; }
		public int UrlsWithJavaScriptlinksIndexable { get; set; }
		public int UrlsWithJavaScriptlinksNotIndexable { get; set; }
		public decimal UrlsWithJavaScriptlinksCoverage { get; set; }
		public int UrlsWithJavaScriptContent { get; set; }
		public int UrlsWithJavaScriptContentIndexable { get; set; }
		public int UrlsWithJavaScriptContentNotIndexable { get; set; }
		public decimal UrlsWithJavaScriptContentCoverage { get; set; }
		public int UrlsWithNoindexOnlyInResponseHtml { get; set; }
		public int UrlsWithNoindexOnlyInResponseHtmlIndexable { get; set; }
		public int UrlsWithNoindexOnlyInResponseHtmlNotIndexable { get; set; }
		public decimal UrlsWithNoindexOnlyInResponseHtmlCoverage { get; set; }
		public int UrlsWithNofollowOnlyInResponseHtml { get; set; }
		public int UrlsWithNofollowOnlyInResponseHtmlIndexable { get; set; }
		public int UrlsWithNofollowOnlyInResponseHtmlNotIndexable { get; set; }
		public decimal UrlsWithNofollowOnlyInResponseHtmlCoverage { get; set; }
		public int UrlsWithCanonicalOnlyInRenderedHtml { get; set; }
		public int UrlsWithCanonicalOnlyInRenderedHtmlIndexable { get; set; }
		public int UrlsWithCanonicalOnlyInRenderedHtmlNotIndexable { get; set; }
		public decimal UrlsWithCanonicalOnlyInRenderedHtmlCoverage { get; set; }
		public int UrlsWithResponseRenderedCanonicalMismatch { get; set; }
		public int UrlsWithResponseRenderedCanonicalMismatchIndexable { get; set; }
		public int UrlsWithResponseRenderedCanonicalMismatchNotIndexable { get; set; }
		public decimal UrlsWithResponseRenderedCanonicalMismatchCoverage { get; set; }
		public int UrlsWithPageTitleOnlyInRenderedHtml { get; set; }
		public int UrlsWithPageTitleOnlyInRenderedHtmlIndexable { get; set; }
		public int UrlsWithPageTitleOnlyInRenderedHtmlNotIndexable { get; set; }
		public decimal UrlsWithPageTitleOnlyInRenderedHtmlCoverage { get; set; }
		public int UrlsWithPageTitleUpdatedInRenderedHtml { get; set; }
		public int UrlsWithPageTitleUpdatedInRenderedHtmlIndexable { get; set; }
		public int UrlsWithPageTitleUpdatedInRenderedHtmlNotIndexable { get; set; }
		public decimal UrlsWithPageTitleUpdatedInRenderedHtmlCoverage { get; set; }
		public int UrlsWithMetaDescriptionOnlyInRenderedHtml { get; set; }
		public int UrlsWithMetaDescriptionOnlyInRenderedHtmlIndexable { get; set; }
		public int UrlsWithMetaDescriptionOnlyInRenderedHtmlNotIndexable { get; set; }
		public decimal UrlsWithMetaDescriptionOnlyInRenderedHtmlCoverage { get; set; }
		public int UrlsWithMetaDescriptionUpdatedInRenderedHtml { get; set; }
		public int UrlsWithMetaDescriptionUpdatedInRenderedHtmlIndexable { get; set; }
		public int UrlsWithMetaDescriptionUpdatedInRenderedHtmlNotIndexable { get; set; }
		public decimal UrlsWithMetaDescriptionUpdatedInRenderedHtmlCoverage { get; set; }
		public int UrlsWithH1OnlyInRenderedHtml { get; set; }
		public int UrlsWithH1OnlyInRenderedHtmlIndexable { get; set; }
		public int UrlsWithH1OnlyInRenderedHtmlNotIndexable { get; set; }
		public decimal UrlsWithH1OnlyInRenderedHtmlCoverage { get; set; }
		public int UrlsWithH1UpdatedInRenderedHtml { get; set; }
		public int UrlsWithH1UpdatedInRenderedHtmlIndexable { get; set; }
		public int UrlsWithH1UpdatedInRenderedHtmlNotIndexable { get; set; }
		public decimal UrlsWithH1UpdatedInRenderedHtmlCoverage { get; set; }
		/// <summary>
		/// Three counts followed by three coverage figures. This is the only group in the rendered
		/// part of the class that has a coverage for the indexable and not-indexable halves.
		/// </summary>
		public int UrlsWithSoft404PhraseInContent { get; set; }
		public int UrlsWithSoft404PhraseInContentIndexable { get; set; }
		public int UrlsWithSoft404PhraseInContentNotIndexable { get; set; }
		public decimal UrlsWithSoft404PhraseInContentCoverage { get; set; }
		public decimal UrlsWithSoft404PhraseInContentIndexableCoverage { get; set; }
		public decimal UrlsWithSoft404PhraseInContentNotIndexableCoverage { get; set; }
		/// <summary>
		/// HasMoreThanOneTwitterCard has no coverage. It is separate from XCardsMultiple and
		/// OpenGraphTagsMultiple below, and nothing copies a value between them.
		/// </summary>
		public int HasMoreThanOneTwitterCard { get; set; }
		/// <summary>
		/// Each social-tag count from here to XCardImageIncorrectSize is followed directly by its
		/// coverage. The "missing" and "incomplete" counts are independent, so a page can add to
		/// both only if the assigning code does that.
		/// </summary>
		public int OpenGraphTagsMissing { get; set; }
		public decimal OpenGraphTagsMissingCoverage { get; set; }
		public int OpenGraphTagsIncomplete { get; set; }
		public decimal OpenGraphTagsIncompleteCoverage { get; set; }
		public int OpenGraphTagsOutsideOfHead { get; set; }
		public decimal OpenGraphTagsOutsideOfHeadCoverage { get; set; }
		public int OpenGraphTagsMultiple { get; set; }
		public decimal OpenGraphTagsMultipleCoverage { get; set; }
		public int OpenGraphUrlNotCanonical { get; set; }
		public decimal OpenGraphUrlNotCanonicalCoverage { get; set; }
		public int OpenGraphImageRelativeUrl { get; set; }
		public decimal OpenGraphImageRelativeUrlCoverage { get; set; }
		public int XCardsMissing { get; set; }
		public decimal XCardsMissingCoverage { get; set; }
		public int XCardsIncomplete { get; set; }
		public decimal XCardsIncompleteCoverage { get; set; }
		public int XCardsOutsideOfHead { get; set; }
		public decimal XCardsOutsideOfHeadCoverage { get; set; }
		public int XCardsUsingProperty { get; set; }
		public decimal XCardsUsingPropertyCoverage { get; set; }
		public int XCardsMultiple { get; set; }
		public decimal XCardsMultipleCoverage { get; set; }
		public int XCardImageRelativeUrl { get; set; }
		public decimal XCardImageRelativeUrlCoverage { get; set; }
		public int OpenGraphTitleDuplicate { get; set; }
		public decimal OpenGraphTitleDuplicateCoverage { get; set; }
		public int OpenGraphDescriptionDuplicate { get; set; }
		public decimal OpenGraphDescriptionDuplicateCoverage { get; set; }
		public int XCardTitleDuplicate { get; set; }
		public decimal XCardTitleDuplicateCoverage { get; set; }
		public int XCardDescriptionDuplicate { get; set; }
		public decimal XCardDescriptionDuplicateCoverage { get; set; }
		public int OpenGraphImageNon200 { get; set; }
		public decimal OpenGraphImageNon200Coverage { get; set; }
		public int OpenGraphImageInvalid { get; set; }
		public decimal OpenGraphImageInvalidCoverage { get; set; }
		/// <summary>
		/// The size threshold in these names is not checked here. The class stores only the count
		/// and coverage it is given.
		/// </summary>
		public int OpenGraphImageOver5MB { get; set; }
		public decimal OpenGraphImageOver5MBCoverage { get; set; }
		public int OpenGraphImageIncorrectSize { get; set; }
		public decimal OpenGraphImageIncorrectSizeCoverage { get; set; }
		public int XCardImageNon200 { get; set; }
		public decimal XCardImageNon200Coverage { get; set; }
		public int XCardImageInvalid { get; set; }
		public decimal XCardImageInvalidCoverage { get; set; }
		public int XCardImageOver5MB { get; set; }
		public decimal XCardImageOver5MBCoverage { get; set; }
		public int XCardImageIncorrectSize { get; set; }
		public decimal XCardImageIncorrectSizeCoverage { get; set; }
		/// <summary>
		/// SpellingErrors has no coverage and no indexable split. It is an int count and stores
		/// only whole numbers.
		/// </summary>
		public int SpellingErrors { get; set; }
        /// <summary>
        /// Timing figures are ints and the class records no unit. A fractional timing can be stored
        /// here only after the caller rounds or truncates it. The class does not check that a
        /// Slowest... value is at least its Fastest... twin.
        /// </summary>
        public int SlowestAvgDomainLookupTime { get; set; }
        public int FastestAvgDomainLookupTime { get; set; }
        public int SlowestAvgServerConnectionTime { get; set; }
        public int FastestAvgServerConnectionTime { get; set; }
        public int SlowestAvgServerResponseTime { get; set; }
        public int FastestAvgServerResponseTime { get; set; }
        public int SlowestAvgPageDownloadTime { get; set; }
        public int FastestAvgPageDownloadTime { get; set; }
        public int SlowestAvgPageLoadTime { get; set; }
        public int FastestAvgPageLoadTime { get; set; }
        public int SlowestAvgDomContentLoadedTime { get; set; }
        public int FastestAvgDomContentLoadedTime { get; set; }
        public int SlowestAvgRedirectionTime { get; set; }
        public int FastestAvgRedirectionTime { get; set; }
        /// <summary>
        /// These three response-time members carry HintIgnore, while the download-time trio further
        /// down does not. AverageResponseTime is stored, not computed from the slowest and fastest
        /// values.
        /// </summary>
        [HintIgnore]
        public int SlowestResponseTime { get; set; }
        [HintIgnore]
        public int FastestResponseTime { get; set; }
        [HintIgnore]
        public int AverageResponseTime { get; set; }
        /// <summary>
        /// Four bucket counts for each measure. The class holds no thresholds, so which bucket a
        /// URL falls into is decided entirely by the assigning code, and the buckets are not summed
        /// or checked against CrawledUrls.
        /// </summary>
        public int SlowestServerResponseTimeUrls { get; set; }
        public int SlowServerResponseTimeUrls { get; set; }
        public int MediumServerResponseTimeUrls { get; set; }
        public int FastServerResponseTimeUrls { get; set; }
        /// <summary>
        /// Unlike the response-time trio above, these three have no HintIgnore. AverageDownloadTime
        /// is assigned directly and is not derived from the slowest and fastest values.
        /// </summary>
        public int SlowestDownloadTime { get; set; }
        public int FastestDownloadTime { get; set; }
        public int AverageDownloadTime { get; set; }
        public int SlowestDownloadTimeUrls { get; set; }
        public int SlowDownloadTimeUrls { get; set; }
        public int MediumDownloadTimeUrls { get; set; }
        public int FastDownloadTimeUrls { get; set; }
		/// <summary>
		/// Failed-budget counts by resource type, each with its coverage.
		/// FailedPerformanceBudgetTotal is not the sum of the per-type counts; for example, Script
		/// = 3 and Image = 4 leave Total at whatever it was set to.
		/// </summary>
		public int FailedPerformanceBudgetDocument { get; set; }
		public decimal FailedPerformanceBudgetDocumentCoverage { get; set; }
		public int FailedPerformanceBudgetFont { get; set; }
		public decimal FailedPerformanceBudgetFontCoverage { get; set; }
		public int FailedPerformanceBudgetImage { get; set; }
		public decimal FailedPerformanceBudgetImageCoverage { get; set; }
		public int FailedPerformanceBudgetMedia { get; set; }
		public decimal FailedPerformanceBudgetMediaCoverage { get; set; }
		public int FailedPerformanceBudgetOther { get; set; }
		public decimal FailedPerformanceBudgetOtherCoverage { get; set; }
		public int FailedPerformanceBudgetScript { get; set; }
		public decimal FailedPerformanceBudgetScriptCoverage { get; set; }
		public int FailedPerformanceBudgetStyleSheet { get; set; }
		public decimal FailedPerformanceBudgetStyleSheetCoverage { get; set; }
		public int FailedPerformanceBudgetThirdParty { get; set; }
		public decimal FailedPerformanceBudgetThirdPartyCoverage { get; set; }
		public int FailedPerformanceBudgetTotal { get; set; }
		public decimal FailedPerformanceBudgetTotalCoverage { get; set; }
		/// <summary>
		/// Audit-style counts, each followed by its coverage. They are independent of the similar
		/// checks near the top of the class, such as SlowServerResponseTime or
		/// TextContentResourcesNotCompressed.
		/// </summary>
		public int EnsureTextRemainsVisibleDuringWebFontLoad { get; set; }
		public decimal EnsureTextRemainsVisibleDuringWebFontLoadCoverage { get; set; }
		public int ServeStaticAssetsWithAnEfficientCachePolicy { get; set; }
		public decimal ServeStaticAssetsWithAnEfficientCachePolicyCoverage { get; set; }
		public int AvoidChainingCriticalRequests { get; set; }
		public decimal AvoidChainingCriticalRequestsCoverage { get; set; }
		public int KeepRequestCountsLowAndTransferSizesSmall { get; set; }
		public decimal KeepRequestCountsLowAndTransferSizesSmallCoverage { get; set; }
		/// <summary>
		/// MinifyCss, MinifyHtml and MinifyJavaScript are separate from CssNotMinified and
		/// JsNotMinified near the top and from ReduceUnminifiedCss and ReduceUnminifiedJavaScript
		/// below. No value is copied between these properties.
		/// </summary>
		public int MinifyCss { get; set; }
		public decimal MinifyCssCoverage { get; set; }
		public int MinifyHtml { get; set; }
		public decimal MinifyHtmlCoverage { get; set; }
		public int MinifyJavaScript { get; set; }
		public decimal MinifyJavaScriptCoverage { get; set; }
		public int EliminateRenderBlockingResources { get; set; }
		public decimal EliminateRenderBlockingResourcesCoverage { get; set; }
		public int PreconnectToRequiredOrigins { get; set; }
		public decimal PreconnectToRequiredOriginsCoverage { get; set; }
		public int AvoidsAnExcessiveDOM { get; set; }
		public decimal AvoidsAnExcessiveDOMCoverage { get; set; }
		public int AvoidEnormousNetworkPayloads { get; set; }
		public decimal AvoidEnormousNetworkPayloadsCoverage { get; set; }
		public int UseHTTP2ForItsOwnResources { get; set; }
		public decimal UseHTTP2ForItsOwnResourcesCoverage { get; set; }
		public int UsesPassiveListenersToImproveScrollingPerformance { get; set; }
		public decimal UsesPassiveListenersToImproveScrollingPerformanceCoverage { get; set; }
		public int InitialServerResponseTimeWasShort { get; set; }
		public decimal InitialServerResponseTimeWasShortCoverage { get; set; }
		public int EnableTextCompression { get; set; }
		public decimal EnableTextCompressionCoverage { get; set; }
		public int EfficientlyEncodeImages { get; set; }
		public decimal EfficientlyEncodeImagesCoverage { get; set; }
		public int ProperlySizeImages { get; set; }
		public decimal ProperlySizeImagesCoverage { get; set; }
		public int DeferOffscreenImages { get; set; }
		public decimal DeferOffscreenImagesCoverage { get; set; }
		public int ImagesWithoutDimensions { get; set; }
		public decimal ImagesWithoutDimensionsCoverage { get; set; }
		public int ServeImagesInNextGenFormats { get; set; }
		public decimal ServeImagesInNextGenFormatsCoverage { get; set; }
		public int UseVideoFormatsForAnimatedContent { get; set; }
		public decimal UseVideoFormatsForAnimatedContentCoverage { get; set; }
		public int UnusedCSS { get; set; }
		public decimal UnusedCSSCoverage { get; set; }
		public int UnusedJavaScript { get; set; }
		public decimal UnusedJavaScriptCoverage { get; set; }
		/// <summary>
		/// Each Lcp... count has its coverage next to it. The counts are independent of one
		/// another, and none is derived from LcpBreakdownSlow.
		/// </summary>
		public int LcpImageNotDiscoverable { get; set; }
		public decimal LcpImageNotDiscoverableCoverage { get; set; }
		public int LcpImageLazyLoaded { get; set; }
		public decimal LcpImageLazyLoadedCoverage { get; set; }
		public int LcpImageMissingFetchPriority { get; set; }
		public decimal LcpImageMissingFetchPriorityCoverage { get; set; }
		public int LcpBreakdownSlow { get; set; }
		public decimal LcpBreakdownSlowCoverage { get; set; }
		public int LcpRenderDelayHigh { get; set; }
		public decimal LcpRenderDelayHighCoverage { get; set; }
		public int LcpLoadDelayHigh { get; set; }
		public decimal LcpLoadDelayHighCoverage { get; set; }
		/// <summary>
		/// LayoutShiftCulprits is a separate count and is not the sum of the three Cls... culprit
		/// counts. For example, image 2, iframe 1 and font 3 do not set it to 6.
		/// </summary>
		public int ClsUnsizedImageCulprit { get; set; }
		public decimal ClsUnsizedImageCulpritCoverage { get; set; }
		public int ClsIframeCulprit { get; set; }
		public decimal ClsIframeCulpritCoverage { get; set; }
		public int ClsWebFontCulprit { get; set; }
		public decimal ClsWebFontCulpritCoverage { get; set; }
		public int LayoutShiftCulprits { get; set; }
		public decimal LayoutShiftCulpritsCoverage { get; set; }
		public int ForcedReflow { get; set; }
		public decimal ForcedReflowCoverage { get; set; }
		public int LargeLayoutOrStyleRecalc { get; set; }
		public decimal LargeLayoutOrStyleRecalcCoverage { get; set; }
		public int DocumentRequestLatency { get; set; }
		public decimal DocumentRequestLatencyCoverage { get; set; }
		/// <summary>
		/// CriticalRequestChainTooLong is separate from AvoidChainingCriticalRequests above, and
		/// RenderBlockingRequests is separate from EliminateRenderBlockingResources. Each has its
		/// own coverage.
		/// </summary>
		public int CriticalRequestChainTooLong { get; set; }
		public decimal CriticalRequestChainTooLongCoverage { get; set; }
		public int UnusedPreconnects { get; set; }
		public decimal UnusedPreconnectsCoverage { get; set; }
		public int RenderBlockingRequests { get; set; }
		public decimal RenderBlockingRequestsCoverage { get; set; }
		public int FontDisplayBlocksText { get; set; }
		public decimal FontDisplayBlocksTextCoverage { get; set; }
		public int ReduceUnminifiedCss { get; set; }
		public decimal ReduceUnminifiedCssCoverage { get; set; }
		public int ReduceUnminifiedJavaScript { get; set; }
		public decimal ReduceUnminifiedJavaScriptCoverage { get; set; }
		public int ViewportNotOptimizedForMobile { get; set; }
		public decimal ViewportNotOptimizedForMobileCoverage { get; set; }
		public int LegacyJavaScript { get; set; }
		public decimal LegacyJavaScriptCoverage { get; set; }
		public int AvoidMultiplePageRedirects { get; set; }
		public decimal AvoidMultiplePageRedirectsCoverage { get; set; }
		/// <summary>
		/// Sitemap counts. NotFoundInSitemaps, UrlsOnlyFoundInSitemaps,
		/// IndexableUrlsOnlyFoundInSitemaps, IndexSitemaps, Sitemaps and SitemapUrls have no
		/// coverage figure. IndexableSitemapUrls and NonIndexableSitemapUrls are not derived from
		/// SitemapUrls, so their sum need not match it.
		/// </summary>
		public int NotFoundInSitemaps { get; set; }
		public int UrlsOnlyFoundInSitemaps { get; set; }
		public int IndexableUrlsOnlyFoundInSitemaps { get; set; }
		public int UrlsInMultipleSitemaps { get; set; }
		public int NotFoundSitemapUrls { get; set; }
		public int ErrorSitemapUrls { get; set; }
		public int ForbiddenSitemapUrls { get; set; }
		public int TimeoutSitemapUrls { get; set; }
		public int DisallowedSitemapUrls { get; set; }
		public int RedirectedSitemapUrls { get; set; }
		public int NoindexedSitemapUrls { get; set; }
		public int CanonicalizedSitemapUrls { get; set; }
		public int IndexSitemaps { get; set; }
		public int Sitemaps { get; set; }
		public int SitemapUrls { get; set; }
		public int IndexableSitemapUrls { get; set; }
		public int NonIndexableSitemapUrls { get; set; }

		/// <summary>
		/// Coverage for the sitemap counts that have one, from UrlsInMultipleSitemaps to
		/// NonIndexableSitemapUrls. Each is set on its own and does not follow SitemapUrls.
		/// </summary>
		public decimal UrlsInMultipleSitemapsCoverage { get; set; }
		public decimal NotFoundSitemapUrlsCoverage { get; set; }
		public decimal ErrorSitemapUrlsCoverage { get; set; }
		public decimal ForbiddenSitemapUrlsCoverage { get; set; }
		public decimal TimeoutSitemapUrlsCoverage { get; set; }
		public decimal DisallowedSitemapUrlsCoverage { get; set; }
		public decimal RedirectedSitemapUrlsCoverage { get; set; }
		public decimal NoindexedSitemapUrlsCoverage { get; set; }
		public decimal CanonicalizedSitemapUrlsCoverage { get; set; }
		public decimal IndexableSitemapUrlsCoverage { get; set; }
		public decimal NonIndexableSitemapUrlsCoverage { get; set; }

		/// <summary>
		/// UrlsWithNoOrganicSearchTraffic is a single count that is separate from the
		/// UrlsWithNoOrganicVisits triple below. Neither has a value computed from the other.
		/// </summary>
		public int UrlsWithNoOrganicSearchTraffic { get; set; }
        /// <summary>
        /// TotalOrganicVisits is not the sum of the mobile, desktop and tablet totals. For example,
        /// 300, 500 and 50 leave it at whatever was assigned, not 850. These totals have no
        /// coverage figure.
        /// </summary>
        public int TotalOrganicVisits { get; set; }
        public int TotalMobileOrganicVisits { get; set; }
        public int TotalDesktopOrganicVisits { get; set; }
        public int TotalTabletOrganicVisits { get; set; }
        public int UrlsWithNoOrganicVisits { get; set; }
        public int UrlsWithNoOrganicVisitsIndexable { get; set; }
        public int UrlsWithNoOrganicVisitsNotIndexable { get; set; }
        /// <summary>
        /// The device counts follow the triple pattern: the "only" counts for URLs visited from a
        /// single device type, and the "no" counts for URLs with no visits from that type. Nothing
        /// here ties the "only" and "no" counts together.
        /// </summary>
        public int UrlsWithOnlyMobileOrganicVisits { get; set; }
        public int UrlsWithOnlyMobileOrganicVisitsIndexable { get; set; }
        public int UrlsWithOnlyMobileOrganicVisitsNotIndexable { get; set; }
        public int UrlsWithOnlyDesktopOrganicVisits { get; set; }
        public int UrlsWithOnlyDesktopOrganicVisitsIndexable { get; set; }
        public int UrlsWithOnlyDesktopOrganicVisitsNotIndexable { get; set; }
        public int UrlsWithOnlyTabletOrganicVisits { get; set; }
        public int UrlsWithOnlyTabletOrganicVisitsIndexable { get; set; }
        public int UrlsWithOnlyTabletOrganicVisitsNotIndexable { get; set; }
        public int UrlsWithNoMobileOrganicVisits { get; set; }
        public int UrlsWithNoMobileOrganicVisitsIndexable { get; set; }
        public int UrlsWithNoMobileOrganicVisitsNotIndexable { get; set; }
        public int UrlsWithNoDesktopOrganicVisits { get; set; }
        public int UrlsWithNoDesktopOrganicVisitsIndexable { get; set; }
        public int UrlsWithNoDesktopOrganicVisitsNotIndexable { get; set; }
        public int UrlsWithNoTabletOrganicVisits { get; set; }
        public int UrlsWithNoTabletOrganicVisitsIndexable { get; set; }
        public int UrlsWithNoTabletOrganicVisitsNotIndexable { get; set; }
        /// <summary>
        /// UrlsWithHighBounceRate and UrlsWithLowAvgTimeOnPage rely on thresholds not held in this
        /// class. Each is an independent triple with a coverage triple in the next block.
        /// </summary>
        public int UrlsWithHighBounceRate { get; set; }
        public int UrlsWithHighBounceRateIndexable { get; set; }
        public int UrlsWithHighBounceRateNotIndexable { get; set; }
        public int UrlsWithLowAvgTimeOnPage { get; set; }
        public int UrlsWithLowAvgTimeOnPageIndexable { get; set; }
        public int UrlsWithLowAvgTimeOnPageNotIndexable { get; set; }
        public int UrlsWithOrganicVisitsAndNoGoalConversions { get; set; }
        public int UrlsWithOrganicVisitsAndNoGoalConversionsIndexable { get; set; }
        public int UrlsWithOrganicVisitsAndNoGoalConversionsNotIndexable { get; set; }
        /// <summary>
        /// Status counts for URLs that have organic visits, one triple per status. None is checked
        /// against the matching crawl outcome counts, such as InternalNotFoundUrls, or against
        /// OrphanedUrls.
        /// </summary>
        public int DisallowedUrlsWithOrganicVisits { get; set; }
        public int DisallowedUrlsWithOrganicVisitsIndexable { get; set; }
        public int DisallowedUrlsWithOrganicVisitsNotIndexable { get; set; }
        public int RedirectedUrlsWithOrganicVisits { get; set; }
        public int RedirectedUrlsWithOrganicVisitsIndexable { get; set; }
        public int RedirectedUrlsWithOrganicVisitsNotIndexable { get; set; }
        public int NotFoundUrlsWithOrganicVisits { get; set; }
        public int NotFoundUrlsWithOrganicVisitsIndexable { get; set; }
        public int NotFoundUrlsWithOrganicVisitsNotIndexable { get; set; }
        public int ErrorUrlsWithOrganicVisits { get; set; }
        public int ErrorUrlsWithOrganicVisitsIndexable { get; set; }
        public int ErrorUrlsWithOrganicVisitsNotIndexable { get; set; }
        public int NoindexedUrlsWithOrganicVisits { get; set; }
        public int NoindexedUrlsWithOrganicVisitsIndexable { get; set; }
        public int NoindexedUrlsWithOrganicVisitsNotIndexable { get; set; }
        public int CanonicalizedUrlsWithOrganicVisits { get; set; }
        public int CanonicalizedUrlsWithOrganicVisitsIndexable { get; set; }
        public int CanonicalizedUrlsWithOrganicVisitsNotIndexable { get; set; }
        public int ForbiddenUrlsWithOrganicVisits { get; set; }
        public int ForbiddenUrlsWithOrganicVisitsIndexable { get; set; }
        public int ForbiddenUrlsWithOrganicVisitsNotIndexable { get; set; }
        public int OrphanUrlsWithOrganicVisits { get; set; }
        public int OrphanUrlsWithOrganicVisitsIndexable { get; set; }
        public int OrphanUrlsWithOrganicVisitsNotIndexable { get; set; }

		/// <summary>
		/// Coverage triples for the organic-traffic triples, in the same order.
		/// UrlsWithNoOrganicSearchTraffic and the visit totals have no coverage.
		/// </summary>
		public decimal UrlsWithNoOrganicVisitsCoverage { get; set; }
		public decimal UrlsWithNoOrganicVisitsIndexableCoverage { get; set; }
		public decimal UrlsWithNoOrganicVisitsNotIndexableCoverage { get; set; }
		public decimal UrlsWithOnlyMobileOrganicVisitsCoverage { get; set; }
		public decimal UrlsWithOnlyMobileOrganicVisitsIndexableCoverage { get; set; }
		public decimal UrlsWithOnlyMobileOrganicVisitsNotIndexableCoverage { get; set; }
		public decimal UrlsWithOnlyDesktopOrganicVisitsCoverage { get; set; }
		public decimal UrlsWithOnlyDesktopOrganicVisitsIndexableCoverage { get; set; }
		public decimal UrlsWithOnlyDesktopOrganicVisitsNotIndexableCoverage { get; set; }
		public decimal UrlsWithOnlyTabletOrganicVisitsCoverage { get; set; }
		public decimal UrlsWithOnlyTabletOrganicVisitsIndexableCoverage { get; set; }
		public decimal UrlsWithOnlyTabletOrganicVisitsNotIndexableCoverage { get; set; }
		public decimal UrlsWithNoMobileOrganicVisitsCoverage { get; set; }
		public decimal UrlsWithNoMobileOrganicVisitsIndexableCoverage { get; set; }
		public decimal UrlsWithNoMobileOrganicVisitsNotIndexableCoverage { get; set; }
		public decimal UrlsWithNoDesktopOrganicVisitsCoverage { get; set; }
		public decimal UrlsWithNoDesktopOrganicVisitsIndexableCoverage { get; set; }
		public decimal UrlsWithNoDesktopOrganicVisitsNotIndexableCoverage { get; set; }
		public decimal UrlsWithNoTabletOrganicVisitsCoverage { get; set; }
		public decimal UrlsWithNoTabletOrganicVisitsIndexableCoverage { get; set; }
		public decimal UrlsWithNoTabletOrganicVisitsNotIndexableCoverage { get; set; }
		public decimal UrlsWithHighBounceRateCoverage { get; set; }
		public decimal UrlsWithHighBounceRateIndexableCoverage { get; set; }
		public decimal UrlsWithHighBounceRateNotIndexableCoverage { get; set; }
		public decimal UrlsWithLowAvgTimeOnPageCoverage { get; set; }
		public decimal UrlsWithLowAvgTimeOnPageIndexableCoverage { get; set; }
		public decimal UrlsWithLowAvgTimeOnPageNotIndexableCoverage { get; set; }
		public decimal UrlsWithOrganicVisitsAndNoGoalConversionsCoverage { get; set; }
		public decimal UrlsWithOrganicVisitsAndNoGoalConversionsIndexableCoverage { get; set; }
		public decimal UrlsWithOrganicVisitsAndNoGoalConversionsNotIndexableCoverage { get; set; }
		public decimal DisallowedUrlsWithOrganicVisitsCoverage { get; set; }
		public decimal DisallowedUrlsWithOrganicVisitsIndexableCoverage { get; set; }
		public decimal DisallowedUrlsWithOrganicVisitsNotIndexableCoverage { get; set; }
		public decimal RedirectedUrlsWithOrganicVisitsCoverage { get; set; }
		public decimal RedirectedUrlsWithOrganicVisitsIndexableCoverage { get; set; }
		public decimal RedirectedUrlsWithOrganicVisitsNotIndexableCoverage { get; set; }
		public decimal NotFoundUrlsWithOrganicVisitsCoverage { get; set; }
		public decimal NotFoundUrlsWithOrganicVisitsIndexableCoverage { get; set; }
		public decimal NotFoundUrlsWithOrganicVisitsNotIndexableCoverage { get; set; }
		public decimal ErrorUrlsWithOrganicVisitsCoverage { get; set; }
		public decimal ErrorUrlsWithOrganicVisitsIndexableCoverage { get; set; }
		public decimal ErrorUrlsWithOrganicVisitsNotIndexableCoverage { get; set; }
		public decimal NoindexedUrlsWithOrganicVisitsCoverage { get; set; }
		public decimal NoindexedUrlsWithOrganicVisitsIndexableCoverage { get; set; }
		public decimal NoindexedUrlsWithOrganicVisitsNotIndexableCoverage { get; set; }
		public decimal CanonicalizedUrlsWithOrganicVisitsCoverage { get; set; }
		public decimal CanonicalizedUrlsWithOrganicVisitsIndexableCoverage { get; set; }
		public decimal CanonicalizedUrlsWithOrganicVisitsNotIndexableCoverage { get; set; }
		public decimal ForbiddenUrlsWithOrganicVisitsCoverage { get; set; }
		public decimal ForbiddenUrlsWithOrganicVisitsIndexableCoverage { get; set; }
		public decimal ForbiddenUrlsWithOrganicVisitsNotIndexableCoverage { get; set; }
		public decimal OrphanUrlsWithOrganicVisitsCoverage { get; set; }
		public decimal OrphanUrlsWithOrganicVisitsIndexableCoverage { get; set; }
		public decimal OrphanUrlsWithOrganicVisitsNotIndexableCoverage { get; set; }
		/// <summary>
		/// Keyword, impression, click and ranking-URL totals overall and per device, all as int.
		/// The overall totals are not sums of the device totals, and nothing checks that branded
		/// counts stay at or below their keyword counts.
		/// </summary>
		public int TotalKeywords { get; set; }
        public int TotalBrandedKeywords { get; set; }
        public int TotalImpressions { get; set; }
        public int TotalClicks { get; set; }
        public int TotalRankingUrls { get; set; }
        public int TotalDesktopKeywords { get; set; }
        public int TotalDesktopBrandedKeywords { get; set; }
        public int TotalDesktopImpressions { get; set; }
        public int TotalDesktopClicks { get; set; }
        public int TotalDesktopRankingUrls { get; set; }
        public int TotalMobileKeywords { get; set; }
        public int TotalMobileBrandedKeywords { get; set; }
        public int TotalMobileImpressions { get; set; }
        public int TotalMobileClicks { get; set; }
        public int TotalMobileRankingUrls { get; set; }
        public int TotalTabletKeywords { get; set; }
        public int TotalTabletBrandedKeywords { get; set; }
        public int TotalTabletImpressions { get; set; }
        public int TotalTabletClicks { get; set; }
        public int TotalTabletRankingUrls { get; set; }
        /// <summary>
        /// A getter-only property computed on each read: desktop keywords minus desktop branded
        /// keywords, floored at 0 by Math.Max. With 120 and 30 it returns 90; with 120 and 150 the
        /// difference of -30 is raised to 0. JsonIgnore keeps it out of System.Text.Json output,
        /// and with no setter it cannot be assigned.
        /// </summary>
        [JsonIgnore]
        public int TotalDesktopNonBrandedKeywords { get { return Math.Max(0, this.TotalDesktopKeywords - this.TotalDesktopBrandedKeywords);} }
        /// <summary>
        /// Same rule for mobile: TotalMobileKeywords minus TotalMobileBrandedKeywords, never below
        /// 0. For example, 45 and 45 give 0, and 45 and 10 give 35. It always reflects the current
        /// values, because nothing is cached.
        /// </summary>
        [JsonIgnore]
        public int TotalMobileNonBrandedKeywords { get { return Math.Max(0, this.TotalMobileKeywords - this.TotalMobileBrandedKeywords);} }
        /// <summary>
        /// Same rule for tablet. There is no overall non-branded counterpart; TotalKeywords and
        /// TotalBrandedKeywords have no derived difference in this class.
        /// </summary>
        [JsonIgnore]
        public int TotalTabletNonBrandedKeywords { get { return Math.Max(0, this.TotalTabletKeywords - this.TotalTabletBrandedKeywords);} }
        /// <summary>
        /// Structured-data counts with no coverage figures. The with and without counts are
        /// separate properties, so UrlsWithStructuredData plus UrlsWithoutStructuredData need not
        /// equal any URL total.
        /// </summary>
        public int UrlsWithStructuredData { get; set; }
        public int UrlsWithoutStructuredData { get; set; }
        public int UrlsWithGoogleSearchFeatures { get; set; }
        public int UrlsWithoutGoogleSearchFeatures { get; set; }
        /// <summary>
        /// SchemaEntities is not the sum of PassedSchemaEntities and FailedSchemaEntities, and
        /// GoogleSearchFeatures is not the sum of its passed and failed counts. The validation
        /// error and warning counts are also independent.
        /// </summary>
        public int SchemaEntities { get; set; }
        public int PassedSchemaEntities { get; set; }
        public int FailedSchemaEntities { get; set; }
        public int UrlsWithPassedSchemaEntities { get; set; }
        public int UrlsWithFailedSchemaEntities { get; set; }
        public int GoogleSearchFeatures { get; set; }
        public int UrlsWithPassedGoogleSearchFeatures { get; set; }
        public int UrlsWithFailedGoogleSearchFeatures { get; set; }
        public int PassedGoogleSearchFeatures { get; set; }
        public int FailedGoogleSearchFeatures { get; set; }
        public int SchemaValidationErrors { get; set; }
        public int GoogleSearchFeatureValidationErrors { get; set; }
        public int GoogleSearchFeatureValidationWarnings { get; set; }
        /// <summary>
        /// Security-header and resource checks, one int each. Every one has a coverage figure in
        /// the next block, in the same order. MissingStrictTransportSecurity is separate from the
        /// HTTP-related counts elsewhere in the class.
        /// </summary>
        public int MissingContentSecurityPolicy { get; set; }
        public int MissingXFrameOptions { get; set; }
        public int HasVulnerableLinks { get; set; }
        public int MissingStrictTransportSecurity { get; set; }
        public int MissingReferrerPolicy { get; set; }
        public int MissingXContentTypeOptions { get; set; }
        public int MissingXssProtection { get; set; }
        public int HasCdnStylesheetsWithoutIntegrity { get; set; }
        public int HasCdnScriptsWithoutIntegrity { get; set; }
        public int LeaksServerInformation { get; set; }
        public int HasProtocolRelativeResources { get; set; }

		public decimal MissingContentSecurityPolicyCoverage { get; set; }
		public decimal MissingXFrameOptionsCoverage { get; set; }
		public decimal HasVulnerableLinksCoverage { get; set; }
		public decimal MissingStrictTransportSecurityCoverage { get; set; }
		public decimal MissingReferrerPolicyCoverage { get; set; }
		public decimal MissingXContentTypeOptionsCoverage { get; set; }
		public decimal MissingXssProtectionCoverage { get; set; }
		public decimal HasCdnStylesheetsWithoutIntegrityCoverage { get; set; }
		public decimal HasCdnScriptsWithoutIntegrityCoverage { get; set; }
		public decimal LeaksServerInformationCoverage { get; set; }
		public decimal HasProtocolRelativeResourcesCoverage { get; set; }
		/// <summary>
		/// UrlsWithAccessibilityViolations has no coverage. The Accessibility... counts that follow
		/// are one int per rule and are not summed into it, so it is stored only as assigned.
		/// </summary>
		public int UrlsWithAccessibilityViolations { get; set; }
        public int AccessibilityAreaAlt { get; set; }
        public int AccessibilityAriaAllowedAttr { get; set; }
        public int AccessibilityAriaCommandName { get; set; }
        public int AccessibilityAriaHiddenBody { get; set; }
        public int AccessibilityAriaHiddenFocus { get; set; }
        public int AccessibilityAriaInputFieldName { get; set; }
        public int AccessibilityAriaMeterName { get; set; }
        public int AccessibilityAriaProgressbarName { get; set; }
        public int AccessibilityAriaRequiredAttr { get; set; }
        public int AccessibilityAriaRequiredChildren { get; set; }
        public int AccessibilityAriaRequiredParent { get; set; }
        public int AccessibilityAriaRoledescription { get; set; }
        public int AccessibilityAriaRoles { get; set; }
        public int AccessibilityAriaToggleFieldName { get; set; }
        public int AccessibilityAriaTooltipName { get; set; }
        public int AccessibilityAriaValidAttrValue { get; set; }
        public int AccessibilityAriaValidAttr { get; set; }
        public int AccessibilityAudioCaption { get; set; }
        public int AccessibilityBlink { get; set; }
        public int AccessibilityButtonName { get; set; }
        public int AccessibilityBypass { get; set; }
        public int AccessibilityColorContrast { get; set; }
        public int AccessibilityDefinitionList { get; set; }
        public int AccessibilityDlitem { get; set; }
        public int AccessibilityDocumentTitle { get; set; }
        public int AccessibilityDuplicateIdActive { get; set; }
        public int AccessibilityDuplicateIdAria { get; set; }
        public int AccessibilityDuplicateId { get; set; }
        public int AccessibilityFormFieldMultipleLabels { get; set; }
        public int AccessibilityFrameFocusableContent { get; set; }
        public int AccessibilityFrameTitle { get; set; }
        public int AccessibilityHtmlHasLang { get; set; }
        public int AccessibilityHtmlLangValid { get; set; }
        public int AccessibilityHtmlXmlLangMismatch { get; set; }
        public int AccessibilityImageAlt { get; set; }
        public int AccessibilityInputButtonName { get; set; }
        public int AccessibilityInputImageAlt { get; set; }
        public int AccessibilityLabel { get; set; }
        public int AccessibilityLinkName { get; set; }
        public int AccessibilityList { get; set; }
        public int AccessibilityListItem { get; set; }
        public int AccessibilityMarquee { get; set; }
        public int AccessibilityMetaRefresh { get; set; }
        public int AccessibilityNestedInteractive { get; set; }
        public int AccessibilityNoAutoplayAudio { get; set; }
        public int AccessibilityObjectAlt { get; set; }
        public int AccessibilityRoleImgAlt { get; set; }
        public int AccessibilityScrollableRegionFocusable { get; set; }
        public int AccessibilitySelectName { get; set; }
        public int AccessibilityServerSideImageMap { get; set; }
        public int AccessibilitySvgImgAlt { get; set; }
        public int AccessibilityTdHeadersAttr { get; set; }
        public int AccessibilityThHasDataCells { get; set; }
        public int AccessibilityValidLang { get; set; }
        public int AccessibilityVideoCaption { get; set; }
        public int AccessibilityAutocompleteValid { get; set; }
        public int AccessibilityAvoidInlineSpacing { get; set; }
        public int AccessibilityAccessKeys { get; set; }
        public int AccessibilityAriaAllowedRole { get; set; }
        public int AccessibilityAriaDialogName { get; set; }
        public int AccessibilityAriaText { get; set; }
        public int AccessibilityAriaTreeitemName { get; set; }
        public int AccessibilityEmptyHeading { get; set; }
        public int AccessibilityEmptyTableHeader { get; set; }
        public int AccessibilityFrameTested { get; set; }
        public int AccessibilityFrameTitleUnique { get; set; }
        public int AccessibilityHeadingOrder { get; set; }
        public int AccessibilityImageRedundantAlt { get; set; }
        public int AccessibilityLabelTitleOnly { get; set; }
        public int AccessibilityLandmarkBannerIsTopLevel { get; set; }
        public int AccessibilityLandmarkComplementaryIsTopLevel { get; set; }
        public int AccessibilityLandmarkContentinfoIsTopLevel { get; set; }
        public int AccessibilityLandmarkMainIsTopLevel { get; set; }
        public int AccessibilityLandmarkNoDuplicateBanner { get; set; }
        public int AccessibilityLandmarkNoDuplicateContentinfo { get; set; }
        public int AccessibilityLandmarkNoDuplicateMain { get; set; }
        public int AccessibilityLandmarkOneMain { get; set; }
        public int AccessibilityLandmarkUnique { get; set; }
        public int AccessibilityMetaViewportLarge { get; set; }
        public int AccessibilityMetaViewport { get; set; }
        public int AccessibilityPageHasHeadingOne { get; set; }
        public int AccessibilityPresentationRoleConflict { get; set; }
        public int AccessibilityLandmarkRegion { get; set; }
        public int AccessibilityScopeAttrValid { get; set; }
        public int AccessibilitySkipLink { get; set; }
        public int AccessibilityTabindex { get; set; }
        public int AccessibilityTableDuplicateName { get; set; }
        public int AccessibilityColorContrastEnhanced { get; set; }
        public int AccessibilityIdenticalLinksSamePurpose { get; set; }
        public int AccessibilityMetaRefreshNoExceptions { get; set; }
        public int AccessibilityCssOrientationLock { get; set; }
        public int AccessibilityFocusOrderSemantics { get; set; }
        public int AccessibilityHiddenContent { get; set; }
        public int AccessibilityLabelContentNameMismatch { get; set; }
        public int AccessibilityLinkInTextBlock { get; set; }
        public int AccessibilityPAsHeading { get; set; }
        public int AccessibilityTableFakeCaption { get; set; }
        public int AccessibilityTdHasHeader { get; set; }
        public int AccessibilityTargetSize { get; set; }

		/// <summary>
		/// Coverage for each Accessibility... count, in the same order as the counts, ending with
		/// AccessibilityTargetSizeCoverage. Every rule count from AccessibilityAreaAlt down has a
		/// figure here.
		/// </summary>
		public decimal AccessibilityAreaAltCoverage { get; set; }
		public decimal AccessibilityAriaAllowedAttrCoverage { get; set; }
		public decimal AccessibilityAriaCommandNameCoverage { get; set; }
		public decimal AccessibilityAriaHiddenBodyCoverage { get; set; }
		public decimal AccessibilityAriaHiddenFocusCoverage { get; set; }
		public decimal AccessibilityAriaInputFieldNameCoverage { get; set; }
		public decimal AccessibilityAriaMeterNameCoverage { get; set; }
		public decimal AccessibilityAriaProgressbarNameCoverage { get; set; }
		public decimal AccessibilityAriaRequiredAttrCoverage { get; set; }
		public decimal AccessibilityAriaRequiredChildrenCoverage { get; set; }
		public decimal AccessibilityAriaRequiredParentCoverage { get; set; }
		public decimal AccessibilityAriaRoledescriptionCoverage { get; set; }
		public decimal AccessibilityAriaRolesCoverage { get; set; }
		public decimal AccessibilityAriaToggleFieldNameCoverage { get; set; }
		public decimal AccessibilityAriaTooltipNameCoverage { get; set; }
		public decimal AccessibilityAriaValidAttrValueCoverage { get; set; }
		public decimal AccessibilityAriaValidAttrCoverage { get; set; }
		public decimal AccessibilityAudioCaptionCoverage { get; set; }
		public decimal AccessibilityBlinkCoverage { get; set; }
		public decimal AccessibilityButtonNameCoverage { get; set; }
		public decimal AccessibilityBypassCoverage { get; set; }
		public decimal AccessibilityColorContrastCoverage { get; set; }
		public decimal AccessibilityDefinitionListCoverage { get; set; }
		public decimal AccessibilityDlitemCoverage { get; set; }
		public decimal AccessibilityDocumentTitleCoverage { get; set; }
		public decimal AccessibilityDuplicateIdActiveCoverage { get; set; }
		public decimal AccessibilityDuplicateIdAriaCoverage { get; set; }
		public decimal AccessibilityDuplicateIdCoverage { get; set; }
		public decimal AccessibilityFormFieldMultipleLabelsCoverage { get; set; }
		public decimal AccessibilityFrameFocusableContentCoverage { get; set; }
		public decimal AccessibilityFrameTitleCoverage { get; set; }
		public decimal AccessibilityHtmlHasLangCoverage { get; set; }
		public decimal AccessibilityHtmlLangValidCoverage { get; set; }
		public decimal AccessibilityHtmlXmlLangMismatchCoverage { get; set; }
		public decimal AccessibilityImageAltCoverage { get; set; }
		public decimal AccessibilityInputButtonNameCoverage { get; set; }
		public decimal AccessibilityInputImageAltCoverage { get; set; }
		public decimal AccessibilityLabelCoverage { get; set; }
		public decimal AccessibilityLinkNameCoverage { get; set; }
		public decimal AccessibilityListCoverage { get; set; }
		public decimal AccessibilityListItemCoverage { get; set; }
		public decimal AccessibilityMarqueeCoverage { get; set; }
		public decimal AccessibilityMetaRefreshCoverage { get; set; }
		public decimal AccessibilityNestedInteractiveCoverage { get; set; }
		public decimal AccessibilityNoAutoplayAudioCoverage { get; set; }
		public decimal AccessibilityObjectAltCoverage { get; set; }
		public decimal AccessibilityRoleImgAltCoverage { get; set; }
		public decimal AccessibilityScrollableRegionFocusableCoverage { get; set; }
		public decimal AccessibilitySelectNameCoverage { get; set; }
		public decimal AccessibilityServerSideImageMapCoverage { get; set; }
		public decimal AccessibilitySvgImgAltCoverage { get; set; }
		public decimal AccessibilityTdHeadersAttrCoverage { get; set; }
		public decimal AccessibilityThHasDataCellsCoverage { get; set; }
		public decimal AccessibilityValidLangCoverage { get; set; }
		public decimal AccessibilityVideoCaptionCoverage { get; set; }
		public decimal AccessibilityAutocompleteValidCoverage { get; set; }
		public decimal AccessibilityAvoidInlineSpacingCoverage { get; set; }
		public decimal AccessibilityAccessKeysCoverage { get; set; }
		public decimal AccessibilityAriaAllowedRoleCoverage { get; set; }
		public decimal AccessibilityAriaDialogNameCoverage { get; set; }
		public decimal AccessibilityAriaTextCoverage { get; set; }
		public decimal AccessibilityAriaTreeitemNameCoverage { get; set; }
		public decimal AccessibilityEmptyHeadingCoverage { get; set; }
		public decimal AccessibilityEmptyTableHeaderCoverage { get; set; }
		public decimal AccessibilityFrameTestedCoverage { get; set; }
		public decimal AccessibilityFrameTitleUniqueCoverage { get; set; }
		public decimal AccessibilityHeadingOrderCoverage { get; set; }
		public decimal AccessibilityImageRedundantAltCoverage { get; set; }
		public decimal AccessibilityLabelTitleOnlyCoverage { get; set; }
		public decimal AccessibilityLandmarkBannerIsTopLevelCoverage { get; set; }
		public decimal AccessibilityLandmarkComplementaryIsTopLevelCoverage { get; set; }
		public decimal AccessibilityLandmarkContentinfoIsTopLevelCoverage { get; set; }
		public decimal AccessibilityLandmarkMainIsTopLevelCoverage { get; set; }
		public decimal AccessibilityLandmarkNoDuplicateBannerCoverage { get; set; }
		public decimal AccessibilityLandmarkNoDuplicateContentinfoCoverage { get; set; }
		public decimal AccessibilityLandmarkNoDuplicateMainCoverage { get; set; }
		public decimal AccessibilityLandmarkOneMainCoverage { get; set; }
		public decimal AccessibilityLandmarkUniqueCoverage { get; set; }
		public decimal AccessibilityMetaViewportLargeCoverage { get; set; }
		public decimal AccessibilityMetaViewportCoverage { get; set; }
		public decimal AccessibilityPageHasHeadingOneCoverage { get; set; }
		public decimal AccessibilityPresentationRoleConflictCoverage { get; set; }
		public decimal AccessibilityLandmarkRegionCoverage { get; set; }
		public decimal AccessibilityScopeAttrValidCoverage { get; set; }
		public decimal AccessibilitySkipLinkCoverage { get; set; }
		public decimal AccessibilityTabindexCoverage { get; set; }
		public decimal AccessibilityTableDuplicateNameCoverage { get; set; }
		public decimal AccessibilityColorContrastEnhancedCoverage { get; set; }
		public decimal AccessibilityIdenticalLinksSamePurposeCoverage { get; set; }
		public decimal AccessibilityMetaRefreshNoExceptionsCoverage { get; set; }
		public decimal AccessibilityCssOrientationLockCoverage { get; set; }
		public decimal AccessibilityFocusOrderSemanticsCoverage { get; set; }
		public decimal AccessibilityHiddenContentCoverage { get; set; }
		public decimal AccessibilityLabelContentNameMismatchCoverage { get; set; }
		public decimal AccessibilityLinkInTextBlockCoverage { get; set; }
		public decimal AccessibilityPAsHeadingCoverage { get; set; }
		public decimal AccessibilityTableFakeCaptionCoverage { get; set; }
		public decimal AccessibilityTdHasHeaderCoverage { get; set; }
		public decimal AccessibilityTargetSizeCoverage { get; set; }

		/// <summary>
		/// Scores are plain ints with no range check. SiteScore is not computed from the category
		/// scores below it, so a change to SeoScore leaves SiteScore as it was.
		/// </summary>
		public int SiteScore { get; set; }

		public int SeoScore { get; set; }

		public int TemplateScore { get; set; }

		public int PerformanceScore { get; set; }

		public int InternalUrlsScore { get; set; }

		public int LinksScore { get; set; }

		public int AccessibilityScore { get; set; }

		public int IndexabilityScore { get; set; }

		public int DuplicateContentScore { get; set; }

		public int RedirectsScore { get; set; }

		/// <summary>
		/// Score names do not line up one-to-one with the hint categories above. For example, there
		/// is TemplateScore but no template hint pair, and AmpScore but no Amp hint pair.
		/// </summary>
		public int OnPageScore { get; set; }

		public int SecurityScore { get; set; }

		public int PageSpeedScore { get; set; }

		public int MobileFriendlyScore { get; set; }

		public int FrontendScore { get; set; }

		public int AmpScore { get; set; }

		public int InternationalScore { get; set; }

		public int XmlSitemapsScore { get; set; }

		public int TrafficScore { get; set; }

		public int RenderedScore { get; set; }

		public int SocialScore { get; set; }

		/// <summary>
		/// Each ...ScoreResults property is nullable and starts as null on a new instance, so
		/// readers must allow for null. The results are held separately from the int score of the
		/// same category, and nothing in this class keeps the two in agreement.
		/// </summary>
		public HintScoreResults? SiteScoreResults { get; set; }

		public HintScoreResults? TemplateScoreResults { get; set; }

		public HintScoreResults? SeoScoreResults { get; set; }

		public HintScoreResults? PerformanceScoreResults { get; set; }

		public HintScoreResults? InternalUrlsScoreResults { get; set; }

		public HintScoreResults? LinksScoreResults { get; set; }

		public HintScoreResults? AccessibilityScoreResults { get; set; }

		public HintScoreResults? IndexabilityScoreResults { get; set; }

		public HintScoreResults? DuplicateContentScoreResults { get; set; }

		public HintScoreResults? RedirectsScoreResults { get; set; }

		public HintScoreResults? OnPageScoreResults { get; set; }

		public HintScoreResults? SecurityScoreResults { get; set; }

		public HintScoreResults? PageSpeedScoreResults { get; set; }

		public HintScoreResults? MobileFriendlyScoreResults { get; set; }

		public HintScoreResults? FrontendScoreResults { get; set; }

		public HintScoreResults? AmpScoreResults { get; set; }

		public HintScoreResults? InternationalScoreResults { get; set; }

		public HintScoreResults? XmlSitemapsScoreResults { get; set; }

		public HintScoreResults? TrafficScoreResults { get; set; }

		public HintScoreResults? RenderedScoreResults { get; set; }

		/// <summary>
		/// SocialScoreResults ends the class. Every HintScoreResults property here has a matching
		/// int score above it, but the class never reads one to fill the other.
		/// </summary>
		public HintScoreResults? SocialScoreResults { get; set; }
	}
}
