/*
 * Carries the email and password that AccountModule.Login binds from the request.
 */
namespace Dalrotix.Core.Licensing.Models.Request
{
    public class LoginRequest
    {
        public string Email { get; set; }
        public string Password { get; set; }
    }
}
