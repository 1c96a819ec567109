/*
 * Page of subscription list items. With the empty default list, offset 0 and total 0, HasMore is
 * false, while offset 0 with 50 items and a total of 120 gives true.
 */
using System;
using System.Collections.Generic;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Paddle.Subscriptions.Responses
{
    public sealed class ListPaddleSubscriptionsResponse
    {
        public IReadOnlyList<PaddleSubscriptionListItemResponse> Items { get; init; } = Array.Empty<PaddleSubscriptionListItemResponse>();
        public int TotalCount { get; init; }
        public int Offset { get; init; }
        public int PageSize { get; init; }
        public bool HasMore => Offset + Items.Count < TotalCount;
    }
}
