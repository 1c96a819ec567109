/*
 * Serves Google Analytics lookups for the UI, and each method follows the same sequence: resolve a
 * Google account id, look up the authenticated account through the base controller, build a client
 * with the current settings and logger, then pass query-string or body values to one client call.
 * The GA4 endpoints use GoogleAnalytics4Client and the rest use GoogleAnalyticsClient. A zero id
 * always yields null after logging. When the lookup fails, most methods return either a one-entry
 * list named "Error" carrying the account's AuthenticationError or an empty list, and they return
 * null when no account object comes back.
 */
using System.Collections.Generic;
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Core.Api.Extensions;
using Dalrotix.Core.Google.GoogleAnalytics;
using Dalrotix.Core.Google.GoogleAnalytics.RunReport;
using Dalrotix.Common;
using Dalrotix.Common.Uris;
using Dalrotix.Common.Extensions;
using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleAnalytics;
using GoogleAnalyticsProfile = Dalrotix.Core.Google.GoogleAnalytics.GoogleAnalyticsProfile;


namespace Dalrotix.Core.Api.Internal
{
    public sealed class GoogleAnalyticsController : BaseGoogleController
    {
        [HttpGet]
        [AllowAnonymous]
        public IActionResult IsBlocked()
        {
            // Answers anonymously with a fixed script that defines isAdsDisplayed as true; no
            // account, settings or request data is consulted.
            return Content("var isAdsDisplayed = true;", "application/javascript", Encoding.UTF8);
        }

        [HttpGet]
        public List<AccountSummary> FetchAccountSummaries()
        {
            int googleAccountId = GetAccountId();
            // An id of 0 means no account was resolved; the method logs that and returns null
            // before any lookup.
            if (googleAccountId == 0)
            {
                LogMissingGoogleAccountId(nameof(FetchAccountSummaries));
                return null;
            }

            // get the google account
            if (!TryGetAuthenticatedAccount(googleAccountId, out var googleAccount, nameof(FetchAccountSummaries)))
            {
                // return result which will be an error entry
                if (googleAccount != null)
                {
                    // The lookup failed but still produced an account, so the UI gets a single
                    // entry whose Name is "Error" and whose DisplayName carries the account's
                    // AuthenticationError instead of a real summary.
                    return
                    [
                        new AccountSummary { Name = "Error", DisplayName = googleAccount.AuthenticationError }
                    ];
                }

                // No account object at all gives null, the same as a missing id.
                return null;
            }

            var client = new GoogleAnalytics4Client(GetCurrentSettings(), googleAccount, Logger);

            // and send to json
            var accountName = Request.GetQueryString("selectedAccount"); 
            // selectedAccount is handed to the client as read from the query string; this
            // controller does no checking of it.
            return client.FetchAccountSummaries(accountName);
        }

        [HttpGet]
        public List<GA4Property> FetchGA4Properties()
        {
            int googleAccountId = GetAccountId();
            if (googleAccountId == 0)
            {
                LogMissingGoogleAccountId(nameof(FetchGA4Properties));
                return null;
            }

            // get the google account
            if (!TryGetAuthenticatedAccount(googleAccountId, out var googleAccount, nameof(FetchGA4Properties)))
            {
                // return result which will be an error entry
                if (googleAccount != null)
                {
                    // Same error-entry convention as FetchAccountSummaries, with the message in
                    // DisplayName.
                    return
                    [
                        new GA4Property { Name = "Error", DisplayName = googleAccount.AuthenticationError }
                    ];
                }

                return null;
            }

            var client = new GoogleAnalytics4Client(GetCurrentSettings(), googleAccount, Logger);

            string account = Request.GetQueryString("account");
            string url = Request.GetQueryString("websiteUrl");
            string selectedProperty = Request.GetQueryString("selectedProperty");
            string selectedDataStreamId = Request.GetQueryString("selectedDataStreamId");

            // and send to json
            return client.FetchProperties(account, url, selectedProperty, selectedDataStreamId);
        }

        [HttpGet]
        public List<GA4DataStream> FetchGA4DataStreams()
        {
            int googleAccountId = GetAccountId();
            if (googleAccountId == 0)
            {
                LogMissingGoogleAccountId(nameof(FetchGA4DataStreams));
                return null;
            }

            // get the google account
            if (!TryGetAuthenticatedAccount(googleAccountId, out var googleAccount, nameof(FetchGA4DataStreams)))
            {
                // return empty result
                if (googleAccount == null)
                    return null;

                // Here a failed lookup that still yields an account gives an empty list rather
                // than an error entry, so the response carries no AuthenticationError text.
                return [];
            }

            var client = new GoogleAnalytics4Client(GetCurrentSettings(), googleAccount, Logger);

            string property = Request.GetQueryString("selectedProperty");

            // and send to json
            return client.FetchDataStreams(property);
        }

        [HttpPost]
        public List<GA4SampleDataRow> FetchSampleGA4Data([FromBody] GA4DataQuery request)
        {
            // Unlike the GET endpoints, the Google account id comes from the posted GA4DataQuery,
            // and the same query object is passed on to FetchData.
            int googleAccountId = request.GoogleAccountId;
            if (googleAccountId == 0)
            {
                LogMissingGoogleAccountId(nameof(FetchSampleGA4Data));
                return null;
            }

            // get the google account
            if (!TryGetAuthenticatedAccount(googleAccountId, out var googleAccount, nameof(FetchSampleGA4Data)))
            {
                // return empty result
                if (googleAccount == null)
                    return null;

                return [];
            }

            var client = new GoogleAnalytics4Client(GetCurrentSettings(), googleAccount, Logger);

            // and send to json
            var response = client.FetchData(request);
            // A null response or a report with RowCount 0 both give an empty list, not null.
            if (response == null || response.RowCount == 0)
                return [];
            
            // parse
            List<GA4SampleDataRow> sampleData = [];

            foreach (Row r in response.Rows)
            {
                // The mapping is positional: dimension 0 is taken as host and 1 as path, metrics
                // 0, 1 and 4 as page views, sessions and users, and metrics 2 and 3 are not read.
                var path = r.DimensionValues[1].Value;
                // Rows whose path is exactly "(not set)" (ordinal, case-sensitive) are dropped and
                // do not count toward the limit.
                if (string.Equals(path, "(not set)", System.StringComparison.Ordinal))
                    continue;

                sampleData.Add(
                    new GA4SampleDataRow
                    {
                        Host = r.DimensionValues[0].Value,
                        Path = path,
                        ScreenPageViews = r.MetricValues[0].Value.ToLong(),
                        Sessions = r.MetricValues[1].Value.ToLong(),
                        Users = r.MetricValues[4].Value.ToLong(),
                    });

                // Stops once five rows are kept: with eight rows where rows 2 and 4 have a "(not
                // set)" path, rows 1, 3, 5, 6 and 7 are returned and row 8 is never read.
                if (sampleData.Count == 5)
                    break;
            }

            return sampleData;
        }

        [HttpGet]
        public List<GoogleAnalyticsProperty> FetchProperties()
        {
            int googleAccountId = GetAccountId();
            if (googleAccountId == 0)
            {
                LogMissingGoogleAccountId(nameof(FetchProperties));
                return null;
            }

            // get the google account
            if (!TryGetAuthenticatedAccount(googleAccountId, out var googleAccount, nameof(FetchProperties)))
            {
                // return result which will be an error entry
                if (googleAccount != null)
                {
                    // Here the marker goes in Id and the AuthenticationError in Name.
                    return
                    [
                        new GoogleAnalyticsProperty { Id = "Error", Name = googleAccount.AuthenticationError }
                    ];
                }

                return null;
            }

            // This and the remaining endpoints use GoogleAnalyticsClient rather than
            // GoogleAnalytics4Client.
            var client = new GoogleAnalyticsClient(GetCurrentSettings(), googleAccount, Logger);

            // and send to json
            string url = Request.GetQueryString("url");
            string gaCode = Request.GetQueryString("gaCode");

            // The url query value is parsed and reduced to its domain URI before the client
            // searches properties with it and the gaCode.
            var domain = UriHelper.ToDomainUri(UriHelper.TryCreate(url));

            string selectedPropertyId = Request.GetQueryString("selectedPropertyId");

            return client.FetchProperties(domain, gaCode, selectedPropertyId);
        }

        [HttpGet]
        public List<GoogleAnalyticsPropertyView> FetchPropertyViews()
        {
            int googleAccountId = GetAccountId();
            if (googleAccountId == 0)
            {
                LogMissingGoogleAccountId(nameof(FetchPropertyViews));
                return null;
            }

            // get the google account
            if (!TryGetAuthenticatedAccount(googleAccountId, out var googleAccount, nameof(FetchPropertyViews)))
            {
                // return empty result
                if (googleAccount == null)
                    return null;

                return [];
            }

            var client = new GoogleAnalyticsClient(GetCurrentSettings(), googleAccount, Logger);

            // and send to json
            int accountId = Request.GetQueryString("propertyAccountId").ToInt();
            // propertyAccountId and selectedId are converted with ToInt; webPropertyId stays a
            // string.
            int selectedId = Request.GetQueryString("selectedId").ToInt();
            string propertyId = Request.GetQueryString("webPropertyId");

            return client.FetchPropertyViews(accountId, propertyId, selectedId);
        }

        [HttpGet]
        public List<GoogleAnalyticsProfile> FetchProfiles()
        {
            int googleAccountId = GetAccountId();
            if (googleAccountId == 0)
            {
                LogMissingGoogleAccountId(nameof(FetchProfiles));
                return null;
            }

            // get the google account
            if (!TryGetAuthenticatedAccount(googleAccountId, out var googleAccount, nameof(FetchProfiles)))
            {
                // return empty result
                if (googleAccount == null)
                    return null;

                return [];
            }

            var client = new GoogleAnalyticsClient(GetCurrentSettings(), googleAccount, Logger);

            // and send to json
            string url = Request.GetQueryString("url");
            string gaCode = Request.GetQueryString("gaCode");

            // Same url-to-domain reduction as FetchProperties, without a selected id.
            var domain = UriHelper.ToDomainUri(UriHelper.TryCreate(url));

            return client.FetchProfiles(domain, gaCode);
        }

        [HttpGet]
        public List<GoogleAnalyticsMetricsGroup> FetchMetrics()
        {
            // The Google account comes from GetGoogleAccountId, while accountId below comes from
            // GetAccountId, the id the other endpoints use for the Google account lookup.
            int googleAccountId = GetGoogleAccountId();
            if (googleAccountId == 0)
            {
                LogMissingGoogleAccountId(nameof(FetchMetrics));
                return null;
            }

            int accountId = GetAccountId();

            int profileId = Request.GetQueryString("profileId").ToInt();
            string webPropertyId = Request.GetQueryString("webPropertyId");

            // get the google account
            TryGetAuthenticatedAccount(googleAccountId, out var googleAccount, nameof(FetchMetrics));
            // The lookup's result is ignored here: only a null account stops the call, so an
            // account whose lookup reported failure still reaches FetchMetrics.
            if (googleAccount is null)
                return null;
            
            var client = new GoogleAnalyticsClient(GetCurrentSettings(), googleAccount, Logger);

            // and send to json
            return client.FetchMetrics(accountId, profileId, webPropertyId);

        }

        [HttpGet]
        public List<GoogleAnalyticsSegment> FetchSegments()
        {
            // This endpoint takes the Google account id straight from the googleAccountId query
            // value instead of a base-controller helper.
            int googleAccountId = Request.GetQueryString("googleAccountId").ToInt();
            if (googleAccountId == 0)
            {
                LogMissingGoogleAccountId(nameof(FetchSegments));
                return null;
            }

            // get the google account
            if (!TryGetAuthenticatedAccount(googleAccountId, out var googleAccount, nameof(FetchSegments)))
            {
                // return empty result
                if (googleAccount == null)
                    return null;
                
                return [];
            }

            var client = new GoogleAnalyticsClient(GetCurrentSettings(), googleAccount, Logger);

            // Only the account is needed; no query values are passed to FetchSegments.
            return client.FetchSegments();
        }

    }

}
