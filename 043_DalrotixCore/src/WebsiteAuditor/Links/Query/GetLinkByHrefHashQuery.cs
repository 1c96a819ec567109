/*
 * Looks up a single Link row by its href hash using a bound parameter, and returns the first
 * match, or null when no row has that hash.
 */
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query
{
    internal sealed class GetLinkByHrefHashQuery : IDatabaseQuery<Link>
    {
        private readonly long _hrefHash;

        public GetLinkByHrefHashQuery(long hrefHash)
        {
            _hrefHash = hrefHash;
        }

        public Link Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // LIMIT 1 keeps the result to at most one row even when several links share the hash.
            var s = "SELECT * FROM Link WHERE HrefHash = @HrefHash LIMIT 1";

            var link = connection.Query<Link>(s, new
            {
                HrefHash = _hrefHash
            });

            if (link == null)
            {
                return null;
            }

            return link.FirstOrDefault();
        }
    }
}
