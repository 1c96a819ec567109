/*
 * Empties the HintStatisticsData and HistoricalHintData tables, using the caller's connection and
 * transaction.
 */
using Dapper;
using Serilog;
using Dalrotix.Core.Data;
using System;
using System.Data;
using System.Runtime.CompilerServices;

namespace Dalrotix.Core.Hints.Commands
{
    /// <inheritdoc />
    public sealed class DeleteHintStatisticsDataCommand : DatabaseCommandBase
    {
        private readonly ILogger _logger;

        /// <inheritdoc />
        public DeleteHintStatisticsDataCommand()
        {
            _logger = Logger.ForContext(GetType());
        }

        /// <inheritdoc />
        public override void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // Both deletes share the caller's transaction. An exception is logged and not
            // rethrown, so the caller sees no failure, and whether an earlier delete is kept
            // depends on the caller's commit or rollback.
            try
            {
                connection.Execute("DELETE FROM HintStatisticsData", transaction: transaction);
                connection.Execute("DELETE FROM HistoricalHintData", transaction: transaction);
            }
            catch (Exception e)
            {
                _logger.Error(e, "An error occurred whilst deleting HintStatisticsData and HistoricalHintData");
            }
        }
    }
}
