/*
 * Result of an account login, carrying the user's identity, subscription and license state, the
 * machine the session is tied to and its token.
 */
namespace Dalrotix.License.Abstractions.Account;

public class AccountLoginResponse
{
    public int UserId { get; set; }
    public bool UserAlreadyHadTrial { get; set; }
    public string Email { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public bool Activated { get; set; }
    public string Type { get; set; }
    public int SubscriptionId { get; set; }
    /// <summary>
    /// Defaults to true, so a response that never sets this reads as coming from the owner.
    /// </summary>
    public bool IsOwner { get; set; } = true;

    public string MachineId { get; set; }
    public string Token { get; set; }

    public int ServerId { get; set; }
    public bool OwnershipGranted { get; set; }
    public bool LicenseExpired { get; set; }
}
