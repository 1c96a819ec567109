/*
 * Returns one page of WebsiteAudit rows, newest Id first, leaving out every audit whose
 * LatestStatus is one of the listed in-progress or pending-request states. Page numbers are
 * 1-based: skip = (pageIndex - 1) * pageSize. The rows come back as Dapper maps them, without the
 * DeserializeAll step that the single-row queries apply.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries
{
    internal class FetchWebsiteAuditsNotRunningQuery : IDatabaseQuery<IEnumerable<WebsiteAudit>>
    {
        private readonly int _pageSize;
        private readonly int _pageIndex;

        public FetchWebsiteAuditsNotRunningQuery(int pageSize, int pageIndex)
        {
            _pageSize = pageSize;
            _pageIndex = pageIndex;
        }

        public IEnumerable<WebsiteAudit> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // An audit in any of these eight states counts as running or awaiting an action, so it
            // is kept out of the page.
            var states = new List<WebsiteAuditorStatus>
            {
                WebsiteAuditorStatus.Initializing, 
                WebsiteAuditorStatus.Starting, 
                WebsiteAuditorStatus.Running, 
                WebsiteAuditorStatus.PauseRequested, 
                WebsiteAuditorStatus.StopRequested, 
                WebsiteAuditorStatus.CancelRequested, 
                WebsiteAuditorStatus.DeleteRequested,
                WebsiteAuditorStatus.Deleting
            };

            // Example: pageSize 20 and pageIndex 3 give skip 40, so the page holds rows 41 to 60
            // in descending Id order.
            var skip = (_pageIndex - 1) * _pageSize;

            // Dapper expands @States into a parameter list for NOT IN, while the two integers are
            // written straight into the SQL text.
            return connection.Query<WebsiteAudit>($"SELECT * FROM WebsiteAudit WHERE LatestStatus NOT IN @States ORDER BY Id DESC LIMIT {_pageSize} OFFSET {skip}",
                new { States = states }, transaction);
        }
    }
}
