/*
 * Mirrors the create request without CreatedByUserId, so an update carries no creator ID.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.StructuredDataHistory.Requests;

public sealed class UpdateStructuredDataHistoryRequest
{
    public string SchemaType { get; set; } = null!;
    public string Version { get; set; } = null!;
    public string SchemaData { get; set; } = null!;
    public bool IsActive { get; set; }
    public string? Description { get; set; }
}
