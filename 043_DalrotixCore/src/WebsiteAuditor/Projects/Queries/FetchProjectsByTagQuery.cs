using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Projects.Queries;

/// <summary>
/// Lists the audits joined to the tag with this Uuid, ordered by name. Rows are selected from
/// ProjectTags and mapped to ProjectTags.
/// </summary>
public class FetchProjectsByTagQuery : IDatabaseQuery<List<ProjectTags>>
{
    private readonly string _projectTagUuid;

    public FetchProjectsByTagQuery(string projectTagUuid) => _projectTagUuid = projectTagUuid;

    public List<ProjectTags> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var command = new CommandDefinition(
            @" SELECT
     pts.*
 FROM WebsiteAudit AS wa
     INNER JOIN ProjectTags AS pts ON wa.Id = pts.ProjectId
 WHERE pts.Uuid = @Uuid
 ORDER BY wa.Name",
            new { Uuid = _projectTagUuid },
            transaction: transaction,
            flags: CommandFlags.Buffered);

        // The command is buffered, so the whole result is read before the list is returned.
        return connection.Query<ProjectTags>(command).AsList();
    }
}
