/*
 * Deletes a tag everywhere: its definition row in ProjectTag and every project link in ProjectTags
 * with the same Uuid. Both statements run in one call on the caller's transaction.
 */
using System.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Projects.Commands
{
    public sealed class DeleteProjectTagCommand : IDatabaseCommand
    {
        private readonly string _uuid;

        public DeleteProjectTagCommand(string uuid)
        {
            _uuid = uuid;
        }

        public void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            const string query =
                @"DELETE FROM ProjectTag WHERE Uuid = @Uuid;
DELETE FROM ProjectTags WHERE Uuid = @Uuid;";

            connection.Execute(query, new { Uuid = _uuid }, transaction);
        }
    }
}
