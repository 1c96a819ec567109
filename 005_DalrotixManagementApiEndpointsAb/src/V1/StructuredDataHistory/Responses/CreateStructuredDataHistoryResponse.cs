/*
 * Returns only the numeric Id assigned to the created entry.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.StructuredDataHistory.Responses;

public sealed class CreateStructuredDataHistoryResponse
{
    public int Id { get; set; }
}
