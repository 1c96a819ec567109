/*
 * Contract exposing the URL counts and run state of a scheduler. Only TotalUrls is settable, and
 * Finished and Cancel change the state.
 */
namespace Dalrotix.Core.Processing
{
    public interface IProcessScheduler
    {
        int TotalUrls { get; set; }
        int UrlsRemaining { get; }
        int TotalUrlsCrawled { get; }
        bool IsRunning { get; }
        bool IsCancelled { get; }
        bool IsFinished { get;  }

        void Finished();
        void Cancel();
    }
}
