/*
 * Inserts a given list of HistoricalHintData rows, using an INSERT statement that SqliteSqlBuilder
 * generates for that type, inside the caller's transaction.
 */
using Serilog;
using Dalrotix.Core.Data;
using Dalrotix.Common.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using ILogger = Serilog.ILogger;

namespace Dalrotix.Core.Hints.Commands
{
    /// <inheritdoc />
    public sealed class InsertHistoricalHintDataCommand : DatabaseCommandBase
    {
        private readonly List<HistoricalHintData> _hintStatisticsData;
        private readonly ILogger _logger;

        /// <inheritdoc />
        public InsertHistoricalHintDataCommand(List<HistoricalHintData> hintStatisticsData)
        {
            _hintStatisticsData = hintStatisticsData;
            _logger = Logger.ForContext(GetType());
        }

        /// <inheritdoc />
        public override void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            try
            {
                var insertScript = SqliteSqlBuilder.Insert<HistoricalHintData>();
                // Dapper runs the statement once for each list element and binds that element's
                // properties as parameters, so an empty list executes nothing.
                connection.Execute(insertScript, _hintStatisticsData, transaction);
            }
            catch (Exception e)
            {
                // A failure is logged with the list's count and not rethrown, so the caller sees
                // no exception.
                _logger.Error(e, "An error occurred whilst inserting HistoricalHintData for {HistoricalHintDataCount} records", _hintStatisticsData.Count);
            }
        }
    }
}
