/*
 * Login payload that pairs the user's credentials with the identity of the machine logging in,
 * plus a completeness check.
 */
namespace Dalrotix.License.Abstractions.Account;

public class AccountLoginRequest
{
    public string Email { get; set; }
    public string Password { get; set; }
    public string MachineId { get; set; }
    public string MachineName { get; set; }

    /// <summary>
    /// Returns true only when all four strings are non-null and non-empty, and it stops at the
    /// first one that is missing.
    /// </summary>
    public bool IsValid()
    {
        if (string.IsNullOrEmpty(Email))
        {
            return false;
        }

        if (string.IsNullOrEmpty(Password))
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
