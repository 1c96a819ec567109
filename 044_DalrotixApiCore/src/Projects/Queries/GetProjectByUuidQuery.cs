/*
 * Loads the summary and schedule columns of a single project by UUID into a ProjectDetail. The
 * same visibility filter as the list queries applies, so imported projects and projects whose
 * LatestStatus is in DeletionStatuses are not found.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using static Dalrotix.Core.WebsiteAuditor.WebsiteAuditorStatuses;

namespace Dalrotix.Api.Core.Projects.Queries;

public sealed class GetProjectByUuidQuery : IDatabaseQuery<ProjectDetail>
{
    private readonly string _uuid;

    public GetProjectByUuidQuery(string uuid)
    {
        _uuid = uuid;
    }

    public ProjectDetail Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Select the narrow summary columns only, NOT *.
        const string sql =
            """
                            SELECT
                                Uuid,
                                Name,
                                Url,
                                Description,
                                NumberOfCrawls,
                                LastCrawled,
                                Scheduled,
                                ScheduledInterval,
                                ScheduledDateTime,
                                ScheduledLastCreated,
                                ScheduledStatus
                            FROM
                                WebsiteAudit
                            WHERE
                                Uuid = @Uuid
                                AND Imported = 0
                                AND LatestStatus NOT IN @States
                            LIMIT 1
            """;

        // FirstOrDefault returns null when nothing matches, including a UUID whose project is
        // imported or in a deletion status. Callers get null rather than an exception, and LIMIT 1
        // keeps the result to at most one row.
        var row = connection.Query<ProjectDetail>(
            sql,
            new
            {
                Uuid = _uuid,
                States = DeletionStatuses,
            },
            transaction).FirstOrDefault();

        return row;
    }
}
