/*
 * Export states with gapped values: 0, 10, 20, then 98 and 99.
 */
namespace Dalrotix.Core.Exporting;

public enum S3ExportStatus
{
    None = 0,
    InProgress = 10,
    Complete = 20,
    Interrupted = 98,
    Error = 99
}
