/*
 * Drops the index_UrlResource_UrlHash index inside the caller's transaction. Without IF EXISTS,
 * the statement fails when the index is absent.
 */
using Dapper;
using Dalrotix.Core.Data;
using System.Data;

namespace Dalrotix.Core.WebsiteAuditor.Sitemaps.Commands;

public sealed class DeleteSitemapIndexesCommand : DatabaseCommandBase
{
    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        connection.Execute(@"DROP INDEX index_UrlResource_UrlHash", transaction: transaction);
    }
}
