/*
 * Reads the indexes recorded in sqlite_master, leaving out those on the MigSharp,
 * QueuedPageToCrawl and PageToCrawl tables, and drops them one by one within the given
 * transaction.
 */
using Dapper;
using Dalrotix.Core.Data;
using System.Data;

namespace Dalrotix.Core.WebsiteAuditor.Commands
{
    /// <summary>
    ///     Drops the auditor indexes of the database, ignoring any index that cannot be dropped.
    /// </summary>
    public sealed class DropAuditorIndexesCommand : DatabaseCommandBase
    {
        #region Overridden Methods

        /// <inheritdoc />
        public override void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var indexes = connection.Query(
                "select name as 'Name' FROM sqlite_master WHERE type = 'index' and tbl_name NOT IN ('MigSharp', 'QueuedPageToCrawl', 'PageToCrawl')",
                null, transaction, true, null, null);
            foreach (var index in indexes)
            {
                try
                {
                    // The query result is buffered, so dropping indexes here does not disturb the
                    // loop, and a failed drop only moves on to the next index.
                    connection.Execute($"DROP INDEX {index.Name}", null, transaction);
                }
                catch (System.Exception)
                {
                }
            }
        }

        #endregion
    }
}
