/*
 * Wraps the Google Analytics 4 Admin and Data REST APIs for one Google account, sending its access
 * token as a bearer header on every call. The account, property and data-stream fetchers page
 * through Admin endpoints by following nextPageToken until it is empty, a request fails or the
 * expected list is missing, keeping whatever earlier pages returned. FetchProperties calls
 * FetchDataStreams for up to two properties at once and hands each stream list to
 * ProcessWebDataStreams, which keeps web streams matching the site's domain and marks at most one
 * entry per property as selected. FetchData builds a runReport body and sends it through Post,
 * while the fetchers use Get. Both return default on failure after routing errors to logging
 * helpers that choose a log level from the status code and body.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using Serilog;
using Dalrotix.Core.Utilities;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Uris;
using Dalrotix.Configuration;
using Dalrotix.Core.Google.GoogleAnalytics.RunReport;
using Dalrotix.Core.Http;
using Dalrotix.Json;
using Dalrotix.Proxy;

namespace Dalrotix.Core.Google.GoogleAnalytics;

public class GoogleAnalytics4Client
{
    /// <summary>
    /// Public page size constant; FetchData takes its row limit from the query's own PageSize, not
    /// from this value.
    /// </summary>
    public const int PageSize = 100000;
    /// <summary>
    /// Cap on characters of a response body written to logs by Truncate, so a 2,000-character error
    /// body is logged as its first 500 characters.
    /// </summary>
    private const int MaxLoggedResponseLength = 500;

    /// <summary>
    /// Admin API base (accounts, properties, streams), passed through BackendEnvironment.GoogleApi;
    /// the trailing slash matters because callers append resource paths directly.
    /// </summary>
    private static string GoogleAdminUrl => Dalrotix.Common.Configuration.BackendEnvironment.GoogleApi("https://analyticsadmin.googleapis.com/v1beta/");
    /// <summary>
    /// Data API base, used for runReport and metadata requests.
    /// </summary>
    private static string GoogleDataUrl => Dalrotix.Common.Configuration.BackendEnvironment.GoogleApi("https://analyticsdata.googleapis.com/v1beta/");

    private readonly Settings _settings;
    private readonly GoogleAccount _googleAccount;
    private readonly ILogger _logger;

    /// <summary>
    /// Only googleAccount is null-checked; its ToLogSummary is attached to the logger as a
    /// destructured property, so every log entry from this instance carries the account.
    /// </summary>
    public GoogleAnalytics4Client(Settings settings, GoogleAccount googleAccount, ILogger logger)
    {
        if (googleAccount == null)
        {
            throw new ArgumentNullException(nameof(googleAccount));
        }

        _settings = settings;
        _googleAccount = googleAccount;
        _logger = logger
            .ForContext<GoogleAnalytics4Client>()
            .ForContext("GoogleAccount", googleAccount.ToLogSummary(), destructureObjects: true);
    }

    /// <summary>
    /// Builds one page of a runReport request: rows of host plus landing page, sorted by sessions
    /// descending, filtered to one stream and optionally to a dimension value and device. Limit and
    /// Offset are sent as invariant-culture strings. Returns null when Post fails.
    /// </summary>
    public GA4RunReportResponse FetchData(GA4DataQuery dataQuery)
    {
        var request = new GA4RunReportRequest
        {
            Limit = dataQuery.PageSize.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Offset = dataQuery.PaginationOffset.ToString(System.Globalization.CultureInfo.InvariantCulture),
            KeepEmptyRows = false,
            OrderBys = new List<GA4OrderBy>
            {
                new GA4OrderBy
                {
                    // Descending sessions order makes each Offset step move from the busiest
                    // landing pages toward the quieter ones.
                    Desc = true,
                    Metric = new GA4MetricOrderBy
                    {
                        MetricName = "sessions",
                    },
                },
            },
            DateRanges = new List<GA4DateRange>
            {
                new GA4DateRange
                {
                    // The fixed yyyy-MM-dd pattern with invariant culture keeps the current
                    // thread's culture from changing digits or separators.
                    StartDate = dataQuery.FromDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    EndDate = dataQuery.ToDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                },
            },
        };

        // The data stream ID needs to be stripped from `properties/` part for this filter
        var dataStreamId = dataQuery.DataStreamId.Replace($"{dataQuery.Property}/dataStreams/", string.Empty);

        // By default, we want to fetch by data stream (website)
        var dimensionFilter = new GA4Filter
        {
            FieldName = "streamId",
            StringFilter = new StringFilter
            {
                Value = dataStreamId,
            },
        };

        // AndGroup requires every expression to hold. It starts with the stream filter, and the
        // checks below may append more. Stripping example: DataStreamId
        // properties/123/dataStreams/456 with Property properties/123 leaves 456.
        request.DimensionFilter = new GA4FilterExpression()
        {
            AndGroup = new GA4FilterExpressionList()
            {
                Expressions = new List<GA4FilterExpression>()
                {
                    new GA4FilterExpression
                    {
                        Filter = dimensionFilter,
                    },
                },
            },
        };

        // Only the exact, case-sensitive text All skips this filter. Any other value, including an
        // empty string or null, adds an equality filter on DimensionFilterName.
        if (!string.Equals(dataQuery.DimensionFilterValue, "All", StringComparison.Ordinal))
        {
            request.DimensionFilter.AndGroup.Expressions.Add(new GA4FilterExpression
            {
                Filter = new GA4Filter
                {
                    FieldName = dataQuery.DimensionFilterName,
                    StringFilter = new StringFilter
                    {
                        Value = dataQuery.DimensionFilterValue,
                    },
                },
            });
        }

        // Same rule for devices: a value such as mobile adds deviceCategory = mobile, so the
        // AndGroup can hold up to three expressions.
        if (!string.Equals(dataQuery.Device, "All", StringComparison.Ordinal))
        {
            request.DimensionFilter.AndGroup.Expressions.Add(new GA4FilterExpression
            {
                Filter = new GA4Filter
                {
                    FieldName = "deviceCategory",
                    StringFilter = new StringFilter
                    {
                        Value = dataQuery.Device,
                    },
                },
            });
        }

        // Nine metrics; the values in each returned row line up with this request order.
        request.Metrics = new List<GA4Metric>
        {
            new GA4Metric()
            {
                Name = "screenPageViews",
            },
            new GA4Metric()
            {
                Name = "sessions",
            },
            new GA4Metric()
            {
                Name = "bounceRate",
            },
            new GA4Metric()
            {
                Name = "averageSessionDuration",
            },
            new GA4Metric()
            {
                Name = "activeUsers",
            },
            new GA4Metric()
            {
                Name = "conversions",
            },
            new GA4Metric()
            {
                Name = "engagedSessions",
            },
            new GA4Metric()
            {
                Name = "totalRevenue",
            },
            new GA4Metric()
            {
                Name = "newUsers",
            },
        };

        // TOTAL asks Google for a totals row over all rows matching the filters, not only the rows
        // in the requested page.
        request.MetricAggregations = new List<MetricAggregation> { MetricAggregation.TOTAL };

        // The two dimensions make each row one host and landing-page-with-query combination.
        request.Dimensions = new List<GA4Dimension>
        {
            new GA4Dimension
            {
                Name = "hostName",
            },
            new GA4Dimension
            {
                Name = "landingPagePlusQueryString",
            },
        };

        // Property is used as the resource path, so properties/123 produces
        // .../v1beta/properties/123:runReport.
        return Post<GA4RunReportResponse>($"{GoogleDataUrl}{dataQuery.Property}:runReport", request);
    }

    /// <summary>
    /// Fetches a summary of GA4 accounts, properties, and streams for the current user
    /// </summary>
    /// <param name="selectedAccount"></param>
    /// <returns></returns>
    /// <remarks>Results are paged using the nextPageToken returned by Google.</remarks>
    public List<AccountSummary> FetchAccountSummaries(string? selectedAccount = null)
    {
        // Summaries gathered before an exception are kept, and the Error placeholder is appended
        // after them.
        var summaries = new List<AccountSummary>();
        try
        {
            // Counts every summary Google returned, including those skipped for lacking
            // properties, so the warnings below can tell "nothing returned" apart from "nothing
            // usable".
            var returnedCount = 0;
            // Declared outside the loop so the check after the loop sees the outcome of the last
            // request.
            var requestFailed = false;
            string? nextPageToken = null;
            do
            {
                // fetches account summaries in chunks.
                var url = $"{GoogleAdminUrl}accountSummaries?pageSize=5";
                // The first request carries no token; later ones carry the previous page's token.
                // With pageSize=5, twelve accounts take three requests.
                if (!string.IsNullOrEmpty(nextPageToken))
                {
                    url += $"&pageToken={nextPageToken}";
                }

                var response = Get<AccountSummariesResponse>(url, out requestFailed);

                // A failed or empty page ends paging but keeps summaries from earlier pages.
                if (requestFailed)
                {
                    break;
                }

                if (response?.AccountSummaries is null)
                {
                    break;
                }

                returnedCount += response.AccountSummaries.Count;
                nextPageToken = response.NextPageToken;

                foreach (var summary in response.AccountSummaries)
                {
                    var propertySummaries = summary.PropertySummaries;
                    // The pattern is true for both a null list and an empty list.
                    if (propertySummaries is not { Count: > 0 })
                    {
                        _logger.Warning("No account summary properties found for {GoogleAnalyticsAccount}", summary.Account);
                        continue;
                    }

                    // Marks the summary only on an exact, case-sensitive match with its Account
                    // value.
                    if (selectedAccount.IsNotNullOrEmpty() && string.Equals(selectedAccount, summary.Account, StringComparison.Ordinal))
                    {
                        summary.Selected = true;
                    }

                    summaries.Add(summary);
                }
            } while (!string.IsNullOrEmpty(nextPageToken));

            // After a failed request no warning is added, because Get has already logged the
            // failure.
            if (!requestFailed)
            {
                if (returnedCount == 0)
                {
                    _logger.Warning("Google returned no account summaries for: {SelectedAccount}.", string.IsNullOrEmpty(selectedAccount) ? "No Selected Account" : selectedAccount);
                }
                else if (summaries.Count == 0)
                {
                    _logger.Warning("{ReturnedCount} account summaries returned for {SelectedAccount}, none of which had properties.", returnedCount, string.IsNullOrEmpty(selectedAccount) ? "No Selected Account" : selectedAccount);
                }
            }
        }
        catch (Exception ex)
        {
            // Placeholder entry named Error. Because the list is sorted afterwards, it is not
            // necessarily first.
            summaries.Add(new AccountSummary
            {
                Name = "Error",
                DisplayName = "Error connecting to Google Analytics",
            });
            _logger.Error(ex, "Error fetching Google Analytics account summaries for {SelectedAccount}", string.IsNullOrEmpty(selectedAccount) ? "No Selected Account" : selectedAccount);
        }

        // Ordinal sort puts uppercase before lowercase, so Zeta sorts ahead of alpha.
        summaries = summaries.OrderBy(a => a.DisplayName, StringComparer.Ordinal).ToList();
        return summaries;
    }

    /// <summary>
    /// Reduces websiteUrl to a registrable domain, pages the account's properties, and keeps one
    /// entry per web stream whose default URI contains that domain. It makes sure at most one
    /// selection survives, or defaults the first entry. An invalid or relative websiteUrl throws
    /// from the Uri constructor before the try block, so it reaches the caller.
    /// </summary>
    public List<GA4Property> FetchProperties(string account, string websiteUrl, string? selectedProperty = null, string? selectedDataStreamId = null)
    {
        var properties = new List<GA4Property>();
        var hasMatched = false;

        var uri = new Uri(websiteUrl);
        var tld = new TldLookup().Lookup(uri);

        var host = uri.Host;
        // LastIndexOf finds the suffix at the end even if the same text appears earlier in the
        // host; if it is not found, the whole host is kept.
        var tldIndex = host.LastIndexOf(tld, StringComparison.OrdinalIgnoreCase);
        var substring = host;
        if (tldIndex > -1)
        {
            substring = host.Substring(0, tldIndex);
        }

        // Assuming the lookup returns a suffix with its leading dot, host shop.example.co.uk with
        // suffix .co.uk gives shop.example, last label example, and domainUrl example.co.uk.
        var domain = substring.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries)
            .LastOrDefault();
        var domainUrl = domain + tld;

        try
        {
            var returnedCount = 0;
            var requestFailed = false;
            string? nextPageToken = null;
            do
            {
                // The account value is placed into the filter as given, 200 properties per page.
                var url = $"{GoogleAdminUrl}properties?pageSize=200&filter=parent:{account}";
                if (!string.IsNullOrEmpty(nextPageToken))
                {
                    url += $"&pageToken={nextPageToken}";
                }

                var propertiesResponse = Get<GA4PropertiesResponse>(url, out requestFailed);

                // ShouldStopPaging is true for a null response or null Properties; its
                // NotNullWhen(false) lets the compiler treat propertiesResponse as non-null below.
                if (requestFailed || ShouldStopPaging(propertiesResponse))
                {
                    break;
                }

                returnedCount += propertiesResponse.Properties.Count;
                nextPageToken = propertiesResponse.NextPageToken;

                // At most two properties are processed at once, each making its own paged
                // data-stream requests.
                var parallelOptions = new ParallelOptions
                {
                    MaxDegreeOfParallelism = 2,
                };

                // Guards the shared properties list and hasMatched, since List<T> is not
                // thread-safe.
                var lockObj = new object();

                Parallel.For(0, propertiesResponse.Properties.Count, parallelOptions, (i) =>
                {
                    var property = propertiesResponse.Properties[i];

                    // A nameless property is skipped because its name is the path for the
                    // data-stream request.
                    if (string.IsNullOrEmpty(property.Name))
                    {
                        _logger.Warning("Google Analytics property name is null for {Account} at index {PropertyIndex}", account, i);
                        return;
                    }

                    // Any exception for one property, such as a malformed stream URI in
                    // ProcessWebDataStreams, is swallowed so the remaining properties still get
                    // processed.
                    try
                    {
                        // we're only interested in properties with web data streams - if none, go to the next record
                        var dataStreams = FetchDataStreams(property.Name);
                        if (dataStreams is not null && dataStreams.Count > 0)
                        {
                            // Passes the current hasMatched value, so property-name and host-based
                            // selection stop once a match exists. Selection by stream ID ignores
                            // it, which is why the block below can clear selections.
                            var (webProperties, matchFound) = ProcessWebDataStreams(property, dataStreams, domainUrl, uri, selectedProperty, selectedDataStreamId, hasMatched, _logger);

                            lock (lockObj)
                            {
                                // if this is the first match we found, set hasMatched to true
                                if (matchFound && !hasMatched)
                                {
                                    hasMatched = true;
                                }
                                // otherwise, if we found another match and hasMatched was already true, then this means `not selected`
                                // (edge case occurs when website includes two properties with same streams)
                                else if (matchFound && hasMatched)
                                {
                                    // When two properties both report a match, whichever reaches
                                    // the lock first keeps its selection. That order depends on
                                    // thread timing.
                                    foreach (var p in webProperties)
                                    {
                                        p.Selected = false;
                                    }
                                }

                                properties.AddRange(webProperties);
                            }
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                });
            } while (!string.IsNullOrEmpty(nextPageToken));

            // Warns only when nothing was kept and no request failed.
            if (!requestFailed && properties.Count == 0)
            {
                if (returnedCount == 0)
                {
                    _logger.Warning("Google returned no properties for: {Account}.", account);
                }
                else
                {
                    _logger.Warning(
                        "{ReturnedCount} properties returned for {Account}, none matched: {WebsiteUrl} {SelectedProperty} {SelectedDataStreamId}.",
                        returnedCount,
                        account,
                        websiteUrl,
                        string.IsNullOrEmpty(selectedProperty) ? "No Selected Property" : selectedProperty,
                        string.IsNullOrEmpty(selectedDataStreamId) ? "No Selected DataStream ID" : selectedDataStreamId);
                }
            }
        }
        catch (Exception ex)
        {
            // Placeholder entry. It takes part in the sort below, and if nothing matched it
            // becomes the default selection.
            properties.Add(new GA4Property()
            {
                Name = "Error",
                DisplayName = "Error connecting to Google Analytics",
            });
            _logger.Error(ex, "Error fetch Google Analytics 4 properties: {Account} {WebsiteUrl} {SelectedProperty} {SelectedDataStreamId}.",
                account,
                websiteUrl,
                string.IsNullOrEmpty(selectedProperty) ? "No Selected Property" : selectedProperty,
                string.IsNullOrEmpty(selectedDataStreamId) ? "No Selected DataStream ID" : selectedDataStreamId);
        }

        // Sorting comes before defaulting, so the default goes to the ordinally first display
        // name.
        properties = properties.OrderBy(a => a.DisplayName, StringComparer.Ordinal).ToList();

        // if we have no selected property even now, default the first one (as we have no choice)
        if (!hasMatched && properties.Count > 0)
        {
            properties[0].Selected = true;
        }

        return properties;
    }

    /// <summary>
    /// The two overloads differ only in which list they check for null.
    /// </summary>
    internal static bool ShouldStopPaging([NotNullWhen(false)] GA4PropertiesResponse? response)
        => response?.Properties is null;

    internal static bool ShouldStopPaging([NotNullWhen(false)] GA4DataStreamResponse? response)
        => response?.DataStreams is null;

    /// <summary>
    /// Produces one copy of the property per web stream whose DefaultUri contains domainUrl,
    /// ignoring case. FirstDataStream holds that stream, and NumberOfDataStreams counts all
    /// streams, non-web included. Selection precedence is: stream ID, then property name, then an
    /// exact host match.
    /// </summary>
    internal static (List<GA4Property> Properties, bool Matched) ProcessWebDataStreams(
        GA4Property property,
        List<GA4DataStream> dataStreams,
        string domainUrl,
        Uri websiteUri,
        string? selectedProperty,
        string? selectedDataStreamId,
        bool hasMatchedSoFar,
        Serilog.ILogger? logger)
    {
        var properties = new List<GA4Property>();
        var matchFound = false;

        // Non-web streams are dropped before matching; the type comparison ignores case.
        var webDataStreams = dataStreams
            .Where(d => string.Equals(d.Type, "WEB_DATA_STREAM", StringComparison.OrdinalIgnoreCase))
            .ToList();

        foreach (var dataStream in webDataStreams)
        {
            if (dataStream.WebStreamData?.DefaultUri is not null
                && dataStream.WebStreamData.DefaultUri.IndexOf(domainUrl, StringComparison.OrdinalIgnoreCase) > -1)
            {
                var newStream = new GA4Property()
                {
                    Name = property.Name,
                    DisplayName = property.DisplayName,
                    Account = property.Account,
                    IndustryCategory = property.IndustryCategory,
                    CurrencyCode = property.CurrencyCode,

                    NumberOfDataStreams = dataStreams.Count,
                    FirstDataStream = dataStream,
                };

                // this should pick up on prior properties that have been selected before, via saved properties
                if (!string.IsNullOrEmpty(selectedDataStreamId))
                {
                    // When a stream ID is given, only that rule applies. It selects the stream
                    // whose name equals the ID, ignoring case, regardless of hasMatchedSoFar.
                    if (string.Equals(selectedDataStreamId, dataStream.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        newStream.Selected = true;
                        matchFound = true;
                    }
                }
                else if (!string.IsNullOrEmpty(selectedProperty) && string.Equals(selectedProperty, property.Name, StringComparison.OrdinalIgnoreCase) && !hasMatchedSoFar && !matchFound)
                {
                    // Applies only when no stream ID is given. The !matchFound check means only
                    // the first matching stream of the selected property is marked.
                    newStream.Selected = true;
                    matchFound = true;
                }
                else if (string.IsNullOrEmpty(selectedProperty) && !hasMatchedSoFar && !matchFound)
                {
                    var streamUri = new Uri(dataStream.WebStreamData.DefaultUri);
                    if (string.Equals(websiteUri.Host, streamUri.Host, StringComparison.OrdinalIgnoreCase))
                    {
                        newStream.Selected = true;
                        matchFound = true;
                    }
                }

                properties.Add(newStream);
            }
        }

        // The three warnings are mutually exclusive: no web streams, no domain match, or matches
        // but none selected.
        if (webDataStreams.Count == 0)
        {
            logger?.Warning("The property has no web data streams: {@Property}.", property);
        }
        else if (properties.Count == 0)
        {
            logger?.Warning(
                "{WebDataStreamCount} web data streams for the property, none whose default uri contains {WebsiteUrl}: {@DefaultUris} {@Property}.",
                webDataStreams.Count,
                domainUrl,
                webDataStreams.Select(d => d.WebStreamData?.DefaultUri).ToList(),
                property);
        }
        else if (!matchFound)
        {
            logger?.Warning(
                "No matching data stream properties found for: {WebsiteUrl} {@Property}.",
                domainUrl,
                property);
        }

        return (properties, matchFound);
    }

    /// <summary>
    /// Single GET with the failure flag discarded, so null means an error, an empty body, or a
    /// caught exception.
    /// </summary>
    public GA4MetadataResponse? FetchMetadata(string selectedProperty)
    {
        try
        {
            var url = $"{GoogleDataUrl}{selectedProperty}/metadata";
            return Get<GA4MetadataResponse>(url, out _);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error fetching Google Analytics metadata for: {SelectedProperty}", selectedProperty);
        }

        return null;
    }

    /// <summary>
    /// Pages 50 streams at a time. Never returns null; on failure it returns the streams gathered
    /// so far, possibly none.
    /// </summary>
    public List<GA4DataStream> FetchDataStreams(string selectedProperty)
    {
        var dataStreams = new List<GA4DataStream>();
        try
        {
            var requestFailed = false;
            string? nextPageToken = null;
            do
            {
                var url = $"{GoogleAdminUrl}{selectedProperty}/dataStreams?pageSize=50";
                if (nextPageToken.IsNotNullOrEmpty())
                {
                    url += $"&pageToken={nextPageToken}";
                }

                var response = Get<GA4DataStreamResponse>(url, out requestFailed);

                // Stops on a failed request or a response without DataStreams, keeping earlier
                // pages.
                if (requestFailed || ShouldStopPaging(response))
                {
                    break;
                }

                nextPageToken = response.NextPageToken;

                foreach (var dataStream in response.DataStreams)
                {
                    dataStreams.Add(dataStream);
                }
            } while (!string.IsNullOrEmpty(nextPageToken));

            // The no-streams warning is skipped after failures, which Get has already logged.
            if (!requestFailed && dataStreams.Count == 0)
            {
                _logger.Warning("Google returned no data streams for: {SelectedProperty}.", selectedProperty);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error fetch Google Analytics data streams: {SelectedProperty}.", selectedProperty);
        }

        return dataStreams;
    }

    private T? Get<T>(string url, out bool requestFailed)
    {
        // Starts as failed and is cleared only after deserialization, so an empty body, a web
        // error or any exception all report failure. A body that deserializes to null still counts
        // as success, so callers null-check the result.
        requestFailed = true;
        try
        {
            var request = WebRequest.CreateHttp(url);
            request.Method = "GET";

            var headers = request.Headers;
            headers["Authorization"] = $"Bearer {_googleAccount.AccessToken}";

            // The proxy is built per request from settings; when the factory returns null,
            // WebRequest's default proxy stays in place.
            var proxy = ProxyFactory.Create(_settings.LocalProxyPort,
                _settings.ProxyHost,
                _settings.ProxyPort,
                _settings.ProxyUsername,
                _settings.ProxyPassword);

            if (proxy is not null)
            {
                request.Proxy = proxy;
            }

            // GetResponse throws WebException for non-success HTTP statuses, which sends them to
            // LogWebException.
            using var response = request.GetResponse();
            using var stream = response.GetResponseStream();
            using var reader = new StreamReader(stream);
            var content = reader.ReadToEnd();
            if (content.IsNullOrEmpty())
            {
                _logger.Warning("Empty get request for {Url}", url);
                return default;
            }

            // Camel-case options map JSON names such as nextPageToken onto the response type's
            // properties.
            var parsed = JsonHelper.Deserialize<T>(content.AsMemory(), DefaultJsonSerializerOptions.CamelCaseJsonSerializerOptions);
            requestFailed = false;
            return parsed;
        }
        catch (WebException webException)
        {
            LogWebException(_logger, webException, url);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "An error occured whilst getting {Url}", url);
        }

        return default;
    }

    /// <summary>
    /// Uses HttpRequester instead of WebRequest. Non-OK statuses arrive as a result rather than an
    /// exception, and a status of 0 signals that no HTTP exchange took place.
    /// </summary>
    private T? Post<T>(string url, object payload)
    {
        try
        {
            var headers = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                {
                    "Authorization", $"Bearer {_googleAccount.AccessToken}"
                },
            };

            var config = WebRequesterConfig.Create();
            config.ProxyHost = _settings.ProxyHost;
            config.ProxyPassword = _settings.ProxyPassword;
            config.ProxyPort = _settings.ProxyPort;
            config.ProxyUsername = _settings.ProxyUsername;
            config.LocalProxyPort = _settings.LocalProxyPort;

            // The payload is serialized with camel-case options, so request property names reach
            // Google in camelCase.
            var json = JsonHelper.Serialize(payload, DefaultJsonSerializerOptions.CamelCaseJsonSerializerOptions);
            var result = HttpRequester.PostJson(UriHelper.TryCreate(url)!, config, json, null, headers);

            // Any status other than 200, including other 2xx codes, is logged and returns default.
            if (result.StatusCode != HttpStatusCode.OK)
            {
                LogFailedPost(_logger, url, (int)result.StatusCode, result.Content, result.Exception);
                return default;
            }

            if (string.IsNullOrEmpty(result.Content))
            {
                _logger.Warning("Empty POST response for {Url}", url);
                return default;
            }

            return JsonHelper.Deserialize<T>(result.Content.AsMemory(), null);
        }
        catch (WebException webException)
        {
            LogWebException(_logger, webException, url);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "An error occured whilst getting {Url}", url);
        }

        return default;
    }

    internal static void LogWebException(Serilog.ILogger logger, WebException exception, string url)
    {
        // Only an HTTP response has a body worth reading. Failures without one, such as DNS errors
        // or timeouts, are logged as warnings in the else branch.
        if (exception.Response is HttpWebResponse httpWebResponse)
        {
            var errorBody = string.Empty;
            try
            {
                using var errorResponseStream = httpWebResponse.GetResponseStream();
                using var errorReader = new StreamReader(errorResponseStream);
                errorBody = GoogleApiErrorLogLevel.ReadBody(errorReader);
            }
            catch (Exception ex)
            {
                // If the body can't be read, log without one rather than drop the error entirely
                logger.Debug(ex, "Could not read the error response body for {Url}", url);
            }

            // The body read above, or an empty string if reading failed, decides the log level.
            LogFailedResponse(logger, exception, url, (int)httpWebResponse.StatusCode, errorBody);
        }
        else
        {
            logger.Warning(exception, "An error occured whilst getting {Url}", url);
        }
    }

    internal static void LogFailedResponse(Serilog.ILogger logger, WebException exception, string url, int statusCode, string body)
    {
        // GoogleApiErrorLogLevel.For picks the level from the status code and body text, and Write
        // logs at that level.
        var level = GoogleApiErrorLogLevel.For(statusCode, body);
        logger.Write(level, exception, "HttpWebResponse error occured whilst getting {Url}. StatusCode: {StatusCode}. Body snippet: {BodySnippet}", url, statusCode, Truncate(body));
    }

    /// <summary>
    /// Arguments are passed in placeholder order: status code, URL, then truncated body.
    /// </summary>
    internal const string PostFailedTemplate = "POST response {StatusCode} for {Url}: {ErrorMessage}";

    internal static void LogFailedPost(Serilog.ILogger logger, string url, int statusCode, string body, Exception? exception)
    {
        // statusCode 0 = failure before any HTTP exchange (DNS, refused connection, timeout)
        var isTransient = statusCode == 0
            ? exception is System.Net.Http.HttpRequestException or TimeoutException or TaskCanceledException
            : GoogleApiErrorLogLevel.For(statusCode, body) == Serilog.Events.LogEventLevel.Warning;

        if (isTransient)
        {
            logger.Warning(exception, PostFailedTemplate, statusCode, url, Truncate(body));
        }
        else
        {
            logger.Error(exception, PostFailedTemplate, statusCode, url, Truncate(body));
        }
    }

    /// <summary>
    /// Returns an empty string for null or empty input; otherwise returns at most the first
    /// MaxLoggedResponseLength characters.
    /// </summary>
    private static string Truncate(string content)
    {
        if (string.IsNullOrEmpty(content))
        {
            return string.Empty;
        }

        return content.Length <= MaxLoggedResponseLength ? content : content[..MaxLoggedResponseLength];
    }
}
