/*
 * Reads the lowest and highest Id among WebsiteAuditCrawl rows flagged UseRedisCaching = 1 and
 * returns both in one record.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries
{
    public sealed class GetRedisWebsiteAuditCrawlIdsQuery 
        : IDatabaseQuery<GetRedisWebsiteAuditCrawlIdsQuery.WebsiteAuditCrawlIds>
    {
        private const string MaxIdSql = "SELECT MAX(Id) FROM WebsiteAuditCrawl WHERE UseRedisCaching = 1";

        private const string MinIdSql = "SELECT MIN(Id) FROM WebsiteAuditCrawl WHERE UseRedisCaching = 1";

        /// <summary>
        /// MaxId and MinId come from two separate statements on the caller's transaction. The
        /// parameter object is empty because neither SQL string takes parameters.
        /// </summary>
        public WebsiteAuditCrawlIds Execute(IDbConnection connection, IDbTransaction transaction) => new()
        {
            MaxId = connection.ExecuteScalar<int>(sql: MaxIdSql, param: new { }, transaction: transaction),
            MinId = connection.ExecuteScalar<int>(sql: MinIdSql, param: new { }, transaction: transaction),
        };

        public sealed record WebsiteAuditCrawlIds
        {
            public int MaxId { get; set; }

            public int MinId { get; set; }
        }
    }
}
