/*
 * Runs actions as tasks while capping how many count as running at once. DoWork waits on a
 * manual-reset event that acts as a gate. Each call raises a shared counter under a lock and
 * closes the gate when the counter reaches MaxThreads. Each finished task lowers the counter and
 * reopens the gate once it falls below the limit. AbortAll and Dispose cancel a shared token
 * source, and after either one DoWork throws.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrotix.Core.Crawler
{
    internal class TaskThreadManager : IThreadManager, IDisposable
    {
        /// <summary>
        /// Signalled means callers may start work. It starts open, so the first calls never wait.
        /// </summary>
        protected ManualResetEvent _resetEvent = new ManualResetEvent(initialState: true);
        protected object _locker = new object();
        protected bool _abortAllCalled;
        protected int _numberOfRunningThreads;
        protected bool _isDisplosed;

        private const int DefaultTimeOut = 60 * 1000; // in miliseconds

        public TaskThreadManager(int maxConcurrentTasks) : this(maxConcurrentTasks, null)
        {

        }

        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// When no source is given, a private one is created, so the cancellation in AbortAll
        /// reaches only tasks this instance started.
        /// </summary>
        public TaskThreadManager(int maxConcurrentTasks, CancellationTokenSource cancellationTokenSource)
        {
            if (maxConcurrentTasks < 1)
                throw new ArgumentException("MaxThreads must be from 1 to 100");
            MaxThreads = maxConcurrentTasks;
            _cancellationTokenSource = cancellationTokenSource ?? new CancellationTokenSource();
        }

        public int MaxThreads { get; private set; }

        public void ResetMaxThreads(int maxThreads)
        {
            MaxThreads = maxThreads;
        }

        /// <summary>
        /// WaitOne(0) tests the gate without blocking; an unsignalled gate means the limit has been
        /// reached.
        /// </summary>
        public bool IsPaused => !_resetEvent.WaitOne(0);

        public virtual Task DoWork(Action action)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }
            if (_abortAllCalled)
            {
                throw new InvalidOperationException("Cannot call DoWork() after AbortAll() or Dispose() have been called.");
            }
            if (!_isDisplosed)
            {
                // Blocks until a running task finishes and reopens the gate. With MaxThreads 2,
                // the second call raises the count to 2 and closes the gate, so a third call waits
                // until one of the first two completes and the count drops to 1.
                _resetEvent.WaitOne();
                lock (_locker)
                {
                    _numberOfRunningThreads++;
                    if(!_isDisplosed)
                        if (_numberOfRunningThreads >= MaxThreads)
                        {
                            _resetEvent.Reset();
                        }
                }
                return RunActionOnDedicatedThread(action);
            }
            // After Dispose the gate is skipped and the released event is not touched.
            return RunAction(action);
        }

        public virtual bool HasRunningThreads()
        {
            lock (_locker)
            {
                return _numberOfRunningThreads > 0;
            }
        }

        protected virtual Task RunAction(Action action, bool decrementRunningThreadCountOnCompletion = true)
        {
            // The token is checked before the task starts. If it is already cancelled, the action
            // never runs and its finally block does not lower the counter.
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    action.Invoke();
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {

                }
                finally
                {
                    if (decrementRunningThreadCountOnCompletion)
                    {
                        lock (_locker)
                        {
                            _numberOfRunningThreads--;
                            // Skips Set once Dispose has released the event.
                            if(!_isDisplosed)
                                if (_numberOfRunningThreads < MaxThreads)
                                {
                                    _resetEvent.Set();
                                }
                        }
                    }
                }

            }, _cancellationTokenSource.Token, TaskCreationOptions.PreferFairness, TaskScheduler.Current);
        }

        public void AbortAll()
        {
            try
            {
            _abortAllCalled = true;
            lock (_locker)
            {
                // Zeroes the count instead of waiting, so HasRunningThreads reports false even
                // while started tasks are still finishing.
                _numberOfRunningThreads = 0;
            }
            _cancellationTokenSource.Cancel();
            }
            catch (Exception ex)
            {
            }
        }

        public void Dispose()
        {
            // AbortAll runs first, so later DoWork calls throw before they reach the event being
            // released below.
            AbortAll();
            _resetEvent?.Dispose();
            _isDisplosed = true;
            if (!_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Run Task on a background thread, for non-async awaitable operations.
        /// </summary>
        protected Task RunActionOnDedicatedThread(Action action)
        {
            return RunAction(action);
        }

        private void HandleAggregateExceptions(Task task)
        {
            if (task == null || task.Exception == null)
                return;

            task.Exception.Flatten().InnerExceptions.ToList().ForEach(exception =>
            {
            });
        }
    }
}
