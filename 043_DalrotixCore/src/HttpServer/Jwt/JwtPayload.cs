using System;

namespace Dalrotix.Core.HttpServer.Jwt;

/// <summary>
/// Claims read from a sign-in token. Expiry is checked to decide whether offline features stay
/// available.
/// </summary>
public class JwtPayload
{
    /// <summary>
    /// Auth uses licensed_user to store the user id.
    /// </summary>

    public int UserId { get; set; }

    /// <summary>
    /// Tells us if we're authorized as an owner.
    /// </summary>

    public bool IsOwner { get; set; }

    /// <summary>
    /// Tells us if we have license in an offline environment.
    /// </summary>

    public bool HasLicense { get; set; }

    /// <summary>
    /// Wrapper if license expires, used to track when to allow access to offline features
    /// </summary>
    public DateTime Expiry { get; set; }
}
