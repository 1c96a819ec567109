/*
 * Lists the URLs with crawl status 2 that a page links to, with each link's text and its nofollow
 * and image flags. The constructor chooses one of two row queries by audit build version. It then
 * passes that query, a count query and a map of column names to types to the base class through
 * AddSql.
 */
namespace Dalrotix.Core.WebsiteAuditor.UrlHintQueries
{
    using System.Collections.Generic;
    using Dalrotix.Core.Content;

    public class ContainsRedirectLinkUrlQuery : UrlQuery
    {
        public ContainsRedirectLinkUrlQuery(int auditBuildVersion) : base()
        {
            string sql = "";
            
            // Builds below 3 join Link on UrlHash and read a Text column, while build 3 and above
            // join on HrefHash and read AnchorText. For example, version 2 takes this branch and
            // version 3 takes the next one.
            if (auditBuildVersion < 3)
            {
                sql = "SELECT u.Url as URL, u.HttpStatus as HTTPStatus, u.HTTPStatusDescription, l.Text, l.IsNofollow as Nofollow, l.IsImage as Image\n" +
                      "                                 FROM UrlResource u\n" +
                      "                                 LEFT JOIN Link l on l.UrlHash = u.UrlHash\n" +
                      "                                 WHERE l.ParentUrlHash = @UrlHash AND u.CrawlStatus = 2\n" +
                      "                                 ORDER BY u.Url";
            }
            else
            {
                // The AnchorText column is read through the alias l and returned as the "Text"
                // key in the column map.
                sql =
                    "SELECT u.Url as URL, u.HttpStatus as HTTPStatus, u.HTTPStatusDescription, l.AnchorText as Text, l.IsNofollow as Nofollow, l.IsImage as Image\n" +
                    "                                 FROM UrlResource u\n" +
                    "                                 LEFT JOIN Link l on l.HrefHash = u.UrlHash\n" +
                    "                                 WHERE l.ParentUrlHash = @UrlHash AND u.CrawlStatus = 2\n" +
                    "                                 ORDER BY u.Url";
            }

            // The keys match the aliases in the SELECT list, so both branches yield the same six
            // typed columns.
            var columns = new Dictionary<string, System.Type>
            {
                { "URL", typeof(string) },
                { "HTTPStatus", typeof(int) },
                { "HTTPStatusDescription", typeof(string) },
                { "Text", typeof(string) },
                { "Nofollow", typeof(bool) },
                { "Image", typeof(bool) }
            };

            // The count query filters on @UrlHash and crawl status 2 like the row query, but it
            // has no ORDER BY because it returns only a total.
            base.AddSql(sql, @"SELECT COUNT(0)
                                      FROM UrlResource u
                                      LEFT JOIN Link l on l.HrefHash = u.UrlHash
                                      WHERE l.ParentUrlHash = @UrlHash AND u.CrawlStatus = 2",
                columns);
        }
    }
}
