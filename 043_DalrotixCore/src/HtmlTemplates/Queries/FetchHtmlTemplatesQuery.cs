/*
 * Two read queries load HtmlTemplate rows and call Deserialize on each before returning them. The
 * first returns every template, sorted by name in SQL. The second takes the 100 templates with the
 * highest Count and then re-sorts them by name in memory.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.HtmlTemplates.Queries;

public sealed class FetchHtmlTemplatesQuery : IDatabaseQuery<IList<HtmlTemplate>>
{
    public IList<HtmlTemplate> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var templates = connection.Query<HtmlTemplate>("SELECT * FROM HtmlTemplate ORDER BY Name", null, transaction)
            .AsList();

        foreach (var template in templates)
        {
            template.Deserialize();
        }

        return templates;
    }
}

public sealed class FetchTop100HtmlTemplatesQuery : IDatabaseQuery<IList<HtmlTemplate>>
{
    public IList<HtmlTemplate> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // With OR, only NULL names are excluded, because an empty-string name satisfies IS NOT
        // NULL.
        var templates = connection.Query<HtmlTemplate>(
                "SELECT * FROM HtmlTemplate WHERE Name IS NOT NULL OR Name <> '' ORDER BY Count DESC LIMIT 100", null,
                transaction)
            .AsList();

        foreach (var template in templates)
        {
            template.Deserialize();
        }

        // Ordinal comparison sorts by character code, so "Zeta" comes before "alpha".
        return templates.OrderBy(t => t.Name, StringComparer.Ordinal).ToList();
    }
}
