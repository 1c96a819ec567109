/*
 * Inserts a tag definition into ProjectTag with only Uuid and Name. The Projects column is not set
 * here; SyncProjectTagCountsCommand recalculates it from the links.
 */
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dapper;
using System.Data;

namespace Dalrotix.Core.WebsiteAuditor.Projects.Commands
{
    public sealed class CreateProjectTagCommand : IDatabaseCommand
    {
        private readonly ProjectTag _projectTag;

        public CreateProjectTagCommand(ProjectTag projectTag)
        {
            _projectTag = projectTag;
        }

        public void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            const string query =
                @" INSERT INTO ProjectTag (Uuid, Name) VALUES (@Uuid, @Name);";

            connection.Execute(query, _projectTag, transaction);
        }
    }
}
