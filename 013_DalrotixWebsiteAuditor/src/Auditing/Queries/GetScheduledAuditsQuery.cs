/*
 * Returns, as an immutable list, every audit with Scheduled = 1 whose ScheduledDateTime is at or
 * before the current local time and whose LatestStatus is none of the listed codes.
 */
using System;
using System.Collections.Immutable;
using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.WebsiteAuditor.Auditing.Queries;

public sealed class GetScheduledAuditsQuery : IDatabaseQuery<IImmutableList<WebsiteAudit>>
{
    public IImmutableList<WebsiteAudit> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var query = @"SELECT * FROM WebsiteAudit WHERE Scheduled = 1 AND ScheduledDateTime <= @Now AND LatestStatus NOT IN (3,4,5,6, 11, 12, 17, 18)";

        return connection.Query<WebsiteAudit>(query, new
        {
            Now = DateTime.Now,
        }).ToImmutableList();
    }
}
