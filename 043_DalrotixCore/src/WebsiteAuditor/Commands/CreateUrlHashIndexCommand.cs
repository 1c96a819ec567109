using System.Data;
using Dapper;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Commands;

/// <summary>
/// Creates the lookup indexes on UrlResource and PageToCrawl. IF NOT EXISTS makes it safe to run on
/// every start.
/// </summary>
public sealed class CreateUrlHashIndexCommand : DatabaseCommandBase
{
    /// <summary>
    /// All four statements share the caller's transaction, so they commit or roll back together.
    /// </summary>
    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        connection.Execute("CREATE INDEX IF NOT EXISTS index_PageToCrawl_CrawlDepth on PageToCrawl (CrawlDepth)", transaction: transaction);
        connection.Execute("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlHash on UrlResource (UrlHash)", transaction: transaction);
        connection.Execute("CREATE INDEX IF NOT EXISTS index_UrlResource_IndexableStatus on UrlResource (IndexableStatus)", transaction: transaction);
        
        // OK, so this index used to be created on the page-to-crawl table by crawl engine, but it doesn't really belong there.
        // Moved here to live alongside other index creation commands.
        connection.Execute("CREATE INDEX IF NOT EXISTS idx_UrlResource_UrlType_UrlSource ON UrlResource (UrlType, UrlSource);", transaction: transaction);
    }
}
