/*
 * Saves a WebsiteAudit row through SQL that SqliteSqlBuilder builds from the type, with Dapper
 * binding values from the audit object's properties.
 */
using System.Data;
using Dapper;
using Dalrotix.Common.Data;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Commands;

public sealed class UpdateWebsiteAuditWithIdCommand(WebsiteAudit websiteAudit) : DatabaseCommandBase
{
    private readonly WebsiteAudit _websiteAudit = websiteAudit;

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var sql = SqliteSqlBuilder.UpdateWithId<WebsiteAudit>();
        connection.Execute(sql, _websiteAudit, transaction);
    }

    /// <summary>
    /// Copies Settings and PreAuditResults into their serialized fields when present. Execute does
    /// not call this, and a null source keeps the existing serialized value.
    /// </summary>
    internal static void Serialize(WebsiteAudit websiteAudit)
    {
        if (websiteAudit.Settings != null!)
        {
            websiteAudit.SerializedSettings = websiteAudit.Settings.Serialize();
        }
        if (websiteAudit.PreAuditResults != null)
        {
            websiteAudit.SerializedPreAuditResults = websiteAudit.PreAuditResults.Serialize();
        }

    }
}
