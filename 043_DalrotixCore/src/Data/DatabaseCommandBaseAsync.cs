/*
 * Base for asynchronous database commands that run caller-supplied work inside a transaction on a
 * given connection. Each helper commits when the work succeeds and logs any failure instead of
 * rethrowing it. Subclasses implement ExecuteAsync and call one of the two helpers. The
 * count-returning helper serialises callers behind a static lock and blocks on the work, while the
 * generic helper awaits the work without locking. Both return a default value, 0 or
 * default(TResult), when anything fails.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Dalrotix.Core.Logging;

namespace Dalrotix.Core.Data
{
    public abstract class DatabaseCommandBaseAsync : IDatabaseCommandAsync
    {
        /// <summary>
        /// Static, so one lock is shared by every instance of every subclass rather than per
        /// command.
        /// </summary>
        protected static readonly object Locker = new object();

        public abstract Task ExecuteAsync(IDbConnection connection);

        public ILogger Logger { get; }

        protected DatabaseCommandBaseAsync()
        {
            // Resolved once per construction, so an ILogger must be registered with IoC before any
            // command is created.
            Logger = IoC.Resolve<ILogger>();
        }

        protected Task<int> ExecuteWithTransactionAsync(IDbConnection connection, Func<IDbTransaction, Task<int>> doWork)
        {
            int affected = 0;

            try
            {
                lock (Locker)
                {
                    using (var transaction = connection.BeginTransaction())
                    {
                        try
                        {
                            // Blocked on synchronously because C# does not allow await inside a
                            // lock statement, so the calling thread waits here for the whole work.
                            affected = doWork(transaction).GetAwaiter().GetResult();

                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            // A failure in the work or in Commit is logged and swallowed, and the
                            // transaction is disposed uncommitted. The method then returns 0,
                            // which looks the same as zero rows affected.
                            Logger.Fatal(ex, "An error occurred whilst ExecuteWithTransaction");
                        }
                    }
                }
            }
            catch (TimeoutException ex)
            {
                Logger.Error(ex, GetType().FullName + ".WithConnection() experienced a SQL timeout");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, GetType().FullName + ".WithConnectionAsync() experienced a SQL exception (not a timeout)");
            }

            return Task.FromResult(affected);
        }

        public async Task<TResult> ExecuteQueryWithTransactionAsync<TResult>(IDbConnection connection, Func<IDbTransaction, Task<TResult>> doWork)
        {
            TResult result = default(TResult);

            try
            {
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        // Unlike the other helper, no lock is taken here, so concurrent callers
                        // can each hold their own transaction at once.
                        result = await doWork(transaction);

                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        Logger.Fatal(ex, "An error occurred whilst inserting URL");
                    }
                }
            }
            catch (TimeoutException ex)
            {
                Logger.Error(ex, GetType().FullName + ".WithConnection() experienced a SQL timeout");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, GetType().FullName + ".WithConnectionAsync() experienced a SQL exception (not a timeout)");
            }

            // On any failure this is default(TResult), for example null for a reference type or 0
            // for int.
            return result;
        }
    }
}
