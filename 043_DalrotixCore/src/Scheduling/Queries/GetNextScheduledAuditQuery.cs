/*
 * Selects the scheduled audits that are due now and have not yet been created for their scheduled
 * date, then calls Fill on each one before returning them to the scheduler.
 */
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.WebsiteAuditor;
using System;
using System.Collections.Generic;
using System.Data;

namespace Dalrotix.Core.Scheduling.Queries
{
    class GetNextScheduledAuditQuery : IDatabaseQuery<IEnumerable<WebsiteAudit>>
    {
        public IEnumerable<WebsiteAudit> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // ScheduledDateTime <= @Now compares against local time from DateTime.Now. The last
            // condition drops a row whose ScheduledLastCreated already equals the calendar date of
            // its ScheduledDateTime, so a row created for that date comes back only after its next
            // run date moves on.
            var sql = "SELECT * FROM WebsiteAudit WHERE Scheduled = 1 AND ScheduledDateTime <= @Now AND (ScheduledLastCreated IS NULL OR DATE(ScheduledDateTime) <> ScheduledLastCreated)";
            var result = connection.Query<WebsiteAudit>(
                sql,
                new { Now = DateTime.Now}
            );

            foreach (var websiteAudit in result)
            {
                websiteAudit?.Fill();
            }

            return result;
        }
    }
}
