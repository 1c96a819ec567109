/*
 * Returns the scheduled website audits, earliest ScheduledDateTime first, each with figures taken
 * from its latest crawl. Audits whose latest status is in a fixed set of codes are left out.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class FetchScheduledAuditsQuery : IDatabaseQuery<IEnumerable<WebsiteAudit>>
{
    public IEnumerable<WebsiteAudit> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // The LEFT JOIN keeps audits that have no latest crawl and leaves their Latest fields
        // null. LatestTimeTaken is the time from Started to Finished in whole minutes: a gap of
        // 0.05 julian days gives 0.05 * 24 * 60 = 72.
        var query = @"SELECT
                        wa.*,
                        wac.CompletionPercentage as LatestCompletionPercentage,
                        wac.NumberOfAuditedUrls as LatestNumberOfAuditedUrls,
                        wac.NumberOfQueuedUrls as LatestNumberOfQueuedUrls,
                        CAST((julianday(wac.Finished) - julianday(wac.Started)) * 24 * 60 AS INTEGER) as LatestTimeTaken
                    FROM WebsiteAudit wa
                    LEFT JOIN WebsiteAuditCrawl wac ON wa.LatestWebsiteAuditCrawlId = wac.Id
                    WHERE wa.Scheduled = 1
                    AND wa.LatestStatus NOT IN (3,4,5,6,11,12,17,18)
                    ORDER BY wa.ScheduledDateTime ASC";

        return connection.Query<WebsiteAudit>(query, new { });
    }
}
