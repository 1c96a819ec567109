/*
 * Returns how many UrlResource rows have UrlType 0 and a UrlSource in the HTML source list, the
 * same figure the crawl-count queries store as HtmlPagesCrawled.
 */
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.Uris;

namespace Dalrotix.Core.Crawler.Queries
{
    public sealed class CountCrawledHtmlPagesQuery : IDatabaseQuery<int>
    {
        /// <summary>
        ///     Executes the database query using the provided connection and transaction
        /// </summary>
        public int Execute(System.Data.IDbConnection connection, System.Data.IDbTransaction transaction)
        {
            var htmlSources = UriSourceExtensions.HtmlSources();

            // Dapper expands the list into an IN clause with one parameter per source.
            var htmlSearch = "SELECT coalesce(COUNT(0), 0) FROM UrlResource WHERE UrlType = 0 AND UrlSource IN @HtmlSources";

            return connection.ExecuteScalar<int>(htmlSearch, new { HtmlSources = htmlSources }, transaction: transaction);
        }
    }
}
