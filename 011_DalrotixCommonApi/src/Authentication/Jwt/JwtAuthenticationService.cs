/*
 * Issues signed JWTs for a JwtUser using the issuer, audience and key from JwtConfig.
 * GenerateToken builds the claims through GenerateClaims, sets a five-minute lifetime and signs
 * with HMAC-SHA512 over the ASCII bytes of the key. It then writes the token as its compact
 * string.
 */
using Microsoft.IdentityModel.Tokens;

using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;

namespace Dalrotix.Common.Api.Authentication.Jwt;
public sealed class JwtAuthenticationService(JwtConfig jwtConfig)
{
    private readonly JwtConfig _jwtConfig = jwtConfig;

    public string GenerateToken(JwtUser user)
    {
        var issuer = _jwtConfig.Issuer;
        var audience = _jwtConfig.Audience;
        var key = Encoding.ASCII.GetBytes(_jwtConfig.Key);

        var tokenDescriptor = new SecurityTokenDescriptor
        {
            Subject = GenerateClaims(user),
            Expires = DateTime.UtcNow.AddMinutes(5),
            Issuer = issuer,
            Audience = audience,
            SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(key),
                SecurityAlgorithms.HmacSha512Signature)
        };
        var tokenHandler = new JwtSecurityTokenHandler();
        var token = tokenHandler.CreateToken(tokenDescriptor);
        return tokenHandler.WriteToken(token);
    }

    private static ClaimsIdentity GenerateClaims(JwtUser user)
    {
        // Id, UserName and Email must not be null, because a Claim cannot be built with a null
        // value; UserName fills both sub and name.
        var claimsIdentity = new ClaimsIdentity();
        claimsIdentity.AddClaim(new Claim("Id", user.Id));
        claimsIdentity.AddClaim(new Claim(JwtRegisteredClaimNames.Sub, user.UserName));
        claimsIdentity.AddClaim(new Claim(JwtRegisteredClaimNames.Name, user.UserName));
        claimsIdentity.AddClaim(new Claim(JwtRegisteredClaimNames.Email, user.Email));
        // A new GUID on each call gives every token its own jti.
        claimsIdentity.AddClaim(new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()));

        // Extra claims and roles are optional; null lists are skipped, and each role becomes its
        // own role claim.
        if (user.Claims is not null)
        {
            foreach (var claim in user.Claims)
            {
                claimsIdentity.AddClaim(claim);
            }
        }

        if (user.Roles is not null)
        {
            foreach (var role in user.Roles)
            {
                claimsIdentity.AddClaim(new Claim(ClaimTypes.Role, role));
            }
        }

        return claimsIdentity;
    }
}
