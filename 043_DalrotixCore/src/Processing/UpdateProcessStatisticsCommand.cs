/*
 * A database command that runs an UPDATE, built by SqliteSqlBuilder for ProcessStatistics, against
 * the stored list within the caller's connection and transaction.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.Common.Data;

namespace Dalrotix.Core.Processing
{
    public sealed class UpdateProcessStatisticsCommand : DatabaseCommandBase
    {
        private readonly List<ProcessStatistics> _processStatistics;

        public UpdateProcessStatisticsCommand(List<ProcessStatistics> processStatistics)
        {
            _processStatistics = processStatistics;
        }

        public override void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            string sql = SqliteSqlBuilder.Update<ProcessStatistics>(null);
            // Dapper runs the statement once for each element of the list. An empty list therefore
            // updates nothing.
            connection.Execute(sql, _processStatistics, transaction);
        }
    }
}
