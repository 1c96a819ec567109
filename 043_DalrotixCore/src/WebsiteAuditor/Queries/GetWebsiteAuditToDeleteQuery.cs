using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries
{
    /// <summary>
    /// Returns one audit whose LatestStatus is DeleteRequested, or null if there is none. With no
    /// ORDER BY, the database chooses among several matches, and the row is not passed to
    /// DeserializeAll.
    /// </summary>
    internal class GetWebsiteAuditToDeleteQuery : IDatabaseQuery<WebsiteAudit>
    {
        public WebsiteAudit Execute(IDbConnection connection, IDbTransaction transaction)
        {
            return connection.Query<WebsiteAudit>("SELECT * FROM WebsiteAudit WHERE LatestStatus = @Status LIMIT 1", 
                new {Status = WebsiteAuditorStatus.DeleteRequested}, transaction).FirstOrDefault();
        }
    }
}
