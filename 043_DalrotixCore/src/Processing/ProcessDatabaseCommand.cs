using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using ILogger = Serilog.ILogger;

namespace Dalrotix.Core.WebsiteAuditor.Processes
{
    public abstract class ProcessDatabaseCommand : IDatabaseProcessCommand
    {
        /// <summary>
        /// Progress callback that receives the message, percentage, processed count and total, in
        /// that order; it may be null, and SendMessage then reports nothing.
        /// </summary>
        private readonly Action<string, int, int, int> _message;
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Written as a negative cache_size, which SQLite reads as KiB rather than pages, so 16384
        /// gives a 16 MiB page cache during index builds.
        /// </summary>
        internal const int IndexBuildCacheKib = 16384;
        internal const int IndexBuildThreads = 2;

        public abstract void Execute(IDatabaseSession databaseSession);

        protected CancellationToken CancellationToken => _cancellationToken;

        public ILogger Logger { get; }
        
        protected ProcessDatabaseCommand(Action<string, int, int, int> message, CancellationToken cancellationToken)
        {
            // GetType() returns the concrete derived command, so log entries carry that subclass
            // as their source context rather than this base class.
            Logger = Core.Logging.LoggerInstance.LokiLogger.ForContext(GetType());
            _message = message;
            _cancellationToken = cancellationToken;
        }
        
        public static void Execute(IDatabaseSession databaseSession, string sql, object param = null)
        {
            // NoCache keeps these statements out of Dapper's query cache, and a null timeout
            // leaves the provider's default in place.
            databaseSession.Execute((connection, transaction) =>
                    connection.Execute(new CommandDefinition(sql, param, transaction, commandType: CommandType.Text, commandTimeout: null, flags: CommandFlags.NoCache))
            );
        }

        /// <summary>
        /// Runs a statement (typically an index build) with a temporarily larger cache and two threads,
        /// with temporary storage spilled to file. The previous cache size and thread count are restored
        /// in the finally block.
        /// </summary>
        public static void ExecuteIndex(IDatabaseSession databaseSession, string sql, object param = null)
        {
            databaseSession.Execute((connection, transaction) =>
            {
                // Both values are read before anything is changed so the finally block can put
                // them back, even when the statement fails.
                var previousCacheSize = connection.ExecuteScalar<long>(
                    "PRAGMA cache_size;", transaction: transaction);
                var previousThreadCount = connection.ExecuteScalar<long>(
                    "PRAGMA threads;", transaction: transaction);
                
                connection.Execute(
                    $"PRAGMA temp_store=FILE; PRAGMA cache_size=-{IndexBuildCacheKib}; PRAGMA threads={IndexBuildThreads};",
                    transaction: transaction);
                
                try
                {
                    // The timeout is in seconds, so a single statement may run for up to two
                    // hours.
                    connection.Execute(
                        new CommandDefinition(
                            sql, param, transaction, commandTimeout: 7200,
                            commandType: CommandType.Text, flags: CommandFlags.NoCache));
                }
                finally
                {
                    connection.Execute(
                        $"PRAGMA cache_size={previousCacheSize}; PRAGMA threads={previousThreadCount};",
                        transaction: transaction);
                }
            });
        }

        public static void AnalyzeDatabase(IDatabaseSession databaseSession)
        {
            // analysis_limit only affects ANALYZE statements that come after it, so it has to be
            // issued first.
            ExecuteIndex(databaseSession, "PRAGMA analysis_limit=1000;");
            ExecuteIndex(databaseSession, "ANALYZE;");
        }
        
        public static T ExecuteScalar<T>(IDatabaseSession databaseSession, string sql, object param = null)
        {
            return databaseSession.ExecuteScalar<T>(sql, param);
        }

        public static void Query(IDatabaseSession databaseSession,
            Action<IDbConnection, IDbTransaction> doWork
        )
        {
            databaseSession.Query(doWork);
        }
        
        public static void Execute(IDatabaseSession databaseSession,
            Action<IDbConnection, IDbTransaction> doWork
        )
        {
            databaseSession.Execute(doWork);
        }
        
        public static IEnumerable<T> Query<T>(IDatabaseSession databaseSession, string sql, object param = null)
        {
            // Dapper buffers by default, so every row is loaded into a list inside the session
            // callback before this returns.
            return databaseSession.Query<IEnumerable<T>>((connection, transaction) =>
            {
                return connection.Query<T>(sql, param, transaction);
            });
        }
        
        public static IEnumerable<T> QueryStream<T>(IDatabaseSession databaseSession, string sql, object param = null)
        {
            return databaseSession.Query<IEnumerable<T>>((connection, transaction) =>
            {
                // buffered: false hands back a lazy sequence, and rows are read from the data
                // reader only as the caller enumerates it.
                return connection.Query<T>(sql, param, transaction, buffered: false);
            });
        }
        
        /// <summary>
        /// Send a message
        /// </summary>
        protected void SendMessage(string message, int processed, int total)
        {
            var percentage = 0;

            // Zero or negative counts leave the percentage at 0, which also avoids dividing by
            // zero.
            if (processed > 0 && total > 0)
            {
                // The decimal division keeps the fraction before truncating, so 37 of 200 gives
                // 0.185 * 100 = 18.5, which becomes 18.
                percentage = (int)((decimal)processed / total * 100);
            }

            _message?.Invoke(message, percentage, processed, total);
        }

        protected void ThrowIfCancellationRequested()
        {
            // The early return keeps the normal, uncancelled path to a single flag check.
            if (!_cancellationToken.IsCancellationRequested)
            {
                return;
            }

            _cancellationToken.ThrowIfCancellationRequested();
        }
    }
}
