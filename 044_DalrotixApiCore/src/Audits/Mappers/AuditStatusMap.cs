using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Api.Core.Audits.Mappers;

/// <summary>
/// Bidirectional mapping between internal WebsiteAuditorStatus enum values
/// and the snake_case API vocabulary.
/// Single source of truth — do not redefine this mapping anywhere else.
/// </summary>
public static class AuditStatusMap
{
    /// <summary>
    /// The complete set of valid API status strings.
    /// Every value WebsiteAuditorStatus can produce via ToApi() must appear here.
    /// </summary>
    public static readonly IReadOnlySet<string> AllowedValues = new HashSet<string>(StringComparer.Ordinal)
    {
        "creating",
        "scheduled",
        "queued",
        "initializing",
        "starting",
        "running",
        "pause_requested",
        "paused",
        "resume_requested",
        "resuming",
        "finished",
        "cancel_requested",
        "stop_requested",
        "stopped",
        "cancelled",
        "interrupted",
        "errored",
        "delete_requested",
        "deleting",
        "none",
        "connection_interrupted"
    };

    /// <summary>
    /// Maps an internal WebsiteAuditorStatus to its snake_case API string.
    /// </summary>
    public static string ToApi(WebsiteAuditorStatus status) => status switch
    {
        WebsiteAuditorStatus.Creating => "creating",
        WebsiteAuditorStatus.Scheduled => "scheduled",
        WebsiteAuditorStatus.Queued => "queued",
        WebsiteAuditorStatus.Initializing => "initializing",
        WebsiteAuditorStatus.Starting => "starting",
        WebsiteAuditorStatus.Running => "running",
        WebsiteAuditorStatus.PauseRequested => "pause_requested",
        WebsiteAuditorStatus.Paused => "paused",
        WebsiteAuditorStatus.ResumeRequested => "resume_requested",
        WebsiteAuditorStatus.Resuming => "resuming",
        WebsiteAuditorStatus.Finished => "finished",
        WebsiteAuditorStatus.CancelRequested => "cancel_requested",
        WebsiteAuditorStatus.StopRequested => "stop_requested",
        WebsiteAuditorStatus.Stopped => "stopped",
        WebsiteAuditorStatus.Cancelled => "cancelled",
        WebsiteAuditorStatus.Interrupted => "interrupted",
        WebsiteAuditorStatus.Errored => "errored",
        WebsiteAuditorStatus.DeleteRequested => "delete_requested",
        WebsiteAuditorStatus.Deleting => "deleting",
        WebsiteAuditorStatus.None => "none",
        WebsiteAuditorStatus.ConnectionInterrupted => "connection_interrupted",
        _ => "none"
    };

    /// <summary>
    /// Parses an API status string into its internal WebsiteAuditorStatus.
    /// Returns null if the value is not a recognized API status string.
    /// </summary>
    public static WebsiteAuditorStatus? FromApi(string value) => value switch
    {
        "creating" => WebsiteAuditorStatus.Creating,
        "scheduled" => WebsiteAuditorStatus.Scheduled,
        "queued" => WebsiteAuditorStatus.Queued,
        "initializing" => WebsiteAuditorStatus.Initializing,
        "starting" => WebsiteAuditorStatus.Starting,
        "running" => WebsiteAuditorStatus.Running,
        "pause_requested" => WebsiteAuditorStatus.PauseRequested,
        "paused" => WebsiteAuditorStatus.Paused,
        "resume_requested" => WebsiteAuditorStatus.ResumeRequested,
        "resuming" => WebsiteAuditorStatus.Resuming,
        "finished" => WebsiteAuditorStatus.Finished,
        "cancel_requested" => WebsiteAuditorStatus.CancelRequested,
        "stop_requested" => WebsiteAuditorStatus.StopRequested,
        "stopped" => WebsiteAuditorStatus.Stopped,
        "cancelled" => WebsiteAuditorStatus.Cancelled,
        "interrupted" => WebsiteAuditorStatus.Interrupted,
        "errored" => WebsiteAuditorStatus.Errored,
        "delete_requested" => WebsiteAuditorStatus.DeleteRequested,
        "deleting" => WebsiteAuditorStatus.Deleting,
        "none" => WebsiteAuditorStatus.None,
        "connection_interrupted" => WebsiteAuditorStatus.ConnectionInterrupted,
        _ => null
    };
}
