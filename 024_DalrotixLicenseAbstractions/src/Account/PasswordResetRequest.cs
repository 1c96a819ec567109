/*
 * Carries only the email of the account whose password should be reset.
 */
namespace Dalrotix.License.Abstractions.Account;

public class PasswordResetRequest
{
    public string Email { get; set; }
}
