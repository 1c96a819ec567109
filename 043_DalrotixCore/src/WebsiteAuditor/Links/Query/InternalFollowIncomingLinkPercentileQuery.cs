/*
 * Reports, for internal URLs with at least one internal followed incoming link, how many URLs fall
 * into each incoming-link percentile, in ascending percentile order. The query runs on the
 * caller's connection and transaction, and Dapper maps each row to an IncomingLinkPercentileItem.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query
{
    public sealed class InternalFollowIncomingLinkPercentileQuery : IDatabaseQuery<List<IncomingLinkPercentileItem>>
    {
        public List<IncomingLinkPercentileItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var cmd = $"SELECT " +
                      $"InternalFollowedInlinkUrlPercentile as Percentile, InternalFollowInlinkCount as Links, COUNT(0) as Urls " +
                      $"FROM UrlResource " +
                      $"WHERE UrlType = @UrlType AND InternalFollowInlinkCount > 0 " +
                      $"GROUP BY InternalFollowedInlinkUrlPercentile " +
                      $"ORDER BY InternalFollowedInlinkUrlPercentile";

            // The column aliases Percentile, Links and Urls must match the item's property names
            // for Dapper to fill them.
            return connection.Query<IncomingLinkPercentileItem>(cmd, new
            {
                UrlType = UrlType.Internal
            }, transaction).AsList();
        }
    }
}
