/*
 * Serves GET routes under the GoogleSearchConsole path that list Search Console sites, sitemaps
 * and country codes for a Google account named in the query string. The site and sitemap routes
 * first load that account, refreshing and saving its access token. They then query a
 * GoogleSearchConsoleClient built for it with the module settings and logger.
 */
using Dalrotix.Common.Configuration;
using Dalrotix.Core.Data;
using Dalrotix.Core.GeoLocation;
using Dalrotix.Core.Google;
using Dalrotix.Core.Google.GoogleSearchConsole;
using Dalrotix.Core.Http;
using Dalrotix.Core.Licensing;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Utilities;
using Dalrotix.Common.Extensions;
using System;
using System.Linq;

namespace Dalrotix.Core.Nancy.Modules.Google
{
    internal class GoogleSearchConsoleModule : GoogleBaseModule
    {
        public GoogleSearchConsoleModule(MainDatabaseSession mainDatabaseSession, ILogger logger) : base(mainDatabaseSession, logger, "GoogleSearchConsole")
        {
          
            Get["/FetchSites"] = FetchSites;
            Get["/FetchCountries"] = FetchCountries;
            Get["/FetchSitemaps"] = FetchSitemaps;
        }

        public object FetchSites(dynamic o)
        {
          

            int googleAccountId = GetGoogleAccountId();
            // Without a googleAccountId this route returns null rather than a site list.
            if (googleAccountId == 0)
            {
                return null;
            }
            var account = GetAccountAndUpdateAccessToken(googleAccountId);
            var client = new GoogleSearchConsoleClient(Settings, null, account, Logger);

            var url = UriUtilities.Create((string)Request.Query["url"]);

            
            var httpConfig = WebRequesterConfig.Create(Application.Settings);
            var lc = IoC.Resolve<ILicenseClient>();
            // The subscription license is stored on the module and handed to the TLD lookup.
            License = lc.GetSubscriptionLicense();
            var tldLookup = new TldLookup(Logger, License, httpConfig);
            var tldMatch = tldLookup.Lookup(url);
            var host = url.Host.ToLower();
            var index = host.LastIndexOf(tldMatch, StringComparison.InvariantCultureIgnoreCase);
            var domain = host.Substring(0, index).Split(new[] {'.'}, StringSplitOptions.RemoveEmptyEntries)
                .LastOrDefault();
            var root = $"{domain}{tldMatch}";

            var baseUri = url.ToDomainUri();
            return client.FetchSites(baseUri, root);
        }

        public object FetchSitemaps(dynamic o)
        {
            int googleAccountId = GetGoogleAccountId();
            if (googleAccountId > 0)
            {
                var account = GetAccountAndUpdateAccessToken(googleAccountId);
                var client = new GoogleSearchConsoleClient(Settings, null, account, Logger);
                string rootUrl = (string)Request.Query["url"];
                if (!String.IsNullOrEmpty(rootUrl))
                {
                    var url = UriUtilities.Create(rootUrl).ToDomainUri();
                    if (url != null)
                    {
                        return client.FetchSitemaps(url);
                    }
                }

            }
         
            // An empty list, not null, comes back when the account id is absent, the url is empty,
            // or no domain URI results.
            return new System.Collections.Generic.List<GoogleSearchConsoleSitemap>();
        }

        public object FetchCountries(dynamic o)
        {
            // Needs no account; returns the country list as three-letter codes.
            return CountryList.ThreeLetterCodesAsList();
        }
    }
}
