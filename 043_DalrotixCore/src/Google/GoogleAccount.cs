/*
 * Extends the base account with tokens and fills them from Google token responses. The fields are
 * copied, expiry and last-use times are stamped, and then email and picture claims are read from
 * the ID token.
 */
using System.IdentityModel.Tokens.Jwt;

namespace Dalrotix.Core.Google;

public sealed record GoogleAccount : BaseGoogleAccount
{
    public string AccessToken { get; set; }

    public string Code { get; set; }

    /// <summary>
    /// RefeshToken and RefreshToken both read and write this field, so a value set through either
    /// is seen through the other.
    /// </summary>
    private string _refreshToken;

    [Obsolete]
    public string RefeshToken
    {
        get => _refreshToken;
        set => _refreshToken = value;
    }

    public string RefreshToken
    {
        get => _refreshToken;
        set => _refreshToken = value;
    }

    public GoogleAccount()
    {
        Added = default;
        LastUsed = default;
    }

    /// <summary>
    /// Only this overload sets RefreshToken. The cast selects the base overload for the remaining
    /// fields instead of calling this one again.
    /// </summary>
    public void MapTokenResponseProperties(GoogleAuthenticateTokenResponse token, string googleClientId)
    {
        RefreshToken = token.RefreshToken;
        MapTokenResponseProperties((GoogleTokenResponseBase)token, googleClientId);
    }

    public void MapTokenResponseProperties(GoogleTokenResponseBase token, string googleClientId)
    {
        AccessToken = token.AccessToken;
        ExpiresIn = token.ExpiresIn;
        // Uses local time; for example, ExpiresIn 3600 gives an expiry one hour after mapping.
        ExpiryDate = DateTime.Now.AddSeconds(token.ExpiresIn);
        TokenType = token.TokenType;
        IdToken = token.IdToken;
        Scope = token.Scope;
        ClientId = googleClientId;
        LastUsed = DateTime.Now;
        AddIdTokenProperties(token);
    }

    private void AddIdTokenProperties(GoogleTokenResponseBase token)
    {
        // Without an ID token, EmailAddress and ImageUrl keep their previous values.
        if (string.IsNullOrEmpty(token.IdToken))
        {
            return;
        }

        var handler = new JwtSecurityTokenHandler();
        var jsonToken = handler.ReadJwtToken(token.IdToken);

        // Claims are read only when their count is available without enumerating and is above
        // zero. A missing email or picture claim sets that property to null.
        if (jsonToken.Claims is not null && jsonToken.Claims.TryGetNonEnumeratedCount(out var count) && count > 0)
        {
            EmailAddress = jsonToken.Claims.FirstOrDefault(c => string.Equals(c.Type, "email", StringComparison.Ordinal))
                ?.Value;
            ImageUrl = jsonToken.Claims
                .FirstOrDefault(c => string.Equals(c.Type, "picture", StringComparison.Ordinal))?.Value;
        }
    }
}
