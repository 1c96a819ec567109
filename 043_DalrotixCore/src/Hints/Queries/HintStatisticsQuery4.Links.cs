/*
 * Collects link and anchor-text statistics for a crawl by running aggregate SQL queries through
 * Dapper and copying the counts into the shared _statistics object. The Links method starts five
 * queries at once: internal link totals, internal per-hash totals, internal anchor word counts,
 * subdomain hosts and external-domain hosts. It waits for all of them, maps each single result row
 * onto _statistics, and derives the followed and broken totals by arithmetic. Only when
 * _configuration.ExternalUrls is set does it repeat the three link and anchor queries for rows
 * with IsInternal = 0, adding UGC and sponsored counts. Both fields belong to the rest of the
 * partial class and must be set before Links runs.
 */
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Serilog;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.Hints.Queries
{
    partial class HintStatisticsQuery4 : AuditLoggerBase, IDatabaseQuery<HintStatistics>
    {
        /// <summary>
        /// Fills the link-related members of _statistics from the given open connection and returns
        /// nothing. It reports failure only through the exception a query throws. If one of the
        /// first five queries fails, the first await rethrows and no internal value is written. If
        /// one of the external queries fails, the internal values already written stay in place.
        /// </summary>
        async Task Links(System.Data.IDbConnection connection)
        {
            // Aggregates every internal row of Link into a single row. COUNT(0) counts all rows,
            // and each COUNT(CASE ... ELSE NULL END) counts only rows matching its condition,
            // because COUNT skips NULL. COUNT(NonDescriptiveText) counts rows where that column is
            // not NULL, and COUNT(DISTINCT HtmlNodeUrlTextHash) counts distinct non-NULL hashes.
            // IsJavaScript > 0 means any positive value counts. There is no GROUP BY, so the query
            // returns exactly one row even with no internal links, and every count is then 0. The
            // task is only started here; it is awaited below.
            var internalLinkCounts = connection.QueryAsync<dynamic>(@"SELECT 
                                                        COUNT(0) as Links,
                                                        COUNT(DISTINCT HtmlNodeUrlTextHash) as UniqueLinks, 
                                                        COUNT(CASE WHEN CrawlStatus = 0 then 1 ELSE NULL END) as NotCrawledLinks,
                                                        COUNT(CASE WHEN CrawlStatus = 1 then 1 ELSE NULL END) as SuccessLinks,
                                                        COUNT(CASE WHEN CrawlStatus = 2 then 1 ELSE NULL END) as RedirectLinks,
                                                        COUNT(CASE WHEN CrawlStatus = 3 then 1 ELSE NULL END) as NotFoundLinks,
                                                        COUNT(CASE WHEN CrawlStatus = 4 then 1 ELSE NULL END) as ErrorLinks,
                                                        COUNT(CASE WHEN CrawlStatus = 5 then 1 ELSE NULL END) as ForbiddenLinks,
                                                        COUNT(CASE WHEN CrawlStatus = 6 then 1 ELSE NULL END) as TimeoutLinks,
                                                        COUNT(CASE WHEN Location = 0 then 1 ELSE NULL END) as ContentLinks,
                                                        COUNT(CASE WHEN Location = 1 then 1 ELSE NULL END) as HeaderLinks,
                                                        COUNT(CASE WHEN Location = 2 then 1 ELSE NULL END) as FooterLinks,
                                                        COUNT(CASE WHEN Location = 3 then 1 ELSE NULL END) as NavigationLinks,
                                                        COUNT(CASE WHEN IsImage = 1 then 1 ELSE NULL END) as ImageLinks,
                                                        COUNT(CASE WHEN IsNofollow = 1 then 1 ELSE NULL END) as NofollowLinks,
                                                        COUNT(CASE WHEN IsJavaScript > 0 then 1 ELSE NULL END) as JavaScriptLinks,
                                                        COUNT(NonDescriptiveText) as NonDescriptiveLinks
                                                        FROM Link
                                                        WHERE IsInternal = 1");

            // Counts distinct hashes per category. The inner query groups internal links by
            // HtmlNodeUrlTextHash, giving one row per hash with that hash's per-category counts.
            // The outer query counts the hashes that have at least one row in each category.
            // Example: hash A has two success links and one redirect, and hash B has one success
            // link. That gives UniqueSuccessLinks 2 and UniqueRedirectLinks 1, so one hash can
            // count in several categories. The outer query has no GROUP BY, so it still returns
            // one row of zeros when there are no internal links.
            var internalUniqueLinkCounts = connection.QueryAsync<dynamic>(@"SELECT 
                                                                COUNT(CASE WHEN SuccessLinks > 0 then 1 ELSE NULL END) as UniqueSuccessLinks, 
                                                                COUNT(CASE WHEN NotCrawledLinks > 0 then 1 ELSE NULL END) as UniqueNotCrawledLinks,                         
                                                                COUNT(CASE WHEN RedirectLinks > 0 then 1 ELSE NULL END) as UniqueRedirectLinks, 
                                                                COUNT(CASE WHEN NotFoundLinks > 0 then 1 ELSE NULL END) as UniqueNotFoundLinks, 
                                                                COUNT(CASE WHEN ErrorLinks > 0 then 1 ELSE NULL END) as UniqueErrorLinks, 
                                                                COUNT(CASE WHEN ForbiddenLinks > 0 then 1 ELSE NULL END) as UniqueForbiddenLinks, 
                                                                COUNT(CASE WHEN TimeoutLinks > 0 then 1 ELSE NULL END) as UniqueTimeoutLinks,
                                                                COUNT(CASE WHEN ContentLinks > 0 then 1 ELSE NULL END) as UniqueContentLinks,
                                                                COUNT(CASE WHEN HeaderLinks > 0 then 1 ELSE NULL END) as UniqueHeaderLinks,
                                                                COUNT(CASE WHEN FooterLinks > 0 then 1 ELSE NULL END) as UniqueFooterLinks,
                                                                COUNT(CASE WHEN NavigationLinks > 0 then 1 ELSE NULL END) as UniqueNavigationLinks,
                                                                COUNT(CASE WHEN ImageLinks > 0 then 1 ELSE NULL END) as UniqueImageLinks,
                                                                COUNT(CASE WHEN NofollowLinks > 0 then 1 ELSE NULL END) as UniqueNofollowLinks,
                                                                COUNT(CASE WHEN NonDescriptiveLinks > 0 then 1 ELSE NULL END) as UniqueNonDescriptiveLinks,
                                                                COUNT(CASE WHEN JavaScriptLinks > 0 then 1 ELSE NULL END) as UniqueJavaScriptLinks
                                                                FROM (
                                                                    SELECT                                                                     
                                                                    COUNT(CASE WHEN CrawlStatus = 1 then 1 ELSE NULL END) as SuccessLinks,
                                                                    COUNT(CASE WHEN CrawlStatus = 0 then 1 ELSE NULL END) as NotCrawledLinks,
                                                                    COUNT(CASE WHEN CrawlStatus = 2 then 1 ELSE NULL END) as RedirectLinks,
                                                                    COUNT(CASE WHEN CrawlStatus = 3 then 1 ELSE NULL END) as NotFoundLinks,
                                                                    COUNT(CASE WHEN CrawlStatus = 4 then 1 ELSE NULL END) as ErrorLinks,
                                                                    COUNT(CASE WHEN CrawlStatus = 5 then 1 ELSE NULL END) as ForbiddenLinks,
                                                                    COUNT(CASE WHEN CrawlStatus = 6 then 1 ELSE NULL END) as TimeoutLinks,
                                                                    COUNT(CASE WHEN Location = 0 then 1 ELSE NULL END) as ContentLinks,
                                                                    COUNT(CASE WHEN Location = 1 then 1 ELSE NULL END) as HeaderLinks,
                                                                    COUNT(CASE WHEN Location = 2 then 1 ELSE NULL END) as FooterLinks,
                                                                    COUNT(CASE WHEN Location = 3 then 1 ELSE NULL END) as NavigationLinks,
                                                                    COUNT(CASE WHEN IsImage = 1 then 1 ELSE NULL END) as ImageLinks,
                                                                    COUNT(CASE WHEN IsNofollow = 1 then 1 ELSE NULL END) as NofollowLinks,
                                                                    COUNT(CASE WHEN IsJavaScript > 0 then 1 ELSE NULL END) as JavaScriptLinks,
                                                                    COUNT(NonDescriptiveText) as NonDescriptiveLinks
                                                                    FROM Link
                                                                    WHERE IsInternal = 1
                                                                    GROUP BY HtmlNodeUrlTextHash) as Totals");

            // Buckets internal AnchorText rows by Words: exactly 1 to 4, 5 or more, and 0 as
            // missing. Rows whose Words is NULL or negative fall into no bucket but still count in
            // Anchors, so the buckets can sum to less than Anchors. Example: Words values 1, 3, 7
            // and 0 give Anchors 4, OneWord 1, ThreeWords 1, FivePlusWords 1 and MissingWords 1.
            var internalAnchorCounts = connection.QueryAsync<dynamic>(@"SELECT 
                                                            COUNT(0) as Anchors,
                                                            COUNT(CASE WHEN Words = 1 then 1 ELSE NULL END) as OneWord,
                                                            COUNT(CASE WHEN Words = 2 then 1 ELSE NULL END) as TwoWords,
                                                            COUNT(CASE WHEN Words = 3 then 1 ELSE NULL END) as ThreeWords,
                                                            COUNT(CASE WHEN Words = 4 then 1 ELSE NULL END) as FourWords,
                                                            COUNT(CASE WHEN Words >= 5 then 1 ELSE NULL END) as FivePlusWords,
                                                            COUNT(CASE WHEN Words = 0 then 1 ELSE NULL END) as MissingWords
                                                            FROM AnchorText
                                                            WHERE IsInternal = 1");

            // Counts distinct Host values among UrlResource rows with UrlType = 2. The inner query
            // yields one row per host, and the outer COUNT(0) counts those rows. Example: three
            // rows spread over two hosts give 2. With no matching rows the result is 0. This query
            // and the next run whether or not ExternalUrls is set.
            var externalDomains = connection.ExecuteScalarAsync<int>(
                @"SELECT COUNT(0) FROM(SELECT COUNT(0)
                FROM UrlResource
                WHERE UrlType = 2 
                GROUP BY Host)");

            // Uses the same grouping for rows flagged IsSubDomain = 1, giving the number of
            // distinct subdomain hosts rather than the number of subdomain rows.
            var subdomains = connection.ExecuteScalarAsync<int>(@"SELECT COUNT(0) FROM(SELECT COUNT(0)
                FROM UrlResource
                WHERE IsSubDomain = 1 
                GROUP BY Host)");

            // All five tasks were started before this line, so they are in flight together.
            // WhenAll waits for every one of them and rethrows if any failed, which is why the
            // .Result reads below do not block. ConfigureAwait(false) lets the rest of the method
            // continue without returning to the caller's synchronization context.
            await Task.WhenAll(
                internalLinkCounts,
                internalUniqueLinkCounts,
                internalAnchorCounts,
                subdomains,
                externalDomains
            ).ConfigureAwait(false);

            // These two scalars come from ExecuteScalarAsync<int>, so they are assigned as they
            // are, with no dynamic cast.
            _statistics.Subdomains = subdomains.Result;
            _statistics.ExternalDomains = externalDomains.Result;

            // Process internal links
            var internalLinks = internalLinkCounts.Result.FirstOrDefault();

            // The aggregate query always returns one row, which FirstOrDefault yields. Its members
            // are read dynamically by the column aliases in the SQL, so renaming an alias there
            // without renaming it here fails only at run time. Each (long) cast converts the
            // dynamic count to the long type of the property.
            _statistics.InternalLinks = (long)internalLinks.Links;
            _statistics.InternalJavaScriptLinks = (long)internalLinks.JavaScriptLinks;
            // UniqueInternalLinks comes from the DISTINCT count in the first query, not from the
            // grouped query. The unique followed total below subtracts from this value.
            _statistics.UniqueInternalLinks = (long)internalLinks.UniqueLinks;
            _statistics.InternalNofollowedLinks = (long)internalLinks.NofollowLinks;
            // Followed links are derived rather than queried: all internal links minus those with
            // IsNofollow = 1. Example: 120 links with 15 nofollow give 105 followed. This depends
            // on InternalLinks and InternalNofollowedLinks being assigned above it.
            _statistics.InternalFollowedLinks = _statistics.InternalLinks - _statistics.InternalNofollowedLinks;
            _statistics.InternalRedirectLinks = (long)internalLinks.RedirectLinks;
            _statistics.InternalSuccessLinks = (long)internalLinks.SuccessLinks;
            _statistics.InternalNotFoundLinks = (long)internalLinks.NotFoundLinks;
            _statistics.InternalErrorLinks = (long)internalLinks.ErrorLinks;
            _statistics.InternalForbiddenLinks = (long)internalLinks.ForbiddenLinks;
            _statistics.InternalTimeoutLinks = (long)internalLinks.TimeoutLinks;
            _statistics.InternalNotCrawledLinks = (long)internalLinks.NotCrawledLinks;
            // Broken sums the not-found (3), error (4) and forbidden (5) statuses. Timeouts,
            // redirects and not-crawled links are left out. Example: 4 not found, 2 errors and 1
            // forbidden give 7 broken.
            _statistics.InternalBrokenLinks = (_statistics.InternalNotFoundLinks + _statistics.InternalErrorLinks + _statistics.InternalForbiddenLinks);
            _statistics.InternalNavigationLinks = (long)internalLinks.NavigationLinks;
            _statistics.InternalFooterLinks = (long)internalLinks.FooterLinks;
            _statistics.InternalHeaderLinks = (long)internalLinks.HeaderLinks;
            _statistics.InternalContentLinks = (long)internalLinks.ContentLinks;

            // This is the single row of the grouped query. Its counts are numbers of distinct
            // hashes, not numbers of links.
            var uniqueInternalLinks = internalUniqueLinkCounts.Result.FirstOrDefault();

            // Counts hashes that have at least one nofollow row, even when other rows with the
            // same hash are followed.
            _statistics.UniqueInternalNofollowedLinks = (long)uniqueInternalLinks.UniqueNofollowLinks;
            // Unique followed is the distinct-hash count from the first query minus the hashes
            // that have any nofollow row. Example: 40 distinct hashes, 6 of them with a nofollow
            // row, give 34. A hash with both followed and nofollow rows counts as not followed
            // here.
            _statistics.UniqueInternalFollowedLinks = _statistics.UniqueInternalLinks - _statistics.UniqueInternalNofollowedLinks;
            _statistics.InternalUniqueRedirectLinks = (long)uniqueInternalLinks.UniqueRedirectLinks;
            _statistics.InternalUniqueSuccessLinks = (long)uniqueInternalLinks.UniqueSuccessLinks;
            _statistics.InternalUniqueNotFoundLinks = (long)uniqueInternalLinks.UniqueNotFoundLinks;
            _statistics.InternalUniqueErrorLinks = (long)uniqueInternalLinks.UniqueErrorLinks;
            _statistics.InternalUniqueForbiddenLinks = (long)uniqueInternalLinks.UniqueForbiddenLinks;
            _statistics.InternalUniqueTimeoutLinks = (long)uniqueInternalLinks.UniqueTimeoutLinks;
            _statistics.InternalUniqueNotCrawledLinks = (long)uniqueInternalLinks.UniqueNotCrawledLinks;
            // Adds three per-hash counts. A hash that has both a not-found row and an error row is
            // counted in both, so the sum can exceed the number of distinct broken hashes.
            // Example: one hash with one 404 row and one error row adds 2.
            _statistics.InternalUniqueBrokenLinks = (_statistics.InternalUniqueNotFoundLinks + _statistics.InternalUniqueErrorLinks + _statistics.InternalUniqueForbiddenLinks);
            _statistics.InternalUniqueNavigationLinks = (long)uniqueInternalLinks.UniqueNavigationLinks;
            _statistics.InternalUniqueFooterLinks = (long)uniqueInternalLinks.UniqueFooterLinks;
            _statistics.InternalUniqueHeaderLinks = (long)uniqueInternalLinks.UniqueHeaderLinks;
            _statistics.InternalUniqueContentLinks = (long)uniqueInternalLinks.UniqueContentLinks;
            // This uses the same IsJavaScript > 0 condition as the total, applied per hash in the
            // inner query.
            _statistics.UniqueInternalJavaScriptLinks = (long)uniqueInternalLinks.UniqueJavaScriptLinks;

            // Process internal anchors
            var internalAnchors = internalAnchorCounts.Result.FirstOrDefault();
            // Anchor counts are cast to int, unlike the link counts, which are long. Each value is
            // a bucket from the anchor query, read by its alias.
            _statistics.InternalAnchorCount = (int)internalAnchors.Anchors;
            _statistics.InternalOneWordAnchorCount = (int)internalAnchors.OneWord;
            _statistics.InternalTwoWordAnchorCount = (int)internalAnchors.TwoWords;
            _statistics.InternalThreeWordAnchorCount = (int)internalAnchors.ThreeWords;
            _statistics.InternalFourWordAnchorCount = (int)internalAnchors.FourWords;
            _statistics.InternalFivePlusWordAnchorCount = (int)internalAnchors.FivePlusWords;
            _statistics.InternalMissingWordAnchorCount = (int)internalAnchors.MissingWords;

            //External links
            if (_configuration.ExternalUrls)
            {
                // This mirrors the internal totals query for rows with IsInternal = 0, with extra
                // IsUgc and IsSponsored counts. It is started only when ExternalUrls is set.
                // Otherwise every external member of _statistics keeps whatever value it had
                // before this call.
                var externalLinkCounts = connection.QueryAsync<dynamic>(@"SELECT 
                                                        COUNT(0) as Links,
                                                        COUNT(DISTINCT HtmlNodeUrlTextHash) as UniqueLinks, 
                                                        COUNT(CASE WHEN CrawlStatus = 0 then 1 ELSE NULL END) as NotCrawledLinks,
                                                        COUNT(CASE WHEN CrawlStatus = 1 then 1 ELSE NULL END) as SuccessLinks,
                                                        COUNT(CASE WHEN CrawlStatus = 2 then 1 ELSE NULL END) as RedirectLinks,
                                                        COUNT(CASE WHEN CrawlStatus = 3 then 1 ELSE NULL END) as NotFoundLinks,
                                                        COUNT(CASE WHEN CrawlStatus = 4 then 1 ELSE NULL END) as ErrorLinks,
                                                        COUNT(CASE WHEN CrawlStatus = 5 then 1 ELSE NULL END) as ForbiddenLinks,
                                                        COUNT(CASE WHEN CrawlStatus = 6 then 1 ELSE NULL END) as TimeoutLinks,
                                                        COUNT(CASE WHEN Location = 0 then 1 ELSE NULL END) as ContentLinks,
                                                        COUNT(CASE WHEN Location = 1 then 1 ELSE NULL END) as HeaderLinks,
                                                        COUNT(CASE WHEN Location = 2 then 1 ELSE NULL END) as FooterLinks,
                                                        COUNT(CASE WHEN Location = 3 then 1 ELSE NULL END) as NavigationLinks,
                                                        COUNT(CASE WHEN IsImage = 1 then 1 ELSE NULL END) as ImageLinks,
                                                        COUNT(CASE WHEN IsNofollow = 1 then 1 ELSE NULL END) as NofollowLinks,
                                                        COUNT(CASE WHEN IsUgc = 1 then 1 ELSE NULL END) as UgcLinks,
                                                        COUNT(CASE WHEN IsSponsored = 1 then 1 ELSE NULL END) as SponsoredLinks,
                                                        COUNT(CASE WHEN IsJavaScript > 0 then 1 ELSE NULL END) as JavaScriptLinks,
                                                        COUNT(NonDescriptiveText) as NonDescriptiveLinks
                                                        FROM Link
                                                        WHERE IsInternal = 0");

                // This mirrors the internal per-hash query for external links. It groups by
                // HtmlNodeUrlTextHash and counts hashes with at least one row per category, adding
                // the UGC and sponsored categories. It also returns one row of zeros when there
                // are no external links.
                var externalUniqueLinkCounts = connection.QueryAsync<dynamic>(@"SELECT 
                                                                COUNT(CASE WHEN SuccessLinks > 0 then 1 ELSE NULL END) as UniqueSuccessLinks, 
                                                                COUNT(CASE WHEN NotCrawledLinks > 0 then 1 ELSE NULL END) as UniqueNotCrawledLinks, 
                                                                COUNT(CASE WHEN RedirectLinks > 0 then 1 ELSE NULL END) as UniqueRedirectLinks, 
                                                                COUNT(CASE WHEN NotFoundLinks > 0 then 1 ELSE NULL END) as UniqueNotFoundLinks, 
                                                                COUNT(CASE WHEN ErrorLinks > 0 then 1 ELSE NULL END) as UniqueErrorLinks, 
                                                                COUNT(CASE WHEN ForbiddenLinks > 0 then 1 ELSE NULL END) as UniqueForbiddenLinks, 
                                                                COUNT(CASE WHEN TimeoutLinks > 0 then 1 ELSE NULL END) as UniqueTimeoutLinks,
                                                                COUNT(CASE WHEN ContentLinks > 0 then 1 ELSE NULL END) as UniqueContentLinks,
                                                                COUNT(CASE WHEN HeaderLinks > 0 then 1 ELSE NULL END) as UniqueHeaderLinks,
                                                                COUNT(CASE WHEN FooterLinks > 0 then 1 ELSE NULL END) as UniqueFooterLinks,
                                                                COUNT(CASE WHEN NavigationLinks > 0 then 1 ELSE NULL END) as UniqueNavigationLinks,
                                                                COUNT(CASE WHEN ImageLinks > 0 then 1 ELSE NULL END) as UniqueImageLinks,
                                                                COUNT(CASE WHEN NofollowLinks > 0 then 1 ELSE NULL END) as UniqueNofollowLinks,
                                                                COUNT(CASE WHEN UgcLinks > 0 then 1 ELSE NULL END) as UniqueUgcLinks,
                                                                COUNT(CASE WHEN SponsoredLinks > 0 then 1 ELSE NULL END) as UniqueSponsoredLinks,
                                                                COUNT(CASE WHEN NonDescriptiveLinks > 0 then 1 ELSE NULL END) as UniqueNonDescriptiveLinks,
                                                                COUNT(CASE WHEN JavaScriptLinks > 0 then 1 ELSE NULL END) as UniqueJavaScriptLinks
                                                                FROM (
                                                                    SELECT 
                                                                    COUNT(CASE WHEN CrawlStatus = 1 then 1 ELSE NULL END) as SuccessLinks,
                                                                    COUNT(CASE WHEN CrawlStatus = 0 then 1 ELSE NULL END) as NotCrawledLinks,
                                                                    COUNT(CASE WHEN CrawlStatus = 2 then 1 ELSE NULL END) as RedirectLinks,
                                                                    COUNT(CASE WHEN CrawlStatus = 3 then 1 ELSE NULL END) as NotFoundLinks,
                                                                    COUNT(CASE WHEN CrawlStatus = 4 then 1 ELSE NULL END) as ErrorLinks,
                                                                    COUNT(CASE WHEN CrawlStatus = 5 then 1 ELSE NULL END) as ForbiddenLinks,
                                                                    COUNT(CASE WHEN CrawlStatus = 6 then 1 ELSE NULL END) as TimeoutLinks,
                                                                    COUNT(CASE WHEN Location = 0 then 1 ELSE NULL END) as ContentLinks,
                                                                    COUNT(CASE WHEN Location = 1 then 1 ELSE NULL END) as HeaderLinks,
                                                                    COUNT(CASE WHEN Location = 2 then 1 ELSE NULL END) as FooterLinks,
                                                                    COUNT(CASE WHEN Location = 3 then 1 ELSE NULL END) as NavigationLinks,
                                                                    COUNT(CASE WHEN IsImage = 1 then 1 ELSE NULL END) as ImageLinks,
                                                                    COUNT(CASE WHEN IsNofollow = 1 then 1 ELSE NULL END) as NofollowLinks,
                                                                    COUNT(CASE WHEN IsUgc = 1 then 1 ELSE NULL END) as UgcLinks,
                                                                    COUNT(CASE WHEN IsSponsored = 1 then 1 ELSE NULL END) as SponsoredLinks,
                                                                    COUNT(CASE WHEN IsJavaScript > 0 then 1 ELSE NULL END) as JavaScriptLinks,
                                                                    COUNT(NonDescriptiveText) as NonDescriptiveLinks
                                                                    FROM Link
                                                                    WHERE IsInternal = 0
                                                                    GROUP BY HtmlNodeUrlTextHash) as Totals");

                // External anchors use the same Words buckets as the internal ones. NULL or
                // negative Words values count only in Anchors.
                var externalAnchorCounts = connection.QueryAsync<dynamic>(@"SELECT 
                                                            COUNT(0) as Anchors,
                                                            COUNT(CASE WHEN Words = 1 then 1 ELSE NULL END) as OneWord,
                                                            COUNT(CASE WHEN Words = 2 then 1 ELSE NULL END) as TwoWords,
                                                            COUNT(CASE WHEN Words = 3 then 1 ELSE NULL END) as ThreeWords,
                                                            COUNT(CASE WHEN Words = 4 then 1 ELSE NULL END) as FourWords,
                                                            COUNT(CASE WHEN Words >= 5 then 1 ELSE NULL END) as FivePlusWords,
                                                            COUNT(CASE WHEN Words = 0 then 1 ELSE NULL END) as MissingWords
                                                            FROM AnchorText
                                                            WHERE IsInternal = 0");

                // This second batch is started only after all internal values have been written,
                // so a failure here leaves those values in place.
                await Task.WhenAll(
                    externalLinkCounts,
                    externalUniqueLinkCounts,
                    externalAnchorCounts
                ).ConfigureAwait(false);

                // Process external links
                var externalLinks = externalLinkCounts.Result.FirstOrDefault();

                // This is the single row of the external totals query. Its members are read by
                // their SQL aliases, as for the internal row.
                _statistics.ExternalNotCrawledLinks = (long)externalLinks.NotCrawledLinks;
                _statistics.ExternalLinks = (long)externalLinks.Links;
                _statistics.ExternalJavaScriptLinks = (long)externalLinks.JavaScriptLinks;
                _statistics.UniqueExternalLinks = (long)externalLinks.UniqueLinks;
                _statistics.ExternalNofollowedLinks = (long)externalLinks.NofollowLinks;
                // UGC and sponsored counts exist only for external links, because the internal
                // query does not compute them.
                _statistics.ExternalUgcLinks = (long)externalLinks.UgcLinks;
                _statistics.ExternalSponseredLinks = (long)externalLinks.SponsoredLinks;
                // External followed is ExternalLinks minus nofollow links only. UGC and sponsored
                // flags are not subtracted. Example: 50 links with 10 nofollow and 5 sponsored
                // give 40 followed.
                _statistics.ExternalFollowedLinks = _statistics.ExternalLinks - _statistics.ExternalNofollowedLinks;
                _statistics.ExternalRedirectLinks = (long)externalLinks.RedirectLinks;
                _statistics.ExternalSuccessLinks = (long)externalLinks.SuccessLinks;
                _statistics.ExternalNotFoundLinks = (long)externalLinks.NotFoundLinks;
                _statistics.ExternalErrorLinks = (long)externalLinks.ErrorLinks;
                _statistics.ExternalForbiddenLinks = (long)externalLinks.ForbiddenLinks;
                _statistics.ExternalTimeoutLinks = (long)externalLinks.TimeoutLinks;
                // This uses the same broken rule as the internal links: not found + error +
                // forbidden. Timeouts are excluded.
                _statistics.ExternalBrokenLinks = (_statistics.ExternalNotFoundLinks + _statistics.ExternalErrorLinks + _statistics.ExternalForbiddenLinks);
                _statistics.ExternalNavigationLinks = (long)externalLinks.NavigationLinks;
                _statistics.ExternalFooterLinks = (long)externalLinks.FooterLinks;
                _statistics.ExternalHeaderLinks = (long)externalLinks.HeaderLinks;
                _statistics.ExternalContentLinks = (long)externalLinks.ContentLinks;

                // This is the single row of the external per-hash query. Its values count distinct
                // hashes.
                var uniqueExternalLinks = externalUniqueLinkCounts.Result.FirstOrDefault();

                _statistics.UniqueExternalNofollowedLinks = (long)uniqueExternalLinks.UniqueNofollowLinks;
                // This depends on UniqueExternalLinks being assigned above from the DISTINCT
                // count. Hashes with any nofollow row are subtracted from it, as for the internal
                // links.
                _statistics.UniqueExternalFollowedLinks = _statistics.UniqueExternalLinks - _statistics.UniqueExternalNofollowedLinks;
                _statistics.ExternalUniqueRedirectLinks = (long)uniqueExternalLinks.UniqueRedirectLinks;
                _statistics.ExternalUniqueSuccessLinks = (long)uniqueExternalLinks.UniqueSuccessLinks;
                _statistics.ExternalUniqueNotFoundLinks = (long)uniqueExternalLinks.UniqueNotFoundLinks;
                _statistics.ExternalUniqueErrorLinks = (long)uniqueExternalLinks.UniqueErrorLinks;
                _statistics.ExternalUniqueForbiddenLinks = (long)uniqueExternalLinks.UniqueForbiddenLinks;
                _statistics.ExternalUniqueTimeoutLinks = (long)uniqueExternalLinks.UniqueTimeoutLinks;
                _statistics.ExternalUniqueNotCrawledLinks = (long)uniqueExternalLinks.UniqueNotCrawledLinks;
                // As with the internal links, a hash with rows in more than one broken status is
                // counted once for each of those statuses.
                _statistics.ExternalUniqueBrokenLinks = (_statistics.ExternalUniqueNotFoundLinks + _statistics.ExternalUniqueErrorLinks + _statistics.ExternalUniqueForbiddenLinks);
                _statistics.ExternalUniqueNavigationLinks = (long)uniqueExternalLinks.UniqueNavigationLinks;
                _statistics.ExternalUniqueFooterLinks = (long)uniqueExternalLinks.UniqueFooterLinks;
                _statistics.ExternalUniqueHeaderLinks = (long)uniqueExternalLinks.UniqueHeaderLinks;
                _statistics.ExternalUniqueContentLinks = (long)uniqueExternalLinks.UniqueContentLinks;
                // Sponsored and UGC unique counts are hashes with at least one row carrying that
                // flag.
                _statistics.ExternalUniqueSponsoredLinks = (long)uniqueExternalLinks.UniqueSponsoredLinks;
                _statistics.ExternalUniqueUgcLinks = (long)uniqueExternalLinks.UniqueUgcLinks;
                _statistics.UniqueExternalJavaScriptLinks = (long)uniqueExternalLinks.UniqueJavaScriptLinks;

                // Process external anchors
                var externalAnchors = externalAnchorCounts.Result.FirstOrDefault();
                // External anchor counts are cast to int, and the buckets follow the same Words
                // rules as the internal anchors.
                _statistics.ExternalAnchorCount = (int)externalAnchors.Anchors;
                _statistics.ExternalOneWordAnchorCount = (int)externalAnchors.OneWord;
                _statistics.ExternalTwoWordAnchorCount = (int)externalAnchors.TwoWords;
                _statistics.ExternalThreeWordAnchorCount = (int)externalAnchors.ThreeWords;
                _statistics.ExternalFourWordAnchorCount = (int)externalAnchors.FourWords;
                _statistics.ExternalFivePlusWordAnchorCount = (int)externalAnchors.FivePlusWords;
                _statistics.ExternalMissingWordAnchorCount = (int)externalAnchors.MissingWords;
            }
        }
    }
}
