/*
 * Defines the Google account fields shared by stored accounts: identity, usage counters, the
 * authorization type, and metadata from the last token response.
 */
namespace Dalrotix.Core.Google;

/// <summary>
/// Basic model to hold info we need for logging which account errors etc
/// </summary>
public record BaseGoogleAccount
{
    public int Id { get; set; }

    public string ClientId { get; set; }

    public string EmailAddress { get; set; }

    public string ImageUrl { get; set; }

    public string Error { get; set; }

    public DateTime Added { get; set; }

    public DateTime LastUsed { get; set; }

    public GoogleAuthorizationType Sheets { get; set; }

    public int FailedCount { get; set; }

    public bool UsedCloudCreds { get; set; }

    public int ExpiresIn { get; set; }

    public string TokenType { get; set; }

    public string Scope { get; set; }

    public DateTime? ExpiryDate { get; set; }

    public string IdToken { get; set; }

    public bool IsAuthenticated { get; set; }

    public string AuthenticationError { get; set; }

    /// <summary>
    /// Builds a new BaseGoogleAccount that copies every property except IdToken. Called on a
    /// GoogleAccount, it returns a plain base record, so AccessToken, Code and RefreshToken are not
    /// carried over.
    /// </summary>
    public BaseGoogleAccount ToLogSummary() =>
        new()
        {
            Id = Id,
            ClientId = ClientId,
            EmailAddress = EmailAddress,
            ImageUrl = ImageUrl,
            Error = Error,
            Added = Added,
            LastUsed = LastUsed,
            Sheets = Sheets,
            FailedCount = FailedCount,
            UsedCloudCreds = UsedCloudCreds,
            ExpiresIn = ExpiresIn,
            TokenType = TokenType,
            Scope = Scope,
            ExpiryDate = ExpiryDate,
            IsAuthenticated = IsAuthenticated,
            AuthenticationError = AuthenticationError,
        };
}
