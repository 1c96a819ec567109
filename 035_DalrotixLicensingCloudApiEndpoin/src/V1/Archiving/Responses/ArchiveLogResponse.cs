/*
 * Returns the identifier and timestamp of a stored archive log entry.
 */
#pragma warning disable IDE0001

namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.V1.Archiving.Responses;

public class ArchiveLogResponse
{
    public int Id { get; set; }
    public DateTime Timestamp { get; set; }
}
