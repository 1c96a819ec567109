using System.Data;
using Dapper;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.Crawler.Command;

/// <summary>
/// Empties the QueuedPageToCrawl backup of the pages handed out to the crawl threads.
/// </summary>
public sealed class DeletePageToCrawlQueueCommand : DatabaseCommandBase
{
    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        connection.Execute("DELETE FROM QueuedPageToCrawl", transaction: transaction);
    }
}
