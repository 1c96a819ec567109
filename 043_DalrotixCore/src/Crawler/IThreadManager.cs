/*
 * Runs actions as Tasks under a thread limit that can be reset, reports running and paused state,
 * can abort all work, and is disposable.
 */
using System;
using System.Threading.Tasks;

namespace Dalrotix.Core.Crawler
{
    internal interface IThreadManager : IDisposable
    {
        int MaxThreads { get; }

        bool IsPaused { get; }

        void ResetMaxThreads(int maxThreads);

        Task DoWork(Action action);

        bool HasRunningThreads();

        void AbortAll();
    }
}
