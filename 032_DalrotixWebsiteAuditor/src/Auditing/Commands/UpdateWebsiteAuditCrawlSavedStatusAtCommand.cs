/*
 * Stamps today's local date into SavedStatusAt on every crawl row where that column is still null,
 * inside the caller's transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;

namespace Dalrotix.WebsiteAuditor.Auditing.Commands;

public class UpdateWebsiteAuditCrawlSavedStatusAtCommand : DatabaseCommandBase
{
    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        const string sql = @"UPDATE WebsiteAuditCrawl SET SavedStatusAt = @SavedStatusAt WHERE SavedStatusAt IS NULL";

        // DateTime.Today has no time part, so every row stamped in one run gets the same midnight
        // value; rows already stamped stay unchanged.
        connection.Execute(sql, new { SavedStatusAt = DateTime.Today }, transaction);
    }
}
