/*
 * Rewrites archive states across every WebsiteAuditCrawl row within the caller's transaction.
 * Values -1 and NULL become 0, 2 becomes 1, 5 becomes 3 and 8 becomes 7.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.Archive.Commands
{
    public sealed class ResyncArchiveStatesCommand : DatabaseCommandBase
    {
        public override void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            const string setArchiveStateToNotStarted = "UPDATE WebsiteAuditCrawl SET ArchiveState = 0 WHERE ArchiveState = -1";
            const string setUnstartedStateToNotStarted = "UPDATE WebsiteAuditCrawl SET ArchiveState = 0 WHERE ArchiveState IS NULL";
            const string setArchiveStateToArchived = "UPDATE WebsiteAuditCrawl SET ArchiveState = 1 WHERE ArchiveState = 2";
            const string setBackedUpStateToArchived = "UPDATE WebsiteAuditCrawl SET ArchiveState = 3 WHERE ArchiveState = 5";
            const string setUpdatingStateToArchived = "UPDATE WebsiteAuditCrawl SET ArchiveState = 7 WHERE ArchiveState = 8";

            // No statement reads a value that another writes (sources -1, NULL, 2, 5 and 8;
            // targets 0, 1, 3 and 7), so their order does not change the result. Exceptions are
            // not caught here and reach the caller.
            connection.Execute(setArchiveStateToNotStarted, null, transaction);
            connection.Execute(setUnstartedStateToNotStarted, null, transaction);
            connection.Execute(setArchiveStateToArchived, null, transaction);
            connection.Execute(setBackedUpStateToArchived, null, transaction);
            connection.Execute(setUpdatingStateToArchived, null, transaction);
        }
    }
}
