/*
 * Read-only record of one transaction, holding order and checkout ids, a decimal amount with
 * currency, status, subscription id and status, user id and email, and creation time. Its strings
 * default to empty rather than null.
 */
using System;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Paddle.Api.Responses
{
    public sealed class PaddleTransactionResponse
    {
        public int Id { get; init; }
        public string OrderId { get; init; } = string.Empty;
        public string CheckoutId { get; init; } = string.Empty;
        public decimal Amount { get; init; }
        public string Currency { get; init; } = string.Empty;
        public string Status { get; init; } = string.Empty;
        public int SubscriptionId { get; init; }
        public string SubscriptionStatus { get; init; } = string.Empty;
        public int UserId { get; init; }
        public string Email { get; init; } = string.Empty;
        public DateTime CreatedAt { get; init; }
    }
}
