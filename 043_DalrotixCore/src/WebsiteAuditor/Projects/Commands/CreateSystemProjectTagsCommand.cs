using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Projects.Commands;

/// <summary>
/// Inserts system tags in bulk: Dapper runs the INSERT once for each item in the list.
/// </summary>
public sealed class CreateSystemProjectTagsCommand : IDatabaseCommand
{
    private readonly List<ProjectTag> _projectTags;

    public CreateSystemProjectTagsCommand(List<ProjectTag> projectTags) => _projectTags = projectTags;

    // Only inserts new data:
    //  ON CONFLICT(Name) As we have created a unique TagName we are using that to track the conflict - if the system tag already exists we don't need to reinsert it 
    //  DO NOTHING = do nothing if the data already exists
    public void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // This relies on a unique constraint on ProjectTag.Name; without it ON CONFLICT(Name)
        // fails.
        connection.Execute(
            @"INSERT INTO ProjectTag (Uuid, System, Name, Projects)
VALUES (@Uuid, @System, @Name, @Projects)
ON CONFLICT(Name) DO NOTHING;", _projectTags, transaction);
    }
}
