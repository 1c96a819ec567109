/*
 * Sets FoundInUrlList to 1 on UrlResource rows. Dapper runs the UPDATE once for each supplied
 * entity, binding its UrlHash to @UrlHash, within the caller's transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.WebsiteAuditor.UrlList.Commands;

public sealed class UpdateUrlResourcesFoundInUrlListCommand(IEnumerable<UrlHashEntity> urls) : DatabaseCommandBase
{
    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        const string sql = """
            UPDATE UrlResource SET FoundInUrlList = 1 WHERE UrlHash = @UrlHash
            """;

        connection.Execute(sql, urls, transaction);
    }
}
