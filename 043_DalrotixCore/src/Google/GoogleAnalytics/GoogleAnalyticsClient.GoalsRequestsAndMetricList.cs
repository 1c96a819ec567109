/*
 * Reads and describes Google Analytics data for the surrounding client, using the `_googleAccount`
 * access token and the `_settings` proxy values on every call. `FetchGoals` builds a management
 * API address and calls `Get`, which sends an authorized GET and returns the parsed JSON as a
 * dynamic object, or null. `Post` sends a serialized payload as JSON with the same token and proxy
 * settings, and returns a typed `ReportsResponse` only on success. `BuildMetrics` returns a fixed
 * catalog of metric groups with display names, and makes no network call.
 */
using System.Collections.Specialized;
using System.Globalization;
using System.Net;

using Dalrotix.Common.Extensions;
using Dalrotix.Common.Uris;
using Dalrotix.Configuration;
using Dalrotix.Core.Google.GoogleAnalytics.Data;
using Dalrotix.Core.Http;
using Dalrotix.Json;
using Dalrotix.Proxy;
using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleAnalytics;

namespace Dalrotix.Core.Google.GoogleAnalytics;

public partial class GoogleAnalyticsClient : IGoogleAnalyticsClient
{
	internal List<GoogleAnalyticsGoal> FetchGoals(int accountId, int profileId, string webPropertyId)
	{
		// The format arguments run accountId, webPropertyId, profileId, which differs from the
		// parameter order. For example, accountId 12, webPropertyId "wp" and profileId 34 give
		// .../accounts/12/webproperties/wp/profiles/34/goals. The invariant culture keeps the
		// numbers independent of the machine's locale.
		string url = string.Format(CultureInfo.InvariantCulture,
			"https://www.googleapis.com/analytics/v3/management/accounts/{0}/webproperties/{1}/profiles/{2}/goals",
			accountId, webPropertyId, profileId);
		// The response can be null, or it can be the parsed body of an HTTP error response, so the
		// following check works on a possibly unexpected shape.
		dynamic response = Get(url);
		List<GoogleAnalyticsGoal> list = new List<GoogleAnalyticsGoal>();
		// A failed request, an error body without `items`, and an empty `items` array all produce
		// an empty list rather than null.
		if (response == null || response.items == null || response.items.Count == 0)
		{
			return list;
		}
		foreach (var item in response.items)
		{
			GoogleAnalyticsGoal googleAnalyticsGoal = new GoogleAnalyticsGoal();
			// The `id` and `name` values are converted dynamically at runtime, so a JSON type that
			// does not match these properties fails here and not at compile time.
			googleAnalyticsGoal.Id = item.id;
			googleAnalyticsGoal.Name = item.name;
			list.Add(googleAnalyticsGoal);
		}
		return list;
	}

	/// <summary>
	/// Get a GA resource from the API
	/// </summary>
	private dynamic Get(string url)
	{
		try
		{
			// The address is passed through `BackendEnvironment.GoogleApi` before the request is
			// created, just as `Post` does, so both verbs resolve URLs the same way.
			HttpWebRequest request = WebRequest.CreateHttp(Dalrotix.Common.Configuration.BackendEnvironment.GoogleApi(url));
			request.Method = "GET";
			NameValueCollection? headers = request.Headers;
			headers["Authorization"] = "Bearer " + _googleAccount.AccessToken;
			WebProxy proxy = ProxyFactory.Create(_settings.LocalProxyPort, _settings.ProxyHost, _settings.ProxyPort, _settings.ProxyUsername, _settings.ProxyPassword);
			// When the factory returns no proxy, the request keeps its default proxy settings.
			if (proxy != null)
			{
				request.Proxy = proxy;
			}
			using WebResponse response = request.GetResponse();
			using Stream stream = response.GetResponseStream();
			using var streamReader = new StreamReader(stream);
			var text = streamReader.ReadToEnd();
			// An empty body maps to null, which callers treat the same as a failed request.
			return text.IsNullOrEmpty() ? null : Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(text);
		}
		catch (WebException ex)
		{
			// When the server answered with an HTTP error, its body is parsed and returned without
			// any logging. If parsing that body throws, the sibling catch below does not handle
			// it, and the exception reaches the caller.
			if (ex.Response is HttpWebResponse httpWebResponse)
			{
				using var stream2 = httpWebResponse.GetResponseStream();
				using var streamReader2 = new StreamReader(stream2);
				var text2 = streamReader2.ReadToEnd();
				return Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(text2);
			}
			// This point is reached only by WebExceptions that carry no HTTP response. They are
			// logged as a warning and fall through to return null.
			_logger.Warning(ex, "An error occured whilst getting {Url}", url);
		}
		catch (Exception ex2)
		{
			// Any other failure, including a JSON parse error of a successful body, is logged as
			// an error and also yields null.
			_logger.Error(ex2, "An error occured whilst getting {Url}", url);
		}
		return null;
	}

	private ReportsResponse Post(string url, object payload)
	{
		// Header names are compared ordinally, so the single Authorization entry is matched
		// exactly.
		Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.Ordinal);
		headers.Add("Authorization", "Bearer " + _googleAccount.AccessToken);
		// The proxy values are copied field by field from `_settings`, so `Post` goes through the
		// same proxy that `Get` builds with `ProxyFactory`.
		WebRequesterConfig config = WebRequesterConfig.Create();
		config.ProxyHost = _settings.ProxyHost;
		config.ProxyPassword = _settings.ProxyPassword;
		config.ProxyPort = _settings.ProxyPort;
		config.ProxyUsername = _settings.ProxyUsername;
		config.LocalProxyPort = _settings.LocalProxyPort;
		string text = JsonHelper.Serialize(payload);
		HttpRequestHttpWebResponseWrapper response = HttpRequester.PostJson(UriHelper.TryCreate(Dalrotix.Common.Configuration.BackendEnvironment.GoogleApi(url)), config, text, null, headers);
		// Unlike `Get`, a non-OK status returns null even when a body is present, so error details
		// are not passed to the caller.
		if (response.Content.IsNotNullOrEmpty() && response.StatusCode == HttpStatusCode.OK)
		{
			return JsonHelper.Deserialize<ReportsResponse>(response.Content);
		}
		return null;
	}

	/// <summary>
	/// The list of metrics we will eventually support
	/// </summary>
	private static List<GoogleAnalyticsMetricsGroup> BuildMetrics()
	{
		// Each call builds a new list. The groups come in the order Acquisition, Behaviour,
		// Ecommerce, holding 12, 11 and 3 metrics.
		List<GoogleAnalyticsMetricsGroup> list = new List<GoogleAnalyticsMetricsGroup>();
		GoogleAnalyticsMetricsGroup googleAnalyticsMetricsGroup = new GoogleAnalyticsMetricsGroup();
		googleAnalyticsMetricsGroup.Title = "Acquisition";
		// `Group` is a sub-category separate from the group's `Title`. For example, Sessions sits
		// under Acquisition but has Group "Session".
		googleAnalyticsMetricsGroup.Items.Add(new GoogleAnalyticsMetric
		{
			Code = "ga=users",
			Name = "Users",
			Group = "User"
		});
		googleAnalyticsMetricsGroup.Items.Add(new GoogleAnalyticsMetric
		{
			Code = "ga=newUsers",
			Name = "New Users",
			Group = "User"
		});
		googleAnalyticsMetricsGroup.Items.Add(new GoogleAnalyticsMetric
		{
			Code = "ga=percentNewSessions",
			Name = "% New Sessions",
			Group = "User"
		});
		googleAnalyticsMetricsGroup.Items.Add(new GoogleAnalyticsMetric
		{
			Code = "ga=sessions",
			Name = "Sessions",
			Group = "Session"
		});
		googleAnalyticsMetricsGroup.Items.Add(new GoogleAnalyticsMetric
		{
			Code = "ga=hits",
			Name = "Hits",
			Group = "Session"
		});
		googleAnalyticsMetricsGroup.Items.Add(new GoogleAnalyticsMetric
		{
			Code = "ga=sessionsPerUser",
			Name = "Number of Sessions per User",
			Group = "User"
		});
		googleAnalyticsMetricsGroup.Items.Add(new GoogleAnalyticsMetric
		{
			Code = "ga=entrances",
			Name = "Entrances",
			Group = "Page Tracking"
		});
		googleAnalyticsMetricsGroup.Items.Add(new GoogleAnalyticsMetric
		{
			Code = "ga=organicSearches",
			Name = "Organic Searches",
			Group = "Traffic Sources"
		});
		googleAnalyticsMetricsGroup.Items.Add(new GoogleAnalyticsMetric
		{
			Code = "ga=entranceRate",
			Name = "Entrances / Pageviews",
			Group = "Page Tracking"
		});
		googleAnalyticsMetricsGroup.Items.Add(new GoogleAnalyticsMetric
		{
			Code = "ga=pageviews",
			Name = "Pageviews",
			Group = "Page Tracking"
		});
		googleAnalyticsMetricsGroup.Items.Add(new GoogleAnalyticsMetric
		{
			Code = "ga=pageValue",
			Name = "Page Value",
			Group = "Page Tracking"
		});
		googleAnalyticsMetricsGroup.Items.Add(new GoogleAnalyticsMetric
		{
			Code = "ga=uniquePageviews",
			Name = "Unique Pageviews",
			Group = "Page Tracking"
		});
		// The alias refers to the same instance that was just filled, so the completed group is
		// what gets added.
		GoogleAnalyticsMetricsGroup googleAnalyticsMetricsGroup2 = googleAnalyticsMetricsGroup;
		list.Add(googleAnalyticsMetricsGroup2);
		GoogleAnalyticsMetricsGroup googleAnalyticsMetricsGroup3 = new GoogleAnalyticsMetricsGroup();
		googleAnalyticsMetricsGroup3.Title = "Behaviour";
		googleAnalyticsMetricsGroup3.Items.Add(new GoogleAnalyticsMetric
		{
			Code = "ga=totalEvents",
			Name = "Total Events",
			Group = "Event Tracking"
		});
		googleAnalyticsMetricsGroup3.Items.Add(new GoogleAnalyticsMetric
		{
			Code = "ga=uniqueEvents",
			Name = "Unique Events",
			Group = "Event Tracking"
		});
		// Bounces and Bounce Rate are listed under Behaviour but carry the Session sub-category.
		// Code that filters by `Group` will therefore find them alongside the Acquisition session
		// metrics.
		googleAnalyticsMetricsGroup3.Items.Add(new GoogleAnalyticsMetric
		{
			Code = "ga=bounces",
			Name = "Bounces",
			Group = "Session"
		});
		googleAnalyticsMetricsGroup3.Items.Add(new GoogleAnalyticsMetric
		{
			Code = "ga=bounceRate",
			Name = "Bounce Rate",
			Group = "Session"
		});
		googleAnalyticsMetricsGroup3.Items.Add(new GoogleAnalyticsMetric
		{
			Code = "ga=sessionDuration",
			Name = "Session Duration",
			Group = "Session"
		});
		googleAnalyticsMetricsGroup3.Items.Add(new GoogleAnalyticsMetric
		{
			Code = "ga=avgSessionDuration",
			Name = "Avg. Session Duration",
			Group = "Session"
		});
		googleAnalyticsMetricsGroup3.Items.Add(new GoogleAnalyticsMetric
		{
			Code = "ga=pageviewsPerSession",
			Name = "Pages / Session",
			Group = "Page Tracking"
		});
		googleAnalyticsMetricsGroup3.Items.Add(new GoogleAnalyticsMetric
		{
			Code = "ga=timeOnPage",
			Name = "Time on Page",
			Group = "Page Tracking"
		});
		googleAnalyticsMetricsGroup3.Items.Add(new GoogleAnalyticsMetric
		{
			Code = "ga=avgTimeOnPage",
			Name = "Avg. Time on Page",
			Group = "Page Tracking"
		});
		googleAnalyticsMetricsGroup3.Items.Add(new GoogleAnalyticsMetric
		{
			Code = "ga=exits",
			Name = "Exits",
			Group = "Page Tracking"
		});
		googleAnalyticsMetricsGroup3.Items.Add(new GoogleAnalyticsMetric
		{
			Code = "ga=exitRate",
			Name = "% Exit",
			Group = "Page Tracking"
		});
		// As with the first group, the alias is the same filled instance.
		GoogleAnalyticsMetricsGroup googleAnalyticsMetricsGroup4 = googleAnalyticsMetricsGroup3;
		list.Add(googleAnalyticsMetricsGroup4);
		GoogleAnalyticsMetricsGroup googleAnalyticsMetricsGroup5 = new GoogleAnalyticsMetricsGroup();
		googleAnalyticsMetricsGroup5.Title = "Ecommerce";
		googleAnalyticsMetricsGroup5.Items.Add(new GoogleAnalyticsMetric
		{
			Code = "ga=transactions",
			Name = "Transactions",
			Group = "Ecommerce"
		});
		googleAnalyticsMetricsGroup5.Items.Add(new GoogleAnalyticsMetric
		{
			Code = "ga=transactionsPerSession",
			Name = "Ecommerce Conversion Rate",
			Group = "Ecommerce"
		});
		googleAnalyticsMetricsGroup5.Items.Add(new GoogleAnalyticsMetric
		{
			Code = "ga=transactionRevenue",
			Name = "Revenue",
			Group = "Ecommerce"
		});
		// As with the first group, the alias is the same filled instance, and the list is returned
		// in the order the groups were added.
		GoogleAnalyticsMetricsGroup googleAnalyticsMetricsGroup6 = googleAnalyticsMetricsGroup5;
		list.Add(googleAnalyticsMetricsGroup6);
		return list;
	}
}
