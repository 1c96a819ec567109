/*
 * A plain data holder with settable properties and no behaviour. Each instance carries four long
 * identifiers, a row position and a nullable IsRoot flag. Every other property is a
 * UrlResourceChange, one for each measured aspect of a URL: crawl and sitemap presence, hreflang,
 * links, content, resource sizes, timings, markup checks, analytics and search data, social tags,
 * AMP, security headers, accessibility rules, structured data, spelling and inspection results.
 * The class calls nothing and checks nothing, so the order in which properties are set does not
 * matter. Whatever fills an instance decides what each property holds.
 */
namespace Dalrotix.Core.WebsiteAuditor.Urls;

/// <summary>
/// Has no constructor, so every property keeps its default until assigned. The long identifiers
/// start at zero and IsRoot starts as null. Every metric, whether it looks like a flag, a count, a
/// size, a time or text, has the same UrlResourceChange type. Code that handles one of these
/// properties can therefore handle any of them in the same way.
/// </summary>
public class UrlResourceChanges
{
    /// <summary>
    /// Starts at zero when not assigned, so an Id of zero cannot be told apart from one that was
    /// never set.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Held independently of Id; nothing here requires it to differ from Id or to be non-zero.
    /// </summary>
    public long PreviousId { get; set; }

    /// <summary>
    /// A plain long with no check against PreviousWebsiteAuditCrawlId; the two can be equal or in
    /// any order.
    /// </summary>
    public long WebsiteAuditCrawlId { get; set; }

    /// <summary>
    /// Zero until assigned, like the other identifiers, and set separately from PreviousId with no
    /// link between the two values enforced here.
    /// </summary>
    public long PreviousWebsiteAuditCrawlId { get; set; }

    /// <summary>
    /// Held as a long with no range rule in this class, so zero, negative or repeated row numbers
    /// are all accepted as given.
    /// </summary>
    public long RowNumber { get; set; }

    /// <summary>
    /// The only nullable flag here and the only metric not wrapped in UrlResourceChange. It
    /// therefore has three states: true, false, and null when unset.
    /// </summary>
    public bool? IsRoot { get; set; }

    /// <summary>
    /// From here on every property is a UrlResourceChange. These first two group query-string
    /// checks, kept as two separate properties rather than one combined value.
    /// </summary>
    public UrlResourceChange QueryStringContainsSearchParameters { get; set; }

    public UrlResourceChange QueryStringContainsPaginatedParameters { get; set; }

    /// <summary>
    /// Sources in which the URL was found, one property per source. The crawl, sitemap,
    /// multiple-sitemap, analytics, search console and URL-list sources can each be set
    /// independently of the others.
    /// </summary>
    public UrlResourceChange FoundInCrawl { get; set; }

    public UrlResourceChange FoundInSitemap { get; set; }

    public UrlResourceChange FoundInMulitpleSitemaps { get; set; }

    public UrlResourceChange FoundInGoogleAnalytics { get; set; }

    public UrlResourceChange FoundInGoogleSearchConsole { get; set; }

    public UrlResourceChange FoundInUrlList { get; set; }

    /// <summary>
    /// IsMinified sits next to the render-status properties for meta robots and canonical. Both
    /// render statuses use the same UrlResourceChange type as the yes/no style properties.
    /// </summary>
    public UrlResourceChange IsMinified { get; set; }

    public UrlResourceChange MetaRobotsRenderStatus { get; set; }

    public UrlResourceChange CanonicalRenderStatus { get; set; }

    /// <summary>
    /// Hreflang checks begin here. The Has and Contains properties each cover one condition on the
    /// page's hreflang annotations, and each is held and set on its own.
    /// </summary>
    public UrlResourceChange HasDisallowedOutgoingHreflang { get; set; }

    public UrlResourceChange HasCanonicalOutgoingHreflang { get; set; }

    public UrlResourceChange HasNoindexedOutgoingHreflang { get; set; }

    public UrlResourceChange HasIncomingOrOutgoingHreflang { get; set; }

    public UrlResourceChange HreflangAndHtmlLanguageMismatch { get; set; }

    public UrlResourceChange ContainsUnsupportedHreflangTags { get; set; }

    public UrlResourceChange ContainsRelativeHreflangUrls { get; set; }

    public UrlResourceChange ContainsDuplicateIncomingHreflangAnnotations { get; set; }

    public UrlResourceChange ContainsDuplicateOutgoingHreflangAnnotations { get; set; }

    public UrlResourceChange ContainsDuplicateOutgoingHreflangUrls { get; set; }

    public UrlResourceChange IsDefaultHreflang { get; set; }

    /// <summary>
    /// Records separately where hreflang was found: in the page, in an HTTP header or in a sitemap.
    /// A URL can have any combination of the three set.
    /// </summary>
    public UrlResourceChange HreflangFoundInPage { get; set; }

    public UrlResourceChange HreflangFoundInHttpHeader { get; set; }

    public UrlResourceChange HreflangFoundInSitemap { get; set; }

    public UrlResourceChange MultipleIncomingHreflangAnnotationTypes { get; set; }

    public UrlResourceChange SelfReferenceHreflangIncluded { get; set; }

    public UrlResourceChange CanonicalFoundInHreflangAnnotations { get; set; }

    /// <summary>
    /// The hreflang value itself, its validity, and its language and country parts. Each part is a
    /// separate property, so a language code and its language name can be set or left at default
    /// independently.
    /// </summary>
    public UrlResourceChange Hreflang { get; set; }

    public UrlResourceChange ValidHreflang { get; set; }

    public UrlResourceChange HreflangLanguageCode { get; set; }

    public UrlResourceChange HreflangLanguage { get; set; }

    public UrlResourceChange HreflangCountryCode { get; set; }

    public UrlResourceChange HreflangRegion { get; set; }

    public UrlResourceChange HreflangRenderStatus { get; set; }

    public UrlResourceChange HreflangReciprocalStatus { get; set; }

    /// <summary>
    /// Incoming counts come in four forms: total, unique, valid and invalid. Outgoing counts repeat
    /// those four and add redirect and broken counts. Nothing here requires valid plus invalid to
    /// equal the total.
    /// </summary>
    public UrlResourceChange IncomingHreflangCount { get; set; }

    public UrlResourceChange IncomingUniqueHreflangCount { get; set; }

    public UrlResourceChange ValidIncomingHreflangCount { get; set; }

    public UrlResourceChange InvalidIncomingHreflangCount { get; set; }

    public UrlResourceChange OutgoingHreflangCount { get; set; }

    public UrlResourceChange OutgoingUniqueHreflangCount { get; set; }

    public UrlResourceChange ValidOutgoingHreflangCount { get; set; }

    public UrlResourceChange InvalidOutgoingHreflangCount { get; set; }

    public UrlResourceChange OutgoingRedirectHreflangCount { get; set; }

    public UrlResourceChange OutgoingBrokenHreflangCount { get; set; }

    /// <summary>
    /// Sitemap hreflang annotations for outgoing links, held as one property after the outgoing
    /// counts.
    /// </summary>
    public UrlResourceChange OutgoingHreflangSitemapAnnotations { get; set; }

    /// <summary>
    /// Language of the page itself, apart from hreflang: a missing flag, the HTML language, and
    /// code and name pairs for both language and region.
    /// </summary>
    public UrlResourceChange IsLanguageMissing { get; set; }

    public UrlResourceChange HtmlLanguage { get; set; }

    public UrlResourceChange LanguageCode { get; set; }

    public UrlResourceChange Language { get; set; }

    public UrlResourceChange RegionCode { get; set; }

    public UrlResourceChange Region { get; set; }

    /// <summary>
    /// InvalidLanguage closes the page-language group and is held apart from IsLanguageMissing, so
    /// both can be set on the same URL.
    /// </summary>
    public UrlResourceChange InvalidLanguage { get; set; }

    /// <summary>
    /// Internal incoming links, split by follow and nofollow. Each split has its own link count,
    /// content-area link count and distinct-URL count, with a percentile and a page-rank flag
    /// alongside.
    /// </summary>
    public UrlResourceChange InternalFollowedInlinkUrlPercentile { get; set; }

    public UrlResourceChange PassesPageRank { get; set; }

    public UrlResourceChange InternalInlinkCount { get; set; }

    public UrlResourceChange InternalInlinkUrlCount { get; set; }

    public UrlResourceChange InternalFollowInlinkCount { get; set; }

    public UrlResourceChange InternalFollowContentInlinkCount { get; set; }

    public UrlResourceChange InternalFollowedInlinkUrlCount { get; set; }

    public UrlResourceChange InternalNofollowInlinkCount { get; set; }

    public UrlResourceChange InternalNofollowContentInlinkCount { get; set; }

    public UrlResourceChange InternalNofollowedInlinkUrlCount { get; set; }

    /// <summary>
    /// Two derived conditions on incoming links are kept as their own properties: a mix of follow
    /// and nofollow, and follow links with non-descriptive text.
    /// </summary>
    public UrlResourceChange IncomingLinksAreMixOfFollowAndNofollow { get; set; }

    public UrlResourceChange FollowInlinksWithNonDescriptiveText { get; set; }

    /// <summary>
    /// Outgoing link counts, split by navigation, internal, external, nofollow, redirect, broken
    /// and JavaScript links. JavaScript links are further split into internal and external, with a
    /// separate JavaScriptLinkCount at the head of the group.
    /// </summary>
    public UrlResourceChange JavaScriptLinkCount { get; set; }

    public UrlResourceChange OutgoingLinkCount { get; set; }

    public UrlResourceChange OutgoingNavigationLinkCount { get; set; }

    public UrlResourceChange OutgoingInternalLinkCount { get; set; }

    public UrlResourceChange OutgoingExternalLinkCount { get; set; }

    public UrlResourceChange OutgoingRelNofollowLinkCount { get; set; }

    public UrlResourceChange OutgoingRedirectLinkCount { get; set; }

    public UrlResourceChange OutgoingBrokenLinkCount { get; set; }

    public UrlResourceChange OutgoingJavaScriptLinkCount { get; set; }

    public UrlResourceChange OutgoingInternalJavaScriptLinkCount { get; set; }

    public UrlResourceChange OutgoingExternalJavaScriptLinkCount { get; set; }

    /// <summary>
    /// Anchor problems, one property per kind of fault found in an anchor's href, text or image
    /// alt. Each kind is counted or flagged on its own, so a single anchor's faults may show in
    /// several of these.
    /// </summary>
    public UrlResourceChange AnchorsWithUrlInOnclickAttribute { get; set; }

    public UrlResourceChange AnchorsWithMalformedHref { get; set; }

    public UrlResourceChange AnchorsWithNoText { get; set; }

    public UrlResourceChange AnchorsWithNonDescriptiveText { get; set; }

    public UrlResourceChange ImageAnchorsWithNoAltText { get; set; }

    public UrlResourceChange AnchorsWithEmptyHref { get; set; }

    public UrlResourceChange AnchorsWithLeadingOrTrailingWhitespaceCharacters { get; set; }

    public UrlResourceChange AnchorsWithUsernameAndPasswordInUrl { get; set; }

    public UrlResourceChange AnchorsPointToNoHttpProtocol { get; set; }

    public UrlResourceChange AnchorsWithLocalHost { get; set; }

    public UrlResourceChange AnchorsWithLocalFile { get; set; }

    /// <summary>
    /// Links inside the content area, using the same total, internal, external and nofollow split
    /// as the page-wide outgoing counts above.
    /// </summary>
    public UrlResourceChange ContentAreaLinkCount { get; set; }

    public UrlResourceChange ContentAreaInternalLinkCount { get; set; }

    public UrlResourceChange ContentAreaExternalLinkCount { get; set; }

    public UrlResourceChange ContentAreaRelNofollowLinkCount { get; set; }

    /// <summary>
    /// Title and meta description render status come before the heading properties and share the
    /// UrlResourceChange type.
    /// </summary>
    public UrlResourceChange TitleRenderStatus { get; set; }

    public UrlResourceChange MetaDescriptionRenderedStatus { get; set; }

    /// <summary>
    /// HeaderCount is held apart from the six per-level counts, Header1Count to Header6Count. The
    /// class keeps no rule that it equals their sum.
    /// </summary>
    public UrlResourceChange HeaderCount { get; set; }

    public UrlResourceChange Header1Count { get; set; }

    public UrlResourceChange Header2Count { get; set; }

    public UrlResourceChange Header3Count { get; set; }

    public UrlResourceChange Header4Count { get; set; }

    public UrlResourceChange Header5Count { get; set; }

    public UrlResourceChange Header6Count { get; set; }

    /// <summary>
    /// Text, length and word count for the first H1 come first. The second H1 and the first two H2
    /// values follow as separate properties. No property here holds a third heading of either
    /// level.
    /// </summary>
    public UrlResourceChange Header1 { get; set; }

    public UrlResourceChange Header1Length { get; set; }

    public UrlResourceChange Header1WordCount { get; set; }

    public UrlResourceChange Header1Second { get; set; }

    public UrlResourceChange Header2 { get; set; }

    public UrlResourceChange Header2Second { get; set; }

    /// <summary>
    /// Word counts come in three forms: template, total and plain. Paragraph, sentence and
    /// reading-time figures follow, then sentiment and a readability score, each held separately.
    /// </summary>
    public UrlResourceChange HtmlTemplateWordCount { get; set; }

    public UrlResourceChange TotalWordCount { get; set; }

    public UrlResourceChange WordCount { get; set; }

    public UrlResourceChange ParagraphCount { get; set; }

    public UrlResourceChange ReadingTime { get; set; }

    public UrlResourceChange SentenceCount { get; set; }

    public UrlResourceChange Sentiment { get; set; }

    public UrlResourceChange FleschKincaidReadingEase { get; set; }

    /// <summary>
    /// Pagination flags: whether the page is paginated, and whether pagination shows through a
    /// canonical, an HTML element, or an HTML element without a canonical.
    /// </summary>
    public UrlResourceChange IsPaginated { get; set; }

    public UrlResourceChange ContainPaginationsCanonical { get; set; }

    public UrlResourceChange ContainPaginationsHtmlElement { get; set; }

    public UrlResourceChange ContainPaginationsHtmlElementWithoutCanonical { get; set; }

    /// <summary>
    /// Resource references and counts by state: redirected, broken, unsecured and disallowed. A
    /// total count and a total byte size follow.
    /// </summary>
    public UrlResourceChange IncomingResourceReferences { get; set; }

    public UrlResourceChange RedirectedResourceCount { get; set; }

    public UrlResourceChange BrokenResourceCount { get; set; }

    public UrlResourceChange UnsecuredResourceCount { get; set; }

    public UrlResourceChange DisallowedResourceCount { get; set; }

    public UrlResourceChange ResourceCount { get; set; }

    public UrlResourceChange TotalResourcesByteSize { get; set; }

    /// <summary>
    /// Script loading counts by mode: async, defer, sync and external sync. HTTP/2 counts for
    /// scripts and stylesheets follow, then print CSS and render-blocking counts.
    /// </summary>
    public UrlResourceChange JavaScriptFileCount { get; set; }

    public UrlResourceChange JavaScriptAsyncFileCount { get; set; }

    public UrlResourceChange JavaScriptDeferFileCount { get; set; }

    public UrlResourceChange JavaScriptSyncFileCount { get; set; }

    public UrlResourceChange JavaScriptExternalSyncFileCount { get; set; }

    public UrlResourceChange JavaScriptHttp2Count { get; set; }

    public UrlResourceChange CssFileCount { get; set; }

    public UrlResourceChange CssHttp2FileCount { get; set; }

    public UrlResourceChange PrintCssFileCount { get; set; }

    public UrlResourceChange RenderBlockingFileCount { get; set; }

    /// <summary>
    /// Embedded media counts: video, iframe, audio, picture and plugin, one property each.
    /// </summary>
    public UrlResourceChange VideoCount { get; set; }

    public UrlResourceChange IframeCount { get; set; }

    public UrlResourceChange AudioFileCount { get; set; }

    public UrlResourceChange PictureCount { get; set; }

    public UrlResourceChange PluginCount { get; set; }

    /// <summary>
    /// Page timing values, from download through DOM events to page load, plus first-byte and
    /// download speed. FirstMeaningPaint and FirstMeaningfulPaintSpeed are two separate properties.
    /// </summary>
    public UrlResourceChange DownloadTime { get; set; }

    public UrlResourceChange DomLoaded { get; set; }

    public UrlResourceChange DownloadedAfterDomReady { get; set; }

    public UrlResourceChange DomReady { get; set; }

    public UrlResourceChange FirstMeaningPaint { get; set; }

    public UrlResourceChange FirstMeaningfulPaintSpeed { get; set; }

    public UrlResourceChange WhiteScreen { get; set; }

    public UrlResourceChange PageLoaded { get; set; }

    public UrlResourceChange TimeToFirstByteSpeed { get; set; }

    public UrlResourceChange DownloadSpeed { get; set; }

    /// <summary>
    /// Three rendering checks on font size, scaled images and off-screen content, held as single
    /// values before the per-category resource breakdown.
    /// </summary>
    public UrlResourceChange LegibleFontSizes { get; set; }

    public UrlResourceChange IsScaledImage { get; set; }

    public UrlResourceChange IsOffScreen { get; set; }

    /// <summary>
    /// Resources are broken down by category, each category holding three properties: a count, a
    /// size and a transfer size. The categories are TotalResources, Documents, Scripts,
    /// StyleSheets, Images, Media, Font, Other and ThirdParty, making nine triples. Size and
    /// transfer size are separate, so they can differ for the same category.
    /// </summary>
    public UrlResourceChange TotalResources { get; set; }

    public UrlResourceChange TotalResourcesSize { get; set; }

    public UrlResourceChange TotalResourcesTransferSize { get; set; }

    public UrlResourceChange Documents { get; set; }

    public UrlResourceChange DocumentsSize { get; set; }

    public UrlResourceChange DocumentsTransferSize { get; set; }

    public UrlResourceChange Scripts { get; set; }

    public UrlResourceChange ScriptsSize { get; set; }

    public UrlResourceChange ScriptsTransferSize { get; set; }

    public UrlResourceChange StyleSheets { get; set; }

    public UrlResourceChange StyleSheetsSize { get; set; }

    public UrlResourceChange StyleSheetsTransferSize { get; set; }

    public UrlResourceChange Images { get; set; }

    public UrlResourceChange ImagesSize { get; set; }

    public UrlResourceChange ImagesTransferSize { get; set; }

    public UrlResourceChange Media { get; set; }

    public UrlResourceChange MediaSize { get; set; }

    public UrlResourceChange MediaTransferSize { get; set; }

    public UrlResourceChange Font { get; set; }

    public UrlResourceChange FontSize { get; set; }

    public UrlResourceChange FontTransferSize { get; set; }

    public UrlResourceChange Other { get; set; }

    public UrlResourceChange OtherSize { get; set; }

    public UrlResourceChange OtherTransferSize { get; set; }

    public UrlResourceChange ThirdParty { get; set; }

    public UrlResourceChange ThirdPartySize { get; set; }

    public UrlResourceChange ThirdPartyTransferSize { get; set; }

    /// <summary>
    /// Optimisation findings: image encoding, sizing, dimensions, offscreen deferral, next-gen
    /// format and animated content savings. TimeToFirstByte here is a separate property from
    /// TimeToFirstByteSpeed in the timing group above.
    /// </summary>
    public UrlResourceChange EfficientlyEncodeImages { get; set; }

    public UrlResourceChange ProperlySizeImages { get; set; }

    public UrlResourceChange ImagesWithoutDimensions { get; set; }

    public UrlResourceChange DeferOffscreenImages { get; set; }

    public UrlResourceChange NextGenFormatSaving { get; set; }

    public UrlResourceChange EfficientAnimatedContentSavings { get; set; }

    public UrlResourceChange TimeToFirstByte { get; set; }

    public UrlResourceChange RenderBlockingSavings { get; set; }

    /// <summary>
    /// Font display results are split into passed and failed URLs. Unminified CSS and JS,
    /// uncompressed text, cache policy and unused CSS and JS follow, one property each.
    /// </summary>
    public UrlResourceChange PassedFontDisplayUrls { get; set; }

    public UrlResourceChange FailedFontDisplayUrls { get; set; }

    public UrlResourceChange UnMinifiedCss { get; set; }

    public UrlResourceChange UnMinifiedJs { get; set; }

    public UrlResourceChange UnCompressedTextResources { get; set; }

    public UrlResourceChange ServeStaticAssetsWithAnEfficientCachePolicy { get; set; }

    public UrlResourceChange StyleSheetsWithUnusedCss { get; set; }

    public UrlResourceChange ScriptsWithUnusedJs { get; set; }

    /// <summary>
    /// A performance score and the page-level paint, layout shift, interactivity and blocking-time
    /// measures, each in its own property.
    /// </summary>
    public UrlResourceChange PerformanceScore { get; set; }

    public UrlResourceChange LargestContentfulPaint { get; set; }

    public UrlResourceChange CumulativeLayoutShift { get; set; }

    public UrlResourceChange TimeToInteractive { get; set; }

    public UrlResourceChange FirstContentfulPaint { get; set; }

    public UrlResourceChange TotalBlockingTime { get; set; }

    /// <summary>
    /// Performance budgets, one per resource category: Document, Font, Image, Media, Other, Script,
    /// StyleSheet, ThirdParty and Total. These nine line up by name with the nine resource
    /// categories above.
    /// </summary>
    public UrlResourceChange PerformanceBudgetDocument { get; set; }

    public UrlResourceChange PerformanceBudgetFont { get; set; }

    public UrlResourceChange PerformanceBudgetImage { get; set; }

    public UrlResourceChange PerformanceBudgetMedia { get; set; }

    public UrlResourceChange PerformanceBudgetOther { get; set; }

    public UrlResourceChange PerformanceBudgetScript { get; set; }

    public UrlResourceChange PerformanceBudgetStyleSheet { get; set; }

    public UrlResourceChange PerformanceBudgetThirdParty { get; set; }

    public UrlResourceChange PerformanceBudgetTotal { get; set; }

    /// <summary>
    /// Crux-prefixed values repeat some paint and layout measures under separate properties and add
    /// an input-delay value and an error value. They are held independently of the same-named
    /// page-level values.
    /// </summary>
    public UrlResourceChange CruxLargestContentfulPaint { get; set; }

    public UrlResourceChange CruxCumulativeLayoutShift { get; set; }

    public UrlResourceChange CruxFirstContentfulPaint { get; set; }

    public UrlResourceChange CruxFirstInputDelay { get; set; }

    public UrlResourceChange CruxError { get; set; }

    /// <summary>
    /// Favicon flag, then image totals and counts: maps, missing alt text, lazy loading,
    /// compression savings, empty, scaled, hidden, off-screen, above-the-fold and not-optimised
    /// images.
    /// </summary>
    public UrlResourceChange HasFavicon { get; set; }

    public UrlResourceChange TotalImageSize { get; set; }

    public UrlResourceChange ImageCount { get; set; }

    public UrlResourceChange ImageMapsCount { get; set; }

    public UrlResourceChange ImagesWithoutAltText { get; set; }

    public UrlResourceChange LazyLoadedImages { get; set; }

    public UrlResourceChange CompressedFileSizeSaving { get; set; }

    public UrlResourceChange ContainsEmptyImages { get; set; }

    public UrlResourceChange ScaledImageCount { get; set; }

    public UrlResourceChange HiddenImageCount { get; set; }

    public UrlResourceChange OffScreenImageCount { get; set; }

    public UrlResourceChange AboveTheFoldImageCount { get; set; }

    public UrlResourceChange ImageNotOptimised { get; set; }

    /// <summary>
    /// DOM shape: total nodes, maximum depth and maximum width. Invalid head elements and GET forms
    /// follow as separate checks.
    /// </summary>
    public UrlResourceChange TotalNodes { get; set; }

    public UrlResourceChange MaxNodeDepth { get; set; }

    public UrlResourceChange MaxNodeWidth { get; set; }

    public UrlResourceChange InvalidHeadElements { get; set; }

    public UrlResourceChange ContainsFormWithGetMethod { get; set; }

    /// <summary>
    /// Document compatibility mode has its value, location, a head-versus-headers difference flag
    /// and a meta position flag. The character set group follows the same pattern with a UTF-8
    /// flag, location and position flag.
    /// </summary>
    public UrlResourceChange DocumentCompatibilityMode { get; set; }

    public UrlResourceChange DocumentCompatibilityModeLocation { get; set; }

    public UrlResourceChange DocumentCompatibilityModeInHeadAndHeadersDiffer { get; set; }

    public UrlResourceChange DocumentCompatibilityModeMetaPositionInvalid { get; set; }

    public UrlResourceChange CharSetIsUtf8 { get; set; }

    public UrlResourceChange CharSetLocation { get; set; }

    public UrlResourceChange CharSetMetaPositionInvalid { get; set; }

    /// <summary>
    /// Resources with an empty src or href are counted before the HTML validation group.
    /// </summary>
    public UrlResourceChange ResourcesWithEmptySrcOrHref { get; set; }

    /// <summary>
    /// Overall HTML validity first, then one property per validation fault type: duplicate ids,
    /// unescaped characters, missing tag pairs, uppercase names, duplicate attributes, unsafe
    /// characters and double quotes.
    /// </summary>
    public UrlResourceChange ValidHtml { get; set; }

    public UrlResourceChange DuplicateHtmlIds { get; set; }

    public UrlResourceChange SpecialCharacterNotEscaped { get; set; }

    public UrlResourceChange TagPairMissing { get; set; }

    public UrlResourceChange UppercaseTagName { get; set; }

    public UrlResourceChange DuplicateAttribute { get; set; }

    public UrlResourceChange UppercaseAttribute { get; set; }

    public UrlResourceChange AttributeHasUnsafeCharacter { get; set; }

    public UrlResourceChange AttributeHasDoubleQuotes { get; set; }

    /// <summary>
    /// CSS checks: duplicate and identical resources, load order relative to JavaScript, critical
    /// CSS in the head and loaded first, total size, measurements, inline styles, and stylesheets
    /// outside the head.
    /// </summary>
    public UrlResourceChange DuplicateCssResource { get; set; }

    public UrlResourceChange IdenticalCssResources { get; set; }

    public UrlResourceChange StyleSheetsLoadedBeforeJavascript { get; set; }

    public UrlResourceChange LoadsCriticalCssInHead { get; set; }

    public UrlResourceChange LoadsCriticalCssInHeadFirst { get; set; }

    public UrlResourceChange TotalCssSize { get; set; }

    public UrlResourceChange CssContainsMeasurements { get; set; }

    public UrlResourceChange ContainsInlineStyles { get; set; }

    public UrlResourceChange ContainsElementsWithInlineStyles { get; set; }

    public UrlResourceChange ContainsStyleSheetsOutsideOfHead { get; set; }

    /// <summary>
    /// JavaScript checks mirror the CSS duplicate and identical pair and add total size, errors and
    /// console messages.
    /// </summary>
    public UrlResourceChange DuplicateJsResource { get; set; }

    public UrlResourceChange IdenticalJsResources { get; set; }

    public UrlResourceChange TotalJsSize { get; set; }

    public UrlResourceChange JavaScriptErrors { get; set; }

    public UrlResourceChange ConsoleMessages { get; set; }

    /// <summary>
    /// Web font count, total size and overweight fonts. Single points of failure and two
    /// script-placement checks follow.
    /// </summary>
    public UrlResourceChange WebfontCount { get; set; }

    public UrlResourceChange TotalWebfontSize { get; set; }

    public UrlResourceChange OverWeightedWebfonts { get; set; }

    public UrlResourceChange SinglePointOfFailures { get; set; }

    public UrlResourceChange JavaScriptFoundInHead { get; set; }

    public UrlResourceChange JavaScriptBeforeEndOfDocument { get; set; }

    /// <summary>
    /// Viewport checks: missing, multiple and error. Width, initial scale, user-scalable, maximum
    /// and minimum scale are five separate properties, so a page can report some and not others.
    /// </summary>
    public UrlResourceChange MissingViewport { get; set; }

    public UrlResourceChange HasMultipleViewports { get; set; }

    public UrlResourceChange ViewportError { get; set; }

    public UrlResourceChange ViewportWidth { get; set; }

    public UrlResourceChange ViewportInitialScale { get; set; }

    public UrlResourceChange ViewportUserScalable { get; set; }

    public UrlResourceChange ViewportMaximumScale { get; set; }

    public UrlResourceChange ViewportMinimumScale { get; set; }

    /// <summary>
    /// Content-to-viewport sizing, base font size and small tap targets close the viewport group.
    /// </summary>
    public UrlResourceChange SizeContentToViewport { get; set; }

    public UrlResourceChange BaseFontSize { get; set; }

    public UrlResourceChange TapTargetsTooSmall { get; set; }

    /// <summary>
    /// Wasted bytes and wasted percentage are held separately for JS and for CSS. The class does
    /// not derive one from the other.
    /// </summary>
    public UrlResourceChange WastedJsBytes { get; set; }

    public UrlResourceChange WastedJsPercentage { get; set; }

    public UrlResourceChange WastedCssBytes { get; set; }

    public UrlResourceChange WastedCssPercentage { get; set; }

    /// <summary>
    /// Duplicate counts by kind: URL, content, text, H1, title, title with meta description, and
    /// meta description. Near-duplicate count and similarity sit beside them.
    /// </summary>
    public UrlResourceChange DuplicateUrlCount { get; set; }

    public UrlResourceChange DuplicateContentCount { get; set; }

    public UrlResourceChange DuplicateTextCount { get; set; }

    public UrlResourceChange DuplicateH1Count { get; set; }

    public UrlResourceChange DuplicateTitleCount { get; set; }

    public UrlResourceChange DuplicateTitleAndMetaDescriptionCount { get; set; }

    public UrlResourceChange DuplicateMetaDescriptionCount { get; set; }

    public UrlResourceChange NearDuplicateCount { get; set; }

    public UrlResourceChange NearDuplicateSimilarity { get; set; }

    /// <summary>
    /// Tracking codes: a count, the first code and the second code for each of the two services.
    /// Only two codes per service have a property.
    /// </summary>
    public UrlResourceChange GoogleAnalyticsCodeCount { get; set; }

    public UrlResourceChange GoogleAnalyticsCode { get; set; }

    public UrlResourceChange GoogleAnalyticsCodeSecond { get; set; }

    public UrlResourceChange GoogleTagManagerCount { get; set; }

    public UrlResourceChange GoogleTagManagerCode { get; set; }

    public UrlResourceChange GoogleTagManagerCodeSecond { get; set; }

    /// <summary>
    /// Search totals: clicks, impressions, average CTR and average position. The same four measures
    /// then repeat for desktop, mobile and tablet.
    /// </summary>
    public UrlResourceChange TotalClicks { get; set; }

    public UrlResourceChange TotalImpressions { get; set; }

    public UrlResourceChange AverageCtr { get; set; }

    public UrlResourceChange AveragePosition { get; set; }

    public UrlResourceChange DesktopClicks { get; set; }

    public UrlResourceChange DesktopImpressions { get; set; }

    public UrlResourceChange DesktopCtr { get; set; }

    public UrlResourceChange DesktopPosition { get; set; }

    public UrlResourceChange MobileClicks { get; set; }

    public UrlResourceChange MobileImpressions { get; set; }

    public UrlResourceChange MobileCtr { get; set; }

    public UrlResourceChange MobilePosition { get; set; }

    public UrlResourceChange TabletClicks { get; set; }

    public UrlResourceChange TabletImpressions { get; set; }

    public UrlResourceChange TabletCtr { get; set; }

    public UrlResourceChange TabletPosition { get; set; }

    /// <summary>
    /// Visitor figures: users, sessions, pageviews and rates, goal completions and conversion, then
    /// a sessions percentile.
    /// </summary>
    public UrlResourceChange Users { get; set; }

    public UrlResourceChange Sessions { get; set; }

    public UrlResourceChange Pageviews { get; set; }

    public UrlResourceChange PageviewsPerSession { get; set; }

    public UrlResourceChange UniquePageviews { get; set; }

    public UrlResourceChange BounceRate { get; set; }

    public UrlResourceChange AvgTimeOnPage { get; set; }

    public UrlResourceChange EntranceRate { get; set; }

    public UrlResourceChange GoalCompletionsAll { get; set; }

    public UrlResourceChange GoalConversionRateAll { get; set; }

    public UrlResourceChange SessionsPercentile { get; set; }

    /// <summary>
    /// Averaged timing figures for lookup, connection, response, download, page load, DOM content
    /// loaded and redirection. The sample size is held in SpeedMetricsSample, and organic visits
    /// and their percentile follow.
    /// </summary>
    public UrlResourceChange AvgDomainLookupTime { get; set; }

    public UrlResourceChange AvgServerConnectionTime { get; set; }

    public UrlResourceChange AvgServerResponseTime { get; set; }

    public UrlResourceChange AvgPageDownloadTime { get; set; }

    public UrlResourceChange AvgPageLoadTime { get; set; }

    public UrlResourceChange AvgDomContentLoadedTime { get; set; }

    public UrlResourceChange AvgRedirectionTime { get; set; }

    public UrlResourceChange SpeedMetricsSample { get; set; }

    public UrlResourceChange OrganicVisits { get; set; }

    public UrlResourceChange OrganicVisitsPercentile { get; set; }

    /// <summary>
    /// Open Graph tags. Image, video and audio each have a singular and a plural property, so the
    /// first value and the full set are held apart. Locale has a separate property for alternates.
    /// </summary>
    public UrlResourceChange OpenGraphTitle { get; set; }

    public UrlResourceChange OpenGraphType { get; set; }

    public UrlResourceChange OpenGraphUrl { get; set; }

    public UrlResourceChange OpenGraphImage { get; set; }

    public UrlResourceChange OpenGraphImages { get; set; }

    public UrlResourceChange OpenGraphDescription { get; set; }

    public UrlResourceChange OpenGraphLocale { get; set; }

    public UrlResourceChange OpenGraphLocaleAlternates { get; set; }

    public UrlResourceChange OpenGraphSiteName { get; set; }

    public UrlResourceChange OpenGraphVideo { get; set; }

    public UrlResourceChange OpenGraphVideos { get; set; }

    public UrlResourceChange OpenGraphAudio { get; set; }

    public UrlResourceChange OpenGraphAudios { get; set; }

    /// <summary>
    /// Twitter card count, type, creator, site, title, description and image. Author and author URL
    /// are held right after this group.
    /// </summary>
    public UrlResourceChange TwitterCardCount { get; set; }

    public UrlResourceChange TwitterCardType { get; set; }

    public UrlResourceChange TwitterCardCreator { get; set; }

    public UrlResourceChange TwitterCardSite { get; set; }

    public UrlResourceChange TwitterCardTitle { get; set; }

    public UrlResourceChange TwitterCardDescription { get; set; }

    public UrlResourceChange TwitterCardImage { get; set; }

    public UrlResourceChange Author { get; set; }

    public UrlResourceChange AuthorUrl { get; set; }

    /// <summary>
    /// AMP state of the page and of its AMP URL: validity, errors, presence, where it was found,
    /// the URL and its hash, status, indexability and loops. Checks on self-reference, AMP HTML
    /// type and the AMP page's canonical follow.
    /// </summary>
    public UrlResourceChange IsAmpValid { get; set; }

    public UrlResourceChange AmpErrors { get; set; }

    public UrlResourceChange HasAmpUrl { get; set; }

    public UrlResourceChange AmpUrlOnlyFoundInRenderedDom { get; set; }

    public UrlResourceChange AmpUrl { get; set; }

    public UrlResourceChange AmpUrlHash { get; set; }

    public UrlResourceChange AmpUrlStatus { get; set; }

    public UrlResourceChange AmpUrlIndexable { get; set; }

    public UrlResourceChange AmpUrlIndexableStatus { get; set; }

    public UrlResourceChange AmpUrlLoop { get; set; }

    public UrlResourceChange IsAmp { get; set; }

    public UrlResourceChange AmpUrlPointsToSelf { get; set; }

    public UrlResourceChange AmpUrlIsNotAmpHtml { get; set; }

    public UrlResourceChange AmpMissingCanonical { get; set; }

    public UrlResourceChange AmpCanonicalStatus { get; set; }

    public UrlResourceChange AmpCanonicalIndexable { get; set; }

    public UrlResourceChange AmpCanonicalIndexableStatus { get; set; }

    /// <summary>
    /// Keyword counts overall and for desktop, mobile and tablet. The branded variants repeat that
    /// split and add BrandedKeywordsClicks, which has no device breakdown.
    /// </summary>
    public UrlResourceChange Keywords { get; set; }

    public UrlResourceChange DesktopKeywords { get; set; }

    public UrlResourceChange MobileKeywords { get; set; }

    public UrlResourceChange TabletKeywords { get; set; }

    public UrlResourceChange BrandedKeywords { get; set; }

    public UrlResourceChange BrandedKeywordsClicks { get; set; }

    public UrlResourceChange BrandedDesktopKeywords { get; set; }

    public UrlResourceChange BrandedMobileKeywords { get; set; }

    public UrlResourceChange BrandedTabletKeywords { get; set; }

    /// <summary>
    /// Security findings: an overall flag, password fields on HTTP, HTTPS-to-HTTP forms,
    /// protocol-relative resources and vulnerable links.
    /// </summary>
    public UrlResourceChange HasSecurityIssues { get; set; }

    public UrlResourceChange ContainsPasswordFieldOnHttp { get; set; }

    public UrlResourceChange ContainsFormHttpsToHttp { get; set; }

    public UrlResourceChange ProtocolRelativeResources { get; set; }

    public UrlResourceChange VulnerableLinks { get; set; }

    /// <summary>
    /// Security header properties: a presence flag for content security policy and separate values
    /// for each header. Each header is its own property and is set independently.
    /// </summary>
    public UrlResourceChange HasContentSecurityPolicy { get; set; }

    public UrlResourceChange ContentSecurityPolicy { get; set; }

    public UrlResourceChange StrictTransportSecurity { get; set; }

    public UrlResourceChange ReferrerPolicy { get; set; }

    public UrlResourceChange XContentTypeOptions { get; set; }

    public UrlResourceChange XFrameOptions { get; set; }

    public UrlResourceChange XssProtection { get; set; }

    public UrlResourceChange SubresourceIntegrityContentSecurityPolicy { get; set; }

    /// <summary>
    /// Server information leaks, then integrity counts for stylesheets and scripts loaded from a
    /// CDN, split into with and without integrity.
    /// </summary>
    public UrlResourceChange LeaksServerInformation { get; set; }

    public UrlResourceChange CdnStylesheetsWithIntegrity { get; set; }

    public UrlResourceChange CdnStylesheetsWithoutIntegrity { get; set; }

    public UrlResourceChange CdnScriptsWithIntegrity { get; set; }

    public UrlResourceChange CdnScriptsWithoutIntegrity { get; set; }

    /// <summary>
    /// AccessibilityViolations is followed by one property per accessibility rule. Each rule keeps
    /// its own UrlResourceChange, so a page's result for one rule is stored apart from every other
    /// rule's.
    /// </summary>
    public UrlResourceChange AccessibilityViolations { get; set; }

    public UrlResourceChange AccessKeys { get; set; }

    public UrlResourceChange AriaAllowedAttr { get; set; }

    public UrlResourceChange AriaHiddenBody { get; set; }

    public UrlResourceChange AriaRequiredAttr { get; set; }

    public UrlResourceChange AriaRequiredChildren { get; set; }

    public UrlResourceChange AriaRequiredParent { get; set; }

    public UrlResourceChange AriaRoles { get; set; }

    public UrlResourceChange AriaValidAttrValue { get; set; }

    public UrlResourceChange AriaValidAttr { get; set; }

    public UrlResourceChange AudioCaption { get; set; }

    public UrlResourceChange ButtonName { get; set; }

    public UrlResourceChange Bypass { get; set; }

    public UrlResourceChange ColorContrast { get; set; }

    public UrlResourceChange DefinitionList { get; set; }

    public UrlResourceChange Dlitem { get; set; }

    public UrlResourceChange DocumentTitle { get; set; }

    public UrlResourceChange DuplicateId { get; set; }

    public UrlResourceChange HtmlHasLang { get; set; }

    public UrlResourceChange HtmlLangValid { get; set; }

    public UrlResourceChange ImageAlt { get; set; }

    public UrlResourceChange InputImageAlt { get; set; }

    public UrlResourceChange Label { get; set; }

    public UrlResourceChange LayoutTable { get; set; }

    public UrlResourceChange LinkName { get; set; }

    public UrlResourceChange List { get; set; }

    public UrlResourceChange ListItem { get; set; }

    public UrlResourceChange Marquee { get; set; }

    public UrlResourceChange MetaRefresh { get; set; }

    public UrlResourceChange MetaViewport { get; set; }

    public UrlResourceChange ObjectAlt { get; set; }

    public UrlResourceChange SkipLink { get; set; }

    public UrlResourceChange Tabindex { get; set; }

    public UrlResourceChange TableFakeCaption { get; set; }

    public UrlResourceChange TdHasHeader { get; set; }

    public UrlResourceChange TdHeadersAttr { get; set; }

    public UrlResourceChange ThHasDataCells { get; set; }

    public UrlResourceChange ValidLang { get; set; }

    public UrlResourceChange VideoCaption { get; set; }

    public UrlResourceChange VideoDescription { get; set; }

    /// <summary>
    /// More accessibility rules continue in the same one-property-per-rule pattern, from ARIA
    /// naming rules through frames, inputs and images.
    /// </summary>
    public UrlResourceChange AreaAlt { get; set; }

    public UrlResourceChange AriaCommandName { get; set; }

    public UrlResourceChange AriaHiddenFocus { get; set; }

    public UrlResourceChange AriaInputFieldName { get; set; }

    public UrlResourceChange AriaMeterName { get; set; }

    public UrlResourceChange AriaProgressbarName { get; set; }

    public UrlResourceChange AriaRoledescription { get; set; }

    public UrlResourceChange AriaToggleFieldName { get; set; }

    public UrlResourceChange AriaTooltipName { get; set; }

    public UrlResourceChange Blink { get; set; }

    public UrlResourceChange DuplicateIdActive { get; set; }

    public UrlResourceChange DuplicateIdAria { get; set; }

    public UrlResourceChange FormFieldMultipleLabels { get; set; }

    public UrlResourceChange FrameFocusableContent { get; set; }

    public UrlResourceChange FrameTitle { get; set; }

    public UrlResourceChange HtmlXmlLangMismatch { get; set; }

    public UrlResourceChange InputButtonName { get; set; }

    public UrlResourceChange NestedInteractive { get; set; }

    public UrlResourceChange NoAutoplayAudio { get; set; }

    public UrlResourceChange RoleImgAlt { get; set; }

    public UrlResourceChange ScrollableRegionFocusable { get; set; }

    public UrlResourceChange SelectName { get; set; }

    public UrlResourceChange ServerSideImageMap { get; set; }

    public UrlResourceChange SvgImgAlt { get; set; }

    public UrlResourceChange AutocompleteValid { get; set; }

    public UrlResourceChange AvoidInlineSpacing { get; set; }

    /// <summary>
    /// The last accessibility rule properties cover ARIA roles, headings, landmarks, tables,
    /// contrast and page structure. MetaRefreshNoExceptions ends the group.
    /// </summary>
    public UrlResourceChange AriaAllowedRole { get; set; }

    public UrlResourceChange AriaDialogName { get; set; }

    public UrlResourceChange AriaText { get; set; }

    public UrlResourceChange AriaTreeitemName { get; set; }

    public UrlResourceChange EmptyHeading { get; set; }

    public UrlResourceChange EmptyTableHeader { get; set; }

    public UrlResourceChange FrameTested { get; set; }

    public UrlResourceChange FrameTitleUnique { get; set; }

    public UrlResourceChange HeadingOrder { get; set; }

    public UrlResourceChange ImageRedundantAlt { get; set; }

    public UrlResourceChange LabelTitleOnly { get; set; }

    public UrlResourceChange LandmarkBannerIsTopLevel { get; set; }

    public UrlResourceChange LandmarkComplementaryIsTopLevel { get; set; }

    public UrlResourceChange LandmarkContentinfoIsTopLevel { get; set; }

    public UrlResourceChange LandmarkMainIsTopLevel { get; set; }

    public UrlResourceChange LandmarkNoDuplicateBanner { get; set; }

    public UrlResourceChange LandmarkNoDuplicateContentinfo { get; set; }

    public UrlResourceChange LandmarkNoDuplicateMain { get; set; }

    public UrlResourceChange LandmarkOneMain { get; set; }

    public UrlResourceChange LandmarkUnique { get; set; }

    public UrlResourceChange MetaViewportLarge { get; set; }

    public UrlResourceChange PageHasHeadingOne { get; set; }

    public UrlResourceChange PresentationRoleConflict { get; set; }

    public UrlResourceChange ScopeAttrValid { get; set; }

    public UrlResourceChange TableDuplicateName { get; set; }

    public UrlResourceChange ColorContrastEnhanced { get; set; }

    public UrlResourceChange IdenticalLinksSamePurpose { get; set; }

    public UrlResourceChange CssOrientationLock { get; set; }

    public UrlResourceChange FocusOrderSemantics { get; set; }

    public UrlResourceChange HiddenContent { get; set; }

    public UrlResourceChange LabelContentNameMismatch { get; set; }

    public UrlResourceChange LinkInTextBlock { get; set; }

    public UrlResourceChange PAsHeading { get; set; }

    public UrlResourceChange LandmarkRegion { get; set; }

    public UrlResourceChange MetaRefreshNoExceptions { get; set; }

    /// <summary>
    /// Structured data totals: all, failed and passed schema entities, and the same three for
    /// search features. Validation error and warning counts follow.
    /// </summary>
    public UrlResourceChange SchemaEntities { get; set; }

    public UrlResourceChange FailedSchemaEntities { get; set; }

    public UrlResourceChange PassedSchemaEntities { get; set; }

    public UrlResourceChange GoogleSearchFeatures { get; set; }

    public UrlResourceChange FailedGoogleSearchFeatures { get; set; }

    public UrlResourceChange PassedGoogleSearchFeatures { get; set; }

    public UrlResourceChange SchemaValidationErrors { get; set; }

    public UrlResourceChange GoogleSearchFeatureValidationErrors { get; set; }

    public UrlResourceChange GoogleSearchFeatureValidationWarnings { get; set; }

    /// <summary>
    /// Entity counts by structured data type, 32 types in all, one property each, from
    /// ArticleEntities to VideoEntities.
    /// </summary>
    public UrlResourceChange ArticleEntities { get; set; }

    public UrlResourceChange BookEntities { get; set; }

    public UrlResourceChange BreadcrumbEntities { get; set; }

    public UrlResourceChange CarouselEntities { get; set; }

    public UrlResourceChange CourseEntities { get; set; }

    public UrlResourceChange DatasetEntities { get; set; }

    public UrlResourceChange DiscussionForumEntities { get; set; }

    public UrlResourceChange EducationQaEntities { get; set; }

    public UrlResourceChange EmployerAggregateRatingEntities { get; set; }

    public UrlResourceChange EstimatedSalaryEntities { get; set; }

    public UrlResourceChange EventEntities { get; set; }

    public UrlResourceChange FactCheckEntities { get; set; }

    public UrlResourceChange FaqEntities { get; set; }

    public UrlResourceChange HowToEntities { get; set; }

    public UrlResourceChange ImageEntities { get; set; }

    public UrlResourceChange JobPostingEntities { get; set; }

    public UrlResourceChange JobTrainingEntities { get; set; }

    public UrlResourceChange LocalBusinessEntities { get; set; }

    public UrlResourceChange LogoEntities { get; set; }

    public UrlResourceChange MathSolverEntities { get; set; }

    public UrlResourceChange MovieEntities { get; set; }

    public UrlResourceChange PaywalledContentEntities { get; set; }

    public UrlResourceChange ProductEntities { get; set; }

    public UrlResourceChange ProfilePageEntities { get; set; }

    public UrlResourceChange QAEntities { get; set; }

    public UrlResourceChange RecipeEntities { get; set; }

    public UrlResourceChange ReviewSnippetEntities { get; set; }

    public UrlResourceChange SitelinksSearchBoxEntities { get; set; }

    public UrlResourceChange SoftwareAppEntities { get; set; }

    public UrlResourceChange SpeakableEntities { get; set; }

    public UrlResourceChange VacationRentalEntities { get; set; }

    public UrlResourceChange VideoEntities { get; set; }

    /// <summary>
    /// Failed entity counts for the same 32 types in the same order. No per-type passed count
    /// exists; passed results are held only in the PassedSchemaEntities and
    /// PassedGoogleSearchFeatures totals above.
    /// </summary>
    public UrlResourceChange FailedArticleEntities { get; set; }

    public UrlResourceChange FailedBookEntities { get; set; }

    public UrlResourceChange FailedBreadcrumbEntities { get; set; }

    public UrlResourceChange FailedCarouselEntities { get; set; }

    public UrlResourceChange FailedCourseEntities { get; set; }

    public UrlResourceChange FailedDatasetEntities { get; set; }

    public UrlResourceChange FailedDiscussionForumEntities { get; set; }

    public UrlResourceChange FailedEducationQaEntities { get; set; }

    public UrlResourceChange FailedEmployerAggregateRatingEntities { get; set; }

    public UrlResourceChange FailedEstimatedSalaryEntities { get; set; }

    public UrlResourceChange FailedEventEntities { get; set; }

    public UrlResourceChange FailedFactCheckEntities { get; set; }

    public UrlResourceChange FailedFaqEntities { get; set; }

    public UrlResourceChange FailedHowToEntities { get; set; }

    public UrlResourceChange FailedImageEntities { get; set; }

    public UrlResourceChange FailedJobPostingEntities { get; set; }

    public UrlResourceChange FailedJobTrainingEntities { get; set; }

    public UrlResourceChange FailedLocalBusinessEntities { get; set; }

    public UrlResourceChange FailedLogoEntities { get; set; }

    public UrlResourceChange FailedMathSolverEntities { get; set; }

    public UrlResourceChange FailedMovieEntities { get; set; }

    public UrlResourceChange FailedPaywalledContentEntities { get; set; }

    public UrlResourceChange FailedProductEntities { get; set; }

    public UrlResourceChange FailedProfilePageEntities { get; set; }

    public UrlResourceChange FailedQAEntities { get; set; }

    public UrlResourceChange FailedRecipeEntities { get; set; }

    public UrlResourceChange FailedReviewSnippetEntities { get; set; }

    public UrlResourceChange FailedSitelinksSearchBoxEntities { get; set; }

    public UrlResourceChange FailedSoftwareAppEntities { get; set; }

    public UrlResourceChange FailedSpeakableEntities { get; set; }

    public UrlResourceChange FailedVacationRentalEntities { get; set; }

    public UrlResourceChange FailedVideoEntities { get; set; }

    /// <summary>
    /// Spelling error counts: total, unique, and split by title, description and body. The class
    /// does not require the parts to add up to the total.
    /// </summary>
    public UrlResourceChange TotalSpellingErrors { get; set; }

    public UrlResourceChange UniqueSpellingErrors { get; set; }

    public UrlResourceChange TitleSpellingErrors { get; set; }

    public UrlResourceChange DescriptionSpellingErrors { get; set; }

    public UrlResourceChange BodySpellingErrors { get; set; }

    /// <summary>
    /// URL inspection results: summary and link, robots, indexing, fetch and coverage states,
    /// canonicals, sitemap status, last crawl time and days, and rich result and AMP verdicts.
    /// </summary>
    public UrlResourceChange UrlInspectSummary { get; set; }

    public UrlResourceChange UrlInspectLink { get; set; }

    public UrlResourceChange UrlInspectRobotsTxtState { get; set; }

    public UrlResourceChange UrlInspectIndexingState { get; set; }

    public UrlResourceChange UrlInspectPageFetchState { get; set; }

    public UrlResourceChange UrlInspectCrawledAs { get; set; }

    public UrlResourceChange UrlInspectCoverageState { get; set; }

    public UrlResourceChange UrlInspectGoogleCanonical { get; set; }

    public UrlResourceChange UrlInspectUserCanonical { get; set; }

    public UrlResourceChange UrlInspectCanonicalState { get; set; }

    public UrlResourceChange UrlInspectSitemapIndexed { get; set; }

    public UrlResourceChange UrlInspectLastCrawlTime { get; set; }

    public UrlResourceChange UrlInspectLastCrawlDays { get; set; }

    public UrlResourceChange UrlInspectRichResultVerdict { get; set; }

    public UrlResourceChange UrlInspectAmpVerdict { get; set; }

    /// <summary>
    /// The last property of the class and of the inspection group. Any new metric added after it
    /// uses the same get/set UrlResourceChange form as the rest.
    /// </summary>
    public UrlResourceChange UrlInspectFetched { get; set; }
}
