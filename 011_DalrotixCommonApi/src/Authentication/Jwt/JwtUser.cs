/*
 * Holds the input to token generation: the identity fields become standard claims, Claims are
 * copied as they are, and each Roles entry becomes a role claim.
 */
using System.Security.Claims;
using System.Collections.Generic;

namespace Dalrotix.Common.Api.Authentication.Jwt;
public sealed class JwtUser
{
    public string Id { get; set; }
    public string UserName { get; set; }
    public string Email { get; set; }
    public List<Claim> Claims { get; set; }
    public List<string> Roles { get; set; }
}
