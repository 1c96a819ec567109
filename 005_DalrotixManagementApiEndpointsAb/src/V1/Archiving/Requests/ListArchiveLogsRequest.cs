/*
 * Paging and filter parameters for listing archive logs: pages default to 25 entries from offset
 * 0, and the other filters are optional.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Archiving.Requests;

public sealed class ListArchiveLogsRequest
{
    public int Limit { get; set; } = 25;

    public int Offset { get; set; } = 0;

    public string? CloudLicenseUuid { get; set; }

    public int? Status { get; set; }

    public string Type { get; set; }
}
