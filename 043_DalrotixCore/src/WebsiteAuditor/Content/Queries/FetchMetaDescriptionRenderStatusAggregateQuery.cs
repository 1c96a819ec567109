/*
 * Counts crawled URL rows per meta description rendered status and returns one entry for each of
 * five RenderedStatus values, so a status with no rows keeps a count of zero. The grouped SQL
 * result is read first. A fixed list of display names is then built, and each database row is
 * matched to its entry by the enum name split at camel case.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Content;
using Dalrotix.Core.Reports.Display;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Content.Queries
{
    public class FetchMetaDescriptionRenderStatusAggregateQuery : ISavedDatabaseQuery<List<PropertyCountItem>>
    {
        public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // Only rows with a non-null status are grouped, so a status with no rows produces no
            // result row. The ORDER BY does not decide the returned order, which is fixed by the
            // entries added below.
            var sql = "SELECT MetaDescriptionRenderedStatus as Name, COUNT(0) as Value" +
                      " FROM UrlResource" +
                      " WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND MetaDescriptionRenderedStatus IS NOT NULL" +
                      " GROUP BY MetaDescriptionRenderedStatus" +
                      " ORDER BY COUNT(0) DESC";

            // Enums always start at zero, but database queries don't include zero
            // So we want to make the list from enum one time then populate it

            var data = connection.Query<NameIntValueIntItem>(sql, transaction: transaction);

            var result = new List<PropertyCountItem>();
            result.Add(new PropertyCountItem() { Name = RenderedStatus.NoChange.ToString().SplitCamelCase() });
            result.Add(new PropertyCountItem() { Name = RenderedStatus.Created.ToString().SplitCamelCase() });
            result.Add(new PropertyCountItem() { Name = RenderedStatus.Modified.ToString().SplitCamelCase() });
            result.Add(new PropertyCountItem() { Name = RenderedStatus.Duplicated.ToString().SplitCamelCase() });
            result.Add(new PropertyCountItem() { Name = RenderedStatus.Deleted.ToString().SplitCamelCase() });
            
            foreach (var queryItem in data)
            {
                var name = ((RenderedStatus) queryItem.Name).ToString().SplitCamelCase();
                // The stored integer is cast to RenderedStatus and formatted the same way as the
                // prefilled names, so the two compare ordinally. A value whose name is not among
                // the five entries makes First throw.
                result.First(s => String.Equals(s.Name, name, StringComparison.Ordinal)).Count = queryItem.Value;
            }

            return result;
        }
    }
}
