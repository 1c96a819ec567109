/*
 * Sets SavedStatusAt to today's date on every WebsiteAuditCrawl row that has none, inside the
 * caller's transaction. Rows already stamped are left unchanged.
 */
using Dapper;
using Dalrotix.Core.Data;
using System;
using System.Data;

namespace Dalrotix.WebsiteAuditor.Auditing.Commands;

public class UpdateWebsiteAuditCrawlSavedStatusAtCommand : DatabaseCommandBase
{
    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        connection.Execute(
            "UPDATE WebsiteAuditCrawl SET SavedStatusAt = @SavedStatusAt WHERE SavedStatusAt IS NULL",
            new { SavedStatusAt = DateTime.Today },
            transaction);
    }
}
