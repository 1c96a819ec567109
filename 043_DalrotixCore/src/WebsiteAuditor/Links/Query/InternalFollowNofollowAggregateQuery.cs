/*
 * Counts internal links split by IsNofollow, with a CASE that labels each group "Nofollow" or
 * "Follow" for PropertyCountItem. It takes no filters.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
    

namespace Dalrotix.Core.WebsiteAuditor.Links.Query
{
    public class InternalFollowNofollowAggregateQuery : ISavedDatabaseQuery<List<PropertyCountItem>>
    {
        public InternalFollowNofollowAggregateQuery()
        {
        }

        public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // Only IsNofollow = 1 is labelled Nofollow. Each other distinct value, NULL included,
            // forms its own group labelled Follow.
            var query = @"SELECT CASE WHEN IsNofollow = 1 THEN 'Nofollow' ELSE 'Follow' END as Name, COUNT(0) as Count FROM Link WHERE IsInternal = 1 GROUP BY IsNofollow";
            
            return connection.Query<PropertyCountItem>(
                query,
                transaction: transaction).AsList();
        }
    }
}
