/*
 * Returns, for each template number, crawled HTML URL counts for each canonical render status
 * value 0–4. The rows map by column alias onto HtmlTemplateRenderStatus, with URLs lacking a
 * template number left out.
 */
using Dalrotix.Core.HtmlTemplates;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Indexability.Queries;

public class FetchHtmlTemplatesCanonicalRenderStatusAggregateQuery : ISavedDatabaseQuery<IEnumerable<HtmlTemplateRenderStatus>>
{
    public IEnumerable<HtmlTemplateRenderStatus> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // A NULL CanonicalRenderStatus or a value outside 0–4 adds to no column, though the
        // template row still appears.
        var query = @"SELECT TemplateNumber,
                        SUM(CASE WHEN CanonicalRenderStatus = 0 THEN 1 ELSE 0 END) as NoChange,
                        SUM(CASE WHEN CanonicalRenderStatus = 1 THEN 1 ELSE 0 END) as Created,
                        SUM(CASE WHEN CanonicalRenderStatus = 2 THEN 1 ELSE 0 END) as Modified,
                        SUM(CASE WHEN CanonicalRenderStatus = 3 THEN 1 ELSE 0 END) as Duplicated,
                        SUM(CASE WHEN CanonicalRenderStatus = 4 THEN 1 ELSE 0 END) as Deleted
                        FROM UrlResource
                        WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND TemplateNumber IS NOT NULL
                        GROUP BY TemplateNumber";

        return connection.Query<HtmlTemplateRenderStatus>(query, transaction: transaction);
    }
}
