namespace Dalrotix.Core.Google;

/// <summary>
/// The fields Google's token endpoint returns for both the code exchange and a refresh (read with
/// snake-case names: access_token, expires_in, token_type, id_token, scope).
/// </summary>
public class GoogleTokenResponseBase
{
    public string AccessToken { get; set; }

    public int ExpiresIn { get; set; }

    public string TokenType { get; set; }

    public string IdToken { get; set; }

    public string Scope { get; set; }
}

/// <summary>
/// The code exchange's reply, which alone carries the refresh token.
/// </summary>
public sealed class GoogleAuthenticateTokenResponse : GoogleTokenResponseBase
{
    public string RefreshToken { get; set; }
}
