/*
 * Counts non-imported website audits that are not being deleted, optionally narrowed by a text
 * search over URL and name and by tag names. The SQL is built one clause at a time.
 */
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using Dapper;
using System.Text;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

/// <summary>
/// Page and PageSize default to the first page of 100 rows.
/// </summary>
public sealed record ProjectFilter
{
    public string? Query { get; set; }

    public string[]? Tags { get; set; }

    public int Page { get; set; } = 1;

    public int PageSize { get; set; } = 100;
}

public sealed class GetFilteredWebsiteAuditCountQuery : IDatabaseQuery<int>
{
    private readonly ProjectFilter _projectFilter;

    public GetFilteredWebsiteAuditCountQuery(ProjectFilter projectFilter)
    {
        _projectFilter = projectFilter;
    }

    public int Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var statuses = new List<WebsiteAuditorStatus>
        {
            WebsiteAuditorStatus.DeleteRequested,
            WebsiteAuditorStatus.Deleting
        };

        var sb = new StringBuilder();

        sb.AppendLine("SELECT COUNT(DISTINCT wa.Id) FROM WebsiteAudit wa ");

        // The tag join is added whenever Tags is set, even to an empty array; the tag condition
        // below is added only when the array holds at least one name.
        if (_projectFilter.Tags is not null)
        {
            sb.AppendLine(" LEFT JOIN ProjectTags AS pts ON wa.Id = pts.ProjectId ");
        }

        sb.AppendLine("WHERE wa.Imported = 0 AND wa.LatestStatus NOT IN @States");

        var queryString = "";

        if (!string.IsNullOrEmpty(_projectFilter.Query))
        {
            // Wraps the trimmed text in wildcards, so " shop " becomes "%shop%" and matches
            // anywhere in the URL or name. With no search text, the empty string is still passed
            // but never referenced.
            queryString = "%" + _projectFilter.Query.Trim() + "%";
            sb.AppendLine(" AND (wa.Url LIKE @Query OR wa.Name LIKE @Query)");
        }

        if (_projectFilter.Tags is not null && _projectFilter.Tags.Any())
        {
            // A project with several matching tags joins once per tag, but is counted only
            // once.
            sb.AppendLine(" AND pts.Name IN @Tags");
        }

        var count = connection.ExecuteScalar<int>(sb.ToString(), new
        {
            States = statuses,
            Query = queryString,
            Tags = _projectFilter.Tags
        }, commandType: CommandType.Text, transaction: transaction);

        return count;
    }
}
