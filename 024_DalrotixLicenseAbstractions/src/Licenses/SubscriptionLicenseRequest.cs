/*
 * Pairs a user id with an optional machine id in one request.
 */
namespace Dalrotix.License.Abstractions.Licenses;

public sealed record SubscriptionLicenseRequest
{
    public int UserId { get; set; }

    public string? MachineId { get; set; }
}
