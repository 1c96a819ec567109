/*
 * Wraps a read-only transaction list that starts as an empty array rather than null.
 */
using System.Collections.Generic;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Paddle.Api.Responses
{
    public sealed class PaddleTransactionListResponse
    {
        public IReadOnlyList<PaddleTransactionResponse> Transactions { get; init; } = System.Array.Empty<PaddleTransactionResponse>();
    }
}
