/*
 * Computes the coverage figures for one audit and writes each one back onto the same
 * HintStatistics object. Every figure pairs an issue count with the population it is measured
 * against, and the population changes from section to section: internal URLs, successful internal
 * HTML pages, all internal HTML pages, the indexable and non-indexable subsets, resource counts by
 * type, external, AMP, sitemap or possible hreflang URLs. Besides the stored counts, the method
 * reads the crawl settings, a browser-crawl flag and three counters held in fields of this class.
 * Three guarded blocks are skipped when their setting or flag is off, and the properties they
 * would set are left as they were.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Dalrotix.Common;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;

namespace Dalrotix.Core.Hints.Queries
{
    internal partial class HintStatisticsQuery4: AuditLoggerBase, IDatabaseQuery<HintStatistics>
    {
        /// <summary>
        /// Fills in every coverage figure on the given statistics from counts already stored on it,
        /// so all numerator and denominator counts must be populated before this runs. Each figure
        /// pairs one issue count with the population it is measured against. For example, 12 pages
        /// out of 400 successful internal HTML pages gives a share of 12 in 400.
        /// </summary>
        private void BuildCoverages(HintStatistics hintStatistics)
        {
            // The disallowed share is measured against all internal URLs, not only HTML pages.
            hintStatistics.InternalDisallowedUrlsCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalDisallowedUrls);
            // The head noscript checks begin a run in which the unsplit figure and both the
            // Indexable and NotIndexable figures are all paired with InternalSuccessfulHtmlUrls.
            // For example, with 400 successful internal HTML pages, 300 of them indexable, a count
            // of 30 non-indexable pages gives 30 in 400 here, not 30 in 100. Each figure's first
            // argument is the population and its second is the issue count.
            hintStatistics.HeadElementContainsNoScriptCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HeadElementContainsNoScript);
            // The indexable split of the noscript count is paired with InternalSuccessfulHtmlUrls,
            // not with IndexableHtmlUrls. Its value therefore cannot be compared directly with the
            // Indexable figures from the Base group onward, which use the indexable subset.
            hintStatistics.HeadElementContainsNoScriptIndexableCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HeadElementContainsNoScriptIndexable);
            hintStatistics.HeadElementContainsNoScriptNotIndexableCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HeadElementContainsNoScriptNotIndexable);
            // The WithImage counts are stored apart from the plain noscript counts. Each is given
            // its own pairing with the same population, and nothing in this method adds one to the
            // other or checks that one is a subset of the other.
            hintStatistics.HeadElementContainsNoScriptWithImageCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HeadElementContainsNoScriptWithImage);
            hintStatistics.HeadElementContainsNoScriptWithImageIndexableCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HeadElementContainsNoScriptWithImageIndexable);
            hintStatistics.HeadElementContainsNoScriptWithImageNotIndexableCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HeadElementContainsNoScriptWithImageNotIndexable);
            // Invalid head elements follow the same rule as the noscript figures just above. All
            // three variants divide by successful internal HTML pages, whatever the page's
            // indexability.
            hintStatistics.ContainsInvalidHeadElementsCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.ContainsInvalidHeadElements);
            hintStatistics.ContainsInvalidHeadElementsIndexableCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.ContainsInvalidHeadElementsIndexable);
            hintStatistics.ContainsInvalidHeadElementsNotIndexableCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.ContainsInvalidHeadElementsNotIndexable);
            // The unsplit no-content figure uses all successful internal HTML pages. The two split
            // figures just below switch to the subset populations, so the three values are
            // measured against different totals.
            hintStatistics.NoContentUrlsCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.NoContentUrls);
            // The Indexable and NotIndexable variants in this area use the matching subset as
            // their denominator. The unsplit figure uses all successful internal HTML pages.
            hintStatistics.NoContentUrlsNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.NoContentUrlsNotIndexable);
            // No line in this method reads a Coverage property that another line writes. Putting
            // NotIndexable before Indexable here therefore does not feed one figure into another,
            // and reordering assignments within a group has no effect on any value.
            hintStatistics.NoContentUrlsIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.NoContentUrlsIndexable);
            // From here on, most issue groups use three populations. The unsplit figure uses
            // InternalSuccessfulHtmlUrls, Indexable uses IndexableHtmlUrls and NotIndexable uses
            // NonIndexableHtmlUrls. With 400 successful pages split 300 and 100, counts of 12
            // indexable and 5 non-indexable malformed base elements give 12 in 300 and 5 in 100.
            // The unsplit count of 17 then gives 17 in 400.
            hintStatistics.BaseUrlMalformedOrEmptyCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.BaseUrlMalformedOrEmpty);
            hintStatistics.BaseUrlMalformedOrEmptyIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.BaseUrlMalformedOrEmptyIndexable);
            hintStatistics.BaseUrlMalformedOrEmptyNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.BaseUrlMalformedOrEmptyNotIndexable);
            // Duplicate base elements follow the three-population pattern. The unsplit count is a
            // stored value of its own and is not recomputed here from the two split counts.
            hintStatistics.BaseFoundMoreThanOnceCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.BaseFoundMoreThanOnce);
            hintStatistics.BaseFoundMoreThanOnceIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.BaseFoundMoreThanOnceIndexable);
            hintStatistics.BaseFoundMoreThanOnceNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.BaseFoundMoreThanOnceNotIndexable);
            // The AndDiffers count is a separate stored count. No check here requires it to be at
            // most BaseFoundMoreThanOnce, and both are paired with the same populations.
            hintStatistics.BaseFoundMoreThanOnceAndDiffersCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.BaseFoundMoreThanOnceAndDiffers);
            hintStatistics.BaseFoundMoreThanOnceAndDiffersIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.BaseFoundMoreThanOnceAndDiffersIndexable);
            hintStatistics.BaseFoundMoreThanOnceAndDiffersNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.BaseFoundMoreThanOnceAndDiffersNotIndexable);
            // The H1 length figures use the three-population pattern. Too long and too short are
            // paired separately, so a page counted in both counts adds to two figures.
            hintStatistics.Header1TooLongCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.Header1TooLong);
            hintStatistics.Header1TooLongIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.Header1TooLongIndexable);
            hintStatistics.Header1TooLongNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.Header1TooLongNotIndexable);
            // Too-short H1 figures use the same three populations as the too-long ones just above.
            hintStatistics.Header1TooShortCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.Header1TooShort);
            hintStatistics.Header1TooShortIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.Header1TooShortIndexable);
            hintStatistics.Header1TooShortNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.Header1TooShortNotIndexable);
            // The title length, presence and duplication groups all keep the pattern of successful
            // pages, indexable pages and non-indexable pages.
            hintStatistics.TitleTooLongCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.TitleTooLong);
            hintStatistics.TitleTooLongIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.TitleTooLongIndexable);
            hintStatistics.TitleTooLongNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.TitleTooLongNotIndexable);
            // The too-short title figures are paired the same way as the too-long ones. The
            // numerator and denominator for each variant come from properties with matching
            // suffixes.
            hintStatistics.TitleTooShortCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.TitleTooShort);
            hintStatistics.TitleTooShortIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.TitleTooShortIndexable);
            hintStatistics.TitleTooShortNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.TitleTooShortNotIndexable);
            // Missing and empty titles are two separate counts, each with its own three figures. A
            // page with an empty title element is counted under whichever count the upstream logic
            // placed it in; this method only pairs the values it is given.
            hintStatistics.TitleMissingCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.TitleMissing);
            hintStatistics.TitleMissingIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.TitleMissingIndexable);
            hintStatistics.TitleMissingNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.TitleMissingNotIndexable);
            // The empty-title figures repeat the three-population pairing used for missing titles.
            hintStatistics.TitleEmptyCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.TitleEmpty);
            hintStatistics.TitleEmptyIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.TitleEmptyIndexable);
            hintStatistics.TitleEmptyNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.TitleEmptyNotIndexable);
            // The numerator for this group is the count of pages whose title and meta description
            // are duplicated. The split variants use the matching indexable or non-indexable
            // subset as the population.
            hintStatistics.TitleMetaDescriptionDuplicatedCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.TitleMetaDescriptionDuplicated);
            hintStatistics.TitleMetaDescriptionDuplicatedIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.TitleMetaDescriptionDuplicatedIndexable);
            hintStatistics.TitleMetaDescriptionDuplicatedNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.TitleMetaDescriptionDuplicatedNotIndexable);
            // Multiple title elements use the three-population pattern.
            hintStatistics.TitleFoundMoreThanOnceCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.TitleFoundMoreThanOnce);
            hintStatistics.TitleFoundMoreThanOnceIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.TitleFoundMoreThanOnceIndexable);
            hintStatistics.TitleFoundMoreThanOnceNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.TitleFoundMoreThanOnceNotIndexable);
            // The H1 presence and duplication groups use the same three populations as the title
            // groups.
            hintStatistics.Header1MissingCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.Header1Missing);
            hintStatistics.Header1MissingIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.Header1MissingIndexable);
            hintStatistics.Header1MissingNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.Header1MissingNotIndexable);
            // Empty H1 figures are stored apart from missing H1 figures.
            hintStatistics.Header1EmptyCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.Header1Empty);
            hintStatistics.Header1EmptyIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.Header1EmptyIndexable);
            hintStatistics.Header1EmptyNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.Header1EmptyNotIndexable);
            // Pages with more than one H1 are measured against successful pages, and their splits
            // against the matching subsets.
            hintStatistics.Header1FoundMoreThanOnceCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.Header1FoundMoreThanOnce);
            hintStatistics.Header1FoundMoreThanOnceIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.Header1FoundMoreThanOnceIndexable);
            hintStatistics.Header1FoundMoreThanOnceNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.Header1FoundMoreThanOnceNotIndexable);
            // The meta description checks, from duplication through length, each produce three
            // figures using the same populations as the title groups.
            hintStatistics.MetaDescriptionFoundMoreThanOnceCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.MetaDescriptionFoundMoreThanOnce);
            hintStatistics.MetaDescriptionFoundMoreThanOnceIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.MetaDescriptionFoundMoreThanOnceIndexable);
            hintStatistics.MetaDescriptionFoundMoreThanOnceNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.MetaDescriptionFoundMoreThanOnceNotIndexable);
            // Missing meta description figures follow the three-population pattern.
            hintStatistics.MetaDescriptionMissingCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.MetaDescriptionMissing);
            hintStatistics.MetaDescriptionMissingIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.MetaDescriptionMissingIndexable);
            hintStatistics.MetaDescriptionMissingNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.MetaDescriptionMissingNotIndexable);
            // Empty meta description is a separate count from missing meta description.
            hintStatistics.MetaDescriptionEmptyCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.MetaDescriptionEmpty);
            hintStatistics.MetaDescriptionEmptyIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.MetaDescriptionEmptyIndexable);
            hintStatistics.MetaDescriptionEmptyNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.MetaDescriptionEmptyNotIndexable);
            // The meta description length checks are paired like the title length checks. For
            // example, 60 too-long descriptions among 400 successful pages give 60 in 400.
            hintStatistics.MetaDescriptionTooLongCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.MetaDescriptionTooLong);
            hintStatistics.MetaDescriptionTooLongIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.MetaDescriptionTooLongIndexable);
            hintStatistics.MetaDescriptionTooLongNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.MetaDescriptionTooLongNotIndexable);
            // The too-short meta description figures close the meta description section.
            hintStatistics.MetaDescriptionTooShortCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.MetaDescriptionTooShort);
            hintStatistics.MetaDescriptionTooShortIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.MetaDescriptionTooShortIndexable);
            hintStatistics.MetaDescriptionTooShortNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.MetaDescriptionTooShortNotIndexable);
            // This share counts image elements against all image elements, not pages. The next
            // three lines count pages that contain such images.
            hintStatistics.ImagesMissingAltTextCoverage = this.Coverage(hintStatistics.TotalImagesElements, hintStatistics.ImagesMissingAltText);
            // Unlike the element-level figure just above, these three count pages. A page with ten
            // images lacking alt text adds ten to ImagesMissingAltText but only one page here.
            // That is the usual reading of the two counts, and this method only relies on them
            // being stored separately.
            hintStatistics.UrlsWithImagesWithoutAltTextCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UrlsWithImagesWithoutAltText);
            hintStatistics.UrlsWithImagesWithoutAltTextIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.UrlsWithImagesWithoutAltTextIndexable);
            hintStatistics.UrlsWithImagesWithoutAltTextNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.UrlsWithImagesWithoutAltTextNotIndexable);
            // The GET-method form figures follow the three-population pattern.
            hintStatistics.ContainsFormWithGetMethodCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.ContainsFormWithGetMethod);
            hintStatistics.ContainsFormWithGetMethodIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.ContainsFormWithGetMethodIndexable);
            hintStatistics.ContainsFormWithGetMethodNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.ContainsFormWithGetMethodNotIndexable);
            // The duplicate-tracking-code checks are measured per page with the usual three
            // populations.
            hintStatistics.HasMoreThanOneGoogleAnalyticsCodeCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HasMoreThanOneGoogleAnalyticsCode);
            hintStatistics.HasMoreThanOneGoogleAnalyticsCodeIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.HasMoreThanOneGoogleAnalyticsCodeIndexable);
            hintStatistics.HasMoreThanOneGoogleAnalyticsCodeNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.HasMoreThanOneGoogleAnalyticsCodeNotIndexable);
            // The duplicate tag manager figures mirror the analytics figures just above.
            hintStatistics.HasMoreThanOneGoogleTagManagerCodeCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HasMoreThanOneGoogleTagManagerCode);
            hintStatistics.HasMoreThanOneGoogleTagManagerCodeIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.HasMoreThanOneGoogleTagManagerCodeIndexable);
            hintStatistics.HasMoreThanOneGoogleTagManagerCodeNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.HasMoreThanOneGoogleTagManagerCodeNotIndexable);
            // The not-found tracking-code figures use the same populations as the duplicate ones.
            // Each variant is paired independently.
            hintStatistics.NoGoogleAnalyticsCodeFoundCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.NoGoogleAnalyticsCodeFound);
            hintStatistics.NoGoogleAnalyticsCodeFoundIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.NoGoogleAnalyticsCodeFoundIndexable);
            hintStatistics.NoGoogleAnalyticsCodeFoundNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.NoGoogleAnalyticsCodeFoundNotIndexable);
            // The last page-level group before the guarded blocks is still measured against
            // successful pages and the two subsets.
            hintStatistics.NoGoogleTagManagerCodeFoundCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.NoGoogleTagManagerCodeFound);
            hintStatistics.NoGoogleTagManagerCodeFoundIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.NoGoogleTagManagerCodeFoundIndexable);
            hintStatistics.NoGoogleTagManagerCodeFoundNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.NoGoogleTagManagerCodeFoundNotIndexable);
            // The shares in this block are only computed when the international analysis setting
            // is on. With the setting off, these properties keep whatever value they already had.
            if (this._websiteAuditCrawl.Settings.DoInternationalAnalysis)
            {
                // Every share in this block uses PossibleHreflangUrls as its denominator.
                hintStatistics.HreflangUrlMissingCanonicalCoverage = this.Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.HreflangUrlMissingCanonical);
                // Every figure in this block uses PossibleHreflangUrls as the population, even
                // where the count names a different group, such as URLs with x-default or with
                // HTML lang problems.
                hintStatistics.MixedXDefaultAndHreflangCoverage = this.Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.MixedXDefaultAndHreflang);
                hintStatistics.HasDisallowedOutgoingHreflangCoverage = this.Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.HasDisallowedOutgoingHreflang);
                hintStatistics.HasCanonicalOutgoingHreflangCoverage = this.Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.HasCanonicalOutgoingHreflang);
                hintStatistics.HasNoindexedOutgoingHreflangCoverage = this.Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.HasNoindexedOutgoingHreflang);
                // The HTML lang checks here are measured against possible hreflang URLs. The
                // accessibility lang figures near the end of the method use successful internal
                // HTML pages instead, so the two can differ for the same site.
                hintStatistics.UrlsMissingHtmlLangCoverage = this.Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.UrlsMissingHtmlLang);
                hintStatistics.UrlsWithInvalidHtmlLangCoverage = this.Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.UrlsWithInvalidHtmlLang);
                hintStatistics.UrlsMissingHreflangAnnotationsCoverage = this.Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.UrlsMissingHreflangAnnotations);
                hintStatistics.MissingSelfReferenceHreflangAnnotationsCoverage = this.Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.MissingSelfReferenceHreflangAnnotations);
                // The broken and redirect outgoing figures count URLs, not annotations, as far as
                // the names show. Each is paired with PossibleHreflangUrls.
                hintStatistics.OutgoingBrokenHreflangUrlsCoverage = this.Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.OutgoingBrokenHreflangUrls);
                hintStatistics.OutgoingRedirectHreflangUrlsCoverage = this.Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.OutgoingRedirectHreflangUrls);
                hintStatistics.UrlsWithRelativeHreflangUrlsCoverage = this.Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.UrlsWithRelativeHreflangUrls);
                // The incoming and outgoing duplicate-annotation counts are stored separately and
                // paired separately.
                hintStatistics.UrlsWithDuplicateIncomingHreflangAnnotationsCoverage = this.Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.UrlsWithDuplicateIncomingHreflangAnnotations);
                hintStatistics.UrlsWithDuplicateOutgoingHreflangAnnotationsCoverage = this.Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.UrlsWithDuplicateOutgoingHreflangAnnotations);
                hintStatistics.ContainsDuplicateOutgoingHreflangUrlsCoverage = this.Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.ContainsDuplicateOutgoingHreflangUrls);
                // The invalid incoming and invalid outgoing counts are separate figures with the
                // same population.
                hintStatistics.InvalidIncomingHreflangAnnotationsCoverage = this.Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.InvalidIncomingHreflangAnnotations);
                hintStatistics.InvalidOutgoingHreflangAnnotationsCoverage = this.Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.InvalidOutgoingHreflangAnnotations);
                hintStatistics.MissingReciprocalHreflangAnnotationsCoverage = this.Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.MissingReciprocalHreflangAnnotations);
                // The canonicalized, noindexed and disallowed counts with annotations all share
                // the hreflang population. If PossibleHreflangUrls is 50 and 4 canonicalized URLs
                // carry annotations, the pair is 4 in 50.
                hintStatistics.CanonicalizedUrlsWithHreflangAnnotationsCoverage = this.Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.CanonicalizedUrlsWithHreflangAnnotations);
                hintStatistics.NoindexedUrlsWithHreflangAnnotationsCoverage = this.Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.NoindexedUrlsWithHreflangAnnotations);
                hintStatistics.DisallowedUrlsWithHreflangAnnotationsCoverage = this.Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.DisallowedUrlsWithHreflangAnnotations);
                // The language mismatch and missing HTML language counts are separate figures.
                hintStatistics.UrlsWithHreflangHtmlLanguageMismatchsCoverage = this.Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.UrlsWithHreflangHtmlLanguageMismatchs);
                hintStatistics.UrlsWithHreflangMissingHtmlLanguageCoverage = this.Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.UrlsWithHreflangMissingHtmlLanguage);
                hintStatistics.UrlsWithMultipleHreflangTypesCoverage = this.Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.UrlsWithMultipleHreflangTypes);
                hintStatistics.UrlHasMultipleSelfReferencesHreflangAnnotationsCoverage = this.Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.UrlHasMultipleSelfReferencesHreflangAnnotations);
                // The HTTP header and XML sitemap annotation counts are informational figures with
                // the same population as the error counts.
                hintStatistics.UrlsWithHttpHeaderHreflangAnnotationsCoverage = this.Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.UrlsWithHttpHeaderHreflangAnnotations);
                hintStatistics.UrlsWithHttpXmlSitemapHreflangAnnotationsCoverage = this.Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.UrlsWithHttpXmlSitemapHreflangAnnotations);
                hintStatistics.UrlsContainingUnsupportedHreflangTagsCoverage = this.Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.UrlsContainingUnsupportedHreflangTags);
                hintStatistics.UrlsXDefaultHreflangAnnotationsCoverage = this.Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.UrlsXDefaultHreflangAnnotations);
                // This pairs the URLs that carry any annotation with the possible hreflang
                // population. For example, 35 annotated URLs out of 50 possible give 35 in 50.
                hintStatistics.UrlsWithHreflangAnnotationsCoverage = this.Coverage(hintStatistics.PossibleHreflangUrls, hintStatistics.UrlsWithHreflangAnnotations);
            }

            // The shares in this block are only computed when the front-end setting is on. With it
            // off, these properties keep their earlier values.
            if (this._websiteAuditCrawl.Settings.DoFrontend)
            {
                // Chrome only
                if (this._isChromeCrawl)
                {
                    // These shares also require a browser-rendered crawl, so they are only
                    // computed when both the front-end setting and the crawl flag are true.
                    hintStatistics.TooManyRequestsPerDomainCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.TooManyRequestsPerDomain);
                    // The webfont figures are per page. A page with too many fonts and overweight
                    // fonts adds to both counts.
                    hintStatistics.OverWeightedWebfontsCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.OverWeightedWebfonts);
                    hintStatistics.TooManyWebfontsCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.TooManyWebfonts);
                    hintStatistics.TotalCombinedFontSizeTooBigCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.TotalCombinedFontSizeTooBig);
                    // The markup-quality counts in this group are paired with successful internal
                    // HTML pages, like the rest of the rendered-crawl group.
                    hintStatistics.UppercaseTagNameCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UppercaseTagName);
                    hintStatistics.DuplicateAttributeCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.DuplicateAttribute);
                    hintStatistics.UppercaseAttributeCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UppercaseAttribute);
                    hintStatistics.AttributeHasUnsafeCharacterCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AttributeHasUnsafeCharacter);
                    hintStatistics.AttributeHasDoubleQuotesCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AttributeHasDoubleQuotes);
                    hintStatistics.TagPairMissingCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.TagPairMissing);
                    hintStatistics.DuplicateHtmlIdsCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.DuplicateHtmlIds);
                    hintStatistics.SpecialCharacterNotEscapedCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.SpecialCharacterNotEscaped);
                    // HtmlValid and HtmlNotValid are two independent stored counts, each paired
                    // with the same population. Nothing here checks that they add up to
                    // InternalSuccessfulHtmlUrls.
                    hintStatistics.HtmlValidCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HtmlValid);
                    hintStatistics.HtmlNotValidCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HtmlNotValid);
                    // The JavaScript error and console message counts are read only on a rendered
                    // crawl. With the flag off, their Coverage properties keep their prior values.
                    hintStatistics.HasJavaScriptErrorsCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HasJavaScriptErrors);
                    hintStatistics.HasConsoleMessagesCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HasConsoleMessages);
                    hintStatistics.FontSizeTooSmallCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.FontSizeTooSmall);
                    // The three DOM size checks count pages over each limit separately, so one
                    // page can add to width, depth and total nodes at once.
                    hintStatistics.DomExceedsMaximumNodeWidthCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.DomExceedsMaximumNodeWidth);
                    hintStatistics.DomExceedsMaximumNodeDepthCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.DomExceedsMaximumNodeDepth);
                    hintStatistics.DomExceedsMaximumTotalNodesCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.DomExceedsMaximumTotalNodes);
                    // The image placement and scaling figures are per page, not per image.
                    hintStatistics.UrlsWithHiddenImagesCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UrlsWithHiddenImages);
                    hintStatistics.UrlsWithOffScreenImagesCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UrlsWithOffScreenImages);
                    hintStatistics.UrlsWithScaledImagesCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UrlsWithScaledImages);
                    // Tap targets and content scaling are the last figures that need a rendered
                    // crawl.
                    hintStatistics.TapTargetsTooSmallCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.TapTargetsTooSmall);
                    hintStatistics.ContentDoesNotScaleToDeviceCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.ContentDoesNotScaleToDevice);
                }

                // From here to the end of the block, shares need the front-end setting but not a
                // browser-rendered crawl.
                hintStatistics.HtmlResponseDoesNotContainContentCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HtmlResponseDoesNotContainContent);
                // HTML size and server response time are measured against successful pages, as
                // every figure in the rest of this front-end block is.
                hintStatistics.HtmlSizeTooBigCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HtmlSizeTooBig);
                hintStatistics.SlowServerResponseTimeCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.SlowServerResponseTime);

                // The viewport property checks each pair one count with the same population. A
                // page with several viewport problems adds to several figures.
                hintStatistics.HasViewportMinimumScaleSetCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HasViewportMinimumScaleSet);
                hintStatistics.HasViewportMaximumScaleSetCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HasViewportMaximumScaleSet);
                hintStatistics.HasViewportUserScalableSetCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HasViewportUserScalableSet);
                hintStatistics.HasViewportInitialScaleSetCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HasViewportInitialScaleSet);
                hintStatistics.HasViewportInitialScaleMissingCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HasViewportInitialScaleMissing);
                hintStatistics.HasViewportWidthErrorSetCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HasViewportWidthErrorSet);
                hintStatistics.HasViewportWidthMissingCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HasViewportWidthMissing);
                hintStatistics.MultipleViewportsCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.MultipleViewports);
                hintStatistics.MissingViewportCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.MissingViewport);
                // Image maps, single points of failure and empty src or href attributes are
                // per-page counts on the same population.
                hintStatistics.RendersImageMapsCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.RendersImageMaps);
                hintStatistics.SinglePointOfFailuresCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.SinglePointOfFailures);
                hintStatistics.ContainsEmptySrcOrHrefAttributesCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.ContainsEmptySrcOrHrefAttributes);
                // The missing noscript figure stands apart from the head noscript figures near the
                // top, which are computed whatever the front-end setting is.
                hintStatistics.MissingNoscriptCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.MissingNoscript);
                hintStatistics.MobilePageByteSizeTooBigCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.MobilePageByteSizeTooBig);
                // The script and stylesheet ordering counts are paired with successful pages.
                hintStatistics.TooManySynchronousJavascriptRequestsCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.TooManySynchronousJavascriptRequests);
                hintStatistics.LoadsCriticalCssInHeadFirstCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.LoadsCriticalCssInHeadFirst);
                hintStatistics.LoadsCriticalCssInHeadCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.LoadsCriticalCssInHead);
                hintStatistics.StyleSheetsLoadedBeforeJavascriptCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.StyleSheetsLoadedBeforeJavascript);

                // The three document compatibility figures come from separate counts with a shared
                // population.
                hintStatistics.DocumentCompatibilityModeNotSetCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.DocumentCompatibilityModeNotSet);
                hintStatistics.DocumentCompatibilityModeMetaPositionInvalidCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.DocumentCompatibilityModeMetaPositionInvalid);
                hintStatistics.DocumentCompatibilityModeInHeadAndHeadersDifferCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.DocumentCompatibilityModeInHeadAndHeadersDiffer);

                // The character set checks each count pages. A page whose charset is missing from
                // both the head and the headers may count under more than one of these, depending
                // on how the counts were built.
                hintStatistics.CharSetIsNotSpecifiedInHeadOrHeadersCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.CharSetIsNotSpecifiedInHeadOrHeaders);
                hintStatistics.CharSetMetaIsNotFirstElementInHeadCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.CharSetMetaIsNotFirstElementInHead);
                hintStatistics.CharSetIsNotUtf8Coverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.CharSetIsNotUtf8);
                hintStatistics.CharacterSetMissingFromHeadersCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.CharacterSetMissingFromHeaders);
                
                // The identical and duplicate resource figures count pages that load such
                // resources, so they use page populations and not ResourceUrls.
                hintStatistics.IdenticalCssResourcesCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.IdenticalCssResources);
                hintStatistics.IdenticalJsResourcesCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.IdenticalJsResources);
                hintStatistics.DuplicateCssResourcesCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.DuplicateCssResources);
                hintStatistics.DuplicateJsResourcesCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.DuplicateJsResources);

                // The combined size checks are also page-level, unlike ImageSizeTooBig below,
                // which is measured against image resources.
                hintStatistics.TotalCombinedCssSizeTooBigCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.TotalCombinedCssSizeTooBig);
                hintStatistics.TotalCombinedJsSizeTooBigCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.TotalCombinedJsSizeTooBig);
                hintStatistics.TotalCombinedImageSizeTooBigCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.TotalCombinedImageSizeTooBig);
            }

            // From here on, resource issues are measured against resource counts. CSS, JavaScript
            // and image issues each use the resource count of their own type.
            hintStatistics.StaticContentResourcesCacheControlPrivateHeadersCoverage = this.Coverage(hintStatistics.ResourceUrls, hintStatistics.StaticContentResourcesCacheControlPrivateHeaders);
            // Page resource redirects are measured against all resource URLs. For example, 15
            // redirects among 800 resources give 15 in 800.
            hintStatistics.PageResourceRedirectsCoverage = this.Coverage(hintStatistics.ResourceUrls, hintStatistics.PageResourceRedirects);
            // The minification figures use type-specific populations: JavaScript issues against
            // JavaScript resources, CSS issues against CSS resources.
            hintStatistics.JsNotMinifiedCoverage = this.Coverage(hintStatistics.ResourceJavaScriptUrls, hintStatistics.JsNotMinified);
            hintStatistics.CssNotMinifiedCoverage = this.Coverage(hintStatistics.ResourceCssUrls, hintStatistics.CssNotMinified);
            // The print stylesheet count is measured against CSS resources. That ties it to
            // ResourceCssUrls, not to the pages that reference the stylesheets.
            hintStatistics.PrintStyleSheetsCoverage = this.Coverage(hintStatistics.ResourceCssUrls, hintStatistics.PrintStyleSheets);
            // The image size and optimisation counts use the image resource population.
            hintStatistics.ImageSizeTooBigCoverage = this.Coverage(hintStatistics.ResourceImagesUrls, hintStatistics.ImageSizeTooBig);
            hintStatistics.UnoptimizedImagesCoverage = this.Coverage(hintStatistics.ResourceImagesUrls, hintStatistics.UnoptimizedImages);
            // Plugins and closed connections go back to the whole ResourceUrls population.
            hintStatistics.UnsupportedBrowserPluginsCoverage = this.Coverage(hintStatistics.ResourceUrls, hintStatistics.UnsupportedBrowserPlugins);
            hintStatistics.ResourcesConnectionClosedCoverage = this.Coverage(hintStatistics.ResourceUrls, hintStatistics.ResourcesConnectionClosed);
            // The large stylesheet figure uses the CSS resource population.
            hintStatistics.LargeStyleSheetCoverage = this.Coverage(hintStatistics.ResourceCssUrls, hintStatistics.LargeStyleSheet);
            // The resource redirect figures, from plain redirects to loops, ping-pong and broken
            // chains, all share ResourceUrls.
            hintStatistics.ResourceRedirectedUrlsCoverage = this.Coverage(hintStatistics.ResourceUrls, hintStatistics.ResourceRedirectedUrls);
            hintStatistics.ResourceRedirectLoopUrlsCoverage = this.Coverage(hintStatistics.ResourceUrls, hintStatistics.ResourceRedirectLoopUrls);
            hintStatistics.ResourceRedirectPingPongUrlsCoverage = this.Coverage(hintStatistics.ResourceUrls, hintStatistics.ResourceRedirectPingPongUrls);
            hintStatistics.ResourceBrokenRedirectUrlsCoverage = this.Coverage(hintStatistics.ResourceUrls, hintStatistics.ResourceBrokenRedirectUrls);

            // Internal redirect shares are measured against all internal URLs.
            hintStatistics.InternalRedirectPingPongUrlsCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalRedirectPingPongUrls);
            // The meta refresh redirect figure shares the internal URL population with the HTTP
            // redirect figures around it.
            hintStatistics.MetaRefreshRedirectUrlsCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.MetaRefreshRedirectUrls);
            // The broken, loop and plain internal redirect counts are separate and are all paired
            // with InternalUrls.
            hintStatistics.InternalBrokenRedirectUrlsCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalBrokenRedirectUrls);
            hintStatistics.InternalRedirectLoopUrlsCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalRedirectLoopUrls);
            hintStatistics.InternalRedirectedUrlsCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalRedirectedUrls);

            // External redirect shares are measured against external URLs only.
            hintStatistics.ExternalRedirectLoopUrlsCoverage = this.Coverage(hintStatistics.ExternalUrls, hintStatistics.ExternalRedirectLoopUrls);
            // A host change on redirect is measured only among external URLs. For example, 6 of
            // 120 external URLs give 6 in 120.
            hintStatistics.ExternalRedirectHostChangedUrlsCoverage = this.Coverage(hintStatistics.ExternalUrls, hintStatistics.ExternalRedirectHostChangedUrls);
            // The broken and plain external redirect figures share ExternalUrls.
            hintStatistics.ExternalBrokenRedirectUrlsCoverage = this.Coverage(hintStatistics.ExternalUrls, hintStatistics.ExternalBrokenRedirectUrls);
            hintStatistics.ExternalRedirectedUrlsCoverage = this.Coverage(hintStatistics.ExternalUrls, hintStatistics.ExternalRedirectedUrls);

            // Query string and URL shape shares are measured against internal URLs.
            hintStatistics.InternalQueryStringContainsPaginatedParametersCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainsPaginatedParameters);
            hintStatistics.InternalQueryStringContainsPaginatedParametersIndexableCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainsPaginatedParametersIndexable);
            hintStatistics.InternalQueryStringContainsPaginatedParametersNotIndexableCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainsPaginatedParametersNotIndexable);
            // The search parameter figures follow the same rule: all three variants are paired
            // with every internal URL.
            hintStatistics.InternalQueryStringContainsSearchParametersCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainsSearchParameters);
            hintStatistics.InternalQueryStringContainsSearchParametersIndexableCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainsSearchParametersIndexable);
            hintStatistics.InternalQueryStringContainsSearchParametersNotIndexableCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainsSearchParametersNotIndexable);

            // The sorting parameter figures use InternalUrls for all three variants.
            hintStatistics.InternalQueryStringContainsSortedParametersCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainsSortedParameters);
            hintStatistics.InternalQueryStringContainsSortedParametersIndexableCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainsSortedParametersIndexable);
            hintStatistics.InternalQueryStringContainsSortedParametersNotIndexableCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainsSortedParametersNotIndexable);

            // URLs with more than three query keys are measured the same way.
            hintStatistics.InternalQueryStringExceedsThreeKeysCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringExceedsThreeKeys);
            hintStatistics.InternalQueryStringExceedsThreeKeysIndexableCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringExceedsThreeKeysIndexable);
            hintStatistics.InternalQueryStringExceedsThreeKeysNotIndexableCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringExceedsThreeKeysNotIndexable);

            // An extra question mark in the query string is measured against every internal URL
            // for all three variants.
            hintStatistics.InternalQueryStringContainsQuestionMarkCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainsQuestionMark);
            hintStatistics.InternalQueryStringContainsQuestionMarkIndexableCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainsQuestionMarkIndexable);
            hintStatistics.InternalQueryStringContainsQuestionMarkNotIndexableCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainsQuestionMarkNotIndexable);

            // Repeated parameters use the same InternalUrls population for all three figures.
            hintStatistics.InternalQueryStringContainRepetitiveParametersCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainRepetitiveParameters);
            hintStatistics.InternalQueryStringContainRepetitiveParametersIndexableCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainRepetitiveParametersIndexable);
            hintStatistics.InternalQueryStringContainRepetitiveParametersNotIndexableCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalQueryStringContainRepetitiveParametersNotIndexable);

            // The space character figures use InternalUrls throughout.
            hintStatistics.InternalUrlContainSpaceCharactersCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalUrlContainSpaceCharacters);
            hintStatistics.InternalUrlContainSpaceCharactersIndexableCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalUrlContainSpaceCharactersIndexable);
            hintStatistics.InternalUrlContainSpaceCharactersNotIndexableCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalUrlContainSpaceCharactersNotIndexable);

            // The non-lowercase character figures use InternalUrls throughout.
            hintStatistics.InternalUrlContainNonLowerCaseCharactersCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalUrlContainNonLowerCaseCharacters);
            hintStatistics.InternalUrlContainNonLowerCaseCharactersIndexableCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalUrlContainNonLowerCaseCharactersIndexable);
            hintStatistics.InternalUrlContainNonLowerCaseCharactersNotIndexableCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalUrlContainNonLowerCaseCharactersNotIndexable);

            // The non-ASCII character figures close the group that divides every variant by
            // InternalUrls.
            hintStatistics.InternalUrlContainNonAsciiCharactersCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalUrlContainNonAsciiCharacters);
            hintStatistics.InternalUrlContainNonAsciiCharactersIndexableCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalUrlContainNonAsciiCharactersIndexable);
            hintStatistics.InternalUrlContainNonAsciiCharactersNotIndexableCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalUrlContainNonAsciiCharactersNotIndexable);

            // This group uses IndexableHtmlUrls for the unsplit and NotIndexable figures as well
            // as the Indexable one. With 300 indexable pages and 8 non-indexable pages with
            // repeated path elements, the NotIndexable figure is 8 in 300.
            hintStatistics.InternalUrlPathContainRepetitiveElementsCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.InternalUrlPathContainRepetitiveElements);
            hintStatistics.InternalUrlPathContainRepetitiveElementsIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.InternalUrlPathContainRepetitiveElementsIndexable);
            hintStatistics.InternalUrlPathContainRepetitiveElementsNotIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.InternalUrlPathContainRepetitiveElementsNotIndexable);

            // The broken URL figures use InternalUrls for every variant. The NotIndexable line
            // comes first, which does not change any value.
            hintStatistics.InternalBrokenUrlsNotIndexableCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalBrokenUrlsNotIndexable);
            hintStatistics.InternalBrokenUrlsIndexableCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalBrokenUrlsIndexable);
            hintStatistics.InternalBrokenUrlsCoverage = this.Coverage(hintStatistics.InternalUrls, hintStatistics.InternalBrokenUrls);

            // Adds the external and internal link counts so broken links are measured against
            // every link found rather than against pages. A link counted in both totals is counted
            // twice here.
            var totalLinksIgnoreDuplicates = hintStatistics.ExternalLinks + hintStatistics.InternalLinks;
            // The denominator is a local sum, not a stored count, so a change to either link total
            // changes this share.
            hintStatistics.AllBrokenLinksCoverage = this.Coverage(totalLinksIgnoreDuplicates, hintStatistics.AllBrokenLinks);

            // The double slash figures, like the repeated path figures, use IndexableHtmlUrls for
            // all three variants.
            hintStatistics.InternalUrlPathContainDoubleSlashIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.InternalUrlPathContainDoubleSlashIndexable);
            hintStatistics.InternalUrlPathContainDoubleSlashNotIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.InternalUrlPathContainDoubleSlashNotIndexable);
            hintStatistics.InternalUrlPathContainDoubleSlashCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.InternalUrlPathContainDoubleSlash);

            // These three are measured against a field of this class rather than a property of the
            // statistics. That field must be set before this method runs, or all three shares use
            // whatever value it holds at that point.
            hintStatistics.UrlsWithMixedProtocolsIndexableCoverage = this.Coverage(_internalSuccessfulHtmlAndResourceUrls, hintStatistics.UrlsWithMixedProtocolsIndexable);
            // The three mixed protocol figures share one field as their population. If that field
            // holds 900 and 9 URLs have mixed protocols, the unsplit pair is 9 in 900.
            hintStatistics.UrlsWithMixedProtocolsNotIndexableCoverage = this.Coverage(_internalSuccessfulHtmlAndResourceUrls, hintStatistics.UrlsWithMixedProtocolsNotIndexable);
            hintStatistics.UrlsWithMixedProtocolsCoverage = this.Coverage(_internalSuccessfulHtmlAndResourceUrls, hintStatistics.UrlsWithMixedProtocols);

            // Link and protocol shares in this area are measured against internal HTML URLs,
            // whether or not they succeeded.
            hintStatistics.HttpUrlsCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HttpUrls);
            // The HTTP URL splits use InternalHtmlUrls as well, not the indexable subsets.
            hintStatistics.HttpUrlsIndexableCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HttpUrlsIndexable);
            hintStatistics.HttpUrlsNotIndexableCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HttpUrlsNotIndexable);

            // The orphaned URL figures use InternalHtmlUrls for all three variants.
            hintStatistics.OrphanedUrlsCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.OrphanedUrls);
            hintStatistics.OrphanedUrlsIndexableCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.OrphanedUrlsIndexable);
            hintStatistics.OrphanedUrlsNotIndexableCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.OrphanedUrlsNotIndexable);

            // The nofollowed incoming link figures use InternalHtmlUrls for all three variants.
            hintStatistics.UrlsWithNofollowedIncomingLinksCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithNofollowedIncomingLinks);
            hintStatistics.UrlsWithNofollowedIncomingLinksIndexableCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithNofollowedIncomingLinksIndexable);
            hintStatistics.UrlsWithNofollowedIncomingLinksNotIndexableCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithNofollowedIncomingLinksNotIndexable);

            // From here the link groups change pattern: the unsplit figure uses InternalHtmlUrls,
            // while the splits use IndexableHtmlUrls and NonIndexableHtmlUrls. These differ from
            // the groups near the top, whose unsplit figure uses successful pages.
            hintStatistics.UrlsWithNoOutgoingLinksCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithNoOutgoingLinks);
            hintStatistics.UrlsWithNoOutgoingLinksIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.UrlsWithNoOutgoingLinksIndexable);
            hintStatistics.UrlsWithNoOutgoingLinksNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.UrlsWithNoOutgoingLinksNotIndexable);

            // Pages with only one followed link use the mixed pattern just described.
            hintStatistics.UrlsWithOnlyOneFollowedLinkCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsWithOnlyOneFollowedLink);
            hintStatistics.UrlsWithOnlyOneFollowedLinkIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.UrlsWithOnlyOneFollowedLinkIndexable);
            hintStatistics.UrlsWithOnlyOneFollowedLinkNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.UrlsWithOnlyOneFollowedLinkNotIndexable);

            // The linking-to figures have no split variants; each pairs one count with
            // InternalHtmlUrls.
            hintStatistics.UrlsLinkingToNoindexAndNofollowUrlsCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsLinkingToNoindexAndNofollowUrls);
            hintStatistics.UrlsLinkingToDisallowedUrlsCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsLinkingToDisallowedUrls);
            hintStatistics.UrlsLinkingToCanonicalizedUrlsCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsLinkingToCanonicalizedUrls);
            hintStatistics.UrlsLinkingToRedirectingUrlsCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.UrlsLinkingToRedirectingUrls);

            // The counts for pages reached only through links that pass no PageRank follow the
            // InternalHtmlUrls and subset pattern.
            hintStatistics.CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRankCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRank);
            hintStatistics.CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRankIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRankIndexable);
            hintStatistics.CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRankNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.CrawledUrlsOnlyLinkedToFromUrlsNotPassingPageRankNotIndexable);

            // Mixed follow and nofollow link figures use the same three populations.
            hintStatistics.LinksAreMixOfFollowAndNofollowCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.LinksAreMixOfFollowAndNofollow);
            hintStatistics.LinksAreMixOfFollowAndNofollowIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.LinksAreMixOfFollowAndNofollowIndexable);
            hintStatistics.LinksAreMixOfFollowAndNofollowNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.LinksAreMixOfFollowAndNofollowNotIndexable);

            // The onclick URL anchor figures use the same pattern.
            hintStatistics.HasAnchorWithUrlInOnclickAttributeCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HasAnchorWithUrlInOnclickAttribute);
            hintStatistics.HasAnchorWithUrlInOnclickAttributeIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.HasAnchorWithUrlInOnclickAttributeIndexable);
            hintStatistics.HasAnchorWithUrlInOnclickAttributeNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.HasAnchorWithUrlInOnclickAttributeNotIndexable);

            // Malformed href figures follow the InternalHtmlUrls and subset pattern.
            hintStatistics.HasAnchorWithMalformedHrefCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HasAnchorWithMalformedHref);
            hintStatistics.HasAnchorWithMalformedHrefIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.HasAnchorWithMalformedHrefIndexable);
            hintStatistics.HasAnchorWithMalformedHrefNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.HasAnchorWithMalformedHrefNotIndexable);

            // Anchors with no text and anchors with non-descriptive text are separate groups with
            // matching populations.
            hintStatistics.HasAnchorWithNoTextCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HasAnchorWithNoText);
            hintStatistics.HasAnchorWithNoTextIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.HasAnchorWithNoTextIndexable);
            hintStatistics.HasAnchorWithNoTextNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.HasAnchorWithNoTextNotIndexable);

            hintStatistics.HasAnchorWithNonDescriptiveTextCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HasAnchorWithNonDescriptiveText);
            hintStatistics.HasAnchorWithNonDescriptiveTextIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.HasAnchorWithNonDescriptiveTextIndexable);
            hintStatistics.HasAnchorWithNonDescriptiveTextNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.HasAnchorWithNonDescriptiveTextNotIndexable);

            // The incoming followed links with non-descriptive text are measured on the page that
            // receives them, with the usual populations.
            hintStatistics.HasIncomingFollowLinksWithNonDescriptiveTextCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HasIncomingFollowLinksWithNonDescriptiveText);
            hintStatistics.HasIncomingFollowLinksWithNonDescriptiveTextIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.HasIncomingFollowLinksWithNonDescriptiveTextIndexable);
            hintStatistics.HasIncomingFollowLinksWithNonDescriptiveTextNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.HasIncomingFollowLinksWithNonDescriptiveTextNotIndexable);

            // Image anchors with no alt text are per page. They are separate from the alt text
            // figures further up.
            hintStatistics.HasImageAnchorWithNoAltTextCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HasImageAnchorWithNoAltText);
            hintStatistics.HasImageAnchorWithNoAltTextIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.HasImageAnchorWithNoAltTextIndexable);
            hintStatistics.HasImageAnchorWithNoAltTextNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.HasImageAnchorWithNoAltTextNotIndexable);

            // Empty href figures follow the InternalHtmlUrls and subset pattern.
            hintStatistics.HasAnchorWithEmptyHrefCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HasAnchorWithEmptyHref);
            hintStatistics.HasAnchorWithEmptyHrefIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.HasAnchorWithEmptyHrefIndexable);
            hintStatistics.HasAnchorWithEmptyHrefNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.HasAnchorWithEmptyHrefNotIndexable);

            // The leading or trailing whitespace figures use the same three populations.
            hintStatistics.HasLinkWithLeadingOrTrailingWhitespaceCharactersCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HasLinkWithLeadingOrTrailingWhitespaceCharacters);
            hintStatistics.HasLinkWithLeadingOrTrailingWhitespaceCharactersIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.HasLinkWithLeadingOrTrailingWhitespaceCharactersIndexable);
            hintStatistics.HasLinkWithLeadingOrTrailingWhitespaceCharactersNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.HasLinkWithLeadingOrTrailingWhitespaceCharactersNotIndexable);

            // In this group, unlike its neighbours, the Indexable and NotIndexable figures are
            // also paired with InternalHtmlUrls. With 450 internal HTML pages and 3 indexable
            // pages affected, the Indexable figure is 3 in 450.
            hintStatistics.HasLinkWithUsernameAndPasswordInUrlCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HasLinkWithUsernameAndPasswordInUrl);
            hintStatistics.HasLinkWithUsernameAndPasswordInUrlIndexableCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HasLinkWithUsernameAndPasswordInUrlIndexable);
            hintStatistics.HasLinkWithUsernameAndPasswordInUrlNotIndexableCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HasLinkWithUsernameAndPasswordInUrlNotIndexable);

            // The non-HTTP protocol link figures return to the subset pattern for their splits.
            hintStatistics.HasLinkPointToNoHttpProtocolCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HasLinkPointToNoHttpProtocol);
            hintStatistics.HasLinkPointToNoHttpProtocolIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.HasLinkPointToNoHttpProtocolIndexable);
            hintStatistics.HasLinkPointToNoHttpProtocolNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.HasLinkPointToNoHttpProtocolNotIndexable);

            // Local host references use the same three populations.
            hintStatistics.HasAnchorReferencingLocalHostCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HasAnchorReferencingLocalHost);
            hintStatistics.HasAnchorReferencingLocalHostIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.HasAnchorReferencingLocalHostIndexable);
            hintStatistics.HasAnchorReferencingLocalHostNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.HasAnchorReferencingLocalHostNotIndexable);

            // File path references follow the same pattern.
            hintStatistics.HasAnchorReferencingFilePathCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HasAnchorReferencingFilePath);
            hintStatistics.HasAnchorReferencingFilePathIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.HasAnchorReferencingFilePathIndexable);
            hintStatistics.HasAnchorReferencingFilePathNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.HasAnchorReferencingFilePathNotIndexable);

            // HTTPS pages linking to HTTP pages use InternalHtmlUrls for the unsplit figure and
            // the subsets for the splits.
            hintStatistics.HttpsUrlLinkingToHttpUrlCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.HttpsUrlLinkingToHttpUrl);
            hintStatistics.HttpsUrlLinkingToHttpUrlIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.HttpsUrlLinkingToHttpUrlIndexable);
            hintStatistics.HttpsUrlLinkingToHttpUrlNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.HttpsUrlLinkingToHttpUrlNotIndexable);

            // Orphaned canonical targets use the same three populations.
            hintStatistics.OrphanedCanonicalUrlCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.OrphanedCanonicalUrl);
            hintStatistics.OrphanedCanonicalUrlIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.OrphanedCanonicalUrlIndexable);
            hintStatistics.OrphanedCanonicalUrlNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.OrphanedCanonicalUrlNotIndexable);

            // Orphaned next and previous targets are the last link group with split variants.
            hintStatistics.OrphanedNextPrevUrlCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.OrphanedNextPrevUrl);
            hintStatistics.OrphanedNextPrevUrlIndexableCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.OrphanedNextPrevUrlIndexable);
            hintStatistics.OrphanedNextPrevUrlNotIndexableCoverage = this.Coverage(hintStatistics.NonIndexableHtmlUrls, hintStatistics.OrphanedNextPrevUrlNotIndexable);

            // Disallowed CSS, JavaScript and image shares each use the internal count for that
            // resource type.
            hintStatistics.DisallowedStyleSheetsCoverage = this.Coverage(hintStatistics.InternalCssUrls, hintStatistics.DisallowedStyleSheets);
            // The disallowed JavaScript count is paired with internal JavaScript URLs, which is a
            // different population from ResourceJavaScriptUrls used for minification above.
            hintStatistics.DisallowedJavascriptFilesCoverage = this.Coverage(hintStatistics.InternalJavaScriptUrls, hintStatistics.DisallowedJavascriptFiles);
            // Disallowed images use the internal image URL count.
            hintStatistics.DisallowedImagesCoverage = this.Coverage(hintStatistics.InternalImagesUrls, hintStatistics.DisallowedImages);

            // The nofollow duplication figures use InternalHtmlUrls. The noindex figures just
            // below use a field of this class, so the two sets of figures are measured against
            // different totals.
            hintStatistics.NofollowFoundMoreThanOnceCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.NofollowFoundMoreThanOnce);
            hintStatistics.NofollowFoundInMetaAndHttpHeaderCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.NofollowFoundInMetaAndHttpHeader);
            hintStatistics.NofollowFoundInMetaAndHttpHeaderDiffersCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.NofollowFoundInMetaAndHttpHeaderDiffers);
            hintStatistics.RobotsMetaInBodyCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.RobotsMetaInBody);

            // Noindex duplication is measured against a field of this class rather than against
            // all internal URLs or internal HTML URLs. That field must be set before this method
            // runs.
            hintStatistics.NoindexFoundMoreThanOnceCoverage = this.Coverage(_internalUrlsExcludingAmp, hintStatistics.NoindexFoundMoreThanOnce);
            // The meta-and-header noindex figures share the same field population as the
            // duplication figure just above.
            hintStatistics.NoindexFoundInMetaAndHttpHeaderCoverage = this.Coverage(_internalUrlsExcludingAmp, hintStatistics.NoindexFoundInMetaAndHttpHeader);
            // A mismatch between the meta and header noindex values counts only in this figure;
            // its population is still the field set before this method runs.
            hintStatistics.NoindexFoundInMetaAndHttpHeaderDiffersCoverage = this.Coverage(_internalUrlsExcludingAmp, hintStatistics.NoindexFoundInMetaAndHttpHeaderDiffers);

            // Compression is measured only against text-content resources.
            hintStatistics.TextContentResourcesNotCompressedCoverage = this.Coverage(hintStatistics.TextContentResourceUrls, hintStatistics.TextContentResourcesNotCompressed);

            // canonicals
            hintStatistics.CanonicalPointsToInternalUrlCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalPointsToInternalUrl);
            // The canonical figures each pair one count with InternalHtmlUrls and have no split
            // variants. For example, 20 external canonicals among 450 internal HTML pages give 20
            // in 450.
            hintStatistics.CanonicalPointsToExternalUrlCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalPointsToExternalUrl);
            // Relative, homepage, and malformed or empty canonicals are separate counts with the
            // same population.
            hintStatistics.CanonicalIsRelativeUrlCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalIsRelativeUrl);
            hintStatistics.CanonicalPointsToHomepageCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalPointsToHomepage);
            hintStatistics.CanonicalIsMalformedOrEmptyCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalIsMalformedOrEmpty);
            // The HTTP and HTTPS target figures come from two separate counts.
            hintStatistics.CanonicalPointsToHTTPCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalPointsToHTTP);
            hintStatistics.CanonicalPointsToHTTPSCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalPointsToHTTPS);
            hintStatistics.CanonicalOutsideOfHeadCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalOutsideOfHead);
            // Duplicate canonicals and duplicates that differ are stored apart; this method does
            // not relate the two.
            hintStatistics.CanonicalFoundMoreThanOnceCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalFoundMoreThanOnce);
            hintStatistics.CanonicalFoundMoreThanOnceAndDiffersCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalFoundMoreThanOnceAndDiffers);
            // The canonical link and HTTP header figures mirror the noindex pair above but use
            // InternalHtmlUrls.
            hintStatistics.CanonicalLinkAndHttpHeaderFoundCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalLinkAndHttpHeaderFound);
            hintStatistics.CanonicalLinkAndHttpHeaderFoundDiffersCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalLinkAndHttpHeaderFoundDiffers);
            // The canonical chain and loop figures share the same population.
            hintStatistics.CanonicalLoopUrlsCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalLoopUrls);
            hintStatistics.CanonicalPointsToCanonicalUrlsCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalPointsToCanonicalUrls);
            // The status figures for canonical targets (disallowed, noindex, error, not found,
            // redirect) are each paired with InternalHtmlUrls.
            hintStatistics.CanonicalPointsToDisallowedUrlsCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalPointsToDisallowedUrls);
            hintStatistics.CanonicalPointsToNoindexUrlsCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalPointsToNoindexUrls);
            hintStatistics.CanonicalPointsToErrorUrlsCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalPointsToErrorUrls);
            hintStatistics.CanonicalPointsToNotFoundUrlsCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalPointsToNotFoundUrls);
            hintStatistics.CanonicalPointsToRedirectUrlsCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalPointsToRedirectUrls);
            // The rendered-DOM canonical figures are computed whatever the browser-crawl flag is,
            // unlike the rendered checks in the front-end block.
            hintStatistics.CanonicalOnlyFoundInRenderedDomCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalOnlyFoundInRenderedDom);
            hintStatistics.ResponseAndRenderedCanonicalDifferCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.ResponseAndRenderedCanonicalDiffer);

            // These robots-directive figures are measured against all internal HTML pages.
            hintStatistics.CanonicalizedNoindexNofollowUrlsCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.CanonicalizedNoindexNofollowUrls);
            hintStatistics.NoindexNofollowUrlsCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.NoindexNofollowUrls);
            hintStatistics.NofollowUrlsCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.NofollowUrls);
            // Here NonIndexableHtmlUrls is the issue count, while elsewhere it serves as a
            // population. It has to hold its final value before this method runs. With 100
            // non-indexable pages among 450, the pair is 100 in 450.
            hintStatistics.NonIndexableHtmlUrlsCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.NonIndexableHtmlUrls);

            // The noindex page figure uses the same population as the non-indexable figure.
            hintStatistics.NoindexHtmlUrlsCoverage = this.Coverage(hintStatistics.InternalHtmlUrls, hintStatistics.NoindexHtmlUrls);

            // Duplicate-content shares are measured against indexable HTML pages only.
            hintStatistics.UrlsWithDuplicateContentCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.UrlsWithDuplicateContent);
            // The duplicate title, H1 and meta description figures count duplicates only against
            // indexable pages. With 300 indexable pages and 18 sharing a title, the pair is 18 in
            // 300.
            hintStatistics.UrlsWithDuplicateTitleCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.UrlsWithDuplicateTitle);
            hintStatistics.UrlsWithDuplicateH1Coverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.UrlsWithDuplicateH1);
            hintStatistics.UrlsWithDuplicateMetaDescriptionCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.UrlsWithDuplicateMetaDescription);
            // Duplicates of title and meta description together are a separate count from
            // duplicates of either one.
            hintStatistics.UrlsWithDuplicateTitleAndMetaDescriptionCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.UrlsWithDuplicateTitleAndMetaDescription);
            // URLs that differ only in query string order are also measured against indexable HTML
            // pages.
            hintStatistics.DuplicateUrlsWithSamePathAndQueryStringInDifferentOrderCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.DuplicateUrlsWithSamePathAndQueryStringInDifferentOrder);
            // Near duplicates share the indexable page population with the exact duplicate
            // figures.
            hintStatistics.NearDuplicateCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.NearDuplicate);

            // AMP shares are measured against the AMP URL count.
            hintStatistics.AmpInvalidCoverage = this.Coverage(hintStatistics.AmpUrls, hintStatistics.AmpInvalid);
            // Unlike the AMP figures around it, this one is paired with IndexableHtmlUrls, so it
            // counts pages without an AMP alternative among indexable pages rather than among AMP
            // URLs.
            hintStatistics.UrlsMissingAmpAlternativeCoverage = this.Coverage(hintStatistics.IndexableHtmlUrls, hintStatistics.UrlsMissingAmpAlternative);
            // This denominator is a field of this class, unlike the other AMP shares just below,
            // which use AmpUrls. It must be set before this method runs.
            hintStatistics.AmpUrlNotAmpHtmlCoverage = this.Coverage(_urlsWithAmpHash, hintStatistics.AmpUrlNotAmpHtml);
            // AMP loops and self-references return to the AmpUrls population.
            hintStatistics.AmpUrlLoopsCoverage = this.Coverage(hintStatistics.AmpUrls, hintStatistics.AmpUrlLoops);
            hintStatistics.SelfReferencingAmpUrlsCoverage = this.Coverage(hintStatistics.AmpUrls, hintStatistics.SelfReferencingAmpUrls);

            // The AMP status figures for noindex, error, not found, forbidden, disallowed,
            // redirect and canonicalized each pair a separate count with AmpUrls.
            hintStatistics.AmpUrlsNoindexCoverage = this.Coverage(hintStatistics.AmpUrls, hintStatistics.AmpUrlsNoindex);
            hintStatistics.AmpUrlsErrorCoverage = this.Coverage(hintStatistics.AmpUrls, hintStatistics.AmpUrlsError);
            hintStatistics.AmpUrlsNotFoundCoverage = this.Coverage(hintStatistics.AmpUrls, hintStatistics.AmpUrlsNotFound);
            hintStatistics.AmpUrlsForbiddenCoverage = this.Coverage(hintStatistics.AmpUrls, hintStatistics.AmpUrlsForbidden);
            hintStatistics.AmpUrlsDisallowedCoverage = this.Coverage(hintStatistics.AmpUrls, hintStatistics.AmpUrlsDisallowed);
            hintStatistics.AmpUrlsRedirectCoverage = this.Coverage(hintStatistics.AmpUrls, hintStatistics.AmpUrlsRedirect);
            hintStatistics.AmpUrlsCanonicalizedCoverage = this.Coverage(hintStatistics.AmpUrls, hintStatistics.AmpUrlsCanonicalized);
            // The missing canonical and rendered-DOM-only figures also use AmpUrls.
            hintStatistics.AmpUrlsMissingCanonicalCoverage = this.Coverage(hintStatistics.AmpUrls, hintStatistics.AmpUrlsMissingCanonical);
            hintStatistics.AmpUrlOnlyFoundInRenderedDomCoverage = this.Coverage(hintStatistics.AmpUrls, hintStatistics.AmpUrlOnlyFoundInRenderedDom);
            // The figures for the canonical targets of AMP pages are still measured against
            // AmpUrls and not against the number of canonical targets. For example, 3 disallowed
            // targets among 40 AMP URLs give 3 in 40.
            hintStatistics.AmpCanonicalUrlsDisallowedCoverage = this.Coverage(hintStatistics.AmpUrls, hintStatistics.AmpCanonicalUrlsDisallowed);
            hintStatistics.AmpCanonicalUrlsNoindexCoverage = this.Coverage(hintStatistics.AmpUrls, hintStatistics.AmpCanonicalUrlsNoindex);
            hintStatistics.AmpCanonicalUrlsErrorCoverage = this.Coverage(hintStatistics.AmpUrls, hintStatistics.AmpCanonicalUrlsError);
            hintStatistics.AmpCanonicalUrlsRedirectCoverage = this.Coverage(hintStatistics.AmpUrls, hintStatistics.AmpCanonicalUrlsRedirect);
            hintStatistics.AmpCanonicalUrlsCanonicalizedCoverage = this.Coverage(hintStatistics.AmpUrls, hintStatistics.AmpCanonicalUrlsCanonicalized);
            hintStatistics.AmpCanonicalUrlsNotIndexableCoverage = this.Coverage(hintStatistics.AmpUrls, hintStatistics.AmpCanonicalUrlsNotIndexable);
            hintStatistics.AmpCanonicalUrlsForbiddenCoverage = this.Coverage(hintStatistics.AmpUrls, hintStatistics.AmpCanonicalUrlsForbidden);
            hintStatistics.AmpCanonicalUrlsNotFoundCoverage = this.Coverage(hintStatistics.AmpUrls, hintStatistics.AmpCanonicalUrlsNotFound);

            // These header checks are measured against all successful internal URLs, not only HTML
            // pages.
            hintStatistics.MissingStrictTransportSecurityCoverage = this.Coverage(hintStatistics.InternalSuccessfulUrls, hintStatistics.MissingStrictTransportSecurity);
            // The referrer policy and content type options figures share the successful internal
            // URL population with the transport security figure.
            hintStatistics.MissingReferrerPolicyCoverage = this.Coverage(hintStatistics.InternalSuccessfulUrls, hintStatistics.MissingReferrerPolicy);
            // The last of the three header figures measured against all successful internal URLs
            // and not only HTML pages.
            hintStatistics.MissingXContentTypeOptionsCoverage = this.Coverage(hintStatistics.InternalSuccessfulUrls, hintStatistics.MissingXContentTypeOptions);

            // From here on, header and security shares are measured against successful internal
            // HTML pages.
            hintStatistics.LeaksServerInformationCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.LeaksServerInformation);

            // HTML only
            hintStatistics.MissingXFrameOptionsCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.MissingXFrameOptions);
            // The XSS protection and content security policy figures use successful HTML pages,
            // unlike the three header figures above.
            hintStatistics.MissingXssProtectionCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.MissingXssProtection);
            hintStatistics.MissingContentSecurityPolicyCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.MissingContentSecurityPolicy);
            // Protocol-relative resources and insecure loads are counted per page.
            hintStatistics.HasProtocolRelativeResourcesCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HasProtocolRelativeResources);
            // Password fields and HTTPS-to-HTTP forms are per-page counts on successful HTML
            // pages.
            hintStatistics.ContainsPasswordFieldOnHttpCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.ContainsPasswordFieldOnHttp);
            hintStatistics.LoadsUnsecureResourcesCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.LoadsUnsecureResources);
            hintStatistics.ContainsFormHttpsToHttpCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.ContainsFormHttpsToHttp);

            // Vulnerable links and CDN assets without integrity attributes are counted per page. A
            // page loading ten such scripts adds one to the count.
            hintStatistics.HasVulnerableLinksCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HasVulnerableLinks);
            hintStatistics.HasCdnScriptsWithoutIntegrityCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HasCdnScriptsWithoutIntegrity);
            hintStatistics.HasCdnStylesheetsWithoutIntegrityCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.HasCdnStylesheetsWithoutIntegrity);
            
            // Performance budget shares are computed whatever the front-end setting is. They are
            // measured per page, not per resource.
            hintStatistics.FailedPerformanceBudgetDocumentCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.FailedPerformanceBudgetDocument);
            // Each budget category has its own count. A page over budget for scripts and images
            // adds to both figures and to the total figure if its total count includes it.
            hintStatistics.FailedPerformanceBudgetStyleSheetCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.FailedPerformanceBudgetStyleSheet);
            hintStatistics.FailedPerformanceBudgetScriptCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.FailedPerformanceBudgetScript);
            hintStatistics.FailedPerformanceBudgetImageCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.FailedPerformanceBudgetImage);
            hintStatistics.FailedPerformanceBudgetMediaCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.FailedPerformanceBudgetMedia);
            hintStatistics.FailedPerformanceBudgetFontCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.FailedPerformanceBudgetFont);
            hintStatistics.FailedPerformanceBudgetThirdPartyCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.FailedPerformanceBudgetThirdParty);
            hintStatistics.FailedPerformanceBudgetOtherCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.FailedPerformanceBudgetOther);
            // The total budget figure is paired with the same population as the per-category
            // figures. This method does not derive it from them.
            hintStatistics.FailedPerformanceBudgetTotalCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.FailedPerformanceBudgetTotal);

            // This run of page audit figures sits outside every guard, so it is recomputed on
            // every call whatever the settings are. Each figure pairs a per-page count with
            // successful internal HTML pages.
            hintStatistics.EnsureTextRemainsVisibleDuringWebFontLoadCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.EnsureTextRemainsVisibleDuringWebFontLoad);
            hintStatistics.ServeStaticAssetsWithAnEfficientCachePolicyCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.ServeStaticAssetsWithAnEfficientCachePolicy);
            hintStatistics.AvoidChainingCriticalRequestsCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AvoidChainingCriticalRequests);
            hintStatistics.KeepRequestCountsLowAndTransferSizesSmallCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.KeepRequestCountsLowAndTransferSizesSmall);
            // The minify figures here are page-level counts, separate from JsNotMinified and
            // CssNotMinified above, which are measured against resources.
            hintStatistics.MinifyCssCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.MinifyCss);
            hintStatistics.MinifyHtmlCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.MinifyHtml);
            hintStatistics.MinifyJavaScriptCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.MinifyJavaScript);
            hintStatistics.EliminateRenderBlockingResourcesCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.EliminateRenderBlockingResources);
            hintStatistics.PreconnectToRequiredOriginsCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.PreconnectToRequiredOrigins);
            hintStatistics.AvoidsAnExcessiveDOMCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AvoidsAnExcessiveDOM);
            hintStatistics.AvoidEnormousNetworkPayloadsCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AvoidEnormousNetworkPayloads);
            hintStatistics.UseHTTP2ForItsOwnResourcesCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UseHTTP2ForItsOwnResources);
            hintStatistics.UsesPassiveListenersToImproveScrollingPerformanceCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UsesPassiveListenersToImproveScrollingPerformance);
            hintStatistics.InitialServerResponseTimeWasShortCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.InitialServerResponseTimeWasShort);
            // The text compression figure is per page; TextContentResourcesNotCompressed above is
            // the resource-level counterpart, with its own population.
            hintStatistics.EnableTextCompressionCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.EnableTextCompression);
            hintStatistics.EfficientlyEncodeImagesCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.EfficientlyEncodeImages);
            // The image sizing, encoding, offscreen and dimension figures are page-level counts.
            // They are separate from the image resource figures measured against
            // ResourceImagesUrls.
            hintStatistics.ProperlySizeImagesCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.ProperlySizeImages);
            hintStatistics.DeferOffscreenImagesCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.DeferOffscreenImages);
            hintStatistics.ImagesWithoutDimensionsCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.ImagesWithoutDimensions);
            hintStatistics.ServeImagesInNextGenFormatsCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.ServeImagesInNextGenFormats);
            hintStatistics.UseVideoFormatsForAnimatedContentCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UseVideoFormatsForAnimatedContent);
            // The unused CSS and unused JavaScript figures use successful pages as their
            // population.
            hintStatistics.UnusedCSSCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UnusedCSS);
            hintStatistics.UnusedJavaScriptCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.UnusedJavaScript);
            hintStatistics.AvoidMultiplePageRedirectsCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AvoidMultiplePageRedirects);

            // sitemaps
            hintStatistics.UrlsInMultipleSitemapsCoverage = this.Coverage(hintStatistics.SitemapUrls, hintStatistics.UrlsInMultipleSitemaps);
            // The sitemap status figures each pair a count with SitemapUrls. For example, 7
            // not-found entries among 500 sitemap URLs give 7 in 500.
            hintStatistics.NotFoundSitemapUrlsCoverage = this.Coverage(hintStatistics.SitemapUrls, hintStatistics.NotFoundSitemapUrls);
            hintStatistics.ErrorSitemapUrlsCoverage = this.Coverage(hintStatistics.SitemapUrls, hintStatistics.ErrorSitemapUrls);
            hintStatistics.ForbiddenSitemapUrlsCoverage = this.Coverage(hintStatistics.SitemapUrls, hintStatistics.ForbiddenSitemapUrls);
            hintStatistics.TimeoutSitemapUrlsCoverage = this.Coverage(hintStatistics.SitemapUrls, hintStatistics.TimeoutSitemapUrls);
            hintStatistics.DisallowedSitemapUrlsCoverage = this.Coverage(hintStatistics.SitemapUrls, hintStatistics.DisallowedSitemapUrls);
            // The redirected, canonicalized and noindexed sitemap figures share the same
            // population.
            hintStatistics.RedirectedSitemapUrlsCoverage = this.Coverage(hintStatistics.SitemapUrls, hintStatistics.RedirectedSitemapUrls);
            hintStatistics.CanonicalizedSitemapUrlsCoverage = this.Coverage(hintStatistics.SitemapUrls, hintStatistics.CanonicalizedSitemapUrls);
            hintStatistics.NoindexedSitemapUrlsCoverage = this.Coverage(hintStatistics.SitemapUrls, hintStatistics.NoindexedSitemapUrls);
            // Indexable and non-indexable sitemap figures use the same SitemapUrls population.
            // Nothing here checks that their counts add up to it.
            hintStatistics.IndexableSitemapUrlsCoverage = this.Coverage(hintStatistics.SitemapUrls, hintStatistics.IndexableSitemapUrls);
            hintStatistics.NonIndexableSitemapUrlsCoverage = this.Coverage(hintStatistics.SitemapUrls, hintStatistics.NonIndexableSitemapUrls);

            // accessibility
            hintStatistics.AccessibilityAccessKeysCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAccessKeys);
            // The accessibility figures each pair a per-page count with successful internal HTML
            // pages and sit outside every guard.
            hintStatistics.AccessibilityAriaAllowedAttrCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAriaAllowedAttr);
            hintStatistics.AccessibilityAriaHiddenBodyCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAriaHiddenBody);
            hintStatistics.AccessibilityAriaRequiredAttrCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAriaRequiredAttr);
            hintStatistics.AccessibilityAriaRequiredChildrenCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAriaRequiredChildren);
            hintStatistics.AccessibilityAriaRequiredParentCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAriaRequiredParent);
            hintStatistics.AccessibilityAriaRolesCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAriaRoles);
            hintStatistics.AccessibilityAriaValidAttrValueCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAriaValidAttrValue);
            hintStatistics.AccessibilityAriaValidAttrCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAriaValidAttr);
            // The audio and video caption figures are per-page counts with the same population.
            hintStatistics.AccessibilityAudioCaptionCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityAudioCaption);
            hintStatistics.AccessibilityButtonNameCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityButtonName);
            hintStatistics.AccessibilityBypassCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityBypass);
            // The colour contrast figure counts pages with at least one failure, as far as it
            // shares the per-page population with the rest of this group.
            hintStatistics.AccessibilityColorContrastCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityColorContrast);
            hintStatistics.AccessibilityDefinitionListCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityDefinitionList);
            hintStatistics.AccessibilityDlitemCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityDlitem);
            hintStatistics.AccessibilityDocumentTitleCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityDocumentTitle);
            // The duplicate ID figure here is separate from DuplicateHtmlIds in the rendered-crawl
            // group, which is only set when that group runs.
            hintStatistics.AccessibilityDuplicateIdCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityDuplicateId);
            hintStatistics.AccessibilityHtmlHasLangCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityHtmlHasLang);
            hintStatistics.AccessibilityHtmlLangValidCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityHtmlLangValid);
            // The image alt figure here is separate from the alt text figures near the top, which
            // use element and page counts of their own.
            hintStatistics.AccessibilityImageAltCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityImageAlt);
            hintStatistics.AccessibilityInputImageAltCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityInputImageAlt);
            hintStatistics.AccessibilityLabelCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityLabel);
            hintStatistics.AccessibilityLayoutTableCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityLayoutTable);
            hintStatistics.AccessibilityLinkNameCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityLinkName);
            hintStatistics.AccessibilityListCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityList);
            hintStatistics.AccessibilityListItemCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityListItem);
            hintStatistics.AccessibilityMarqueeCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityMarquee);
            hintStatistics.AccessibilityMetaRefreshCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityMetaRefresh);
            // The meta viewport figure is separate from the viewport figures in the front-end
            // block and is set whatever the front-end setting is.
            hintStatistics.AccessibilityMetaViewportCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityMetaViewport);
            hintStatistics.AccessibilityObjectAltCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityObjectAlt);
            hintStatistics.AccessibilityTabindexCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityTabindex);
            hintStatistics.AccessibilityTableFakeCaptionCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityTableFakeCaption);
            hintStatistics.AccessibilitySkipLinkCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilitySkipLink);
            // The table header checks each have their own count on the same population.
            hintStatistics.AccessibilityTdHasHeaderCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityTdHasHeader);
            hintStatistics.AccessibilityTdHeadersAttrCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityTdHeadersAttr);
            hintStatistics.AccessibilityThHasDataCellsCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityThHasDataCells);
            // The language validity figure here is separate from the hreflang block's HTML lang
            // figures, which use PossibleHreflangUrls.
            hintStatistics.AccessibilityValidLangCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityValidLang);
            hintStatistics.AccessibilityVideoCaptionCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityVideoCaption);
            // The video description figure is the last assignment. Nothing after it runs, so every
            // figure above is already set when the method returns.
            hintStatistics.AccessibilityVideoDescriptionCoverage = this.Coverage(hintStatistics.InternalSuccessfulHtmlUrls, hintStatistics.AccessibilityVideoDescription);
        }
    }
}
