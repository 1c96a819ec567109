/*
 * Picks a scheduled audit to run, or null. It first looks for an audit with a ScheduledInterval
 * whose ScheduledDateTime falls within today, local time. Failing that, it takes one whose
 * ScheduledDateTime is today or later and whose LastScheduledDateTime is before today.
 */
using System;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.WebsiteAuditor.Auditing.Queries;

internal sealed class GetNextScheduledAuditQuery : IDatabaseQuery<WebsiteAudit>
{
    public WebsiteAudit Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var todayAudit = connection.Query<WebsiteAudit>(@"SELECT * FROM WebsiteAudit WHERE ScheduledInterval IS NOT NULL AND ScheduledDateTime >= @StartDate AND ScheduledDateTime < @EndData", new
        {
            StartDate = DateTime.Today,
            EndData = DateTime.Today.AddDays(1)
        }).FirstOrDefault();
        
        if (todayAudit != null)
        {
            return todayAudit;
        }
        
        // An audit scheduled for tomorrow that last ran yesterday, for example, matches both
        // conditions here.
        return connection.Query<WebsiteAudit>(
            @"SELECT * FROM WebsiteAudit WHERE ScheduledInterval IS NOT NULL AND ScheduledDateTime >= @NextRun AND LastScheduledDateTime < @LastRun",
            new
            {
                NextRun = DateTime.Today,
                LastRun = DateTime.Today
            })
        .FirstOrDefault();
    }
}
