/*
 * Read-only record of one payment, holding order, amount, currency, subscription, status and buyer
 * email, plus optional receipt, method, country, plan and subscription status fields. Its three
 * outcome flags for success, refund and failure are separate values set at initialization, not
 * derived from Status.
 */
using System;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Paddle.Payments.Responses
{
    public sealed class PaddlePaymentResponse
    {
        public int Id { get; init; }
        public DateTime CreatedDate { get; init; }
        public string OrderId { get; init; } = string.Empty;
        public decimal Amount { get; init; }
        public string Currency { get; init; } = string.Empty;
        public int SubscriptionId { get; init; }
        public string Status { get; init; } = string.Empty;
        public string? ReceiptUrl { get; init; }
        public string Email { get; init; } = string.Empty;
        public string? PaymentMethod { get; init; }
        public string? Country { get; init; }
        public string? PlanName { get; init; }
        public string? SubscriptionStatus { get; init; }
        public bool IsSuccessful { get; init; }
        public bool IsRefunded { get; init; }
        public bool IsFailed { get; init; }
    }
}
