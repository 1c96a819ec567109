/*
 * Gives the URLs of one HtmlTemplate row the display name of another row, looking both rows up by
 * Id inside the caller's transaction. Only UrlResource.TemplateName changes. Both HtmlTemplate
 * rows and the URLs' template numbers stay as they are.
 */
using System.Data;
using Dalrotix.Core.Data;
using Dapper;
using System.Linq;
// ReSharper disable NotAccessedVariable

namespace Dalrotix.Core.HtmlTemplates.Commands;

public sealed class MergeHtmlTemplatesCommand(
    int htmlTemplateId,
    int mergeHtmlTemplateId) : DatabaseCommandBase
{
    private readonly int _htmlTemplateId = htmlTemplateId;
    private readonly int _mergeHtmlTemplateId = mergeHtmlTemplateId;

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var htmlTemplate = connection.Query<HtmlTemplate>(@"SELECT * FROM HtmlTemplate WHERE Id = @Id", 
                new { Id = _htmlTemplateId }, transaction)
            .FirstOrDefault();

        // A missing source Id ends the command before the target is read.
        if (htmlTemplate is null)
        {
            return;
        }

        var mergeHtmlTemplate = connection.Query<HtmlTemplate>(@"SELECT * FROM HtmlTemplate WHERE Id = @Id",
                new { Id = _mergeHtmlTemplateId }, transaction)
            .FirstOrDefault();
        
        // A missing target Id also leaves every URL row unchanged, without an error.
        if (mergeHtmlTemplate is not null)
        {
            connection.Execute(@"UPDATE UrlResource SET TemplateName = @Name WHERE TemplateNumber = @TemplateNumber", 
                new { Name = mergeHtmlTemplate.Name, TemplateNumber = htmlTemplate.TemplateNumber },
                transaction);
        }
    }
}
