/*
 * Submits a new schema version entry; its three required strings start null until set, and
 * CreatedByUserId records who made it.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.StructuredDataHistory.Requests;

public sealed class CreateStructuredDataHistoryRequest
{
    public string SchemaType { get; set; } = null!;
    public string Version { get; set; } = null!;
    public string SchemaData { get; set; } = null!;
    public bool IsActive { get; set; }
    public int CreatedByUserId { get; set; }
    public string? Description { get; set; }
}
