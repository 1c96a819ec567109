/*
 * Computes the AMP counters of a crawl's hint statistics, as one part of a partial query class
 * whose other parts share `_configuration`, `_statistics`, `_htmlTemplates` and `_urlsWithAmpHash`
 * with it. It first takes three totals with single COUNT queries and returns early when AMP
 * crawling is off or no AMP rows exist. Otherwise it reads rows whose UrlType is 0 or 5 and
 * ContentType is 1 or 26 in Id windows of 50,000. Each row's flags and statuses are tallied into
 * `_statistics`, and AmpInvalid is also added to the row's HTML template statistics. Results land
 * only in fields, so callers read `_statistics` after this runs.
 */
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Content;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.HtmlTemplates;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Hints.Queries
{
    internal partial class HintStatisticsQuery2 : AuditLoggerBase, IDatabaseQuery<HintStatistics>
    {
        /// <summary>
        /// Returns nothing; every result is written into `_statistics` or `_urlsWithAmpHash`, so
        /// running it twice on the same instance adds the loop's counts a second time.
        /// </summary>
        private void Amp(IDbConnection connection)
        {
            // With AMP crawling disabled, none of the AMP fields are touched and they keep their
            // prior values.
            if (!_configuration.CrawlAmpUrls)
            {
                return;
            }

            // AmpUrls counts every row flagged IsAmp whatever its UrlType, while
            // InternalAmpHtmlUrls narrows that to UrlType 0.
            _statistics.AmpUrls = connection.ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource WHERE IsAmp = 1");
            _statistics.ExternalAmpUrls = connection.ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource WHERE UrlType = @UrlType", new { UrlType = UrlType.ExternalAmp } );
            _statistics.InternalAmpHtmlUrls = connection.ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND IsAmp = 1");

            // if there are no AMPs at all, get outta here
            if (_statistics.ExternalAmpUrls == 0 && _statistics.AmpUrls == 0)
            {
                // On this path `_urlsWithAmpHash` is not reset, because the reset happens only
                // further down.
                return;
            }

            // Actually get all of the AMP URLs
            // bulk chunk the query to save time
            var increment = 50000;
            // Both bounds use the same UrlType and ContentType filters as the chunk query, so the
            // windows span exactly the rows that query can return.
            var maxId = connection.ExecuteScalar<int>("SELECT MAX(Id) FROM UrlResource WHERE UrlType IN (0,5) AND ContentType IN (1, 26)");
            var minId = connection.ExecuteScalar<int>("SELECT MIN(Id) FROM UrlResource WHERE UrlType IN (0,5) AND ContentType IN (1, 26)");
            // Each window is half-open, Id >= increasingMin and Id < increasingMax. With minId 10
            // the windows are [10,50010), then [50010,100010), and so on.
            var increasingMin = minId;
            var increasingMax = minId + increment;
            _urlsWithAmpHash = 0;

            // The only exit is the break below, taken when a window returns no rows and the next
            // window starts at or beyond maxId.
            while (true)
            {
                // The bounds are ints formatted into the SQL text. Only the listed columns are
                // read, so other UrlResource properties keep their defaults, and ToList holds one
                // window in memory at a time.
                var urls = connection.Query<UrlResource>(string.Format(@"SELECT 
                                                                AmpCanonicalIndexable,
                                                                AmpCanonicalIndexableStatus,
                                                                AmpCanonicalStatus,
                                                                AmpMissingCanonical,
                                                                AmpUrlHash,
                                                                AmpUrlIndexableStatus,
                                                                AmpUrlIsNotAmpHtml,
                                                                AmpUrlLoop,
                                                                AmpUrlOnlyFoundInRenderedDom,
                                                                AmpUrlPointsToSelf,
                                                                AmpUrlStatus,
                                                                ContentType,
                                                                CrawlStatus,
                                                                FoundInSitemap,
                                                                HasAmpUrl,
                                                                IndexableStatus,
                                                                IsAmp,
                                                                IsAmpValid,
                                                                TemplateNumber
                                                                FROM UrlResource WHERE Id >= {0} AND Id < {1} AND UrlType IN (0,5) AND ContentType IN (1, 26)", increasingMin, increasingMax), buffered: true).ToList();

                // The bounds move before the emptiness test, so the test compares the start of the
                // next window with maxId. With minId 10 and maxId 120000, rows come back for the
                // first three windows. The empty window [150010,200010) then advances the start to
                // 200010, which is at least 120000, and the loop stops.
                increasingMin = increasingMax;
                increasingMax = increasingMin + increment;

                // An empty window whose successor still starts below maxId is skipped with
                // continue, so a gap in Ids wider than 50,000 does not end the scan early.
                if (!urls.HasItems())
                {
                    // stop once the chunk just queried reached the highest id
                    if (increasingMin >= maxId)
                    {
                        break;
                    }

                    continue;
                }

                // Every row passes through all of the independent checks below, so one row can
                // raise several counters.
                foreach (var url in urls)
                {
                    // Full template
                    var stats_to_increment_total = url.TemplateNumber != null && url.TemplateNumber != 0
                        ? _htmlTemplates[url.TemplateNumber.Value].HintStatistics
                        : new HintStatistics();

                    // When TemplateNumber is null or 0, stats_to_increment_total is a fresh
                    // HintStatistics that is never stored, so its increments are discarded.
                    // Otherwise the increments go to the template's own statistics.
                    if (url.IsAmp == true)
                    {
                        // Only an explicit false counts as invalid; a null IsAmpValid adds to
                        // neither statistics object.
                        if (url.IsAmpValid == false)
                        {
                            _statistics.AmpInvalid++;
                            stats_to_increment_total.AmpInvalid++;
                        }

                        // Every IsAmp row lands in exactly one of these two counters, so together
                        // they equal the IsAmp rows in the scanned windows.
                        if (url.FoundInSitemap)
                        {
                            _statistics.AmpUrlsFoundInSitemaps++;
                        }
                        else
                        {
                            _statistics.AmpUrlsNotFoundInSitemaps++;
                        }
                    }

                    // Rows with the other selected content type skip both checks in this block.
                    if (url.ContentType == ContentType.HTML)
                    {
                        if (url.IsAmp == true)
                        {
                            if (url.IndexableStatus == IndexableStatus.Indexable)
                            {
                                // A null HasAmpUrl is treated like false here, so an indexable AMP
                                // page with no recorded AMP link counts as missing an alternative.
                                if (url.HasAmpUrl == null || url.HasAmpUrl == false)
                                {
                                    _statistics.UrlsMissingAmpAlternative++;
                                }
                            }
                        }

                        // Only a positive hash counts, and a null or false AmpUrlPointsToSelf both
                        // pass. Such rows raise the shared `_urlsWithAmpHash` field rather than
                        // `_statistics`.
                        if (url.AmpUrlHash != null && url.AmpUrlHash > 0)
                        {
                            if (url.AmpUrlPointsToSelf == null || url.AmpUrlPointsToSelf == false)
                            {
                                _urlsWithAmpHash++;
                            }
                        }
                    }

                    // Comparing nullable flags with == true means a null counts as not set.
                    if (url.HasAmpUrl == true)
                    {
                        _statistics.UrlsWithAmpUrls++;
                    }

                    if (url.AmpUrlIsNotAmpHtml == true)
                    {
                        _statistics.AmpUrlNotAmpHtml++;
                    }

                    if (url.AmpUrlLoop == true)
                    {
                        _statistics.AmpUrlLoops++;
                    }

                    if (url.AmpUrlPointsToSelf == true)
                    {
                        _statistics.SelfReferencingAmpUrls++;
                    }

                    // This check uses == false, so a null AmpCanonicalIndexable is not counted as
                    // non-indexable.
                    if (url.AmpCanonicalIndexable == false)
                    {
                        _statistics.AmpCanonicalUrlsNotIndexable++;
                    }

                    if (url.AmpMissingCanonical == true)
                    {
                        _statistics.AmpUrlsMissingCanonical++;
                    }

                    // A rendered-DOM-only flag is counted only when the row also has an AMP URL.
                    if (url.HasAmpUrl == true && url.AmpUrlOnlyFoundInRenderedDom == true)
                    {
                        _statistics.AmpUrlOnlyFoundInRenderedDom++;
                    }

                    if (url.AmpUrlIndexableStatus != null)
                    {
                        // Values not listed in this switch, such as Indexable, add nothing. The
                        // canonicalized-noindex cases raise both the noindex and the canonicalized
                        // counters.
                        switch (url.AmpUrlIndexableStatus.Value)
                        {
                            case IndexableStatus.Noindex:
                            case IndexableStatus.NoindexNofollow:
                                _statistics.AmpUrlsNoindex++;
                                break;
                            case IndexableStatus.CanonicalizedNoindex:
                            case IndexableStatus.CanonicalizedNoindexNofollow:
                                _statistics.AmpUrlsNoindex++;
                                _statistics.AmpUrlsCanonicalized++;
                                break;
                            case IndexableStatus.Canonicalized:
                            case IndexableStatus.CanonicalizedNofollow:
                                _statistics.AmpUrlsCanonicalized++;
                                break;
                        }
                    }

                    if (url.AmpUrlStatus != null)
                    {
                        // Only these five crawl statuses are tallied; any other status of the AMP
                        // URL adds nothing.
                        switch (url.AmpUrlStatus.Value)
                        {
                            case CrawlStatus.Redirect:
                                _statistics.AmpUrlsRedirect++;
                                break;
                            case CrawlStatus.NotFound:
                                _statistics.AmpUrlsNotFound++;
                                break;
                            case CrawlStatus.Error:
                                _statistics.AmpUrlsError++;
                                break;
                            case CrawlStatus.Forbidden:
                                _statistics.AmpUrlsForbidden++;
                                break;
                            case CrawlStatus.Disallowed:
                                _statistics.AmpUrlsDisallowed++;
                                break;
                        }
                    }

                    if (url.AmpCanonicalStatus != null)
                    {
                        // For the canonical target, only NotFound and Forbidden are counted;
                        // redirects and errors are taken from its indexable status below instead.
                        switch (url.AmpCanonicalStatus.Value)
                        {
                            case CrawlStatus.NotFound:
                                _statistics.AmpCanonicalUrlsNotFound++;
                                break;
                            case CrawlStatus.Forbidden:
                                _statistics.AmpCanonicalUrlsForbidden++;
                                break;
                        }
                    }

                    if (url.AmpCanonicalIndexableStatus != null)
                    {
                        // Indexable is listed only to make the no-op explicit, and unlisted values
                        // add nothing. As with the AMP URL itself, the canonicalized-noindex
                        // combinations count toward both noindex and canonicalized.
                        switch (url.AmpCanonicalIndexableStatus.Value)
                        {
                            case IndexableStatus.Indexable:
                                break;
                            case IndexableStatus.Disallowed:
                                _statistics.AmpCanonicalUrlsDisallowed++;
                                break;
                            case IndexableStatus.Noindex:
                                _statistics.AmpCanonicalUrlsNoindex++;
                                break;
                            case IndexableStatus.NoindexNofollow:
                                _statistics.AmpCanonicalUrlsNoindex++;
                                break;
                            case IndexableStatus.Canonicalized:
                                _statistics.AmpCanonicalUrlsCanonicalized++;
                                break;
                            case IndexableStatus.CanonicalizedNoindex:
                                _statistics.AmpCanonicalUrlsNoindex++;
                                _statistics.AmpCanonicalUrlsCanonicalized++;
                                break;
                            case IndexableStatus.CanonicalizedNofollow:
                                _statistics.AmpCanonicalUrlsCanonicalized++;
                                break;
                            case IndexableStatus.CanonicalizedNoindexNofollow:
                                _statistics.AmpCanonicalUrlsNoindex++;
                                _statistics.AmpCanonicalUrlsCanonicalized++;
                                break;
                            case IndexableStatus.Redirects:
                                _statistics.AmpCanonicalUrlsRedirect++;
                                break;
                            case IndexableStatus.Error:
                                _statistics.AmpCanonicalUrlsError++;
                                break;
                        }
                    }
                }
            }
        }
    }
}
