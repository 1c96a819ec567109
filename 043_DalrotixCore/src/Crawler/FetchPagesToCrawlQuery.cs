/*
 * Loads the next batch of up to 1000 queued pages from PageToCrawl for one depth band, together
 * with the number of queued rows in that band and the total row count of UrlResource. The
 * constructor value picks the band. Each of 500000000 through 900000000 selects a range 100000000
 * wide starting at that value, 1000000000 selects everything from there up, and any other value
 * selects all rows below 500000000. The three SELECTs run as one Dapper QueryMultiple batch and
 * are read back in order. The URL strings of each row are then turned into Uri objects.
 */
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.Utilities;
using System.Data;
using System.Linq;

namespace Dalrotix.Core.Crawler
{
    internal class FetchPagesToCrawlQuery : IDatabaseQuery<PagesToCrawl>
    {
        private int _maximumDepth;

        public FetchPagesToCrawlQuery(int maximumDepth)
        {
            _maximumDepth = maximumDepth;
        }

        public PagesToCrawl Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var whereClause = string.Empty;

            var minimumDepth = 0;
            var maximumDepth = 0;

            // Example: 700000000 gives CrawlDepth >= 700000000 AND CrawlDepth < 800000000, with
            // both parameters bound.
            if (_maximumDepth == 500000000)
            {
                whereClause += " CrawlDepth >= @MinDepth AND CrawlDepth < @MaxDepth";
                minimumDepth = 500000000;
                maximumDepth = 600000000;
            }
            else if (_maximumDepth == 600000000)
            {
                whereClause += " CrawlDepth >= @MinDepth AND CrawlDepth < @MaxDepth";
                minimumDepth = 600000000;
                maximumDepth = 700000000;
            }
            else if (_maximumDepth == 700000000)
            {
                whereClause += " CrawlDepth >= @MinDepth AND CrawlDepth < @MaxDepth";
                minimumDepth = 700000000;
                maximumDepth = 800000000;
            }
            else if (_maximumDepth == 800000000)
            {
                whereClause += " CrawlDepth >= @MinDepth AND CrawlDepth < @MaxDepth";
                minimumDepth = 800000000;
                maximumDepth = 900000000;
            }
            else if (_maximumDepth == 900000000)
            {
                whereClause += " CrawlDepth >= @MinDepth AND CrawlDepth < @MaxDepth";
                minimumDepth = 900000000;
                maximumDepth = 1000000000;
            }
            else if (_maximumDepth == 1000000000)
            {
                // This band has no upper end; MaxDepth stays 0 and the clause does not use it.
                whereClause += " CrawlDepth >= @MinDepth";
                minimumDepth = 1000000000;
            }
            else
            {
                // Any other value, such as an ordinary depth of 3, does not limit the query to
                // that depth: every row below 500000000 is selected.
                whereClause += " CrawlDepth < @MaxDepth";
                maximumDepth = 500000000;
            }

            // The same clause drives both the count and the page query, so Remaining counts
            // exactly the rows this batch is drawn from.
            var sql = $"SELECT COUNT(0) FROM PageToCrawl WHERE {whereClause};";
            sql += $" SELECT COUNT(0) FROM UrlResource;" +
                   $@"
                SELECT Id, Url, UriHash, ParentUrl, RedirectedFromUrl, RedirectedFromHash, RedirectLoop, RedirectedToUrl, RedirectedToHash, RedirectPosition, RedirectType, IsRoot, IsInternal, IsNofollow, CrawlDepth, Source, ExpectedLanguage, SitemapUrlHash, IsRetry, RetryAfter, RetryCount, LastRequest, IsSubDomain, InHead, IsAsync, IsPrint, IsDeferred 
                FROM PageToCrawl
                WHERE ";
            sql += whereClause;
            // Bands above 500000000 are read by Id alone; the default band is read shallowest
            // first, with ties broken by Id.
            if (_maximumDepth > 500000000)
            {
                sql += " ORDER BY Id ASC";
            }
            else
            {
                sql += " ORDER BY CrawlDepth ASC, Id ASC";
            }

            sql += " LIMIT 1000;";

            var pagesToCrawl = new PagesToCrawl();

            using var multi = connection.QueryMultiple(sql, new { MinDepth = minimumDepth, MaxDepth = maximumDepth }, transaction);
            // Results must be read in statement order: the band count, then the UrlResource count,
            // then the rows.
            pagesToCrawl.Remaining = multi.ReadFirstOrDefault<int>();
            pagesToCrawl.Crawled = multi.ReadFirstOrDefault<int>();
            pagesToCrawl.Pages = multi.Read<PageToCrawl>().ToList();

            for (int i = 0; i < pagesToCrawl.Pages.Count; i++)
            {
                var ptc = pagesToCrawl.Pages[i];

                // Url is always converted; the parent and redirect URIs stay unset when their
                // stored string is null or empty, which InsertPageToCrawlCommand writes in place
                // of null.
                ptc.Uri = UriUtilities.Create(ptc.Url);

                if (!string.IsNullOrEmpty(ptc.ParentUrl))
                {
                    ptc.ParentUri = UriUtilities.Create(ptc.ParentUrl);
                }

                if (!string.IsNullOrEmpty(ptc.RedirectedToUrl))
                {
                    ptc.RedirectedToUri = UriUtilities.Create(ptc.RedirectedToUrl);
                }

                if (!string.IsNullOrEmpty(ptc.RedirectedFromUrl))
                {
                    ptc.RedirectedFromUri = UriUtilities.Create(ptc.RedirectedFromUrl);
                }
            }

            return pagesToCrawl;
        }
    }
}
