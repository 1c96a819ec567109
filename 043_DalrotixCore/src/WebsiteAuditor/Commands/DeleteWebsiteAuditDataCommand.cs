/*
 * Empties ten audit tables by issuing one unfiltered DELETE per table on the caller's connection
 * and transaction, so the clear commits or rolls back together with whatever else that transaction
 * holds. No WHERE clause narrows any statement, so every row in each listed table is removed,
 * whichever audit it belongs to.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Commands
{
    /// <summary>
    ///     Deletes (clears) all data for a given <see cref="WebsiteAudit" />.
    /// </summary>
    public sealed class DeleteWebsiteAuditDataCommand : DatabaseCommandBase
    {
        #region Overridden Methods

        /// <inheritdoc />
        public override void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            connection.Execute("DELETE FROM AlternativeAnnotation", null, transaction);
            connection.Execute("DELETE FROM CanonicalUrl", null, transaction);
            connection.Execute("DELETE FROM HintStatistics", null, transaction);
            connection.Execute("DELETE FROM HreflangAnnotation", null, transaction);
            connection.Execute("DELETE FROM Link", null, transaction);
            connection.Execute("DELETE FROM NearDuplicateContent", null, transaction);
            connection.Execute("DELETE FROM PageToCrawl", null, transaction);
            connection.Execute("DELETE FROM ProcessStatistics", null, transaction);
            connection.Execute("DELETE FROM Resource", null, transaction);
            connection.Execute("DELETE FROM UrlResource", null, transaction);
        }

        #endregion
    }
}
