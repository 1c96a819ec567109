/*
 * Groups audit statuses into sets for checking whether an audit is being deleted or is running.
 */
namespace Dalrotix.Core.WebsiteAuditor;

public static class WebsiteAuditorStatuses
{
    public static readonly WebsiteAuditorStatus[] DeletionStatuses =
    {
        WebsiteAuditorStatus.DeleteRequested,
        WebsiteAuditorStatus.Deleting
    };

    /// <summary>
    /// Counts requested stop, cancel and pause states as running, since the audit is still active
    /// until they take effect.
    /// </summary>
    public static readonly WebsiteAuditorStatus[] RunningStatuses =
    {
        WebsiteAuditorStatus.Creating,
        WebsiteAuditorStatus.Initializing,
        WebsiteAuditorStatus.Starting,
        WebsiteAuditorStatus.ResumeRequested,
        WebsiteAuditorStatus.Resuming,
        WebsiteAuditorStatus.Starting,
        WebsiteAuditorStatus.StopRequested,
        WebsiteAuditorStatus.CancelRequested,
        WebsiteAuditorStatus.Running,
        WebsiteAuditorStatus.PauseRequested
    };
}
