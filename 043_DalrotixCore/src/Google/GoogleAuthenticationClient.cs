/*
 * Runs the Google OAuth 2.0 authorization-code flow for two OAuth clients: one for the analytics
 * and search console types and one for Sheets. It builds the consent URL with the requested type
 * embedded in the state. It exchanges the returned code for tokens, refreshes or revokes stored
 * tokens, and maps state strings and granted scope strings back to an authorization type. The
 * consent URL and the code exchange pick the redirect URL by the same credentials-type and
 * environment rules, and the exchange only works when both send the same value. Each network
 * method blocks its caller on a thread-pool task bound by one 60-second token. All of them share
 * one lazily built HttpClient with Polly retries and an optional proxy.
 */
using Dalrotix.Common.Configuration;
using Dalrotix.Configuration;
using Dalrotix.Core.Logging;
using Dalrotix.Json;
using Dalrotix.Proxy;
using Polly;
using Polly.Retry;
using Polly.Extensions.Http;
using Microsoft.Extensions.Http;
using System.Net;
using System.Net.Security;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;

namespace Dalrotix.Core.Google;

/// <summary>
/// Manages Google Account authentication.
/// </summary>
public sealed class GoogleAuthenticationClient
{
    /// <summary>
    /// Each of RefreshAccessToken, Revoke and GetAccessAndRefreshToken starts its own timer from
    /// this value. The token covers the POST, any Polly retries, reading the body and the blocking
    /// Wait.
    /// </summary>
    private const int DefaultCancellationTimeout = 60 * 1000; // Default cancellation timeout is 60 seconds

    /// <summary>
    /// Serilog logger scoped to this type. RefreshAccessToken adds token-state properties to it for
    /// each call.
    /// </summary>
    private readonly Serilog.ILogger _logger;

    /// <summary>
    /// Used for every authorization type except Sheets, both in the consent URL and in the code
    /// exchange.
    /// </summary>
    private readonly GoogleCredentials _gaCredentials;

    /// <summary>
    /// Used only for GoogleAuthorizationType.Sheets. The consent URL and the code exchange must use
    /// the same client ID, or Google rejects the code.
    /// </summary>
    private readonly GoogleCredentials _gSheetsCredentials;
    
    /// <summary>
    /// Read for EnvironmentType and DomainName when choosing the redirect URL and the state prefix
    /// in the Cloud case.
    /// </summary>
    private readonly DalrotixConfig _dalrotixConfig;

    /// <summary>
    /// Written to an account before each token exchange, so any path that leaves without success
    /// still carries this message.
    /// </summary>
    private const string DefaultGoogleAccountAuthenticationErrorMessage = "The Google account could not be authenticated. Please reauthorize and try again.";

    /// <summary>
    /// Splits the state into its prefix and the authorization-type name.
    /// StateToGoogleAuthorizationType splits at the last occurrence, so a prefix that contains this
    /// character still parses.
    /// </summary>
    internal const char StateSeparator = '|';

    /// <summary>
    /// Serilog message templates: the placeholders are filled in order from the arguments passed
    /// with the template.
    /// </summary>
    internal const string RevokeErrorTemplate = "Google Account Token Revoke Error: ({ErrorCode}) {Description} for {GoogleClientId}";

    internal const string RevokeEmptyBodyTemplate = "Google Account Token Revoke Error: Unsuccessful with empty response body for {GoogleClientId}";

    /// <summary>
    /// Used with a logger that already carries GoogleClientId as a context property, so the
    /// template itself has no client ID slot.
    /// </summary>
    internal const string RefreshErrorTemplate = "Refresh Google Access Token Error: ({ErrorCode}) {Description}";

    /// <summary>
    /// Logged at warning level for invalid_grant and at error level otherwise.
    /// </summary>
    internal const string AuthorizationCodeErrorTemplate = "Google Access and Refresh Token Error: {ErrorCode} - {Description} for {GoogleClientId}";

    /// <summary>
    /// Whether the Google error indicates a revoked or expired grant.
    /// </summary>
    /// <param name="error"></param>
    /// <returns></returns>
    internal static bool IsRevokedGrant(GoogleAuthenticationError error)
        => string.Equals(error?.Error, "invalid_grant", StringComparison.Ordinal);

    /// <summary>
    /// Creates a new instance of <see cref="GoogleAuthenticationClient"/>
    /// </summary>
    /// <param name="gaCredentials"></param>
    /// <param name="gSheetsCredentials"></param>
    public GoogleAuthenticationClient(
        GoogleCredentials gaCredentials,
        GoogleCredentials gSheetsCredentials)
    {
        // Only null is rejected here. An empty ClientId or ClientSecret passes and only fails
        // later, at Google.
        ArgumentNullException.ThrowIfNull(gaCredentials);
        ArgumentNullException.ThrowIfNull(gaCredentials.ClientId);
        ArgumentNullException.ThrowIfNull(gaCredentials.ClientSecret);
        ArgumentNullException.ThrowIfNull(gSheetsCredentials);
        ArgumentNullException.ThrowIfNull(gSheetsCredentials.ClientId);
        ArgumentNullException.ThrowIfNull(gSheetsCredentials.ClientSecret);
        
        // Logger comes from a static instance, so construction has no logging dependency to
        // inject.
        _logger = Dalrotix.Core.Logging.LoggerInstance.LokiLogger.ForContext(this.GetType());
        _gaCredentials = gaCredentials;
        _gSheetsCredentials = gSheetsCredentials;
        // Reference captured once; EnvironmentType and DomainName are read from it at each call.
        _dalrotixConfig = StaticServiceProvider.Common.DalrotixConfig;
    }

    /// <summary>
    /// Gets the redirect URL for the Google OAuth flow.
    /// </summary>
    /// <returns></returns>
    private string GetRedirectUrl()
    {
        // Must choose the same redirect URL as GenerateOauthConsentUrl for the same credentials
        // type and environment. Google requires the redirect_uri in the token request to match the
        // one used at consent.
        switch (GoogleCredentialsClient.CredentialsType())
        {
            case GoogleCredentialsType.Cloud:

                // Cloud in Development posts back to the cloud API callback. Any other environment
                // uses the ordinary callback.
                var envCloudApi = _dalrotixConfig.EnvironmentType == EnvironmentType.Development;
                
                if (envCloudApi)
                {
                    return GoogleAuthenticationClientConstants.CloudApiCallBackUrl;    
                }
                
                _logger.Information("Environment: {Environment}", _dalrotixConfig.EnvironmentType);
                
                return GoogleAuthenticationClientConstants.CallBackUrl;
            // CloudDesktop always uses the cloud API callback, whatever the environment.
            case GoogleCredentialsType.CloudDesktop:
                return GoogleAuthenticationClientConstants.CloudApiCallBackUrl;
            case GoogleCredentialsType.Desktop:
            default:
                return GoogleAuthenticationClientConstants.CallBackUrl;
        }
    }

    /// <summary>
    /// Generates the Google OAuth Consent URL.
    /// </summary>
    /// <param name="authorizationType"></param>
    /// <returns></returns>
    private string GenerateOauthConsentUrl(GoogleAuthorizationType authorizationType)
    {
        // Both are assigned on every branch of the switch below, which lets the compiler prove
        // they are set before use.
        string state;
        string redirectUrl;

        // The credentials type decides how the state prefix is formed, and so where the callback
        // routes the answer.
        var credentialsType = GoogleCredentialsClient.CredentialsType();

        switch (credentialsType)
        {
            case GoogleCredentialsType.Cloud:
                var env = _dalrotixConfig.EnvironmentType == EnvironmentType.Development;

                if (env)
                {
                    // The scheme is https only when DomainName contains the suffix in the check;
                    // otherwise it is http. DomainName must be a bare host, optionally with a
                    // port, or the Uri constructor throws.
                    var uri = new Uri(
                        (_dalrotixConfig.DomainName.Contains(".dalrotix.com") ? "https" : "http") + "://" +
                        _dalrotixConfig.DomainName);

                    state = $"{uri.Scheme}://{uri.Host}:{uri.Port}";
                    redirectUrl = GoogleAuthenticationClientConstants.CloudApiCallBackUrl;
                }
                else
                {
                    _logger.Information("Environment: {Environment}", _dalrotixConfig.EnvironmentType);
                    
                    // Outside Development, Cloud uses this fixed local origin as the state prefix,
                    // together with the ordinary callback.
                    state = "http://localhost:10401/";
                    redirectUrl = GoogleAuthenticationClientConstants.CallBackUrl;
                }

                _logger.Information("Cloud GenerateOauthConsentUrl Domain: {Domain}", _dalrotixConfig.DomainName);
                break;
            case GoogleCredentialsType.CloudDesktop:
                var settings = StaticServiceProvider.Common.SettingsHelper.Settings;
                // Prefix is host and port from the local settings, without a separator in front of
                // the port value beyond the colon.
                state = $"{settings.ServerHost}:{settings.ServerPort}";
                _logger.Information("CloudDesktop GenerateOauthConsentUrl State: {State}", state);
                redirectUrl = GoogleAuthenticationClientConstants.CloudApiCallBackUrl;
                break;
            default:
                // Desktop uses a random GUID as the state prefix, so the callback can tell the
                // answer to its own link from any other.
                state = Guid.NewGuid().ToString();
                _logger.Information("Desktop GenerateOauthConsentUrl State: {State}", state);
                redirectUrl = GoogleAuthenticationClientConstants.CallBackUrl;
                break;
        }

        // Embed the requested authorization type so the callback can recover it.
        state = $"{state}{StateSeparator}{authorizationType}";

        // Stays null for any authorization type not handled below, such as Unknown.
        // CreateAuthorizationUrl turns that null into an exception.
        string url = null;
        // The four URLs differ only in their scopes and in which client ID they use. Only the
        // state is escaped; scopes are joined with '+', which the query string decodes as a space.
        // access_type=offline asks Google to return a refresh token.
        switch (authorizationType)
        {
            case GoogleAuthorizationType.AnalyticsAndSearchConsole:
                // Requests both analytics and search console scopes, with email and profile, under
                // the analytics client.
                url =
                    $"https://accounts.google.com/o/oauth2/v2/auth?state={Uri.EscapeDataString(state)}&redirect_uri={redirectUrl}&response_type=code&client_id={_gaCredentials.ClientId}&scope={GoogleAuthenticationClientConstants.AnalyticsScopes}+{GoogleAuthenticationClientConstants.SearchConsoleScope}+email+profile&prompt={GoogleAuthenticationClientConstants.OAuthPrompt}&access_type=offline&enable_granular_consent=true";
                break;
            case GoogleAuthorizationType.Analytics:
                url =
                    $"https://accounts.google.com/o/oauth2/v2/auth?state={Uri.EscapeDataString(state)}&redirect_uri={redirectUrl}&response_type=code&client_id={_gaCredentials.ClientId}&scope={GoogleAuthenticationClientConstants.AnalyticsScopes}+email+profile&prompt={GoogleAuthenticationClientConstants.OAuthPrompt}&access_type=offline&enable_granular_consent=true";
                break;
            case GoogleAuthorizationType.SearchConsole:
                url =
                    $"https://accounts.google.com/o/oauth2/v2/auth?state={Uri.EscapeDataString(state)}&redirect_uri={redirectUrl}&response_type=code&client_id={_gaCredentials.ClientId}&scope={GoogleAuthenticationClientConstants.SearchConsoleScope}+email+profile&prompt={GoogleAuthenticationClientConstants.OAuthPrompt}&access_type=offline&enable_granular_consent=true";
                break;
            // Sheets is the only type that uses the Sheets client ID. Authenticate and
            // GetRedirectUrl must pair this with the Sheets credentials.
            case GoogleAuthorizationType.Sheets:
                url =
                    $"https://accounts.google.com/o/oauth2/v2/auth?state={Uri.EscapeDataString(state)}&redirect_uri={redirectUrl}&response_type=code&client_id={_gSheetsCredentials.ClientId}&scope={GoogleAuthenticationClientConstants.SheetsScopes}+email+profile&prompt={GoogleAuthenticationClientConstants.OAuthPrompt}&access_type=offline&enable_granular_consent=true";
                break;
        }

        // Logs the full consent URL, including the state and client ID.
        _logger.Information("Authentication URL: {Url}", url);
        return url;
    }

    /// <summary>
    /// Generates the Google OAuth Consent URL for the specified <paramref name="type"/>.
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    public string CreateAuthorizationUrl(GoogleAuthorizationType type)
    {
        // An empty or null URL means GenerateOauthConsentUrl had no case for this type.
        var url = GenerateOauthConsentUrl(type);

        if (!string.IsNullOrEmpty(url))
        {
            return url;
        }

        // Builds the exception, logs it and rethrows it, so the error appears in the logs even if
        // the caller swallows it.
        var ex = new ArgumentOutOfRangeException($"Unrecognised Google Auth Type: {type}");
        _logger.Error(ex, "Unrecognised Google Auth Type {Type}", type);
        throw ex;
    }

    /// <summary>
    /// Authenticates the Google Authorisation <paramref name="code"/>.
    /// </summary>
    /// <param name="code"></param>
    /// <param name="authType"></param>
    /// <returns></returns>
    public AuthenticationResponse Authenticate(string code, GoogleAuthorizationType authType)
    {
        // Always returned, even on failure. Callers must check IsAuthenticated and Error rather
        // than rely on an exception.
        AuthenticationResponse response = new AuthenticationResponse();

        // Use different credentials, based on what authType
        var credentials = authType == GoogleAuthorizationType.Sheets ? _gSheetsCredentials : _gaCredentials;

        // Covers what escapes GetAccessAndRefreshToken. That method catches failures inside its
        // task, but Wait can still throw OperationCanceledException once the 60-second timer
        // fires. That exception is logged here and the partly filled response is returned.
        try
        {
            // The property named Sheets holds the requested authorization type, whatever it is.
            // ClientId records which OAuth client issued the code, so a later refresh can look up
            // the matching secret.
            response.GoogleAccount = new GoogleAccount()
            {
                ClientId = credentials.ClientId,
                Code = code,
                LastUsed = DateTime.Now,
                Sheets = authType
            };

            // Fills response and response.GoogleAccount in place; it has no return value.
            GetAccessAndRefreshToken(response, credentials);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Google Authentication Failed for {GoogleClientId}", credentials.ClientId);
        }

        return response;
    }

    /// <summary>
    /// Refreshes the Google Access Token.
    /// </summary>
    /// <param name="googleAccount"></param>
    public void RefreshAccessToken(GoogleAccount googleAccount)
    {
        // A null account is only logged; there is nothing to mark.
        if (googleAccount is null)
        {
            _logger.Warning("Refresh Google Access Token Error: Google Account was null");
            return;
        }

        // Marks the account as failed up front, so every early return and every failed exchange
        // below leaves it unauthenticated with the default message. Only the unexpired-token path
        // and a successful refresh clear it.
        googleAccount.IsAuthenticated = false;
        googleAccount.AuthenticationError = DefaultGoogleAccountAuthenticationErrorMessage;

        // Adds whether tokens are present, the expiry and the client ID as log properties. The
        // token values themselves are not logged.
        var tokenLogger = _logger
            .ForContext("HasGoogleRefreshToken", !string.IsNullOrEmpty(googleAccount.RefreshToken))
            .ForContext("HasGoogleAccessToken", !string.IsNullOrEmpty(googleAccount.AccessToken))
            .ForContext("GoogleTokenExpiryDate", googleAccount.ExpiryDate)
            .ForContext("GoogleClientId", googleAccount.ClientId);

        // Without a refresh token, no refresh is possible. The account stays unauthenticated with
        // the default message.
        if (string.IsNullOrEmpty(googleAccount.RefreshToken))
        {
            tokenLogger.Warning("Refresh Google Access Token Error: Refresh Token was null or empty");
            return;
        }

        // A token is treated as still valid only if it outlives a 15-minute margin. Now 10:00
        // gives a cutoff of 10:15. An expiry of 10:20 skips the network call; 10:10 triggers a
        // refresh.
        DateTime expiryDateWithSafetyTimeout = DateTime.Now.Add(TimeSpan.FromMinutes(15));

        // A missing ExpiryDate always forces a refresh.
        if (googleAccount.ExpiryDate.HasValue
            && googleAccount.ExpiryDate.Value > expiryDateWithSafetyTimeout)
        {
            googleAccount.IsAuthenticated = true;
            googleAccount.AuthenticationError = null;
            return;
        }

        // The secret is looked up from the account's own ClientId, so accounts issued by either
        // OAuth client refresh against the right client.
        GoogleCredentials credentials = GetCredentials(googleAccount);

        using CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        // The timer starts before Task.Run, so time spent waiting for a pool thread also counts
        // against the 60 seconds.
        cancellationTokenSource.CancelAfter(DefaultCancellationTimeout);
        // Runs the async exchange on the thread pool and blocks until it ends, giving a
        // synchronous method. Failures inside the lambda are caught and logged. The
        // OperationCanceledException that Wait throws when the token fires is not caught here, so
        // it reaches the caller.
        Task.Run(async () =>
            {
                try
                {
                    var sUri = new Uri(GoogleAuthenticationClientConstants.GoogleOauthTokenUrl);

                    var formData = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("client_id", credentials.ClientId),
                        new KeyValuePair<string, string>("client_secret", credentials.ClientSecret),
                        new KeyValuePair<string, string>("refresh_token", googleAccount.RefreshToken),
                        new KeyValuePair<string, string>("grant_type", "refresh_token")
                    });

                    // Sends a standard refresh_token grant. Retries for transient failures happen
                    // inside the shared client's handler.
                    using var response = await SharedHttpClient.Value
                        .PostAsync(sUri, formData, cancellationTokenSource.Token)
                        .ConfigureAwait(false);

                    // IsSuccessStatusCode covers only 200–299. Redirects are not followed by the
                    // handler, so a 3xx also takes this failure path.
                    if (!response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync(cancellationTokenSource.Token).ConfigureAwait(false);

                        if (!string.IsNullOrEmpty(content))
                        {
                            // The body is parsed as a snake_case Google error with error and
                            // description fields.
                            var error = JsonHelper.Deserialize<GoogleAuthenticationError>(content, DefaultJsonSerializerOptions.SnakeCaseJsonSerializerOptions);

                            // Only invalid_grant counts as a revoked grant. Every other code, and
                            // an error that failed to parse, is logged at error level.
                            if (IsRevokedGrant(error))
                            {
                                // A revoked grant is expected; the consumer shows a
                                // reconnect prompt via AuthenticationError.
                                tokenLogger.Warning(RefreshErrorTemplate, error.Error, error.Description);
                            }
                            else
                            {
                                // Unexpected errors are logged as errors.
                                tokenLogger.Error(RefreshErrorTemplate, error.Error, error.Description);
                            }

                            // If not a bad request return, back to prior behavior
                            if (!error.Description.Contains("bad", StringComparison.OrdinalIgnoreCase))
                            {
                                // For a description without "bad", in any case, Google's
                                // description is appended to the shown message. For one with
                                // "bad", such as "Bad Request", the default message set earlier
                                // stays.
                                googleAccount.AuthenticationError =
                                    "The Google account could not be authenticated: " + error.Description;
                                return;
                            }
                        }
                        else
                        {
                            // An empty error body leaves the default message in place.
                            tokenLogger.Warning("Refresh Google Access Token Error: Error Response Body Empty");
                            return;
                        }
                    }
                    else
                    {
                        // On success, the body holds the new access token data.
                        var content = await response.Content.ReadAsStringAsync(cancellationTokenSource.Token).ConfigureAwait(false);

                        if (!string.IsNullOrEmpty(content))
                        {
                            var authenticateResponse = JsonHelper.Deserialize<GoogleRefreshAccessTokenResponse>(content, DefaultJsonSerializerOptions.SnakeCaseJsonSerializerOptions);
                            // Token fields are copied onto the same account object the caller
                            // passed in, tagged with the client ID used.
                            googleAccount.MapTokenResponseProperties(authenticateResponse, credentials.ClientId);
                            googleAccount.IsAuthenticated = true;
                            googleAccount.AuthenticationError = null;
                        }
                        else
                        {
                            // A 2xx with an empty body leaves the account unauthenticated with the
                            // default message.
                            tokenLogger.Warning("Refresh Google Access Token Error: Response Body Empty");
                        }
                    }
                }
                catch (HttpRequestException ex)
                {
                    // HttpRequestException, from network failures or after the retries give up, is
                    // a warning. Anything else, including cancellation and parse failures, is
                    // logged as an error below.
                    tokenLogger.Warning(ex, "Refresh Google Access Token Error");

                }
                catch (Exception ex)
                {
                    // Every failure caught here leaves the account marked unauthenticated with the
                    // default message.
                    tokenLogger.Error(ex, "Refresh Google Access Token Error");
                }
            }, cancellationTokenSource.Token)
            .Wait(cancellationTokenSource.Token);
    }

    /// <summary>
    /// Revokes the Google Account by removing the refresh token, disabling future access.
    /// </summary>
    /// <param name="googleAccount"></param>
    public void Revoke(GoogleAccount googleAccount)
    {
        // Revoke changes nothing on googleAccount; it only sends the refresh token to Google's
        // revoke endpoint and logs the outcome.
        _logger.Information("Revoking Google Account Token");

        if (googleAccount is null)
        {
            _logger.Error("Google Account Token Revoke Error: Google Account was null");
            return;
        }

        // An account without a refresh token has nothing to revoke. This is logged at information
        // level, not as a failure.
        if (string.IsNullOrEmpty(googleAccount.RefreshToken))
        {
            _logger.Information("Google Account Token Revoke Error: Refresh Token was null or empty for {GoogleClientId}",
                googleAccount.ClientId);

            return;
        }

        using CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        // Same 60-second budget and blocking pattern as RefreshAccessToken. A timeout surfaces as
        // OperationCanceledException from Wait.
        cancellationTokenSource.CancelAfter(DefaultCancellationTimeout);
        Task.Run(async () =>
            {
                try
                {
                    Uri revokeUri = new Uri(GoogleAuthenticationClientConstants.RevokeUrl);

                    // The revoke request carries only the token, with no client ID or secret.
                    FormUrlEncodedContent formData = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("token", googleAccount.RefreshToken)
                    });

                    // A successful status is not logged; only failures produce log entries.
                    using var response = await SharedHttpClient.Value
                        .PostAsync(revokeUri, formData, cancellationTokenSource.Token)
                        .ConfigureAwait(false);

                    // Unsuccessful responses are logged as warnings, with the Google error
                    // code and description when the response body carries them.
                    if (!response.IsSuccessStatusCode)
                    {
                        // The error body is read only for logging.
                        var content = await response.Content.ReadAsStringAsync(cancellationTokenSource.Token).ConfigureAwait(false);

                        if (!string.IsNullOrEmpty(content))
                        {
                            // The client ID is passed for the template's third placeholder.
                            var error = JsonHelper.Deserialize<GoogleAuthenticationError>(content, DefaultJsonSerializerOptions.SnakeCaseJsonSerializerOptions);
                            _logger.Warning(RevokeErrorTemplate, error.Error, error.Description, googleAccount.ClientId);
                        }
                        else
                        {
                            _logger.Warning(RevokeEmptyBodyTemplate, googleAccount.ClientId);
                        }
                    }
                }
                catch (HttpRequestException ex)
                {
                    // Network errors are warnings and other exceptions are errors, matching
                    // RefreshAccessToken.
                    _logger.Warning(ex, "Google Account Token Revoke Error for {GoogleClientId}", googleAccount.ClientId);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Google Account Token Revoke Error for {GoogleClientId}", googleAccount.ClientId);
                }
            }, cancellationTokenSource.Token)
            .Wait(cancellationTokenSource.Token);
    }

    /// <summary>
    /// Swaps the authorization code in authenticationResponse.GoogleAccount for tokens, writing
    /// results onto both objects. Two error channels are kept: authenticationResponse.Error for the
    /// overall exchange, and GoogleAccount.AuthenticationError for the message shown for the
    /// account.
    /// </summary>
    private void GetAccessAndRefreshToken(AuthenticationResponse authenticationResponse, GoogleCredentials googleCredentials)
    {
        if (authenticationResponse is null)
        {
            _logger.Error("Google Access and Refresh Token Error: AuthenticationResponse was null for {GoogleClientId}",
                googleCredentials.ClientId);

            return;
        }

        // Set to false first, so only a 2xx with a non-empty body can make it true.
        authenticationResponse.IsAuthenticated = false;

        if (authenticationResponse.GoogleAccount is null)
        {
            authenticationResponse.Error = "The Google account was not found";

            _logger.Error("Google Access and Refresh Token Error: GoogleAccount was null for {GoogleClientId}",
                googleCredentials.ClientId);
            
            return;
        }

        // Same pessimistic start as RefreshAccessToken: the account is marked failed until a
        // successful exchange clears it.
        authenticationResponse.GoogleAccount.IsAuthenticated = false;
        authenticationResponse.GoogleAccount.AuthenticationError = DefaultGoogleAccountAuthenticationErrorMessage;

        // Google needs the code for an authorization_code grant, so an empty code stops the
        // exchange before any request is sent.
        if (string.IsNullOrEmpty(authenticationResponse.GoogleAccount.Code))
        {
            authenticationResponse.Error = "The Google account authorization code was missing";

            _logger.Error("Google Access and Refresh Token Error: Code was null or empty for {GoogleClientId}",
                authenticationResponse.GoogleAccount.ClientId);

            return;
        }

        using CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        // The timer starts before Task.Run; on expiry Wait throws OperationCanceledException,
        // which Authenticate catches.
        cancellationTokenSource.CancelAfter(DefaultCancellationTimeout);
        Task.Run(async () =>
            {
                try
                {
                    var sUri = new Uri(GoogleAuthenticationClientConstants.GoogleOauthTokenUrl);

                    // Recomputed from the same rules the consent URL used. If the credentials type
                    // or environment changed between consent and callback, the values differ and
                    // Google rejects the code.
                    var redirectUrl = GetRedirectUrl();

                    // Standard authorization_code grant form for the client that issued the code.
                    var formData = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("code", authenticationResponse.GoogleAccount.Code),
                        new KeyValuePair<string, string>("client_id", googleCredentials.ClientId),
                        new KeyValuePair<string, string>("client_secret", googleCredentials.ClientSecret),
                        new KeyValuePair<string, string>("redirect_uri", redirectUrl),
                        new KeyValuePair<string, string>("grant_type", "authorization_code"),
                    });

                    // Uses the shared client, so proxy settings and the retry policy apply here
                    // too.
                    using var response = await SharedHttpClient.Value
                        .PostAsync(sUri, formData, cancellationTokenSource.Token)
                        .ConfigureAwait(false);

                    // A 3xx also lands here, since redirects are not followed.
                    if (!response.IsSuccessStatusCode)
                    {
                        // Set before the body is inspected, so every failed status carries this
                        // overall error, whatever the body holds.
                        authenticationResponse.Error = "The Google account authorization failed";

                        var content = await response.Content.ReadAsStringAsync(cancellationTokenSource.Token).ConfigureAwait(false);

                        if (!string.IsNullOrEmpty(content))
                        {
                            // Parsed the same way as in RefreshAccessToken; IsRevokedGrant picks
                            // warning or error level.
                            var error = JsonHelper.Deserialize<GoogleAuthenticationError>(content, DefaultJsonSerializerOptions.SnakeCaseJsonSerializerOptions);

                            if (IsRevokedGrant(error))
                            {
                                // A revoked grant is expected; the consumer shows a
                                // reconnect prompt via AuthenticationError.
                                _logger.Warning(AuthorizationCodeErrorTemplate, error.Error, error.Description, authenticationResponse.GoogleAccount.ClientId);
                            }
                            else
                            {
                                _logger.Error(AuthorizationCodeErrorTemplate, error.Error, error.Description, authenticationResponse.GoogleAccount.ClientId);
                            }

                            // If not a bad request return, back to prior behavior
                            if (!error.Description.Contains("bad", StringComparison.OrdinalIgnoreCase))
                            {
                                // The "bad" check works as in RefreshAccessToken: only
                                // descriptions without "bad" replace the account's default
                                // message.
                                authenticationResponse.GoogleAccount.AuthenticationError =
                                    "The Google account could not be authenticated: " + error.Description;

                                return;
                            }
                        }
                        else
                        {
                            // The empty-body case keeps the overall error and the account's
                            // default message.
                            _logger.Warning("Google Access and Refresh Token Error: Error Response Body Empty for {GoogleClientId}",
                                authenticationResponse.GoogleAccount.ClientId);

                            return;
                        }
                    }
                    else
                    {
                        var content = await response.Content.ReadAsStringAsync(cancellationTokenSource.Token).ConfigureAwait(false);

                        if (!string.IsNullOrEmpty(content))
                        {
                            // The authorization-code response is parsed into a different type than
                            // the refresh response.
                            var authenticateResponse = JsonHelper.Deserialize<GoogleAuthenticateTokenResponse>(content, DefaultJsonSerializerOptions.SnakeCaseJsonSerializerOptions);
                            authenticationResponse.GoogleAccount.MapTokenResponseProperties(authenticateResponse, googleCredentials.ClientId);
                            // The response and the account are both marked authenticated, and the
                            // account's error is cleared.
                            authenticationResponse.IsAuthenticated = true;
                            authenticationResponse.GoogleAccount.IsAuthenticated = true;
                            authenticationResponse.GoogleAccount.AuthenticationError = null;

                            // A missing email address is only logged. The response and the account
                            // stay marked authenticated.
                            if (string.IsNullOrEmpty(authenticationResponse.GoogleAccount.EmailAddress))
                            {
                                _logger.Error("Google Access and Refresh Token Error: No id_token returned for {GoogleClientId}",
                                    authenticationResponse.GoogleAccount.ClientId);

                                return;
                            }
                        }
                        else
                        {
                            _logger.Warning("Google Access and Refresh Token Error: Response Body Empty for {GoogleClientId}",
                                authenticationResponse.GoogleAccount.ClientId);
                        }
                    }
                }
                catch (HttpRequestException ex)
                {
                    // Any exception replaces the overall error with the default message,
                    // overwriting "authorization failed" if that was already set.
                    authenticationResponse.Error = DefaultGoogleAccountAuthenticationErrorMessage;

                    _logger.Warning(ex, "Google Access and Refresh Token Error for {GoogleClientId}", googleCredentials.ClientId);

                }
                catch (Exception ex)
                {
                    authenticationResponse.Error = DefaultGoogleAccountAuthenticationErrorMessage;

                    _logger.Error(ex, "Google Access and Refresh Token Error for {GoogleClientId}", googleCredentials.ClientId);
                }
            }, cancellationTokenSource.Token)
            .Wait(cancellationTokenSource.Token);
    }

    /// <summary>
    /// Gets the Google Authorisation Type from the specified googleAuthorisationType.
    /// </summary>
    /// <param name="logger"></param>
    /// <param name="googleAuthorisationType"></param>
    /// <returns></returns>
    internal static GoogleAuthorizationType? GetGoogleAuthorizationType(Serilog.ILogger logger, string googleAuthorisationType = null)
    {
        // Null or empty input returns null, which is distinct from the Unknown result for
        // unrecognized text.
        if (string.IsNullOrEmpty(googleAuthorisationType))
        {
            return null;
        }

        // Matching is exact and case-sensitive. Each type accepts its bare name and one digit
        // string, and Analytics, SearchConsole and Sheets also accept a Google-prefixed name. For
        // example, "3" and "GoogleAnalytics" both give Analytics, while "analytics" gives Unknown.
        var googleAuth = googleAuthorisationType switch
        {
            "AnalyticsAndSearchConsole" or "0" => GoogleAuthorizationType.AnalyticsAndSearchConsole,
            "GoogleAnalytics" or "Analytics" or "3" => GoogleAuthorizationType.Analytics,
            "GoogleSearchConsole" or "SearchConsole" or "4" => GoogleAuthorizationType.SearchConsole,
            "GoogleSheets" or "Sheets" or "1" => GoogleAuthorizationType.Sheets,
            _ => GoogleAuthorizationType.Unknown
        };

        // Unknown is logged and still returned as a value, so callers must check for it
        // themselves.
        if (googleAuth == GoogleAuthorizationType.Unknown)
        {
            logger.Error("Get Google Authorization Type: Unknown GoogleAuthorizationType {Type}",
                googleAuthorisationType);
        }

        // Never null once the input is non-empty.
        return googleAuth;
    }

    /// <summary>
    /// Maps a stored/returned OAuth scope string to a <see cref="GoogleAuthorizationType"/>.
    /// Scopes are split on the space and %20 separators; an empty or null scope yields
    /// <see cref="GoogleAuthorizationType.Unknown"/> with CombinedPreviousConsent = false.
    /// </summary>
    /// <param name="scope">The scope string, for example <c>email profile https://www.googleapis.com/auth/analytics.readonly</c>.</param>
    /// <param name="groupAnalyticsAndSearchConsoleTogether">Whether analytics and search console scopes are reported together.</param>
    /// <returns>The mapped authorization type and whether it was a combined consent.</returns>
    public static (GoogleAuthorizationType AuthorizationType, bool CombinedPreviousConsent) ScopeToGoogleAuthorizationType(
        string scope,
        bool groupAnalyticsAndSearchConsoleTogether = true)
    {
        // A null or empty scope gives no entries, so every flag below is false and the method
        // returns (Unknown, false).
        var scopes = SplitScopes(scope);

        // Each flag is a case-insensitive exact match of a whole scope entry, so a scope that only
        // contains the constant as a substring does not count.
        var hasAnalyticsReadWrite = HasScope(scopes, GoogleAuthenticationClientConstants.AnalyticsScope);
        var hasAnalyticsReadOnly = HasScope(scopes, GoogleAuthenticationClientConstants.AnalyticsReadOnlyScope);
        var hasSearchConsole = HasScope(scopes, GoogleAuthenticationClientConstants.SearchConsoleScope);
        var hasSheets = HasScope(scopes, GoogleAuthenticationClientConstants.SheetsScope);
        var hasDriveFile = HasScope(scopes, GoogleAuthenticationClientConstants.DriveFileScope);

        // Check for any combined authorizations
        if (hasSearchConsole && hasAnalyticsReadWrite && hasAnalyticsReadOnly)
        {
            // All three analytics and search console scopes give (AnalyticsAndSearchConsole,
            // false), whatever the grouping flag says.
            return (GoogleAuthorizationType.AnalyticsAndSearchConsole, false);
        }

        // Check if any analytics or search console scope is present
        if (groupAnalyticsAndSearchConsoleTogether && (hasSearchConsole || hasAnalyticsReadWrite || hasAnalyticsReadOnly))
        {
            // With grouping on, any single one of the three scopes gives
            // (AnalyticsAndSearchConsole, true). Because this check comes first, a scope holding
            // analytics and Sheets scopes together never reaches the Sheets checks.
            return (GoogleAuthorizationType.AnalyticsAndSearchConsole, true);
        }

        // Check for individual authorization types
        if (!groupAnalyticsAndSearchConsoleTogether)
        {
            // Check for search console together with any analytics scope
            if (hasSearchConsole && (hasAnalyticsReadWrite || hasAnalyticsReadOnly))
            {
                // Reached only with grouping off, when search console is paired with just one
                // analytics scope; the case with all three returned earlier.
                return (GoogleAuthorizationType.AnalyticsAndSearchConsole, true);
            }

            // Search console with no analytics scope is a full SearchConsole grant.
            if (hasSearchConsole)
            {
                return (GoogleAuthorizationType.SearchConsole, false);
            }

            // Using if statements down here to keep this backwards compatible with how analytics authorizations were previously handled.

            if (hasAnalyticsReadWrite && hasAnalyticsReadOnly)
            {
                // Both analytics scopes without search console give (Analytics, false). Just one
                // of them gives (Analytics, true) below.
                return (GoogleAuthorizationType.Analytics, false);
            }

            if (hasAnalyticsReadWrite || hasAnalyticsReadOnly)
            {
                return (GoogleAuthorizationType.Analytics, true);
            }
        }

        // Check for Sheets authorization
        if (hasSheets && hasDriveFile)
        {
            // Sheets is checked last. It is reached with grouping on only when no analytics or
            // search console scope was present, and with grouping off when none of the earlier
            // checks matched.
            return (GoogleAuthorizationType.Sheets, false);
        }

        // Backwards compatible with handling for checking just for sheets or drive file
        if (hasSheets || hasDriveFile)
        {
            // A scope string with only one of the Sheets and drive file scopes still maps to
            // Sheets, flagged true.
            return (GoogleAuthorizationType.Sheets, true);
        }

        // Also the result for scopes such as just "email profile".
        return (GoogleAuthorizationType.Unknown, false);
    }

    /// <summary>
    /// Resolves the authority a Google token actually holds, given what the user
    /// granted. Google's OAuth 2.0 incremental authorization can return a token that
    /// carries every scope the user currently consents to for the same account and
    /// OAuth client, so a request for one authority can yield a broader or different
    /// one. Returns (requested, true) when no granted scope is available to judge
    /// against, and (Unknown, false) for a requested type that is not a Google account type.
    /// </summary>
    /// <param name="requested">The authority whose token is being persisted.</param>
    /// <param name="grantedScope">The actual granted scope, or null/whitespace when unknown.</param>
    /// <returns>The authority the token genuinely holds, and whether it was resolved.</returns>
    public static (GoogleAuthorizationType AuthorizationType, bool Resolved) ResolveGrantedAuthorizationType(
        GoogleAuthorizationType requested,
        string grantedScope)
    {
        // Unknown, and any other value outside the four Google account types, give (Unknown,
        // false) before the scope is even looked at.
        if (requested is not (GoogleAuthorizationType.AnalyticsAndSearchConsole
            or GoogleAuthorizationType.Analytics
            or GoogleAuthorizationType.SearchConsole
            or GoogleAuthorizationType.Sheets))
        {
            return (GoogleAuthorizationType.Unknown, false);
        }

        // Without a granted scope to check, the requested type is trusted and reported as
        // resolved.
        if (string.IsNullOrWhiteSpace(grantedScope))
        {
            return (requested, true);
        }

        // Splits the same way as ScopeToGoogleAuthorizationType.
        var scopes = SplitScopes(grantedScope);

        switch (requested)
        {
            case GoogleAuthorizationType.Sheets:
                // Sheets ignores any analytics or search console scopes in the grant. A Sheets
                // request granted only analytics gives (Sheets, false).
                var hasSheets = HasScope(scopes, GoogleAuthenticationClientConstants.SheetsScope);
                var hasDriveFile = HasScope(scopes, GoogleAuthenticationClientConstants.DriveFileScope);

                // The Sheets account only holds a usable Sheets grant when the
                // user consented to both scopes.
                return (GoogleAuthorizationType.Sheets, hasSheets && hasDriveFile);

            case GoogleAuthorizationType.AnalyticsAndSearchConsole:
            case GoogleAuthorizationType.Analytics:
            case GoogleAuthorizationType.SearchConsole:
                // Stricter than ScopeToGoogleAuthorizationType: analytics counts only when both
                // analytics scopes are present.
                var hasAnalytics =
                    HasScope(scopes, GoogleAuthenticationClientConstants.AnalyticsScope) &&
                    HasScope(scopes, GoogleAuthenticationClientConstants.AnalyticsReadOnlyScope);
                var hasSearchConsoleScope = HasScope(scopes, GoogleAuthenticationClientConstants.SearchConsoleScope);

                // The result can be broader than the request. A request for Analytics whose grant
                // also includes search console resolves to (AnalyticsAndSearchConsole, true).
                if (hasSearchConsoleScope && hasAnalytics)
                {
                    return (GoogleAuthorizationType.AnalyticsAndSearchConsole, true);
                }

                if (hasSearchConsoleScope)
                {
                    return (GoogleAuthorizationType.SearchConsole, true);
                }

                if (hasAnalytics)
                {
                    return (GoogleAuthorizationType.Analytics, true);
                }

                // Neither holds: fall back to the requested type, unresolved.
                return (requested, false);

            default:
                // Unreachable: requested is constrained to the Google-account types above.
                return (GoogleAuthorizationType.Unknown, false);
        }
    }

    // scope.Split(" ") alone misses %20-separated scopes, so both are handled.
    private static string[] SplitScopes(string scope)
        => scope?.Split(new[] { " ", "%20" }, StringSplitOptions.RemoveEmptyEntries)
            ?? Array.Empty<string>();

    /// <summary>
    /// Linq Contains with a comparer: a case-insensitive match against whole entries.
    /// </summary>
    private static bool HasScope(string[] scopes, string scope)
        => scopes.Contains(scope, StringComparer.OrdinalIgnoreCase);

    // An absent or invalid suffix yields Unknown/false.
    public static (GoogleAuthorizationType AuthorizationType, bool CombinedPreviousConsent) StateToGoogleAuthorizationType(string state)
    {
        // Reverses the state built by GenerateOauthConsentUrl: prefix, separator, then the type
        // name. CombinedPreviousConsent is false on every path.
        if (string.IsNullOrEmpty(state))
        {
            return (GoogleAuthorizationType.Unknown, false);
        }

        // LastIndexOf keeps a separator inside the prefix from breaking the parse. For example,
        // "a|b|Sheets" still yields Sheets.
        var separatorIndex = state.LastIndexOf(StateSeparator);

        // No separator, or a separator as the last character as in "abc|", gives Unknown.
        if (separatorIndex < 0 || separatorIndex >= state.Length - 1)
        {
            return (GoogleAuthorizationType.Unknown, false);
        }

        // Enum.TryParse without an ignoreCase argument is case-sensitive, so "abc|Sheets" gives
        // (Sheets, false) and "abc|sheets" gives Unknown. A parsed Unknown is rejected as well.
        if (Enum.TryParse<GoogleAuthorizationType>(
                state[(separatorIndex + 1)..],
                out var authorizationType)
            && authorizationType != GoogleAuthorizationType.Unknown)
        {
            return (authorizationType, false);
        }

        return (GoogleAuthorizationType.Unknown, false);
    }

    /// <summary>
    /// Builds credentials for an existing account from its stored ClientId, so a refresh does not
    /// depend on which client the caller holds.
    /// </summary>
    private static GoogleCredentials GetCredentials(GoogleAccount googleAccount)
    {
        // The secret comes from GoogleCredentialsClient, keyed by client ID.
        var clientSecret = GoogleCredentialsClient.GetClientSecret(googleAccount.ClientId);

        return new GoogleCredentials()
        {
            ClientId = googleAccount.ClientId,
            ClientSecret = clientSecret
        };
    }

    /// <summary>
    /// Runs once, on the first use of SharedHttpClient.Value. Proxy and handler settings read here
    /// stay fixed for the life of the process.
    /// </summary>
    private static HttpClient CreateHttpClient()
    {
        // Settings are read at the first request, not when the class loads.
        var settings = StaticServiceProvider.Common.SettingsHelper.Settings;

        // Proxy is heavy to construct, do it once.
        WebProxy webProxy = ProxyFactory.Create(
            settings.LocalProxyPort,
            settings.ProxyHost,
            settings.ProxyPort,
            settings.ProxyUsername,
            settings.ProxyPassword
        );

        // HandleTransientHttpError covers HttpRequestException, 5xx and 408. There are up to 3
        // retries, so 4 attempts in all, with delays of 2^n·200 ms plus 0–99 ms of jitter: about
        // 400, 800 and 1600 ms. All of this runs under the caller's 60-second token.
        AsyncRetryPolicy<HttpResponseMessage> retryPolicy = HttpPolicyExtensions
            .HandleTransientHttpError()
            .WaitAndRetryAsync(3, retryAttempt =>
                TimeSpan.FromMilliseconds(Math.Pow(2, retryAttempt) * 200 + Random.Shared.Next(0, 100))
            );

        // A null proxy from ProxyFactory switches proxy use off. The 60-minute pooled lifetime
        // lets long-lived connections be replaced and DNS be re-resolved. Redirects are not
        // followed, so a 3xx reaches the callers as a non-success status.
        var httpHandler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(
                60
            ),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(10),
            Proxy = webProxy,
            UseProxy = webProxy is not null,
            ConnectTimeout = TimeSpan.FromSeconds(60),  // Connection establishment (including TLS)
            AllowAutoRedirect = false,
            EnableMultipleHttp2Connections = true,
            MaxConnectionsPerServer = 10,
            SslOptions = SslClientAuthenticationOptions,
            AutomaticDecompression = DecompressionMethods.All,
        };

        // The retry handler sits outside the socket handler, so each retry goes through the same
        // proxy, TLS and connection pool.
        var policyHandler = new PolicyHttpMessageHandler(retryPolicy)
        {
            InnerHandler = httpHandler
        };

        // The HttpClient default timeout also applies, alongside the callers' own 60-second
        // tokens.
        return new HttpClient(policyHandler);
    }

    /// <summary>
    /// Protocol versions come from the shared allowlist. ALPN offers HTTP/2 before HTTP/1.1,
    /// renegotiation is off and encryption is required.
    /// </summary>
    private static SslClientAuthenticationOptions InitializeSslClientAuthenticationOptions()
    {
        return new SslClientAuthenticationOptions
        {
            // Use the shared TLS protocol allowlist.
            EnabledSslProtocols = Dalrotix.Common.Networking.Tls.MacOsTlsBackend.PreferredProtocols,
            AllowRenegotiation = false,
            ApplicationProtocols = new List<SslApplicationProtocol>(2)
            {
                {
                    SslApplicationProtocol.Http2
                },
                {
                    SslApplicationProtocol.Http11
                }
            },
            EncryptionPolicy = EncryptionPolicy.RequireEncryption
        };
    }

    /// <summary>
    /// Declared before SharedHttpClient. Static initializers run in declaration order, and
    /// CreateHttpClient runs lazily in any case, so this field is set before the handler reads it.
    /// </summary>
    private static readonly SslClientAuthenticationOptions SslClientAuthenticationOptions = InitializeSslClientAuthenticationOptions();

    /// <summary>
    /// ExecutionAndPublication lets only one thread run CreateHttpClient. If that factory throws,
    /// Lazy caches the exception and rethrows it on every later access, so all token calls fail for
    /// the rest of the process.
    /// </summary>
    private static readonly Lazy<HttpClient> SharedHttpClient =
        new Lazy<HttpClient>(CreateHttpClient, LazyThreadSafetyMode.ExecutionAndPublication);
}
