/*
 * Loads the HtmlTemplate with a given template number and calls Deserialize on it; when no row
 * matches it returns null and Deserialize is not called.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.HtmlTemplates.Queries;

public sealed class GetHtmlTemplateQuery : IDatabaseQuery<HtmlTemplate>
{
    private readonly int _templateNumber;

    public GetHtmlTemplateQuery(int templateNumber)
    {
        _templateNumber = templateNumber;
    }

    public HtmlTemplate Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // LIMIT 1 has no ORDER BY, so if several rows share a number the database chooses which
        // one is returned.
        var htmlTemplate = connection.Query<HtmlTemplate>("SELECT * FROM HtmlTemplate " +
                                                      "WHERE TemplateNumber = @TemplateNumber " +
                                                      "LIMIT 1", new { TemplateNumber = _templateNumber }, transaction)
            .FirstOrDefault();
        htmlTemplate?.Deserialize();

        return htmlTemplate;
    }
}
