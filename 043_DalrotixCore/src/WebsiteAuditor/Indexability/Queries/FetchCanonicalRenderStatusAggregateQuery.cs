/*
 * Counts crawled HTML URLs by how their canonical changed on render and returns one entry per
 * RenderedStatus. The entries come in a fixed order: NoChange, Created, Modified, Duplicated,
 * Deleted. Five entries are seeded by name first, and each grouped row then finds its entry by the
 * same split name and sets its count. The SQL's ORDER BY therefore has no effect on the output
 * order.
 */
using Dalrotix.Core.Content;
using Dalrotix.Core.Reports.Display;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using Dapper;
using Dalrotix.Common.Extensions;

namespace Dalrotix.Core.WebsiteAuditor.Indexability.Queries;

public class FetchCanonicalRenderStatusAggregateQuery : ISavedDatabaseQuery<List<PropertyCountItem>>
{
    public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var query = @"SELECT CanonicalRenderStatus as Name, COUNT(0) as Value FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND CanonicalRenderStatus IS NOT NULL GROUP BY CanonicalRenderStatus ORDER BY COUNT(0) DESC";

        var results = connection.Query<NameIntValueIntItem>(query, transaction: transaction);

        var response = new List<PropertyCountItem>();

        // Statuses with no URLs keep the Count left by the initializer, because no row reaches
        // them.
        response.Add(new PropertyCountItem { Name = $"{RenderedStatus.NoChange}".SplitCamelCase() });
        response.Add(new PropertyCountItem { Name = $"{RenderedStatus.Created}".SplitCamelCase() });
        response.Add(new PropertyCountItem { Name = $"{RenderedStatus.Modified}".SplitCamelCase() });
        response.Add(new PropertyCountItem { Name = $"{RenderedStatus.Duplicated}".SplitCamelCase() });
        response.Add(new PropertyCountItem { Name = $"{RenderedStatus.Deleted}".SplitCamelCase() });

        foreach (var result in results)
        {
            var canon = $"{(RenderedStatus)result.Name}".SplitCamelCase();
            // The names must match exactly as seeded. A status value outside the five seeded ones
            // makes First throw InvalidOperationException.
            var count = response.First(s => string.Equals(s.Name, canon, StringComparison.Ordinal));
            count.Count = result.Value;
        }

        return response;
    }
}
