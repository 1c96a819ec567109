/*
 * Page of cancelled subscriptions. HasMore is true when Offset plus Items.Count is below
 * TotalCount, so offset 20 with 10 items and a total of 30 gives false.
 */
using System;
using System.Collections.Generic;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Paddle.Subscriptions.Responses
{
    public sealed class ListCancelledSubscriptionsResponse
    {
        public IReadOnlyList<CancelledSubscriptionResponse> Items { get; init; } = Array.Empty<CancelledSubscriptionResponse>();
        public int TotalCount { get; init; }
        public int Offset { get; init; }
        public int PageSize { get; init; }

        public bool HasMore => Offset + Items.Count < TotalCount;
    }
}
