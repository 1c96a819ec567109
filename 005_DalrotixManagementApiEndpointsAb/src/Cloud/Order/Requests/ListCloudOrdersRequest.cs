/*
 * Pages through cloud orders, optionally narrowed to one OrderStatus, and Page and PageSize are
 * zero unless set.
 */
using Dalrotix.Management.Abstractions.Cloud.Order;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.Cloud.Order.Requests;

public sealed class ListCloudOrdersRequest
{
    public OrderStatus? OrderStatus { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}
