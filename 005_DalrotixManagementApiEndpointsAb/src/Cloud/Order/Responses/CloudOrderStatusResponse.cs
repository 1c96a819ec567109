/*
 * Reports an order's status and workspace URL, and both stay null when unset.
 */
using Dalrotix.Management.Abstractions.Cloud.Order;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.Cloud.Order.Responses;

public class CloudOrderStatusResponse
{
    public OrderStatus? Status      { get; set; }
    public string?      WorkspaceUrl { get; set; }
}
