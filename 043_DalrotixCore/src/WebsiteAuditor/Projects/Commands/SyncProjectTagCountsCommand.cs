/*
 * Recomputes Projects on every ProjectTag row as the number of its links whose WebsiteAudit has a
 * LatestStatus outside the deletion statuses. Example: a tag linked to three audits, one of them
 * being deleted, gets 2; a tag with no links gets 0.
 */
using System.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Projects.Commands
{
    public sealed class SyncProjectTagCountsCommand : IDatabaseCommand
    {
        public void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            const string query = 
                @" UPDATE ProjectTag
 SET Projects = (
     SELECT COUNT(0)
     FROM ProjectTags pt
     INNER JOIN WebsiteAudit wa ON wa.Id = pt.ProjectId
     WHERE pt.Uuid = ProjectTag.Uuid
       AND wa.LatestStatus NOT IN @DeleteStatuses
 )";

            // Dapper expands the status list into the IN clause, one parameter per entry.
            connection.Execute(query, new { DeleteStatuses = WebsiteAuditorStatuses.DeletionStatuses }, transaction);
        }
    }
}
