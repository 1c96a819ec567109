/*
 * Base for the Google Sheets and Drive clients. The constructor pulls configuration, logging and
 * licence context from the static service provider, opens a writeable main database session, and
 * keeps the caller's process session, crawl and Google account. GetAuthorisedCredential combines
 * client id and secret fetched from a server with the account's stored tokens into a
 * UserCredential. LogError reports failures tagged with the current crawl.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Google.Apis.Sheets.v4;
using Dalrotix.Configuration;
using Dalrotix.Core.Data;
using Dalrotix.Core.Extensions;
using Dalrotix.Core.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.License.Abstractions;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;

namespace Dalrotix.Core.Google.GoogleSheets
{
    public abstract class GoogleApiClient
    {
        #region fields / props

        /// <summary>
        /// Shared by every instance. The first constructor to find it empty fills it, and later
        /// instances copy it. Nothing locks it, so instances built concurrently at first use may
        /// each compute it.
        /// </summary>
        private static string _userAgent;

        protected const string ApplicationName = "Dalrotix Reporting";

        public string UserAgent { get; set; }
        public ILokiLogger Logger { get; }

        protected Serilog.ILogger Log { get; }

        protected readonly IProcessDatabaseSession _processDatabaseSession;
        protected readonly IDatabaseSession _mainDatabaseSession;

        public IProcessDatabaseSession ProcessDatabaseSession
        {
            get => _processDatabaseSession;
        }

        protected readonly WebsiteAuditCrawl _websiteAuditCrawl;
        protected readonly GoogleAccount _googleAccount;
        public ILicenseClientContext LicenseClientContext { get; }
        public DalrotixConfig DalrotixConfig { get; }

        #endregion

        #region constructors

        protected GoogleApiClient(IProcessDatabaseSession processDatabaseSession, WebsiteAuditCrawl websiteAuditCrawl, GoogleAccount googleAccount)
        {
            // DI test - these are OK as they equate to "IoC" via StaticServiceProvider hack
            this.DalrotixConfig = StaticServiceProvider.Common.DalrotixConfig;
            this.Logger = LoggerInstance.LokiLogger;

            // GetType() returns the concrete subclass, so log entries carry the derived client's
            // type as their source context.
            Log = LoggerInstance.LokiLogger.ForContext(GetType());

            // Each instance opens its own writeable session from the factory instead of receiving
            // one from the caller.
            this._mainDatabaseSession = MainDatabaseSessionFactory.CreateWriteableSession();
            this.LicenseClientContext = StaticServiceProvider.Common.LicenseClientContext;
            this._processDatabaseSession = processDatabaseSession;

            this._websiteAuditCrawl = websiteAuditCrawl;
            this._googleAccount = googleAccount;
            // Runs after the other fields are set. It only touches UserAgent and the static cache.
            this.SetUserAgent();
        }

        /// <summary>
        /// Builds the agent from the settings' Mode and TruncatedVersion plus a fixed contact
        /// suffix. For example, mode Release and version 1.2 yield Dalrotix-Release/1.2 followed by
        /// that suffix.
        /// </summary>
        private void SetUserAgent()
        {
            if (!string.IsNullOrEmpty(_userAgent))
            {
                this.UserAgent = _userAgent;
                return;
            }

            var settings = StaticServiceProvider.Common.SettingsHelper.Settings;
            this.UserAgent = _userAgent = $"Dalrotix-{settings.Mode}/{settings.TruncatedVersion} (+https://auditor.example)";
        }

        #endregion

        /// <summary>
        /// Used to create the Token object which is sent to Google Sheets
        /// Requires the <see cref="GoogleAccount"/> object to be set in constructor
        /// </summary>
        protected TokenResponse CreateTokenResponse()
        {
            // Uses the account's current access and refresh tokens. The two scope strings are
            // joined with a literal plus sign.
            return new TokenResponse {
                AccessToken = this._googleAccount.AccessToken,
                Scope = SheetsService.Scope.Spreadsheets + "+" + DriveService.Scope.Drive,
                RefreshToken = this._googleAccount.RefreshToken
            };
        }

        protected UserCredential GetAuthorisedCredential()
        {
            // Topline client Dalrotix credentials
            var client = new GoogleCredentialsClient(LoggerInstance.LokiLogger);
            // A new GoogleCredentialsClient is created and queried on every call, so the client id
            // and secret are never cached here.
            var response = client.GetGoogleCredentialsFromServer();

            var clientSecrets = new ClientSecrets
            {
                ClientId = response.GoogleSheetsCredentials.ClientId, // Your generated client id
                ClientSecret = response.GoogleSheetsCredentials.ClientSecret//Your generated client secret
            };

            // The stored tokens carry no expiry, so the credential refreshes them first, at the token endpoint the settings name.
            var initializer = new AuthorizationCodeFlow.Initializer(GoogleAuthConsts.OidcAuthorizationUrl,
                GoogleAuthenticationClientConstants.GoogleOauthTokenUrl) { ClientSecrets = clientSecrets };
            var flow = new AuthorizationCodeFlow(initializer);

            var tokenResponse = CreateTokenResponse();
            // Every credential uses the fixed user id "user". The flow supplies the client secrets
            // for any token refresh.
            return new UserCredential(flow, "user", tokenResponse);
        }

        [Serilog.Core.MessageTemplateFormatMethod("messageTemplate")]
        protected void LogError(Exception exception, string message, params object[] propertyValues)
        {
            // Passes the crawl along so the error is recorded against this audit crawl.
            // propertyValues fill the message's placeholders.
            Log.AuditError(_websiteAuditCrawl, exception, message, propertyValues);
        }
    }
}
