/*
 * Loads the full WebsiteAudit entity, with every column, for a visible project by UUID. It then
 * calls DeserializeAll on the entity before returning it. This differs from GetProjectByUuidQuery
 * and GetProjectSettingsByUuidQuery, which select only a few columns.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using static Dalrotix.Core.WebsiteAuditor.WebsiteAuditorStatuses;

namespace Dalrotix.Api.Core.Projects.Queries;

public sealed class GetWebsiteAuditByUuidQuery : IDatabaseQuery<WebsiteAudit>
{
    private readonly string _uuid;

    public GetWebsiteAuditByUuidQuery(string uuid)
    {
        _uuid = uuid;
    }

    public WebsiteAudit Execute(IDbConnection connection, IDbTransaction transaction)
    {
        const string sql =
            """
                            SELECT *
                            FROM
                                WebsiteAudit
                            WHERE
                                Uuid = @Uuid
                                AND Imported = 0
                                AND LatestStatus NOT IN @States
                            LIMIT 1
            """;

        var websiteAudit = connection.Query<WebsiteAudit>(
            sql,
            new
            {
                Uuid = _uuid,
                States = DeletionStatuses,
            },
            transaction).FirstOrDefault();

        // The null-conditional skips DeserializeAll when no row matched, so a missing UUID returns
        // null instead of throwing.
        websiteAudit?.DeserializeAll();

        return websiteAudit;
    }
}
