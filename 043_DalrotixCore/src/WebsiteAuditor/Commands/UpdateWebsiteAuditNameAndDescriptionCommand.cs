/*
 * Overwrites the name, URL and description of one WebsiteAudit row chosen by id, passing the
 * constructor values as Dapper parameters inside the caller's transaction; an id matching no row
 * updates nothing.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Commands;

public sealed class UpdateWebsiteAuditNameAndDescriptionCommand(long id, string name, string url, string description) : DatabaseCommandBase
{
    private readonly long _id = id;
    private readonly string _name = name;
    private readonly string _url = url;
    private readonly string _description = description;

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var sql = "UPDATE WebsiteAudit SET Name = @Name, Url = @Url, Description = @Description WHERE Id = @Id";
        connection.Execute(sql, new { Id = _id, Name = _name, Url = _url, Description = _description }, transaction);
    }
}
