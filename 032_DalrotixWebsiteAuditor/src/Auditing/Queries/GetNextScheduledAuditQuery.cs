/*
 * Picks one audit that has a scheduled interval, or returns null. It takes the first audit whose
 * ScheduledDateTime falls today; failing that, it takes one scheduled from today on whose
 * LastScheduledDateTime is before today.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.WebsiteAuditor.Auditing.Queries;

internal sealed class GetNextScheduledAuditQuery : IDatabaseQuery<WebsiteAudit?>
{
    public WebsiteAudit? Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        // DateTime.Today is local midnight, so the first window excludes tomorrow's midnight.
        // Neither query orders its rows, so with several matches any one may come back.
        return connection.Query<WebsiteAudit>(
                   @"SELECT * FROM WebsiteAudit WHERE ScheduledInterval IS NOT NULL AND ScheduledDateTime >= @StartDate AND ScheduledDateTime < @EndData",
                   new { StartDate = DateTime.Today, EndData = DateTime.Today.AddDays(1) }
               )
               .FirstOrDefault() ??
               connection.Query<WebsiteAudit>(
                   @"SELECT * FROM WebsiteAudit WHERE ScheduledInterval IS NOT NULL AND ScheduledDateTime >= @NextRun AND LastScheduledDateTime < @LastRun",
                   new { NextRun = DateTime.Today, LastRun = DateTime.Today })
               .FirstOrDefault();
    }
}
