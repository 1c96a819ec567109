/*
 * Immutable request that names a user, one of their subscription licenses and the machine it
 * applies to, and IsValid checks that all four are set.
 */
namespace Dalrotix.License.Abstractions.Account;

public class LicenseValidationRequest
{
    public int UserId { get; }
    public int SubscriptionLicenseId { get; }
    public string MachineId { get; }
    public string MachineName { get; }

    public LicenseValidationRequest(int userId, int subscriptionLicenseId, string machineId, string machineName)
    {
        UserId = userId;
        SubscriptionLicenseId = subscriptionLicenseId;
        MachineId = machineId;
        MachineName = machineName;
    }

    public bool IsValid()
    {
        // Zero counts as unset for both ids, so a request built with default ints fails, while
        // negative ids pass.
        if (UserId == 0)
        {
            return false;
        }
        if (SubscriptionLicenseId == 0)
        {
            return false;
        }

        if (string.IsNullOrEmpty(MachineName))
        {
            return false;
        }

        if (string.IsNullOrEmpty(MachineId))
        {
            return false;
        }

        return true;
    }
}
