/*
 * Base for Google-related Nancy modules. Each construction fetches Google and Google Sheets
 * credentials from a server. The first request that needs it builds one authentication client,
 * which every instance then shares. Helpers read numeric ids from the query string and load a
 * stored Google account with a refreshed token. Subclasses pass an id from GetGoogleAccountId to
 * GetAccountAndUpdateAccessToken before talking to Google.
 */
using Dalrotix.Core.Data;
using Dalrotix.Core.Google;
using Dalrotix.Core.Logging;

namespace Dalrotix.Core.Nancy.Modules.Google
{
    internal abstract class GoogleBaseModule : BaseModule
    {
        protected GoogleCredentials _googleCredentials;
        protected GoogleCredentials _googleSheetsCredentials;
     
        /// <summary>
        /// Static, so it is built once per process with the port of the first request and the
        /// credentials of the module that first reads it; later instances reuse it unchanged.
        /// </summary>
        private static GoogleAuthenticationClient _googleAuthenticationClient;
        protected GoogleAuthenticationClient GoogleAuthenticationClient
        {
            get
            {
                if (_googleAuthenticationClient == null)
                {
                    // A request URL without a port falls back to 10001.
                    _googleAuthenticationClient = new GoogleAuthenticationClient(Request.Url.Port.GetValueOrDefault(10001), _googleCredentials, _googleSheetsCredentials);
                }
                return _googleAuthenticationClient;
            }
          
        }

        protected GoogleBaseModule(MainDatabaseSession mainDatabaseSession, ILogger logger, string modulePath) : base(mainDatabaseSession, logger, modulePath)
        {
            var client = new GoogleCredentialsClient();
            var response = client.GetGoogleCredentialsFromServer();

            _googleCredentials = response.GoogleCredentials;
            _googleSheetsCredentials = response.GoogleSheetsCredentials;
        }

        protected int GetGoogleAccountId()
        {
            dynamic googleAccountIdParam = Request.Query["googleAccountId"];
            // A missing parameter yields 0, which callers treat as no id; the same holds for the
            // other id helpers.
            return googleAccountIdParam == null ? 0 : (int)googleAccountIdParam;
        }

        protected int GetAccountId()
        {
            dynamic accountIdParam = Request.Query["accountId"];
            return accountIdParam == null ? 0 : (int)accountIdParam;
        }

        protected int GetPropertyId()
        {
            dynamic propertyIdParam = Request.Query["propertyId"];
            return propertyIdParam == null ? 0 : (int)propertyIdParam;
        }

        protected int GetViewId()
        {
            dynamic viewIdParam = Request.Query["viewId"];
            return viewIdParam == null ? 0 : (int)viewIdParam;
        }

        protected GoogleAccount GetAccountAndUpdateAccessToken(int id)
        {
            var account = MainDatabaseSession
                .Query(new GetGoogleAccountByIdQuery(id));
            if (account == null)
            {
                return null;
            }
            
            // Refresh token
            account.AccessToken = GoogleAuthenticationClient.RefreshToken(account);
            // Update last-used
            account.LastUsed = System.DateTime.Now;
            MainDatabaseSession.Execute(new UpdateGoogleAccountCommand(account));
            
            return account;
        }
    }
}
