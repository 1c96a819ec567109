/*
 * Describes one subscription: Status is a string, and NextBillDate and ChurnDate are nullable.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.User.Responses;

public sealed class UserSubscriptionItem
{
    public int Id { get; set; }
    public int SubscriptionId { get; set; }
    /// <summary>
    /// Status starts null despite its non-nullable type until it is assigned.
    /// </summary>
    public string Status { get; set; } = null!;
    public int? SubscriptionPlanId { get; set; }
    public DateTime? NextBillDate { get; set; }
    public string? Currency { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime? ChurnDate { get; set; }
    public int? MaxUsers { get; set; }
}
