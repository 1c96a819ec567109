/*
 * Bare email-and-password pair with no validation of its own.
 */
namespace Dalrotix.License.Abstractions.Account;

public class LoginRequest
{
    public string Email { get; set; }
    public string Password { get; set; }
}
