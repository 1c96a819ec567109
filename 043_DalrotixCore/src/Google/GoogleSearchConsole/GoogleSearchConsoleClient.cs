/*
 * Wraps the Google Search Console webmasters v3 REST API for one site: it lists the account's
 * sites and filters them against a domain, reads the submitted sitemaps and expands index sitemaps
 * recursively, and pages through search analytics queries. The constructor calls Init, which
 * builds the query URL, the bearer header and the proxy config once, and Post reuses them. The two
 * GET helpers build a new HttpWebRequest and proxy on every call instead. Failures are logged and
 * turned into null or default results, and the out requestFailed flag lets callers tell an
 * already-logged error from a genuinely empty answer, so each case is warned about only once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using System.Web;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Common.Uris;
using Dalrotix.Configuration;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Google.GoogleSearchConsole.Data;
using Dalrotix.Core.Http;
using Dalrotix.Json;
using Dalrotix.Proxy;

namespace Dalrotix.Core.Google.GoogleSearchConsole
{
    public class GoogleSearchConsoleClient
    {
        /// <summary>
        /// Maximum number of characters of a response body that Truncate lets into a log message.
        /// </summary>
        private const int MaxLoggedResponseLength = 500;
        private readonly Uri _siteUri;
        private readonly Settings _settings;
        private readonly GoogleAccount _googleAccount;
        /// <summary>
        /// Sent as the quotaUser query parameter and as QuotaUser in each analytics request body;
        /// falls back to settings.MachineId when the caller passes null or empty.
        /// </summary>
        private readonly string _uniqueUserId;
        private readonly ILogger _logger;
        /// <summary>
        /// Init fills this and the two fields below. The header string holds the AccessToken value
        /// read when Init ran, while the GET helpers read _googleAccount.AccessToken afresh on
        /// every call.
        /// </summary>
        private Dictionary<string, string> _headers;
        private WebRequesterConfig _config;
        private string _searchAnalyticsQueryUrl;

        public GoogleSearchConsoleClient(
            Uri siteUri,
            Settings settings,
            GoogleAccount googleAccount,
            string uniqueUserId,
            ILogger logger
        )
        {
            // Only googleAccount is checked here; Init goes on to dereference siteUri and
            // settings.
            if (googleAccount == null)
            {
                throw new ArgumentNullException(nameof(googleAccount));
            }

            _siteUri = siteUri;
            _settings = settings;
            _googleAccount = googleAccount;
            _uniqueUserId = string.IsNullOrEmpty(uniqueUserId) ? settings.MachineId : uniqueUserId;
            // Every event from this client carries the account summary (destructured, because of
            // the true argument) and the site Uri.
            _logger = logger
                .ForContext<GoogleSearchConsoleClient>()
                .ForContext(nameof(GoogleAccount), googleAccount.ToLogSummary(), true)
                .ForContext("SiteUri", siteUri);

            // Init must run after the assignments above, because it reads _siteUri, _uniqueUserId,
            // _googleAccount and _settings.
            Init();
        }

        private void Init()
        {
            // Encode the URL for request
            _searchAnalyticsQueryUrl =
                Dalrotix.Common.Configuration.BackendEnvironment.GoogleApi("https://www.googleapis.com/webmasters/v3/sites/") +
                HttpUtility.UrlEncode(_siteUri.ToString().TrimEnd('/')) +
                "/searchAnalytics/query?quotaUser=" + Uri.EscapeDataString(_uniqueUserId);

            // Headers used for the POST request
            _headers = new Dictionary<string, string>(StringComparer.Ordinal);
            // Sent with every Post. The ordinal comparer makes header-name lookups case-sensitive.
            _headers.Add("Authorization", "Bearer " + _googleAccount.AccessToken);

            // Set up WebRequester service
            _config = WebRequesterConfig.Create();
            // Copies the proxy settings into the config that HttpRequester.PostJson receives; the
            // GET helpers build their proxy separately through ProxyFactory.
            _config.ProxyHost = _settings.ProxyHost;
            _config.ProxyPassword = _settings.ProxyPassword;
            _config.ProxyPort = _settings.ProxyPort;
            _config.ProxyUsername = _settings.ProxyUsername;
            _config.LocalProxyPort = _settings.LocalProxyPort;
        }

        /// <summary>
        /// Get sites verified in Search Console
        /// </summary>
        public List<GoogleSearchConsoleSite> FetchSites(
            Uri domain = null,
            string rootDomain = null
        )
        {
            // Lists every site on the account. requestFailed stays true when the call threw or
            // returned an empty body, and both cases are already logged inside GetSiteEntries.
            var googleSearchConsoleSitesResponse = GetSiteEntries(
                Dalrotix.Common.Configuration.BackendEnvironment.GoogleApi("https://www.googleapis.com/webmasters/v3/sites"),
                out bool requestFailed
            );

            string websiteUrl = domain?.ToString().TrimEnd('/');

            // Covers three cases: the request failed, the response had no siteEntry list, or the
            // list was empty.
            if (googleSearchConsoleSitesResponse?.SiteEntry == null ||
                googleSearchConsoleSitesResponse.SiteEntry.Count == 0)
            {
                // A failed request was already logged by GetSiteEntries, so it is only warned
                // about here when Google genuinely answered with nothing.
                if (requestFailed == false)
                {
                    _logger.Warning(
                        "Google returned no Search Console sites for: {WebsiteUrl} {RootDomain}.",
                        string.IsNullOrEmpty(websiteUrl) ? "No Website Url" : websiteUrl,
                        string.IsNullOrEmpty(rootDomain) ? "No Root Domain" : rootDomain
                    );
                }

                // With no entries, the result is one placeholder whose SiteUrl is "Error", not an
                // empty list, so callers must check for it. An empty list comes back only when
                // entries existed but none matched.
                return new List<GoogleSearchConsoleSite>(1)
                {
                    new GoogleSearchConsoleSite
                    {
                        SiteUrl = "Error"
                    }
                };
            }

            int unverifiedSiteEntryCount = 0;
            var googleSearchConsoleSites = new List<GoogleSearchConsoleSite>(1);
            foreach (GoogleSearchConsoleSites.SiteUrlAndPermissionLevel siteUrlAndPermissionLevel in
                     googleSearchConsoleSitesResponse.SiteEntry)
            {
                try
                {
                    // Unverified entries are skipped but counted for the warning that follows the
                    // loop.
                    if (string.Equals(siteUrlAndPermissionLevel.PermissionLevel, "siteUnverifiedUser",
                            StringComparison.Ordinal))
                    {
                        unverifiedSiteEntryCount++;
                        continue;
                    }

                    string siteUrl = siteUrlAndPermissionLevel.SiteUrl;
                    // A domain property (such as "sc-domain:example.com") is matched only when a
                    // rootDomain is given, by an ordinal suffix test. "sc-domain:example.com" with
                    // rootDomain "example.com" is added with DisplaySiteUrl "example.com". Without
                    // a rootDomain, a domain property falls through to the URL-prefix test below.
                    if (siteUrl.StartsWith("sc-domain:", StringComparison.Ordinal) &&
                        !string.IsNullOrEmpty(rootDomain))
                    {
                        if (siteUrl.EndsWith(rootDomain, StringComparison.Ordinal))
                        {
                            googleSearchConsoleSites.Add(new GoogleSearchConsoleSite
                            {
                                SiteUrl = siteUrl,
                                DisplaySiteUrl = siteUrl.Replace("sc-domain:", string.Empty),
                                Selected = true
                            });
                        }
                    }
                    else if (!string.IsNullOrEmpty(websiteUrl) &&
                             siteUrl.StartsWith(websiteUrl, StringComparison.OrdinalIgnoreCase))
                    {
                        googleSearchConsoleSites.Add(new GoogleSearchConsoleSite
                        {
                            SiteUrl = siteUrl,
                            DisplaySiteUrl = siteUrl,
                            Selected = true
                        });
                    }
                }
                catch (Exception exception)
                {
                    // A failure on one entry (for example a null SiteUrl throwing in StartsWith)
                    // is logged with that entry's values, and the loop continues with the rest.
                    _logger.Error(
                        exception,
                        "Failed to fetch Google Search Console sites for: {WebsiteUrl} {RootDomain} {SiteUrl} {PermissionLevel}.",
                        string.IsNullOrEmpty(websiteUrl) ? "No Website Url" : websiteUrl,
                        string.IsNullOrEmpty(rootDomain) ? "No Root Domain" : rootDomain,
                        siteUrlAndPermissionLevel.SiteUrl,
                        siteUrlAndPermissionLevel.PermissionLevel
                    );
                }
            }

            // Entries existed but none matched; the warning includes how many were returned and
            // how many were unverified, to help explain the empty result.
            if (googleSearchConsoleSites.Count == 0)
            {
                _logger.Warning(
                    "No matching Search Console sites found for: {WebsiteUrl} {RootDomain}. {SiteEntryCount} returned, {UnverifiedSiteEntryCount} unverified.",
                    string.IsNullOrEmpty(websiteUrl) ? "No Website Url" : websiteUrl,
                    string.IsNullOrEmpty(rootDomain) ? "No Root Domain" : rootDomain,
                    googleSearchConsoleSitesResponse.SiteEntry.Count,
                    unverifiedSiteEntryCount
                );
            }

            return googleSearchConsoleSites;
        }

        /// <summary>
        /// Get sitemaps submitted to Search Console
        /// </summary>
        public List<GoogleSearchConsoleSitemap> FetchSitemaps(
            Uri domain
        )
        {
            // The domain is encoded the same way as the analytics URL in Init: trailing slash
            // trimmed, then form-encoded as one path segment.
            var sitemapsUrl = Dalrotix.Common.Configuration.BackendEnvironment.GoogleApi("https://www.googleapis.com/webmasters/v3/sites/") +
                              HttpUtility.UrlEncode(domain.ToString().TrimEnd('/')) +
                              "/sitemaps";

            var googleSearchConsoleSitemaps = Get<GoogleSearchConsoleSitemaps>(
                sitemapsUrl, out bool requestFailed
            );

            // As in FetchSites, a failed request was already logged by Get, so the warning is only
            // for an empty answer. Here the caller receives an empty list, with no placeholder.
            if (googleSearchConsoleSitemaps?.Sitemaps == null
                || googleSearchConsoleSitemaps.Sitemaps.Count == 0)
            {
                if (requestFailed == false)
                {
                    _logger.Warning(
                        "Google returned no sitemaps for: {WebsiteUrl}.",
                        domain
                    );
                }

                return new List<GoogleSearchConsoleSitemap>();
            }

            // Fills in the Sitemaps property of each index entry in place, so the returned list
            // already contains the nested children.
            FetchIndexSitemaps(domain, googleSearchConsoleSitemaps.Sitemaps);

            return googleSearchConsoleSitemaps.Sitemaps;
        }

        /// <summary>
        /// Recursively fills in all child sitemaps
        /// </summary>
        public void FetchIndexSitemaps(
            Uri domain,
            List<GoogleSearchConsoleSitemap> googleSearchConsoleSitemaps
        )
        {
            // fetch children of sitemaps
            foreach (GoogleSearchConsoleSitemap googleSearchConsoleSitemap in googleSearchConsoleSitemaps)
            {
                if (googleSearchConsoleSitemap.IsSitemapsIndex)
                {
                    // Asks for the children of one index by passing its encoded Path as the
                    // sitemapIndex query parameter under the same site segment.
                    var sitemapsUrl = Dalrotix.Common.Configuration.BackendEnvironment.GoogleApi("https://www.googleapis.com/webmasters/v3/sites/") +
                                      HttpUtility.UrlEncode(domain.ToString().TrimEnd('/')) +
                                      "/sitemaps?sitemapIndex=" + HttpUtility.UrlEncode(googleSearchConsoleSitemap.Path);

                    var sitemaps = Get<GoogleSearchConsoleSitemaps>(
                        sitemapsUrl, out bool requestFailed
                    );

                    // With no usable children, the index keeps whatever Sitemaps value it already
                    // had, and the loop moves on to its siblings.
                    if (sitemaps == null || sitemaps.Sitemaps.HasItems() == false)
                    {
                        if (requestFailed == false)
                        {
                            _logger.Warning(
                                "Google returned no child sitemaps for sitemap index: {WebsiteUrl} {SitemapPath}.",
                                domain, googleSearchConsoleSitemap.Path
                            );
                        }

                        continue;
                    }

                    googleSearchConsoleSitemap.Sitemaps = sitemaps.Sitemaps;

                    // Recursion on the child list lets indexes nested inside indexes be filled in
                    // as well.
                    FetchIndexSitemaps(domain, googleSearchConsoleSitemap.Sitemaps);
                }
            }
        }

        /// <summary>
        /// Queries one page of search analytics rows with "page" as the only dimension. Pages are
        /// fixed-size windows: page 2 with pageSize 25000 gives StartRow 50000. Dates are sent as
        /// invariant yyyy-MM-dd strings, so the time part is dropped.
        /// </summary>
        public RowsResponse FetchData(
            DateTime startDate,
            DateTime endDate,
            DimensionFilterGroup[] dimensionFilterGroups = null,
            int pageNumber = 0,
            int pageSize = 25000
        )
        {
            var rowRequest = new RowRequest
            {
                StartDate = startDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                EndDate = endDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                Dimensions = new[] { "page" },
                SearchType = "web",
                RowLimit = pageSize,
                StartRow = pageNumber * pageSize,
                QuotaUser = _uniqueUserId,
                DimensionFilterGroups = dimensionFilterGroups
            };

            var rowsResponse = Post(_searchAnalyticsQueryUrl, rowRequest);

            // Runs before the null check, so an empty first page is logged even though it ends
            // paging.
            WarnIfNoRows(rowsResponse, rowRequest, pageNumber);

            if (rowsResponse == null && pageNumber > 0)
            {
                throw new InvalidOperationException(
                    "Search analytics query failed for page " + pageNumber + "; the data would be incomplete.");
            }

            // A failed first-page call returns an empty row list; a failed later page throws, since the
            // collector would read an empty list as the end of the data.
            return rowsResponse ?? new RowsResponse()
            {
                Rows = new List<Row>()
            };
        }

        /// <summary>
        /// Same paging and failure rules as FetchData, but with "page" and "query" as dimensions,
        /// so each row is one page/query pair and a range normally yields more rows.
        /// </summary>
        public RowsResponse FetchKeywordData(
            DateTime startDate,
            DateTime endDate,
            DimensionFilterGroup[] dimensionFilterGroups = null,
            int pageNumber = 0,
            int pageSize = 25000
        )
        {
            var rowRequest = new RowRequest
            {
                StartDate = startDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                EndDate = endDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                Dimensions = new[] { "page", "query" },
                SearchType = "web",
                RowLimit = pageSize,
                StartRow = pageNumber * pageSize,
                QuotaUser = _uniqueUserId,
                DimensionFilterGroups = dimensionFilterGroups
            };

            var rowsResponse = Post(_searchAnalyticsQueryUrl, rowRequest);

            WarnIfNoRows(rowsResponse, rowRequest, pageNumber);

            if (rowsResponse == null && pageNumber > 0)
            {
                throw new InvalidOperationException(
                    "Search analytics query failed for page " + pageNumber + "; the data would be incomplete.");
            }

            return rowsResponse ?? new RowsResponse()
            {
                Rows = new List<Row>()
            };
        }

        /// <summary>
        /// Warns only when a first page succeeded but held no rows. A null first page was already
        /// logged by Post, and an empty later page is the normal end of paging.
        /// </summary>
        private void WarnIfNoRows(RowsResponse rowsResponse, RowRequest rowRequest, int pageNumber)
        {
            if (pageNumber != 0)
            {
                return;
            }

            if (rowsResponse == null)
            {
                return;
            }

            if (rowsResponse.Rows is { Count: > 0 })
            {
                return;
            }

            _logger.Warning(
                "No search analytics rows returned for: {StartDate} {EndDate} {DimensionCount} {DimensionFilterGroupCount}.",
                rowRequest.StartDate,
                rowRequest.EndDate,
                rowRequest.Dimensions?.Length ?? 0,
                rowRequest.DimensionFilterGroups?.Length ?? 0);
        }

        /// <summary>
        /// Returns null, each time after logging, for empty content, a non-200 status or any
        /// exception, including a serialization, request or deserialization failure. Callers treat
        /// null as a failed page.
        /// </summary>
        private RowsResponse Post(
            string url,
            RowRequest payload
        )
        {
            try
            {
                // Convert the payload to json
                string postData = JsonHelper.Serialize(payload);

                // POST the request
                var postResponse = HttpRequester.PostJson(
                    UriHelper.TryCreate(url),
                    _config,
                    postData,
                    headers: _headers
                );

                // This check runs before the status check, so an error status with an empty body
                // is logged as empty content together with its status code.
                if (postResponse.Content.IsNullOrEmpty())
                {
                    _logger.Warning(
                        "Empty or null response content from GSC API. StatusCode: {StatusCode}. {Url} {StartDate} {EndDate}",
                        (int)postResponse.StatusCode, url, payload.StartDate, payload.EndDate);
                    return null;
                }

                if (postResponse.StatusCode != HttpStatusCode.OK)
                {
                    // Only the first MaxLoggedResponseLength characters of the error body are
                    // logged.
                    _logger.Warning(
                        "Non-200 response {StatusCode} from GSC API. Body snippet: {BodySnippet}. {Url} {StartDate} {EndDate}",
                        (int)postResponse.StatusCode,
                        Truncate(postResponse.Content),
                        url,
                        payload.StartDate, payload.EndDate);
                    return null;
                }

                return JsonHelper.Deserialize<RowsResponse>(postResponse.Content);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "An error occured whilst getting {Url}: {StartDate} {EndDate}", url, payload.StartDate,
                    payload.EndDate);
            }

            return null;
        }

        /// <summary>
        /// requestFailed starts true and is cleared only after a body was read and deserialized. An
        /// empty body returns null with the flag still true, because that case is already logged
        /// here.
        /// </summary>
        private GoogleSearchConsoleSites GetSiteEntries(
            string url,
            out bool requestFailed
        )
        {
            requestFailed = true;

            try
            {
                // HttpWebRequest.GetResponse throws a WebException for non-success HTTP statuses,
                // so error responses reach the WebException handler rather than the body-reading
                // code.
                var webRequest = WebRequest.CreateHttp(UriHelper.TryCreate(url));
                webRequest.Method = "GET";
                webRequest.Headers["Authorization"] = "Bearer " + _googleAccount.AccessToken;

                var webProxy = ProxyFactory.Create(
                    _settings.LocalProxyPort,
                    _settings.ProxyHost,
                    _settings.ProxyPort,
                    _settings.ProxyUsername,
                    _settings.ProxyPassword
                );

                // When ProxyFactory returns null, the request keeps its default proxy.
                if (webProxy != null)
                {
                    webRequest.Proxy = webProxy;
                }

                // The response, its stream and the reader are all disposed on every path out of
                // the block, including the early return.
                using (var response = webRequest.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var read = new StreamReader(stream))
                {
                    var responseText = read.ReadToEnd();

                    if (string.IsNullOrEmpty(responseText))
                    {
                        _logger.Warning("Empty GET response for {Url}", url);
                        return null;
                    }

                    var googleSearchConsoleSites = JsonHelper.Deserialize<GoogleSearchConsoleSites>(responseText);
                    requestFailed = false;

                    return googleSearchConsoleSites;
                }
            }
            catch (WebException ex)
            {
                LogWebException(_logger, ex, url);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "An error occured whilst getting {Url}", url);
            }

            return null;
        }

        /// <summary>
        /// Same flow as GetSiteEntries, generalised to any response type: default(T) on an empty
        /// body or failure, with requestFailed false only after a successful deserialization.
        /// </summary>
        private T Get<T>(
            string url,
            out bool requestFailed
        )
        {
            requestFailed = true;

            try
            {
                var webRequest = WebRequest.CreateHttp(UriHelper.TryCreate(url));
                webRequest.Method = "GET";
                webRequest.Headers["Authorization"] = "Bearer " + _googleAccount.AccessToken;

                var webProxy = ProxyFactory.Create(
                    _settings.LocalProxyPort,
                    _settings.ProxyHost,
                    _settings.ProxyPort,
                    _settings.ProxyUsername,
                    _settings.ProxyPassword
                );

                if (webProxy != null)
                {
                    webRequest.Proxy = webProxy;
                }

                using (var response = webRequest.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var read = new StreamReader(stream))
                {
                    var responseText = read.ReadToEnd();

                    if (string.IsNullOrEmpty(responseText))
                    {
                        _logger.Warning("Empty GET response for {Url}", url);
                        return default(T);
                    }

                    var data = JsonHelper.Deserialize<T>(responseText);
                    requestFailed = false;

                    return data;
                }
            }
            catch (WebException ex)
            {
                LogWebException(_logger, ex, url);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "An error occured whilst getting {Url}", url);
            }

            return default(T);
        }

        // Logs a Google API WebException, reading the error body when an HTTP response is present.
        internal static void LogWebException(
            ILogger logger,
            WebException exception,
            string url
        )
        {
            // A WebException without an HTTP response (no status code or body to read) is logged
            // as a plain warning.
            if (exception.Response is not HttpWebResponse failedResponse)
            {
                logger.Warning(exception, "A WebException occured whilst getting {Url}", url);
                return;
            }

            // The body stays empty if reading the error stream fails. That read failure is only
            // logged at Debug level, so the original error is still logged below.
            string body = string.Empty;
            try
            {
                using (var responseStream = failedResponse.GetResponseStream())
                using (var responseReader = new StreamReader(responseStream))
                {
                    body = GoogleApiErrorLogLevel.ReadBody(responseReader);
                }
            }
            catch (Exception readException)
            {
                logger.Debug(readException, "Could not read the error response body for {Url}", url);
            }

            LogFailedResponse(logger, exception, url, (int)failedResponse.StatusCode, body);
        }

        // Logs a failed Google API call at the level chosen by GoogleApiErrorLogLevel.For.
        internal static void LogFailedResponse(
            ILogger logger,
            WebException exception,
            string url,
            int statusCode,
            string body
        )
        {
            // The log level is chosen from the status code and body by GoogleApiErrorLogLevel.For,
            // so different failures can be logged at different severities under the same message.
            logger.Write(
                GoogleApiErrorLogLevel.For(statusCode, body),
                exception,
                "A WebException occured whilst getting {Url}. StatusCode: {StatusCode}. Body snippet: {BodySnippet}",
                url,
                statusCode,
                Truncate(body)
            );
        }

        /// <summary>
        /// Returns "" for null or empty input, returns content unchanged up to
        /// MaxLoggedResponseLength, and otherwise cuts it to that length, so a 1200-character body
        /// becomes its first 500 characters.
        /// </summary>
        private static string Truncate(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return string.Empty;
            }

            if (content.Length <= MaxLoggedResponseLength)
            {
                return content;
            }

            return content.Substring(0, MaxLoggedResponseLength);
        }
    }
}
