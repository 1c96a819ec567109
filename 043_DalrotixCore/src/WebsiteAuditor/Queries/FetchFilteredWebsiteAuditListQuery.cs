/*
 * Builds and runs SQL for one page of website audit list items. It skips imported audits and those
 * whose latest status is a deletion status. Optional filters narrow the rows by search text,
 * matched against URL or name, and by tag names. Each row also counts the audit's crawls that are
 * in a running status. Favorites sort first, then the most recently crawled.
 */
using System.Collections.Immutable;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class FetchFilteredWebsiteAuditListQuery : IDatabaseQuery<IImmutableList<WebsiteAuditListItem>>
{
    private readonly ProjectFilter _projectFilter;

    public FetchFilteredWebsiteAuditListQuery(ProjectFilter projectFilter)
    {
        _projectFilter = projectFilter;
    }

    public IImmutableList<WebsiteAuditListItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var queryBuilder = new StringBuilder();

        queryBuilder.AppendLine(
            @"SELECT DISTINCT
                            wa.Id,
                            wa.LatestWebsiteAuditCrawlId,
                            wa.Url,
                            wa.NumberOfCrawls,
                            wa.DataSize,
                            wa.LastCrawled,
                            wa.Name,
                            wa.Imported,
                            wa.IsFavorite,
                            wa.Scheduled,
                            CAST(wa.SerializedSettings AS TEXT) AS SerializedSettings,
                            (SELECT COUNT(0) FROM WebsiteAuditCrawl WHERE WebsiteAuditId = wa.Id AND Status IN @RunningStatuses) AS RunningCrawls
                        FROM
                            WebsiteAudit wa ");

        // The tag join is added only when tags are given; it yields one row per matching tag, and
        // DISTINCT lists a project carrying several requested tags once.
        if (_projectFilter.Tags != null && _projectFilter.Tags.Any())
        {
            queryBuilder.AppendLine(" INNER JOIN ProjectTags AS pts ON wa.Id = pts.ProjectId ");
        }

        queryBuilder.AppendLine("WHERE wa.Imported = 0 AND wa.LatestStatus NOT IN @States");

        // Stays empty when no search text is given; the parameter is still sent but no clause
        // refers to it.
        var query = "";
        if (!string.IsNullOrEmpty(_projectFilter.Query))
        {
            // The surrounding % signs let LIKE match anywhere, so " blog " becomes "%blog%".
            query = "%" + _projectFilter.Query.Trim() + "%";
            queryBuilder.AppendLine(" AND (wa.Url LIKE @Query OR wa.Name LIKE @Query)");
        }

        if (_projectFilter.Tags != null && _projectFilter.Tags.Any())
        {
            queryBuilder.AppendLine(" AND pts.Name IN @Tags");
        }

        if (_projectFilter.Page <= 0)
        {
            // This writes back into the filter object the caller passed in, so the caller sees
            // Page 1 afterwards.
            _projectFilter.Page = 1;
        }

        // Page 2 with PageSize 25 skips 25 rows; PageSize is used as given, with no zero check.
        var skip = (_projectFilter.Page - 1) * _projectFilter.PageSize;

        queryBuilder.AppendLine(CultureInfo.InvariantCulture, $@" ORDER BY
                            wa.IsFavorite DESC,
                            wa.LastCrawled DESC
                        LIMIT
                            {_projectFilter.PageSize} OFFSET {skip}");

        // Dapper expands each list bound to an IN parameter (@RunningStatuses, @States, @Tags)
        // into one placeholder per item.
        var audits = connection.Query<WebsiteAuditListItem>(queryBuilder.ToString(), new
        {
            RunningStatuses = WebsiteAuditorStatuses.RunningStatuses,
            States = WebsiteAuditorStatuses.DeletionStatuses,
            Query = query,
            Tags = _projectFilter.Tags,
        }, transaction);

        return audits.ToImmutableList();
    }
}
