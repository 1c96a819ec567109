/*
 * Request carrying machine id, subscription license id, user id and a unique id string.
 */
namespace Dalrotix.Core.HttpServer.Models;

public class ReferralRedeemRequest
{
    public string MachineId { get; set; }

    public int SubscriptionLicenseId { get; set; }

    public int UserId { get; set; }

    public string UniqueId { get; set; }
}
