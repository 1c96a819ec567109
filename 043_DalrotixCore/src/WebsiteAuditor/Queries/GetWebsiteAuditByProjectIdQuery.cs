/*
 * Looks up the WebsiteAudit for one project id inside the caller's transaction and returns it with
 * its serialized fields unpacked, or null when the project has none. With no ORDER BY, the
 * database decides which row LIMIT 1 returns if several share the project id.
 */
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries
{
    internal class GetWebsiteAuditByProjectIdQuery : IDatabaseQuery<WebsiteAudit>
    {
        private readonly long _projectId;

        public GetWebsiteAuditByProjectIdQuery(long projectId)
        {
            _projectId = projectId;
        }
        public WebsiteAudit Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var websiteAudit = connection.Query<WebsiteAudit>("SELECT * FROM WebsiteAudit WHERE ProjectId = @ProjectId LIMIT 1", new { ProjectId = _projectId }, transaction).FirstOrDefault();

            // DeserializeAll only runs on a row that was found.
            websiteAudit?.DeserializeAll();

            return websiteAudit;
        }
    }
}
