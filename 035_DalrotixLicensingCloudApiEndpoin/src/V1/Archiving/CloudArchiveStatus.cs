/*
 * Names the outcome of an archive step, including a state for work still running.
 */
namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.V1.Archiving;

public enum CloudArchiveStatus
{
    InProgress = 0,
    Success = 1,
    Failed = 2,
    SourceCorrupt = 3,
    SuccessWithWarnings = 4,
}
