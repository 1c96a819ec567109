/*
 * Declares a check that maps a token string to a claims principal, or null.
 */
using System.Security.Claims;

namespace Dalrotix.Core.HttpServer.Jwt
{
    public interface ITokenValidator
    {
        ClaimsPrincipal? ValidateUser(string token);
    }
}
