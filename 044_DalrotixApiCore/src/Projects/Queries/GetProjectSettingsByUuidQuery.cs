/*
 * Loads only the UUID and the serialized settings text of a visible project, leaving
 * deserialization to the caller. The filter is the same as in the other UUID lookups: not
 * imported, and LatestStatus not in DeletionStatuses.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using static Dalrotix.Core.WebsiteAuditor.WebsiteAuditorStatuses;

namespace Dalrotix.Api.Core.Projects.Queries;

public sealed class GetProjectSettingsByUuidQuery : IDatabaseQuery<ProjectSettingsRow>
{
    private readonly string _uuid;

    public GetProjectSettingsByUuidQuery(string uuid)
    {
        _uuid = uuid;
    }

    public ProjectSettingsRow Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Narrow: only the two columns the settings consumer reads.
        const string sql =
            """
                            SELECT
                                Uuid,
                                SerializedSettings
                            FROM
                                WebsiteAudit
                            WHERE
                                Uuid = @Uuid
                                AND Imported = 0
                                AND LatestStatus NOT IN @States
                            LIMIT 1
            """;

        // Returns null when no visible project has this UUID. When the row exists,
        // SerializedSettings can still be null, since ProjectSettingsRow gives it no default.
        var row = connection.Query<ProjectSettingsRow>(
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
