/*
 * Follows a redirect chain from a start URL hash by reading one UrlResource row per hop and moving
 * on to its RedirectUrlHash. Execute seeds a recursive walk with a hop count of 0 and returns the
 * collected rows from a dictionary keyed by hash. The walk stops at a missing row, a row marked
 * RedirectLoop, a hash already seen, or after 20 rows.
 */
using System.Data;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Internal.Queries
{
    public sealed class FetchUrlRedirectChainQuery : IDatabaseQuery<List<FetchUrlRedirectChainQuery.RedirectChainItem>>
    {
        private readonly long _redirectUrlHash;

        public FetchUrlRedirectChainQuery(long redirectUrlHash)
        {
            _redirectUrlHash = redirectUrlHash;
        }

        public List<RedirectChainItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var results = new Dictionary<long, RedirectChainItem>();

            GetNextUrl(connection, transaction, results, _redirectUrlHash, 0);

            return results.Values.ToList();
        }

        private static void GetNextUrl(IDbConnection connection, IDbTransaction transaction, Dictionary<long, RedirectChainItem> results, long redirectUrlHash, int redirects)
        {
            const int maxRedirects = 20;

            if (redirects == maxRedirects)
            {
                return;
            }

            const string sql = @"SELECT UrlHash, Url, RedirectUrlHash, HttpStatus, HttpStatusDescription FROM UrlResource WHERE UrlHash = @UrlHash AND RedirectStatus <> @RedirectStatus";

            var parameter = new { UrlHash = redirectUrlHash, RedirectStatus = RedirectStatus.RedirectLoop };
            // Buffered query; if several rows shared a hash, only the first is used.
            var result = connection.Query<RedirectChainItem>(sql, parameter, transaction, true).FirstOrDefault();

            if (result == null)
            {
                return;
            }

            // A repeat hash means the chain cycles back, e.g. A→B→A: A and B are added, then A is
            // found again and its earlier item gets PingPong set; the repeated row is not added.
            if (results.TryGetValue(redirectUrlHash, out RedirectChainItem existingChain))
            {
                existingChain.PingPong = true;
                return;
            }

            results.Add(redirectUrlHash, result);
            GetNextUrl(connection, transaction, results, result.RedirectUrlHash, redirects + 1);

            return;
        }

        public sealed record RedirectChainItem
        {
            [System.Text.Json.Serialization.JsonConverter(typeof(Dalrotix.Json.Convertors.LongToStringConverter))]
            public long UrlHash { get; set; }
            public string Url { get; set; }
            public int HttpStatus { get; set; }
            public string HttpStatusDescription { get; set; }
            [System.Text.Json.Serialization.JsonConverter(typeof(Dalrotix.Json.Convertors.LongToStringConverter))]
            public long RedirectUrlHash { get; set; }
            /// <summary>
            /// Not selected by the SQL; set only when the walk revisits this item.
            /// </summary>
            public bool PingPong { get; set; }
        }

    }
}
