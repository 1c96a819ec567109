/*
 * Returns, for each template number, crawled HTML URL counts for each meta robots render status
 * value 0–4. It uses the same column aliases and result type as the canonical render status query,
 * so both can feed the same consumers.
 */
using Dalrotix.Core.HtmlTemplates;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Indexability.Queries;

public class FetchHtmlTemplatesMetaRobotsRenderStatusAggregateQuery : ISavedDatabaseQuery<IEnumerable<HtmlTemplateRenderStatus>>
{
    public IEnumerable<HtmlTemplateRenderStatus> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // A NULL MetaRobotsRenderStatus or any value outside 0–4 adds to no column. URLs without a
        // template number are excluded.
        var query = @"SELECT TemplateNumber,
                        SUM(CASE WHEN MetaRobotsRenderStatus = 0 THEN 1 ELSE 0 END) as NoChange,
                        SUM(CASE WHEN MetaRobotsRenderStatus = 1 THEN 1 ELSE 0 END) as Created,
                        SUM(CASE WHEN MetaRobotsRenderStatus = 2 THEN 1 ELSE 0 END) as Modified,
                        SUM(CASE WHEN MetaRobotsRenderStatus = 3 THEN 1 ELSE 0 END) as Duplicated,
                        SUM(CASE WHEN MetaRobotsRenderStatus = 4 THEN 1 ELSE 0 END) as Deleted
                        FROM UrlResource
                        WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND TemplateNumber IS NOT NULL
                        GROUP BY TemplateNumber";

        return connection.Query<HtmlTemplateRenderStatus>(query, transaction: transaction);
    }
}
