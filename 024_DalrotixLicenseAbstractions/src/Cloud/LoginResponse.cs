/*
 * Cloud login reply with user details, trial and activation flags, the subscription id and the
 * session token for the machine.
 */
namespace Dalrotix.License.Abstractions.Cloud;

public class LoginResponse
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
    /// Defaults to true when not set.
    /// </summary>
    public bool IsOwner { get; set; } = true;

    public string MachineId { get; set; }
    public string Token { get; set; }
}
