/*
 * Counts UrlResource rows per TemplateName, sorted by count in descending order. It keeps the ten
 * largest groups and folds all the rest into a single "Other" item appended last.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.HtmlTemplates.Queries;

public class HtmlTemplateCountAggregatedQuery : ISavedDatabaseQuery<List<PropertyCountItem>>
{
    public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        const string sql = @"SELECT CASE WHEN TemplateName IS NULL THEN 'Not Set' ELSE TemplateName END as Name,
                                    COUNT(0) as Count
                             FROM UrlResource WHERE TemplateName IS NOT NULL
                             GROUP BY TemplateName ORDER BY Count DESC";

        var items = connection.Query<PropertyCountItem>(sql, new { }, transaction).AsList();

        var output = new List<PropertyCountItem>();

        var other = new PropertyCountItem
                    {
                        Name = "Other",
                    };

        // Example: with 13 groups, indexes 0 to 9 are kept, and counts 5, 4 and 3 at indexes 10 to
        // 12 become Other with a count of 12.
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

        // Every group counts at least one row, so Other is appended only when there are more than
        // ten groups.
        if (other.Count > 0)
        {
            output.Add(other);
        }

        return output;
    }
}
