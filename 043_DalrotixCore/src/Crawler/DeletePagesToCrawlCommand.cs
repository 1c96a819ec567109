/*
 * Deletes PageToCrawl rows by Id. Dapper runs the DELETE once for each item in the supplied
 * collection and binds that item's Id property to the @Id parameter.
 */
using Dalrotix.Core.Data;
using Dalrotix.Core.Data.Commands;
using System.Collections.Generic;
using System.Data;
using Dapper;

namespace Dalrotix.Core.Crawler
{
    class DeletePagesToCrawlCommand : DatabaseCommandBase
    {
        private readonly IEnumerable<PageToCrawl> _pagesToDelete;

        public DeletePagesToCrawlCommand(IEnumerable<PageToCrawl> pagesToDelete)
        {
            _pagesToDelete = pagesToDelete;
        }

        public override void Execute(IDbConnection connection)
        {
            // The collection is kept as given, so the items are enumerated only here when the
            // statement runs.
            connection.Execute("DELETE FROM PageToCrawl WHERE Id = @Id", _pagesToDelete);
        }

        public override void Validate()
        {

        }
    }
}
