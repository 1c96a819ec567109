namespace Dalrotix.Api.Abstractions.V1.Projects.Responses;

/// <summary>
/// A single project list item.
/// </summary>
public sealed record ProjectListItemResponse(
    string Id,
    string Name,
    string Url,
    int AuditCount,
    DateTime? LastCrawled)
{
    /// <summary>
    /// Alias for Id (used in some contexts).
    /// </summary>
    public string ProjectId => Id;
}
