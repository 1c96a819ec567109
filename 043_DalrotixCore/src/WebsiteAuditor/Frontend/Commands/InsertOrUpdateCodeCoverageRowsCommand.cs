using System.Collections.Generic;
using System.Data;
using System.Linq;

using Dapper;

using Dalrotix.Common.Data;
using Dalrotix.Core.Data;
using Dalrotix.Core.Frontend;

namespace Dalrotix.Core.WebsiteAuditor.Frontend.Commands
{
    public abstract class InsertOrUpdateCodeCoverageRowsCommand<T> : DatabaseCommandBase where T : BaseCodeCoverageEntity
    {
        private const int BatchSize = 1000;

        // A row without `OrginalText` must not write it back out as NULL, or the stored copy is erased.
        private static readonly string UpdateSql = SqliteSqlBuilder.Update<T>();
        /// <summary>
        /// Built with OrginalText left out, so an update through it leaves the stored text as it
        /// is.
        /// </summary>
        private static readonly string UpdateWithoutOriginalTextSql = SqliteSqlBuilder.Update<T>(new List<string> { nameof(BaseCodeCoverageEntity.OrginalText) });

        private readonly ICollection<T> _rows;

        // every row this command inserted, with the Id the insert assigned to it
        private readonly List<T> _inserted = new List<T>();

        protected InsertOrUpdateCodeCoverageRowsCommand(ICollection<T> rows)
        {
            _rows = rows;
        }

        public IReadOnlyList<T> Inserted => _inserted;

        public override void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            if (_rows == null || _rows.Count == 0)
            {
                return;
            }

            List<T> updates = null;
            List<T> updatesWithoutOriginalText = null;
            List<T> inserts = null;

            foreach (var row in _rows)
            {
                // New rows are inserted; an update writes `OrginalText` only when the row carries it.
                if (row.Id == 0)
                {
                    (inserts ??= new List<T>()).Add(row);
                }
                else if (row.WriteIncludesOriginalText && row.OrginalText != null)
                {
                    (updates ??= new List<T>()).Add(row);
                }
                else
                {
                    (updatesWithoutOriginalText ??= new List<T>()).Add(row);
                }
            }

            Update(connection, transaction, UpdateWithoutOriginalTextSql, updatesWithoutOriginalText);
            Update(connection, transaction, UpdateSql, updates);

            if (inserts == null)
            {
                return;
            }

            var sql = SqliteSqlBuilder.InsertWithRowId<T>();

            foreach (var insert in inserts)
            {
                // The Id is the rowid the insert returned. It is kept even if the transaction
                // later rolls back, which is why ForgetInsertedIds exists.
                insert.Id = connection.Query<long>(sql, insert, transaction).FirstOrDefault();
                _inserted.Add(insert);
            }
        }

        /// <remarks>
        /// Resets the Ids assigned by this command's inserts, so a retry inserts the rows again
        /// rather than updating rows that were never committed.
        /// </remarks>
        public void ForgetInsertedIds()
        {
            foreach (var row in _inserted)
            {
                row.Id = 0;
            }

            _inserted.Clear();
        }

        private static void Update(IDbConnection connection, IDbTransaction transaction, string sql, List<T> rows)
        {
            if (rows == null)
            {
                return;
            }

            // Sends updates in chunks of 1000 rows.
            foreach (var batch in rows.Chunk(BatchSize))
            {
                connection.Execute(sql, batch, transaction);
            }
        }
    }
}
