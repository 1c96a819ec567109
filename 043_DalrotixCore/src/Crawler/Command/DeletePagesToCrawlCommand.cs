/*
 * Deletes a batch of pages to crawl by Id inside the caller's transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.Crawler.Command;

public sealed class DeletePagesToCrawlCommand : DatabaseCommandBase
{
    private readonly IEnumerable<PageToCrawl> _pagesToDelete;

    public DeletePagesToCrawlCommand(IEnumerable<PageToCrawl> pagesToDelete)
    {
        _pagesToDelete = pagesToDelete;
    }

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Dapper runs this statement once per page, binding @Id from that page's Id property.
        connection.Execute(@"DELETE FROM PageToCrawl WHERE Id = @Id", _pagesToDelete, transaction);
    }
}
