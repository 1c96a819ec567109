/*
 * Page of payments with paging data. HasMore compares Offset plus the item count with TotalCount,
 * so offset 0 with 50 items and a total of 50 gives false.
 */
using System;
using System.Collections.Generic;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Paddle.Payments.Responses
{
    public sealed class ListPaddlePaymentsResponse
    {
        public IReadOnlyList<PaddlePaymentResponse> Items { get; init; } = Array.Empty<PaddlePaymentResponse>();
        public int TotalCount { get; init; }
        public int Offset { get; init; }
        public int PageSize { get; init; }
        public bool HasMore => Offset + Items.Count < TotalCount;
    }
}
