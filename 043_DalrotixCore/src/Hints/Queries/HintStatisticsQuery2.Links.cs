/*
 * Builds the link and anchor-text figures of a crawl summary by running aggregate SQL against the
 * Link, AnchorText and UrlResource tables and copying each counted column into the shared
 * _statistics object. Internal links are always counted. External links are counted only when
 * _configuration.ExternalUrls is set. For each side there are three queries: one over every link
 * row, one over distinct HtmlNodeUrlTextHash groups for the "unique" figures, and one over anchor
 * word counts. Some unique results are derived from totals set by earlier lines, so the order of
 * the assignments matters. External-domain and subdomain counts are then taken from UrlResource
 * regardless of the flag.
 */
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.Core.Extensions;
using Dalrotix.Core.Logging;


namespace Dalrotix.Core.Hints.Queries
{
    internal partial class HintStatisticsQuery2 : AuditLoggerBase, IDatabaseQuery<HintStatistics>
    {
        /// <summary>
        /// Runs synchronously on the caller's open connection and writes only into _statistics; it
        /// returns nothing. The statements rely on COUNT skipping NULL. Each CASE WHEN ... THEN 1
        /// ELSE NULL END column therefore counts just the rows whose condition holds. Every query
        /// is an aggregate with no outer GROUP BY, so it yields exactly one row even when no link
        /// rows match. In that case every count is 0, and FirstOrDefault does not return null.
        /// </summary>
        private void Links(IDbConnection connection)
        {
            // One pass over all internal link rows. COUNT(0) counts every row. COUNT(DISTINCT
            // HtmlNodeUrlTextHash) counts distinct non-NULL hashes. CrawlStatus values 0 to 6 and
            // Location values 0 to 3 are split into the buckets named by the aliases. IsJavaScript
            // matches any positive value, not only 1. COUNT(NonDescriptiveText) counts rows where
            // that column is not NULL. A row can fall into several buckets at once: for example, a
            // nofollow image link in the header with status 1.
            dynamic linkResults = connection.Query<dynamic>(@"SELECT 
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
                                                        WHERE IsInternal = 1")
                .FirstOrDefault();

            // The values come back through Dapper's dynamic rows, so each column is read by its
            // SQL alias and cast to the numeric type of the target property. A misspelled alias
            // only fails at runtime, when this line executes.
            _statistics.InternalLinks = (long)linkResults.Links;
            _statistics.InternalJavaScriptLinks = (long)linkResults.JavaScriptLinks;            
            // This value is read again further down, when the unique followed count is derived. It
            // must therefore be set before that later assignment runs.
            _statistics.UniqueInternalLinks = (long)linkResults.UniqueLinks;
            _statistics.InternalNofollowedLinks = (long)linkResults.NofollowLinks;
            // Followed is not queried but derived as all rows minus nofollow rows. For example,
            // 120 internal links with 20 marked nofollow give 100 followed.
            _statistics.InternalFollowedLinks = _statistics.InternalLinks - _statistics.InternalNofollowedLinks;
            // Each status bucket is copied one-to-one. The SQL aliases match the CrawlStatus value
            // they test: 2 redirect, 1 success, 3 not found, 4 error, 5 forbidden, 6 timeout, 0
            // not crawled.
            _statistics.InternalRedirectLinks = (long)linkResults.RedirectLinks;
            _statistics.InternalSuccessLinks = (long)linkResults.SuccessLinks;
            _statistics.InternalNotFoundLinks = (long)linkResults.NotFoundLinks;
            _statistics.InternalErrorLinks = (long)linkResults.ErrorLinks;
            _statistics.InternalForbiddenLinks = (long)linkResults.ForbiddenLinks;
            _statistics.InternalTimeoutLinks = (long)linkResults.TimeoutLinks;
            _statistics.InternalNotCrawledLinks = (long)linkResults.NotCrawledLinks;
            // Broken is the sum of the not-found, error and forbidden buckets only. Redirects,
            // timeouts and not-crawled rows are excluded. For example, 4 not found, 2 errors and 1
            // forbidden give 7 broken.
            _statistics.InternalBrokenLinks = _statistics.InternalNotFoundLinks + _statistics.InternalErrorLinks + _statistics.InternalForbiddenLinks;
            // The Location buckets are copied as counted: 3 navigation, 2 footer, 1 header, 0
            // content.
            _statistics.InternalNavigationLinks = (long)linkResults.NavigationLinks;
            _statistics.InternalFooterLinks = (long)linkResults.FooterLinks;
            _statistics.InternalHeaderLinks = (long)linkResults.HeaderLinks;
            _statistics.InternalContentLinks = (long)linkResults.ContentLinks;

            // Unique figures come from a two-level query. The inner SELECT groups internal rows by
            // HtmlNodeUrlTextHash, giving per-bucket counts for each distinct hash. The outer
            // SELECT then counts the groups where a bucket is above zero. Trace: hash A has two
            // rows with status 1 and one with status 3, and hash B has one row with status 3. That
            // gives UniqueSuccessLinks 1 and UniqueNotFoundLinks 2. A single hash can count in
            // several unique buckets. In GROUP BY, rows whose hash is NULL form one group of their
            // own.
            dynamic uniqueLinkResults = connection.Query<dynamic>(@"SELECT 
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
                                                                    GROUP BY HtmlNodeUrlTextHash) as Totals")
                                                .FirstOrDefault();

            // Only some of the outer columns are copied here. The unique totals themselves come
            // from the COUNT(DISTINCT) column of the first query, not from this result.
            _statistics.UniqueInternalJavaScriptLinks = (long)uniqueLinkResults.UniqueJavaScriptLinks;
            _statistics.UniqueInternalNofollowedLinks = (long)uniqueLinkResults.UniqueNofollowLinks;
            // This derivation subtracts the unique nofollow groups from UniqueInternalLinks, which
            // was set from the first query above. For example, 50 distinct hashes with 8 having at
            // least one nofollow row give 42.
            _statistics.UniqueInternalFollowedLinks = _statistics.UniqueInternalLinks - _statistics.UniqueInternalNofollowedLinks;
            _statistics.InternalUniqueRedirectLinks = (long)uniqueLinkResults.UniqueRedirectLinks;
            _statistics.InternalUniqueSuccessLinks = (long)uniqueLinkResults.UniqueSuccessLinks;
            _statistics.InternalUniqueNotFoundLinks = (long)uniqueLinkResults.UniqueNotFoundLinks;
            _statistics.InternalUniqueErrorLinks = (long)uniqueLinkResults.UniqueErrorLinks;
            _statistics.InternalUniqueForbiddenLinks = (long)uniqueLinkResults.UniqueForbiddenLinks;
            _statistics.InternalUniqueTimeoutLinks = (long)uniqueLinkResults.UniqueTimeoutLinks;
            // Same broken rule as for all rows, applied to groups. A hash that has both a
            // not-found row and an error row adds 1 to each part, so it counts twice in this sum.
            _statistics.InternalUniqueBrokenLinks = _statistics.InternalUniqueNotFoundLinks + _statistics.InternalUniqueErrorLinks + _statistics.InternalUniqueForbiddenLinks;
            _statistics.InternalUniqueNotCrawledLinks = (long)uniqueLinkResults.UniqueNotCrawledLinks;
            _statistics.InternalUniqueNavigationLinks = (long)uniqueLinkResults.UniqueNavigationLinks;
            _statistics.InternalUniqueFooterLinks = (long)uniqueLinkResults.UniqueFooterLinks;
            _statistics.InternalUniqueHeaderLinks = (long)uniqueLinkResults.UniqueHeaderLinks;
            _statistics.InternalUniqueContentLinks = (long)uniqueLinkResults.UniqueContentLinks;

            // Anchor text is counted from its own table, bucketed by the Words column. Trace for
            // Words values 1, 2, 2, 7, 0: Anchors 5, OneWord 1, TwoWords 2, FivePlusWords 1,
            // MissingWords 1. Rows whose Words is NULL or negative add only to Anchors.
            dynamic anchorTextResults = connection.Query<dynamic>(@"SELECT 
                                                            COUNT(0) as Anchors,
                                                            COUNT(CASE WHEN Words = 1 then 1 ELSE NULL END) as OneWord,
                                                            COUNT(CASE WHEN Words = 2 then 1 ELSE NULL END) as TwoWords,
                                                            COUNT(CASE WHEN Words = 3 then 1 ELSE NULL END) as ThreeWords,
                                                            COUNT(CASE WHEN Words = 4 then 1 ELSE NULL END) as FourWords,
                                                            COUNT(CASE WHEN Words >= 5 then 1 ELSE NULL END) as FivePlusWords,
                                                            COUNT(CASE WHEN Words = 0 then 1 ELSE NULL END) as MissingWords
                                                            FROM AnchorText
                                                            WHERE IsInternal = 1")
                                                .FirstOrDefault();

            // Anchor counts are cast to int, unlike the link counts above, which are cast to long.
            // This follows the types of the anchor properties they are assigned to.
            _statistics.InternalAnchorCount = (int)anchorTextResults.Anchors;
            _statistics.InternalOneWordAnchorCount = (int)anchorTextResults.OneWord;
            _statistics.InternalTwoWordAnchorCount = (int)anchorTextResults.TwoWords;
            _statistics.InternalThreeWordAnchorCount = (int)anchorTextResults.ThreeWords;
            _statistics.InternalFourWordAnchorCount = (int)anchorTextResults.FourWords;
            _statistics.InternalFivePlusWordAnchorCount = (int)anchorTextResults.FivePlusWords;
            _statistics.InternalMissingWordAnchorCount = (int)anchorTextResults.MissingWords;

            // Every external figure in this block is filled only when the configuration flag is
            // set. When the flag is off, this method leaves those properties as they were. The
            // domain and subdomain counts after the block still run either way.
            if (_configuration.ExternalUrls)
            {
                // Mirrors the internal all-rows query with IsInternal = 0. It adds two buckets,
                // IsUgc = 1 and IsSponsored = 1, which the internal queries do not compute.
                dynamic externalLinkResults = connection.Query<dynamic>(@"SELECT 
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
                                                        WHERE IsInternal = 0")
                    .FirstOrDefault();

                // As with the internal block, this total is needed later to derive the unique
                // external followed count, so it has to be assigned first.
                _statistics.ExternalLinks = (long)externalLinkResults.Links;
                _statistics.ExternalJavaScriptLinks = (long)externalLinkResults.JavaScriptLinks;
                _statistics.UniqueExternalLinks = (long)externalLinkResults.UniqueLinks;
                _statistics.ExternalNotCrawledLinks = (long)externalLinkResults.NotCrawledLinks;
                _statistics.ExternalNofollowedLinks = (long)externalLinkResults.NofollowLinks;
                // Derived the same way as the internal followed count. For example, 300 external
                // links with 45 nofollow give 255 followed.
                _statistics.ExternalFollowedLinks = _statistics.ExternalLinks - _statistics.ExternalNofollowedLinks;
                // The UGC and sponsored flags are counted independently of nofollow. A row
                // carrying several of these flags is counted in each one.
                _statistics.ExternalUgcLinks = (long)externalLinkResults.UgcLinks;
                _statistics.ExternalSponseredLinks = (long)externalLinkResults.SponsoredLinks;
                _statistics.ExternalRedirectLinks = (long)externalLinkResults.RedirectLinks;
                _statistics.ExternalSuccessLinks = (long)externalLinkResults.SuccessLinks;
                _statistics.ExternalNotFoundLinks = (long)externalLinkResults.NotFoundLinks;
                _statistics.ExternalErrorLinks = (long)externalLinkResults.ErrorLinks;
                _statistics.ExternalForbiddenLinks = (long)externalLinkResults.ForbiddenLinks;
                _statistics.ExternalTimeoutLinks = (long)externalLinkResults.TimeoutLinks;
                // External broken links again sum only the not-found, error and forbidden buckets.
                _statistics.ExternalBrokenLinks = _statistics.ExternalNotFoundLinks + _statistics.ExternalErrorLinks + _statistics.ExternalForbiddenLinks;
                _statistics.ExternalNavigationLinks = (long)externalLinkResults.NavigationLinks;
                _statistics.ExternalFooterLinks = (long)externalLinkResults.FooterLinks;
                _statistics.ExternalHeaderLinks = (long)externalLinkResults.HeaderLinks;
                _statistics.ExternalContentLinks = (long)externalLinkResults.ContentLinks;

                // Grouped the same way as the internal unique query, but over external rows, with
                // the UGC and sponsored buckets added. Each outer column counts the distinct
                // hashes with at least one matching row.
                dynamic uniqueExternalLinkResults = connection.Query<dynamic>(@"SELECT 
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
                                                                    GROUP BY HtmlNodeUrlTextHash) as Totals")
                                                    .FirstOrDefault();

                // The unique external total comes from the COUNT(DISTINCT) column of the first
                // external query, which is why it is not read from this result.
                _statistics.UniqueExternalJavaScriptLinks = (long)uniqueExternalLinkResults.UniqueJavaScriptLinks;
                _statistics.UniqueExternalNofollowedLinks = (long)uniqueExternalLinkResults.UniqueNofollowLinks;
                // Uses UniqueExternalLinks, assigned earlier in this block, minus the hashes with
                // any nofollow row. For example, 90 distinct external hashes with 15 nofollow
                // groups give 75.
                _statistics.UniqueExternalFollowedLinks = _statistics.UniqueExternalLinks - _statistics.UniqueExternalNofollowedLinks;
                _statistics.ExternalUniqueRedirectLinks = (long)uniqueExternalLinkResults.UniqueRedirectLinks;
                _statistics.ExternalUniqueSuccessLinks = (long)uniqueExternalLinkResults.UniqueSuccessLinks;
                _statistics.ExternalUniqueNotFoundLinks = (long)uniqueExternalLinkResults.UniqueNotFoundLinks;
                _statistics.ExternalUniqueErrorLinks = (long)uniqueExternalLinkResults.UniqueErrorLinks;
                _statistics.ExternalUniqueForbiddenLinks = (long)uniqueExternalLinkResults.UniqueForbiddenLinks;
                _statistics.ExternalUniqueTimeoutLinks = (long)uniqueExternalLinkResults.UniqueTimeoutLinks;
                // Per-group broken sum. A hash appearing in more than one of the three buckets
                // adds to each.
                _statistics.ExternalUniqueBrokenLinks = _statistics.ExternalUniqueNotFoundLinks + _statistics.ExternalUniqueErrorLinks + _statistics.ExternalUniqueForbiddenLinks;
                _statistics.ExternalUniqueNotCrawledLinks = (long)uniqueExternalLinkResults.UniqueNotCrawledLinks;
                _statistics.ExternalUniqueNavigationLinks = (long)uniqueExternalLinkResults.UniqueNavigationLinks;
                _statistics.ExternalUniqueFooterLinks = (long)uniqueExternalLinkResults.UniqueFooterLinks;
                _statistics.ExternalUniqueHeaderLinks = (long)uniqueExternalLinkResults.UniqueHeaderLinks;
                _statistics.ExternalUniqueContentLinks = (long)uniqueExternalLinkResults.UniqueContentLinks;
                // Sponsored and UGC unique counts exist only on the external side, matching the
                // extra buckets in the query above.
                _statistics.ExternalUniqueSponsoredLinks = (long)uniqueExternalLinkResults.UniqueSponsoredLinks;
                _statistics.ExternalUniqueUgcLinks = (long)uniqueExternalLinkResults.UniqueUgcLinks;

                // Same word-count bucketing as the internal anchor query, restricted to anchor
                // rows with IsInternal = 0.
                dynamic externalAnchorTextResults = connection.Query<dynamic>(@"SELECT 
                                                            COUNT(0) as Anchors,
                                                            COUNT(CASE WHEN Words = 1 then 1 ELSE NULL END) as OneWord,
                                                            COUNT(CASE WHEN Words = 2 then 1 ELSE NULL END) as TwoWords,
                                                            COUNT(CASE WHEN Words = 3 then 1 ELSE NULL END) as ThreeWords,
                                                            COUNT(CASE WHEN Words = 4 then 1 ELSE NULL END) as FourWords,
                                                            COUNT(CASE WHEN Words >= 5 then 1 ELSE NULL END) as FivePlusWords,
                                                            COUNT(CASE WHEN Words = 0 then 1 ELSE NULL END) as MissingWords
                                                            FROM AnchorText
                                                            WHERE IsInternal = 0")
                                                .FirstOrDefault();

                // These are cast to int like the internal anchor counts. The bucket boundaries
                // match: exactly 1 to 4 words, 5 or more, and 0 for missing.
                _statistics.ExternalAnchorCount = (int)externalAnchorTextResults.Anchors;
                _statistics.ExternalOneWordAnchorCount = (int)externalAnchorTextResults.OneWord;
                _statistics.ExternalTwoWordAnchorCount = (int)externalAnchorTextResults.TwoWords;
                _statistics.ExternalThreeWordAnchorCount = (int)externalAnchorTextResults.ThreeWords;
                _statistics.ExternalFourWordAnchorCount = (int)externalAnchorTextResults.FourWords;
                _statistics.ExternalFivePlusWordAnchorCount = (int)externalAnchorTextResults.FivePlusWords;
                _statistics.ExternalMissingWordAnchorCount = (int)externalAnchorTextResults.MissingWords;
            }

            // Counts distinct Host values among UrlResource rows with UrlType = 2. The inner query
            // emits one row per host group, and the outer COUNT counts those rows. For example,
            // hosts a, a, b give 2. ExecuteScalarSafeTimed is the connection extension used for
            // this single-value read.
            _statistics.ExternalDomains = connection.ExecuteScalarSafeTimed<int>(@"SELECT COUNT(0) FROM(SELECT COUNT(0)
                FROM UrlResource
                WHERE UrlType = 2 
                GROUP BY Host)");
            // Same group-then-count pattern over rows with IsSubDomain = 1. It yields the number
            // of distinct hosts flagged as subdomains, independent of the ExternalUrls setting.
            _statistics.Subdomains = connection.ExecuteScalarSafeTimed<int>(@"SELECT COUNT(0) FROM(SELECT COUNT(0)
                FROM UrlResource
                WHERE IsSubDomain = 1 
                GROUP BY Host)");
        }
    }
}
