/*
 * Counts UrlResource rows that meet fixed UrlType, CrawlStatus and ContentType filters, grouped by
 * their stored MetaRobotsRenderStatus code. It returns exactly five entries, one per seeded
 * RenderedStatus value, always in the same order. Statuses with no rows keep the Count a new
 * PropertyCountItem starts with.
 */
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Content;
using Dalrotix.Core.Reports.Display;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Dalrotix.Core.WebsiteAuditor.Indexability.Queries;

public class FetchMetaRobotsRenderStatusAggregateQuery : ISavedDatabaseQuery<List<PropertyCountItem>>
{
    public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // The status code comes back as an integer Name and the count as Value. The DESC ordering
        // does not survive, because results are written into the fixed seeded order.
        var sql = @"SELECT MetaRobotsRenderStatus as Name, COUNT(0) as Value FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND MetaRobotsRenderStatus IS NOT NULL GROUP BY MetaRobotsRenderStatus ORDER BY COUNT(0) DESC";

        var results = connection.Query<NameIntValueIntItem>(sql, transaction: transaction);

        var all = new List<PropertyCountItem>();

        // Seeding all five labels first lets statuses that are absent from the data still appear.
        // Each label uses the same SplitCamelCase formatting as the lookup below.
        all.Add(new PropertyCountItem() { Name = RenderedStatus.NoChange.ToString().SplitCamelCase() });
        all.Add(new PropertyCountItem() { Name = RenderedStatus.Created.ToString().SplitCamelCase() });
        all.Add(new PropertyCountItem() { Name = RenderedStatus.Modified.ToString().SplitCamelCase() });
        all.Add(new PropertyCountItem() { Name = RenderedStatus.Duplicated.ToString().SplitCamelCase() });
        all.Add(new PropertyCountItem() { Name = RenderedStatus.Deleted.ToString().SplitCamelCase() });

        foreach (var result in results)
        {
            // Casting the code back to RenderedStatus and formatting it the same way makes the
            // names match the seeds. First throws if the code is not one of the five seeded
            // values.
            var type = ((RenderedStatus)result.Name).ToString().SplitCamelCase();
            all.First(s => String.Equals(s.Name, type, StringComparison.Ordinal)).Count = result.Value;
        }

        return all;
    }
}
