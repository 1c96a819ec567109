/*
 * Same per-template aggregation as the meta description query, but it counts TitleRenderStatus
 * values 0 to 4 into the NoChange, Created, Modified, Duplicated and Deleted columns of
 * HtmlTemplateRenderStatus.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.HtmlTemplates;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Content.Queries.HtmlTemplates
{
    public class FetchHtmlTemplateTitleRenderStatusAggregateQuery : ISavedDatabaseQuery<IEnumerable<HtmlTemplateRenderStatus>>
    {
        public IEnumerable<HtmlTemplateRenderStatus> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // Each SUM of CASE counts matching rows per template, filtered to UrlType 0,
            // CrawlStatus 1, ContentType 1 and a non-null template number; status values outside 0
            // to 4 are not counted.
            const string sql = @"SELECT TemplateNumber,
                        SUM(CASE WHEN TitleRenderStatus = 0 THEN 1 ELSE 0 END) as NoChange,
                        SUM(CASE WHEN TitleRenderStatus = 1 THEN 1 ELSE 0 END) as Created,
                        SUM(CASE WHEN TitleRenderStatus = 2 THEN 1 ELSE 0 END) as Modified,
                        SUM(CASE WHEN TitleRenderStatus = 3 THEN 1 ELSE 0 END) as Duplicated,
                        SUM(CASE WHEN TitleRenderStatus = 4 THEN 1 ELSE 0 END) as Deleted
                        FROM UrlResource
                        WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND TemplateNumber IS NOT NULL
                        GROUP BY TemplateNumber";

            return connection.Query<HtmlTemplateRenderStatus>(sql, transaction: transaction);
        }
    }
}
