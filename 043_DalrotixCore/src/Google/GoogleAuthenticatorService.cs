/*
 * Runs a background job that refreshes stored Google account tokens. The constructor takes a
 * logger and a writable main database session, and sets up a one-shot 30-minute timer that starts
 * out disabled. Each time the timer fires, the job loads the accounts, tries to refresh each one,
 * and saves the outcome. A finally block then starts the timer again, so checks repeat 30 minutes
 * after the previous run ends. Stop unhooks, stops and disposes the timer and then clears the
 * field.
 */
using System;
using System.Timers;
using Timer = System.Timers.Timer;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Google
{
    public class GoogleAuthenticatorService
    {
        private Timer _processTimer;

        private readonly IMainDatabaseSession _mainDatabaseSession;
        private readonly ILogger _logger;

        public GoogleAuthenticatorService()
        {
            _logger = LoggerInstance.LokiLogger;
            _mainDatabaseSession = MainDatabaseSessionFactory.CreateWriteableSession();
            
            InitProcessTimer();
        }

        public void Start()
        {
        }

        public void Stop()
        {
            _processTimer.Elapsed -= ProcessTimerOnElapsed;
            _processTimer.Stop();
            _processTimer.Dispose();
            _processTimer = null;
        }

        private void InitProcessTimer()
        {
            _logger?.Information("Starting Google Authenticator service.");
            _processTimer = new Timer();
            // AutoReset is off, so runs cannot overlap; CheckTokens restarts the timer itself once
            // each run is done.
            _processTimer.AutoReset = false;
            _processTimer.Enabled = false;
            _processTimer.Interval = TimeSpan.FromMinutes(30).TotalMilliseconds;
            _processTimer.Elapsed += ProcessTimerOnElapsed;
        }

        private void ProcessTimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            CheckTokens();
        }

        private void CheckTokens()
        {
            try
            {
                _logger?.Information("Checking Google Auth Tokens");

                var accounts = _mainDatabaseSession
                    .Query(new FetchGoogleAccountsQuery());
                ReauthAccounts(accounts);
            }
            catch (Exception e)
            {
                // Any failure, including one in the account query, is logged at fatal level, and
                // the finally block still runs.
                LoggerInstance.LokiLogger.Fatal(e, "Refreshing Google Account tokens");
            }
            finally
            {
                // The null check is needed because Stop clears the field. After Stop, a check that
                // is still running does not restart the timer.
                _processTimer?.Start();
            }
        }

        private void ReauthAccounts(System.Collections.Generic.IEnumerable<GoogleAccount> accounts)
        {
            foreach (var account in accounts)
            {
                // Accounts that have failed three or more times, or that have no refresh token,
                // are only logged and are not saved.
                if (account.FailedCount >= 3 || account.RefreshToken.IsNullOrEmpty())
                {
                    _logger.Error("[GoogleAuthenticatorService.ReauthAccounts] Failed to Re-Authorise Google Account {Email}", account.EmailAddress);
                }
                else
                {
                    try
                    {
                        // The client secret is looked up for each account from its client id.
                        var clientSecret = GoogleCredentialsClient.GetClientSecret(account.ClientId);
                        var credentials = new GoogleCredentials()
                        {
                            ClientId = account.ClientId,
                            ClientSecret = clientSecret
                        };
                        var authClient = new GoogleAuthenticationClient(credentials, credentials);
                        authClient.RefreshAccessToken(account);

                        // Success is judged only by whether the account holds an access token
                        // after the refresh call. On success the failure count and error are
                        // reset; on failure the count goes up by one, so after three misses the
                        // account is skipped on later runs.
                        if (account.AccessToken.IsNotNullOrEmpty())
                        {
                            account.LastUsed = DateTime.Now;
                            account.FailedCount = 0;
                            account.Error = string.Empty;
                        }
                        else
                        {
                            account.Error = "Could not refresh access token. Please Re-Authorize account.";
                            account.FailedCount++;
                        }
                    }
                    catch
                    {
                        // An exception during the refresh is handled the same way as an empty
                        // token.
                        account.Error = "Could not refresh access token. Please Re-Authorize account.";
                        account.FailedCount++;
                    }

                    // Every account that was attempted is saved, whether or not the refresh
                    // worked.
                    _mainDatabaseSession
                        .ExecuteCommand(new UpdateGoogleAccountCommand(account));
                }
            }

        }
    }
}
