/*
 * Limits how many actions run at once. A SemaphoreSlim with Occurrences slots blocks each caller
 * of DoWork or DoWorkAsync until a slot is free. The action then runs on the calling thread, and
 * its slot is released in finally. Exceptions thrown by the action are swallowed, so callers
 * receive no signal that it failed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrotix.Core.Threading
{
    internal class LimitRateGate : IDisposable
    {
        private readonly SemaphoreSlim _semaphore;
        private bool _isDisposed;

        /// <summary>
        /// Amount of occurrences allowed
        /// </summary>
        public int Occurrences { get; private set; }

        /// <summary>
        /// The Time-Out period
        /// </summary>
        public TimeSpan TimeOut { get; private set; }

        public LimitRateGate(int occurrences, TimeSpan timeOut)
        {
            TimeOut = timeOut;
            Occurrences = occurrences;
            // Initial and maximum counts are both Occurrences, so at most that many actions run
            // concurrently; for example, with 3, a fourth caller waits until one finishes. Zero or
            // a negative value makes the constructor throw ArgumentOutOfRangeException.
            _semaphore = new SemaphoreSlim(Occurrences, Occurrences);
        }

        public void DoWorkAsync(Func<Task> action)
        {
            try
            {
                _semaphore?.Wait();

                // Blocks the calling thread until the returned task completes; a null task is
                // skipped, and a faulted task's AggregateException is swallowed below.
                action.Invoke()?.Wait();
            }
            catch
            {
                // silent
            }
            finally
            {
                _semaphore?.Release();
            }
        }

        public void DoWork(Action action)
        {
            try
            {
                _semaphore?.Wait();

                action.Invoke();
            }
            catch
            {
                // silent
            }
            finally
            {
                _semaphore?.Release();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool isDisposing)
        {
            if (!_isDisposed)
            {
                if (isDisposing)
                {
                    _semaphore?.Dispose();
                    _isDisposed = true;
                }
            }
        }
    }
}
