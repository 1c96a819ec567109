using System.Collections.Generic;
using System.Data;

using Dalrotix.Core.Data;
using Dalrotix.Core.Frontend;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Frontend.Commands
{
    /// <remarks>
    /// Writes the members taken off code-coverage rows, and hands them back to the rows when the
    /// write doesn't commit.
    /// </remarks>
    public sealed class InsertCodeCoverageMembersCommand<T> : DatabaseCommandBase where T : BaseCodeCoverageEntity
    {
        /// <summary>
        /// Members are taken off their rows when the command is built; this list is what gets
        /// returned or confirmed later.
        /// </summary>
        private readonly List<(T Entity, long[] Members)> _taken = new List<(T, long[])>();

        public InsertCodeCoverageMembersCommand(IEnumerable<T> rows)
        {
            foreach (var row in rows)
            {
                if (row == null || !row.HasUnwrittenMembers)
                {
                    continue;
                }

                // Taking clears the row's unwritten members, so they must be handed back if the
                // write fails, or they are lost.
                var members = row.TakeUnwrittenMembers();
                if (members.Length > 0)
                {
                    _taken.Add((row, members));
                }
            }
        }

        /// <summary>
        /// Writes the new members for <paramref name="rows"/> and confirms only once the write
        /// committed, so a failure leaves them owed rather than written.
        /// </summary>
        public static bool Write(IDatabaseSession databaseSession, ICollection<T> rows)
        {
            // Having nothing to write counts as success.
            if (rows == null || rows.Count == 0 || databaseSession == null)
            {
                return true;
            }

            var command = new InsertCodeCoverageMembersCommand<T>(rows);
            if (!command.HasWork)
            {
                return true;
            }

            // Members go back onto the rows only when the commit fails, so a later write can try
            // them again.
            if (!databaseSession.TryExecuteCommand(command).Committed)
            {
                command.ReturnTaken();
                return false;
            }

            // Confirmed only after the commit, never before.
            command.RecordWritten();
            return true;
        }

        public bool HasWork => _taken.Count > 0;

        public override void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            if (_taken.Count == 0)
            {
                return;
            }

            // The table may not exist yet in this database.
            CodeCoverageMembers.EnsureTable(connection, transaction);

            var kind = CodeCoverageMembers.KindOf<T>();

            foreach (var (entity, members) in _taken)
            {
                CodeCoverageMembers.Insert(connection, transaction, kind, entity.UrlHash, members);
            }
        }

        public void RecordWritten()
        {
            foreach (var (entity, _) in _taken)
            {
                entity.MembersWritten();
            }
        }

        /// <remarks>They came off the rows, so they go back onto the rows rather than being dropped.</remarks>
        public void ReturnTaken()
        {
            foreach (var (entity, _) in _taken)
            {
                entity.ReturnUnwrittenMembers();
            }
        }
    }
}
