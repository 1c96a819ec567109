/*
 * Lifecycle states of an auditor run, with requested states listed before the states they lead to.
 * Creating is zero, so an unset status reads as Creating, not None, which sits at 19.
 */
namespace Dalrotix.Core.WebsiteAuditor
{
    public enum WebsiteAuditorStatus
    {
        Creating,
        Scheduled,
        Queued,
        Initializing,
        Starting,
        Running,
        PauseRequested,
        Paused,
        ResumeRequested,
        Resuming,
        Finished,
        CancelRequested,
        StopRequested,
        Stopped,
        Cancelled,
        Interrupted,
        Errored,
        DeleteRequested,
        Deleting,
        None,
        ConnectionInterrupted,
    }
}
