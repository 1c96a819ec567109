/*
 * Wraps a single history entry, which adds the creation date and the creator's email to the stored
 * fields.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.StructuredDataHistory.Responses;

public sealed class GetStructuredDataHistoryResponse
{
    /// <summary>
    /// Entry starts null despite its type and must be assigned before use.
    /// </summary>
    public StructuredDataHistoryItem Entry { get; set; } = null!;
}

/// <summary>
/// Init-only setters keep each item unchanged after construction, and its strings default to empty.
/// </summary>
public sealed class StructuredDataHistoryItem
{
    public int Id { get; init; }
    public string SchemaType { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string SchemaData { get; init; } = string.Empty;
    public DateTime CreatedDate { get; init; }
    public bool IsActive { get; init; }
    public int CreatedByUserId { get; init; }
    public string CreatedByUserEmail { get; init; } = string.Empty;
    public string? Description { get; init; }
}
