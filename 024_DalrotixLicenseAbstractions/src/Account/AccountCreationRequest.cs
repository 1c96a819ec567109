/*
 * Holds the email and name fields sent when creating an account, with a check that all three are
 * filled in.
 */
namespace Dalrotix.License.Abstractions.Account;

public class AccountCreationRequest
{
    public string Email { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }

    /// <summary>
    /// Whitespace-only values pass, because only null or empty strings are rejected.
    /// </summary>
    public bool IsValid()
    {
        if (string.IsNullOrEmpty(Email))
        {
            return false;
        }

        if (string.IsNullOrEmpty(FirstName))
        {
            return false;
        }

        if (string.IsNullOrEmpty(LastName))
        {
            return false;
        }

        return true;
    }
}
