/*
 * The same user id and optional machine id pair as the single-license request.
 */
namespace Dalrotix.License.Abstractions.Licenses;

public sealed record SubscriptionLicensesRequest
{
    public int UserId { get; set; }

    public string? MachineId { get; set; }
}
