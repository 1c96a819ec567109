/*
 * Read-only snapshot of one cancelled subscription, and its init-only setters fix each value once
 * the object is built.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Paddle.Subscriptions.Responses;

/// <summary>
/// Response model for cancelled Paddle subscriptions.
/// </summary>
public sealed class CancelledSubscriptionResponse
{
    public int Id { get; init; }
    /// <summary>
    /// SubscriptionId, Quantity and the billing dates are nullable, while StartDate and DaysActive
    /// always hold a value.
    /// </summary>
    public int? SubscriptionId { get; init; }
    public string UserEmail { get; init; } = string.Empty;
    /// <summary>
    /// Status is a free-form string here, not an enum.
    /// </summary>
    public string Status { get; init; } = string.Empty;
    public string? PlanName { get; init; }
    public DateTime? CancelledDate { get; init; }
    public DateTime StartDate { get; init; }
    public DateTime? NextBillDate { get; init; }
    public DateTime? LastBilled { get; init; }
    public int? Quantity { get; init; }
    public string? CancellationReason { get; init; }
    public string? Currency { get; init; }
    public int DaysActive { get; init; }
}
