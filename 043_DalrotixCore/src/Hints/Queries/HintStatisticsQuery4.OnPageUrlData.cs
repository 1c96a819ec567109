/*
 * Tallies one crawled page's on-page findings into a shared HintStatistics object by incrementing
 * its counters in place. Most findings bump a total and then one of two split counters, chosen by
 * whether the page's IndexableStatus is Indexable. Length and word-count limits are read from
 * _websiteAuditCrawl.Settings on each call, so the settings object must be set before the first
 * page is processed. The method returns nothing, so a caller only sees results by reading the same
 * HintStatistics instance after the pages have been passed through.
 */
using System.Collections.Concurrent;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Internal;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Hints.Queries
{
    internal partial class HintStatisticsQuery4 : AuditLoggerBase, IDatabaseQuery<HintStatistics>
    {
        /// <summary>
        /// Both arguments are dereferenced without a null check, so neither may be null. The checks
        /// are independent of each other except where nested or chained, so one page can raise many
        /// counters in a single call.
        /// </summary>
        private void CollectOnPageUrlData(UrlResource url, HintStatistics hintStatistics)
        {
            // These first checks bump only a page total and keep no indexable split, unlike the
            // checks from the noscript block onward.
            if (url.BrokenResourceCount > 0)
                hintStatistics.BrokenResources++;

            if (url.OutgoingBrokenLinkCount > 0)
                hintStatistics.ContainsBrokenLink++;

            if (url.OutgoingRedirectLinkCount > 0)
                hintStatistics.ContainsRedirectLink++;

            if (url.ContainPaginationsHtmlElementWithoutCanonical == true)
                hintStatistics.ContainsRedirectLink++;

            // A page with exactly one Twitter card is not counted; only two or more are.
            if (url.TwitterCardCount > 1)
                hintStatistics.HasMoreThanOneTwitterCard++;

            // Comparing a nullable flag with true treats null as false, so pages where the flag
            // was never set are skipped. In every split below, any status other than Indexable
            // goes to the NotIndexable counter, so each page that raises a total also raises
            // exactly one of its two split counters.
            if (url.HeadElementContainsNoScript == true)
            {
                hintStatistics.HeadElementContainsNoScript++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                    hintStatistics.HeadElementContainsNoScriptIndexable++;
                else
                    hintStatistics.HeadElementContainsNoScriptNotIndexable++;
            }

            if (url.HeadElementContainsNoScriptWithImage == true)
            {
                hintStatistics.HeadElementContainsNoScriptWithImage++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                    hintStatistics.HeadElementContainsNoScriptWithImageIndexable++;
                else
                    hintStatistics.HeadElementContainsNoScriptWithImageNotIndexable++;
            }

            if (url.ContainsInvalidHeadElements == true)
            {
                hintStatistics.ContainsInvalidHeadElements++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                    hintStatistics.ContainsInvalidHeadElementsIndexable++;
                else
                    hintStatistics.ContainsInvalidHeadElementsNotIndexable++;
            }

            // A null size and a zero size are both treated as a page with no content.
            if (url.FileByteSize == null || url.FileByteSize == 0)
            {
                hintStatistics.NoContentUrls++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                    hintStatistics.NoContentUrlsIndexable++;
                else
                    hintStatistics.NoContentUrlsNotIndexable++;
            }

            if (url.BaseUrlMalformedOrEmpty == true)
            {
                hintStatistics.BaseUrlMalformedOrEmpty++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                    hintStatistics.BaseUrlMalformedOrEmptyIndexable++;
                else
                    hintStatistics.BaseUrlMalformedOrEmptyNotIndexable++;
            }

            // The differs counters are only reached inside this block, so they can never exceed
            // the BaseFoundMoreThanOnce counters.
            if (url.BaseFoundMoreThanOnce == true)
            {
                hintStatistics.BaseFoundMoreThanOnce++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                    hintStatistics.BaseFoundMoreThanOnceIndexable++;
                else
                    hintStatistics.BaseFoundMoreThanOnceNotIndexable++;

                //not all base elements that are found more than once are different
                if (url.BaseFoundMoreThanOnceAndDiffers == true)
                {
                    hintStatistics.BaseFoundMoreThanOnceAndDiffers++;
                    if (url.IndexableStatus == IndexableStatus.Indexable)
                        hintStatistics.BaseFoundMoreThanOnceAndDiffersIndexable++;
                    else
                        hintStatistics.BaseFoundMoreThanOnceAndDiffersNotIndexable++;
                }
            }

            // This limit and the too-short limit below are measured in words, while the empty
            // check further down uses Header1Length.
            if (url.Header1WordCount > _websiteAuditCrawl.Settings.Header1TooLong)
            {
                hintStatistics.Header1TooLong++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                    hintStatistics.Header1TooLongIndexable++;
                else
                    hintStatistics.Header1TooLongNotIndexable++;
            }

            // A word count of zero matches neither length check; it is left to the missing and
            // empty checks. For example, if Header1TooShort were 3, a heading of 2 words counts
            // here but one of 0 words does not.
            if (url.Header1WordCount > 0 && url.Header1WordCount < _websiteAuditCrawl.Settings.Header1TooShort)
            {
                hintStatistics.Header1TooShort++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                    hintStatistics.Header1TooShortIndexable++;
                else
                    hintStatistics.Header1TooShortNotIndexable++;
            }
            // TitleLength is nullable, and a lifted comparison with null yields false, so a page
            // with no recorded length skips both length checks. These checks run whether or not
            // TitleCount shows a title.
            if (url.TitleLength > _websiteAuditCrawl.Settings.TitleTooLong)
            {
                hintStatistics.TitleTooLong++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                    hintStatistics.TitleTooLongIndexable++;
                else
                    hintStatistics.TitleTooLongNotIndexable++;
            }
            // The lower bound of 0 keeps empty titles out of the too-short count. For example, if
            // TitleTooShort were 30, a length of 12 counts here but a length of 0 does not.
            if (url.TitleLength > 0 && url.TitleLength < _websiteAuditCrawl.Settings.TitleTooShort)
            {
                hintStatistics.TitleTooShort++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                    hintStatistics.TitleTooShortIndexable++;
                else
                    hintStatistics.TitleTooShortNotIndexable++;
            }

            // Missing and empty are exclusive: a null or zero TitleCount is counted as missing
            // here, while the empty check below needs TitleCount above zero.
            if (url.TitleCount == null || url.TitleCount == 0)
            {
                hintStatistics.TitleMissing++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                    hintStatistics.TitleMissingIndexable++;
                else
                    hintStatistics.TitleMissingNotIndexable++;
            }

            // A lifted comparison with a null TitleCount yields false, so a page already counted
            // as missing never reaches the empty check.
            if (url.TitleCount > 0)
            {
                if (url.TitleLength == null || url.TitleLength == 0)
                {
                    hintStatistics.TitleEmpty++;
                    if (url.IndexableStatus == IndexableStatus.Indexable)
                        hintStatistics.TitleEmptyIndexable++;
                    else
                        hintStatistics.TitleEmptyNotIndexable++;
                }
            }
            if (url.TitleMetaDescriptionDuplicated == true)
            {
                hintStatistics.TitleMetaDescriptionDuplicated++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                    hintStatistics.TitleMetaDescriptionDuplicatedIndexable++;
                else
                    hintStatistics.TitleMetaDescriptionDuplicatedNotIndexable++;
            }

            if (url.TitleFoundMoreThanOnce == true)
            {
                hintStatistics.TitleFoundMoreThanOnce++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                    hintStatistics.TitleFoundMoreThanOnceIndexable++;
                else
                    hintStatistics.TitleFoundMoreThanOnceNotIndexable++;
            }

            // The same missing/empty split as for titles, using Header1Count and Header1Length.
            if (url.Header1Count == null || url.Header1Count == 0)
            {
                hintStatistics.Header1Missing++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                    hintStatistics.Header1MissingIndexable++;
                else
                    hintStatistics.Header1MissingNotIndexable++;
            }

            if (url.Header1Count > 0)
            {
                if (url.Header1Length == null || url.Header1Length == 0)
                {
                    hintStatistics.Header1Empty++;
                    if (url.IndexableStatus == IndexableStatus.Indexable)
                        hintStatistics.Header1EmptyIndexable++;
                    else
                        hintStatistics.Header1EmptyNotIndexable++;
                }
            }
            if (url.Header1FoundMoreThanOnce == true)
            {
                hintStatistics.Header1FoundMoreThanOnce++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                    hintStatistics.Header1FoundMoreThanOnceIndexable++;
                else
                    hintStatistics.Header1FoundMoreThanOnceNotIndexable++;
            }

            // This duplicate check stands apart from the meta description chain below, so a page
            // can be counted both here and as empty, too long or too short.
            if (url.MetaDescriptionFoundMoreThanOnce == true)
            {
                hintStatistics.MetaDescriptionFoundMoreThanOnce++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                    hintStatistics.MetaDescriptionFoundMoreThanOnceIndexable++;
                else
                    hintStatistics.MetaDescriptionFoundMoreThanOnceNotIndexable++;
            }

            if (url.MetaDescriptionCount == null || url.MetaDescriptionCount == 0)
            {
                hintStatistics.MetaDescriptionMissing++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                    hintStatistics.MetaDescriptionMissingIndexable++;
                else
                    hintStatistics.MetaDescriptionMissingNotIndexable++;
            }

            // Unlike the title checks, all meta description length checks sit inside this count
            // guard and form one else-if chain. A page is therefore counted in at most one of
            // Empty, TooLong and TooShort, and a page with no meta description in none of them.
            if (url.MetaDescriptionCount > 0)
            {
                if (url.MetaDescriptionLength == null || url.MetaDescriptionLength == 0)
                {
                    hintStatistics.MetaDescriptionEmpty++;
                    if (url.IndexableStatus == IndexableStatus.Indexable)
                        hintStatistics.MetaDescriptionEmptyIndexable++;
                    else
                        hintStatistics.MetaDescriptionEmptyNotIndexable++;
                }
                else if (url.MetaDescriptionLength > _websiteAuditCrawl.Settings.MetaDescriptionTooLong)
                {
                    // Reached only with a non-zero length. If MetaDescriptionTooLong were 160, a
                    // length of 161 counts here and a length of 160 falls through to the too-short
                    // test.
                    hintStatistics.MetaDescriptionTooLong++;
                    if (url.IndexableStatus == IndexableStatus.Indexable)
                        hintStatistics.MetaDescriptionTooLongIndexable++;
                    else
                        hintStatistics.MetaDescriptionTooLongNotIndexable++;
                }
                else if (url.MetaDescriptionLength > 0 && url.MetaDescriptionLength < _websiteAuditCrawl.Settings.MetaDescriptionTooShort)
                {
                    // Reached only when the length is non-zero and not over the upper limit, so
                    // the check for a length above 0 in the condition never rejects a page at this
                    // point.
                    hintStatistics.MetaDescriptionTooShort++;
                    if (url.IndexableStatus == IndexableStatus.Indexable)
                        hintStatistics.MetaDescriptionTooShortIndexable++;
                    else
                        hintStatistics.MetaDescriptionTooShortNotIndexable++;
                }
            }

            // A null image count adds nothing to the running total of image elements.
            hintStatistics.TotalImagesElements += url.Images ?? 0;

            // Two different units are kept here: ImagesMissingAltText sums images across pages,
            // while the UrlsWith counters count pages. For example, pages with 3 and 2 images
            // lacking alt text add 5 to the first and 2 to the second.
            if (url.ImagesWithoutAltText > 0)
            {
                hintStatistics.ImagesMissingAltText += url.ImagesWithoutAltText ?? 0;
                hintStatistics.UrlsWithImagesWithoutAltText++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                    hintStatistics.UrlsWithImagesWithoutAltTextIndexable++;
                else
                    hintStatistics.UrlsWithImagesWithoutAltTextNotIndexable++;
            }

            if (url.ContainsFormWithGetMethod == true)
            {
                hintStatistics.ContainsFormWithGetMethod++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                    hintStatistics.ContainsFormWithGetMethodIndexable++;
                else
                    hintStatistics.ContainsFormWithGetMethodNotIndexable++;
            }

            // A page with exactly one analytics code matches neither this check nor the none-found
            // check below; only 2 or more, or null or 0, are counted.
            if (url.GoogleAnalyticsCodeCount > 1)
            {
                hintStatistics.HasMoreThanOneGoogleAnalyticsCode++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                    hintStatistics.HasMoreThanOneGoogleAnalyticsCodeIndexable++;
                else
                    hintStatistics.HasMoreThanOneGoogleAnalyticsCodeNotIndexable++;
            }

            // As for analytics, a tag manager count of exactly 1 is counted neither here nor as
            // not found.
            if (url.GoogleTagManagerCount > 1)
            {
                hintStatistics.HasMoreThanOneGoogleTagManagerCode++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                    hintStatistics.HasMoreThanOneGoogleTagManagerCodeIndexable++;
                else
                    hintStatistics.HasMoreThanOneGoogleTagManagerCodeNotIndexable++;
            }

            if (url.GoogleAnalyticsCodeCount == null || url.GoogleAnalyticsCodeCount == 0)
            {
                hintStatistics.NoGoogleAnalyticsCodeFound++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                    hintStatistics.NoGoogleAnalyticsCodeFoundIndexable++;
                else
                    hintStatistics.NoGoogleAnalyticsCodeFoundNotIndexable++;
            }

            // A null count is treated the same as zero, so pages whose tag manager count was never
            // recorded are counted as having none.
            if (url.GoogleTagManagerCount == null || url.GoogleTagManagerCount == 0)
            {
                hintStatistics.NoGoogleTagManagerCodeFound++;
                if (url.IndexableStatus == IndexableStatus.Indexable)
                    hintStatistics.NoGoogleTagManagerCodeFoundIndexable++;
                else
                    hintStatistics.NoGoogleTagManagerCodeFoundNotIndexable++;
            }
        }
    }
}
