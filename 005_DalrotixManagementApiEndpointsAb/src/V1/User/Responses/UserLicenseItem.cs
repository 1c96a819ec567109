/*
 * Summarizes one license, and only its Id is non-nullable.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.User.Responses;

public sealed class UserLicenseItem
{
    public int Id { get; set; }
    public int? SubscriptionId { get; set; }
    public string? MachineId { get; set; }
    public string? MachineName { get; set; }
    public DateTime? ExpiryDate { get; set; }
    /// <summary>
    /// Status is a nullable int, not an enum, so its codes are not named here.
    /// </summary>
    public int? Status { get; set; }
    public DateTime? ActivatedDate { get; set; }
    public DateTime? RevokedDate { get; set; }
    public string? AssignedEmail { get; set; }
}
