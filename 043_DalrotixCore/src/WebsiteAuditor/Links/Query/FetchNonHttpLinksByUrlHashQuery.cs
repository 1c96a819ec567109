/*
 * Pages through the links on one page that are flagged IsHttps = 0 and returns each link's address
 * and text. Crawls with a build version below 3 read the address straight from Link.Href. Later
 * crawls join UrlResource on the href hash, so Url is null when no UrlResource row matches.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query
{
    public sealed class FetchNonHttpLinksByUrlHashQuery : IDatabaseQuery<IEnumerable<FetchNonHttpLinksByUrlHashQuery.NonHttpLink>>
    {
        private readonly int _auditBuildVersion;
        private readonly long _urlHash;
        private readonly int _pageNumber;
        private readonly int _pageSize;


        /// <summary>
        /// pageNumber defaults to 0, which gives the first page, the same as 1.
        /// </summary>
        public FetchNonHttpLinksByUrlHashQuery(
        int auditBuildVersion, long urlHash, int pageNumber = 0, int pageSize = 50)
        {
            _auditBuildVersion = auditBuildVersion;
            _urlHash = urlHash;
            _pageNumber = pageNumber;
            _pageSize = pageSize;
        }

        public IEnumerable<NonHttpLink> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            string sql;
            if (_auditBuildVersion < 3)
            {
                sql = $@"SELECT Href as Url, Text FROM Link WHERE ParentUrlHash  = @UrlHash AND IsHttps = 0 LIMIT {_pageSize}";


            }
            else
            {

                sql = $@"SELECT UrlResource.Url, Text FROM Link LEFT JOIN UrlResource ON UrlResource.UrlHash = Link.HrefHash WHERE ParentUrlHash  = @UrlHash AND IsHttps = 0 LIMIT {_pageSize}";

            }
            // Example: page 2 with size 50 gives OFFSET 50. Pages 0 and 1 add no OFFSET.
            int offset = 0;
            if (_pageNumber > 0)
            {
                offset = (_pageNumber - 1) * _pageSize;
            }

            if (offset > 0)
            {
                sql += $" OFFSET {offset}";
            }
            // The caller's transaction is passed to this query.
            return connection.Query<NonHttpLink>(
                sql
                , new { UrlHash = _urlHash }, transaction);
        }
        public class NonHttpLink
        {
            public string Url { get; set; }

            public string Text { get; set; }
        }
    }
}
