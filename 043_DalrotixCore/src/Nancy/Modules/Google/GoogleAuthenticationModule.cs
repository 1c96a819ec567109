/*
 * Serves the HTTP endpoints that add, list, revoke and delete Google accounts through an OAuth
 * flow, storing them through the main database session. Authorize or AuthorizeUrl sends the user
 * to Google's consent page. Google calls back on Code, which exchanges the code for an account and
 * inserts or updates it. A separate caller polls Finished to learn when the callback has
 * completed. The authentication client and the in-progress response are static, so every module
 * instance and request share one client and one pending flow.
 */
using Nancy;
using Nancy.Responses;
using Dalrotix.Core.Data;
using Dalrotix.Core.Google;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Queries;
using System;
using System.Collections.Generic;

namespace Dalrotix.Core.Nancy.Modules.Google
{
    internal class GoogleAuthenticationModule : BaseModule
    {
        #region Fields

        /// <summary>
        /// Filled by InitGoogleCredentials from the credentials server only when the shared client
        /// is first built; the two sets are kept separate because the client takes plain and Sheets
        /// credentials as distinct arguments.
        /// </summary>
        private GoogleCredentials _googleCredentials = null;
        private GoogleCredentials _googleSheetsCredentials = null;
        private readonly MainDatabaseSession _mainDatabaseSession;
        private readonly Application _application;
        /// <summary>
        /// Shared state of the single in-progress OAuth flow: Authorize resets it, Code fills and
        /// finishes it, and Finished clears it once it has been reported, so only one flow can be
        /// tracked at a time.
        /// </summary>
        private static AuthenticationResponse _googleAuthenticationResponse;
        /// <summary>
        /// Built once and then reused by every request, so the port and credentials seen on the
        /// first use stay in effect for the process.
        /// </summary>
        private static GoogleAuthenticationClient _googleAuthenticationClient = null;

        #endregion

        #region Constructors

        /// <summary>
        /// The database session is required and throws when null, while application is stored as
        /// given; each route maps a relative path to a handler below, and Code is bound to both GET
        /// and POST so the callback works whichever verb arrives.
        /// </summary>
        public GoogleAuthenticationModule(MainDatabaseSession mainDatabaseSession, Application application, ILogger logger)
            : base(mainDatabaseSession, logger, "GoogleAuthorization")
        {
            if (mainDatabaseSession == null)
            {
                throw new ArgumentNullException(nameof(mainDatabaseSession));
            }

            _mainDatabaseSession = mainDatabaseSession;
            _application = application;

            Get["/"] = _ => string.Empty;
            Get["/Account"] = Account;
            Get["/AuthorizeUrl"] = AuthorizeUrl;
            Get["/Authorize"] = Authorize;
            Get["/Revoke"] = Revoke;
            Post["/Code"] = Code;
            Get["/Code"] = Code;
            Get["/FetchAccounts"] = FetchAccounts;
            Get["/Finished"] = Finished;
            Get["/Start"] = Start;
            Get["/Delete"] = Delete;
            Get["/FetchAuditsUsingAccount"] = FetchAuditsUsingAccount;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Lazily creates the shared client on first access, fetching credentials just before so
        /// the constructor receives populated values. The port comes from the current request URL
        /// and falls back to 10401 when the URL has none, so this property needs an active Request.
        /// </summary>
        public GoogleAuthenticationClient GoogleAuthenticationClient
        {
            get
            {
                if (_googleAuthenticationClient == null)
                {
                    InitGoogleCredentials();

                    _googleAuthenticationClient =
                        new GoogleAuthenticationClient(Request.Url.Port.GetValueOrDefault(10401), _googleCredentials, _googleSheetsCredentials);
                }

                return _googleAuthenticationClient;
            }
        }

        #endregion

        #region Methods

        private Response FetchAccounts(dynamic o)
        {
            // Left nullable so a missing "sheets" query value is passed on as null rather than
            // forced to false.
            bool? sheets = Request.Query["sheets"];

            var accounts = _mainDatabaseSession.Query(new FetchGoogleAccountsQuery(sheets));

            // A null query result is turned into an empty JSON array so callers always receive a
            // list.
            if (accounts == null)
            {
                return Response.AsJson(new List<GoogleAccount>());
            }

            return Response.AsJson(accounts);
        }

        private Response Account(dynamic o)
        {
            // Stays dynamic so a missing id can be tested against null before the explicit int
            // cast.
            var id = Request.Query["id"];

            if (id != null)
            {
                return Response.AsJson(GetAccount((int)id));
            }

            // Without an id no response object is built at all.
            return null;
        }

        private Response FetchAuditsUsingAccount(dynamic o)
        {
            // Converted straight to int; only a positive id triggers the query, and anything else
            // returns an empty 200 response.
            int id = Request.Query["id"];

            if (id > 0)
            {
                return Response.AsJson(_mainDatabaseSession.Query(new FetchWebsiteAuditsUsingGoogleAccountQuery(id)));
            }

            return new Response {StatusCode = HttpStatusCode.OK};
        }

        private GoogleAccount GetAccount(int id)
        {
            return _mainDatabaseSession.Query(new GetGoogleAccountByIdQuery(id));
        }

        /// <summary>
        /// Looks the account up first; an unknown id ends with a plain 200 and no event. Otherwise
        /// audits are detached from the account with the command that matches its Sheets flag, the
        /// account is deleted, and finally its access token is revoked with Google, using the token
        /// still held on the loaded object.
        /// </summary>
        private Response Delete(dynamic o)
        {
            var id = Request.Query["id"];

            if (id != null)
            {
                GoogleAccount account = GetAccount((int)id);

                if (account == null)
                {
                    return new Response {StatusCode = HttpStatusCode.OK};
                }

                _application.AddUserEvent("Delete Google Account");

                if (account.Sheets)
                {
                    _mainDatabaseSession.Execute(new RemoveGoogleSheetsAccountFromWebsiteAuditsCommand(account.Id));
                }
                else
                {
                    _mainDatabaseSession.Execute(new RemoveGoogleAccountFromWebsiteAuditsCommand(account.Id));
                }
                
                _mainDatabaseSession.Execute(new DeleteGoogleAccountCommand(account));

                GoogleAuthenticationClient.Revoke(account.AccessToken);
            }

            return new Response {StatusCode = HttpStatusCode.OK};
        }

        /// <summary>
        /// Records the user event as soon as an id is present, even if no account is then found;
        /// the stored account itself is left in the database, and only its token is revoked.
        /// </summary>
        private Response Revoke(dynamic o)
        {
            var id = Request.Query["id"];

            if (id != null)
            {
                _application.AddUserEvent("Revoke Google Account");

                GoogleAccount account = GetAccount((int)id);

                if (account != null)
                {
                    GoogleAuthenticationClient.Revoke(account.AccessToken);
                }
            }

            return new Response { StatusCode = HttpStatusCode.OK };
        }

        private Response AuthorizeUrl(dynamic o)
        {
            bool? sheets = Request.Query["sheets"];

            // A missing "sheets" value becomes false, so the URL requests the non-Sheets scope by
            // default.
            return Response.AsJson(GoogleAuthenticationClient.CreateAuthorizationUrl(sheets.GetValueOrDefault()));
        }

        private Response Authorize(dynamic o)
        {
            bool? sheets = Request.Query["sheets"];

            // Starting a new flow replaces any earlier pending result, so Finished reports only on
            // the flow started here.
            _googleAuthenticationResponse = new AuthenticationResponse();
            return new RedirectResponse(GoogleAuthenticationClient.CreateAuthorizationUrl(sheets.GetValueOrDefault()));
        }

        private Response Code(dynamic o)
        {
            string code = Request.Query["code"];
            string scope = Request.Query["scope"];
            // The Sheets flag is derived from the granted scope rather than the request: a scope
            // containing "auth/spreadsheets" gives true, while a missing scope yields a null
            // comparison and so false.
            bool hasSheets = scope?.IndexOf("auth/spreadsheets") >= 0;

            if (!string.IsNullOrEmpty(code))
            {
                // Exchanges the one-time code for tokens and account details; the result replaces
                // any pending response, so Finished sees this outcome.
                _googleAuthenticationResponse = GoogleAuthenticationClient.Authenticate(code, hasSheets);

                if (_googleAuthenticationResponse.IsAuthenticated)
                {
                    _googleAuthenticationResponse.GoogleAccount.Sheets = hasSheets;

                    // Existing accounts are matched by email address together with the Sheets
                    // flag, so the same address can exist once as a plain account and once as a
                    // Sheets account.
                    GoogleAccount account = _mainDatabaseSession.Query(new GetGoogleAccountByIdEmailAddress(_googleAuthenticationResponse.GoogleAccount.EmailAddress, hasSheets));

                    const string close = @"<html><head>
                                                <meta charset='utf-8' />
                                                <title>Account has been authorized successfully</title>
                                                <link href='data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAALQAAAC0CAYAAAA9zQYyAAAAGXRFWHRTb2Z0d2FyZQBBZG9iZSBJbWFnZVJlYWR5ccllPAAADgpJREFUeNrsnUFoVVcax897vFmMixKKtosWSWAKOotpjJvCVBqhVJiVQncK8zJgtkaZjSLTWEQ3g4lbhUkKuivE1YDd+EAHZmOSdqHCDBjFWUyVScaCs5jCm/t/OddJny/JPd/5zrnn3vx/8Ii1Jnnvvt8793+/c853jSGEEEIIIYQQQgghhBBCCCGEEEIIIYQQQgghhBBCCCGEEEIIIYQQQgghhBBCCCGEEEIIIYTUkwYPQXp0u93R7MuQfYzav/7Q/vdG1rLHt9njVqPRWOaRI0nImz2mssdC9njclYPvbfOIkjIkHrISL3X1WbIjPCHBRR7OHnPZY7UbFvz8KR5xElrk2CDGDPEdIFUXuT+CUGpSeZEpNamdyJSaiKsWM930odRkW5GnI1QtVC8U6/yecKZQLnM7+/JF9hgO/bte/teYBz+s//nBy+y/fzTms3eM+eVb4h8532g0Jig0yaelZ7LHeIif//U/ssez9T//9V9b/9upD7LHL8S/6kIm9TSF3sHxworcDvU7JheN+eafxf/9Wz8z5rtPvX7lRCb1fJ3epyZVLSQzZt0eh5QZI7OLzHkU8WSubtPkFHprkcex6MeOzEGrA39acf8ejwy9kTt1kppCDxZ52FYD7sS46Hv2n/WLPVc+f0/l1w/VSWoK3ZeTUYaz8eJorN/rGjVyPntX7SkM2fgxRKHrIzPy8ZJZL8VFRRo33v+56tMYtSP1EIWutshYYI9oMRcjXvSDqIHIUVLcqJ3UzR0sMuLFnB2Vx8t6HqhulBw3aiV1c4fKrFqGe/Hihbl69Wq0/AyZleNGbaRu7TCRxzWjxatXr8zt27d7j/3790eLGwFH50FSH240GmsUOi2RIfCMZuXi/v375ubNm73RGYyNjcWLG+/IziK7d++WSI3jNkGhE8nJ2ZcpzcrF06dPeyI/fPjwJ39/8ODBaHEDU96unD9/3hw/ftwcOnTI9Vvb2XE0VVnM1KqxzG2juBoO8WJhYaEXL/qBzLt27XKWOVbcwNkEz//69eu95yn48FVG6lYNRVZfDQeJITOkGIQkbognUwRxY3Fx8fWfIfWePXvM3r17ayl1s0Yiq5fhHj161DtVI2JsJrNwxDPffO/+fFB7lsQNjNAbzzSXLl3qRScBbXuMKXRgmYOU4Yq88dK4IVkp5xM3+uNTXaVuVlxk1dVweU7GqLxxVNuKWHEDI7NE6Hv37m36Wj2lblNoPZHVV8NBYIi8VVYuM25IsjNex1YfTE+p51KUulkxkdVXw+HNvHz5ci9i5DXlokhLdTHjRhHpIbXra09V6maFZG4bxdVweCNxsYdRub+mXJRYkynSuLGxurHdsZidnS18ZkpZ6mYFRFZfDYcy3JkzZwbWlIsiiRsYmUWTKQHixqAzFUbqqkvdTFjkUspwQePG97Lf9fn7YeJGHaVuJipzaWW4ohw5ciRKdQOr6j56W6+6EVjqmbK3cjUTE7n0MlwRsMjHdaZNHDfelX2ApdcFnlKXvj+xmYjISZThkowb78k+yL7kUgsoVepmySInVYYrimDFmjhuSFoV4Oxx8uRJlWOJtR9VkrpVoszIx1FWw2kiiRtYVRcrbvR/6IRCvubu3bu9r4IPSC714Zh36GqVIHL01XCaMmNNcYzRWRo3EpX6QCb1Sq2EDtEbDmW4GzduqFUuNgM1Z1Q1jh07Jvp+yWQKooZGZyRIjeiFD3yJUi/E2srViiRzvmtEZdMl3iDUkjUrF1sJgVHZdUXdxrhRYlekHvgg4pjlUpYgdbT9ia3AIiNWBNmUGjpeYNMr3jjBPjyVuKG9ETaXUENqHBPB2SqK1K1AIg+bwJtSQ+bkyclJs2/fPpWfJ40bIdoUaEmN+ILjJKj2BJe6FUDmaRNhU2qInIxRRzIDmHLcGCS16zqPQeQXmqlJ3VIUedTGC5XaY6wyXJ4xIbI0J2uOziHixiCpnz9/7n0x7St19jig/doaijLf0broi1WGw4wfLvh8c/JmfNxx39mNuPHnX4e/UPdc3P/GB0Qy2WQC3OulkZLMscpwmBg5ceKEWk4eBKLGb/7i/n1//FXYyFF3qRueMuPib8lX5lhluPzqXHjgnfjyoaxNLu6ZItnZnYLU586dkw4SalL7Co2RedznYMYow+UTIyFysmbcQHa+Nmai47lk9CfHGVILen6oSd3wkLltLwJFxCrDYTTGqBwqJ1c1biQq9Wwm9emyhF6VRI1YZThMjEDkkDm56nEjUamPZVLfiiq0ZHSOuRoOlQvJmuWdGDcSlBq16RFpjVoqtFN2xsyUxj6+IjlZuoBIC0x1Ty66f1+ZcWNQHJQ2cFeSWpynGwKZETNWi/57iBx6VPZdQKTJ779zn1BRuCOsOhiEfJed5lJfuXJF8t6MSJacSnasFJ4JRF05pMzIyRcvXuzVQFOQuTdCR+qKFBoMEhq7XvKyoODsfEry+yRCF44amCQJlZNxKjt79qz0wiNY3IjVFalKUgtz+dFYQhcC5TjtGT+MwogWOIWVUb0oIrQr0q5IMaXWuC4RbLodluxJlAj9YVGhNcEFH0TWXA3HuFEMrdlVSO24c8ZZ6OQ7+IdeQMS4UQyttdS4pnIY8YdjjNDfFvlHGtk2X6OcuswgZhPGMuOH78U3cnTIxWfBMjReuOTefYOukEOvvvNF2hUplbpzkfiYt1LTmEtw+BmfxBC645K9NF68R//iZLNzFYQO1UrNgeUYQhf+JahEaEnt0b84yeqGtCtSLJCVQ7VSc6hQ/Tu40HaO3WmU1rpC1jrlpRA3Us3OmAxDKzXMEoY4Kzq6sBZcaMtXrlfIdZW6LnEjvzEnjm+olZD5PEKIeOsldDZKz2dfVsqSGutDGDf0QKzAHQ18S3LbyYzZXYcqyZqkJ55PHfqCcVxCqtnsZOPPKwtpE0ZJR/4QxNxkIVg8JloTLRYao3S32/2tcdyCBQl9G3KnInVZTRi1znIxNllAZOGcxFciL32esHSTrGZ9GRedZa2BxjYr10YysdoUbHbcY2yyyLOyR8TsZAPm4ehCW6lFbQwS2ULvFTc+7rh/3x/2G/O74fgyx+p1otS054C0p7Rmo5klyYhRVamxZ/BLwRn73niYvnWbgTLctWvXgudkreaWuDbLZJ4WR2GtFyTdBV5VqVOPGxAYZbjQOVl5D6c4aqgL7Ss1ZqV8RxHP3ca1iBsxc7JyrxNEDO8Gjg3tFyqVOpEt9IWY/Xv2+Ft6cSPGZmQQYEkvSnQTGt1IGyFecN2lTq1NQayegNq9szUycxShrdR4kl+UKbVwt/GWpNQVKVZPwBC9szPmrcwrmj+0EfJA2Ht1t8uSGiO043TrtqTQFSnvCeh7I6AiBGgR0bEid0I830boA+IjNS4UfdGWuuy4gZwMkWOU4ZRbqa3YnNwJ+byDC+0jtVazE0iN/h1VjhvIyRA5xq05PGf5Bol8wS5oC06UTbJo65RJbVyl1rpxZH6LX991H+JbTHjs7M7vMRhyJVxO3kpN6WyGisVVzQu+ZIS2oE3qqHHcmp7A3VBfI903KM3OeT25Krew21i5MOutcddMZKIJjReHOx+Z9XUflZMaMrtm5zw/S+JFjOnqAJ1ag1QuUh2hvaXGSOW7uB9S42e5XuzE7IqEUTmkzAFm+Tr2gq80kUsR2ldqvAHIwz55Em+g5Mo9VlckjXsIboXyLF/HBCzBVULoPqkfG8dlp767XiSn15hdkULJrDzLF7VykbzQA0bqaFKPjY2JhI4VNxYXF1WPs3IjeFzknU5R5NKFtlIvx5Qab65ohK5o3FCc5euV4MqqXFRG6NhSx4wbkmWiWrVm5RuLzttROWmRkxHaV2qMQE+ePCm00kwSNySTKdI2Bb5CK8/yzZuSS3ASmqk8EbuHbELyJhZZKiqJGzG7Ivk2iM/7ZyvIjIoFFtpPVE3mpIS2Ut8KJbXkjY7ZFUmanfP7zChk5RUr8uGUynCVFtpKPR9CapHQEbsiucYNlOFOnTqlcZ8ZiIzReKTKIicrdAip8ea7vukpxw2U4DAqe05Zr9mMPJJyGa4WQm+Q+rREakwgbDz9xirVhY4beB3IyQor4rB4aCT2SrgdLbSVetZebTvRv6g/VtxA1JDEje12aOe3sUPE8Jyyns9FrkoZzpXkbxokXUudS41Va65xQ9yEUTA6I2psthBJcZavYxJZPLTjhfaVWrJTRdqEUZKfN7sYVJrl65jEFg9RaE+pJUgmUxA1JD03+vOz0izfikl08RCFflPqYePYwtc1bri2+NKIG0qtApJfPESh3wSB0nktdcpxQ2EvX2UWD1HoN0dp8QaBUHHjo7dlcQOr65DxPSdG5k2FFg8F96OqTzyTekhbamkTxhBdkQqKfGEnVC5caFb2k7g+ImGkXtb6mWW0KRBWLiq7eIhCby/1hBHcz26g0M9k2VmrxVeBykXlFw9R6O2lXrYjtZfUqGzEalMgELk2i4codCSpX/7o/j29fYPh4kYtFw9R6MgjtYvMaMAYKG7UdvFQcA/q9oKkNzAC2903BaW5/DH1QZBu/KxcUOiBUreN4A4CABMrD374v7gAdeYIlQtWLcjWUnfT5072GOe7Raou9WN7FiGk0lKvUmSiIfVMAiJP2+l6QlSknitJ5jmKTOog9YJdu01IUKmnWLkgdZP6qM21mixRZFKm1EP2Qm3VU+IZOztJEqDBQ9CTGyMrHp8M+N8r2eOJ/XMn/zvO6hFCCCGEEEIIIYQQQgghhBBCCCGEEEIIIYQQQgghhBBCCCGEEEIIIYQQQgghhBBCCCGEEEJITP4nwACPEoSYP4j7NwAAAABJRU5ErkJggg==' rel='shortcut icon' type='image/png'>
                                                </head><body>
                                                <p>The account has been authorized, you can now close this tab.<p>
                                                </body></html>";

                    if (account != null)
                    {
                        // Copying the stored Id makes the update overwrite the existing row
                        // instead of creating a duplicate.
                        _googleAuthenticationResponse.GoogleAccount.Id = account.Id;

                        _mainDatabaseSession.Execute(new UpdateGoogleAccountCommand(_googleAuthenticationResponse.GoogleAccount));
                    }
                    else
                    {
                        _application.AddUserEvent("Add Google Account");

                        _mainDatabaseSession.Execute(
                            new InsertGoogleAccountCommand(_googleAuthenticationResponse.GoogleAccount));
                    }

                    // Set only after the insert or update has run, so a poller that sees Finished
                    // return true can read the saved account.
                    _googleAuthenticationResponse.IsFinished = true;

                    return Response.AsHtml(close);
                }

                // A failed exchange still counts as finished, so the poller stops waiting; a
                // fallback page is shown in place of the success page.
                _googleAuthenticationResponse.IsFinished = true;
                return Response.AsHtml(
                    "<html><body><p>If you see this...please take a screenshot and send it to support@helpdesk.example. When you're done, restart Dalrotix. Hopefully your new account has now been added!<p></body></html>");
            }

            // No code means the consent was not completed; a Cancelled result is created only when
            // no flow was pending, and a pending one is just marked finished with its state kept.
            if (_googleAuthenticationResponse == null)
            {
                _googleAuthenticationResponse = new AuthenticationResponse();
                _googleAuthenticationResponse.Error = "Cancelled";
                _googleAuthenticationResponse.IsAuthenticated = false;
            }

            _googleAuthenticationResponse.IsFinished = true;

            return new Response {StatusCode = HttpStatusCode.OK};
        }

        /// <summary>
        /// Polling endpoint: returns true exactly once per finished flow, because the shared
        /// response is cleared at that point; later polls return false until another flow finishes.
        /// </summary>
        private Response Finished(dynamic o)
        {
            if (_googleAuthenticationResponse == null)
            {
                return Response.AsJson(false);
            }

            if (_googleAuthenticationResponse.IsFinished)
            {
                _googleAuthenticationResponse = null;

                return Response.AsJson(true);
            }

            return Response.AsJson(false);
        }

        private Response Start(dynamic o)
        {
            // Static placeholder page returned while the real authorization page is being
            // prepared.
            return Response.AsHtml("<!DOCTYPE html><html><head><meta charset=\"utf-8\" /><title>Loading</title></head><body><p>Loading....</p></body></html>");
        }

        /// <summary>
        /// Contacts the credentials server when either set is missing and replaces both sets from
        /// one response, so the two always come from the same fetch.
        /// </summary>
        private void InitGoogleCredentials()
        {
            if (_googleCredentials == null || _googleSheetsCredentials == null)
            {
                GoogleCredentialsClient googleCredentialsClient = new GoogleCredentialsClient();
                GoogleCredentialsResponse googleCredentialsResponse = googleCredentialsClient.GetGoogleCredentialsFromServer();

                _googleCredentials = googleCredentialsResponse.GoogleCredentials;
                _googleSheetsCredentials = googleCredentialsResponse.GoogleSheetsCredentials;
            }
        }

        #endregion
    }
}
