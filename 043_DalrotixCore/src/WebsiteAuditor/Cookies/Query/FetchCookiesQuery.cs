/*
 * Reads up to 500 cookie rows ordered by domain and then name, optionally with a few example URLs
 * for each cookie.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Cookies.Query
{
    public sealed class FetchCookiesQuery : IDatabaseQuery<List<CookieInfo>>
    {
        private readonly bool _fetchExamples;

        public FetchCookiesQuery(bool fetchExamples = false)
        {
            _fetchExamples = fetchExamples;
        }

        public List<CookieInfo> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // NOTE: This is configured to work with SQLite on all platforms
            //       If we change the database type, this must change as well
            var sql = "SELECT c.Id, c.NameHash, c.Name, c.Domain, c.Urls, c.ThirdParty, c.ExpiryTimespan ";

            if (_fetchExamples)
            {
                // For each cookie, at most five URL hashes are taken from UrlCookieInfo by
                // matching NameHash. Their URLs are looked up in UrlResource, and group_concat
                // joins them into one comma-separated ExampleUrls string.
                sql += @", (SELECT(SELECT group_concat(Url) FROM (
                            SELECT ur.Url
                            FROM UrlResource ur
                            WHERE ur.UrlHash IN(SELECT UrlHash FROM UrlCookieInfo uc WHERE uc.NameHash = c.NameHash LIMIT 5)))) as ExampleUrls ";
            }

            // The limit applies after ordering, so the first 500 by domain and name are returned.
            sql += @"FROM CookieInfo c ORDER BY c.Domain, c.Name LIMIT 500";

            return connection.Query<CookieInfo>(sql, transaction: transaction).AsList();
        }
    }
}
