/*
 * Exposes Google Analytics lookups as Nancy GET routes. Each handler first resolves an account id.
 * It then loads that stored account through the base class, which also refreshes its access token.
 * With the application settings, that account and the module logger it builds a
 * GoogleAnalyticsClient, and it returns whatever the client's fetch method yields. A handler
 * returns null before any client is built when its required id is zero or missing.
 */
using Nancy;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Core.Google.GoogleAnalytics;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Utilities;

namespace Dalrotix.Core.Nancy.Modules.Google
{
    internal class GoogleAnalyticsModule : GoogleBaseModule
    {
        private readonly Application _application;

        public GoogleAnalyticsModule(Application application, MainDatabaseSession mainDatabaseSession, ILogger logger)
                : base(mainDatabaseSession, logger, "GoogleAnalytics")
        {
            this._application = application;

            // Each route maps a relative path to a handler; the route parameter object o is not
            // read by any handler.
            this.Get["/FetchProfiles"] = FetchProfiles;
            this.Get["/FetchMetrics"] = FetchMetrics;
            this.Get["/FetchSegments"] = FetchSegments;

            this.Get["/FetchProperties"] = FetchProperties;
            this.Get["/FetchPropertyViews"] = FetchPropertyViews;
        }

        private object FetchProperties(object o)
        {
            var accountId = GetAccountId();
            // Zero means no account id was resolved, so the handler stops here and does not
            // contact Google.
            if (accountId == 0)
            {
                return null;
            }

            var account = GetAccountAndUpdateAccessToken(accountId);

            var client = new GoogleAnalyticsClient(_application.Settings, account, this.Logger);
            string url = Request.Query["url"];
            string gaCode = Request.Query["gaCode"];
            var reportingUrl = UriUtilities.Create(url).ToDomainUri();
            // selectedPropertyId is optional; when absent an empty string is passed, so the client
            // never receives null here.
            string selectedPropertyId = Request.Query["selectedPropertyId"] != null ? Request.Query["selectedPropertyId"].ToString() : "";
            return client.FetchProperties(reportingUrl, gaCode, selectedPropertyId);
        }

        private object FetchPropertyViews(object o)
        {
            var accountId = GetAccountId();
            if (accountId == 0)
            {
                return null;
            }

            var account = GetAccountAndUpdateAccessToken(accountId);

            var client = new GoogleAnalyticsClient(_application.Settings, account, this.Logger);
            int propertyAccountId = (int)Request.Query["propertyAccountId"];

            // selectedViewId stays 0 when the request has no selectedId, and that 0 is passed to
            // the client.
            var selectedViewId = 0;
            if (Request.Query["selectedId"] != null)
            {
                selectedViewId = (int)Request.Query["selectedId"];
            }

            string propertyId = Request.Query["webPropertyId"].ToString();

            return client.FetchPropertyViews(propertyAccountId, propertyId, selectedViewId);
        }

        private object FetchProfiles(object o)
        {
            var accountId = GetAccountId();
            if (accountId == 0)
            {
                return null;
            }

            var account = GetAccountAndUpdateAccessToken(accountId);

            var client = new GoogleAnalyticsClient(_application.Settings, account, this.Logger);
            string url = Request.Query["url"];
            string gaCode = Request.Query["gaCode"];
            var reportingUrl = UriUtilities.Create(url).ToDomainUri();
            return client.FetchProfiles(reportingUrl, gaCode);
        }

        private object FetchMetrics(object o)
        {
            // Two ids are used here: the Google account id authenticates the client, while the id
            // from GetAccountId is passed to FetchMetrics. Only the Google account id is checked
            // for zero.
            var googleAccountId = GetGoogleAccountId();
            if (googleAccountId == 0)
            {
                return null;
            }

            var dalrotixAccountId = GetAccountId();

            int profileId = Request.Query["profileId"];
            string propertyId = Request.Query["webPropertyId"];

            var googleAccount = GetAccountAndUpdateAccessToken(googleAccountId);

            var client = new GoogleAnalyticsClient(_application.Settings, googleAccount, this.Logger);
            return client.FetchMetrics(dalrotixAccountId, profileId, propertyId);
        }

        public object FetchSegments(object o)
        {
            // Unlike the other handlers, this reads the Google account id straight from the query
            // string and checks it for null rather than zero before casting it to int.
            var googleAccountId = Request.Query["googleAccountId"];
            if (googleAccountId == null)
            {
                return null;
            }

            var account = GetAccountAndUpdateAccessToken((int)googleAccountId);

            var client = new GoogleAnalyticsClient(this._application.Settings, account, this.Logger);
            return client.FetchSegments();
        }
    }
}
