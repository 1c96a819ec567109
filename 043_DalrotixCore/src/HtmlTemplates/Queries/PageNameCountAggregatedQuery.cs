/*
 * Counts UrlResource rows per CmsTemplateName, sorted by count in descending order. It keeps the
 * ten largest groups and sums the rest into a trailing "Other" item.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.HtmlTemplates.Queries;

public class PageNameCountAggregatedQuery : ISavedDatabaseQuery<List<PropertyCountItem>>
{
    public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        const string sql = @"SELECT CASE WHEN CmsTemplateName IS NULL THEN 'Not Set' ELSE CmsTemplateName END as Name,
                                    COUNT(0) as Count
                             FROM UrlResource WHERE CmsTemplateName IS NOT NULL
                             GROUP BY CmsTemplateName ORDER BY Count DESC";

        var items = connection.Query<PropertyCountItem>(sql, new { }, transaction).AsList();

        var output = new List<PropertyCountItem>();

        var other = new PropertyCountItem
        {
            Name = "Other",
        };

        // Example: with 12 groups whose last two counts are 2 and 1, indexes 0 to 9 are kept and
        // Other gets a count of 3.
        for (var i = 0; i < items.Count; i++)
        {
            if (i < 10)
            {
                output.Add(items[i]);
            }
            else
            {
                other.Count += items[i].Count;
            }
        }

        // Added only when more than ten groups exist, since every group counts at least one row.
        if (other.Count > 0)
        {
            output.Add(other);
        }

        return output;
    }
}
