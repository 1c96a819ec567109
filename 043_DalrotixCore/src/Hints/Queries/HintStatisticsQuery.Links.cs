/*
 * Gathers the link and anchor-text counts for the hint statistics and copies them into the shared
 * _statistics object. It runs three aggregate queries on the connection it is given. The first
 * counts each Link row once, the second counts once per joined UrlResourceLink row, and the third
 * buckets AnchorText rows by word count. All three queries run before any field is written.
 * Internal figures are always assigned, while external figures are assigned only when
 * _configuration.ExternalUrls or CrawledSubdomains is true. Totals, "followed" and "broken"
 * figures are derived in C# from the query columns rather than selected directly.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Hints.Queries;

public sealed partial class HintStatisticsQuery : IDatabaseQuery<HintStatisticsQueryResults>
{
    /// <summary>
    /// Fills the link-related members of _statistics from three queries on the given connection,
    /// logging memory between steps; it opens no connection itself and only reads the database. A
    /// query that returns no row leaves its group of fields untouched instead of zeroing them, and
    /// a NULL column becomes 0 through the ?? 0L fallbacks.
    /// </summary>
    internal void Links(IDbConnection connection)
    {
        // Memory checkpoints bracket each query, so the label text is the only way to tell the log
        // entries apart; keep the labels in step with the code if the steps are reordered.
        LogMemory("Start");
        // Counts each Link row once, with no join. COUNT(CASE WHEN ... THEN 1 END) counts only
        // rows whose condition holds, because a CASE with no ELSE yields NULL and COUNT skips
        // NULLs. IFNULL makes a NULL ContainsBookmark count as 0, so those rows are kept and only
        // rows with a non-zero ContainsBookmark are dropped. A row whose IsInternal is neither 0
        // nor 1 falls into neither group. Only the external half carries UGC and sponsored
        // columns.
        var statistics = connection.QueryFirstOrDefault("""
                
                                SELECT
                                    -- Internal unique counts
                                    COUNT(CASE WHEN IsInternal = 1 AND CrawlStatus = 1 THEN 1 END) as IntUniqueSuccessLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND (CrawlStatus IS NULL OR CrawlStatus = 0) THEN 1 END) as IntUniqueNotCrawledLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND CrawlStatus = 2 THEN 1 END) as IntUniqueRedirectLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND CrawlStatus = 3 THEN 1 END) as IntUniqueNotFoundLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND CrawlStatus = 4 THEN 1 END) as IntUniqueErrorLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND CrawlStatus = 5 THEN 1 END) as IntUniqueForbiddenLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND CrawlStatus = 6 THEN 1 END) as IntUniqueTimeoutLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND Location = 0 THEN 1 END) as IntUniqueContentLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND Location = 1 THEN 1 END) as IntUniqueHeaderLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND Location = 2 THEN 1 END) as IntUniqueFooterLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND Location = 3 THEN 1 END) as IntUniqueNavigationLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND Location = 4 THEN 1 END) as IntUniqueAsideLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND Location = 5 THEN 1 END) as IntUniqueBreadcrumbLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND IsImage = 1 THEN 1 END) as IntUniqueImageLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND IsNofollow = 1 THEN 1 END) as IntUniqueNofollowLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND NonDescriptiveText IS NOT NULL THEN 1 END) as IntUniqueNonDescriptiveLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND IsJavaScript > 0 THEN 1 END) as IntUniqueJavaScriptLinks,
                                    -- External unique counts
                                    COUNT(CASE WHEN IsInternal = 0 AND CrawlStatus = 1 THEN 1 END) as ExtUniqueSuccessLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND (CrawlStatus IS NULL OR CrawlStatus = 0) THEN 1 END) as ExtUniqueNotCrawledLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND CrawlStatus = 2 THEN 1 END) as ExtUniqueRedirectLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND CrawlStatus = 3 THEN 1 END) as ExtUniqueNotFoundLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND CrawlStatus = 4 THEN 1 END) as ExtUniqueErrorLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND CrawlStatus = 5 THEN 1 END) as ExtUniqueForbiddenLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND CrawlStatus = 6 THEN 1 END) as ExtUniqueTimeoutLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND Location = 0 THEN 1 END) as ExtUniqueContentLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND Location = 1 THEN 1 END) as ExtUniqueHeaderLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND Location = 2 THEN 1 END) as ExtUniqueFooterLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND Location = 3 THEN 1 END) as ExtUniqueNavigationLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND Location = 4 THEN 1 END) as ExtUniqueAsideLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND Location = 5 THEN 1 END) as ExtUniqueBreadcrumbLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND IsImage = 1 THEN 1 END) as ExtUniqueImageLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND IsNofollow = 1 THEN 1 END) as ExtUniqueNofollowLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND IsUgc = 1 THEN 1 END) as ExtUniqueUgcLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND IsSponsored = 1 THEN 1 END) as ExtUniqueSponsoredLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND NonDescriptiveText IS NOT NULL THEN 1 END) as ExtUniqueNonDescriptiveLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND IsJavaScript > 0 THEN 1 END) as ExtUniqueJavaScriptLinks
                                FROM Link
                                WHERE IFNULL(ContainsBookmark, 0) = 0
                """);
        // After this checkpoint, statistics holds the per-row (unique) counts that feed the
        // Unique* and *Unique* fields further down.
        LogMemory("After combined unique link counts query (no JOIN)");

        // Same kinds of buckets as the first query, but the INNER JOIN repeats a Link row once for
        // each UrlResourceLink row with the same HtmlNodeUrlTextHash and drops links with no
        // match. Example: a link hash matched by three UrlResourceLink rows adds 1 to a unique
        // count above but 3 to the matching total here, while an unmatched link adds 1 above and 0
        // here. The plain totals use SUM(CASE ... ELSE 0), which gives NULL rather than 0 when the
        // join yields no rows.
        var stats2 = connection.QueryFirstOrDefault("""
                
                                SELECT
                                    -- Internal total counts
                                    SUM(CASE WHEN IsInternal = 1 THEN 1 ELSE 0 END) as IntLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND (CrawlStatus IS NULL OR CrawlStatus = 0) THEN 1 END) as IntNotCrawledLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND CrawlStatus = 1 THEN 1 END) as IntSuccessLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND CrawlStatus = 2 THEN 1 END) as IntRedirectLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND CrawlStatus = 3 THEN 1 END) as IntNotFoundLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND CrawlStatus = 4 THEN 1 END) as IntErrorLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND CrawlStatus = 5 THEN 1 END) as IntForbiddenLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND CrawlStatus = 6 THEN 1 END) as IntTimeoutLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND Location = 0 THEN 1 END) as IntContentLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND Location = 1 THEN 1 END) as IntHeaderLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND Location = 2 THEN 1 END) as IntFooterLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND Location = 3 THEN 1 END) as IntNavigationLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND Location = 4 THEN 1 END) as IntAsideLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND Location = 5 THEN 1 END) as IntBreadcrumbLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND IsImage = 1 THEN 1 END) as IntImageLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND IsNofollow = 1 THEN 1 END) as IntNofollowLinks,
                                    COUNT(CASE WHEN IsInternal = 1 AND IsJavaScript > 0 THEN 1 END) as IntJavaScriptLinks,
                                    SUM(CASE WHEN IsInternal = 1 AND NonDescriptiveText IS NOT NULL THEN 1 ELSE 0 END) as IntNonDescriptiveLinks,
                                    -- External total counts
                                    SUM(CASE WHEN IsInternal = 0 THEN 1 ELSE 0 END) as ExtLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND (CrawlStatus IS NULL OR CrawlStatus = 0) THEN 1 END) as ExtNotCrawledLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND CrawlStatus = 1 THEN 1 END) as ExtSuccessLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND CrawlStatus = 2 THEN 1 END) as ExtRedirectLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND CrawlStatus = 3 THEN 1 END) as ExtNotFoundLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND CrawlStatus = 4 THEN 1 END) as ExtErrorLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND CrawlStatus = 5 THEN 1 END) as ExtForbiddenLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND CrawlStatus = 6 THEN 1 END) as ExtTimeoutLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND Location = 0 THEN 1 END) as ExtContentLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND Location = 1 THEN 1 END) as ExtHeaderLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND Location = 2 THEN 1 END) as ExtFooterLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND Location = 3 THEN 1 END) as ExtNavigationLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND Location = 4 THEN 1 END) as ExtAsideLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND Location = 5 THEN 1 END) as ExtBreadcrumbLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND IsImage = 1 THEN 1 END) as ExtImageLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND IsNofollow = 1 THEN 1 END) as ExtNofollowLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND IsUgc = 1 THEN 1 END) as ExtUgcLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND IsSponsored = 1 THEN 1 END) as ExtSponsoredLinks,
                                    COUNT(CASE WHEN IsInternal = 0 AND IsJavaScript > 0 THEN 1 END) as ExtJavaScriptLinks,
                                    SUM(CASE WHEN IsInternal = 0 AND NonDescriptiveText IS NOT NULL THEN 1 ELSE 0 END) as ExtNonDescriptiveLinks
                                FROM Link
                                INNER JOIN UrlResourceLink ON UrlResourceLink.HtmlNodeUrlTextHash = Link.HtmlNodeUrlTextHash
                                WHERE IFNULL(ContainsBookmark, 0) = 0
                """);
        // stats2 now holds the join-weighted totals used for the non-unique Internal* and
        // External* fields.
        LogMemory("After combined total link counts query");

        // Reads the AnchorText table directly, with no bookmark filter and no join, and buckets
        // rows by Words: exactly 1 to 4, 5 or more, and 0 for the "missing" bucket. A row whose
        // Words is NULL or negative is counted in IntAnchors or ExtAnchors but in no word bucket,
        // so the buckets need not add up to the anchor total.
        var stats3 = connection.QueryFirstOrDefault("""
                
                                SELECT
                                    SUM(CASE WHEN IsInternal = 1 THEN 1 ELSE 0 END) as IntAnchors,
                                    SUM(CASE WHEN IsInternal = 1 AND Words = 1 THEN 1 ELSE 0 END) as IntOneWord,
                                    SUM(CASE WHEN IsInternal = 1 AND Words = 2 THEN 1 ELSE 0 END) as IntTwoWords,
                                    SUM(CASE WHEN IsInternal = 1 AND Words = 3 THEN 1 ELSE 0 END) as IntThreeWords,
                                    SUM(CASE WHEN IsInternal = 1 AND Words = 4 THEN 1 ELSE 0 END) as IntFourWords,
                                    SUM(CASE WHEN IsInternal = 1 AND Words >= 5 THEN 1 ELSE 0 END) as IntFivePlusWords,
                                    SUM(CASE WHEN IsInternal = 1 AND Words = 0 THEN 1 ELSE 0 END) as IntMissingWords,
                                    SUM(CASE WHEN IsInternal = 0 THEN 1 ELSE 0 END) as ExtAnchors,
                                    SUM(CASE WHEN IsInternal = 0 AND Words = 1 THEN 1 ELSE 0 END) as ExtOneWord,
                                    SUM(CASE WHEN IsInternal = 0 AND Words = 2 THEN 1 ELSE 0 END) as ExtTwoWords,
                                    SUM(CASE WHEN IsInternal = 0 AND Words = 3 THEN 1 ELSE 0 END) as ExtThreeWords,
                                    SUM(CASE WHEN IsInternal = 0 AND Words = 4 THEN 1 ELSE 0 END) as ExtFourWords,
                                    SUM(CASE WHEN IsInternal = 0 AND Words >= 5 THEN 1 ELSE 0 END) as ExtFivePlusWords,
                                    SUM(CASE WHEN IsInternal = 0 AND Words = 0 THEN 1 ELSE 0 END) as ExtMissingWords
                                FROM AnchorText
                """);

        // All three result rows are held in memory from here on, and the rest of the method only
        // maps their columns onto _statistics.
        LogMemory("After combined anchor text counts query");

        // The results are dynamic rows from Dapper, so a misspelled column name only fails at run
        // time. The null check covers QueryFirstOrDefault returning no row, and in that case the
        // total-count fields keep whatever values they already had.
        if (stats2 != null)
        {
            // SUM over an empty join gives NULL, which ?? 0L turns into 0 before the explicit cast
            // to long.
            _statistics.InternalLinks = (long)(stats2.IntLinks ?? 0L);
            _statistics.InternalJavaScriptLinks = (long)(stats2.IntJavaScriptLinks ?? 0L);
            _statistics.InternalNofollowedLinks = (long)(stats2.IntNofollowLinks ?? 0L);
            // Followed is derived, not counted: the join-weighted total minus the nofollow count,
            // so a link whose IsNofollow is 0 or NULL counts as followed. Example: IntLinks 10 and
            // IntNofollowLinks 3 give 7 followed links.
            _statistics.InternalFollowedLinks = _statistics.InternalLinks - _statistics.InternalNofollowedLinks;
            _statistics.InternalRedirectLinks = (long)(stats2.IntRedirectLinks ?? 0L);
            _statistics.InternalSuccessLinks = (long)(stats2.IntSuccessLinks ?? 0L);
            _statistics.InternalNotFoundLinks = (long)(stats2.IntNotFoundLinks ?? 0L);
            _statistics.InternalErrorLinks = (long)(stats2.IntErrorLinks ?? 0L);
            _statistics.InternalForbiddenLinks = (long)(stats2.IntForbiddenLinks ?? 0L);
            _statistics.InternalTimeoutLinks = (long)(stats2.IntTimeoutLinks ?? 0L);
            _statistics.InternalNotCrawledLinks = (long)(stats2.IntNotCrawledLinks ?? 0L);
            // Broken covers not found, error and forbidden only, so redirects, timeouts and
            // uncrawled links are left out. Example: 4 not found + 1 error + 2 forbidden = 7
            // broken, even if 5 links timed out.
            _statistics.InternalBrokenLinks =
                _statistics.InternalNotFoundLinks + _statistics.InternalErrorLinks + _statistics.InternalForbiddenLinks;
            // The location fields follow the Location codes 0 to 5 used in the query; a row with
            // any other Location value adds to no location field.
            _statistics.InternalNavigationLinks = (long)(stats2.IntNavigationLinks ?? 0L);
            _statistics.InternalFooterLinks = (long)(stats2.IntFooterLinks ?? 0L);
            _statistics.InternalHeaderLinks = (long)(stats2.IntHeaderLinks ?? 0L);
            _statistics.InternalContentLinks = (long)(stats2.IntContentLinks ?? 0L);
            _statistics.InternalAsideLinks = (long)(stats2.IntAsideLinks ?? 0L);
            _statistics.InternalBreadcrumbLinks = (long)(stats2.IntBreadcrumbLinks ?? 0L);
        }

        // The unique (once per Link row) figures come from the first query, and a missing row
        // leaves these fields as they were.
        if (statistics != null)
        {
            // This member's name puts Unique before Internal, unlike most of its neighbours; the
            // code uses it as it stands, and any rename has to cover every reader of _statistics.
            _statistics.UniqueInternalNofollowedLinks = (long)(statistics.IntUniqueNofollowLinks ?? 0L);
            _statistics.InternalUniqueRedirectLinks = (long)(statistics.IntUniqueRedirectLinks ?? 0L);
            _statistics.InternalUniqueSuccessLinks = (long)(statistics.IntUniqueSuccessLinks ?? 0L);
            _statistics.InternalUniqueNotFoundLinks = (long)(statistics.IntUniqueNotFoundLinks ?? 0L);
            _statistics.InternalUniqueErrorLinks = (long)(statistics.IntUniqueErrorLinks ?? 0L);
            _statistics.InternalUniqueForbiddenLinks = (long)(statistics.IntUniqueForbiddenLinks ?? 0L);
            _statistics.InternalUniqueTimeoutLinks = (long)(statistics.IntUniqueTimeoutLinks ?? 0L);
            // Unique broken uses the same three statuses as the total broken figure, but takes
            // them from the per-row counts.
            _statistics.InternalUniqueBrokenLinks = _statistics.InternalUniqueNotFoundLinks +
                                                    _statistics.InternalUniqueErrorLinks +
                                                    _statistics.InternalUniqueForbiddenLinks;
            _statistics.InternalUniqueNavigationLinks = (long)(statistics.IntUniqueNavigationLinks ?? 0L);
            _statistics.InternalUniqueFooterLinks = (long)(statistics.IntUniqueFooterLinks ?? 0L);
            _statistics.InternalUniqueHeaderLinks = (long)(statistics.IntUniqueHeaderLinks ?? 0L);
            _statistics.InternalUniqueContentLinks = (long)(statistics.IntUniqueContentLinks ?? 0L);
            _statistics.InternalUniqueAsideLinks = (long)(statistics.IntUniqueAsideLinks ?? 0L);
            _statistics.InternalUniqueBreadcrumbLinks = (long)(statistics.IntUniqueBreadcrumbLinks ?? 0L);
            // The not-crawled bucket matches a NULL CrawlStatus as well as 0, so links never given
            // a status land here.
            _statistics.InternalUniqueNotCrawledLinks = (long)(statistics.IntUniqueNotCrawledLinks ?? 0L);
            _statistics.UniqueInternalJavaScriptLinks = (long)(statistics.IntUniqueJavaScriptLinks ?? 0L);

            // The unique internal total is built by adding the seven status buckets instead of
            // counting IsInternal = 1 rows. A row whose CrawlStatus is outside NULL and 0 to 6 is
            // therefore left out of it, while the join-weighted InternalLinks has no such limit.
            // Example: 5 success + 1 error + 2 not found + 0 forbidden + 1 timeout + 3 not crawled
            // + 2 redirect = 14.
            _statistics.UniqueInternalLinks = (long)(statistics.IntUniqueSuccessLinks ?? 0L) +
                                              (long)(statistics.IntUniqueErrorLinks ?? 0L) +
                                              (long)(statistics.IntUniqueNotFoundLinks ?? 0L) +
                                              (long)(statistics.IntUniqueForbiddenLinks ?? 0L) +
                                              (long)(statistics.IntUniqueTimeoutLinks ?? 0L) +
                                              (long)(statistics.IntUniqueNotCrawledLinks ?? 0L) +
                                              (long)(statistics.IntUniqueRedirectLinks ?? 0L);
            // This subtraction relies on the nofollow count just read from the same row, so the
            // two assignments must stay in this order. Example: 14 unique links with 4 nofollow
            // leave 10 followed.
            _statistics.UniqueInternalFollowedLinks =
                _statistics.UniqueInternalLinks - _statistics.UniqueInternalNofollowedLinks;
        }

        // Anchor figures come from the third query, and a missing row leaves them unchanged.
        if (stats3 != null)
        {
            // These fields take int, so the explicit cast narrows the 64-bit aggregate; ?? 0
            // covers the NULL that SUM returns when AnchorText is empty.
            _statistics.InternalAnchorCount = (int)(stats3.IntAnchors ?? 0);
            _statistics.InternalOneWordAnchorCount = (int)(stats3.IntOneWord ?? 0);
            _statistics.InternalTwoWordAnchorCount = (int)(stats3.IntTwoWords ?? 0);
            _statistics.InternalThreeWordAnchorCount = (int)(stats3.IntThreeWords ?? 0);
            _statistics.InternalFourWordAnchorCount = (int)(stats3.IntFourWords ?? 0);
            _statistics.InternalFivePlusWordAnchorCount = (int)(stats3.IntFivePlusWords ?? 0);
            // Missing counts only rows with Words exactly 0, not rows where Words is NULL.
            _statistics.InternalMissingWordAnchorCount = (int)(stats3.IntMissingWords ?? 0);
        }

        // By this point every internal figure has been written, whatever the configuration.
        LogMemory("After internal links processing");

        // External figures are copied only when external URLs are configured or subdomains were
        // crawled. Otherwise the external fields are not touched at all, even though every query
        // above still computed the external columns.
        if (_configuration.ExternalUrls || CrawledSubdomains)
        {
            if (stats2 != null)
            {
                // Same NULL-to-zero mapping as the internal block, but taken from the Ext* columns
                // of the join-weighted query.
                _statistics.ExternalNotCrawledLinks = (long)(stats2.ExtNotCrawledLinks ?? 0L);
                _statistics.ExternalLinks = (long)(stats2.ExtLinks ?? 0L);
                _statistics.ExternalJavaScriptLinks = (long)(stats2.ExtJavaScriptLinks ?? 0L);
                _statistics.ExternalNofollowedLinks = (long)(stats2.ExtNofollowLinks ?? 0L);
                // External followed is derived the same way as internal: ExtLinks minus
                // ExtNofollowLinks, so the two reads above must come first.
                _statistics.ExternalFollowedLinks = _statistics.ExternalLinks - _statistics.ExternalNofollowedLinks;
                _statistics.ExternalUgcLinks = (long)(stats2.ExtUgcLinks ?? 0L);
                // The member name is used as it stands, and it has to match the property that
                // readers of _statistics expect.
                _statistics.ExternalSponseredLinks = (long)(stats2.ExtSponsoredLinks ?? 0L);
                _statistics.ExternalRedirectLinks = (long)(stats2.ExtRedirectLinks ?? 0L);
                _statistics.ExternalSuccessLinks = (long)(stats2.ExtSuccessLinks ?? 0L);
                _statistics.ExternalNotFoundLinks = (long)(stats2.ExtNotFoundLinks ?? 0L);
                _statistics.ExternalErrorLinks = (long)(stats2.ExtErrorLinks ?? 0L);
                _statistics.ExternalForbiddenLinks = (long)(stats2.ExtForbiddenLinks ?? 0L);
                _statistics.ExternalTimeoutLinks = (long)(stats2.ExtTimeoutLinks ?? 0L);
                // External broken again adds only not found, error and forbidden, and leaves out
                // redirects and timeouts.
                _statistics.ExternalBrokenLinks =
                    _statistics.ExternalNotFoundLinks + _statistics.ExternalErrorLinks + _statistics.ExternalForbiddenLinks;
                _statistics.ExternalNavigationLinks = (long)(stats2.ExtNavigationLinks ?? 0L);
                _statistics.ExternalFooterLinks = (long)(stats2.ExtFooterLinks ?? 0L);
                _statistics.ExternalHeaderLinks = (long)(stats2.ExtHeaderLinks ?? 0L);
                _statistics.ExternalContentLinks = (long)(stats2.ExtContentLinks ?? 0L);
                _statistics.ExternalAsideLinks = (long)(stats2.ExtAsideLinks ?? 0L);
                _statistics.ExternalBreadcrumbLinks = (long)(stats2.ExtBreadcrumbLinks ?? 0L);
            }

            // Unique external figures come from the no-join query, so each Link row is counted
            // once here.
            if (statistics != null)
            {
                _statistics.UniqueExternalNofollowedLinks = (long)(statistics.ExtUniqueNofollowLinks ?? 0L);
                _statistics.ExternalUniqueRedirectLinks = (long)(statistics.ExtUniqueRedirectLinks ?? 0L);
                _statistics.ExternalUniqueSuccessLinks = (long)(statistics.ExtUniqueSuccessLinks ?? 0L);
                _statistics.ExternalUniqueNotFoundLinks = (long)(statistics.ExtUniqueNotFoundLinks ?? 0L);
                _statistics.ExternalUniqueErrorLinks = (long)(statistics.ExtUniqueErrorLinks ?? 0L);
                _statistics.ExternalUniqueForbiddenLinks = (long)(statistics.ExtUniqueForbiddenLinks ?? 0L);
                _statistics.ExternalUniqueTimeoutLinks = (long)(statistics.ExtUniqueTimeoutLinks ?? 0L);
                // The sum uses the three unique values assigned just above, so those lines have to
                // run before it.
                _statistics.ExternalUniqueBrokenLinks = _statistics.ExternalUniqueNotFoundLinks +
                                                        _statistics.ExternalUniqueErrorLinks +
                                                        _statistics.ExternalUniqueForbiddenLinks;
                _statistics.ExternalUniqueNavigationLinks = (long)(statistics.ExtUniqueNavigationLinks ?? 0L);
                _statistics.ExternalUniqueFooterLinks = (long)(statistics.ExtUniqueFooterLinks ?? 0L);
                _statistics.ExternalUniqueHeaderLinks = (long)(statistics.ExtUniqueHeaderLinks ?? 0L);
                _statistics.ExternalUniqueContentLinks = (long)(statistics.ExtUniqueContentLinks ?? 0L);
                _statistics.ExternalUniqueAsideLinks = (long)(statistics.ExtUniqueAsideLinks ?? 0L);
                _statistics.ExternalUniqueBreadcrumbLinks = (long)(statistics.ExtUniqueBreadcrumbLinks ?? 0L);
                _statistics.ExternalUniqueNotCrawledLinks = (long)(statistics.ExtUniqueNotCrawledLinks ?? 0L);
                // The UGC and sponsored unique counts exist only for external links, because the
                // query computes them only where IsInternal = 0.
                _statistics.ExternalUniqueSponsoredLinks = (long)(statistics.ExtUniqueSponsoredLinks ?? 0L);
                _statistics.ExternalUniqueUgcLinks = (long)(statistics.ExtUniqueUgcLinks ?? 0L);
                _statistics.UniqueExternalJavaScriptLinks = (long)(statistics.ExtUniqueJavaScriptLinks ?? 0L);

                // As on the internal side, the unique external total is the sum of the seven
                // status buckets, and a row with an unlisted CrawlStatus is left out of it.
                _statistics.UniqueExternalLinks = (long)(statistics.ExtUniqueSuccessLinks ?? 0L) +
                                                  (long)(statistics.ExtUniqueErrorLinks ?? 0L) +
                                                  (long)(statistics.ExtUniqueNotFoundLinks ?? 0L) +
                                                  (long)(statistics.ExtUniqueForbiddenLinks ?? 0L) +
                                                  (long)(statistics.ExtUniqueTimeoutLinks ?? 0L) +
                                                  (long)(statistics.ExtUniqueNotCrawledLinks ?? 0L) +
                                                  (long)(statistics.ExtUniqueRedirectLinks ?? 0L);
                // Example: 20 unique external links with 6 nofollow give 14 followed; the
                // subtraction depends on the UniqueExternalLinks and UniqueExternalNofollowedLinks
                // assignments above.
                _statistics.UniqueExternalFollowedLinks =
                    _statistics.UniqueExternalLinks - _statistics.UniqueExternalNofollowedLinks;
            }

            // External anchor buckets follow the same Words rules and int narrowing as the
            // internal anchor block.
            if (stats3 != null)
            {
                _statistics.ExternalAnchorCount = (int)(stats3.ExtAnchors ?? 0);
                _statistics.ExternalOneWordAnchorCount = (int)(stats3.ExtOneWord ?? 0);
                _statistics.ExternalTwoWordAnchorCount = (int)(stats3.ExtTwoWords ?? 0);
                _statistics.ExternalThreeWordAnchorCount = (int)(stats3.ExtThreeWords ?? 0);
                _statistics.ExternalFourWordAnchorCount = (int)(stats3.ExtFourWords ?? 0);
                _statistics.ExternalFivePlusWordAnchorCount = (int)(stats3.ExtFivePlusWords ?? 0);
                // This is the last assignment, so when the external branch is skipped the method
                // ends right after the internal anchor counts.
                _statistics.ExternalMissingWordAnchorCount = (int)(stats3.ExtMissingWords ?? 0);
            }
        }
    }
}
