using Dalrotix.Common.Configuration;

namespace Dalrotix.Core.Google;

/// <summary>
/// Google OAuth endpoints, redirect addresses and scopes the authentication client builds its consent links and
/// token requests from. The desktop callback is this program's own GoogleAuthorization/Code action on its default
/// port; cloud installs are called back on the Dalrotix backend (setting Dalrotix__Backend__GoogleCallBackUrl).
/// </summary>
internal static class GoogleAuthenticationClientConstants
{
    /// <summary>Token endpoint: the code exchange and the refresh both post here.</summary>
    internal static string GoogleOauthTokenUrl => BackendEnvironment.GoogleApi("https://oauth2.googleapis.com/token");

    internal static string RevokeUrl => BackendEnvironment.GoogleApi("https://oauth2.googleapis.com/revoke");

    internal const string CallBackUrl = "http://localhost:10401/GoogleAuthorization/Code";

    internal static string CloudApiCallBackUrl =>
        Environment.GetEnvironmentVariable("Dalrotix__Backend__GoogleCallBackUrl") is { Length: > 0 } value
            ? value
            : BackendEnvironment.DesktopApiBaseUrl + "GoogleAuthorization/Code";

    /// <summary>Always shows the consent screen, so Google hands out a refresh token each time.</summary>
    internal const string OAuthPrompt = "consent";

    internal const string AnalyticsScope = "https://www.googleapis.com/auth/analytics";
    internal const string AnalyticsReadOnlyScope = "https://www.googleapis.com/auth/analytics.readonly";
    internal const string SearchConsoleScope = "https://www.googleapis.com/auth/webmasters.readonly";
    internal const string SheetsScope = "https://www.googleapis.com/auth/spreadsheets";
    internal const string DriveFileScope = "https://www.googleapis.com/auth/drive.file";

    /// <summary>Joined with '+', the consent link's encoding of the space between scopes.</summary>
    internal const string AnalyticsScopes = AnalyticsScope + "+" + AnalyticsReadOnlyScope;
    internal const string SheetsScopes = SheetsScope + "+" + DriveFileScope;
}
