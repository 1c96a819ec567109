/*
 * Saves a display name for a template number on a host in WebsiteHtmlTemplate. REPLACE INTO
 * deletes any existing row that conflicts on a unique key and then inserts the new row. Repeated
 * calls for the same key therefore overwrite the name, and without such a key each call adds a
 * row.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.HtmlTemplates.Commands;

internal sealed class InsertOrUpdateWebsiteHtmlTemplateCommand(
    int templateNumber,
    string host,
    string name) : DatabaseCommandBase
{
    private readonly int _templateNumber = templateNumber;
    private readonly string _host = host;
    private readonly string _name = name;

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        connection.Execute(
            @"REPLACE INTO WebsiteHtmlTemplate(TemplateNumber, Host, Name)
              VALUES(@TemplateNumber, @Host, @Name)",
            new
            {
                TemplateNumber = _templateNumber,
                Host = _host,
                Name = _name,
            }, transaction);
    }
}
