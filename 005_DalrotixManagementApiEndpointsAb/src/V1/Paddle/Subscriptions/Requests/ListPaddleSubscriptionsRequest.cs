/*
 * Paging and filter parameters for listing subscriptions: 50 per page from offset 0 by default,
 * optional search, plan and status filters, and IncludeCancelled false unless set.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Paddle.Subscriptions.Requests
{
    public sealed class ListPaddleSubscriptionsRequest
    {
        public int PageSize { get; set; } = 50;
        public int Offset { get; set; }
        public string? SearchTerm { get; set; }
        public int? PlanId { get; set; }
        public string? Status { get; set; }
        public bool IncludeCancelled { get; set; }
    }
}
