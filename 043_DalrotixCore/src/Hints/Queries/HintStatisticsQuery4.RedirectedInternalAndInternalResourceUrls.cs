/*
 * Walks the UrlResource table in fixed Id windows and adds each row into the hint totals held in
 * the shared _statistics object. Rows with a nonzero template number are also added into the
 * HintStatistics of the matching _htmlTemplates entry. Each of the three methods first runs a
 * COUNT and returns early when nothing matches. It then reads MIN and MAX Id for its filter and
 * fetches rows 50,000 Ids at a time, selecting only the columns its counting logic reads.
 * RedirectedUrls tallies redirect problems inline by URL type, while InternalUrls and
 * InternalAndInternalResoucesUrls hand each row to collector methods of the same class.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Hints.Queries
{
    internal partial class HintStatisticsQuery4 : AuditLoggerBase, IDatabaseQuery<HintStatistics>
    {
        /// <summary>
        /// Counts rows with CrawlStatus = 2 and splits them into external, resource and internal
        /// redirect tallies. A row whose UrlType matches none of the three branches is read but
        /// adds nothing beyond the CrawledRedirectedUrls total. Every tally except
        /// CrawledRedirectedUrls is incremented, not assigned, so the counts build on whatever
        /// _statistics already holds, and running this twice on one object would double them.
        /// </summary>
        private async Task RedirectedUrls(IDbConnection connection)
        {
            // The total comes straight from SQL, so it counts every matching row regardless of
            // UrlType, unlike the typed tallies built in the loop below.
            this._statistics.CrawledRedirectedUrls = await connection.ExecuteScalarAsync<int>("SELECT COUNT(0) FROM UrlResource WHERE CrawlStatus = 2")
                .ConfigureAwait(false);

            // With no matching rows there is nothing to page through. Returning here also means
            // the MIN and MAX queries below run only when the count found at least one matching
            // row.
            if (this._statistics.CrawledRedirectedUrls == 0)
            {
                return;
            }

            // Width of each Id window. Windows are half-open, so with a start Id of 1 the first
            // read covers Ids 1 through 50,000.
            var interval = 50000;

            // MAX(Id) is read once up front and is used only to decide when an empty window ends
            // the loop.
            var maxId = await connection.ExecuteScalarAsync<int>("SELECT MAX(Id) FROM UrlResource WHERE CrawlStatus = 2")
                .ConfigureAwait(false);

            var startId = await connection.ExecuteScalarAsync<int>("SELECT MIN(Id) FROM UrlResource WHERE CrawlStatus = 2")
                .ConfigureAwait(false);

            var endId = startId + interval;

            // The loop ends only when a window returns no rows and the advanced start has reached
            // maxId. Example: with Ids from 1 to 120,000, the windows starting at 1, 50,001 and
            // 100,001 all hold rows. The window starting at 150,001 is empty, and the next start,
            // 200,001, is at or past 120,000, so the loop breaks.
            while (true)
            {
                // Only these columns are selected, so any other UrlResource property read in the
                // loop stays at its default value; a new check needs its column added here. The
                // window bounds are ints interpolated into the SQL text.
                var rows = await connection.QueryAsync<UrlResource>(
                    $@"SELECT 
                                                                ContentType,
                                                                RedirectPingPong,
                                                                RedirectStatus,
                                                                RedirectType,
                                                                RedirectUrlStatusCode,
                                                                RedirectTrailingSlashMistmatch,
                                                                RedirectCaseNormalisation,
                                                                UrlType
                                                                FROM UrlResource WHERE  Id >= {startId} AND Id < {endId} AND CrawlStatus = 2")
                    .ConfigureAwait(false);

                // The window moves forward before the empty check. Because of this, an empty
                // window below maxId, a gap in the Ids, is skipped by the continue rather than
                // re-read on every pass.
                startId = endId;
                endId = startId + interval;

                if (!rows.HasItems())
                {
                    // An empty window ends the loop only once the advanced start reaches maxId; an
                    // earlier empty window is treated as a gap and reading goes on.
                    if (startId >= maxId)
                    {
                        break;
                    }

                    continue;
                }

                foreach (var row in rows)
                {
                    // External, ExternalAmp and ExternalHreflang rows all feed the same external
                    // tallies.
                    if (row.UrlType == UrlType.External ||
                        row.UrlType == UrlType.ExternalAmp ||
                        row.UrlType == UrlType.ExternalHreflang)
                    {
                        this._statistics.ExternalRedirectedUrls++;

                        // Both loop kinds count as one loop. Because the host-changed test sits in
                        // an else branch, a looping row is never also counted as host-changed.
                        if (row.RedirectStatus == RedirectStatus.RedirectLoop ||
                            row.RedirectStatus == RedirectStatus.RedirectChainLoop)
                        {
                            this._statistics.ExternalRedirectLoopUrls++;
                        }
                        else if (row.RedirectStatus == RedirectStatus.HostChanged)
                        {
                            this._statistics.ExternalRedirectHostChangedUrls++;
                        }

                        // Codes above 399, so 400 and up, mark the redirect target as broken. This
                        // check is independent of the redirect status.
                        if (row.RedirectUrlStatusCode > 399)
                        {
                            this._statistics.ExternalBrokenRedirectUrls++;
                        }
                    }
                    else if (row.UrlType == UrlType.ExternalResource || row.UrlType == UrlType.InternalResource)
                    {
                        // External and internal resources share one set of resource tallies.
                        this._statistics.ResourceRedirectedUrls++;

                        if (row.RedirectStatus == RedirectStatus.RedirectLoop ||
                            row.RedirectStatus == RedirectStatus.RedirectChainLoop)
                        {
                            this._statistics.ResourceRedirectLoopUrls++;
                        }

                        if (row.RedirectUrlStatusCode > 399)
                        {
                            this._statistics.ResourceBrokenRedirectUrls++;
                        }

                        // Only a true value is counted.
                        if (row.RedirectPingPong == true)
                        {
                            this._statistics.ResourceRedirectPingPongUrls++;
                        }

                        // RedirectTrailingSlashMistmatch and RedirectCaseNormalisation are also
                        // incremented by the internal branch, so these two totals mix resource and
                        // internal rows.
                        if (row.RedirectTrailingSlashMistmatch == true)
                        {
                            this._statistics.RedirectTrailingSlashMistmatch++;
                        }

                        if (row.RedirectCaseNormalisation == true)
                        {
                            this._statistics.RedirectCaseNormalisation++;
                        }
                    }
                    else if (row.UrlType == UrlType.Internal)
                    {
                        // Unlike the other branches, an internal row counts as redirected only
                        // when RedirectStatus is above NotRedirected in the enum's numeric order.
                        // The broken-target check is nested under that test.
                        if (row.RedirectStatus > RedirectStatus.NotRedirected)
                        {
                            this._statistics.InternalRedirectedUrls++;

                            if (row.RedirectUrlStatusCode > 399)
                            {
                                this._statistics.InternalBrokenRedirectUrls++;
                            }
                        }

                        // The loop, meta-refresh, ping-pong and mismatch checks below sit outside
                        // the redirected test, so they run for every internal row.
                        if (row.RedirectStatus == RedirectStatus.RedirectLoop ||
                            row.RedirectStatus == RedirectStatus.RedirectChainLoop)
                        {
                            this._statistics.InternalRedirectLoopUrls++;
                        }

                        // MetaRefreshRedirectUrls is filled only from internal rows.
                        if (row.RedirectType == RedirectType.MetaTagRefresh)
                        {
                            this._statistics.MetaRefreshRedirectUrls++;
                        }

                        if (row.RedirectPingPong == true)
                        {
                            this._statistics.InternalRedirectPingPongUrls++;
                        }

                        if (row.RedirectTrailingSlashMistmatch == true)
                        {
                            this._statistics.RedirectTrailingSlashMistmatch++;
                        }

                        if (row.RedirectCaseNormalisation == true)
                        {
                            this._statistics.RedirectCaseNormalisation++;
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Counts rows with UrlType = 0, globally and per template, then pages through them and
        /// feeds each row to four collectors. Each row is collected into _statistics and, when it
        /// carries a nonzero template number, collected a second time into that template's
        /// HintStatistics.
        /// </summary>
        private async Task InternalUrls(IDbConnection connection)
        {
            // Assigned rather than incremented; the early return below depends on this value.
            this._statistics.InternalUrls = await connection.ExecuteScalarAsync<int>(@"SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0")
                .ConfigureAwait(false);

            if (this._statistics.InternalUrls == 0)
            {
                return;
            }

            // Update INTERNAL counts for templates
            if (this._htmlTemplates.Count > 0)
            {
                // Each template costs one COUNT round trip. Templates whose entry or
                // HintStatistics is null are skipped and keep whatever InternalUrls they had.
                foreach (var template in this._htmlTemplates)
                {
                    if (template.Value?.HintStatistics != null)
                    {
                        // The template key is passed as a Dapper parameter rather than
                        // interpolated into the SQL.
                        template.Value.HintStatistics.InternalUrls = await connection.ExecuteScalarAsync<int>(@"SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND TemplateNumber == @TemplateNumber", new { TemplateNumber = template.Key }).ConfigureAwait(false);
                    }
                }
            }

            var interval = 50000;

            // loop through all INTERNAL URLS, in chunks of 50,000
            var maxId = await connection.ExecuteScalarAsync<int>("SELECT MAX(Id) FROM UrlResource WHERE UrlType = 0")
                .ConfigureAwait(false);

            // Same paging scheme as RedirectedUrls: half-open 50,000-Id windows starting at
            // MIN(Id), ending after an empty window whose advanced start has reached MAX(Id).
            var startId = await connection.ExecuteScalarAsync<int>("SELECT MIN(Id) FROM UrlResource WHERE UrlType = 0")
                .ConfigureAwait(false);

            var endId = startId + interval;

            while(true)
            {
                // This column list must cover every UrlResource property read by the four
                // collectors and by the template check below. Properties that are not selected
                // keep their default values.
                var rows = await connection.QueryAsync<UrlResource>(
                    $@"SELECT 
                                                                TemplateNumber,
                                                                AnchorsPointToNoHttpProtocol,
                                                                AnchorsWithEmptyHref,
                                                                AnchorsWithLeadingOrTrailingWhitespaceCharacters,
                                                                AnchorsWithLocalFile,
                                                                AnchorsWithLocalHost,
                                                                AnchorsWithMalformedHref,
                                                                AnchorsWithNonDescriptiveText,
                                                                AnchorsWithNoText,
                                                                AnchorsWithUrlInOnclickAttribute,
                                                                AnchorsWithUsernameAndPasswordInUrl,
                                                                CdnScriptsWithoutIntegrity,
                                                                CdnStylesheetsWithoutIntegrity,
                                                                ContainsFormHttpsToHttp,
                                                                ContainsPasswordFieldOnHttp,
                                                                ContentType,
                                                                CrawlStatus,
                                                                FollowInlinksWithNonDescriptiveText,
                                                                FoundInCrawl,
                                                                FoundInMulitpleSitemaps,
                                                                FoundInSitemap,
                                                                HasContentSecurityPolicy,
                                                                ImageAnchorsWithNoAltText,
                                                                IncomingLinksAreMixOfFollowAndNofollow,
                                                                IndexableStatus,
                                                                InternalFollowedInlinkUrlCount,
                                                                InternalFollowInlinkCount,
                                                                InternalInlinkCount,
                                                                InternalInlinkUrlCount,
                                                                InternalNofollowInlinkCount,
                                                                IsOrphaned,
                                                                LeaksServerInformation,
                                                                LinksToCanonicalizedUrls,
                                                                LinksToDisallowedUrls,
                                                                LinksToMixedProtocol,
                                                                LinksToNoindexAndNofollowUrls,
                                                                LinksToRedirectingUrls,
                                                                OutgoingLinkCount,
                                                                Protocol,
                                                                ProtocolRelativeResources,
                                                                QueryStringContainRepetitiveParameters,
                                                                QueryStringContainsPaginatedParameters,
                                                                QueryStringContainsQuestionMark,
                                                                QueryStringContainsSearchParameters,
                                                                QueryStringContainsSortedParameters,
                                                                QueryStringExceedsThreeKeys,
                                                                RedirectPingPong,
                                                                RedirectStatus,
                                                                RedirectType,
                                                                RedirectUrlStatusCode,
                                                                ReferrerPolicy,
                                                                StrictTransportSecurity,
                                                                UnsecuredResourceCount,
                                                                UrlContainNonAsciiCharacters,
                                                                UrlContainNonLowerCaseCharacters,
                                                                UrlContainSpaceCharacters,
                                                                UrlPathContainDoubleSlash,
                                                                UrlPathContainRepetitiveElements,
                                                                UrlSource,
                                                                VulnerableLinks,
                                                                XContentTypeOptions,
                                                                XFrameOptions,
                                                                XssProtection
                                                                FROM UrlResource 
                                                                WHERE Id >= {startId} AND Id < {endId} AND UrlType = 0")
                    .ConfigureAwait(false);

                // Advancing before the empty check lets a gap in the Ids be skipped instead of
                // re-read.
                startId = endId;
                endId = startId + interval;

                if (!rows.HasItems())
                {
                    if (startId >= maxId)
                    {
                        break;
                    }

                    continue;
                }

                // The same four collectors run in the same order for the global totals and for a
                // template's totals.
                foreach (var row in rows)
                {
                    CollectLinkUrlData(row, this._statistics);
                    CollectInternalUrlData(row, this._statistics);
                    CollectionSitemapUrlData(row, this._statistics);
                    CollectSecurityUrlData(row, this._statistics);

                    // Collect these stats specifically for the attached template stats
                    if (this._htmlTemplates.Count > 0 && row.TemplateNumber.HasValue && row.TemplateNumber.Value != 0)
                    {
                        // Rows with a null or zero template number count only toward the global
                        // totals. The template is fetched through the _htmlTemplates indexer by
                        // its number, and a null HintStatistics skips the template pass.
                        var statsToUse = this._htmlTemplates[row.TemplateNumber.Value].HintStatistics;
                        if (statsToUse != null)
                        {
                            CollectLinkUrlData(row, statsToUse);
                            CollectInternalUrlData(row, statsToUse);
                            CollectionSitemapUrlData(row, statsToUse);
                            CollectSecurityUrlData(row, statsToUse);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pages through rows with UrlType 0 or 3 using the same windowed scheme and passes each
        /// row to BuildInternalAndInternalResoucesUrls for the global and per-template totals.
        /// Unlike the other two methods, the count here is a local value that only gates the early
        /// return; nothing in _statistics is set from it.
        /// </summary>
        private async Task InternalAndInternalResoucesUrls(IDbConnection connection)
        {
            var count = await connection.ExecuteScalarAsync<int>("SELECT COUNT(0) FROM UrlResource WHERE UrlType IN (0,3)")
                .ConfigureAwait(false);

            if (count == 0)
            {
                return;
            }

            // Same 50,000-Id window width as the other two scans.
            var interval = 50000;

            // loop through all INTERNAL AND INTERNAL RESOURCE URLS, in chunks of 50,000
            var maxId = await connection.ExecuteScalarAsync<int>("SELECT MAX(Id) FROM UrlResource WHERE UrlType IN (0,3)")
                .ConfigureAwait(false);

            var startId = await connection.ExecuteScalarAsync<int>("SELECT MIN(Id) FROM UrlResource WHERE UrlType IN (0,3)")
                .ConfigureAwait(false);

            var endId = startId + interval;

            // The loop ends after an empty window once the advanced start reaches maxId; gaps
            // below maxId are skipped by the continue.
            while (true)
            {
                // These columns, including TemplateNumber for the template check below, are the
                // only UrlResource fields populated when rows reach
                // BuildInternalAndInternalResoucesUrls.
                var rows = await connection.QueryAsync<UrlResource>(
                    $@"SELECT 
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
                                                                TemplateNumber,
                                                                UrlSource
                                                                FROM UrlResource 
                                                                WHERE Id >= {startId} AND Id < {endId} AND UrlType IN (0,3)")
                    .ConfigureAwait(false);

                // The window advances before the empty check, as in the other scans.
                startId = endId;
                endId = startId + interval;

                if (!rows.HasItems())
                {
                    if (startId >= maxId)
                    {
                        break;
                    }

                    continue;
                }

                foreach (var row in rows)
                {
                    BuildInternalAndInternalResoucesUrls(row, this._statistics);

                    // Collect these stats specifically for the attached template stats
                    if (this._htmlTemplates.Count > 0 && row.TemplateNumber.HasValue && row.TemplateNumber.Value != 0)
                    {
                        // As in InternalUrls, a null or zero template number keeps the row out of
                        // template totals, and a template with null HintStatistics is skipped.
                        var statsToUse = this._htmlTemplates[row.TemplateNumber.Value].HintStatistics;
                        if (statsToUse != null)
                        {
                            BuildInternalAndInternalResoucesUrls(row, statsToUse);
                        }
                    }
                }
            }
        }
    }
}
