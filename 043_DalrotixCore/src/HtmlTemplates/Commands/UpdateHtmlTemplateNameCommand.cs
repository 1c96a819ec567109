/*
 * Renames one HtmlTemplate row by Id and sets Updated = 1. It then copies the new name onto every
 * UrlResource row that has the template's number.
 */
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.HtmlTemplates.Commands;

public sealed class UpdateHtmlTemplateNameCommand(int id, string name) : DatabaseCommandBase
{
    private readonly int _id = id;
    private readonly string _name = name;

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        connection.Execute(
            @"UPDATE HtmlTemplate
                  SET Name = @Name, Updated = 1 WHERE Id = @Id",
            new
            {
                Id = _id,
                Name = _name
            }, transaction);

        // The number is read after the rename, inside the same transaction.
        var templateNumber = connection.Query<int>(@"SELECT TemplateNumber FROM HtmlTemplate WHERE Id = @Id", 
            new { Id = _id }, transaction).FirstOrDefault();

        // FirstOrDefault gives 0 when no row has this Id, so a missing Id skips the URL update. A
        // stored number of zero or less is skipped as well.
        if (templateNumber > 0)
        {
            connection.Execute(
                @"UPDATE UrlResource
                              SET TemplateName = @Name WHERE TemplateNumber = @TemplateNumber",
                new
                {
                    Name = _name,
                    TemplateNumber = templateNumber
                }, transaction);
        }
    }
}
