/*
 * Counts the rows selected by the SQL filter for each stored title render status. It returns
 * exactly five entries, one per listed RenderedStatus value, in a fixed order. Each entry takes
 * its count from the grouped result, and a status with no rows keeps the entry's default count.
 */
using System.Data;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Content;
using Dalrotix.Core.Reports.Display;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Content.Queries;

public class FetchTitleRenderStatusAggregateQuery : ISavedDatabaseQuery<List<PropertyCountItem>>
{
    public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var sql = "SELECT TitleRenderStatus as Name, COUNT(0) as Value FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND TitleRenderStatus IS NOT NULL GROUP BY TitleRenderStatus ORDER BY COUNT(0) DESC";

        var results = connection.Query<NameIntValueIntItem>(sql, transaction: transaction);

        var list = new List<PropertyCountItem>();

        // Seeding here fixes both the labels and the returned order, so the SQL's ORDER BY COUNT
        // DESC has no effect on the order of the list.
        list.Add(new PropertyCountItem { Name = RenderedStatus.NoChange.ToString().SplitCamelCase() });
        list.Add(new PropertyCountItem { Name = RenderedStatus.Created.ToString().SplitCamelCase() });
        list.Add(new PropertyCountItem { Name = RenderedStatus.Modified.ToString().SplitCamelCase() });
        list.Add(new PropertyCountItem { Name = RenderedStatus.Duplicated.ToString().SplitCamelCase() });
        list.Add(new PropertyCountItem { Name = RenderedStatus.Deleted.ToString().SplitCamelCase() });

        foreach (var result in results)
        {
            // The stored integer is cast to RenderedStatus and labelled the same way as the seeds,
            // so the ordinal match lines up. A stored value outside the five seeded statuses makes
            // First throw.
            var name = ((RenderedStatus)result.Name).ToString().SplitCamelCase();
            list.First(s => string.Equals(s.Name, name, StringComparison.Ordinal)).Count = result.Value;
        }

        return list;
    }
}
