/*
 * Base class for asynchronous database commands. A subclass implements ExecuteAsync and wraps its
 * work in one of two helpers, which begin a transaction on the given connection, pass it to the
 * supplied delegate, commit, and log any exception instead of rethrowing it. The logger is
 * resolved from the IoC container when the instance is constructed. ExecuteWithTransactionAsync
 * runs under a static lock and always returns 0, while ExecuteQueryWithTransactionAsync takes no
 * lock and hands back the delegate's own task.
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
        /// The field is static in a non-generic base, so every instance of every subclass shares
        /// this one lock, and only one ExecuteWithTransactionAsync transaction is open at a time in
        /// the process.
        /// </summary>
        protected static readonly object Locker = new object();

        public abstract Task ExecuteAsync(IDbConnection connection);

        public ILogger Logger { get; }

        protected DatabaseCommandBaseAsync()
        {
            Logger = IoC.Resolve<ILogger>();
        }

        protected Task<int> ExecuteWithTransactionAsync(IDbConnection connection, Func<IDbTransaction, Task<int>> doWork)
        {
            try
            {
                lock (Locker)
                {
                    using (var transaction = connection.BeginTransaction())
                    {
                        try
                        {
                            // Commit runs as soon as doWork returns its Task, not when that Task
                            // completes. Only the work doWork does synchronously, before its first
                            // await, is certain to fall inside the transaction.
                            doWork(transaction);

                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            // A failure inside the transaction is logged as fatal and swallowed.
                            // The using block then disposes the transaction without committing it.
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

            // The caller always gets a completed Task holding 0, whatever doWork returned and
            // whether or not it failed.
            return Task.FromResult(0);
        }

        public Task<TResult> ExecuteQueryWithTransactionAsync<TResult>(IDbConnection connection, Func<IDbTransaction, Task<TResult>> doWork)
        {
            // This stays null if BeginTransaction or doWork throws synchronously, so the method
            // then returns null rather than a Task.
            Task<TResult> result = null;

            try
            {
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        result = doWork(transaction);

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

            return result;
        }
    }
}
