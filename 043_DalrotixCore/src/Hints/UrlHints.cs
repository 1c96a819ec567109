/*
 * Carries one URL's audit results as a flat record shaped for System.Text.Json. The record is
 * identified by two long values, UrlHash and WebsiteAuditCrawlId, and holds a long run of nullable
 * boolean flags grouped by topic: crawl status, internal links, canonicals, robots directives,
 * redirects, on-page text, sitemaps, security headers, page speed, mobile viewport, HTML validity,
 * structured data, accessibility rules, AMP, hreflang and analytics traffic. There are no methods,
 * so callers face no required call order. All state lives in independent public auto-properties
 * that callers or the serializer fill and read directly. Only UrlHash gets custom serialization;
 * every other member uses the serializer's default handling for its type.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Hints
{
    /// <summary>
    /// UrlHints relies on the implicit public parameterless constructor, which System.Text.Json
    /// needs to create instances while deserializing. A new instance starts with both ids at 0 and
    /// every flag at null, so a reader must treat null as its own case, separate from false. No
    /// member checks or relates any other member. Keeping the flags consistent with one another is
    /// left entirely to the code that sets them.
    /// </summary>
    public class UrlHints
    {
        /// <summary>
        /// The attribute routes UrlHash alone through LongToStringConverter, for both reading and
        /// writing, in place of the default number handling. Producers and consumers of the JSON
        /// must agree on that converter's format for this one key. Removing the attribute changes
        /// the wire shape of UrlHash and leaves every other member unaffected.
        /// </summary>
        [JsonConverter(typeof(LongToStringConverter))]
        public long UrlHash { get; set; }
        /// <summary>
        /// Unlike UrlHash, this long has no converter and uses the default number handling. Under
        /// default options, a quoted string under this key throws JsonException during
        /// deserialization, unless the caller's options allow reading numbers from strings.
        /// </summary>
        public long WebsiteAuditCrawlId { get; set; }
        /// <summary>
        /// Every property from here to the end of the class is bool?, which gives three states:
        /// true, false and null. A key missing from the input leaves the property null, and an
        /// explicit JSON null also gives null, so null cannot tell absent from sent-as-null.
        /// Whether null flags are written back out depends on the caller's DefaultIgnoreCondition,
        /// not on anything in this class.
        /// </summary>
        public bool? CrawledUrls { get; set; }
        /// <summary>
        /// Despite the wording of its name, TotalUrls is a bool? like its neighbours and holds a
        /// yes, no or unset flag, not a count. A JSON number under this key fails to deserialize
        /// into it.
        /// </summary>
        public bool? TotalUrls { get; set; }
        public bool? CrawledErrorUrls { get; set; }
        public bool? CrawlExternalUrls { get; set; }
        public bool? CrawledForbiddenUrls { get; set; }
        public bool? CrawlInternalUrls { get; set; }
        public bool? CrawledRedirectedUrls { get; set; }
        public bool? CrawlResourceUrls { get; set; }
        public bool? SubDomainUrls { get; set; }
        public bool? CrawledSuccessUrls { get; set; }
        public bool? UncrawledUrls { get; set; }
        public bool? CrawledNotFoundUrls { get; set; }
        public bool? CrawledTimedOutUrls { get; set; }
        /// <summary>
        /// InternalUrls is stored separately from CrawlInternalUrls above. Setting either one never
        /// changes the other, and nothing derives one from the other.
        /// </summary>
        public bool? InternalUrls { get; set; }
        public bool? InternalBrokenUrls { get; set; }
        public bool? InternalErrorUrls { get; set; }
        public bool? InternalForbiddenUrls { get; set; }
        public bool? InternalAmpHtmlUrls { get; set; }
        public bool? InternalHtmlUrls { get; set; }
        public bool? InternalNonHtmlUrls { get; set; }
        public bool? InternalNotFoundUrls { get; set; }
        public bool? InternalTimedOutUrls { get; set; }
        /// <summary>
        /// By default each property name is its JSON key, and default matching is case-sensitive.
        /// These query-string names must therefore match the payload letter for letter, including
        /// the Contain versus Contains wording, unless the caller's options add a naming policy or
        /// case-insensitive matching.
        /// </summary>
        public bool? InternalQueryStringContainsQuestionMark { get; set; }
        public bool? InternalQueryStringExceedsThreeKeys { get; set; }
        public bool? InternalQueryStringContainsPaginatedParameters { get; set; }
        public bool? InternalQueryStringContainRepetitiveParameters { get; set; }
        public bool? InternalQueryStringContainsSearchParameters { get; set; }
        public bool? InternalQueryStringContainsSortedParameters { get; set; }
        public bool? InternalSuccessfulUrls { get; set; }
        public bool? InternalUrlPathContainDoubleSlash { get; set; }
        public bool? InternalUrlContainNonAsciiCharacters { get; set; }
        public bool? InternalUrlPathContainRepetitiveElements { get; set; }
        public bool? InternalUrlContainNonLowerCaseCharacters { get; set; }
        public bool? InternalUrlContainSpaceCharacters { get; set; }
        public bool? UrlsWithMixedProtocols { get; set; }
        public bool? HasMoreThanOneGoogleAnalyticsCode { get; set; }
        public bool? HasMoreThanOneGoogleTagManagerCode { get; set; }
        public bool? NoGoogleAnalyticsCodeFound { get; set; }
        public bool? NoGoogleTagManagerCodeFound { get; set; }
        public bool? InternalReferencingHtmlUrls { get; set; }
        public bool? CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRank { get; set; }
        public bool? HasAnchorReferencingLocalHost { get; set; }
        public bool? HasAnchorReferencingFilePath { get; set; }
        public bool? HasAnchorWithUrlInOnclickAttribute { get; set; }
        public bool? HasAnchorWithEmptyHref { get; set; }
        public bool? HasAnchorWithNoText { get; set; }
        public bool? HasLinkWithLeadingOrTrailingWhitespaceCharacters { get; set; }
        public bool? HasImageAnchorWithNoAltText { get; set; }
        public bool? UrlsWithNoOutgoingLinks { get; set; }
        public bool? UrlsWithOnlyOneFollowedLink { get; set; }
        public bool? HasAnchorWithMalformedHref { get; set; }
        public bool? OrphanedUrls { get; set; }
        public bool? OrphanedNextPrevUrl { get; set; }
        public bool? HasLinkPointToNoHttpProtocol { get; set; }
        public bool? LinksAreMixOfFollowAndNofollow { get; set; }
        public bool? HasAnchorWithNonDescriptiveText { get; set; }
        public bool? HasIncomingFollowLinksWithNonDescriptiveText { get; set; }
        /// <summary>
        /// Three families of six flags each follow, suffixed 0 to 5: by crawl status, by indexable
        /// and by depth. The depth family declares Group0 last. Binding is by name, so that order
        /// has no effect on which JSON key fills which property.
        /// </summary>
        public bool? LinkEquityScoreByCrawlStatusGroup0 { get; set; }
        public bool? LinkEquityScoreByCrawlStatusGroup1 { get; set; }
        public bool? LinkEquityScoreByCrawlStatusGroup2 { get; set; }
        public bool? LinkEquityScoreByCrawlStatusGroup3 { get; set; }
        public bool? LinkEquityScoreByCrawlStatusGroup4 { get; set; }
        public bool? LinkEquityScoreByCrawlStatusGroup5 { get; set; }
        public bool? LinkEquityScoreByIndexableGroup0 { get; set; }
        public bool? LinkEquityScoreByIndexableGroup1 { get; set; }
        public bool? LinkEquityScoreByIndexableGroup2 { get; set; }
        public bool? LinkEquityScoreByIndexableGroup3 { get; set; }
        public bool? LinkEquityScoreByIndexableGroup4 { get; set; }
        public bool? LinkEquityScoreByIndexableGroup5 { get; set; }
        public bool? LinkEquityScoreByDepthGroup1 { get; set; }
        public bool? LinkEquityScoreByDepthGroup2 { get; set; }
        public bool? LinkEquityScoreByDepthGroup3 { get; set; }
        public bool? LinkEquityScoreByDepthGroup4 { get; set; }
        public bool? LinkEquityScoreByDepthGroup5 { get; set; }
        public bool? LinkEquityScoreByDepthGroup0 { get; set; }
        public bool? IndexabilityUrls { get; set; }
        public bool? IndexabilityHtmlUrls { get; set; }
        /// <summary>
        /// The FoundVia flags are independent of one another. A URL's record may have any number of
        /// them true at once, because the class places no limit on combinations.
        /// </summary>
        public bool? FoundViaCanonical { get; set; }
        public bool? FoundViaRedirect { get; set; }
        public bool? FoundViaNoindexFollow { get; set; }
        public bool? LinkedFromIsolated { get; set; }
        public bool? CanonicalIsRelativeUrl { get; set; }
        public bool? CanonicalIsMalformedOrEmpty { get; set; }
        public bool? CanonicalLoopUrls { get; set; }
        public bool? CanonicalOutsideOfHead { get; set; }
        public bool? CanonicalPointsToInternalUrl { get; set; }
        public bool? CanonicalPointsToDisallowedUrls { get; set; }
        public bool? CanonicalizedNoindexNofollowUrls { get; set; }
        public bool? CanonicalPointsToNoindexUrls { get; set; }
        public bool? CanonicalPointsToRedirectUrls { get; set; }
        public bool? CanonicalPointsToErrorUrls { get; set; }
        public bool? CanonicalPointsToNotFoundUrls { get; set; }
        public bool? CanonicalPointsToCanonicalUrls { get; set; }
        public bool? CanonicalPointsToExternalUrl { get; set; }
        /// <summary>
        /// The upper-case runs in names such as CanonicalPointsToHTTP, CanonicalPointsToHTTPS,
        /// UseHTTP2ForItsOwnResources and UnusedCSS are part of the key. With default
        /// case-sensitive matching, a payload key that differs only in case leaves the property
        /// null instead of filling it.
        /// </summary>
        public bool? CanonicalPointsToHTTP { get; set; }
        public bool? CanonicalPointsToHTTPS { get; set; }
        public bool? CanonicalLinkAndHttpHeaderFound { get; set; }
        public bool? DisallowedUrls { get; set; }
        public bool? DisallowedHtmlUrls { get; set; }
        public bool? DisallowedDownloadUrls { get; set; }
        public bool? NoindexHtmlUrls { get; set; }
        /// <summary>
        /// NonIndexableHtmlUrls and IndexableHtmlUrls are separate stored values. This class does
        /// not prevent both from being true, or both null, so any either-or rule has to be enforced
        /// where they are set.
        /// </summary>
        public bool? NonIndexableHtmlUrls { get; set; }
        public bool? IndexableHtmlUrls { get; set; }
        public bool? CanonicalLinkAndHttpHeaderFoundDiffers { get; set; }
        public bool? NofollowFoundInMetaAndHttpHeaderDiffers { get; set; }
        public bool? NoindexFoundInMetaAndHttpHeaderDiffers { get; set; }
        /// <summary>
        /// The FoundMoreThanOnce flags and the FoundMoreThanOnceAndDiffers flag are not linked.
        /// Setting the stricter CanonicalFoundMoreThanOnceAndDiffers to true does not also set
        /// CanonicalFoundMoreThanOnce.
        /// </summary>
        public bool? CanonicalFoundMoreThanOnce { get; set; }
        public bool? NofollowFoundMoreThanOnce { get; set; }
        public bool? NoindexFoundMoreThanOnce { get; set; }
        public bool? CanonicalFoundMoreThanOnceAndDiffers { get; set; }
        public bool? NofollowUrls { get; set; }
        public bool? NofollowFoundInMetaAndHttpHeader { get; set; }
        public bool? NoindexFoundInMetaAndHttpHeader { get; set; }
        public bool? DisallowedImages { get; set; }
        public bool? DisallowedJavascriptFiles { get; set; }
        public bool? DisallowedStyleSheets { get; set; }
        public bool? NoindexNofollowUrls { get; set; }
        public bool? InternalDisallowedUrls { get; set; }
        public bool? UrlsWithNofollowedIncomingLinks { get; set; }
        public bool? RobotsMetaInBody { get; set; }
        public bool? CanonicalOnlyFoundInRenderedDom { get; set; }
        public bool? ResponseAndRenderedCanonicalDiffer { get; set; }
        public bool? CrawledDisallowedUrls { get; set; }
        public bool? ContainsFormWithGetMethod { get; set; }
        public bool? BaseUrlMalformedOrEmpty { get; set; }
        public bool? BaseFoundMoreThanOnce { get; set; }
        public bool? BaseFoundMoreThanOnceAndDiffers { get; set; }
        public bool? HeadElementContainsNoScriptWithImage { get; set; }
        public bool? ContainsInvalidHeadElements { get; set; }
        public bool? HeadElementContainsNoScript { get; set; }
        public bool? CanonicalPointsToHomepage { get; set; }
        /// <summary>
        /// RedirectedUrls sits beside the internal, external and resource redirect flags without
        /// being computed from them. A caller that needs a combined answer has to test each flag
        /// itself.
        /// </summary>
        public bool? RedirectedUrls { get; set; }
        public bool? InternalRedirectedUrls { get; set; }
        public bool? InternalBrokenRedirectUrls { get; set; }
        public bool? InternalRedirectLoopUrls { get; set; }
        public bool? ExternalBrokenRedirectUrls { get; set; }
        public bool? ExternalRedirectedUrls { get; set; }
        public bool? MetaRefreshRedirectUrls { get; set; }
        public bool? ResourceBrokenRedirectUrls { get; set; }
        public bool? ResourceRedirectLoopUrls { get; set; }
        public bool? ResourceRedirectedUrls { get; set; }
        public bool? ResourceRedirectPingPongUrls { get; set; }
        public bool? InternalRedirectPingPongUrls { get; set; }
        /// <summary>
        /// The JSON key comes from the property name exactly as it is spelled. Renaming this
        /// property, or any other here, changes the key it reads and writes, and existing payloads
        /// then stop binding unless JsonPropertyName keeps the old key.
        /// </summary>
        public bool? RedirectTrailingSlashMistmatch { get; set; }
        public bool? RedirectCaseNormalisation { get; set; }
        public bool? NoContentUrls { get; set; }
        /// <summary>
        /// The missing, empty, too-long, too-short and found-more-than-once flags for H1, title and
        /// meta description are each stored independently. Nothing here compares lengths or counts;
        /// the class only carries whatever result the setter supplied.
        /// </summary>
        public bool? Header1Missing { get; set; }
        public bool? Header1Empty { get; set; }
        public bool? MetaDescriptionMissing { get; set; }
        public bool? MetaDescriptionEmpty { get; set; }
        public bool? MetaDescriptionTooLong { get; set; }
        public bool? MetaDescriptionTooShort { get; set; }
        public bool? Header1FoundMoreThanOnce { get; set; }
        public bool? MetaDescriptionFoundMoreThanOnce { get; set; }
        public bool? TitleFoundMoreThanOnce { get; set; }
        public bool? Header1TooLong { get; set; }
        public bool? Header1TooShort { get; set; }
        public bool? TitleMetaDescriptionDuplicated { get; set; }
        public bool? TitleMissing { get; set; }
        public bool? TitleEmpty { get; set; }
        public bool? TitleTooLong { get; set; }
        public bool? TitleTooShort { get; set; }
        /// <summary>
        /// The word-count flags are declared out of numeric order, and more of them appear further
        /// down as WordCount900 and WordCountNone. Matching is by name, so this order does not
        /// matter, and WordCount900 and WordCount900Plus are distinct keys backed by distinct
        /// properties.
        /// </summary>
        public bool? WordCount250 { get; set; }
        public bool? WordCount25 { get; set; }
        public bool? WordCount500 { get; set; }
        public bool? WordCount50 { get; set; }
        public bool? WordCount100 { get; set; }
        public bool? WordCount900Plus { get; set; }
        /// <summary>
        /// ImagesMissingAltText and ImagesWithoutAltText are two separate keys and values. Setting
        /// one does not touch the other.
        /// </summary>
        public bool? ImagesMissingAltText { get; set; }
        public bool? ImagesWithoutAltText { get; set; }
        public bool? HasDuplicateContent { get; set; }
        public bool? NearDuplicate { get; set; }
        public bool? UrlsWithDuplicateH1 { get; set; }
        public bool? UrlsWithDuplicateMetaDescription { get; set; }
        public bool? UrlsWithDuplicateTitle { get; set; }
        public bool? UrlsWithDuplicateTitleAndMetaDescription { get; set; }
        public bool? DuplicateUrlsWithSamePathAndQueryStringInDifferentOrder { get; set; }
        public bool? UrlsWithDuplicateContent { get; set; }
        public bool? SpellingErrors { get; set; }
        public bool? WordCount900 { get; set; }
        public bool? WordCountNone { get; set; }
        public bool? SeoTextData { get; set; }
        public bool? Readability { get; set; }
        public bool? OnPageWithText { get; set; }
        /// <summary>
        /// The sitemap flags cover canonicalized, disallowed, error, forbidden, noindexed, not
        /// found, redirected, timeout and multiple-sitemap cases. Each is stored on its own, and
        /// nothing enforces that only one is set.
        /// </summary>
        public bool? CanonicalizedSitemapUrls { get; set; }
        public bool? DisallowedSitemapUrls { get; set; }
        public bool? ErrorSitemapUrls { get; set; }
        public bool? ForbiddenSitemapUrls { get; set; }
        public bool? NoindexedSitemapUrls { get; set; }
        public bool? NotFoundSitemapUrls { get; set; }
        public bool? RedirectedSitemapUrls { get; set; }
        public bool? TimeoutSitemapUrls { get; set; }
        public bool? UrlsInMultipleSitemaps { get; set; }
        public bool? MetaRobotsRenderStatusUrls { get; set; }
        public bool? CanonicalRenderStatusUrls { get; set; }
        public bool? TitleRenderStatusUrls { get; set; }
        public bool? MetaDescriptionRenderedStatusUrls { get; set; }
        /// <summary>
        /// SecurityUrls here and SecurityOverview further down are stored flags like every other
        /// property. They are not summaries computed from the security flags between them.
        /// </summary>
        public bool? SecurityUrls { get; set; }
        public bool? HttpsUrlLinkingToHttpUrl { get; set; }
        public bool? HttpUrls { get; set; }
        public bool? HttpUrlsFilter { get; set; }
        public bool? ContainsPasswordFieldOnHttp { get; set; }
        public bool? LoadsUnsecureResources { get; set; }
        public bool? ContainsFormHttpsToHttp { get; set; }
        public bool? MissingContentSecurityPolicy { get; set; }
        public bool? HasProtocolRelativeResources { get; set; }
        public bool? HasVulnerableLinks { get; set; }
        public bool? MissingStrictTransportSecurity { get; set; }
        public bool? MissingReferrerPolicy { get; set; }
        public bool? MissingXContentTypeOptions { get; set; }
        public bool? MissingXFrameOptions { get; set; }
        public bool? MissingXssProtection { get; set; }
        public bool? HasCdnStylesheetsWithoutIntegrity { get; set; }
        public bool? HasCdnScriptsWithoutIntegrity { get; set; }
        public bool? LeaksServerInformation { get; set; }
        public bool? SecurityOverview { get; set; }
        /// <summary>
        /// The page-speed flags take their names from audit rules, but each is still just a bool?
        /// with no threshold or measurement stored alongside it. Any detail behind a true value has
        /// to travel elsewhere.
        /// </summary>
        public bool? EnsureTextRemainsVisibleDuringWebFontLoad { get; set; }
        public bool? ServeStaticAssetsWithAnEfficientCachePolicy { get; set; }
        public bool? MinifyCss { get; set; }
        public bool? MinifyJavaScript { get; set; }
        public bool? EliminateRenderBlockingResources { get; set; }
        public bool? AvoidEnormousNetworkPayloads { get; set; }
        public bool? UseHTTP2ForItsOwnResources { get; set; }
        public bool? SlowServerResponseTime { get; set; }
        public bool? EnableTextCompression { get; set; }
        public bool? EfficientlyEncodeImages { get; set; }
        public bool? ImagesWithoutDimensions { get; set; }
        public bool? ProperlySizeImages { get; set; }
        public bool? DeferOffscreenImages { get; set; }
        public bool? ServeImagesInNextGenFormats { get; set; }
        public bool? UseVideoFormatsForAnimatedContent { get; set; }
        public bool? DomExceedsMaximumNodeDepth { get; set; }
        public bool? DomExceedsMaximumNodeWidth { get; set; }
        public bool? DomExceedsMaximumTotalNodes { get; set; }
        public bool? UnusedCSS { get; set; }
        public bool? UnusedJavaScript { get; set; }
        /// <summary>
        /// MobileFriendlyUrls, MultipleViewports and MissingViewport can all be set at the same
        /// time. This class applies no rule between viewport flags, including the individual Has
        /// flags for width, initial scale, user scalability and min or max scale.
        /// </summary>
        public bool? MobileFriendlyUrls { get; set; }
        public bool? MultipleViewports { get; set; }
        public bool? MissingViewport { get; set; }
        public bool? HasViewportWidthMissing { get; set; }
        public bool? HasViewportWidthErrorSet { get; set; }
        public bool? HasViewportInitialScaleMissing { get; set; }
        public bool? HasViewportInitialScaleSet { get; set; }
        public bool? HasViewportUserScalableSet { get; set; }
        public bool? HasViewportMaximumScaleSet { get; set; }
        public bool? HasViewportMinimumScaleSet { get; set; }
        public bool? FontSizeTooSmall { get; set; }
        public bool? ContentDoesNotScaleToDevice { get; set; }
        public bool? TapTargetsTooSmall { get; set; }
        public bool? RendersImageMaps { get; set; }
        public bool? UnsupportedBrowserPlugins { get; set; }
        public bool? ApplicationUrls { get; set; }
        public bool? CookieUrls { get; set; }
        /// <summary>
        /// The three DocumentCompatibilityMode flags are independent. For example,
        /// DocumentCompatibilityModeNotSet being true does not clear the two that describe a mode
        /// that is present.
        /// </summary>
        public bool? DocumentCompatibilityModeNotSet { get; set; }
        public bool? DocumentCompatibilityModeInHeadAndHeadersDiffer { get; set; }
        public bool? DocumentCompatibilityModeMetaPositionInvalid { get; set; }
        public bool? HtmlResponseDoesNotContainContent { get; set; }
        public bool? MissingNoscript { get; set; }
        public bool? HasConsoleMessages { get; set; }
        public bool? HasJavaScriptErrors { get; set; }
        public bool? DuplicateHtmlIds { get; set; }
        public bool? SpecialCharacterNotEscaped { get; set; }
        public bool? TagPairMissing { get; set; }
        public bool? DuplicateAttribute { get; set; }
        public bool? AttributeHasUnsafeCharacter { get; set; }
        public bool? AttributeHasDoubleQuotes { get; set; }
        /// <summary>
        /// Each structured-data With flag is paired with a Without flag, but the pairs are stored
        /// separately. Both members of a pair can be null, true or false together, so a reader
        /// should not infer one from the other.
        /// </summary>
        public bool? UrlsWithStructuredData { get; set; }
        public bool? UrlsWithGoogleSearchFeatures { get; set; }
        public bool? UrlsWithoutGoogleSearchFeatures { get; set; }
        public bool? UrlsWithSchemaEntities { get; set; }
        public bool? UrlsWithoutSchemaEntities { get; set; }
        public bool? UrlsWithPassedSchemaEntities { get; set; }
        public bool? UrlsWithFailedSchemaEntities { get; set; }
        public bool? UrlsWithPassedGoogleSearchFeatures { get; set; }
        public bool? UrlsWithFailedGoogleSearchFeatures { get; set; }
        public bool? UrlsWithoutStructuredData { get; set; }
        /// <summary>
        /// AccessibilityUrls stands beside the per-rule accessibility flags and is not derived from
        /// them. To learn whether any rule flag is set, test each flag and decide how null should
        /// count.
        /// </summary>
        public bool? AccessibilityUrls { get; set; }
        public bool? AccessibilityAreaAlt { get; set; }
        public bool? AccessibilityAriaAllowedAttr { get; set; }
        public bool? AccessibilityAriaCommandName { get; set; }
        public bool? AccessibilityAriaHiddenBody { get; set; }
        public bool? AccessibilityAriaHiddenFocus { get; set; }
        public bool? AccessibilityAriaInputFieldName { get; set; }
        public bool? AccessibilityAriaMeterName { get; set; }
        public bool? AccessibilityAriaProgressbarName { get; set; }
        public bool? AccessibilityAriaRequiredAttr { get; set; }
        public bool? AccessibilityAriaRequiredChildren { get; set; }
        public bool? AccessibilityAriaRequiredParent { get; set; }
        public bool? AccessibilityAriaRoledescription { get; set; }
        public bool? AccessibilityAriaRoles { get; set; }
        public bool? AccessibilityAriaToggleFieldName { get; set; }
        public bool? AccessibilityAriaTooltipName { get; set; }
        public bool? AccessibilityAriaValidAttrValue { get; set; }
        public bool? AccessibilityAriaValidAttr { get; set; }
        public bool? AccessibilityAudioCaption { get; set; }
        public bool? AccessibilityBlink { get; set; }
        public bool? AccessibilityButtonName { get; set; }
        public bool? AccessibilityBypass { get; set; }
        public bool? AccessibilityColorContrast { get; set; }
        public bool? AccessibilityDefinitionList { get; set; }
        public bool? AccessibilityDlitem { get; set; }
        public bool? AccessibilityDocumentTitle { get; set; }
        public bool? AccessibilityDuplicateIdActive { get; set; }
        public bool? AccessibilityDuplicateIdAria { get; set; }
        public bool? AccessibilityDuplicateId { get; set; }
        public bool? AccessibilityFormFieldMultipleLabels { get; set; }
        public bool? AccessibilityFrameFocusableContent { get; set; }
        public bool? AccessibilityFrameTitle { get; set; }
        public bool? AccessibilityHtmlHasLang { get; set; }
        public bool? AccessibilityHtmlLangValid { get; set; }
        public bool? AccessibilityHtmlXmlLangMismatch { get; set; }
        public bool? AccessibilityImageAlt { get; set; }
        public bool? AccessibilityInputButtonName { get; set; }
        public bool? AccessibilityInputImageAlt { get; set; }
        public bool? AccessibilityLabel { get; set; }
        public bool? AccessibilityLinkName { get; set; }
        public bool? AccessibilityList { get; set; }
        public bool? AccessibilityListItem { get; set; }
        public bool? AccessibilityMarquee { get; set; }
        public bool? AccessibilityMetaRefresh { get; set; }
        public bool? AccessibilityNestedInteractive { get; set; }
        public bool? AccessibilityNoAutoplayAudio { get; set; }
        public bool? AccessibilityObjectAlt { get; set; }
        public bool? AccessibilityRoleImgAlt { get; set; }
        public bool? AccessibilityScrollableRegionFocusable { get; set; }
        public bool? AccessibilitySelectName { get; set; }
        public bool? AccessibilityServerSideImageMap { get; set; }
        public bool? AccessibilitySvgImgAlt { get; set; }
        public bool? AccessibilityTdHeadersAttr { get; set; }
        public bool? AccessibilityThHasDataCells { get; set; }
        public bool? AccessibilityValidLang { get; set; }
        public bool? AccessibilityVideoCaption { get; set; }
        public bool? AccessibilityAutocompleteValid { get; set; }
        public bool? AccessibilityAvoidInlineSpacing { get; set; }
        public bool? AccessibilityAccessKeys { get; set; }
        public bool? AccessibilityAriaAllowedRole { get; set; }
        public bool? AccessibilityAriaDialogName { get; set; }
        public bool? AccessibilityAriaText { get; set; }
        public bool? AccessibilityAriaTreeitemName { get; set; }
        public bool? AccessibilityEmptyHeading { get; set; }
        public bool? AccessibilityEmptyTableHeader { get; set; }
        /// <summary>
        /// The accessibility flags continue through a long run of rule-named keys. Like the rest,
        /// each binds by its exact name, and each stays null when its key is absent from the
        /// payload.
        /// </summary>
        public bool? AccessibilityFrameTested { get; set; }
        public bool? AccessibilityFrameTitleUnique { get; set; }
        public bool? AccessibilityHeadingOrder { get; set; }
        public bool? AccessibilityImageRedundantAlt { get; set; }
        public bool? AccessibilityLabelTitleOnly { get; set; }
        public bool? AccessibilityLandmarkBannerIsTopLevel { get; set; }
        public bool? AccessibilityLandmarkComplementaryIsTopLevel { get; set; }
        public bool? AccessibilityLandmarkContentinfoIsTopLevel { get; set; }
        public bool? AccessibilityLandmarkMainIsTopLevel { get; set; }
        public bool? AccessibilityLandmarkNoDuplicateBanner { get; set; }
        public bool? AccessibilityLandmarkNoDuplicateContentinfo { get; set; }
        public bool? AccessibilityLandmarkNoDuplicateMain { get; set; }
        public bool? AccessibilityLandmarkOneMain { get; set; }
        public bool? AccessibilityLandmarkUnique { get; set; }
        public bool? AccessibilityMetaViewportLarge { get; set; }
        public bool? AccessibilityMetaViewport { get; set; }
        public bool? AccessibilityPageHasHeadingOne { get; set; }
        public bool? AccessibilityPresentationRoleConflict { get; set; }
        public bool? AccessibilityLandmarkRegion { get; set; }
        public bool? AccessibilityScopeAttrValid { get; set; }
        public bool? AccessibilitySkipLink { get; set; }
        public bool? AccessibilityTabindex { get; set; }
        public bool? AccessibilityTableDuplicateName { get; set; }
        public bool? AccessibilityColorContrastEnhanced { get; set; }
        public bool? AccessibilityIdenticalLinksSamePurpose { get; set; }
        public bool? AccessibilityMetaRefreshNoExceptions { get; set; }
        public bool? AccessibilityCssOrientationLock { get; set; }
        public bool? AccessibilityFocusOrderSemantics { get; set; }
        public bool? AccessibilityHiddenContent { get; set; }
        public bool? AccessibilityLabelContentNameMismatch { get; set; }
        public bool? AccessibilityLinkInTextBlock { get; set; }
        public bool? AccessibilityPAsHeading { get; set; }
        public bool? AccessibilityTableFakeCaption { get; set; }
        public bool? AccessibilityTdHasHeader { get; set; }
        /// <summary>
        /// The AMP block mixes flags about AMP URLs themselves with flags about their canonical
        /// targets, under the AmpUrls and AmpCanonicalUrls prefixes. These are separate keys, so a
        /// true AmpUrlsNoindex says nothing about AmpCanonicalUrlsNoindex.
        /// </summary>
        public bool? AmpUrlsFoundInSitemaps { get; set; }
        public bool? AmpUrls { get; set; }
        public bool? InternalAmpUrls { get; set; }
        public bool? UrlsWithAmpUrls { get; set; }
        public bool? AmpInvalid { get; set; }
        public bool? AmpCanonicalUrlsCanonicalized { get; set; }
        public bool? AmpCanonicalUrlsDisallowed { get; set; }
        public bool? AmpCanonicalUrlsError { get; set; }
        public bool? AmpCanonicalUrlsForbidden { get; set; }
        public bool? AmpCanonicalUrlsNoindex { get; set; }
        public bool? AmpCanonicalUrlsNotFound { get; set; }
        public bool? AmpCanonicalUrlsNotIndexable { get; set; }
        public bool? AmpCanonicalUrlsRedirect { get; set; }
        public bool? AmpUrlsDisallowed { get; set; }
        public bool? ExternalAmpUrls { get; set; }
        public bool? AmpUrlsError { get; set; }
        public bool? AmpUrlsForbidden { get; set; }
        public bool? AmpUrlsMissingCanonical { get; set; }
        public bool? AmpUrlNotAmpHtml { get; set; }
        public bool? AmpUrlsNoindex { get; set; }
        public bool? AmpUrlsNotFound { get; set; }
        public bool? AmpUrlsRedirect { get; set; }
        public bool? AmpUrlLoops { get; set; }
        public bool? UrlsMissingAmpAlternative { get; set; }
        public bool? SelfReferencingAmpUrls { get; set; }
        public bool? AmpUrlOnlyFoundInRenderedDom { get; set; }
        /// <summary>
        /// The hreflang flags are stored one by one, like the rest. Names that read similarly, such
        /// as UrlsWithDuplicateIncomingHreflangAnnotations, ContainsDuplicateOutgoingHreflangUrls
        /// and UrlsWithDuplicateOutgoingHreflangAnnotations, are distinct keys and are never
        /// merged.
        /// </summary>
        public bool? OutgoingBrokenHreflangUrls { get; set; }
        public bool? HasCanonicalOutgoingHreflang { get; set; }
        public bool? CanonicalizedUrlsWithHreflangAnnotations { get; set; }
        public bool? HasDisallowedOutgoingHreflang { get; set; }
        public bool? DisallowedUrlsWithHreflangAnnotations { get; set; }
        public bool? ExternalHreflangUrls { get; set; }
        public bool? UrlsXDefaultHreflangAnnotations { get; set; }
        public bool? UrlsWithDuplicateIncomingHreflangAnnotations { get; set; }
        public bool? ContainsDuplicateOutgoingHreflangUrls { get; set; }
        public bool? UrlsWithHreflangAnnotations { get; set; }
        public bool? UrlHasMultipleSelfReferencesHreflangAnnotations { get; set; }
        public bool? UrlsWithDuplicateOutgoingHreflangAnnotations { get; set; }
        public bool? MixedXDefaultAndHreflang { get; set; }
        public bool? UrlsWithHttpHeaderHreflangAnnotations { get; set; }
        public bool? UrlsWithHttpXmlSitemapHreflangAnnotations { get; set; }
        public bool? UrlsWithHtmlHreflangAnnotations { get; set; }
        public bool? UrlsWithRelativeHreflangUrls { get; set; }
        public bool? UrlsWithInvalidHtmlLang { get; set; }
        public bool? InvalidIncomingHreflangAnnotations { get; set; }
        public bool? InvalidOutgoingHreflangAnnotations { get; set; }
        /// <summary>
        /// This name is used as the JSON key exactly as spelled, trailing s included. Any producer
        /// must emit that exact spelling for the value to bind.
        /// </summary>
        public bool? UrlsWithHreflangHtmlLanguageMismatchs { get; set; }
        public bool? HreflangUrlMissingCanonical { get; set; }
        public bool? UrlsMissingHreflangAnnotations { get; set; }
        public bool? UrlsMissingHtmlLang { get; set; }
        public bool? MissingReciprocalHreflangAnnotations { get; set; }
        public bool? HasNoindexedOutgoingHreflang { get; set; }
        public bool? NoindexedUrlsWithHreflangAnnotations { get; set; }
        public bool? OutgoingRedirectHreflangUrls { get; set; }
        public bool? UrlsContainingUnsupportedHreflangTags { get; set; }
        public bool? UrlsWithMultipleHreflangTypes { get; set; }
        public bool? UrlsWithHreflangMissingHtmlLanguage { get; set; }
        /// <summary>
        /// The unprefixed analytics block has twenty flags. Two of them, UrlsWithLowAvgTimeOnPage
        /// and UrlsWithOrganicVisitsAndNoGoalConversions, have no GA4 counterpart in the block
        /// below.
        /// </summary>
        public bool? UrlsWithGaAndGSCTraffic { get; set; }
        public bool? UrlsWithGSCTraffic { get; set; }
        public bool? UrlsWithGaTraffic { get; set; }
        public bool? UrlsWithLowAvgTimeOnPage { get; set; }
        public bool? CanonicalizedUrlsWithOrganicVisits { get; set; }
        public bool? DisallowedUrlsWithOrganicVisits { get; set; }
        public bool? ForbiddenUrlsWithOrganicVisits { get; set; }
        public bool? OrphanUrlsWithOrganicVisits { get; set; }
        public bool? NoindexedUrlsWithOrganicVisits { get; set; }
        public bool? NotFoundUrlsWithOrganicVisits { get; set; }
        public bool? UrlsWithOnlyDesktopOrganicVisits { get; set; }
        public bool? RedirectedUrlsWithOrganicVisits { get; set; }
        public bool? UrlsWithHighBounceRate { get; set; }
        public bool? UrlsWithOnlyMobileOrganicVisits { get; set; }
        public bool? UrlsWithOnlyTabletOrganicVisits { get; set; }
        public bool? UrlsWithNoDesktopOrganicVisits { get; set; }
        public bool? UrlsWithNoMobileOrganicVisits { get; set; }
        public bool? UrlsWithNoOrganicVisits { get; set; }
        public bool? UrlsWithNoTabletOrganicVisits { get; set; }
        public bool? UrlsWithOrganicVisitsAndNoGoalConversions { get; set; }
        /// <summary>
        /// The GA4 block repeats eighteen of the names above with a GA4 prefix. Each is an
        /// independent property, so a value set on the unprefixed flag is never copied to its GA4
        /// twin or back.
        /// </summary>
        public bool? GA4UrlsWithGaAndGSCTraffic { get; set; }
        public bool? GA4UrlsWithGSCTraffic { get; set; }
        public bool? GA4UrlsWithGaTraffic { get; set; }
        public bool? GA4CanonicalizedUrlsWithOrganicVisits { get; set; }
        public bool? GA4DisallowedUrlsWithOrganicVisits { get; set; }
        public bool? GA4ForbiddenUrlsWithOrganicVisits { get; set; }
        public bool? GA4OrphanUrlsWithOrganicVisits { get; set; }
        public bool? GA4NoindexedUrlsWithOrganicVisits { get; set; }
        public bool? GA4NotFoundUrlsWithOrganicVisits { get; set; }
        public bool? GA4UrlsWithOnlyDesktopOrganicVisits { get; set; }
        public bool? GA4RedirectedUrlsWithOrganicVisits { get; set; }
        public bool? GA4UrlsWithHighBounceRate { get; set; }
        public bool? GA4UrlsWithOnlyMobileOrganicVisits { get; set; }
        public bool? GA4UrlsWithOnlyTabletOrganicVisits { get; set; }
        public bool? GA4UrlsWithNoDesktopOrganicVisits { get; set; }
        public bool? GA4UrlsWithNoMobileOrganicVisits { get; set; }
        public bool? GA4UrlsWithNoOrganicVisits { get; set; }
        /// <summary>
        /// This is the last flag in the class. A new flag only needs another bool? auto-property;
        /// System.Text.Json discovers it by reflection, by name, with no registration step in this
        /// class.
        /// </summary>
        public bool? GA4UrlsWithNoTabletOrganicVisits { get; set; }
    }
}
