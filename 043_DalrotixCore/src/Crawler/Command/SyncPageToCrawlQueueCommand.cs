using System.Data;
using Dapper;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.Crawler.Command;

/// <summary>
/// On resume, puts the pages that were handed out but not finished (the QueuedPageToCrawl
/// backup) back into PageToCrawl, skipping any that are still there, and empties the backup.
/// </summary>
public sealed class SyncPageToCrawlQueueCommand : DatabaseCommandBase
{
    private const string SyncSql =
        "INSERT INTO PageToCrawl " + PageToCrawlQueueColumns.List +
        " SELECT " + PageToCrawlQueueColumns.Names + " FROM QueuedPageToCrawl" +
        " WHERE UriHash NOT IN (SELECT UriHash FROM PageToCrawl);" +
        " DELETE FROM QueuedPageToCrawl;";

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        connection.Execute(SyncSql, transaction: transaction);
    }
}
