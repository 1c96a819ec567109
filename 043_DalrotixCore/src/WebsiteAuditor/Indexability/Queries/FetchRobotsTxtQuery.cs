/*
 * Loads the RobotsTxt rows recorded for one website audit crawl through Dapper, inside the
 * caller's transaction, and returns them sorted so that hosts with fewer dot-separated labels come
 * first.
 */
using Dapper;
using Dalrotix.Core.Robots;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalrotix.Core.WebsiteAuditor.Indexability.Queries;

public sealed class FetchRobotsTxtQuery : IDatabaseQuery<List<RobotsTxt>>
{
    private readonly long _websiteAuditCrawlId;

    public FetchRobotsTxtQuery(long websiteAuditCrawlId)
    {
        _websiteAuditCrawlId = websiteAuditCrawlId;
    }
    
    public List<RobotsTxt> Execute(System.Data.IDbConnection connection, System.Data.IDbTransaction transaction)
    {
        var sql = @"SELECT *
                        FROM RobotsTxt
                        WHERE WebsiteAuditCrawlId = @WebsiteAuditCrawlId";

        var results = connection.Query<RobotsTxt>(
             sql,
             new
             {
                 WebsiteAuditCrawlId = _websiteAuditCrawlId
             }, transaction).AsList();

        if (results.Count != 0)
        {
            results = results
                .OrderBy(r => r.Host?.Count(c => c == '.') ?? 0)
                .ThenBy(r => r.Host, StringComparer.Ordinal)
                .ToList();
        }

        return results;
    }
}
