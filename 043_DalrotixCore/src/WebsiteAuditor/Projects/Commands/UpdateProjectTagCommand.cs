/*
 * Renames a tag in its ProjectTag definition and in every ProjectTags link with the same Uuid.
 * Each link holds its own copy of Name, which FetchProjectTagsQuery returns and sorts by.
 */
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dapper;
using System.Data;

namespace Dalrotix.Core.WebsiteAuditor.Projects.Commands
{
    public sealed class UpdateProjectTagCommand : IDatabaseCommand
    {
        private readonly string _uuid;
        private readonly string _name;

        public UpdateProjectTagCommand(string uuid, string name)
        {
            _uuid = uuid;
            _name = name;
        }

        public void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            const string query =
                @" UPDATE ProjectTag SET Name = @Name WHERE Uuid = @Uuid;
 UPDATE ProjectTags SET Name = @Name WHERE Uuid = @Uuid;";

            connection.Execute(query, new { Uuid = _uuid, Name = _name }, transaction);
        }
    }
}
