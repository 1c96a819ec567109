/*
 * Turns raw hint counts from an audit crawl into coverage shares. BuildCoverages pairs each
 * affected count on the shared _statistics object with a population: HTML pages, indexable or
 * non-indexable subsets, resources, links, AMP URLs or sitemap entries. It passes both to this
 * class's Coverage method and writes the result back to the matching Coverage property on that
 * same object. Which groups run depends on the international and front-end flags in
 * _websiteAuditCrawl.Settings and on _isChromeCrawl. Three populations come from this class rather
 * than from _statistics: _internalSuccessfulHtmlAndResourceUrls, _internalUrlsExcludingAmp and
 * _urlsWithAmpHash. The method returns nothing, and its only effect is the properties it assigns.
 */
using System.Data.SQLite;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;

namespace Dalrotix.Core.Hints.Queries
{
    internal partial class HintStatisticsQuery2 : AuditLoggerBase, IDatabaseQuery<HintStatistics>
    {

        /// <summary>
        /// Works out each hint's coverage: the share of a population (pages, resources, links or
        /// sitemap entries) that a hint affects. Every call passes the population first and the
        /// affected count second. If these are swapped, the result is the population over the
        /// count. This method only reads counts already stored on _statistics, so those counts must
        /// be filled in before it runs. Coverages inside the disabled optional sections are not
        /// assigned here.
        /// </summary>
        private void BuildCoverages()
        {
            // The population is every internal URL, not just HTML pages, because robots rules can
            // disallow any kind of URL.
            _statistics.InternalDisallowedUrlsCoverage = this.Coverage(_statistics.InternalUrls,
                _statistics.InternalDisallowedUrls);

            // HTML header element related hints coverages
            _statistics.HeadElementContainsNoScriptCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.HeadElementContainsNoScript);
            // The indexable and non-indexable variants of the head-element hints still use all
            // successful internal HTML pages as their population. So each variant shows its share
            // of the whole set, and the variants can be compared on one scale.
            _statistics.HeadElementContainsNoScriptIndexableCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls,
                    _statistics.HeadElementContainsNoScriptIndexable);
            // The NotIndexable noscript count shares the InternalSuccessfulHtmlUrls denominator
            // with the Indexable one, so the two shares can be compared directly. With 200
            // successful pages, 12 indexable and 3 non-indexable affected pages give 12 of 200 and
            // 3 of 200, and the first share is exactly four times the second.
            _statistics.HeadElementContainsNoScriptNotIndexableCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls,
                    _statistics.HeadElementContainsNoScriptNotIndexable);
            // The with-image noscript hints read their own three counts from _statistics. None of
            // them is derived here from the plain noscript count, so a change to one count moves
            // only its own coverage.
            _statistics.HeadElementContainsNoScriptWithImageCoverage = this.Coverage(
                _statistics.InternalSuccessfulHtmlUrls, _statistics.HeadElementContainsNoScriptWithImage);
            // This Indexable share still divides by InternalSuccessfulHtmlUrls, not by
            // IndexableHtmlUrls. Swapping in the indexable subset would make it a share of that
            // subset, like the content hints further down. It would then no longer sit on the same
            // scale as the plain with-image coverage.
            _statistics.HeadElementContainsNoScriptWithImageIndexableCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls,
                    _statistics.HeadElementContainsNoScriptWithImageIndexable);
            // Each head-element group is written as plain, then Indexable, then NotIndexable.
            // Keeping that order when adding a group makes it easy to check that every variant
            // reads its own matching count.
            _statistics.HeadElementContainsNoScriptWithImageNotIndexableCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls,
                    _statistics.HeadElementContainsNoScriptWithImageNotIndexable);
            // ContainsInvalidHeadElements repeats the head-element pattern, with all three
            // variants over successful internal HTML pages. With 80 such pages and 8 affected, the
            // plain coverage is 8 of 80, however those 8 split between indexable and non-indexable
            // pages.
            _statistics.ContainsInvalidHeadElementsCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.ContainsInvalidHeadElements);
            _statistics.ContainsInvalidHeadElementsIndexableCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.ContainsInvalidHeadElementsIndexable);
            _statistics.ContainsInvalidHeadElementsNotIndexableCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls,
                    _statistics.ContainsInvalidHeadElementsNotIndexable);

            // HTML content-related hints coverages
            _statistics.NoContentUrlsCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.NoContentUrls);
            // From here on, most hints are split three ways. The plain count uses all successful
            // internal HTML pages. The Indexable count uses IndexableHtmlUrls, and the
            // NotIndexable count uses NonIndexableHtmlUrls. Each variant is therefore a share of
            // its own subset. For example, 10 affected out of 50 indexable pages gives 10 of 50,
            // not 10 of the full page total.
            _statistics.NoContentUrlsNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.NoContentUrlsNotIndexable);
            // The Indexable call pairs IndexableHtmlUrls with NoContentUrlsIndexable. With 40
            // indexable pages and 4 without content, the call is Coverage(40, 4). Nothing at the
            // call site tells the two arguments apart, so their order has to be checked by eye.
            _statistics.NoContentUrlsIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.NoContentUrlsIndexable);

            // The base-URL hints start the regular three-line groups: plain over
            // InternalSuccessfulHtmlUrls, Indexable over IndexableHtmlUrls and NotIndexable over
            // NonIndexableHtmlUrls. Copying one whole group when adding a hint of this kind keeps
            // each population lined up with its count.
            _statistics.BaseUrlMalformedOrEmptyCoverage = this.Coverage(_statistics.InternalSuccessfulHtmlUrls,
                _statistics.BaseUrlMalformedOrEmpty);
            // Take 120 indexable and 30 non-indexable pages, with 6 malformed base URLs in each
            // subset. That gives 6 of 120 and 6 of 30. The counts are equal, but the non-indexable
            // share is four times larger because its subset is a quarter the size.
            _statistics.BaseUrlMalformedOrEmptyIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.BaseUrlMalformedOrEmptyIndexable);
            _statistics.BaseUrlMalformedOrEmptyNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.BaseUrlMalformedOrEmptyNotIndexable);
            // BaseFoundMoreThanOnce and BaseFoundMoreThanOnceAndDiffers are separate counts with
            // separate coverages. Nothing here derives one from the other or checks that one stays
            // at or below the other.
            _statistics.BaseFoundMoreThanOnceCoverage = this.Coverage(_statistics.InternalSuccessfulHtmlUrls,
                _statistics.BaseFoundMoreThanOnce);
            _statistics.BaseFoundMoreThanOnceIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.BaseFoundMoreThanOnceIndexable);
            _statistics.BaseFoundMoreThanOnceNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.BaseFoundMoreThanOnceNotIndexable);
            // The AndDiffers group uses the same three populations as the group above it, so the
            // two groups can be compared line by line: plain with plain, Indexable with Indexable
            // and NotIndexable with NotIndexable.
            _statistics.BaseFoundMoreThanOnceAndDiffersCoverage = this.Coverage(
                _statistics.InternalSuccessfulHtmlUrls, _statistics.BaseFoundMoreThanOnceAndDiffers);
            _statistics.BaseFoundMoreThanOnceAndDiffersIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.BaseFoundMoreThanOnceAndDiffersIndexable);
            _statistics.BaseFoundMoreThanOnceAndDiffersNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls,
                    _statistics.BaseFoundMoreThanOnceAndDiffersNotIndexable);
            // The header and title length hints only read counts here. The length limits that
            // decided which pages were counted play no part in this method, so changing those
            // limits alters these coverages only through the counts they produce.
            _statistics.Header1TooLongCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.Header1TooLong);
            _statistics.Header1TooLongIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.Header1TooLongIndexable);
            _statistics.Header1TooLongNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.Header1TooLongNotIndexable);
            // Header1TooShort uses the same populations as Header1TooLong just above, so for any
            // given subset the two shares can be read side by side.
            _statistics.Header1TooShortCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.Header1TooShort);
            _statistics.Header1TooShortIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.Header1TooShortIndexable);
            _statistics.Header1TooShortNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.Header1TooShortNotIndexable);
            // Title hints follow the same pattern. Take 500 successful HTML pages, 420 indexable
            // and 80 not, with 50 long titles split 45 and 5. That gives 50 of 500, 45 of 420 and
            // 5 of 80.
            _statistics.TitleTooLongCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.TitleTooLong);
            _statistics.TitleTooLongIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.TitleTooLongIndexable);
            _statistics.TitleTooLongNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.TitleTooLongNotIndexable);
            _statistics.TitleTooShortCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.TitleTooShort);
            _statistics.TitleTooShortIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.TitleTooShortIndexable);
            _statistics.TitleTooShortNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.TitleTooShortNotIndexable);
            // TitleMissing and TitleEmpty are kept as distinct counts, each with its own group of
            // three. A page counted under only one of them raises only that hint's coverages.
            _statistics.TitleMissingCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.TitleMissing);
            _statistics.TitleMissingIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.TitleMissingIndexable);
            _statistics.TitleMissingNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.TitleMissingNotIndexable);
            _statistics.TitleEmptyCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.TitleEmpty);
            _statistics.TitleEmptyIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.TitleEmptyIndexable);
            _statistics.TitleEmptyNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.TitleEmptyNotIndexable);
            // TitleMetaDescriptionDuplicated uses the same page populations as the other content
            // hints, so its result is a share of pages, whatever the hint name says about titles
            // and descriptions.
            _statistics.TitleMetaDescriptionDuplicatedCoverage = this.Coverage(
                _statistics.InternalSuccessfulHtmlUrls, _statistics.TitleMetaDescriptionDuplicated);
            _statistics.TitleMetaDescriptionDuplicatedIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.TitleMetaDescriptionDuplicatedIndexable);
            _statistics.TitleMetaDescriptionDuplicatedNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls,
                    _statistics.TitleMetaDescriptionDuplicatedNotIndexable);
            // The FoundMoreThanOnce groups for title, H1 and meta description are built the same
            // way. Each reads its own count, so a change to one element's count leaves the other
            // two elements' coverages as they are.
            _statistics.TitleFoundMoreThanOnceCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.TitleFoundMoreThanOnce);
            _statistics.TitleFoundMoreThanOnceIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.TitleFoundMoreThanOnceIndexable);
            _statistics.TitleFoundMoreThanOnceNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.TitleFoundMoreThanOnceNotIndexable);
            // Header1Missing and Header1Empty are separate groups, like the title pair above. A
            // page affects a coverage here only through the count that was stored for that hint.
            _statistics.Header1MissingCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.Header1Missing);
            _statistics.Header1MissingIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.Header1MissingIndexable);
            _statistics.Header1MissingNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.Header1MissingNotIndexable);
            _statistics.Header1EmptyCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.Header1Empty);
            _statistics.Header1EmptyIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.Header1EmptyIndexable);
            _statistics.Header1EmptyNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.Header1EmptyNotIndexable);
            _statistics.Header1FoundMoreThanOnceCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.Header1FoundMoreThanOnce);
            _statistics.Header1FoundMoreThanOnceIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.Header1FoundMoreThanOnceIndexable);
            _statistics.Header1FoundMoreThanOnceNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.Header1FoundMoreThanOnceNotIndexable);
            // Take 300 successful pages, 250 indexable and 50 not, with 25 pages holding two meta
            // descriptions split 20 and 5. That gives 25 of 300, 20 of 250 and 5 of 50. The last
            // has the smallest count but the largest share.
            _statistics.MetaDescriptionFoundMoreThanOnceCoverage = this.Coverage(
                _statistics.InternalSuccessfulHtmlUrls, _statistics.MetaDescriptionFoundMoreThanOnce);
            _statistics.MetaDescriptionFoundMoreThanOnceIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.MetaDescriptionFoundMoreThanOnceIndexable);
            _statistics.MetaDescriptionFoundMoreThanOnceNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls,
                    _statistics.MetaDescriptionFoundMoreThanOnceNotIndexable);
            _statistics.MetaDescriptionMissingCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.MetaDescriptionMissing);
            _statistics.MetaDescriptionMissingIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.MetaDescriptionMissingIndexable);
            _statistics.MetaDescriptionMissingNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.MetaDescriptionMissingNotIndexable);
            _statistics.MetaDescriptionEmptyCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.MetaDescriptionEmpty);
            _statistics.MetaDescriptionEmptyIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.MetaDescriptionEmptyIndexable);
            _statistics.MetaDescriptionEmptyNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.MetaDescriptionEmptyNotIndexable);
            // The TooLong and TooShort meta description hints are separate groups with their own
            // counts. Nothing here makes their shares add up to a whole.
            _statistics.MetaDescriptionTooLongCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.MetaDescriptionTooLong);
            _statistics.MetaDescriptionTooLongIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.MetaDescriptionTooLongIndexable);
            _statistics.MetaDescriptionTooLongNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.MetaDescriptionTooLongNotIndexable);
            _statistics.MetaDescriptionTooShortCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.MetaDescriptionTooShort);
            _statistics.MetaDescriptionTooShortIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.MetaDescriptionTooShortIndexable);
            _statistics.MetaDescriptionTooShortNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.MetaDescriptionTooShortNotIndexable);

            // HTML Accessibility related hints coverages
            _statistics.ImagesMissingAltTextCoverage =
                this.Coverage(_statistics.TotalImagesElements, _statistics.ImagesMissingAltText);
            // Whole pages are counted here, so the population is pages. The image-level coverage
            // just above counts individual image elements instead.
            _statistics.UrlsWithImagesWithoutAltTextCoverage = this.Coverage(
                _statistics.InternalSuccessfulHtmlUrls, _statistics.UrlsWithImagesWithoutAltText);
            // Only the page-level image hint has Indexable and NotIndexable variants, each divided
            // by its own subset. The element-level ImagesMissingAltText coverage two statements up
            // has no such split.
            _statistics.UrlsWithImagesWithoutAltTextIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.UrlsWithImagesWithoutAltTextIndexable);
            _statistics.UrlsWithImagesWithoutAltTextNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls,
                    _statistics.UrlsWithImagesWithoutAltTextNotIndexable);
            // The GET-form hint uses the usual three populations. With 90 indexable and 10
            // non-indexable pages, 9 and 1 affected pages give equal shares: 9 of 90 and 1 of 10.
            _statistics.ContainsFormWithGetMethodCoverage = this.Coverage(
                _statistics.InternalSuccessfulHtmlUrls, _statistics.ContainsFormWithGetMethod);
            _statistics.ContainsFormWithGetMethodIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.ContainsFormWithGetMethodIndexable);
            _statistics.ContainsFormWithGetMethodNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.ContainsFormWithGetMethodNotIndexable);
            // The analytics and tag-manager hints come as pairs: more than one code, and no code
            // found. Each member of a pair has its own count, and each coverage is computed on its
            // own over the same three populations.
            _statistics.HasMoreThanOneGoogleAnalyticsCodeCoverage = this.Coverage(
                _statistics.InternalSuccessfulHtmlUrls, _statistics.HasMoreThanOneGoogleAnalyticsCode);
            _statistics.HasMoreThanOneGoogleAnalyticsCodeIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.HasMoreThanOneGoogleAnalyticsCodeIndexable);
            _statistics.HasMoreThanOneGoogleAnalyticsCodeNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls,
                    _statistics.HasMoreThanOneGoogleAnalyticsCodeNotIndexable);
            _statistics.HasMoreThanOneGoogleTagManagerCodeCoverage = this.Coverage(
                _statistics.InternalSuccessfulHtmlUrls, _statistics.HasMoreThanOneGoogleTagManagerCode);
            _statistics.HasMoreThanOneGoogleTagManagerCodeIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls,
                    _statistics.HasMoreThanOneGoogleTagManagerCodeIndexable);
            _statistics.HasMoreThanOneGoogleTagManagerCodeNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls,
                    _statistics.HasMoreThanOneGoogleTagManagerCodeNotIndexable);
            // NoGoogleAnalyticsCodeFound is divided by pages, so its plain result is a page share.
            // For example, 30 counted pages out of 120 successful ones gives 30 of 120.
            _statistics.NoGoogleAnalyticsCodeFoundCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.NoGoogleAnalyticsCodeFound);
            _statistics.NoGoogleAnalyticsCodeFoundIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.NoGoogleAnalyticsCodeFoundIndexable);
            _statistics.NoGoogleAnalyticsCodeFoundNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls,
                    _statistics.NoGoogleAnalyticsCodeFoundNotIndexable);
            _statistics.NoGoogleTagManagerCodeFoundCoverage = this.Coverage(
                _statistics.InternalSuccessfulHtmlUrls, _statistics.NoGoogleTagManagerCodeFound);
            _statistics.NoGoogleTagManagerCodeFoundIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.NoGoogleTagManagerCodeFoundIndexable);
            _statistics.NoGoogleTagManagerCodeFoundNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls,
                    _statistics.NoGoogleTagManagerCodeFoundNotIndexable);

            // HTML Internationalisation (Hreflang) related hints coverages
            if (_websiteAuditCrawl.Settings.DoInternationalAnalysis)
            {
                // Hreflang hints are computed only when international analysis is enabled. All of
                // them use PossibleHreflangUrls as the population rather than all HTML pages, so
                // pages that can never carry hreflang do not dilute the share.
                _statistics.HreflangUrlMissingCanonicalCoverage =
                    this.Coverage(_statistics.PossibleHreflangUrls, _statistics.HreflangUrlMissingCanonical);
                // MixedXDefaultAndHreflang, like every hint in this block, divides by
                // PossibleHreflangUrls. With 60 such URLs and 9 affected, the call is Coverage(60,
                // 9), whatever the total number of HTML pages.
                _statistics.MixedXDefaultAndHreflangCoverage =
                    this.Coverage(_statistics.PossibleHreflangUrls, _statistics.MixedXDefaultAndHreflang);
                _statistics.HasDisallowedOutgoingHreflangCoverage =
                    this.Coverage(_statistics.PossibleHreflangUrls, _statistics.HasDisallowedOutgoingHreflang);
                _statistics.HasCanonicalOutgoingHreflangCoverage =
                    this.Coverage(_statistics.PossibleHreflangUrls, _statistics.HasCanonicalOutgoingHreflang);
                _statistics.HasNoindexedOutgoingHreflangCoverage =
                    this.Coverage(_statistics.PossibleHreflangUrls, _statistics.HasNoindexedOutgoingHreflang);
                // The html lang hints sit inside this block too. When international analysis is
                // off, they are left unassigned along with the hreflang hints.
                _statistics.UrlsMissingHtmlLangCoverage =
                    this.Coverage(_statistics.PossibleHreflangUrls, _statistics.UrlsMissingHtmlLang);
                _statistics.UrlsWithInvalidHtmlLangCoverage =
                    this.Coverage(_statistics.PossibleHreflangUrls, _statistics.UrlsWithInvalidHtmlLang);
                // UrlsMissingHreflangAnnotations and UrlsWithHreflangAnnotations, the last
                // statement in this block, share one population, so their two shares can be set
                // side by side.
                _statistics.UrlsMissingHreflangAnnotationsCoverage =
                    this.Coverage(_statistics.PossibleHreflangUrls, _statistics.UrlsMissingHreflangAnnotations);
                _statistics.MissingSelfReferenceHreflangAnnotationsCoverage =
                    this.Coverage(_statistics.PossibleHreflangUrls,
                        _statistics.MissingSelfReferenceHreflangAnnotations);
                _statistics.OutgoingBrokenHreflangUrlsCoverage =
                    this.Coverage(_statistics.PossibleHreflangUrls, _statistics.OutgoingBrokenHreflangUrls);
                _statistics.OutgoingRedirectHreflangUrlsCoverage =
                    this.Coverage(_statistics.PossibleHreflangUrls, _statistics.OutgoingRedirectHreflangUrls);
                _statistics.UrlsWithRelativeHreflangUrlsCoverage =
                    this.Coverage(_statistics.PossibleHreflangUrls, _statistics.UrlsWithRelativeHreflangUrls);
                // Incoming and outgoing duplicate annotations are separate counts. Each is divided
                // by PossibleHreflangUrls on its own, and neither coverage reads the other.
                _statistics.UrlsWithDuplicateIncomingHreflangAnnotationsCoverage =
                    this.Coverage(_statistics.PossibleHreflangUrls,
                        _statistics.UrlsWithDuplicateIncomingHreflangAnnotations);
                _statistics.UrlsWithDuplicateOutgoingHreflangAnnotationsCoverage =
                    this.Coverage(_statistics.PossibleHreflangUrls,
                        _statistics.UrlsWithDuplicateOutgoingHreflangAnnotations);
                // ContainsDuplicateOutgoingHreflangUrls is a third, separate count next to the two
                // duplicate-annotation hints above. It gets its own coverage over the same
                // population.
                _statistics.ContainsDuplicateOutgoingHreflangUrlsCoverage =
                    this.Coverage(_statistics.PossibleHreflangUrls,
                        _statistics.ContainsDuplicateOutgoingHreflangUrls);
                _statistics.InvalidIncomingHreflangAnnotationsCoverage =
                    this.Coverage(_statistics.PossibleHreflangUrls,
                        _statistics.InvalidIncomingHreflangAnnotations);
                _statistics.InvalidOutgoingHreflangAnnotationsCoverage =
                    this.Coverage(_statistics.PossibleHreflangUrls,
                        _statistics.InvalidOutgoingHreflangAnnotations);
                // No hint in this block has an Indexable or NotIndexable split. Each one produces
                // a single coverage over PossibleHreflangUrls.
                _statistics.MissingReciprocalHreflangAnnotationsCoverage =
                    this.Coverage(_statistics.PossibleHreflangUrls,
                        _statistics.MissingReciprocalHreflangAnnotations);
                _statistics.CanonicalizedUrlsWithHreflangAnnotationsCoverage =
                    this.Coverage(_statistics.PossibleHreflangUrls,
                        _statistics.CanonicalizedUrlsWithHreflangAnnotations);
                _statistics.NoindexedUrlsWithHreflangAnnotationsCoverage =
                    this.Coverage(_statistics.PossibleHreflangUrls,
                        _statistics.NoindexedUrlsWithHreflangAnnotations);
                _statistics.DisallowedUrlsWithHreflangAnnotationsCoverage =
                    this.Coverage(_statistics.PossibleHreflangUrls,
                        _statistics.DisallowedUrlsWithHreflangAnnotations);
                _statistics.UrlsWithHreflangHtmlLanguageMismatchsCoverage =
                    this.Coverage(_statistics.PossibleHreflangUrls,
                        _statistics.UrlsWithHreflangHtmlLanguageMismatchs);
                _statistics.UrlsWithHreflangMissingHtmlLanguageCoverage =
                    this.Coverage(_statistics.PossibleHreflangUrls,
                        _statistics.UrlsWithHreflangMissingHtmlLanguage);
                _statistics.UrlsWithMultipleHreflangTypesCoverage =
                    this.Coverage(_statistics.PossibleHreflangUrls, _statistics.UrlsWithMultipleHreflangTypes);
                _statistics.UrlHasMultipleSelfReferencesHreflangAnnotationsCoverage =
                    this.Coverage(_statistics.PossibleHreflangUrls,
                        _statistics.UrlHasMultipleSelfReferencesHreflangAnnotations);
                // Annotations in HTTP headers and in XML sitemaps are separate counts, each with
                // its own coverage over the same population.
                _statistics.UrlsWithHttpHeaderHreflangAnnotationsCoverage =
                    this.Coverage(_statistics.PossibleHreflangUrls,
                        _statistics.UrlsWithHttpHeaderHreflangAnnotations);
                _statistics.UrlsWithHttpXmlSitemapHreflangAnnotationsCoverage =
                    this.Coverage(_statistics.PossibleHreflangUrls,
                        _statistics.UrlsWithHttpXmlSitemapHreflangAnnotations);
                _statistics.UrlsContainingUnsupportedHreflangTagsCoverage =
                    this.Coverage(_statistics.PossibleHreflangUrls,
                        _statistics.UrlsContainingUnsupportedHreflangTags);
                // The x-default hint and the overall annotated-URL hint end the block. Placing
                // them last changes nothing, because no statement in this method reads a Coverage
                // value back.
                _statistics.UrlsXDefaultHreflangAnnotationsCoverage =
                    this.Coverage(_statistics.PossibleHreflangUrls, _statistics.UrlsXDefaultHreflangAnnotations);
                _statistics.UrlsWithHreflangAnnotationsCoverage =
                    this.Coverage(_statistics.PossibleHreflangUrls, _statistics.UrlsWithHreflangAnnotations);
            }

            // HTML hints related to Front-end with Chrome crawl
            if (_websiteAuditCrawl.Settings.DoFrontend)
            {
                // The front-end hints come in two tiers. The ones inside this block need the
                // browser-rendered crawl, because they rely on rendering, fonts, the DOM, console
                // output or layout. The ones after it need only the front-end setting.
                if (_isChromeCrawl)
                {

                    // Each of these counts a page once, whatever number of problems it has. The
                    // population is all successful internal HTML pages.
                    _statistics.TooManyRequestsPerDomainCoverage =
                        this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.TooManyRequestsPerDomain);
                    // The web font hints divide by pages, not fonts. With 150 successful pages and
                    // 15 counted for overweight fonts, the share is 15 of 150.
                    _statistics.OverWeightedWebfontsCoverage =
                        this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.OverWeightedWebfonts);
                    _statistics.TooManyWebfontsCoverage =
                        this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.TooManyWebfonts);
                    _statistics.TotalCombinedFontSizeTooBigCoverage =
                        this.Coverage(_statistics.InternalSuccessfulHtmlUrls,
                            _statistics.TotalCombinedFontSizeTooBig);
                    // The markup hints from here down to SpecialCharacterNotEscaped are single
                    // coverages with no Indexable split, all over successful internal HTML pages.
                    _statistics.UppercaseTagNameCoverage =
                        this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.UppercaseTagName);
                    _statistics.DuplicateAttributeCoverage =
                        this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.DuplicateAttribute);
                    _statistics.UppercaseAttributeCoverage =
                        this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.UppercaseAttribute);
                    _statistics.AttributeHasUnsafeCharacterCoverage = this.Coverage(
                        _statistics.InternalSuccessfulHtmlUrls, _statistics.AttributeHasUnsafeCharacter);
                    _statistics.AttributeHasDoubleQuotesCoverage =
                        this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AttributeHasDoubleQuotes);
                    _statistics.TagPairMissingCoverage =
                        this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.TagPairMissing);
                    // DuplicateHtmlIds here depends on the browser crawl. AccessibilityDuplicateId
                    // near the end of the method is assigned on every call. The two read different
                    // counts.
                    _statistics.DuplicateHtmlIdsCoverage =
                        this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.DuplicateHtmlIds);
                    _statistics.SpecialCharacterNotEscapedCoverage =
                        this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.SpecialCharacterNotEscaped);
                    // Both the valid and the not-valid coverage are computed over the same
                    // population. Together they show how pages split between the two states.
                    _statistics.HtmlValidCoverage = this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.HtmlValid);
                    // HtmlNotValid uses the same population as HtmlValid. With 100 pages, 70 valid
                    // and 25 not valid give 70 of 100 and 25 of 100. Nothing here forces the two
                    // counts to add up to the population.
                    _statistics.HtmlNotValidCoverage =
                        this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.HtmlNotValid);
                    // JavaScript errors and console messages are separate counts, each with its
                    // own coverage over the same pages.
                    _statistics.HasJavaScriptErrorsCoverage =
                        this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.HasJavaScriptErrors);
                    _statistics.HasConsoleMessagesCoverage =
                        this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.HasConsoleMessages);
                    _statistics.FontSizeTooSmallCoverage =
                        this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.FontSizeTooSmall);
                    // The three DOM limits are separate counts, each divided by the same page
                    // total. None is derived from another here.
                    _statistics.DomExceedsMaximumNodeWidthCoverage = this.Coverage(
                        _statistics.InternalSuccessfulHtmlUrls, _statistics.DomExceedsMaximumNodeWidth);
                    _statistics.DomExceedsMaximumNodeDepthCoverage =
                        this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.DomExceedsMaximumNodeDepth);
                    _statistics.DomExceedsMaximumTotalNodesCoverage =
                        this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.DomExceedsMaximumTotalNodes);
                    // The three image hints here divide by pages. This differs from the
                    // element-level ImagesMissingAltText coverage earlier, which divides by image
                    // elements.
                    _statistics.UrlsWithHiddenImagesCoverage =
                        this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.UrlsWithHiddenImages);
                    _statistics.UrlsWithOffScreenImagesCoverage =
                        this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.UrlsWithOffScreenImages);
                    _statistics.UrlsWithScaledImagesCoverage =
                        this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.UrlsWithScaledImages);
                    // TapTargetsTooSmall and ContentDoesNotScaleToDevice end the browser-only
                    // tier. With a plain crawl, both are left unassigned even when front-end
                    // analysis is on.
                    _statistics.TapTargetsTooSmallCoverage =
                        this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.TapTargetsTooSmall);
                    _statistics.ContentDoesNotScaleToDeviceCoverage = this.Coverage(
                        _statistics.InternalSuccessfulHtmlUrls, _statistics.ContentDoesNotScaleToDevice);
                }

                // These front-end hints are computed for both plain and browser-rendered crawls,
                // as long as front-end analysis is enabled.
                _statistics.HtmlResponseDoesNotContainContentCoverage = this.Coverage(
                    _statistics.InternalSuccessfulHtmlUrls, _statistics.HtmlResponseDoesNotContainContent);
                // From here to the end of the front-end block, the hints are assigned for plain
                // crawls too. Moving one of them into the _isChromeCrawl block would leave it
                // unassigned on every plain crawl.
                _statistics.HtmlSizeTooBigCoverage =
                    this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.HtmlSizeTooBig);
                _statistics.SlowServerResponseTimeCoverage =
                    this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.SlowServerResponseTime);
                // Each viewport hint covers one viewport property. They are single coverages over
                // successful HTML pages, each read from its own count.
                _statistics.HasViewportMinimumScaleSetCoverage =
                    this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.HasViewportMinimumScaleSet);
                _statistics.HasViewportMaximumScaleSetCoverage =
                    this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.HasViewportMaximumScaleSet);
                _statistics.HasViewportUserScalableSetCoverage =
                    this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.HasViewportUserScalableSet);
                _statistics.HasViewportInitialScaleSetCoverage =
                    this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.HasViewportInitialScaleSet);
                // InitialScale has a set hint and a missing hint, with separate counts. Both are
                // divided by the same page total, so their shares can be compared directly.
                _statistics.HasViewportInitialScaleMissingCoverage =
                    this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.HasViewportInitialScaleMissing);
                _statistics.HasViewportWidthErrorSetCoverage =
                    this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.HasViewportWidthErrorSet);
                _statistics.HasViewportWidthMissingCoverage =
                    this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.HasViewportWidthMissing);
                // MultipleViewports and MissingViewport both divide by successful HTML pages. For
                // 120 pages with 4 counted as having two viewports and 10 as having none, the
                // shares are 4 of 120 and 10 of 120.
                _statistics.MultipleViewportsCoverage =
                    this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.MultipleViewports);
                _statistics.MissingViewportCoverage =
                    this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.MissingViewport);
                _statistics.RendersImageMapsCoverage =
                    this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.RendersImageMaps);
                _statistics.SinglePointOfFailuresCoverage =
                    this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.SinglePointOfFailures);
                _statistics.ContainsEmptySrcOrHrefAttributesCoverage = this.Coverage(
                    _statistics.InternalSuccessfulHtmlUrls, _statistics.ContainsEmptySrcOrHrefAttributes);
                _statistics.MissingNoscriptCoverage =
                    this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.MissingNoscript);
                _statistics.HtmlNotMinifiedCoverage =
                    this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.HtmlNotMinified);
                // MobilePageByteSizeTooBig is a page share. It divides by pages, unlike
                // ImageSizeTooBig in the resource group below, which divides by image resources.
                _statistics.MobilePageByteSizeTooBigCoverage =
                    this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.MobilePageByteSizeTooBig);
                _statistics.TooManySynchronousJavascriptRequestsCoverage = this.Coverage(
                    _statistics.InternalSuccessfulHtmlUrls, _statistics.TooManySynchronousJavascriptRequests);
                // The two critical CSS hints are separate counts over the same pages, each with
                // its own coverage.
                _statistics.LoadsCriticalCssInHeadFirstCoverage =
                    this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.LoadsCriticalCssInHeadFirst);
                _statistics.LoadsCriticalCssInHeadCoverage =
                    this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.LoadsCriticalCssInHead);
                _statistics.StyleSheetsLoadedBeforeJavascriptCoverage =
                    this.Coverage(_statistics.InternalSuccessfulHtmlUrls,
                        _statistics.StyleSheetsLoadedBeforeJavascript);
                // The three compatibility-mode hints are single coverages over successful HTML
                // pages. None of them has an Indexable split.
                _statistics.DocumentCompatibilityModeNotSetCoverage =
                    this.Coverage(_statistics.InternalSuccessfulHtmlUrls,
                        _statistics.DocumentCompatibilityModeNotSet);
                _statistics.DocumentCompatibilityModeMetaPositionInvalidCoverage = this.Coverage(
                    _statistics.InternalSuccessfulHtmlUrls, _statistics.DocumentCompatibilityModeMetaPositionInvalid);
                _statistics.DocumentCompatibilityModeInHeadAndHeadersDifferCoverage = this.Coverage(
                    _statistics.InternalSuccessfulHtmlUrls, _statistics.DocumentCompatibilityModeInHeadAndHeadersDiffer);
                // The four character-set hints read independent counts. None of their coverages is
                // derived from another.
                _statistics.CharSetIsNotSpecifiedInHeadOrHeadersCoverage = this.Coverage(
                    _statistics.InternalSuccessfulHtmlUrls, _statistics.CharSetIsNotSpecifiedInHeadOrHeaders);
                _statistics.CharSetMetaIsNotFirstElementInHeadCoverage = this.Coverage(
                    _statistics.InternalSuccessfulHtmlUrls, _statistics.CharSetMetaIsNotFirstElementInHead);
                _statistics.CharSetIsNotUtf8Coverage =
                    this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.CharSetIsNotUtf8);
                _statistics.CharacterSetMissingFromHeadersCoverage =
                    this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.CharacterSetMissingFromHeaders);
                // The identical and duplicate CSS and JS hints divide by pages. So 12 counted
                // pages out of 200 gives 12 of 200, not a share of stylesheets or scripts.
                _statistics.IdenticalCssResourcesCoverage =
                    this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.IdenticalCssResources);
                _statistics.IdenticalJsResourcesCoverage =
                    this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.IdenticalJsResources);
                _statistics.DuplicateCssResourcesCoverage =
                    this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.DuplicateCssResources);
                _statistics.DuplicateJsResourcesCoverage =
                    this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.DuplicateJsResources);
                // The combined-size hints close the front-end block. Like every coverage inside
                // it, they are assigned only when DoFrontend is true, and otherwise they keep
                // whatever value they held before this call.
                _statistics.TotalCombinedCssSizeTooBigCoverage =
                    this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.TotalCombinedCssSizeTooBig);
                _statistics.TotalCombinedJsSizeTooBigCoverage =
                    this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.TotalCombinedJsSizeTooBig);
                _statistics.TotalCombinedImageSizeTooBigCoverage =
                    this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.TotalCombinedImageSizeTooBig);
            }

            // The population for resource hints is resources, not pages. Each hint uses the
            // resource type it concerns: all resources, JavaScript, CSS or images.
            _statistics.StaticContentResourcesCacheControlPrivateHeadersCoverage =
                this.Coverage(_statistics.ResourceUrls, _statistics.StaticContentResourcesCacheControlPrivateHeaders);
            // PageResourceRedirects divides by every resource URL. With 800 resources and 16
            // redirecting, the share is 16 of 800.
            _statistics.PageResourceRedirectsCoverage =
                this.Coverage(_statistics.ResourceUrls, _statistics.PageResourceRedirects);
            // Minification hints divide by the resource type concerned. With 120 JavaScript files
            // and 30 not minified, the share is 30 of 120, not 30 of all resources.
            _statistics.JsNotMinifiedCoverage =
                this.Coverage(_statistics.ResourceJavaScriptUrls, _statistics.JsNotMinified);
            _statistics.CssNotMinifiedCoverage =
                this.Coverage(_statistics.ResourceCssUrls, _statistics.CssNotMinified);
            // PrintStyleSheets also divides by CSS resources, so its share is among stylesheets
            // only.
            _statistics.PrintStyleSheetsCoverage =
                this.Coverage(_statistics.ResourceCssUrls, _statistics.PrintStyleSheets);
            // Both image hints divide by image resources. With 400 images and 20 too big, the
            // share is 20 of 400.
            _statistics.ImageSizeTooBigCoverage =
                this.Coverage(_statistics.ResourceImagesUrls, _statistics.ImageSizeTooBig);
            _statistics.UnoptimizedImagesCoverage =
                this.Coverage(_statistics.ResourceImagesUrls, _statistics.UnoptimizedImages);
            // UnsupportedBrowserPlugins and ResourcesConnectionClosed go back to all resources as
            // their population.
            _statistics.UnsupportedBrowserPluginsCoverage =
                this.Coverage(_statistics.ResourceUrls, _statistics.UnsupportedBrowserPlugins);
            _statistics.ResourcesConnectionClosedCoverage =
                this.Coverage(_statistics.ResourceUrls, _statistics.ResourcesConnectionClosed);
            // The cache-header hints use CacheResourceUrls as their population. Only resources
            // that belong in that set count toward the share.
            _statistics.ResourcesDoNotSpecifyLongCacheHeadersCoverage =
                this.Coverage(_statistics.CacheResourceUrls, _statistics.ResourcesDoNotSpecifyLongCacheHeaders);
            // Both cache-header hints share CacheResourceUrls, so their shares can be compared
            // directly even though each reads its own count.
            _statistics.ResourcesNotSettingCacheHeadersCoverage =
                this.Coverage(_statistics.CacheResourceUrls, _statistics.ResourcesNotSettingCacheHeaders);
            // LargeStyleSheet divides by CSS resources. The resource redirect hints that follow
            // divide by all resources instead.
            _statistics.LargeStyleSheetCoverage =
                this.Coverage(_statistics.ResourceCssUrls, _statistics.LargeStyleSheet);
            // The four resource redirect hints are separate counts over ResourceUrls. Each
            // coverage reflects only its own count, and nothing here relates them to each other.
            _statistics.ResourceRedirectedUrlsCoverage =
                this.Coverage(_statistics.ResourceUrls, _statistics.ResourceRedirectedUrls);
            _statistics.ResourceRedirectLoopUrlsCoverage =
                this.Coverage(_statistics.ResourceUrls, _statistics.ResourceRedirectLoopUrls);
            _statistics.ResourceRedirectPingPongUrlsCoverage =
                this.Coverage(_statistics.ResourceUrls, _statistics.ResourceRedirectPingPongUrls);
            _statistics.ResourceBrokenRedirectUrlsCoverage =
                this.Coverage(_statistics.ResourceUrls, _statistics.ResourceBrokenRedirectUrls);
            // Redirect hints use internal URLs for internal redirects and external URLs for
            // external redirects. Neither side's share is diluted by the other.
            _statistics.InternalRedirectPingPongUrlsCoverage =
                this.Coverage(_statistics.InternalUrls, _statistics.InternalRedirectPingPongUrls);
            // Trailing-slash and case redirects divide by InternalUrls. With 2,000 internal URLs
            // and 40 such redirects, the share is 40 of 2,000.
            _statistics.RedirectTrailingSlashMistmatchCoverage =
                this.Coverage(_statistics.InternalUrls, _statistics.RedirectTrailingSlashMistmatch);
            _statistics.RedirectCaseNormalisationCoverage =
                this.Coverage(_statistics.InternalUrls, _statistics.RedirectCaseNormalisation);
            // MetaRefreshRedirectUrls sits among the redirect hints and uses the same InternalUrls
            // population.
            _statistics.MetaRefreshRedirectUrlsCoverage =
                this.Coverage(_statistics.InternalUrls, _statistics.MetaRefreshRedirectUrls);
            _statistics.InternalBrokenRedirectUrlsCoverage =
                this.Coverage(_statistics.InternalUrls, _statistics.InternalBrokenRedirectUrls);
            _statistics.InternalRedirectLoopUrlsCoverage =
                this.Coverage(_statistics.InternalUrls, _statistics.InternalRedirectLoopUrls);
            // InternalRedirectedUrls is assigned after the more specific redirect hints. The order
            // has no effect, since each statement reads only stored counts.
            _statistics.InternalRedirectedUrlsCoverage =
                this.Coverage(_statistics.InternalUrls, _statistics.InternalRedirectedUrls);
            // External redirect hints divide by ExternalUrls. With 150 external URLs and 6
            // redirect loops, the share is 6 of 150, whatever the number of internal URLs.
            _statistics.ExternalRedirectLoopUrlsCoverage =
                this.Coverage(_statistics.ExternalUrls, _statistics.ExternalRedirectLoopUrls);
            _statistics.ExternalRedirectHostChangedUrlsCoverage =
                this.Coverage(_statistics.ExternalUrls, _statistics.ExternalRedirectHostChangedUrls);
            _statistics.ExternalBrokenRedirectUrlsCoverage =
                this.Coverage(_statistics.ExternalUrls, _statistics.ExternalBrokenRedirectUrls);
            _statistics.ExternalRedirectedUrlsCoverage =
                this.Coverage(_statistics.ExternalUrls, _statistics.ExternalRedirectedUrls);
            // The query-string and URL-shape hints use all internal URLs for the plain,
            // Indexable and NotIndexable counts.
            _statistics.InternalQueryStringContainsPaginatedParametersCoverage = this.Coverage(
                _statistics.InternalUrls, _statistics.InternalQueryStringContainsPaginatedParameters);
            // Take 1,000 internal URLs with 40 indexable and 10 non-indexable paginated URLs. That
            // gives 40 of 1,000 and 10 of 1,000, so all three shares in a query-string group sit
            // on one scale.
            _statistics.InternalQueryStringContainsPaginatedParametersIndexableCoverage =
                this.Coverage(_statistics.InternalUrls, _statistics.InternalQueryStringContainsPaginatedParametersIndexable);
            _statistics.InternalQueryStringContainsPaginatedParametersNotIndexableCoverage =
                this.Coverage(_statistics.InternalUrls,
                    _statistics.InternalQueryStringContainsPaginatedParametersNotIndexable);
            _statistics.InternalQueryStringContainsSearchParametersCoverage = this.Coverage(
                _statistics.InternalUrls, _statistics.InternalQueryStringContainsSearchParameters);
            _statistics.InternalQueryStringContainsSearchParametersIndexableCoverage =
                this.Coverage(_statistics.InternalUrls, _statistics.InternalQueryStringContainsSearchParametersIndexable);
            _statistics.InternalQueryStringContainsSearchParametersNotIndexableCoverage =
                this.Coverage(_statistics.InternalUrls,
                    _statistics.InternalQueryStringContainsSearchParametersNotIndexable);
            _statistics.InternalQueryStringContainsSortedParametersCoverage = this.Coverage(
                _statistics.InternalUrls, _statistics.InternalQueryStringContainsSortedParameters);
            _statistics.InternalQueryStringContainsSortedParametersIndexableCoverage =
                this.Coverage(_statistics.InternalUrls, _statistics.InternalQueryStringContainsSortedParametersIndexable);
            _statistics.InternalQueryStringContainsSortedParametersNotIndexableCoverage =
                this.Coverage(_statistics.InternalUrls,
                    _statistics.InternalQueryStringContainsSortedParametersNotIndexable);
            // The key limit is applied where InternalQueryStringExceedsThreeKeys is counted. This
            // method only divides the stored count by InternalUrls.
            _statistics.InternalQueryStringExceedsThreeKeysCoverage =
                this.Coverage(_statistics.InternalUrls, _statistics.InternalQueryStringExceedsThreeKeys);
            _statistics.InternalQueryStringExceedsThreeKeysIndexableCoverage =
                this.Coverage(_statistics.InternalUrls, _statistics.InternalQueryStringExceedsThreeKeysIndexable);
            _statistics.InternalQueryStringExceedsThreeKeysNotIndexableCoverage =
                this.Coverage(_statistics.InternalUrls,
                    _statistics.InternalQueryStringExceedsThreeKeysNotIndexable);
            _statistics.InternalQueryStringContainsQuestionMarkCoverage =
                this.Coverage(_statistics.InternalUrls, _statistics.InternalQueryStringContainsQuestionMark);
            _statistics.InternalQueryStringContainsQuestionMarkIndexableCoverage =
                this.Coverage(_statistics.InternalUrls, _statistics.InternalQueryStringContainsQuestionMarkIndexable);
            _statistics.InternalQueryStringContainsQuestionMarkNotIndexableCoverage =
                this.Coverage(_statistics.InternalUrls,
                    _statistics.InternalQueryStringContainsQuestionMarkNotIndexable);
            // Repetitive query parameters follow the same InternalUrls pattern for all three
            // variants.
            _statistics.InternalQueryStringContainRepetitiveParametersCoverage = this.Coverage(
                _statistics.InternalUrls, _statistics.InternalQueryStringContainRepetitiveParameters);
            _statistics.InternalQueryStringContainRepetitiveParametersIndexableCoverage =
                this.Coverage(_statistics.InternalUrls, _statistics.InternalQueryStringContainRepetitiveParametersIndexable);
            _statistics.InternalQueryStringContainRepetitiveParametersNotIndexableCoverage =
                this.Coverage(_statistics.InternalUrls,
                    _statistics.InternalQueryStringContainRepetitiveParametersNotIndexable);
            // The URL character hints keep the InternalUrls population for every variant. Each
            // hint reads its own count, so their shares can be compared on one scale.
            _statistics.InternalUrlContainSpaceCharactersCoverage =
                this.Coverage(_statistics.InternalUrls, _statistics.InternalUrlContainSpaceCharacters);
            _statistics.InternalUrlContainSpaceCharactersIndexableCoverage =
                this.Coverage(_statistics.InternalUrls, _statistics.InternalUrlContainSpaceCharactersIndexable);
            _statistics.InternalUrlContainSpaceCharactersNotIndexableCoverage =
                this.Coverage(_statistics.InternalUrls,
                    _statistics.InternalUrlContainSpaceCharactersNotIndexable);
            _statistics.InternalUrlContainNonLowerCaseCharactersCoverage =
                this.Coverage(_statistics.InternalUrls, _statistics.InternalUrlContainNonLowerCaseCharacters);
            _statistics.InternalUrlContainNonLowerCaseCharactersIndexableCoverage =
                this.Coverage(_statistics.InternalUrls, _statistics.InternalUrlContainNonLowerCaseCharactersIndexable);
            _statistics.InternalUrlContainNonLowerCaseCharactersNotIndexableCoverage =
                this.Coverage(_statistics.InternalUrls,
                    _statistics.InternalUrlContainNonLowerCaseCharactersNotIndexable);
            _statistics.InternalUrlContainNonAsciiCharactersCoverage =
                this.Coverage(_statistics.InternalUrls, _statistics.InternalUrlContainNonAsciiCharacters);
            _statistics.InternalUrlContainNonAsciiCharactersIndexableCoverage =
                this.Coverage(_statistics.InternalUrls, _statistics.InternalUrlContainNonAsciiCharactersIndexable);
            _statistics.InternalUrlContainNonAsciiCharactersNotIndexableCoverage =
                this.Coverage(_statistics.InternalUrls,
                    _statistics.InternalUrlContainNonAsciiCharactersNotIndexable);
            // The population for the repeated path element hints is IndexableHtmlUrls.
            _statistics.InternalUrlPathContainRepetitiveElementsCoverage = this.Coverage(
                _statistics.IndexableHtmlUrls, _statistics.InternalUrlPathContainRepetitiveElements);
            // With 300 indexable pages and 12 indexable URLs counted for repeated path elements,
            // the Indexable share is 12 of 300.
            _statistics.InternalUrlPathContainRepetitiveElementsIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.InternalUrlPathContainRepetitiveElementsIndexable);
            _statistics.InternalUrlPathContainRepetitiveElementsNotIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls,
                    _statistics.InternalUrlPathContainRepetitiveElementsNotIndexable);
            // The broken-URL hints divide by all internal URLs rather than only HTML pages.
            _statistics.InternalBrokenUrlsNotIndexableCoverage =
                this.Coverage(_statistics.InternalUrls, _statistics.InternalBrokenUrlsNotIndexable);
            _statistics.InternalBrokenUrlsIndexableCoverage =
                this.Coverage(_statistics.InternalUrls, _statistics.InternalBrokenUrlsIndexable);
            // The plain broken-URL coverage is written after its two variants. No coverage is read
            // back, so the order of these three statements does not change any result.
            _statistics.InternalBrokenUrlsCoverage =
                this.Coverage(_statistics.InternalUrls, _statistics.InternalBrokenUrls);

            // Link-related coverages
            var totalExternalAndInternalLinks = _statistics.ExternalLinks + _statistics.InternalLinks;
            // The population is every link, both external and internal. For example, 30 external
            // links plus 170 internal links gives 200 links in all, so 5 broken links is 5 of 200.
            // This is a link-level share, not a page-level share.
            _statistics.AllBrokenLinksCoverage =
                this.Coverage(totalExternalAndInternalLinks, _statistics.AllBrokenLinks);
            // The double-slash path hints use IndexableHtmlUrls as their population.
            _statistics.InternalUrlPathContainDoubleSlashIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.InternalUrlPathContainDoubleSlashIndexable);
            _statistics.InternalUrlPathContainDoubleSlashNotIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls,
                    _statistics.InternalUrlPathContainDoubleSlashNotIndexable);
            // The plain double-slash coverage also divides by IndexableHtmlUrls, matching the two
            // variant lines above it.
            _statistics.InternalUrlPathContainDoubleSlashCoverage = this.Coverage(_statistics.IndexableHtmlUrls,
                _statistics.InternalUrlPathContainDoubleSlash);
            // The mixed-protocol hints use _internalSuccessfulHtmlAndResourceUrls as their
            // population, so HTML pages and resources are counted together. That value is kept on
            // this class rather than on _statistics.
            _statistics.UrlsWithMixedProtocolsIndexableCoverage = this.Coverage(_internalSuccessfulHtmlAndResourceUrls,
                _statistics.UrlsWithMixedProtocolsIndexable);
            // If _internalSuccessfulHtmlAndResourceUrls is 1,000, then 25 URLs counted for mixed
            // protocols give 25 of 1,000 for the plain coverage, and each variant is measured
            // against that same 1,000.
            _statistics.UrlsWithMixedProtocolsNotIndexableCoverage = this.Coverage(
                _internalSuccessfulHtmlAndResourceUrls, _statistics.UrlsWithMixedProtocolsNotIndexable);
            _statistics.UrlsWithMixedProtocolsCoverage =
                this.Coverage(_internalSuccessfulHtmlAndResourceUrls, _statistics.UrlsWithMixedProtocols);
            // Protocol, orphan and incoming-link hints take all internal HTML URLs as their
            // population, including the Indexable and NotIndexable variants.
            _statistics.HttpUrlsCoverage = this.Coverage(_statistics.InternalHtmlUrls, _statistics.HttpUrls);
            // All three HttpUrls variants share InternalHtmlUrls. With 300 internal HTML URLs, 20
            // indexable and 10 non-indexable HTTP URLs give 20 of 300 and 10 of 300.
            _statistics.HttpUrlsIndexableCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.HttpUrlsIndexable);
            _statistics.HttpUrlsNotIndexableCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.HttpUrlsNotIndexable);
            // Orphaned-URL hints keep InternalHtmlUrls for every variant too. Their Indexable
            // share is therefore a share of all internal HTML URLs, not of indexable ones.
            _statistics.OrphanedUrlsCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.OrphanedUrls);
            _statistics.OrphanedUrlsIndexableCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.OrphanedUrlsIndexable);
            _statistics.OrphanedUrlsNotIndexableCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.OrphanedUrlsNotIndexable);
            // The nofollowed-incoming-link group uses one population for all three variants, like
            // the orphan group above it.
            _statistics.UrlsWithNofollowedIncomingLinksCoverage = this.Coverage(_statistics.InternalHtmlUrls,
                _statistics.UrlsWithNofollowedIncomingLinks);
            _statistics.UrlsWithNofollowedIncomingLinksIndexableCoverage = this.Coverage(
                _statistics.InternalHtmlUrls, _statistics.UrlsWithNofollowedIncomingLinksIndexable);
            _statistics.UrlsWithNofollowedIncomingLinksNotIndexableCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.UrlsWithNofollowedIncomingLinksNotIndexable);
            // UrlsWithNoOutgoingLinks itself still divides by InternalHtmlUrls. Only its two
            // variants below move to the indexable and non-indexable subsets.
            _statistics.UrlsWithNoOutgoingLinksCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.UrlsWithNoOutgoingLinks);
            // From here the Indexable and NotIndexable variants again use their own subsets, as
            // the HTML content hints do.
            _statistics.UrlsWithNoOutgoingLinksIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.UrlsWithNoOutgoingLinksIndexable);
            // With 250 indexable and 50 non-indexable pages, 10 and 10 pages with no outgoing
            // links give 10 of 250 and 10 of 50.
            _statistics.UrlsWithNoOutgoingLinksNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.UrlsWithNoOutgoingLinksNotIndexable);
            // UrlsWithOnlyOneFollowedLink repeats that pattern: the plain share over
            // InternalHtmlUrls, and the variants over their own subsets.
            _statistics.UrlsWithOnlyOneFollowedLinkCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.UrlsWithOnlyOneFollowedLink);
            _statistics.UrlsWithOnlyOneFollowedLinkIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.UrlsWithOnlyOneFollowedLinkIndexable);
            _statistics.UrlsWithOnlyOneFollowedLinkNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.UrlsWithOnlyOneFollowedLinkNotIndexable);
            // The four linking-to hints have no Indexable split. Each is a single share of
            // InternalHtmlUrls.
            _statistics.UrlsLinkingToNoindexAndNofollowUrlsCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.UrlsLinkingToNoindexAndNofollowUrls);
            _statistics.UrlsLinkingToDisallowedUrlsCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.UrlsLinkingToDisallowedUrls);
            _statistics.UrlsLinkingToCanonicalizedUrlsCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.UrlsLinkingToCanonicalizedUrls);
            _statistics.UrlsLinkingToRedirectingUrlsCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.UrlsLinkingToRedirectingUrls);
            // The PageRank hint uses the split pattern: plain over all internal HTML URLs,
            // Indexable over IndexableHtmlUrls and NotIndexable over NonIndexableHtmlUrls.
            _statistics.CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRankCoverage = this.Coverage(
                _statistics.InternalHtmlUrls, _statistics.CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRank);
            _statistics.CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRankIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls,
                    _statistics.CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRankIndexable);
            _statistics.CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRankNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls,
                    _statistics.CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRankNotIndexable);
            // The follow/nofollow mix and the anchor hints below all use the split pattern. Each
            // NotIndexable line must pair NonIndexableHtmlUrls with the NotIndexable count.
            _statistics.LinksAreMixOfFollowAndNofollowCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.LinksAreMixOfFollowAndNofollow);
            _statistics.LinksAreMixOfFollowAndNofollowIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.LinksAreMixOfFollowAndNofollowIndexable);
            _statistics.LinksAreMixOfFollowAndNofollowNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.LinksAreMixOfFollowAndNofollowNotIndexable);
            _statistics.HasAnchorWithUrlInOnclickAttributeCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.HasAnchorWithUrlInOnclickAttribute);
            _statistics.HasAnchorWithUrlInOnclickAttributeIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.HasAnchorWithUrlInOnclickAttributeIndexable);
            _statistics.HasAnchorWithUrlInOnclickAttributeNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls,
                    _statistics.HasAnchorWithUrlInOnclickAttributeNotIndexable);
            // Take 200 internal HTML URLs, 150 indexable and 50 not, with 15 pages counted for
            // malformed hrefs split 12 and 3. That gives 15 of 200, 12 of 150 and 3 of 50.
            _statistics.HasAnchorWithMalformedHrefCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.HasAnchorWithMalformedHref);
            _statistics.HasAnchorWithMalformedHrefIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.HasAnchorWithMalformedHrefIndexable);
            _statistics.HasAnchorWithMalformedHrefNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.HasAnchorWithMalformedHrefNotIndexable);
            _statistics.HasAnchorWithNoTextCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.HasAnchorWithNoText);
            _statistics.HasAnchorWithNoTextIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.HasAnchorWithNoTextIndexable);
            _statistics.HasAnchorWithNoTextNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.HasAnchorWithNoTextNotIndexable);
            _statistics.HasAnchorWithNonDescriptiveTextCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.HasAnchorWithNonDescriptiveText);
            _statistics.HasAnchorWithNonDescriptiveTextIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.HasAnchorWithNonDescriptiveTextIndexable);
            _statistics.HasAnchorWithNonDescriptiveTextNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls,
                    _statistics.HasAnchorWithNonDescriptiveTextNotIndexable);
            // The incoming non-descriptive-text hint uses the same three page populations as the
            // anchor hints around it.
            _statistics.HasIncomingFollowLinksWithNonDescriptiveTextCoverage = this.Coverage(
                _statistics.InternalHtmlUrls, _statistics.HasIncomingFollowLinksWithNonDescriptiveText);
            _statistics.HasIncomingFollowLinksWithNonDescriptiveTextIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls,
                    _statistics.HasIncomingFollowLinksWithNonDescriptiveTextIndexable);
            _statistics.HasIncomingFollowLinksWithNonDescriptiveTextNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls,
                    _statistics.HasIncomingFollowLinksWithNonDescriptiveTextNotIndexable);
            // Image anchors without alt text are divided by pages here. This is separate from
            // ImagesMissingAltText, which divides by image elements.
            _statistics.HasImageAnchorWithNoAltTextCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.HasImageAnchorWithNoAltText);
            _statistics.HasImageAnchorWithNoAltTextIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.HasImageAnchorWithNoAltTextIndexable);
            _statistics.HasImageAnchorWithNoAltTextNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.HasImageAnchorWithNoAltTextNotIndexable);
            _statistics.HasAnchorWithEmptyHrefCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.HasAnchorWithEmptyHref);
            _statistics.HasAnchorWithEmptyHrefIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.HasAnchorWithEmptyHrefIndexable);
            _statistics.HasAnchorWithEmptyHrefNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.HasAnchorWithEmptyHrefNotIndexable);
            // Whitespace in link URLs follows the split pattern, and its NotIndexable count must
            // stay paired with NonIndexableHtmlUrls.
            _statistics.HasLinkWithLeadingOrTrailingWhitespaceCharactersCoverage = this.Coverage(
                _statistics.InternalHtmlUrls, _statistics.HasLinkWithLeadingOrTrailingWhitespaceCharacters);
            _statistics.HasLinkWithLeadingOrTrailingWhitespaceCharactersIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls,
                    _statistics.HasLinkWithLeadingOrTrailingWhitespaceCharactersIndexable);
            _statistics.HasLinkWithLeadingOrTrailingWhitespaceCharactersNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls,
                    _statistics.HasLinkWithLeadingOrTrailingWhitespaceCharactersNotIndexable);
            // All three variants of this hint use InternalHtmlUrls as their population.
            _statistics.HasLinkWithUsernameAndPasswordInUrlCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.HasLinkWithUsernameAndPasswordInUrl);
            _statistics.HasLinkWithUsernameAndPasswordInUrlIndexableCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.HasLinkWithUsernameAndPasswordInUrlIndexable);
            _statistics.HasLinkWithUsernameAndPasswordInUrlNotIndexableCoverage =
                this.Coverage(_statistics.InternalHtmlUrls,
                    _statistics.HasLinkWithUsernameAndPasswordInUrlNotIndexable);
            // The link-target hints from here use the split pattern: InternalHtmlUrls, then
            // IndexableHtmlUrls, then NonIndexableHtmlUrls.
            _statistics.HasLinkPointToNoHttpProtocolCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.HasLinkPointToNoHttpProtocol);
            _statistics.HasLinkPointToNoHttpProtocolIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.HasLinkPointToNoHttpProtocolIndexable);
            _statistics.HasLinkPointToNoHttpProtocolNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.HasLinkPointToNoHttpProtocolNotIndexable);
            // With 100 internal HTML URLs, 80 indexable and 20 not, 2 indexable pages counted for
            // linking to localhost give an Indexable share of 2 of 80.
            _statistics.HasAnchorReferencingLocalHostCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.HasAnchorReferencingLocalHost);
            _statistics.HasAnchorReferencingLocalHostIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.HasAnchorReferencingLocalHostIndexable);
            _statistics.HasAnchorReferencingLocalHostNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.HasAnchorReferencingLocalHostNotIndexable);
            _statistics.HasAnchorReferencingFilePathCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.HasAnchorReferencingFilePath);
            _statistics.HasAnchorReferencingFilePathIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.HasAnchorReferencingFilePathIndexable);
            _statistics.HasAnchorReferencingFilePathNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.HasAnchorReferencingFilePathNotIndexable);
            // HttpsUrlLinkingToHttpUrl is a page share. The mixed-protocol hints above use a
            // different population, and neither is derived from the other.
            _statistics.HttpsUrlLinkingToHttpUrlCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.HttpsUrlLinkingToHttpUrl);
            _statistics.HttpsUrlLinkingToHttpUrlIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.HttpsUrlLinkingToHttpUrlIndexable);
            _statistics.HttpsUrlLinkingToHttpUrlNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.HttpsUrlLinkingToHttpUrlNotIndexable);
            // The orphaned canonical and next/prev hints use the split pattern, with each variant
            // reading its own count.
            _statistics.OrphanedCanonicalUrlCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.OrphanedCanonicalUrl);
            _statistics.OrphanedCanonicalUrlIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.OrphanedCanonicalUrlIndexable);
            _statistics.OrphanedCanonicalUrlNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.OrphanedCanonicalUrlNotIndexable);
            _statistics.OrphanedNextPrevUrlCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.OrphanedNextPrevUrl);
            _statistics.OrphanedNextPrevUrlIndexableCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.OrphanedNextPrevUrlIndexable);
            _statistics.OrphanedNextPrevUrlNotIndexableCoverage =
                this.Coverage(_statistics.NonIndexableHtmlUrls, _statistics.OrphanedNextPrevUrlNotIndexable);
            // Disallowed-resource hints divide by the internal URLs of the matching type:
            // stylesheets, scripts or images.
            _statistics.DisallowedStyleSheetsCoverage =
                this.Coverage(_statistics.InternalCssUrls, _statistics.DisallowedStyleSheets);
            // With 50 internal JavaScript URLs and 5 disallowed, the share is 5 of 50. Stylesheets
            // and images each have their own denominator in the lines around this one.
            _statistics.DisallowedJavascriptFilesCoverage = this.Coverage(_statistics.InternalJavaScriptUrls,
                _statistics.DisallowedJavascriptFiles);
            _statistics.DisallowedImagesCoverage =
                this.Coverage(_statistics.InternalImagesUrls, _statistics.DisallowedImages);
            // The nofollow directive hints divide by InternalHtmlUrls, while the matching noindex
            // hints below use _internalUrlsExcludingAmp. A nofollow share and a noindex share for
            // the same kind of problem therefore have different denominators.
            _statistics.NofollowFoundMoreThanOnceCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.NofollowFoundMoreThanOnce);
            _statistics.NofollowFoundInMetaAndHttpHeaderCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.NofollowFoundInMetaAndHttpHeader);
            _statistics.NofollowFoundInMetaAndHttpHeaderDiffersCoverage = this.Coverage(
                _statistics.InternalHtmlUrls, _statistics.NofollowFoundInMetaAndHttpHeaderDiffers);
            // RobotsMetaInBody is a single page share over InternalHtmlUrls.
            _statistics.RobotsMetaInBodyCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.RobotsMetaInBody);
            // The noindex-directive hints use _internalUrlsExcludingAmp as their population, so
            // AMP URLs are left out of it.
            _statistics.NoindexFoundMoreThanOnceCoverage =
                this.Coverage(_internalUrlsExcludingAmp, _statistics.NoindexFoundMoreThanOnce);
            _statistics.NoindexFoundInMetaAndHttpHeaderCoverage =
                this.Coverage(_internalUrlsExcludingAmp, _statistics.NoindexFoundInMetaAndHttpHeader);
            // If _internalUrlsExcludingAmp is 900 and 9 pages are counted for differing meta and
            // header noindex, the share is 9 of 900.
            _statistics.NoindexFoundInMetaAndHttpHeaderDiffersCoverage = this.Coverage(
                _internalUrlsExcludingAmp, _statistics.NoindexFoundInMetaAndHttpHeaderDiffers);
            // The compression hint counts only text-based resources, so binary files do not lower
            // the share.
            _statistics.TextContentResourcesNotCompressedCoverage = this.Coverage(_statistics.TextContentResourceUrls,
                _statistics.TextContentResourcesNotCompressed);
            // Every canonical hint from here to NofollowUrls is a single share over
            // InternalHtmlUrls, and none has an Indexable split.
            _statistics.CanonicalPointsToInternalUrlCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.CanonicalPointsToInternalUrl);
            _statistics.CanonicalPointsToExternalUrlCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.CanonicalPointsToExternalUrl);
            _statistics.CanonicalIsRelativeUrlCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.CanonicalIsRelativeUrl);
            _statistics.CanonicalPointsToHomepageCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.CanonicalPointsToHomepage);
            _statistics.CanonicalIsMalformedOrEmptyCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.CanonicalIsMalformedOrEmpty);
            // The HTTP and HTTPS canonical hints are separate counts over the same population, so
            // their shares can be compared directly.
            _statistics.CanonicalPointsToHTTPCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.CanonicalPointsToHTTP);
            _statistics.CanonicalPointsToHTTPSCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.CanonicalPointsToHTTPS);
            _statistics.CanonicalOutsideOfHeadCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.CanonicalOutsideOfHead);
            _statistics.CanonicalFoundMoreThanOnceCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.CanonicalFoundMoreThanOnce);
            _statistics.CanonicalFoundMoreThanOnceAndDiffersCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.CanonicalFoundMoreThanOnceAndDiffers);
            _statistics.CanonicalLinkAndHttpHeaderFoundCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.CanonicalLinkAndHttpHeaderFound);
            _statistics.CanonicalLinkAndHttpHeaderFoundDiffersCoverage = this.Coverage(
                _statistics.InternalHtmlUrls, _statistics.CanonicalLinkAndHttpHeaderFoundDiffers);
            // CanonicalLoopUrls and the points-to hints below read counts that are already stored.
            // Nothing in this method follows canonical chains.
            _statistics.CanonicalLoopUrlsCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.CanonicalLoopUrls);
            _statistics.CanonicalPointsToCanonicalUrlsCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.CanonicalPointsToCanonicalUrls);
            _statistics.CanonicalPointsToDisallowedUrlsCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.CanonicalPointsToDisallowedUrls);
            _statistics.CanonicalPointsToNoindexUrlsCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.CanonicalPointsToNoindexUrls);
            _statistics.CanonicalPointsToErrorUrlsCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.CanonicalPointsToErrorUrls);
            _statistics.CanonicalPointsToNotFoundUrlsCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.CanonicalPointsToNotFoundUrls);
            _statistics.CanonicalPointsToRedirectUrlsCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.CanonicalPointsToRedirectUrls);
            // The rendered-DOM canonical hints are not inside the _isChromeCrawl check. They are
            // assigned on every call from whatever counts are stored.
            _statistics.CanonicalOnlyFoundInRenderedDomCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.CanonicalOnlyFoundInRenderedDom);
            _statistics.ResponseAndRenderedCanonicalDifferCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.ResponseAndRenderedCanonicalDiffer);
            _statistics.CanonicalizedNoindexNofollowUrlsCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.CanonicalizedNoindexNofollowUrls);
            _statistics.NoindexNofollowUrlsCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.NoindexNofollowUrls);
            _statistics.NofollowUrlsCoverage = this.Coverage(_statistics.InternalHtmlUrls, _statistics.NofollowUrls);
            // NonIndexableHtmlUrls is a hint count here, taken over all internal HTML URLs.
            // Elsewhere it is the population for the NotIndexable variants.
            _statistics.NonIndexableHtmlUrlsCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.NonIndexableHtmlUrls);
            // NoindexHtmlUrls is divided by InternalHtmlUrls, like NonIndexableHtmlUrls above it.
            // With 400 internal HTML URLs and 40 noindex pages, the share is 40 of 400.
            _statistics.NoindexHtmlUrlsCoverage =
                this.Coverage(_statistics.InternalHtmlUrls, _statistics.NoindexHtmlUrls);
            // Duplicate-content hints are measured only across indexable pages.
            _statistics.UrlsWithDuplicateContentCoverage = this.Coverage(
                _statistics.IndexableHtmlUrls, _statistics.UrlsWithDuplicateContent);
            // With 250 indexable pages and 30 counted for duplicate titles, the share is 30 of
            // 250. Non-indexable pages are outside the population.
            _statistics.UrlsWithDuplicateTitleCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.UrlsWithDuplicateTitle);
            _statistics.UrlsWithDuplicateH1Coverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.UrlsWithDuplicateH1);
            _statistics.UrlsWithDuplicateMetaDescriptionCoverage = this.Coverage(
                _statistics.IndexableHtmlUrls, _statistics.UrlsWithDuplicateMetaDescription);
            _statistics.UrlsWithDuplicateTitleAndMetaDescriptionCoverage = this.Coverage(
                _statistics.IndexableHtmlUrls, _statistics.UrlsWithDuplicateTitleAndMetaDescription);
            _statistics.DuplicateUrlsWithSamePathAndQueryStringInDifferentOrderCoverage = this.Coverage(
                _statistics.IndexableHtmlUrls, _statistics.DuplicateUrlsWithSamePathAndQueryStringInDifferentOrder);
            // NearDuplicate divides by indexable pages as the exact-duplicate hints do, so both
            // kinds sit on one scale.
            _statistics.NearDuplicateCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.NearDuplicate);

            // AMP-related hint coverages
            _statistics.AmpInvalidCoverage = this.Coverage(_statistics.AmpUrls, _statistics.AmpInvalid);
            // This hint looks for pages that lack an AMP version, so its population is indexable
            // HTML pages, not AMP URLs.
            _statistics.UrlsMissingAmpAlternativeCoverage =
                this.Coverage(_statistics.IndexableHtmlUrls, _statistics.UrlsMissingAmpAlternative);

            // This hint uses _urlsWithAmpHash as its population, a value kept on this class. The
            // other AMP hints use AmpUrls.
            _statistics.AmpUrlNotAmpHtmlCoverage = this.Coverage(_urlsWithAmpHash, _statistics.AmpUrlNotAmpHtml);
            // From here the AMP hints return to AmpUrls. With 40 AMP URLs and 2 in loops, the
            // share is 2 of 40.
            _statistics.AmpUrlLoopsCoverage = this.Coverage(_statistics.AmpUrls, _statistics.AmpUrlLoops);
            _statistics.SelfReferencingAmpUrlsCoverage =
                this.Coverage(_statistics.AmpUrls, _statistics.SelfReferencingAmpUrls);
            // Each AMP status hint divides by AmpUrls, so a count of AMP URLs that error, are not
            // found or are forbidden is a share of AMP URLs, not of all pages.
            _statistics.AmpUrlsNoindexCoverage = this.Coverage(_statistics.AmpUrls, _statistics.AmpUrlsNoindex);
            _statistics.AmpUrlsErrorCoverage = this.Coverage(_statistics.AmpUrls, _statistics.AmpUrlsError);
            _statistics.AmpUrlsNotFoundCoverage = this.Coverage(_statistics.AmpUrls, _statistics.AmpUrlsNotFound);
            _statistics.AmpUrlsForbiddenCoverage = this.Coverage(_statistics.AmpUrls, _statistics.AmpUrlsForbidden);
            _statistics.AmpUrlsDisallowedCoverage = this.Coverage(_statistics.AmpUrls, _statistics.AmpUrlsDisallowed);
            _statistics.AmpUrlsRedirectCoverage = this.Coverage(_statistics.AmpUrls, _statistics.AmpUrlsRedirect);
            _statistics.AmpUrlsCanonicalizedCoverage =
                this.Coverage(_statistics.AmpUrls, _statistics.AmpUrlsCanonicalized);
            _statistics.AmpUrlsMissingCanonicalCoverage =
                this.Coverage(_statistics.AmpUrls, _statistics.AmpUrlsMissingCanonical);
            _statistics.AmpUrlOnlyFoundInRenderedDomCoverage =
                this.Coverage(_statistics.AmpUrls, _statistics.AmpUrlOnlyFoundInRenderedDom);
            // The AmpCanonical hints also divide by AmpUrls, not by a separate count of canonical
            // targets.
            _statistics.AmpCanonicalUrlsDisallowedCoverage =
                this.Coverage(_statistics.AmpUrls, _statistics.AmpCanonicalUrlsDisallowed);
            _statistics.AmpCanonicalUrlsNoindexCoverage =
                this.Coverage(_statistics.AmpUrls, _statistics.AmpCanonicalUrlsNoindex);
            _statistics.AmpCanonicalUrlsErrorCoverage =
                this.Coverage(_statistics.AmpUrls, _statistics.AmpCanonicalUrlsError);
            _statistics.AmpCanonicalUrlsRedirectCoverage =
                this.Coverage(_statistics.AmpUrls, _statistics.AmpCanonicalUrlsRedirect);
            _statistics.AmpCanonicalUrlsCanonicalizedCoverage =
                this.Coverage(_statistics.AmpUrls, _statistics.AmpCanonicalUrlsCanonicalized);
            _statistics.AmpCanonicalUrlsNotIndexableCoverage =
                this.Coverage(_statistics.AmpUrls, _statistics.AmpCanonicalUrlsNotIndexable);
            _statistics.AmpCanonicalUrlsForbiddenCoverage =
                this.Coverage(_statistics.AmpUrls, _statistics.AmpCanonicalUrlsForbidden);
            _statistics.AmpCanonicalUrlsNotFoundCoverage =
                this.Coverage(_statistics.AmpUrls, _statistics.AmpCanonicalUrlsNotFound);
            // These security-header hints cover every successful internal URL. The hints in the
            // security block below cover only successful HTML pages.
            _statistics.MissingStrictTransportSecurityCoverage = this.Coverage(
                _statistics.InternalSuccessfulUrls, _statistics.MissingStrictTransportSecurity);
            // With 1,200 successful internal URLs and 300 counted for a missing referrer policy,
            // the share is 300 of 1,200. The HTML-only security hints below use a smaller
            // denominator.
            _statistics.MissingReferrerPolicyCoverage =
                this.Coverage(_statistics.InternalSuccessfulUrls, _statistics.MissingReferrerPolicy);
            _statistics.MissingXContentTypeOptionsCoverage = this.Coverage(
                _statistics.InternalSuccessfulUrls, _statistics.MissingXContentTypeOptions);

            // Security header related hints
            _statistics.LeaksServerInformationCoverage = this.Coverage(
                _statistics.InternalSuccessfulHtmlUrls, _statistics.LeaksServerInformation);
            // Each security hint from here is a single page share, and none has an Indexable
            // split.
            _statistics.MissingXFrameOptionsCoverage = this.Coverage(
                _statistics.InternalSuccessfulHtmlUrls, _statistics.MissingXFrameOptions);
            _statistics.MissingXssProtectionCoverage = this.Coverage(
                _statistics.InternalSuccessfulHtmlUrls, _statistics.MissingXssProtection);
            _statistics.MissingContentSecurityPolicyCoverage = this.Coverage(
                _statistics.InternalSuccessfulHtmlUrls, _statistics.MissingContentSecurityPolicy);
            _statistics.HasProtocolRelativeResourcesCoverage = this.Coverage(
                _statistics.InternalSuccessfulHtmlUrls, _statistics.HasProtocolRelativeResources);
            _statistics.ContainsPasswordFieldOnHttpCoverage = this.Coverage(
                _statistics.InternalSuccessfulHtmlUrls, _statistics.ContainsPasswordFieldOnHttp);
            _statistics.LoadsUnsecureResourcesCoverage = this.Coverage(
                _statistics.InternalSuccessfulHtmlUrls, _statistics.LoadsUnsecureResources);
            _statistics.ContainsFormHttpsToHttpCoverage = this.Coverage(
                _statistics.InternalSuccessfulHtmlUrls, _statistics.ContainsFormHttpsToHttp);
            _statistics.HasVulnerableLinksCoverage = this.Coverage(
                _statistics.InternalSuccessfulHtmlUrls, _statistics.HasVulnerableLinks);
            // Scripts and stylesheets without integrity are separate counts, each with its own
            // coverage over the same pages.
            _statistics.HasCdnScriptsWithoutIntegrityCoverage = this.Coverage(
                _statistics.InternalSuccessfulHtmlUrls, _statistics.HasCdnScriptsWithoutIntegrity);
            _statistics.HasCdnStylesheetsWithoutIntegrityCoverage = this.Coverage(
                _statistics.InternalSuccessfulHtmlUrls, _statistics.HasCdnStylesheetsWithoutIntegrity);

            // Sitemap and XML-related coverages
            _statistics.UrlsInMultipleSitemapsCoverage =
                this.Coverage(_statistics.SitemapUrls, _statistics.UrlsInMultipleSitemaps);
            // Sitemap hints divide by the URLs listed in sitemaps, so the shares describe sitemap
            // entries, not crawled pages.
            _statistics.NotFoundSitemapUrlsCoverage =
                this.Coverage(_statistics.SitemapUrls, _statistics.NotFoundSitemapUrls);
            // With 500 sitemap URLs and 15 not found, the share is 15 of 500.
            _statistics.ErrorSitemapUrlsCoverage =
                this.Coverage(_statistics.SitemapUrls, _statistics.ErrorSitemapUrls);
            _statistics.ForbiddenSitemapUrlsCoverage =
                this.Coverage(_statistics.SitemapUrls, _statistics.ForbiddenSitemapUrls);
            _statistics.TimeoutSitemapUrlsCoverage =
                this.Coverage(_statistics.SitemapUrls, _statistics.TimeoutSitemapUrls);
            _statistics.DisallowedSitemapUrlsCoverage =
                this.Coverage(_statistics.SitemapUrls, _statistics.DisallowedSitemapUrls);
            _statistics.RedirectedSitemapUrlsCoverage =
                this.Coverage(_statistics.SitemapUrls, _statistics.RedirectedSitemapUrls);
            _statistics.CanonicalizedSitemapUrlsCoverage =
                this.Coverage(_statistics.SitemapUrls, _statistics.CanonicalizedSitemapUrls);
            _statistics.NoindexedSitemapUrlsCoverage =
                this.Coverage(_statistics.SitemapUrls, _statistics.NoindexedSitemapUrls);
            // IndexableSitemapUrls and NonIndexableSitemapUrls are both divided by SitemapUrls.
            // Nothing here forces their counts to add up to it.
            _statistics.IndexableSitemapUrlsCoverage =
                this.Coverage(_statistics.SitemapUrls, _statistics.IndexableSitemapUrls);
            _statistics.NonIndexableSitemapUrlsCoverage =
                this.Coverage(_statistics.SitemapUrls, _statistics.NonIndexableSitemapUrls);

            // Accessibility related hints
            _statistics.AccessibilityAccessKeysCoverage = this.Coverage(
                _statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityAccessKeys);
            // Accessibility hints are not gated by any crawl setting here. Each counts affected
            // pages out of all successful internal HTML pages.
            _statistics.AccessibilityAriaAllowedAttrCoverage = this.Coverage(
                _statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityAriaAllowedAttr);
            // AccessibilityAriaAllowedAttr divides by successful pages, so 6 counted pages out of
            // 120 give 6 of 120.
            _statistics.AccessibilityAriaHiddenBodyCoverage = this.Coverage(
                _statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityAriaHiddenBody);
            _statistics.AccessibilityAriaRequiredAttrCoverage = this.Coverage(
                _statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityAriaRequiredAttr);
            _statistics.AccessibilityAriaRequiredChildrenCoverage = this.Coverage(
                _statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityAriaRequiredChildren);
            _statistics.AccessibilityAriaRequiredParentCoverage = this.Coverage(
                _statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityAriaRequiredParent);
            _statistics.AccessibilityAriaRolesCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityAriaRoles);
            _statistics.AccessibilityAriaValidAttrValueCoverage = this.Coverage(
                _statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityAriaValidAttrValue);
            _statistics.AccessibilityAriaValidAttrCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityAriaValidAttr);
            _statistics.AccessibilityAudioCaptionCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityAudioCaption);
            _statistics.AccessibilityButtonNameCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityButtonName);
            _statistics.AccessibilityBypassCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityBypass);
            // AccessibilityColorContrast is divided by the page count, so its result reads as a
            // share of pages. With 120 pages and 18 counted, it is 18 of 120.
            _statistics.AccessibilityColorContrastCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityColorContrast);
            _statistics.AccessibilityDefinitionListCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityDefinitionList);
            _statistics.AccessibilityDlitemCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityDlitem);
            _statistics.AccessibilityDocumentTitleCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityDocumentTitle);
            _statistics.AccessibilityDuplicateIdCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityDuplicateId);
            _statistics.AccessibilityHtmlHasLangCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityHtmlHasLang);
            _statistics.AccessibilityHtmlLangValidCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityHtmlLangValid);
            // AccessibilityImageAlt has its own count. It is separate from the element-level
            // ImagesMissingAltText and the page-level UrlsWithImagesWithoutAltText computed
            // earlier.
            _statistics.AccessibilityImageAltCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityImageAlt);
            _statistics.AccessibilityInputImageAltCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityInputImageAlt);
            _statistics.AccessibilityLabelCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityLabel);
            _statistics.AccessibilityLayoutTableCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityLayoutTable);
            _statistics.AccessibilityLinkNameCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityLinkName);
            _statistics.AccessibilityListCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityList);
            _statistics.AccessibilityListItemCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityListItem);
            _statistics.AccessibilityMarqueeCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityMarquee);
            // AccessibilityMetaRefresh reads its own count and is not tied to
            // MetaRefreshRedirectUrls, which divides by InternalUrls.
            _statistics.AccessibilityMetaRefreshCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityMetaRefresh);
            _statistics.AccessibilityMetaViewportCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityMetaViewport);
            _statistics.AccessibilityObjectAltCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityObjectAlt);
            _statistics.AccessibilityTabindexCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityTabindex);
            _statistics.AccessibilityTableFakeCaptionCoverage = this.Coverage(
                _statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityTableFakeCaption);
            _statistics.AccessibilitySkipLinkCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilitySkipLink);
            _statistics.AccessibilityTdHasHeaderCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityTdHasHeader);
            _statistics.AccessibilityTdHeadersAttrCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityTdHeadersAttr);
            _statistics.AccessibilityThHasDataCellsCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityThHasDataCells);
            _statistics.AccessibilityValidLangCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityValidLang);
            _statistics.AccessibilityVideoCaptionCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityVideoCaption);
            // The video description hint is the last assignment. The method's only effect is these
            // writes to _statistics, and it returns nothing.
            _statistics.AccessibilityVideoDescriptionCoverage =
                this.Coverage(_statistics.InternalSuccessfulHtmlUrls, _statistics.AccessibilityVideoDescription);
        }
    }
}
