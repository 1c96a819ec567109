/*
 * Request naming an archiving scope by a required Level string and an optional Name.
 */
using Dalrotix.Management.Abstractions.Cloud.Instance;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Archiving.Requests;

public sealed class KillArchivingScopeRequest
{
    public string Level { get; set; } = null!;

    public string? Name { get; set; }
}
