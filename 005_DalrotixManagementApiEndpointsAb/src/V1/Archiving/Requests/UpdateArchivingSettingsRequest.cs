/*
 * Request carrying new archiving settings as one optional string, null when omitted.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Archiving.Requests;

public sealed class UpdateArchivingSettingsRequest
{
    public string? Settings { get; set; }
}
