/*
 * Attaches the audit database file as AuditDb on the supplied command's connection. It then clears
 * CrawlStart on every PageToCrawl row whose UriHash is not listed in AuditDb.UrlResource, and
 * returns the result of ExecuteNonQuery.
 */
using Dalrotix.Common.Extensions;
using Microsoft.Data.Sqlite;
using Dalrotix.Common.Utilities;
using Dalrotix.Data.Cqrs.Commands;

namespace Dalrotix.Core.Crawler.PageScheduler.Commands
{
    /// <inheritdoc cref="ISqliteCommand{TResult}" />
    public sealed class SyncPageToCrawlScheduleQueueCommand : ISqliteCommand<int>
    {
        private readonly CommandParams _commandParams;

        /// <inheritdoc />
        public string CommandName => nameof(SyncPageToCrawlScheduleQueueCommand);

        public SyncPageToCrawlScheduleQueueCommand(CommandParams commandParams) =>
            _commandParams = commandParams;

        /// <inheritdoc />
        public int Execute(SqliteCommand command)
        {
            // Checked first because SQLite's ATTACH creates an empty database for a missing path,
            // and the UPDATE would then fail on a missing UrlResource table instead of on the
            // path.
            if (!File.Exists(_commandParams.AuditDatabasePath))
                throw new Exception($"Audit database file does not exist: {_commandParams.AuditDatabasePath}");

            // The builder is rented from a shared pool and returned in finally, even when
            // execution throws.
            var sql = ObjectPools.StringBuilderPool.Get();
            try
            {
                sql.AppendLine("ATTACH DATABASE @AuditDatabasePath AS AuditDb;");
                sql.AppendLine("UPDATE PageToCrawl");
                sql.AppendLine("SET CrawlStart = NULL ");
                sql.AppendLine("WHERE UriHash NOT IN (SELECT UrlHash FROM AuditDb.UrlResource);");

                // The path is bound as a parameter rather than written into the SQL text.
                command.Parameters.AddWithValue("@AuditDatabasePath", _commandParams.AuditDatabasePath);
                command.CommandText = sql.ToString();
                return command.ExecuteNonQuery();
            }
            finally
            {
                ObjectPools.Return(sql);
            }
        }

        public struct CommandParams
        {
            public string AuditDatabasePath { get; set; }
        }
    }
}
