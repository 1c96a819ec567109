/*
 * Runs the Google account connection flow and the account endpoints around it: listing, reading
 * and deleting accounts, and finding audits that use one. AuthorizeUrl or AuthorizeAnalytics build
 * a consent link and keep its state value. Google then calls Code, which takes that state once,
 * works out the requested type, exchanges the code and checks the granted scopes. It then saves
 * the account locally or, in client mode, posts it to the server's SaveGoogleAccount endpoint.
 * Each outcome of Code goes into a static result that Finished and Status hand to the polling
 * front-end once. Both static fields are shared across requests and guarded by one lock, so only
 * the most recent authorization is tracked.
 */
using System.Text.Json;
using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Configuration;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Google;
using Dalrotix.Core.Api.Extensions;
using Dalrotix.Core.Api.Internal.Models;
using Dalrotix.Core.Http;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Json;
using Dalrotix.License.Abstractions;
using Dalrotix.Monitoring;

namespace Dalrotix.Core.Api.Internal;

public sealed class GoogleAuthorizationController : BaseGoogleController
{
    // Problems sent to the front-end in the /GoogleAuthorization/Status payload.
    internal const string UnknownAuthTypeError = "Dalrotix could not tell which Google service was being connected. Please try again.";
    internal const string CancelledError = "Google authorization was cancelled, so no account was connected.";
    internal const string AuthenticationFailedError = "Dalrotix was not able to authenticate your Google account. Please try again.";
    internal const string SaveFailedError = "Dalrotix could not save your Google account. Please try again.";
    internal const string RejectedGrantError = "Dalrotix was not given the Google permissions it needs. Please try again and tick the permissions for the services you want to connect.";
    internal const string RejectedSheetsGrantError = "Dalrotix was not given the Google permissions it needs. Please try again and tick both Google Sheets and Google Drive permissions.";
    /// <summary>
    /// Shown both when the local save refuses a narrowing grant and when a client's post to the
    /// server comes back with 409 Conflict.
    /// </summary>
    internal const string NarrowingGrantError = "This Google account is already connected to Dalrotix with other permissions. Please try again and tick all the permissions, or delete the account in Settings first to connect it with different ones.";

    /// <summary>
    /// Embedded in the head of the success page and of every page built by NotAuthorizedPage.
    /// </summary>
    private const string FaviconLink = "<link href='data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAALQAAAC0CAYAAAA9zQYyAAAAGXRFWHRTb2Z0d2FyZQBBZG9iZSBJbWFnZVJlYWR5ccllPAAADgpJREFUeNrsnUFoVVcax897vFmMixKKtosWSWAKOotpjJvCVBqhVJiVQncK8zJgtkaZjSLTWEQ3g4lbhUkKuivE1YDd+EAHZmOSdqHCDBjFWUyVScaCs5jCm/t/OddJny/JPd/5zrnn3vx/8Ii1Jnnvvt8793+/c853jSGEEEIIIYQQQgghhBBCCCGEEEIIIYQQQgghhBBCCCGEEEIIIYQQQgghhBBCCCGEEEIIIYTUkwYPQXp0u93R7MuQfYzav/7Q/vdG1rLHt9njVqPRWOaRI0nImz2mssdC9njclYPvbfOIkjIkHrISL3X1WbIjPCHBRR7OHnPZY7UbFvz8KR5xElrk2CDGDPEdIFUXuT+CUGpSeZEpNamdyJSaiKsWM930odRkW5GnI1QtVC8U6/yecKZQLnM7+/JF9hgO/bte/teYBz+s//nBy+y/fzTms3eM+eVb4h8532g0Jig0yaelZ7LHeIif//U/ssez9T//9V9b/9upD7LHL8S/6kIm9TSF3sHxworcDvU7JheN+eafxf/9Wz8z5rtPvX7lRCb1fJ3epyZVLSQzZt0eh5QZI7OLzHkU8WSubtPkFHprkcex6MeOzEGrA39acf8ejwy9kTt1kppCDxZ52FYD7sS46Hv2n/WLPVc+f0/l1w/VSWoK3ZeTUYaz8eJorN/rGjVyPntX7SkM2fgxRKHrIzPy8ZJZL8VFRRo33v+56tMYtSP1EIWutshYYI9oMRcjXvSDqIHIUVLcqJ3UzR0sMuLFnB2Vx8t6HqhulBw3aiV1c4fKrFqGe/Hihbl69Wq0/AyZleNGbaRu7TCRxzWjxatXr8zt27d7j/3790eLGwFH50FSH240GmsUOi2RIfCMZuXi/v375ubNm73RGYyNjcWLG+/IziK7d++WSI3jNkGhE8nJ2ZcpzcrF06dPeyI/fPjwJ39/8ODBaHEDU96unD9/3hw/ftwcOnTI9Vvb2XE0VVnM1KqxzG2juBoO8WJhYaEXL/qBzLt27XKWOVbcwNkEz//69eu95yn48FVG6lYNRVZfDQeJITOkGIQkbognUwRxY3Fx8fWfIfWePXvM3r17ayl1s0Yiq5fhHj161DtVI2JsJrNwxDPffO/+fFB7lsQNjNAbzzSXLl3qRScBbXuMKXRgmYOU4Yq88dK4IVkp5xM3+uNTXaVuVlxk1dVweU7GqLxxVNuKWHEDI7NE6Hv37m36Wj2lblNoPZHVV8NBYIi8VVYuM25IsjNex1YfTE+p51KUulkxkdVXw+HNvHz5ci9i5DXlokhLdTHjRhHpIbXra09V6maFZG4bxdVweCNxsYdRub+mXJRYkynSuLGxurHdsZidnS18ZkpZ6mYFRFZfDYcy3JkzZwbWlIsiiRsYmUWTKQHixqAzFUbqqkvdTFjkUspwQePG97Lf9fn7YeJGHaVuJipzaWW4ohw5ciRKdQOr6j56W6+6EVjqmbK3cjUTE7n0MlwRsMjHdaZNHDfelX2ApdcFnlKXvj+xmYjISZThkowb78k+yL7kUgsoVepmySInVYYrimDFmjhuSFoV4Oxx8uRJlWOJtR9VkrpVoszIx1FWw2kiiRtYVRcrbvR/6IRCvubu3bu9r4IPSC714Zh36GqVIHL01XCaMmNNcYzRWRo3EpX6QCb1Sq2EDtEbDmW4GzduqFUuNgM1Z1Q1jh07Jvp+yWQKooZGZyRIjeiFD3yJUi/E2srViiRzvmtEZdMl3iDUkjUrF1sJgVHZdUXdxrhRYlekHvgg4pjlUpYgdbT9ia3AIiNWBNmUGjpeYNMr3jjBPjyVuKG9ETaXUENqHBPB2SqK1K1AIg+bwJtSQ+bkyclJs2/fPpWfJ40bIdoUaEmN+ILjJKj2BJe6FUDmaRNhU2qInIxRRzIDmHLcGCS16zqPQeQXmqlJ3VIUedTGC5XaY6wyXJ4xIbI0J2uOziHixiCpnz9/7n0x7St19jig/doaijLf0broi1WGw4wfLvh8c/JmfNxx39mNuPHnX4e/UPdc3P/GB0Qy2WQC3OulkZLMscpwmBg5ceKEWk4eBKLGb/7i/n1//FXYyFF3qRueMuPib8lX5lhluPzqXHjgnfjyoaxNLu6ZItnZnYLU586dkw4SalL7Co2RedznYMYow+UTIyFysmbcQHa+Nmai47lk9CfHGVILen6oSd3wkLltLwJFxCrDYTTGqBwqJ1c1biQq9Wwm9emyhF6VRI1YZThMjEDkkDm56nEjUamPZVLfiiq0ZHSOuRoOlQvJmuWdGDcSlBq16RFpjVoqtFN2xsyUxj6+IjlZuoBIC0x1Ty66f1+ZcWNQHJQ2cFeSWpynGwKZETNWi/57iBx6VPZdQKTJ779zn1BRuCOsOhiEfJed5lJfuXJF8t6MSJacSnasFJ4JRF05pMzIyRcvXuzVQFOQuTdCR+qKFBoMEhq7XvKyoODsfEry+yRCF44amCQJlZNxKjt79qz0wiNY3IjVFalKUgtz+dFYQhcC5TjtGT+MwogWOIWVUb0oIrQr0q5IMaXWuC4RbLodluxJlAj9YVGhNcEFH0TWXA3HuFEMrdlVSO24c8ZZ6OQ7+IdeQMS4UQyttdS4pnIY8YdjjNDfFvlHGtk2X6OcuswgZhPGMuOH78U3cnTIxWfBMjReuOTefYOukEOvvvNF2hUplbpzkfiYt1LTmEtw+BmfxBC645K9NF68R//iZLNzFYQO1UrNgeUYQhf+JahEaEnt0b84yeqGtCtSLJCVQ7VSc6hQ/Tu40HaO3WmU1rpC1jrlpRA3Us3OmAxDKzXMEoY4Kzq6sBZcaMtXrlfIdZW6LnEjvzEnjm+olZD5PEKIeOsldDZKz2dfVsqSGutDGDf0QKzAHQ18S3LbyYzZXYcqyZqkJ55PHfqCcVxCqtnsZOPPKwtpE0ZJR/4QxNxkIVg8JloTLRYao3S32/2tcdyCBQl9G3KnInVZTRi1znIxNFlAZOGcxFciL32esHSTrGZ9GRedZa2BxjYr10YysdoUbHbcY2yyyLOyR8TsZAPm4ehCW6lFbQwS2ULvFTc+7rh/3x/2G/O74fgyx+p1otS054C0p7Rmo5klyYhRVamxZ/BLwRn73niYvnWbgTLctWvXgudkreaWuDbLZJ4WR2GtFyTdBV5VqVOPGxAYZbjQOVl5D6c4aqgL7Ss1ZqV8RxHP3ca1iBsxc7JyrxNEDO8Gjg3tFyqVOpEt9IWY/Xv2+Ft6cSPGZmQQYEkvSnQTGt1IGyFecN2lTq1NQayegNq9szUycxShrdR4kl+UKbVwt/GWpNQVKVZPwBC9szPmrcwrmj+0EfJA2Ht1t8uSGiO043TrtqTQFSnvCeh7I6AiBGgR0bEid0I830boA+IjNS4UfdGWuuy4gZwMkWOU4ZRbqa3YnNwJ+byDC+0jtVazE0iN/h1VjhvIyRA5xq05PGf5Bol8wS5oC06UTbJo65RJbVyl1rpxZH6LX991H+JbTHjs7M7vMRhyJVxO3kpN6WyGisVVzQu+ZIS2oE3qqHHcmp7A3VBfI903KM3OeT25Krew21i5MOutcddMZKIJjReHOx+Z9XUflZMaMrtm5zw/S+JFjOnqAJ1ag1QuUh2hvaXGSOW7uB9S42e5XuzE7IqEUTmkzAFm+Tr2gq80kUsR2ldqvAHIwz55Em+g5Mo9VlckjXsIboXyLF/HBCzBVULoPqkfG8dlp767XiSn15hdkULJrDzLF7VykbzQA0bqaFKPjY2JhI4VNxYXF1WPs3IjeFzknU5R5NKFtlIvx5Qab65ohK5o3FCc5euV4MqqXFRG6NhSx4wbkmWiWrVm5RuLzttROWmRkxHaV2qMQE+ePCm00kwSNySTKdI2Bb5CK8/yzZuSS3ASmqk8EbuHbELyJhZZKiqJGzG7Ivk2iM/7ZyvIjIoFFtpPVE3mpIS2Ut8KJbXkjY7ZFUmanfP7zChk5RUr8uGUynCVFtpKPR9CapHQEbsiucYNlOFOnTqlcZ8ZiIzReKTKIicrdAip8ea7vukpxw2U4DAqe05Zr9mMPJJyGa4WQm+Q+rREakwgbDz9xirVhY4beB3IyQor4rB4aCT2SrgdLbSVetZebTvRv6g/VtxA1JDEje12aOe3sUPE8Jyyns9FrkoZzpXkbxokXUudS41Va65xQ9yEUTA6I2psthBJcZavYxJZPLTjhfaVWrJTRdqEUZKfN7sYVJrl65jEFg9RaE+pJUgmUxA1JD03+vOz0izfikl08RCFflPqYePYwtc1bri2+NKIG0qtApJfPESh3wSB0nktdcpxQ2EvX2UWD1HoN0dp8QaBUHHjo7dlcQOr65DxPSdG5k2FFg8F96OqTzyTekhbamkTxhBdkQqKfGEnVC5caFb2k7g+ImGkXtb6mWW0KRBWLiq7eIhCby/1hBHcz26g0M9k2VmrxVeBykXlFw9R6O2lXrYjtZfUqGzEalMgELk2i4codCSpX/7o/j29fYPh4kYtFw9R6MgjtYvMaMAYKG7UdvFQcA/q9oKkNzAC2903BaW5/DH1QZBu/KxcUOiBUreN4A4CABMrD374v7gAdeYIlQtWLcjWUnfT5072GOe7Raou9WN7FiGk0lKvUmSiIfVMAiJP2+l6QlSknitJ5jmKTOog9YJdu01IUKmnWLkgdZP6qM21mixRZFKm1EP2Qm3VU+IZOztJEqDBQ9CTGyMrHp8M+N8r2eOJ/XMn/zvO6hFCCCGEEEIIIYQQQgghhBBCCCGEEEIIIYQQQgghhBBCCCGEEEIIIYQQQgghhBBCCCGEEEJITP4nwACPEoSYP4j7NwAAAABJRU5ErkJggg==' rel='shortcut icon' type='image/png'>";
    /// <summary>
    /// Guards both static fields below, so the result written by Code and the state kept by the
    /// link endpoints are read and replaced atomically across concurrent requests.
    /// </summary>
    private static readonly Lock AuthenticationResponseLock = new Lock();
    
    /// <summary>
    /// The latest authorization outcome; null means nothing is stored yet or a poll has already
    /// taken the finished result.
    /// </summary>
    private static AuthenticationResponse? _googleAuthenticationResponse;

    // The state the last consent link carried. The callback is taken only with it, and only once.
    private static string? _authorizationState;

    [HttpGet]
    public IEnumerable<GoogleAccountResponse> FetchAccounts()
    {
        // An empty or missing type leaves authType null, so the query below gets no type filter.
        var type = Request.GetQueryString("type");
        GoogleAuthorizationType? authType = null;
        
        if (!string.IsNullOrEmpty(type))
        {
            authType = GoogleAuthenticationClient.GetGoogleAuthorizationType(Logger, type);
        }

        // A type that resolves to Unknown is treated like no type at all, so an unrecognised value
        // lists accounts unfiltered rather than returning none.
        var accounts = MainDatabaseSession.Query(authType is { } t && t != GoogleAuthorizationType.Unknown
            ? new FetchGoogleAccountsQuery(authType)
            : new FetchGoogleAccountsQuery(null));
        
        // Only logs when the count is available without enumerating the query result; a lazily
        // produced sequence is never counted here, so an empty one goes unlogged.
        if (accounts.TryGetNonEnumeratedCount(out var accountCount) && accountCount == 0)
        {
            var typeToLog = string.IsNullOrEmpty(type) ? "No Type Supplied" : type;
            Logger.Information("Fetching Google Accounts: No Accounts for {Type}", typeToLog);
        }

        return GoogleAccountResponse.FromMany(accounts);
    }

    [HttpGet]
    public GoogleAccountResponse? Account()
    {
        var googleAccountId = Request.GetQueryString("id").ToInt();
        
        // Ids of zero or below skip the lookup and log; a positive id that matches no row returns
        // null without logging.
        if (googleAccountId > 0)
        {
            var account = GetAccount(googleAccountId);
            
            if (account is not null)
            {
                return GoogleAccountResponse.From(account);
            }
        }
        else
        {
            Logger.Warning("No Google account found for GoogleAccountId {GoogleAccountId}", googleAccountId);
        }

        return null;
    }

    [HttpGet]
    public FetchWebsiteAuditsUsingGoogleAccountQuery.WebsiteAuditsUsingGoogleAccount? FetchAuditsUsingAccount()
    {
        var googleAccountId = Request.GetQueryString("id").ToInt();

        // Non-positive ids return null and log instead of querying.
        if (googleAccountId > 0)
        {
            return MainDatabaseSession.Query(new FetchWebsiteAuditsUsingGoogleAccountQuery(googleAccountId));
        }

        Logger.Warning("No audits found using GoogleAccountId {GoogleAccountId}", googleAccountId);
        return null;
    }

    [HttpGet]
    public IActionResult Delete()
    {
        var googleAccountId = Request.GetQueryString("id").ToInt();

        if (googleAccountId > 0)
        {
            // A missing account still answers 200, so deleting twice gives the caller the same
            // answer.
            var googleAccount = GetAccount(googleAccountId);
            
            if (googleAccount == null)
            {
                Logger.Warning("Google account not found for GoogleAccountId {GoogleAccountId}", googleAccountId);
                return Ok();
            }

            var accountRemover = new GoogleAccountRemover(MainDatabaseSession, Logger);
            
            // Dependent data is removed according to the account's type before the account row is
            // deleted; every type other than Sheets goes through the analytics removal.
            if (googleAccount.Sheets == GoogleAuthorizationType.Sheets)
            {
                accountRemover.RemoveSheetsAccount(googleAccount.Id);
            }
            else
            {
                accountRemover.RemoveAnalyticsAccount(googleAccount.Id);
            }
            
            MainDatabaseSession.ExecuteCommand(new DeleteGoogleAccountCommand(googleAccount));
            // The token is revoked last, with the client picked for this account, once the
            // database no longer holds it.
            GetGoogleAuthenticationClient(googleAccount).Revoke(googleAccount);
        }
        
        return Ok();
    }

    [HttpGet]
    public string AuthorizeUrl()
    {
        var type = Request.GetQueryString("type");
        var authType = GoogleAuthenticationClient.GetGoogleAuthorizationType(Logger, type);
        
        if (authType is null or GoogleAuthorizationType.Unknown)
        {
            // Null or Unknown types stop here, before the status is reset or the settings change.
            throw new ArgumentOutOfRangeException("Unrecognised Google Auth Type: " + type);
        }
        
        // Clears any earlier finished result so polling for this new link cannot pick up the
        // outcome of a previous attempt.
        ResetAuthorizationStatus();

        var currentsettings = GetCurrentSettings();
        // The host and port sent by the front-end are saved because SaveGrantedAccount reads them
        // back in client mode to build the server's SaveGoogleAccount URL.
        currentsettings.ServerHost = Request.GetQueryString("host");
        currentsettings.ServerPort = Request.GetQueryString("port").ToInt();
        SaveSettingsToDatabase(currentsettings);

        var url = GetGoogleAuthenticationClient().CreateAuthorizationUrl(authType.Value);
        // Storing this link's state makes any older consent link stale, since Code accepts only
        // the latest state.
        KeepAuthorizationState(url);

        return url;
    }

    [HttpGet]
    public RedirectResult AuthorizeAnalytics()
    {
        lock (AuthenticationResponseLock)
        {
            // Replaces any earlier result with a fresh response object, so a previous finished
            // outcome is not returned to the next poll.
            _googleAuthenticationResponse = new AuthenticationResponse();
        }

        // Always requests the combined Analytics and Search Console type, unlike AuthorizeUrl,
        // which takes the type from the query.
        var url = GetGoogleAuthenticationClient().CreateAuthorizationUrl(GoogleAuthorizationType.AnalyticsAndSearchConsole);
        KeepAuthorizationState(url);

        return new(url);
    }

    [HttpPost]
    public IActionResult SaveGoogleAccount([FromBody] GoogleAccount googleAccount)
    {
        try
        {
            // Answers the client-mode post from SaveGrantedAccount: 200 on save, 409 when the
            // grant would narrow an existing account, 500 on any exception. The caller turns 409
            // into NarrowingGrantError.
            if (TryInsertOrUpdateGoogleAccount(googleAccount, out var existingAuthType))
            {
                return Ok();
            }

            LogNarrowingRejected(existingAuthType, googleAccount.Sheets);
            return StatusCode(StatusCodes.Status409Conflict);
        }
        catch (Exception e)
        {
            Logger.Error(e, "Failed to InsertOrUpdateGoogleAccount on server for GoogleAccountId {GoogleAccountId}", googleAccount.Id);
            return StatusCode(StatusCodes.Status500InternalServerError);
        }
    }

    // Used by both the authorization callback and the /SaveGoogleAccount endpoint. An existing account with the same email address is
    // updated, otherwise a new one is inserted - unless the new grant would narrow the existing access.
    private bool TryInsertOrUpdateGoogleAccount(GoogleAccount googleAccount, out GoogleAuthorizationType existingAuthType)
    {
        // The lookup passes both the email address and the incoming type.
        var accountByEmail = MainDatabaseSession.Query(
            new GetGoogleAccountByIdEmailAddress(googleAccount.EmailAddress, googleAccount.Sheets));

        // With no existing account this is just the incoming type, so a caller logging a rejection
        // always has a value to report.
        existingAuthType = accountByEmail?.Sheets ?? googleAccount.Sheets;

        // Example: existing Analytics and incoming SearchConsole make GrantCoversExisting return
        // false, so nothing is written and the caller reports the conflict.
        if (accountByEmail is not null && !GrantCoversExisting(accountByEmail.Sheets, googleAccount.Sheets))
        {
            return false;
        }

        // The stored error and failure count are cleared because a successful grant replaces
        // whatever failure state the account had.
        googleAccount.Error = string.Empty;
        googleAccount.FailedCount = 0;

        if (accountByEmail is not null)
        {
            // Taking the existing id makes the update overwrite that row rather than add a second
            // account for the same address.
            googleAccount.Id = accountByEmail.Id;
            MainDatabaseSession.ExecuteCommand(new UpdateGoogleAccountCommand(googleAccount));
        }
        else
        {
            MainDatabaseSession.ExecuteCommand(new InsertGoogleAccountCommand(googleAccount));
        }

        return true;
    }

    // Google sends the user back here once they respond to the consent screen.
    [HttpGet]
    [AllowAnonymous]
    public IActionResult Code()
    {
        // Prefer the state parameter, which carries the auth type the link was generated for, and fall back to the granted scopes.
        var grantedScope = Request.GetQueryString("scope");
        // The state is used twice: for the single-use check and to decode the requested type.
        var state = Request.GetQueryString("state");

        // Only the answer to the consent link this program sent last is taken. Any other callback
        // leaves the accounts and the polled status alone.
        if (!TakeAuthorizationState(state))
        {
            // Because a matching state is consumed, a repeated callback carrying the same state
            // also lands here.
            return HtmlResult(NotAuthorizedPage(AuthenticationFailedError));
        }

        var (requestedType, _) = GoogleAuthenticationClient.StateToGoogleAuthorizationType(state);

        // A state that decodes to a number outside the enum is treated like an unreadable one.
        if (!Enum.IsDefined(requestedType))
        {
            requestedType = GoogleAuthorizationType.Unknown;
        }

        if (requestedType == GoogleAuthorizationType.Unknown && !string.IsNullOrEmpty(grantedScope))
        {
            // The scopes are consulted only when the state gave no type, and only the type from
            // the returned tuple is used.
            requestedType = GoogleAuthenticationClient.ScopeToGoogleAuthorizationType(grantedScope, true).Item1;
        }

        if (requestedType == GoogleAuthorizationType.Unknown)
        {
            Logger.Warning("Google authorization callback: unable to determine the auth type from state or scopes {GrantedScopes}", grantedScope);
            // Each failure from here on records its message before answering, so the polling
            // front-end sees the same error the browser tab shows.
            MarkAuthorizationFinished(UnknownAuthTypeError);
            return HtmlResult(NotAuthorizedPage(UnknownAuthTypeError));
        }

        var authCode = Request.GetQueryString("code");

        // A callback without a code is treated as a cancelled consent; the error parameter is only
        // logged.
        if (string.IsNullOrEmpty(authCode))
        {
            Logger.Warning("No authorization code returned for AuthType {AuthType}: {GoogleError}", requestedType, Request.GetQueryString("error"));
            MarkAuthorizationFinished(CancelledError);
            // The tab gets a neutral page here while the front-end receives CancelledError.
            return HtmlResult("<!DOCTYPE html><html><head><meta charset=\"utf-8\" /><title>Close Tab</title></head><body><p>You can now close this tab.</p></body></html>");
        }
        
        var response = GetGoogleAuthenticationClient().Authenticate(authCode, requestedType);

        if (!response.IsAuthenticated)
        {
            Logger.Information("Google Account Not Authenticated: {ErrorCode}", response.Error);
            // Falls back to the generic message when authentication failed without any error text.
            MarkAuthorizationFinished(string.IsNullOrEmpty(response.Error) ? AuthenticationFailedError : response.Error);

            var failureMessage = $@"<html><body>
                                        <h1>Authentication Error</h1>
                                        <p>Dalrotix was not able to gain the required authentication for your Google account. Please read our <a href='https://dalrotix.com/documentation/mastering-dalrotix/how-to-export-files-to-google-sheets/?utm_source=app&utm_medium=help#help'>troubleshooting documentation</a>, then try to add it again.<p>
                                        <p>If you are still having problems, please take a screenshot of this screen and email it to support@dalrotix.com so we can help.<p>
                                        </body></html>";

            return HtmlResult(failureMessage);
        }

        var googleAccount = response.GoogleAccount!;
        // The scope stored on the token response is preferred; the scope from the callback URL is
        // used only when that one is blank.
        var grantDecision = DecideGrant(requestedType, googleAccount.Scope, grantedScope);

        if (grantDecision.Error is not null)
        {
            Logger.Warning(
                "Google grant rejected: requested {RequestedAuthType}, granted scopes {GrantedScopes}",
                requestedType,
                grantDecision.GrantedScope);
            MarkAuthorizationFinished(grantDecision.Error);
            return HtmlResult(NotAuthorizedPage(grantDecision.Error));
        }

        // The account's type is overwritten with the type DecideGrant resolved, so the saved type
        // follows the grant and not only the request.
        googleAccount.Sheets = grantDecision.Type;

        // Returns null on success or the message to show, whether the save ran locally or through
        // the server.
        var saveError = SaveGrantedAccount(googleAccount);

        if (saveError is not null)
        {
            MarkAuthorizationFinished(saveError);
            return HtmlResult(NotAuthorizedPage(saveError));
        }

        // A null error marks the result authenticated with no message.
        MarkAuthorizationFinished();

        var pageContent = $@"<html><head>
<meta charset='utf-8' />
<title>Account has been authorized successfully</title>
{FaviconLink}
</head><body>
<p>The account has been authorized, you can now close this tab.<p>
</body></html>";

        return HtmlResult(pageContent);
    }
    
    [HttpGet]
    public bool Finished()
    {
        // Consumes the stored result like Status does but passes on only the flag, so the error of
        // a finished attempt is dropped for callers of this endpoint.
        return TakeAuthorizationStatus().Finished;
    }

    [HttpGet]
    public GoogleAuthorizationStatusResponse? Status()
    {
        // Returns the finished flag and error together; once a finished result has been returned,
        // later calls report unfinished.
        return TakeAuthorizationStatus();
    }

    [HttpGet]
    public IActionResult Start()
    {
        const string pageContent = @"<!DOCTYPE html><html><head><meta charset=""utf-8"" /><title>Loading</title></head><body><p>Loading....</p></body></html>";
        return HtmlResult(pageContent);
    }

    internal static bool GrantCoversExisting(GoogleAuthorizationType existing, GoogleAuthorizationType granted)
    {
        // Any pair involving a type other than Unknown, Analytics or SearchConsole is accepted,
        // Sheets included, so only those three are checked for narrowing.
        if (!IsAnalyticsOrSearchConsole(existing) || !IsAnalyticsOrSearchConsole(granted))
        {
            return true;
        }

        // Each access the existing type holds must also be held by the granted one. Example:
        // existing Unknown counts as both, so granting Analytics drops Search Console and fails.
        // Existing Analytics with granted Unknown passes both halves.
        return (!GrantsAnalytics(existing) || GrantsAnalytics(granted)) && (!GrantsSearchConsole(existing) || GrantsSearchConsole(granted));
    }

    private static bool IsAnalyticsOrSearchConsole(GoogleAuthorizationType type)
        => GrantsAnalytics(type) || GrantsSearchConsole(type);

    /// <summary>
    /// Unknown counts as granting analytics here and as granting search console below.
    /// </summary>
    private static bool GrantsAnalytics(GoogleAuthorizationType type)
        => type is GoogleAuthorizationType.Unknown or GoogleAuthorizationType.Analytics;

    private static bool GrantsSearchConsole(GoogleAuthorizationType type)
        => type is GoogleAuthorizationType.Unknown or GoogleAuthorizationType.SearchConsole;

    private void LogNarrowingRejected(GoogleAuthorizationType existingAuthType, GoogleAuthorizationType grantedAuthType)
    {
        Logger.Warning(
            "Google re-authorisation rejected: existing {ExistingAuthType} access would narrow to {GrantedAuthType}",
            existingAuthType,
            grantedAuthType);
    }

    /// <summary>
    /// Error is null exactly when Accepted is true; GrantedScope is kept for logging.
    /// </summary>
    internal readonly record struct GrantDecision(GoogleAuthorizationType Type, bool Accepted, string? Error, string? GrantedScope);

    internal static GrantDecision DecideGrant(GoogleAuthorizationType requested, string? tokenScope, string? urlScope)
    {
        // Example: a token scope of only spaces is blank, so the callback URL's scope is resolved
        // instead; a non-blank token scope wins even when the URL also carries one.
        var grantedScope = string.IsNullOrWhiteSpace(tokenScope) ? urlScope : tokenScope;
        var (type, granted) = GoogleAuthenticationClient.ResolveGrantedAuthorizationType(requested, grantedScope);

        return new GrantDecision(type, granted, granted ? null : RejectedGrantErrorFor(requested), grantedScope);
    }

    /// <summary>
    /// Only Sheets gets the message asking for both Sheets and Drive permissions. Every other type
    /// gets the general one.
    /// </summary>
    internal static string RejectedGrantErrorFor(GoogleAuthorizationType requested)
        => requested == GoogleAuthorizationType.Sheets ? RejectedSheetsGrantError : RejectedGrantError;

    /// <summary>
    /// Null is passed when the request threw, so that case also gets SaveFailedError; only 409
    /// Conflict gives the narrowing message.
    /// </summary>
    internal static string SaveFailureErrorFor(HttpStatusCode? status)
        => status == HttpStatusCode.Conflict ? NarrowingGrantError : SaveFailedError;

    internal static void MarkAuthorizationFinished(string? error = null)
    {
        // The result is built outside the lock and published by a single reference swap under it.
        var response = new AuthenticationResponse
        {
            IsFinished = true,
            IsAuthenticated = error is null,
            Error = error,
        };

        lock (AuthenticationResponseLock)
        {
            _googleAuthenticationResponse = response;
        }
    }

    // This is what the front-end polls on.
    internal static GoogleAuthorizationStatusResponse TakeAuthorizationStatus()
    {
        // A finished result is handed back once and then cleared. Until Code records one, or when
        // nothing is stored, each poll reports unfinished with no error.
        lock (AuthenticationResponseLock)
        {
            var response = _googleAuthenticationResponse;
            
            if (response is null || response.IsFinished == false)
            {
                return new GoogleAuthorizationStatusResponse
                {
                    Finished = false
                };
            }

            _googleAuthenticationResponse = null;
            
            return new GoogleAuthorizationStatusResponse
            {
                Finished = true,
                Error = response.Error
            };
        }
    }

    internal static void ResetAuthorizationStatus()
    {
        lock (AuthenticationResponseLock)
        {
            // Only the result is cleared; the kept state is left as it is.
            _googleAuthenticationResponse = null;
        }
    }

    private static void KeepAuthorizationState(string url)
    {
        // If the generated link carries no state parameter, this stores null and
        // TakeAuthorizationState then rejects every callback.
        var state = System.Web.HttpUtility.ParseQueryString(new Uri(url).Query)["state"];

        lock (AuthenticationResponseLock)
        {
            _authorizationState = state;
        }
    }

    /// <summary>
    /// True, once, for the state the last consent link carried.
    /// </summary>
    private static bool TakeAuthorizationState(string? state)
    {
        lock (AuthenticationResponseLock)
        {
            // The comparison is ordinal and exact. An empty or missing kept state rejects every
            // callback, so none is accepted before a link has been generated.
            if (string.IsNullOrEmpty(_authorizationState) || !string.Equals(_authorizationState, state, StringComparison.Ordinal))
            {
                return false;
            }

            // Clearing on a match makes the state single-use.
            _authorizationState = null;
            return true;
        }
    }

    private string? SaveGrantedAccount(GoogleAccount googleAccount)
    {
        var settings = GetCurrentSettings();

        // In client mode the account is not saved locally but posted to the server stored in
        // settings, and that server's answer decides the message.
        if (settings.Mode == Mode.Client)
        {
            var googleAccountJson = JsonHelper.Serialize(googleAccount, DefaultJsonSerializerOptions.Default);
            // Uses the host and port that AuthorizeUrl saved from the front-end's query.
            var url = $"{settings.ServerHost}:{settings.ServerPort}/GoogleAuthorization/SaveGoogleAccount";

            try
            {
                var config  = WebRequesterConfig.Create(settings);
                var result  = HttpRequester.PostJson(new Uri(url), config, googleAccountJson);

                // Success needs both no exception and a 2xx status: 204 succeeds, while 409 and
                // 500 fall through.
                if (result.Exception == null && (int)result.StatusCode is >= 200 and < 300)
                {
                    return null;
                }

                if (result.StatusCode == HttpStatusCode.Conflict)
                {
                    Logger.Warning("SaveGoogleAccount rejected by the server: URL = {Url} Status = {StatusCode}", url, (int)result.StatusCode);
                }
                else
                {
                    Logger.Warning(result.Exception, "SaveGoogleAccount failed: URL = {Url} Status = {StatusCode}", url, (int)result.StatusCode);
                }

                // Example: 409 Conflict with no exception gives NarrowingGrantError; a 500, or any
                // result carrying an exception, gives SaveFailedError.
                return SaveFailureErrorFor(result.Exception != null ? null : result.StatusCode);
            }
            catch (Exception e)
            {
                // Exceptions from building the config or the Uri, or from the request itself, end
                // here with the generic message.
                Logger.Warning(e, "SaveGoogleAccount Error: URL = {Url} Server Host = {Host} Server Port = {ServerPort}", url, settings.ServerHost, settings.ServerPort);
                return SaveFailedError;
            }
        }

        try
        {
            // Outside client mode, the same insert-or-update rule as the server endpoint runs
            // directly.
            if (TryInsertOrUpdateGoogleAccount(googleAccount, out var existingAuthType))
            {
                return null;
            }

            LogNarrowingRejected(existingAuthType, googleAccount.Sheets);
            return NarrowingGrantError;
        }
        catch (Exception e)
        {
            Logger.Error(e, "Failed to save Google account for AuthType {AuthType}", googleAccount.Sheets);
            return SaveFailedError;
        }
    }

    /// <summary>
    /// The message is HTML-encoded because it can be the error text returned by authentication, not
    /// only one of the constants above.
    /// </summary>
    private static string NotAuthorizedPage(string message) => $@"<html><head>
<meta charset='utf-8' />
<title>Account has failed authorization</title>
{FaviconLink}
</head><body>
<p>{WebUtility.HtmlEncode(message)} If this issue persists, please contact support@dalrotix.com.<p>
</body></html>";

    /// <summary>
    /// Callers treat a null result as a missing account.
    /// </summary>
    private GoogleAccount? GetAccount(int id) => MainDatabaseSession.Query(new GetGoogleAccountByIdQuery(id));
}
