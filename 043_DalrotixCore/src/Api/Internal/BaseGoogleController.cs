/*
 * Adds Google account helpers on top of the base controller: query-string readers for account,
 * property and view ids, and a lookup that loads a stored Google account, refreshes its access
 * token and saves it. TryGetAuthenticatedAccount wraps that lookup and returns false with a
 * warning when the account is missing or not authenticated. Authentication clients are built from
 * credentials fetched on each call.
 */
using System.Runtime.CompilerServices;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Api.Extensions;
using Dalrotix.Core.Google;

namespace Dalrotix.Core.Api.Internal;

public abstract class BaseGoogleController : BaseController
{
    protected const string DefaultGoogleAccountNotFoundErrorMessage = "No Google Account was found, please authorize a Google account and try again.";

    protected BaseGoogleController()
    {
        // Re-scopes the inherited logger with the concrete controller type, so warnings name the
        // derived controller.
        Logger = Logger.ForContext(GetType());
    }

    protected int GetGoogleAccountId()
    {
        // Each id reader parses its query value with ToInt, so a missing or non-numeric value
        // gives whatever that extension returns.
        return Request.GetQueryString("googleAccountId").ToInt();
    }

    protected int GetAccountId()
    {
        return Request.GetQueryString("accountId").ToInt();
    }

    protected int GetPropertyId()
    {
        return Request.GetQueryString("propertyId").ToInt();
    }

    protected int GetViewId()
    {
        return Request.GetQueryString("viewId").ToInt();
    }

    /// <summary>
    /// Ids of 0 or less, and unknown ids, log a warning and return null. After the token refresh,
    /// LastUsed is stamped only for authenticated accounts, and the account is saved either way. If
    /// anything throws, the account is instead marked unauthenticated with a user-facing error, in
    /// memory only, and is still returned.
    /// </summary>
    protected GoogleAccount GetAccountAndUpdateAccessToken(int id)
    {
        if (id <= 0)
        {
            Logger.Warning("Invalid Google account Id: {GoogleAccountId}", id);
            return null;
        }

        var account = MainDatabaseSession.Query(new GetGoogleAccountByIdQuery(id));
        if (account is null)
        {
            Logger.Warning("No Google account found for Id: {GoogleAccountId}", id);
            return null;
        }

        try
        {
            GetGoogleAuthenticationClient(account).RefreshAccessToken(account);
            if (account.IsAuthenticated)
            {
                account.LastUsed = DateTime.Now;
            }

            MainDatabaseSession.ExecuteCommand(new UpdateGoogleAccountCommand(account));
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Exception in GetAccountAndUpdateAccessToken for GoogleAccountId {GoogleAccountId}", id);
            account.IsAuthenticated = false;
            account.AuthenticationError = "There was a problem authenticating the Google account. Please reauthorize and try again. If the problem persists, please contact the support team.";
        }

        return account;
    }

    public GoogleAuthenticationClient GetGoogleAuthenticationClient(GoogleAccount account = null)
    {
        // A new credentials client and a new server request are made on every call, with the
        // account, which may be null, passed to the request.
        var googleCredentialsClient = new GoogleCredentialsClient(LokiLogger);
        var googleCredentialsResponse = googleCredentialsClient.GetGoogleCredentialsFromServer(account);
        var server = googleCredentialsResponse.GoogleCredentials;
        var sheets = googleCredentialsResponse.GoogleSheetsCredentials;

        return new GoogleAuthenticationClient(server, sheets);
    }

    /// <summary>
    /// CallerMemberName fills operation with the calling method's name when the argument is
    /// omitted.
    /// </summary>
    protected void LogMissingGoogleAccountId([CallerMemberName] string operation = "")
    {
        Logger.Warning("No Google account id was supplied by the caller for {Operation}", operation);
    }

    /// <summary>
    /// Returns false both when no account is found (account is null) and when it is not
    /// authenticated (account is still set), so callers should test the result rather than the out
    /// value.
    /// </summary>
    protected bool TryGetAuthenticatedAccount(int accountId, out GoogleAccount account, [CallerMemberName] string operation = "")
    {
        account = GetAccountAndUpdateAccessToken(accountId);
        if (account is null)
        {
            return false;
        }

        if (!account.IsAuthenticated)
        {
            Logger.Warning(
                "Google account {GoogleAccountId} is not authenticated for {Operation}: {AuthenticationError}",
                accountId,
                operation,
                account.AuthenticationError
            );
            return false;
        }

        return true;
    }
}
