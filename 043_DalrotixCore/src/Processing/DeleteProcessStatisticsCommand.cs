/*
 * Deletes every row from the ProcessStatistics table, with the statement enlisted in the caller's
 * transaction.
 */
using Dapper;
using Dalrotix.Core.Data;
using System.Data;

namespace Dalrotix.Core.Processing
{
    public sealed class DeleteProcessStatisticsCommand : DatabaseCommandBase
    {
        public override void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            connection.Execute("DELETE FROM ProcessStatistics", null, transaction);
        }
    }
}
