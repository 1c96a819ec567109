/*
 * Returns one workspace setup URL, which starts as an empty string.
 */
using Dalrotix.Management.Abstractions.Cloud.Order;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.Cloud.Order.Responses;

public class WorkspaceSetupUrlResponse
{
    public string WorkspaceSetupUrl { get; set; } = string.Empty;
}
