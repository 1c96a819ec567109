/*
 * Holds CloudOrder records, and the list is initialized empty so it is not null by default.
 */
using Dalrotix.Management.Abstractions.Cloud.Order;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.Cloud.Order.Responses;

public sealed class ListCloudOrderResponse
{
    public List<CloudOrder> Orders { get; set; } = [];
}
