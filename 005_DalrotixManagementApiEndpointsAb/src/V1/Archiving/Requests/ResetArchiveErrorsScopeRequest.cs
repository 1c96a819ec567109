/*
 * Request selecting a scope by Level and an optional Name, with an optional Duration kept as a raw
 * string.
 */
using Dalrotix.Management.Abstractions.Cloud.Instance;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Archiving.Requests;

public sealed class ResetArchiveErrorsScopeRequest
{
    public string Level { get; set; } = null!;

    public string? Name { get; set; }

    public string? Duration { get; set; }
}
