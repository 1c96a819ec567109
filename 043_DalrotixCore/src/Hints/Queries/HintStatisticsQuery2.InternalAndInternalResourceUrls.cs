/*
 * Tallies hint statistics for URL resources whose UrlType is 0 or 3. It pages through the
 * UrlResource table in fixed Id windows and adds each row's flags to counters. A row count first
 * allows an early exit, then MIN and MAX of Id bound the scan, and Dapper maps each window's rows
 * onto UrlResource objects. Each row is checked against protocol, compression, indexability and
 * mixed-protocol rules, and HTML rows also against nofollow, robots-meta and canonical rules.
 * Results land in _statistics and in the _internalUrlsExcludingAmp and
 * _internalSuccessfulHtmlAndResourceUrls fields, which this method only increments and never
 * resets.
 */
using System.Data;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Content;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Indexability;

namespace Dalrotix.Core.Hints.Queries
{
    internal partial class HintStatisticsQuery2 : AuditLoggerBase, IDatabaseQuery<HintStatistics>
    {
        /// <summary>
        /// Uses the caller's open connection and returns nothing; its whole effect is the counter
        /// increments, so calling it twice on the same instance counts every matching row twice.
        /// </summary>
        private void InternalAndInternalResoucesUrls(IDbConnection connection)
        {
            // MIN and MAX below only have a value when at least one row matches, so an empty set
            // ends the method before they are read and leaves every counter unchanged.
            var count = connection.ExecuteScalar<int>(@"SELECT COUNT(0) FROM UrlResource WHERE UrlType IN (0,3)");
            if (count == 0)
            {
                return;
            }

            // Window width in Id values, not in rows: a window may hold up to 50000 rows, or none
            // where Ids are sparse.
            const int interval = 50000;
            var max = connection.ExecuteScalar<int>(@"SELECT MAX(Id) FROM UrlResource WHERE UrlType IN (0,3)"); 
            var counter = connection.ExecuteScalar<int>(@"SELECT MIN(Id) FROM UrlResource WHERE UrlType IN (0,3)");                 
            // The first window is [min, min + 50000). For example, MIN 1 and MAX 120000 give the
            // windows [1, 50001), [50001, 100001) and [100001, 150001), then the empty [150001,
            // 200001) that ends the loop.
            var localMax = counter + interval;


            // Only the columns named here are filled on each UrlResource, so a check below that
            // reads any other property would see its default value. {0} and {1} take the window
            // bounds as a half-open range, so an Id on a boundary is read by one window only.
            var sql = @"SELECT 
                                                                CanonicalFoundMoreThanOnce,
                                                                CanonicalFoundMoreThanOnceAndDiffers,
                                                                CanonicalIndexableStatus,
                                                                CanonicalIsRelativeUrl,
                                                                CanonicalPointsToHomepage,
                                                                CanonicalLinkAndHttpHeaderFound,
                                                                CanonicalLinkAndHttpHeaderFoundDiffers,
                                                                CanonicalLoop,
                                                                CanonicalOnlyFoundInRenderedDom,
                                                                CanonicalOutsideOfHead,
                                                                CanonicalStatus,
                                                                Compression,
                                                                ContainPaginationsCanonical,
                                                                ContentType,
                                                                CrawlStatus,
                                                                IndexableStatus,
                                                                NofollowFoundInMetaAndHttpHeader,
                                                                NofollowFoundInMetaAndHttpHeaderDiffers,
                                                                NofollowFoundMoreThanOnce,
                                                                NoindexFoundInMetaAndHttpHeader,
                                                                NoindexFoundInMetaAndHttpHeaderDiffers,
                                                                NoindexFoundMoreThanOnce,
                                                                Protocol,
                                                                ResponseAndRenderedCanonicalDiffer,
                                                                RobotsMetaInBody,
                                                                UrlHasMixedProtocols,
                                                                IsAmp,
                                                                UrlSource
                                                                FROM UrlResource 
                                                                WHERE Id >= {0} AND Id < {1} AND UrlType IN (0,3)";

            // Exits only through the break below, when a window comes back empty and its end has
            // reached max. A window with rows never ends the loop, so one more query, which comes
            // back empty, always follows the window that holds max.
            while (true)
            {
                var start = counter;
                var end = localMax;

                // The bounds are ints formatted into the text. The filter repeats the UrlType
                // condition, so rows of other types that fall inside the Id range are skipped.
                var records =
                    connection.Query<UrlResource>(string.Format(sql, start, end));

                // Advances before the empty check so that the continue below moves on to the next
                // window instead of querying the same one again.
                counter = localMax;
                localMax = counter + interval;

                if (!records.HasItems())
                {
                    // An empty window that ends below max is a gap in the matching Ids, such as a
                    // block of rows of other types, so scanning must go on.
                    if (end < max)
                    {
                        continue;
                    }
                    break;
                }

                // Every check below runs on every row independently, so one row may add to many
                // counters.
                foreach (var record in records)
                {
                    // A record whose IsAmp is null counts as non-AMP.
                    if (record.IsAmp != true)
                    {
                        _internalUrlsExcludingAmp++;
                    }

                    // Exact, case-sensitive match; a null Protocol or any other value is not
                    // counted as http.
                    if (record.Protocol == "http")
                    {
                        _statistics.InternalHttpUrls++;
                    }
                    // Text content and its compression are judged only for successful crawls with
                    // a known content type. Other types, such as images, fall through the switch
                    // uncounted.
                    if (record.CrawlStatus == CrawlStatus.Success && record.ContentType.HasValue)
                    {
                        switch (record.ContentType.Value)
                        {
                            case ContentType.HTML:
                            case ContentType.CSS:
                            case ContentType.Javascript:
                            case ContentType.Json:
                            case ContentType.Text:
                            case ContentType.SVG:
                            case ContentType.AMP:
                                _statistics.TextContentResourceUrls++;
                                // A missing Compression value is treated the same as no
                                // compression.
                                if (record.Compression == null || record.Compression == Http.Compression.None)
                                {
                                    _statistics.TextContentResourcesNotCompressed++;
                                }
                                break;
                        }
                    }

                    // NoindexNofollow is counted here and again in NofollowUrls below, so those
                    // two totals overlap.
                    if (record.IndexableStatus.HasValue)
                    {
                        switch (record.IndexableStatus.Value)
                        {
                            case IndexableStatus.Disallowed:
                                _statistics.DisallowedUrls++;

                                // Each disallowed image, style sheet or script adds to its own
                                // counter as well as to DisallowedUrls, so those three together
                                // never exceed DisallowedUrls.
                                if (record.ContentType.HasValue)
                                {
                                    switch (record.ContentType.Value)
                                    {
                                        case ContentType.Image:
                                            _statistics.DisallowedImages++;
                                            break;
                                        case ContentType.CSS:
                                            _statistics.DisallowedStyleSheets++;
                                            break;
                                        case ContentType.Javascript:
                                            _statistics.DisallowedJavascriptFiles++;
                                            break;
                                    }
                                }
                                break;
                            case IndexableStatus.NoindexNofollow:
                                _statistics.NoindexNofollowUrls++;
                                break;
                        }
                    }

                    // Groups every status that carries nofollow, whether or not it is also
                    // noindexed or canonicalized.
                    if (record.IndexableStatus.HasValue)
                    {
                        switch (record.IndexableStatus.Value)
                        {
                            case IndexableStatus.Nofollow:
                            case IndexableStatus.NoindexNofollow:
                            case IndexableStatus.CanonicalizedNofollow:
                            case IndexableStatus.CanonicalizedNoindexNofollow:
                                _statistics.NofollowUrls++;
                                break;
                        }
                    }

                    // Counts successful rows of any content type, which is wider than the
                    // text-content count above, since that one also needs a known type.
                    if (record.CrawlStatus == CrawlStatus.Success)
                    {
                        _internalSuccessfulHtmlAndResourceUrls++;
                    }

                    // A row with mixed protocols falls into exactly one of the two subcounters. A
                    // null IndexableStatus is not equal to Indexable, so such a row goes to the
                    // not-indexable one.
                    if (record.UrlHasMixedProtocols == true && record.CrawlStatus == CrawlStatus.Success)
                    {
                        _statistics.UrlsWithMixedProtocols++;
                        if (record.IndexableStatus == IndexableStatus.Indexable)
                        {
                            _statistics.UrlsWithMixedProtocolsIndexable++;
                        }
                        else
                        {
                            _statistics.UrlsWithMixedProtocolsNotIndexable++;
                        }
                    }

                    // Lifted comparison: a null ContentType is not HTML, so rows of unknown type
                    // skip all the HTML-only checks below.
                    if (record.ContentType == ContentType.HTML)
                    {
                        // Indexable goes only to IndexableHtmlUrls, while the four noindex
                        // statuses also reach NonIndexableHtmlUrls in the next switch. A plain
                        // Nofollow status is counted by neither switch.
                        if (record.IndexableStatus.HasValue)
                        {
                            switch (record.IndexableStatus.Value)
                            {
                                case IndexableStatus.Indexable:
                                    _statistics.IndexableHtmlUrls++;
                                    break;
                                case IndexableStatus.Noindex:
                                case IndexableStatus.NoindexNofollow:
                                case IndexableStatus.CanonicalizedNoindex:
                                case IndexableStatus.CanonicalizedNoindexNofollow:
                                    _statistics.NoindexHtmlUrls++;
                                    break;
                            }
                        }

                        // Lists every non-indexable status. Indexable and Nofollow are absent, so
                        // an HTML row with one of those, or with no status, adds nothing here.
                        if (record.IndexableStatus.HasValue)
                        {
                            switch (record.IndexableStatus.Value)
                            {
                                case IndexableStatus.Disallowed:
                                case IndexableStatus.Noindex:
                                case IndexableStatus.NoindexNofollow:
                                case IndexableStatus.Canonicalized:
                                case IndexableStatus.CanonicalizedNoindex:
                                case IndexableStatus.CanonicalizedNofollow:
                                case IndexableStatus.CanonicalizedNoindexNofollow:
                                case IndexableStatus.Redirects:
                                case IndexableStatus.NotFound:
                                case IndexableStatus.Error:
                                    _statistics.NonIndexableHtmlUrls++;
                                    break;
                            }
                        }



                        // Each flag is a nullable bool compared to true, so null and false both
                        // leave the counter alone.
                        if (record.NofollowFoundMoreThanOnce == true)
                        {
                            _statistics.NofollowFoundMoreThanOnce++;
                        }
                        if (record.NofollowFoundInMetaAndHttpHeader == true)
                        {
                            _statistics.NofollowFoundInMetaAndHttpHeader++;
                        }
                        if (record.NofollowFoundInMetaAndHttpHeaderDiffers == true)
                        {
                            _statistics.NofollowFoundInMetaAndHttpHeaderDiffers++;
                        }

                        if (record.RobotsMetaInBody == true)
                        {
                            _statistics.RobotsMetaInBody++;
                        }

                        if (record.CanonicalIsRelativeUrl == true)
                        {
                            _statistics.CanonicalIsRelativeUrl++;
                        }
                        if (record.CanonicalPointsToHomepage == true)
                        {
                            _statistics.CanonicalPointsToHomepage++;
                        }
                        if (record.CanonicalOutsideOfHead == true)
                        {
                            _statistics.CanonicalOutsideOfHead++;
                        }
                        if (record.CanonicalFoundMoreThanOnce == true)
                        {
                            _statistics.CanonicalFoundMoreThanOnce++;
                        }
                        if (record.CanonicalFoundMoreThanOnceAndDiffers == true)
                        {
                            _statistics.CanonicalFoundMoreThanOnceAndDiffers++;
                        }

                        if (record.CanonicalLinkAndHttpHeaderFound == true)
                        {
                            _statistics.CanonicalLinkAndHttpHeaderFound++;
                        }
                        if (record.CanonicalLinkAndHttpHeaderFoundDiffers == true)
                        {
                            _statistics.CanonicalLinkAndHttpHeaderFoundDiffers++;
                        }

                        if (record.CanonicalLoop == true)
                        {
                            _statistics.CanonicalLoopUrls++;
                        }
                        if (record.CanonicalOnlyFoundInRenderedDom == true)
                        {
                            _statistics.CanonicalOnlyFoundInRenderedDom++;
                        }
                        if (record.ResponseAndRenderedCanonicalDiffer == true)
                        {
                            _statistics.ResponseAndRenderedCanonicalDiffer++;
                        }

                        // A null CanonicalStatus passes the first test, since only an explicit
                        // ToSelf is excluded, but the target's own status must be known for it to
                        // be sorted. Combined statuses count twice: a target that is
                        // CanonicalizedNoindex adds one to both the noindex and the canonical
                        // counters.
                        if (record.CanonicalStatus != CanonicalStatus.ToSelf && record.CanonicalIndexableStatus.HasValue)
                        {
                            if (record.CanonicalIndexableStatus.HasValue)
                            {
                                switch (record.CanonicalIndexableStatus.Value)
                                {
                                    case IndexableStatus.Disallowed:
                                        _statistics.CanonicalPointsToDisallowedUrls++;
                                        break;
                                    case IndexableStatus.Noindex:
                                        _statistics.CanonicalPointsToNoindexUrls++;
                                        break;
                                    case IndexableStatus.NoindexNofollow:
                                        _statistics.CanonicalPointsToNoindexUrls++;
                                        break;
                                    case IndexableStatus.Canonicalized:
                                        _statistics.CanonicalPointsToCanonicalUrls++;
                                        break;
                                    case IndexableStatus.CanonicalizedNoindex:
                                        _statistics.CanonicalPointsToNoindexUrls++;
                                        _statistics.CanonicalPointsToCanonicalUrls++;
                                        break;
                                    case IndexableStatus.CanonicalizedNofollow:
                                        _statistics.CanonicalPointsToCanonicalUrls++;
                                        break;
                                    case IndexableStatus.CanonicalizedNoindexNofollow:
                                        _statistics.CanonicalPointsToNoindexUrls++;
                                        _statistics.CanonicalPointsToCanonicalUrls++;
                                        break;
                                    case IndexableStatus.Redirects:
                                        _statistics.CanonicalPointsToRedirectUrls++;
                                        break;
                                    case IndexableStatus.NotFound:
                                        _statistics.CanonicalPointsToNotFoundUrls++;
                                        break;
                                    case IndexableStatus.Error:
                                        _statistics.CanonicalPointsToErrorUrls++;
                                        break;
                                }
                            }
                        }

                        // Counted only for HTML rows, unlike NoindexNofollowUrls above, which
                        // takes rows of any content type.
                        if (record.IndexableStatus == IndexableStatus.CanonicalizedNoindexNofollow)
                        {
                            _statistics.CanonicalizedNoindexNofollowUrls++;
                        }

                        // Missing and ToSelf add nothing, and every other value lands in exactly
                        // one counter. A malformed canonical goes to the counter for malformed or
                        // empty values, and a null status skips the switch entirely.
                        if (record.CanonicalStatus.HasValue)
                        {
                            switch (record.CanonicalStatus.Value)
                            {
                                case CanonicalStatus.Missing:
                                case CanonicalStatus.ToSelf:
                                    break;
                                case CanonicalStatus.ToInternalURL:
                                    _statistics.CanonicalPointsToInternalUrl++;
                                    break;
                                case CanonicalStatus.ToExternalURL:
                                    _statistics.CanonicalPointsToExternalUrl++;
                                    break;
                                case CanonicalStatus.MalformedURL:
                                    _statistics.CanonicalIsMalformedOrEmpty++;
                                    break;
                                case CanonicalStatus.ToHTTP:
                                    _statistics.CanonicalPointsToHTTP++;
                                    break;
                                case CanonicalStatus.ToHTTPS:
                                    _statistics.CanonicalPointsToHTTPS++;
                                    break;
                            }
                        }
                    }
                }

            }
        }
    }
}
