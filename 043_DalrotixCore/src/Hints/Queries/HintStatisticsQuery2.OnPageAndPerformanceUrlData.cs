/*
 * Counts on-page and performance hints for one crawled UrlResource per call into the shared
 * _statistics counters, so repeated calls over a crawl build site-wide totals.
 * CollectOnPageUrlData first derives all on-page flags and image counts from the URL's properties
 * and the crawl Settings thresholds into one anonymous object. It then walks those flags in a
 * fixed sequence and bumps the matching counters. Most hints also feed an Indexable or a
 * NotIndexable sub-counter, chosen by the URL's IndexableStatus. CollectPerformanceUrlData adds
 * one count per performance metric that has a positive value, and does so only when the crawl's
 * DoFrontend setting is on. Neither method resets a counter, so passing the same URL twice counts
 * it twice.
 */
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Core.Hints.Queries
{
    internal partial class HintStatisticsQuery2 : AuditLoggerBase, IDatabaseQuery<HintStatistics>
    {
        /// <summary>
        /// Reads the URL and the crawl Settings thresholds and writes only through increments or
        /// additions on _statistics, so the counters hold running totals over every URL passed in.
        /// Null property values are handled inside the expressions rather than by guards. Each test
        /// either uses a lifted comparison, which yields false for null, or maps null to zero or to
        /// "missing" explicitly.
        /// </summary>
        private void CollectOnPageUrlData(UrlResource url, HintStatistics templateHintStatistics)
        {
            // Every flag is computed up front from the same URL, so the branches below only read
            // booleans and small integers. Most hints appear as a base flag plus Indexable and
            // NotIndexable variants. The Indexable variant adds IndexableStatus == Indexable, and
            // the NotIndexable variant uses !=; after the cast to IndexableStatus?, != is also
            // true for a null status. Casting a property to bool? and comparing it with true makes
            // a null value count as false, so an unknown value does not raise that hint.
            var data = new
            {
                BrokenResources = url.BrokenResourceCount > 0,
                ContainsBrokenLink = url.OutgoingBrokenLinkCount > 0,
                ContainsRedirectLink = url.OutgoingRedirectLinkCount > 0,
                StillContainsPagination = url.ContainPaginationsHtmlElementWithoutCanonical == true,
                HasMoreThanOneTwitterCard = url.TwitterCardCount > 1,
                HeadElementContainsNoScript = (bool?) url.HeadElementContainsNoScript == true,
                HeadElementContainsNoScriptIndexable = (bool?) url.HeadElementContainsNoScript == true && (IndexableStatus?) url.IndexableStatus == IndexableStatus.Indexable,
                HeadElementContainsNoScriptNotIndexable = (bool?) url.HeadElementContainsNoScript == true && (IndexableStatus?) url.IndexableStatus != IndexableStatus.Indexable,
                HeadElementContainsNoScriptWithImage = (bool?) url.HeadElementContainsNoScriptWithImage == true,
                HeadElementContainsNoScriptWithImageIndexable = (bool?) url.HeadElementContainsNoScriptWithImage == true && (IndexableStatus?) url.IndexableStatus == IndexableStatus.Indexable,
                HeadElementContainsNoScriptWithImageNotIndexable = (bool?) url.HeadElementContainsNoScriptWithImage == true && (IndexableStatus?) url.IndexableStatus != IndexableStatus.Indexable,
                ContainsInvalidHeadElements = (bool?)url.ContainsInvalidHeadElements == true,
                ContainsInvalidHeadElementsIndexable = url.ContainsInvalidHeadElements == true && (IndexableStatus?) url.IndexableStatus == IndexableStatus.Indexable,
                ContainsInvalidHeadElementsNotIndexable = url.ContainsInvalidHeadElements == true && (IndexableStatus?) url.IndexableStatus != IndexableStatus.Indexable,
                HasNoFileSize = url.FileByteSize is null || url.FileByteSize == 0,
                HasNoFileSizeIndexable = (url.FileByteSize is null || url.FileByteSize == 0) && (IndexableStatus?) url.IndexableStatus == IndexableStatus.Indexable,
                HasNoFileSizeNotIndexable = (url.FileByteSize is null || url.FileByteSize == 0) && (IndexableStatus?) url.IndexableStatus != IndexableStatus.Indexable,
                BaseUrlMalformedOrEmpty = (bool?)url.BaseUrlMalformedOrEmpty == true,
                BaseUrlMalformedOrEmptyIndexable = (bool?) url.BaseUrlMalformedOrEmpty == true && (IndexableStatus?) url.IndexableStatus == IndexableStatus.Indexable,
                BaseUrlMalformedOrEmptyNotIndexable = (bool?) url.BaseUrlMalformedOrEmpty == true && (IndexableStatus?) url.IndexableStatus != IndexableStatus.Indexable,
                BaseFoundMoreThanOnce = (bool?)url.BaseFoundMoreThanOnce == true,
                BaseFoundMoreThanOnceIndexable = (bool?)url.BaseFoundMoreThanOnce == true && (IndexableStatus?) url.IndexableStatus == IndexableStatus.Indexable,
                BaseFoundMoreThanOnceNotIndexable = (bool?)url.BaseFoundMoreThanOnce == true && (IndexableStatus?) url.IndexableStatus != IndexableStatus.Indexable,
                BaseFoundMoreThanOnceAndDiffers = (bool?)url.BaseFoundMoreThanOnceAndDiffers == true,
                BaseFoundMoreThanOnceAndDiffersIndexable = (bool?)url.BaseFoundMoreThanOnceAndDiffers == true && (IndexableStatus?) url.IndexableStatus == IndexableStatus.Indexable,
                BaseFoundMoreThanOnceAndDiffersNotIndexable = (bool?)url.BaseFoundMoreThanOnceAndDiffers == true && (IndexableStatus?) url.IndexableStatus != IndexableStatus.Indexable,
                Header1TooLong = url.Header1WordCount > _websiteAuditCrawl.Settings.Header1TooLong,
                Header1TooLongIndexable = url.Header1WordCount > _websiteAuditCrawl.Settings.Header1TooLong && (IndexableStatus?) url.IndexableStatus == IndexableStatus.Indexable,
                Header1TooLongNotIndexable = url.Header1WordCount > _websiteAuditCrawl.Settings.Header1TooLong && (IndexableStatus?) url.IndexableStatus != IndexableStatus.Indexable,
                Header1TooShort = url.Header1WordCount > 0 && url.Header1WordCount < _websiteAuditCrawl.Settings.Header1TooShort,
                Header1TooShortIndexable = url.Header1WordCount > 0 && url.Header1WordCount < _websiteAuditCrawl.Settings.Header1TooShort && (IndexableStatus?) url.IndexableStatus == IndexableStatus.Indexable,
                Header1TooShortNotIndexable = url.Header1WordCount > 0 && url.Header1WordCount < _websiteAuditCrawl.Settings.Header1TooShort && (IndexableStatus?) url.IndexableStatus != IndexableStatus.Indexable,
                TitleTooLong = url.TitleLength is null ? false : url.TitleLength > _websiteAuditCrawl.Settings.TitleTooLong,
                TitleTooLongIndexable = url.TitleLength is null ? false : url.TitleLength > _websiteAuditCrawl.Settings.TitleTooLong && (IndexableStatus?) url.IndexableStatus == IndexableStatus.Indexable,
                TitleTooLongNotIndexable = url.TitleLength is null ? false : url.TitleLength > _websiteAuditCrawl.Settings.TitleTooLong && (IndexableStatus?) url.IndexableStatus != IndexableStatus.Indexable,
                TitleTooShort = url.TitleLength is null ? false : url.TitleLength > 0 && url.TitleLength < _websiteAuditCrawl.Settings.TitleTooShort,
                TitleTooShortIndexable = url.TitleLength is null ? false : url.TitleLength > 0 && url.TitleLength < _websiteAuditCrawl.Settings.TitleTooShort && (IndexableStatus?) url.IndexableStatus == IndexableStatus.Indexable,
                TitleTooShortNotIndexable = url.TitleLength is null ? false : url.TitleLength > 0 && url.TitleLength < _websiteAuditCrawl.Settings.TitleTooShort && (IndexableStatus?) url.IndexableStatus != IndexableStatus.Indexable,
                TitleMissing = url.TitleCount is null || url.TitleCount == 0,
                TitleMissingIndexable = (url.TitleCount is null || url.TitleCount == 0) && (IndexableStatus?) url.IndexableStatus == IndexableStatus.Indexable,
                TitleMissingNotIndexable = (url.TitleCount is null || url.TitleCount == 0) && (IndexableStatus?) url.IndexableStatus != IndexableStatus.Indexable,
                TitleEmpty = url.TitleCount > 0 && (url.TitleLength is null || url.TitleLength == 0),
                TitleEmptyIndexable = url.TitleCount > 0 && (url.TitleLength is null || url.TitleLength == 0) && (IndexableStatus?) url.IndexableStatus == IndexableStatus.Indexable,
                TitleEmptyNotIndexable = url.TitleCount > 0 && (url.TitleLength is null || url.TitleLength == 0) && (IndexableStatus?) url.IndexableStatus != IndexableStatus.Indexable,
                TitleMetaDescriptionDuplicated = (bool?) url.TitleMetaDescriptionDuplicated == true,
                TitleMetaDescriptionDuplicatedIndexable = (bool?) url.TitleMetaDescriptionDuplicated == true && (IndexableStatus?) url.IndexableStatus == IndexableStatus.Indexable,
                TitleMetaDescriptionDuplicatedNotIndexable = (bool?) url.TitleMetaDescriptionDuplicated == true && (IndexableStatus?) url.IndexableStatus != IndexableStatus.Indexable,
                TitleFoundMoreThanOnce = ((bool?)url.TitleFoundMoreThanOnce) == true,
                TitleFoundMoreThanOnceIndexable = ((bool?) url.TitleFoundMoreThanOnce) == true && (IndexableStatus?) url.IndexableStatus == IndexableStatus.Indexable,
                TitleFoundMoreThanOnceNotIndexable = ((bool?) url.TitleFoundMoreThanOnce) == true && (IndexableStatus?) url.IndexableStatus != IndexableStatus.Indexable,
                Header1Missing = url.Header1Count is null || url.Header1Count == 0,
                Header1MissingIndexable = (url.Header1Count is null || url.Header1Count == 0) && (IndexableStatus?) url.IndexableStatus == IndexableStatus.Indexable,
                Header1MissingNotIndexable = (url.Header1Count is null || url.Header1Count == 0) && (IndexableStatus?) url.IndexableStatus != IndexableStatus.Indexable,
                Header1Empty = url.Header1Count > 0 && (url.Header1Length is null || url.Header1Length == 0),
                Header1EmptyIndexable =url.Header1Count > 0 && (url.Header1Length is null || url.Header1Length == 0) && (IndexableStatus?) url.IndexableStatus == IndexableStatus.Indexable,
                Header1EmptyNotIndexable =url.Header1Count > 0 && (url.Header1Length is null || url.Header1Length == 0) && (IndexableStatus?) url.IndexableStatus != IndexableStatus.Indexable,
                Header1FoundMoreThanOnce = ((bool?)url.Header1FoundMoreThanOnce) == true,
                Header1FoundMoreThanOnceIndexable = ((bool?) url.Header1FoundMoreThanOnce) == true && (IndexableStatus?) url.IndexableStatus == IndexableStatus.Indexable,
                Header1FoundMoreThanOnceNotIndexable = ((bool?) url.Header1FoundMoreThanOnce) == true && (IndexableStatus?) url.IndexableStatus != IndexableStatus.Indexable,
                MetaDescriptionFoundMoreThanOnce = ((bool?) url.MetaDescriptionFoundMoreThanOnce) == true,
                MetaDescriptionFoundMoreThanOnceIndexable = ((bool?) url.MetaDescriptionFoundMoreThanOnce) == true && (IndexableStatus?) url.IndexableStatus == IndexableStatus.Indexable,
                MetaDescriptionFoundMoreThanOnceNotIndexable = ((bool?) url.MetaDescriptionFoundMoreThanOnce) == true && (IndexableStatus?) url.IndexableStatus != IndexableStatus.Indexable,
                MetaDescriptionMissing =  url.MetaDescriptionCount.HasValue == false ||  url.MetaDescriptionCount == 0,
                MetaDescriptionMissingIndexable =  (url.MetaDescriptionCount.HasValue == false ||  url.MetaDescriptionCount == 0) && (IndexableStatus?) url.IndexableStatus == IndexableStatus.Indexable,
                MetaDescriptionMissingNotIndexable =  (url.MetaDescriptionCount.HasValue == false ||  url.MetaDescriptionCount == 0) && (IndexableStatus?) url.IndexableStatus != IndexableStatus.Indexable,
                MetaDescriptionEmpty =  url.MetaDescriptionCount > 0  && (url.MetaDescriptionLength is null || url.MetaDescriptionLength == 0),
                MetaDescriptionEmptyIndexable=  url.MetaDescriptionCount > 0  && (url.MetaDescriptionLength is null || url.MetaDescriptionLength == 0) && (IndexableStatus?) url.IndexableStatus == IndexableStatus.Indexable,
                MetaDescriptionEmptyNotIndexable=  url.MetaDescriptionCount > 0  && (url.MetaDescriptionLength is null || url.MetaDescriptionLength == 0) && (IndexableStatus?) url.IndexableStatus != IndexableStatus.Indexable,
                MetaDescriptionTooLong = url.MetaDescriptionCount > 0 && url.MetaDescriptionLength > _websiteAuditCrawl.Settings.MetaDescriptionTooLong,
                MetaDescriptionTooLongIndexable = url.MetaDescriptionCount > 0 && url.MetaDescriptionLength > _websiteAuditCrawl.Settings.MetaDescriptionTooLong && (IndexableStatus?) url.IndexableStatus == IndexableStatus.Indexable,
                MetaDescriptionTooLongNotIndexable = url.MetaDescriptionCount > 0 && url.MetaDescriptionLength > _websiteAuditCrawl.Settings.MetaDescriptionTooLong && (IndexableStatus?) url.IndexableStatus != IndexableStatus.Indexable,
                MetaDescriptionTooShort = url.MetaDescriptionCount > 0 && url.MetaDescriptionLength.HasValue == true && url.MetaDescriptionLength > 0 && url.MetaDescriptionLength < _websiteAuditCrawl.Settings.MetaDescriptionTooShort,
                MetaDescriptionTooShortIndexable = url.MetaDescriptionCount > 0 && url.MetaDescriptionLength.HasValue == true && url.MetaDescriptionLength > 0 && url.MetaDescriptionLength < _websiteAuditCrawl.Settings.MetaDescriptionTooShort && (IndexableStatus?) url.IndexableStatus == IndexableStatus.Indexable,
                MetaDescriptionTooShortNotIndexable = url.MetaDescriptionCount > 0 && url.MetaDescriptionLength.HasValue == true && url.MetaDescriptionLength > 0 && url.MetaDescriptionLength < _websiteAuditCrawl.Settings.MetaDescriptionTooShort && (IndexableStatus?) url.IndexableStatus != IndexableStatus.Indexable,
                TotalImagesElements = url.Images ?? 0,
                ImagesMissingAltText = (url.ImagesWithoutAltText ?? 0) > 0 ? url.ImagesWithoutAltText.GetValueOrDefault() : 0,
                UrlsWithImagesWithoutAltText = (url.ImagesWithoutAltText ?? 0) > 0,
                UrlsWithImagesWithoutAltTextIndexable = (url.ImagesWithoutAltText ?? 0) > 0 && (IndexableStatus?) url.IndexableStatus == IndexableStatus.Indexable,
                UrlsWithImagesWithoutAltTextNotIndexable = (url.ImagesWithoutAltText ?? 0) > 0 && (IndexableStatus?) url.IndexableStatus != IndexableStatus.Indexable,
                ContainsFormWithGetMethod = (bool?) url.ContainsFormWithGetMethod == true,
                ContainsFormWithGetMethodIndexable = (bool?) url.ContainsFormWithGetMethod == true && (IndexableStatus?) url.IndexableStatus == IndexableStatus.Indexable,
                ContainsFormWithGetMethodNotIndexable = (bool?) url.ContainsFormWithGetMethod == true && (IndexableStatus?) url.IndexableStatus != IndexableStatus.Indexable,
                HasMoreThanOneGoogleAnalyticsCode = (url.GoogleAnalyticsCodeCount ?? 0) > 1,
                HasMoreThanOneGoogleAnalyticsCodeIndexable = (url.GoogleAnalyticsCodeCount ?? 0) > 1 && (IndexableStatus?) url.IndexableStatus == IndexableStatus.Indexable,
                HasMoreThanOneGoogleAnalyticsCodeNotIndexable = (url.GoogleAnalyticsCodeCount ?? 0) > 1 && (IndexableStatus?) url.IndexableStatus != IndexableStatus.Indexable,
                HasMoreThanOneGoogleTagManagerCode = (url.GoogleTagManagerCount ?? 0) > 1,
                HasMoreThanOneGoogleTagManagerCodeIndexable = (url.GoogleTagManagerCount ?? 0) > 1 && (IndexableStatus?) url.IndexableStatus == IndexableStatus.Indexable,
                HasMoreThanOneGoogleTagManagerCodeNotIndexable = (url.GoogleTagManagerCount ?? 0) > 1 && (IndexableStatus?) url.IndexableStatus != IndexableStatus.Indexable,
                NoGoogleAnalyticsCodeFound = url.GoogleAnalyticsCodeCount is null || url.GoogleAnalyticsCodeCount == 0,
                NoGoogleAnalyticsCodeFoundIndexable = (url.GoogleAnalyticsCodeCount is null || url.GoogleAnalyticsCodeCount == 0) && (IndexableStatus?) url.IndexableStatus == IndexableStatus.Indexable,
                NoGoogleAnalyticsCodeFoundNotIndexable = (url.GoogleAnalyticsCodeCount is null || url.GoogleAnalyticsCodeCount == 0) && (IndexableStatus?) url.IndexableStatus != IndexableStatus.Indexable,
                NoGoogleTagManagerCodeFound = url.GoogleTagManagerCount is null || url.GoogleTagManagerCount == 0,
                NoGoogleTagManagerCodeFoundIndexable = (url.GoogleTagManagerCount is null || url.GoogleTagManagerCount == 0) && (IndexableStatus?) url.IndexableStatus == IndexableStatus.Indexable,
                NoGoogleTagManagerCodeFoundNotIndexable = (url.GoogleTagManagerCount is null || url.GoogleTagManagerCount == 0) && (IndexableStatus?) url.IndexableStatus != IndexableStatus.Indexable,
            };

            // These hints are counted once per URL with no indexability split, so a URL with, for
            // example, 5 broken resources adds 1 to the counter, not 5.
            if (data.BrokenResources)
                _statistics.BrokenResources++;

            if (data.ContainsBrokenLink)
                _statistics.ContainsBrokenLink++;

            if (data.ContainsRedirectLink)
                _statistics.ContainsRedirectLink++;

            if (data.StillContainsPagination)
                _statistics.ContainsRedirectLink++;

            // Only a count of 2 or more raises this hint; a single card or none adds nothing.
            if (data.HasMoreThanOneTwitterCard)
                _statistics.HasMoreThanOneTwitterCard++;

            // Pattern used by most hints below: the base counter rises for every flagged URL, then
            // exactly one of the two sub-counters rises. The else branch fires when the status is
            // anything but Indexable, including null, which matches the NotIndexable flag's
            // definition. For each hint, the Indexable count plus the NotIndexable count therefore
            // equals the base count.
            if (data.HeadElementContainsNoScript)
            {
                _statistics.HeadElementContainsNoScript++;

                if (data.HeadElementContainsNoScriptIndexable)
                {
                    _statistics.HeadElementContainsNoScriptIndexable++;
                }
                else
                {
                    _statistics.HeadElementContainsNoScriptNotIndexable++;
                }
            }

            // Tested independently of the plain noscript hint, so one URL can raise both the plain
            // noscript counters and the with-image counters.
            if (data.HeadElementContainsNoScriptWithImage)
            {
                _statistics.HeadElementContainsNoScriptWithImage++;

                if (data.HeadElementContainsNoScriptWithImageIndexable)
                {
                    _statistics.HeadElementContainsNoScriptWithImageIndexable++;
                }
                else
                {
                    _statistics.HeadElementContainsNoScriptWithImageNotIndexable++;
                }
            }


            // A null ContainsInvalidHeadElements counts as false for the base flag and for both
            // variants.
            if (data.ContainsInvalidHeadElements)
            {
                _statistics.ContainsInvalidHeadElements++;

                if (data.ContainsInvalidHeadElementsIndexable)
                {
                    _statistics.ContainsInvalidHeadElementsIndexable++;
                }
                else
                {
                    _statistics.ContainsInvalidHeadElementsNotIndexable++;
                }
            }


            // A FileByteSize of null or 0 is reported as a no-content URL under the NoContentUrls
            // counters, whose names differ from the HasNoFileSize flags. Any positive size adds
            // nothing here.
            if (data.HasNoFileSize)
            {
                _statistics.NoContentUrls++;
                if (data.HasNoFileSizeIndexable)
                {
                    _statistics.NoContentUrlsIndexable++;
                }
                else
                {
                    _statistics.NoContentUrlsNotIndexable++;
                }
            }


            // The flag is true only when BaseUrlMalformedOrEmpty is true; null or false leaves all
            // three counters unchanged.
            if (data.BaseUrlMalformedOrEmpty)
            {
                _statistics.BaseUrlMalformedOrEmpty++;

                if (data.BaseUrlMalformedOrEmptyIndexable)
                {
                    _statistics.BaseUrlMalformedOrEmptyIndexable++;
                }
                else
                {
                    _statistics.BaseUrlMalformedOrEmptyNotIndexable++;
                }
            }

            // Counts URLs whose BaseFoundMoreThanOnce is true, split by indexability like the
            // other hints.
            if (data.BaseFoundMoreThanOnce)
            {
                _statistics.BaseFoundMoreThanOnce++;

                if (data.BaseFoundMoreThanOnceIndexable)
                {
                    _statistics.BaseFoundMoreThanOnceIndexable++;
                }
                else
                {
                    _statistics.BaseFoundMoreThanOnceNotIndexable++;
                }

                // The differs check sits inside the more-than-once block. A URL whose
                // BaseFoundMoreThanOnceAndDiffers is true but whose BaseFoundMoreThanOnce is not
                // true adds nothing to the differs counters. Moving this block out would change
                // those totals.
                if (data.BaseFoundMoreThanOnceAndDiffers)
                {
                    _statistics.BaseFoundMoreThanOnceAndDiffers++;
                    if (data.BaseFoundMoreThanOnceAndDiffersIndexable)
                    {
                        _statistics.BaseFoundMoreThanOnceAndDiffersIndexable++;
                    }
                    else
                    {
                        _statistics.BaseFoundMoreThanOnceAndDiffersNotIndexable++;
                    }
                }
            }

            // The comparison with the Header1TooLong setting is strict. With a setting of 10, an
            // H1 of 11 words counts and one of exactly 10 words does not.
            if (data.Header1TooLong)
            {
                _statistics.Header1TooLong++;
                if (data.Header1TooLongIndexable)
                {
                    _statistics.Header1TooLongIndexable++;
                }
                else
                {
                    _statistics.Header1TooLongNotIndexable++;
                }
            }

            // A word count of zero is excluded by the > 0 test, so a page without H1 words is not
            // also reported as too short. With a Header1TooShort setting of 3, counts of 1 and 2
            // are counted, while 0 and 3 are not.
            if (data.Header1TooShort)
            {
                _statistics.Header1TooShort++;
                if (data.Header1TooShortIndexable)
                {
                    _statistics.Header1TooShortIndexable++;
                }
                else
                {
                    _statistics.Header1TooShortNotIndexable++;
                }
            }

            // A null TitleLength yields false through the conditional before any comparison runs.
            // Because ?: binds more loosely than &&, the status test in the Indexable variants
            // belongs to the non-null branch. Each variant reads as length not null, length above
            // the limit, and the status check.
            if (data.TitleTooLong)
            {
                _statistics.TitleTooLong++;
                if (data.TitleTooLongIndexable)
                {
                    _statistics.TitleTooLongIndexable++;
                }
                else
                {
                    _statistics.TitleTooLongNotIndexable++;
                }
            }

            // With a TitleTooShort setting of 30, lengths 1 to 29 are counted and 30 is not. A
            // length of 0 is never counted here; with a title element present, it falls under
            // TitleEmpty instead.
            if (data.TitleTooShort)
            {
                _statistics.TitleTooShort++;
                if (data.TitleTooShortIndexable)
                {
                    _statistics.TitleTooShortIndexable++;
                }
                else
                {
                    _statistics.TitleTooShortNotIndexable++;
                }
            }

            // Missing means TitleCount is null or 0, while TitleEmpty requires TitleCount > 0, so
            // a URL raises at most one of these two hints.
            if (data.TitleMissing)
            {
                _statistics.TitleMissing++;
                if (data.TitleMissingIndexable)
                {
                    _statistics.TitleMissingIndexable++;
                }
                else
                {
                    _statistics.TitleMissingNotIndexable++;
                }
            }

            // Empty means at least one title element was counted but TitleLength is null or 0.
            if (data.TitleEmpty)
            {
                _statistics.TitleEmpty++;
                if (data.TitleEmptyIndexable)
                {
                    _statistics.TitleEmptyIndexable++;
                }
                else
                {
                    _statistics.TitleEmptyNotIndexable++;
                }
            }

            // True only when TitleMetaDescriptionDuplicated is true; null counts as false.
            if (data.TitleMetaDescriptionDuplicated)
            {
                _statistics.TitleMetaDescriptionDuplicated++;
                if (data.TitleMetaDescriptionDuplicatedIndexable)
                {
                    _statistics.TitleMetaDescriptionDuplicatedIndexable++;
                }
                else
                {
                    _statistics.TitleMetaDescriptionDuplicatedNotIndexable++;
                }
            }

            // True only when TitleFoundMoreThanOnce is true; null counts as false.
            if (data.TitleFoundMoreThanOnce)
            {
                _statistics.TitleFoundMoreThanOnce++;
                if (data.TitleFoundMoreThanOnceIndexable)
                {
                    _statistics.TitleFoundMoreThanOnceIndexable++;
                }
                else
                {
                    _statistics.TitleFoundMoreThanOnceNotIndexable++;
                }
            }

            // Same split as for the title: Header1Missing needs Header1Count to be null or 0, and
            // Header1Empty needs a positive count, so the two never overlap for one URL.
            if (data.Header1Missing)
            {
                _statistics.Header1Missing++;
                if (data.Header1MissingIndexable)
                {
                    _statistics.Header1MissingIndexable++;
                }
                else
                {
                    _statistics.Header1MissingNotIndexable++;
                }
            }

            // Emptiness is judged by Header1Length here, while the too-long and too-short hints
            // above use Header1WordCount. The two measures are taken from separate properties.
            if (data.Header1Empty)
            {
                _statistics.Header1Empty++;
                if (data.Header1EmptyIndexable)
                {
                    _statistics.Header1EmptyIndexable++;
                }
                else
                {
                    _statistics.Header1EmptyNotIndexable++;
                }
            }

            // True only when Header1FoundMoreThanOnce is true; null counts as false.
            if (data.Header1FoundMoreThanOnce)
            {
                _statistics.Header1FoundMoreThanOnce++;
                if (data.Header1FoundMoreThanOnceIndexable)
                {
                    _statistics.Header1FoundMoreThanOnceIndexable++;
                }
                else
                {
                    _statistics.Header1FoundMoreThanOnceNotIndexable++;
                }
            }

            // True only when MetaDescriptionFoundMoreThanOnce is true. This is checked
            // independently of the missing, empty and length hints below.
            if (data.MetaDescriptionFoundMoreThanOnce)
            {
                _statistics.MetaDescriptionFoundMoreThanOnce++;
                if (data.MetaDescriptionFoundMoreThanOnceIndexable)
                {
                    _statistics.MetaDescriptionFoundMoreThanOnceIndexable++;
                }
                else
                {
                    _statistics.MetaDescriptionFoundMoreThanOnceNotIndexable++;
                }
            }


            // HasValue == false has the same meaning as is null here. This test sits outside the
            // if/else chain below. Because Empty, TooLong and TooShort each require
            // MetaDescriptionCount > 0, a missing description raises none of them.
            if (data.MetaDescriptionMissing)
            {
                _statistics.MetaDescriptionMissing++;
                if (data.MetaDescriptionMissingIndexable)
                {
                    _statistics.MetaDescriptionMissingIndexable++;
                }
                else
                {
                    _statistics.MetaDescriptionMissingNotIndexable++;
                }
            }


            // Empty, TooLong and TooShort are mutually exclusive through this chain: emptiness
            // wins, then a length over the limit, then a length under the limit. Example with
            // limits of 70 and 160 and a count of 1: length 0 is Empty, length 200 is TooLong,
            // length 50 is TooShort, and length 100 raises nothing.
            if (data.MetaDescriptionEmpty)
            {
                _statistics.MetaDescriptionEmpty++;
                if (data.MetaDescriptionEmptyIndexable)
                {
                    _statistics.MetaDescriptionEmptyIndexable++;
                }
                else
                {
                    _statistics.MetaDescriptionEmptyNotIndexable++;
                }
            }
            else
            {
                // TooLong needs a positive count and a length strictly above the
                // MetaDescriptionTooLong setting. A null length fails the lifted > comparison and
                // falls through to the too-short check, which also fails for null.
                if (data.MetaDescriptionTooLong)
                {
                    _statistics.MetaDescriptionTooLong++;
                    if (data.MetaDescriptionTooLongIndexable)
                    {
                        _statistics.MetaDescriptionTooLongIndexable++;
                    }
                    else
                    {
                        _statistics.MetaDescriptionTooLongNotIndexable++;
                    }
                }
                else
                {
                    // The HasValue and > 0 tests keep a null or zero length from counting as too
                    // short. With a positive count, such a URL was already taken by the empty
                    // branch.
                    if (data.MetaDescriptionTooShort)
                    {
                        _statistics.MetaDescriptionTooShort++;
                        if (data.MetaDescriptionTooShortIndexable)
                        {
                            _statistics.MetaDescriptionTooShortIndexable++;
                        }
                        else
                        {
                            _statistics.MetaDescriptionTooShortNotIndexable++;
                        }
                    }
                }
            }

            // Added for every URL, with null adding 0, so the total also includes pages where
            // every image has alt text.
            _statistics.TotalImagesElements += url.Images.GetValueOrDefault(); // amount of images on whole website

            // ImagesMissingAltText is the per-URL count with null and negative values turned into
            // 0, so this block runs only for a positive count. Example: 3 images without alt text
            // add 3 to ImagesMissingAltText, 1 to UrlsWithImagesWithoutAltText, and 1 to either
            // the Indexable or the NotIndexable counter.
            if (data.ImagesMissingAltText > 0)
            {
                _statistics.ImagesMissingAltText += data.ImagesMissingAltText;
                _statistics.UrlsWithImagesWithoutAltText++;

                if (data.UrlsWithImagesWithoutAltTextIndexable)
                {
                    _statistics.UrlsWithImagesWithoutAltTextIndexable++;
                }
                else
                {
                    _statistics.UrlsWithImagesWithoutAltTextNotIndexable++;
                }
            }

            // True only when ContainsFormWithGetMethod is true; null counts as false through the
            // bool? cast.
            if (data.ContainsFormWithGetMethod)
            {
                _statistics.ContainsFormWithGetMethod++;
                if (data.ContainsFormWithGetMethodIndexable)
                {
                    _statistics.ContainsFormWithGetMethodIndexable++;
                }
                else
                {
                    _statistics.ContainsFormWithGetMethodNotIndexable++;
                }
            }


            // A null count is read as 0. A count of exactly 1 raises neither this hint nor the
            // none-found hint below.
            if (data.HasMoreThanOneGoogleAnalyticsCode) // more than one analytics code is a problem
            {
                _statistics.HasMoreThanOneGoogleAnalyticsCode++;
                if (data.HasMoreThanOneGoogleAnalyticsCodeIndexable)
                {
                    _statistics.HasMoreThanOneGoogleAnalyticsCodeIndexable++;
                }
                else
                {
                    _statistics.HasMoreThanOneGoogleAnalyticsCodeNotIndexable++;
                }
            }

            // Same rule for the tag manager count: 2 or more raises this hint, and 1 raises
            // nothing.
            if (data.HasMoreThanOneGoogleTagManagerCode) // more than one analytics code is a problem
            {
                _statistics.HasMoreThanOneGoogleTagManagerCode++;
                if (data.HasMoreThanOneGoogleTagManagerCodeIndexable)
                {
                    _statistics.HasMoreThanOneGoogleTagManagerCodeIndexable++;
                }
                else
                {
                    _statistics.HasMoreThanOneGoogleTagManagerCodeNotIndexable++;
                }
            }

            // Null and 0 both count as none found, matching the ?? 0 reading above. A count of 0
            // raises this hint, 1 raises neither hint, and 2 raises only the more-than-one hint.
            if (data.NoGoogleAnalyticsCodeFound)
            {
                _statistics.NoGoogleAnalyticsCodeFound++;
                if (data.NoGoogleAnalyticsCodeFoundIndexable)
                {
                    _statistics.NoGoogleAnalyticsCodeFoundIndexable++;
                }
                else
                {
                    _statistics.NoGoogleAnalyticsCodeFoundNotIndexable++;
                }
            }

            // Same rule for the tag manager count: null or 0 raises this hint.
            if (data.NoGoogleTagManagerCodeFound)
            {
                _statistics.NoGoogleTagManagerCodeFound++;
                if (data.NoGoogleTagManagerCodeFoundIndexable)
                {
                    _statistics.NoGoogleTagManagerCodeFoundIndexable++;
                }
                else
                {
                    _statistics.NoGoogleTagManagerCodeFoundNotIndexable++;
                }
            }
        }

        /// <summary>
        /// Counts URLs, not savings: each metric adds 1 when the URL's value is above zero, however
        /// large that value is, and nothing when it is null, zero or negative. These hints keep no
        /// Indexable or NotIndexable split.
        /// </summary>
        private void CollectPerformanceUrlData(UrlResource url, HintStatistics templateHintStatistics)
        {
            // With DoFrontend off in the crawl Settings, this method changes no performance
            // counter for any URL.
            if (!_websiteAuditCrawl.Settings.DoFrontend)
                return;

            // For a numeric value, HasValue && Value > 0 gives the same result as the
            // GetValueOrDefault() > 0 form used below, since the default for null is 0.
            if (url.RenderBlockingSavings.HasValue && url.RenderBlockingSavings.Value > 0)
                _statistics.EliminateRenderBlockingResources++;

            if (url.ResourcesDoNotUseHTTP2.HasValue && url.ResourcesDoNotUseHTTP2.Value > 0)
                _statistics.UseHTTP2ForItsOwnResources++;

            if (url.NextGenFormatSaving.HasValue && url.NextGenFormatSaving.Value > 0)
                _statistics.ServeImagesInNextGenFormats++;

            if (url.ProperlySizeImages.HasValue && url.ProperlySizeImages.Value > 0)
                _statistics.ProperlySizeImages++;

            if (url.DeferOffscreenImages.HasValue && url.DeferOffscreenImages.Value > 0)
                _statistics.DeferOffscreenImages++;

            // A URL is counted once if it has any identical CSS resources; for example, 4
            // identical files still add 1.
            if (url.IdenticalCssResources.GetValueOrDefault() > 0)
                _statistics.IdenticalCssResources++;

            // Same rule for JavaScript: any positive count of identical JS resources adds exactly
            // 1 for this URL.
            if (url.IdenticalJsResources.GetValueOrDefault() > 0)
                _statistics.IdenticalJsResources++;
        }
    }
}
