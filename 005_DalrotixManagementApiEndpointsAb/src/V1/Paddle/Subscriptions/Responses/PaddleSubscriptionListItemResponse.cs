/*
 * Compact subscription row for lists, carrying fields also found on the detail record: ids, email,
 * plan, dates, quantity, status text, and separate active and cancelled flags. Email and Status
 * default to empty.
 */
using System;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Paddle.Subscriptions.Responses
{
    public sealed class PaddleSubscriptionListItemResponse
    {
        public int Id { get; init; }
        public int? SubscriptionId { get; init; }
        public string Email { get; init; } = string.Empty;
        public string? PlanName { get; init; }
        public DateTime? NextBillDate { get; init; }
        public DateTime? CancelledDate { get; init; }
        public DateTime? UpdateTime { get; init; }
        public int? Quantity { get; init; }
        public string Status { get; init; } = string.Empty;
        public bool IsActive { get; init; }
        public bool IsCancelled { get; init; }
    }
}
