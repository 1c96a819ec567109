/*
 * Saves one ProcessStatistics object inside the caller's transaction, either updating an existing
 * row or inserting a new one. An Id of zero first triggers a lookup by Name. An Id found that way,
 * or already set, leads to an update from the object's properties. Otherwise the row is inserted
 * and the row id it returns is written back onto the same object, so later saves of that instance
 * become updates.
 */
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.Common.Data;

namespace Dalrotix.Core.Processing
{
    public sealed class InsertOrUpdateProcessStatisticsCommand : DatabaseCommandBase
    {
        private readonly ProcessStatistics _processStatistics;      
        public InsertOrUpdateProcessStatisticsCommand(ProcessStatistics processStatistics)
        {
            _processStatistics = processStatistics;
        }

        public override void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // Zero means the object has no known row, so the Name lookup stops a repeat save from
            // inserting a duplicate: if Name 'X' is already stored as Id 7, the object takes Id 7
            // and the call becomes an update of row 7.
            if (_processStatistics.Id == 0)
            {
                var existingId = connection.Query<long>("SELECT Id FROM ProcessStatistics WHERE Name = @Name LIMIT 1", new { _processStatistics.Name }, transaction).FirstOrDefault();

                // Id was 0, got one from the database. This is to cover the unlikely case if the insert dapper hook was not working previously.
                if (existingId > 0)
                {
                    _processStatistics.Id = existingId;
                }
            }

            if (_processStatistics.Id > 0)
            {
                var updateSql = SqliteSqlBuilder.Update<ProcessStatistics>();
                connection.Execute(updateSql, _processStatistics, transaction);
                return;
            }

            var insertSql = SqliteSqlBuilder.InsertWithRowId<ProcessStatistics>();
            // FirstOrDefault yields 0 when the insert returns no row, which leaves Id at 0.
            _processStatistics.Id = connection.Query<long>(insertSql, _processStatistics, transaction).FirstOrDefault();
        }
    }
}
