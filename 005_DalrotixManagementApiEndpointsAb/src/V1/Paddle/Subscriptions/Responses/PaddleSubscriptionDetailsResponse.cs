/*
 * Read-only detail record of one subscription, holding ids, email, status and plan, billing,
 * cancel and update dates, quantity and currency, optional update and cancel URLs, and the linked
 * user's name and email. Most fields are nullable, so absent values stay distinct from zero. Email
 * and Status default to empty strings. The active, cancelled and paused flags are separate values,
 * not derived from Status.
 */
using System;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Paddle.Subscriptions.Responses
{
    public sealed class PaddleSubscriptionDetailsResponse
    {
        public int Id { get; init; }
        public int? SubscriptionId { get; init; }
        public string Email { get; init; } = string.Empty;
        public DateTime? NextBillDate { get; init; }
        public DateTime CreatedDate { get; init; }
        public DateTime? CancelledDate { get; init; }
        public DateTime? UpdateTime { get; init; }
        public int? Quantity { get; init; }
        public int? UserId { get; init; }
        public string? Currency { get; init; }
        public int? SubscriptionPlanId { get; init; }
        public DateTime? LastBilled { get; init; }
        public int? PaddleUserId { get; init; }
        public string? UpdateUrl { get; init; }
        public string? CancelUrl { get; init; }
        public string Status { get; init; } = string.Empty;
        public string? PlanName { get; init; }
        public string? Interval { get; init; }
        public int? LicenseType { get; init; }
        public string? UserFirstName { get; init; }
        public string? UserLastName { get; init; }
        public string? UserEmail { get; init; }
        public bool IsActive { get; init; }
        public bool IsCancelled { get; init; }
        public bool IsPaused { get; init; }
    }
}
