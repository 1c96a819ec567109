using Dalrotix.Core.Chrome;
using Dalrotix.Core.Cdn;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Wappalyzer;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Common;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Text.Json;
using Dalrotix.Json;
using System.Diagnostics.CodeAnalysis;
using Dalrotix.Common.Extensions;

namespace Dalrotix.Core.WebsiteAuditor.PreAudit
{
	/// <summary>
	/// The results of a PRE audit.
	/// </summary>
	public class PreAuditResults
	{
		/// <summary>
		/// The InteralError status.
		/// </summary>
		public const string InternalErrorStatus = "InternalError";

		/// <summary>
		/// Gets or sets the HTTP status code returned by the url.
		/// </summary>
		/// <value>
		/// The status code.
		/// </value>
		public int StatusCode { get; set; }

		/// <summary>
		/// Gets or sets the title of the page.
		/// </summary>
		/// <value>
		/// The title.
		/// </value>
		public string Title { get; set; }

		/// <summary>
		/// Gets or sets the Status of the LoginRequirement required results (Failed, Passed).
		/// </summary>
		/// <value>
		/// The status.
		/// </value>
		public string Status { get; set; }

		/// <summary>
		/// Gets or sets the generic information message to display to the user.
		/// </summary>
		/// <value>
		/// The message.
		/// </value>
		public string Message { get; set; }

		/// <summary>
		/// Gets or sets the start URL.
		/// </summary>
		/// <value>
		/// The original URL.
		/// </value>
		public string OriginalUrl { get; set; }

		/// <summary>
		/// Gets or sets the redirected URL.
		/// </summary>
		/// <value>
		/// The redirected URL.
		/// </value>
		public string RedirectedUrl { get; set; }

		/// <summary>
		/// Gets or sets the screen shot of the page.
		/// </summary>
		/// <value>
		/// The base64 screen shot.
		/// </value>
		public string Base64ScreenShot { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the startUrl requires cookies.
		/// </summary>
		/// <value>
		///   <c>true</c> if [requires cookies]; otherwise, <c>false</c>.
		/// </value>
		public bool RequiresCookies { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the server accepts 'Head' requests.
		/// </summary>
		/// <value>
		///   <c>true</c> if [accepts head requests]; otherwise, <c>false</c>.
		/// </value>
		public bool AcceptsHeadRequests { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether all the robots.txt directives are disallowed.
		/// </summary>
		/// <value>
		///   <c>true</c> if [all disallowed]; otherwise, <c>false</c>.
		/// </value>
		public bool AllDisallowed { get; set; }

		/// <summary>
		/// Gets or sets the Google robots directives warning.
		/// </summary>
		/// <value>
		/// The robots directives warning.
		/// </value>
		public string RobotsDirectivesWarning { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the HTML head element robots value is noFollow.
		/// </summary>
		/// <value>
		///   <c>true</c> if nofollow; otherwise, <c>false</c>.
		/// </value>
		public bool Nofollow { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the HTML head element robots value is noIndex.
		/// </summary>
		/// <value>
		///   <c>true</c> if [no index]; otherwise, <c>false</c>.
		/// </value>
		public bool NoIndex { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the startUrl's resources needed to be rendered by chrome.
		/// </summary>
		/// <value>
		///   <c>true</c> if [java script rendering]; otherwise, <c>false</c>.
		/// </value>
		public bool JavaScriptRendering { get; set; }

		/// <summary>
		/// Gets or sets the robots text (robots.txt).
		/// </summary>
		/// <value>
		/// The robots text.
		/// </value>
		public string RobotsTxt { get; set; }

		/// <summary>
		/// Gets or sets the URL of the robosts.txt file.
		/// </summary>
		/// <value>
		/// The robots text URL.
		/// </value>
		public string RobotsTxtUrl { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether requesting the robots.txt file redirects.
		/// </summary>
		/// <value>
		///   <c>true</c> if [robots text URL redirects]; otherwise, <c>false</c>.
		/// </value>
		public bool RobotsTxtUrlRedirects { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the robots.txt file is plain text.
		/// </summary>
		/// <value>
		///   <c>true</c> if [is robots text plain text]; otherwise, <c>false</c>.
		/// </value>
		public bool IsRobotsTxtPlainText { get; set; }

		/// <summary>
		/// Gets or sets the domain.
		/// </summary>
		/// <value>
		/// The domain.
		/// </value>
		public string Domain { get; set; }

		/// <summary>
		/// Gets or sets the TLD.
		/// </summary>
		/// <value>
		/// The TLD.
		/// </value>
		public string Tld { get; set; }

		/// <summary>
		/// Gets or sets the protocol.
		/// </summary>
		/// <value>
		/// The protocol.
		/// </value>
		public string Protocol { get; set; }

		/// <summary>
		/// Gets or sets the sitemaps.
		/// </summary>
		/// <value>
		/// The sitemaps.
		/// </value>
		public List<string> Sitemaps { get; set; }

		/// <summary>
		/// Gets or sets the IP addresses.
		/// </summary>
		/// <value>
		/// The ip addresses.
		/// </value>
		public List<string> IpAddresses { get; set; }

		/// <summary>
		/// Gets or sets the Server (found in the Response Headers).
		/// </summary>
		/// <value>
		/// The server.
		/// </value>
		public string Server { get; set; }

		/// <summary>
		/// Gets or sets the web framework.
		/// </summary>
		/// <value>
		/// The web framework.
		/// </value>
		public string WebFramework { get; set; }

		/// <summary>
		/// Gets or sets the name of the JavaScript rendering framework.
		/// </summary>
		/// <value>
		/// The name of the JavaScript rendering framework.
		/// </value>
		public string JavaScriptRenderingFramework { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether an HREFLANG tag was found.
		/// </summary>
		/// <value>
		///   <c>true</c> if [hreflang found]; otherwise, <c>false</c>.
		/// </value>
		public bool HreflangFound { get; set; }

		/// <summary>
		/// Gets or sets the HTML line count.
		/// </summary>
		/// <value>
		/// The HTML line count.
		/// </value>
		public int HtmlLineCount { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether [HTML empty].
		/// </summary>
		/// <value>
		///   <c>true</c> if [HTML empty]; otherwise, <c>false</c>.
		/// </value>
		public bool HtmlEmpty { get; set; }

		/// <summary>
		/// Gets or sets the HTML parse time.
		/// </summary>
		/// <value>
		/// The HTML parse time.
		/// </value>
		public int HtmlParseTime { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether [AMP found].
		/// </summary>
		/// <value>
		///   <c>true</c> if [AMP found]; otherwise, <c>false</c>.
		/// </value>
		public bool AmpFound { get; set; }

		/// <summary>
		/// Gets or sets the google results.
		/// </summary>
		/// <value>
		/// The google results.
		/// </value>
		public long GoogleResults { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this instance is incapsula.
		/// </summary>
		/// <value>
		/// <c>true</c> if this instance is incapsula; otherwise, <c>false</c>.
		/// </value>
		public bool IsIncapsula { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this instance is web firewall.
		/// </summary>
		/// <value>
		/// <c>true</c> if this instance is web firewall; otherwise, <c>false</c>.
		/// </value>
		public bool IsWebFirewall { get; set; }

		/// <summary>
		/// Gets or sets the name of the web firewall.
		/// </summary>
		/// <value>
		/// The name of the web firewall.
		/// </value>
		public string WebFirewall { get; set; }

		/// <summary>
		/// Raw numeric storage for the CdnWafProviders flags; this is the member that is
		/// serialized, so saved results keep the provider bits even when CdnWafProviders itself is
		/// ignored by JSON.
		/// </summary>
		public long CdnWafProvidersValue { get; set; }

		/// <summary>
		/// Hidden from JSON so the value is written once, through CdnWafProvidersValue; the two
		/// properties must stay in step through the casts below.
		/// </summary>
		[JsonIgnore]
		public CdnWafProvider CdnWafProviders
		{
			// The cast does not validate, so bits with no named CdnWafProvider member survive the
			// round trip unchanged.
			get { return (CdnWafProvider)CdnWafProvidersValue; }
			set { CdnWafProvidersValue = (long)value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether [site is shopify].
		/// </summary>
		/// <value>
		///   <c>true</c> if [site is shopify]; otherwise, <c>false</c>.
		/// </value>
		public bool IsShopify { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this instance has a storefront password gate.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance is storefront password gated; otherwise, <c>false</c>.
		/// </value>
		public bool StorefrontPasswordGate { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this instance is wordpress.
		/// </summary>
		/// <value>
		/// <c>true</c> if this instance is wordpress; otherwise, <c>false</c>.
		/// </value>
		public bool IsWordpress { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether [is hubspot].
		/// </summary>
		/// <value>
		///   <c>true</c> if [is hubspot]; otherwise, <c>false</c>.
		/// </value>
		public bool IsHubspot { get; set; }

		/// <summary>
		/// Gets or sets the list of CMS platforms detected (e.g. "WordPress", "Hubspot", etc).
		/// </summary>
		/// <value>
		/// The list of CMS platforms detected.
		/// </value>
		public List<string> CmsPlatforms { get; set; } = new List<string>();

		/// <summary>
		/// Gets or sets a value indicating whether [try fixing HTML].
		/// </summary>
		/// <value>
		///   <c>true</c> if [try fixing HTML]; otherwise, <c>false</c>.
		/// </value>
		public bool TryFixingHtml { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the root domain is a registered root domain.
		/// </summary>
		/// <value>
		///   <c>true</c> if is registered root domain; otherwise, <c>false</c>.
		/// </value>
		public bool IsRegisteredRootDomain { get; set; }

		/// <summary>
		/// Gets or sets the response HTML links count, if it can be found.
		/// </summary>
		/// <value>
		/// The response HTML links count.
		/// </value>
		public int ResponseHtmlLinks { get; set; }

		/// <summary>
		/// Gets or sets the rendered HTML links count, if it can be found.
		/// </summary>
		/// <value>
		/// The rendered HTML links count.
		/// </value>
		public int RenderedHtmlLinks { get; set; }

		/// <summary>
		/// Gets or sets the links diff (3 decimal places)
		/// </summary>
		/// <value>
		/// The rendered links diff
		/// </value>
		public decimal RendereLinksDiff { get; set; }

		/// <summary>
		/// Gets or sets the google analytics code (e.g. "UA-12345-6").
		/// </summary>
		/// <value>
		/// The google analytics code.
		/// </value>
		public string GoogleAnalyticsCode { get; set; }

		/// <summary>
		/// Gets or sets all the google analytics codes found on the page (e.g. "UA-12345-6").
		/// </summary>
		/// <value>
		/// The google analytics code.
		/// </value>
		public List<string> GoogleAnalyticsCodes { get; set; }

		/// <summary>
		/// Gets or sets the applications.
		/// </summary>
		/// <value>
		/// The applications.
		/// </value>
		public UrlApplications Applications { get; set; }

		/// <summary>
		/// Gets or sets the additional analysers, which can be used to flag certain issues per audit.
		/// </summary>
		/// <value>
		/// The additional analysers.
		/// </value>
		public PreAuditAnalysis PreAuditAnalysis { get; set; }

		/// <summary>
		/// Gets or sets the Chrome screen captures.
		/// </summary>
		/// <value>
		/// The chrome screen captures.
		/// </value>
		public ChromeScreenCaptures ChromeScreenCaptures { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether chrome failed to crawl the startUrl.
		/// </summary>
		/// <value>
		///   <c>true</c> if [chrome failed]; otherwise, <c>false</c>.
		/// </value>
		public bool ChromeFailed { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether Chrome timed out (as some startUrls cause hanging).
		/// </summary>
		/// <value>
		/// <c>true</c> if [chrome timed out]; otherwise, <c>false</c>.
		/// </value>
		public bool ChromeTimedOut { get; set; }

		/// <summary>
		/// Gets or sets the chrome error message.
		/// </summary>
		/// <value>
		/// The chrome error message.
		/// </value>
		public string ChromeErrorMessage { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether [canonical found].
		/// </summary>
		/// <value>
		///   <c>true</c> if [canonical found]; otherwise, <c>false</c>.
		/// </value>
		public bool CanonicalFound { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether [canonical to different URL].
		/// </summary>
		/// <value>
		///   <c>true</c> if [canonical to different URL]; otherwise, <c>false</c>.
		/// </value>
		public bool CanonicalToDifferentUrl { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether [canonical to different URL redirects to start URL].
		/// </summary>
		/// <value>
		///   <c>true</c> if [canonical to different URL redirects to start URL]; otherwise, <c>false</c>.
		/// </value>
		public bool CanonicalToDifferentUrlRedirectsToStartUrl { get; set; }

		/// <summary>
		/// Gets or sets the canonical URL.
		/// </summary>
		/// <value>
		/// The canonical URL.
		/// </value>
		public string CanonicalUrl { get; set; }

		/// <summary>
		/// Gets or sets the HTTP authentication required (basic or digest).
		/// </summary>
		/// <value>
		/// The type of the HTTP authentication.
		/// </value>
		public HttpAuthType HttpAuthType { get; set; }

		/// <summary>
		/// Gets or sets the estimated URLs indexed in google.
		/// </summary>
		/// <value>
		/// The estimated URLs indexed in google.
		/// </value>
		public int EstimatedUrlsIndexedInGoogle { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="PreAuditResults"/> class.
		/// </summary>
		public PreAuditResults()
		{
			// Collections and nested objects start non-null so callers can add to them or read
			// them without null checks, even on an empty result.
			Sitemaps = new List<string>();
			Applications = new UrlApplications();
			PreAuditAnalysis = new PreAuditAnalysis();
			GoogleAnalyticsCodes = new List<string>();
			// These two strings start empty rather than null, unlike the other string properties.
			JavaScriptRenderingFramework = string.Empty;
			RobotsDirectivesWarning = string.Empty;
		}

		/// <summary>
		/// Serializes this instance.
		/// </summary>
		/// <returns></returns>
		internal string Serialize()
		{
			// Output casing follows JsonHelper's default options, not the PascalCase options used
			// when reading some older data.
			return JsonHelper.Serialize(this);
		}

		/// <summary>
		/// Creates a new PreAuditResults object from a WebsiteAuditCrawl.
		/// </summary>
		/// <param name="websiteAuditCrawl">The website audit crawl.</param>
		/// <returns></returns>
		/// <exception cref="System.ArgumentNullException">websiteAuditCrawl</exception>
		[SuppressMessage("Major Bug", "S2139:Exceptions should be either logged or rethrown but not both", Justification = "<Pending>")]
		public static PreAuditResults Create(WebsiteAuditCrawl websiteAuditCrawl)
		{
			// A null crawl is a caller error; missing saved results below are not, and yield an
			// empty default instance.
			if (websiteAuditCrawl == null)
			{
				throw new ArgumentNullException(nameof(websiteAuditCrawl));
			}

			// Nothing saved yet: return defaults instead of attempting to parse an empty string.
			if (websiteAuditCrawl.SerializedPreAuditResults.IsNullOrEmpty())
			{
				return new PreAuditResults();
			}

			// Whether PascalCase may appear depends on the crawl's recorded major and minor
			// version; only then is the casing sniffed in the overload below.
			var possiblePascalCase = JsonHelper.SerializationIsPossiblyPascalCased(websiteAuditCrawl.VersionMajor, websiteAuditCrawl.VersionMinor);

			// Both ids are passed only so a deserialization failure can be logged against this
			// crawl.
			return Create(websiteAuditCrawl.SerializedPreAuditResults, possiblePascalCase, websiteAuditCrawl.WebsiteAuditId, websiteAuditCrawl.Id);
		}

		/// <summary>
		/// Creates a new PreAuditResults object from a WebsiteAudit.
		/// </summary>
		/// <param name="websiteAudit">The website audit.</param>
		/// <returns></returns>
		/// <exception cref="System.ArgumentNullException">websiteAudit</exception>
		public static PreAuditResults Create(WebsiteAudit websiteAudit)
		{
			if (websiteAudit == null)
			{
				throw new ArgumentNullException(nameof(websiteAudit));
			}

			if (websiteAudit.SerializedPreAuditResults.IsNullOrEmpty())
			{
				return new PreAuditResults();
			}

			// This method is only ever used when we run against a pre-v5 Dalrotix server.
			// They have not released PascalCase serialized JSON, so we can hard code this parameter to "true".
			const bool possiblePascalCase = true;

			// No crawl id exists here, so a failure is logged with only the audit id.
			return Create(websiteAudit.SerializedPreAuditResults, possiblePascalCase, websiteAudit.Id);
		}

		/// <summary>
		/// Creates the specified serialized pre audit results.
		/// </summary>
		/// <param name="serializedPreAuditResults">The serialized pre audit results.</param>
		/// <param name="possiblePascalCase">If true then we should attempt to detect and adapt to PascalCase deserialization.</param>
		/// <returns></returns>
		[SuppressMessage("Major Bug", "S2139:Exceptions should be either logged or rethrown but not both", Justification = "<Pending>")]
		public static PreAuditResults Create(string serializedPreAuditResults, bool possiblePascalCase, long? websiteAuditId = null, long? websiteAuditCrawlId = null)
		{
			// Every failure is logged and swallowed; callers always get a usable object, never an
			// exception or null.
			try
			{
				// Replace "Applications":[] with "Applications":null so that it doesn't fail deserialization as we expect this property
				// to be a UrlApplications object
				if (serializedPreAuditResults.IndexOf("\"Applications\":[]", StringComparison.OrdinalIgnoreCase) > -1)
				{
					// The match above ignores case but Replace is ordinal and case-sensitive, so a
					// differently cased key is detected yet left as an empty array.
					serializedPreAuditResults = serializedPreAuditResults.Replace("\"Applications\":[]", "\"Applications\":null");
				}

				// Null means JsonHelper's default options are used.
				JsonSerializerOptions serializerOptions = null;

				// Casing detection parses the document, so it runs only when the version says
				// PascalCase is possible; the short-circuit skips that cost otherwise.
				if (possiblePascalCase && JsonHelper.GetJsonDocumentPropertyCasing(serializedPreAuditResults.AsMemory()) == JsonPropertyCasing.PascalCase)
				{
					serializerOptions = DefaultJsonSerializerOptions.PascalJsonSerializerOptions;
				}

				// Deserialization can return null, for example when the JSON text is the literal
				// null; that case falls through to the default instance at the end.
				var preAuditResults = JsonHelper.Deserialize<PreAuditResults>(serializedPreAuditResults.AsMemory(), serializerOptions);

				if (preAuditResults != null)
				{
					// Explicit nulls in the JSON, including the rewritten "Applications":null,
					// overwrite the constructor's instances, so they are restored here.
					if (preAuditResults.Applications == null)
					{
						preAuditResults.Applications = new UrlApplications();
					}

					if (preAuditResults.PreAuditAnalysis == null)
					{
						preAuditResults.PreAuditAnalysis = new PreAuditAnalysis();
					}

					return preAuditResults;
				}
			}
			catch (Exception ex)
			{
				// The message says configuration, but the data being parsed is the pre-audit
				// results.
				LoggerInstance.LokiLogger.ForContext<PreAuditResults>().Error(ex, "An error occurred whilst deserializing the WebsiteAudit configuration for {WebsiteAuditId} {WebsiteAuditCrawlId}", websiteAuditId, websiteAuditCrawlId);
			}

			// Reached on an exception or a null deserialization result: both become an empty
			// default instance.
			return new PreAuditResults();
		}
	}
}
