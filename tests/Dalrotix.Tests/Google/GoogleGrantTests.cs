/*
 * Pins down how GoogleAuthenticationClient turns the scopes Google returns into an authorization
 * type, and which token errors count as a revoked grant.
 */
using Dalrotix.Core.Google;
using Xunit;

namespace Dalrotix.Tests.Google;

public class GoogleGrantTests
{
    /// <summary>
    /// Both analytics scopes together make an analytics grant; the third case shows the read-only
    /// one alone does not.
    /// </summary>
    private const string Analytics = "https://www.googleapis.com/auth/analytics https://www.googleapis.com/auth/analytics.readonly";
    private const string SearchConsole = "https://www.googleapis.com/auth/webmasters.readonly";
    /// <summary>
    /// Identity scopes ride along in several cases to show they change nothing.
    /// </summary>
    private const string Identity = "openid https://www.googleapis.com/auth/userinfo.email";

    /// <summary>
    /// Each case gives the requested type, the granted scope string, the expected type and whether
    /// the grant resolved; the unresolved cases expect the requested type back.
    /// </summary>
    [Theory]
    // What was granted decides, not what was asked for.
    [InlineData(GoogleAuthorizationType.Analytics, Analytics + " " + SearchConsole + " " + Identity, GoogleAuthorizationType.AnalyticsAndSearchConsole, true)]
    [InlineData(GoogleAuthorizationType.AnalyticsAndSearchConsole, SearchConsole + " " + Identity, GoogleAuthorizationType.SearchConsole, true)]
    // One of the two analytics scopes is not an analytics grant.
    [InlineData(GoogleAuthorizationType.Analytics, "https://www.googleapis.com/auth/analytics.readonly " + Identity, GoogleAuthorizationType.Analytics, false)]
    // Sheets needs both the Sheets and the Drive file scope.
    [InlineData(GoogleAuthorizationType.Sheets, "https://www.googleapis.com/auth/spreadsheets " + Identity, GoogleAuthorizationType.Sheets, false)]
    [InlineData(GoogleAuthorizationType.Sheets, "https://www.googleapis.com/auth/spreadsheets https://www.googleapis.com/auth/drive.file", GoogleAuthorizationType.Sheets, true)]
    // No scope returned: the request is trusted.
    [InlineData(GoogleAuthorizationType.SearchConsole, "", GoogleAuthorizationType.SearchConsole, true)]
    public void GrantedScopesDecideWhatTheAccountHolds(GoogleAuthorizationType requested, string grantedScope,
        GoogleAuthorizationType expected, bool resolved)
    {
        Assert.Equal((expected, resolved), GoogleAuthenticationClient.ResolveGrantedAuthorizationType(requested, grantedScope));
    }

    [Fact]
    public void OnlyAnInvalidGrantErrorMeansTheRefreshTokenIsRevoked()
    {
        // The snake-case options map error_description onto Description.
        var revoked = Dalrotix.Json.JsonHelper.Deserialize<GoogleAuthenticationError>(
            """{"error":"invalid_grant","error_description":"Token has been expired or revoked."}""",
            Dalrotix.Json.DefaultJsonSerializerOptions.SnakeCaseJsonSerializerOptions);

        Assert.True(GoogleAuthenticationClient.IsRevokedGrant(revoked!));
        Assert.Equal("Token has been expired or revoked.", revoked.Description);
        // Any other error code, such as invalid_client, is not a revoked grant.
        Assert.False(GoogleAuthenticationClient.IsRevokedGrant(new GoogleAuthenticationError { Error = "invalid_client" }));
        // A null error counts as not revoked.
        Assert.False(GoogleAuthenticationClient.IsRevokedGrant(null!));
    }
}
