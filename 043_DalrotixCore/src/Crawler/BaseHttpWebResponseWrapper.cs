/*
 * Holds the details of one HTTP response for the crawler and works out values from its headers:
 * how long the response may be cached, the cookies in a raw cookie header, a redirect location
 * re-read through the response character set, and the security headers the server sent. Header
 * lookups go through GetResponseHeader, so Headers must be set before CheckForSecurityHeaders
 * runs. One max-age regex serves both cache lifetime methods and the Strict-Transport-Security
 * parsing. Cookie parsing is static and uses a Cookie property handle looked up once in the static
 * constructor.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Http;

namespace Dalrotix.Core.Crawler
{
	public abstract class BaseHttpWebResponseWrapper : IHttpWebResponseWrapper
	{
		/// <summary>
		/// Handle to Cookie's DomainImplicit property, set by the static constructor; it stays null
		/// if the lookup finds nothing, and GetCookies then skips setting the flag.
		/// </summary>
		public static PropertyInfo DomainImplicitPropertyInfo;
		private const string MaxAgeRegExPattern = @"max-age=(\d+)";
		/// <summary>
		/// ExplicitCapture leaves the digit group uncaptured, so a match's Value is the whole
		/// "max-age=3600" text and callers strip the prefix themselves. The pattern is
		/// case-sensitive.
		/// </summary>
		private static readonly Regex MaxAgeRegex = new(MaxAgeRegExPattern, RegexOptions.Compiled | RegexOptions.ExplicitCapture);

		public HttpStatusCode StatusCode { get; set; }

		public string ContentType { get; set; }

		public string Connection { get; set; }

		public string Location { get; set; }

		public long ContentLength { get; set; }

		public NameValueCollection Headers { get; set; }

		public string CharacterSet { get; set; }

		public string MediaType { get; set; }

		public string ContentEncoding { get; set; }

		public string ContentLanguage { get; set; }

		public CookieCollection Cookies { get; set; }

		public bool IsFromCache { get; set; }

		public bool IsMutuallyAuthenticated { get; set; }

		public DateTime LastModified { get; set; }

		public string Method { get; set; }

		public Version ProtocolVersion { get; set; }

		public Uri ResponseUri { get; set; }

		public string Server { get; set; }

		public string StatusDescription { get; set; }

		public bool GZip { get; set; }

		public bool Deflate { get; set; }

		public bool KeepAlive { get; set; }

		public bool AcceptEncoding { get; set; }

		public string CacheControl { get; set; }

		public string ETag { get; set; }

		public string Expires { get; set; }

		public string Vary { get; set; }

		public string StrictTransportSecurity { get; set; }

		public bool HasStrictTransportSecurity { get; set; }

		public int? StrictTransportSecurityExpires { get; set; }

		public bool StrictTransportSecurityIncludeSubdomains { get; set; }

		public bool StrictTransportSecurityPreload { get; set; }

		public string ContentSecurityPolicy { get; set; }

		public string XFrameOptions { get; set; }

		public string XContentTypeOptions { get; set; }

		public string XXSSProtection { get; set; }

		public string ReferrerPolicy { get; set; }
		public string DocumentCompatibilityMode { get; set; }

		static BaseHttpWebResponseWrapper()
		{
			// GetProperty with default binding flags finds only public properties.
			DomainImplicitPropertyInfo = typeof(Cookie).GetProperty("DomainImplicit");
		}

		/// <summary>
		/// Headers.Get returns null for an absent name, which the security header parsing relies
		/// on; Headers itself must not be null.
		/// </summary>
		public string GetResponseHeader(string header)
		{
            return Headers.Get(header);
		}
		/// <summary>
		/// True selects the parser that also falls back to Expires when Cache-Control has no
		/// max-age; false keeps the older rules.
		/// </summary>
		public int GetExpiresInSeconds(bool rfc7234)
		{
            if (!rfc7234)
            {
                return GetExpiresInSeconds();
            }

            return GetExpiresInSeconds(utcNow: DateTime.UtcNow);
		}

		/// <summary>
		/// A present Cache-Control header decides alone here: no-cache, no-store or a missing
		/// max-age all give 0, and Expires is not consulted.
		/// </summary>
		public int GetExpiresInSeconds()
		{
			string cacheControl = CacheControl;
			string expires = Expires;

			// Cache-Control header takes precedence over "expires"
			if (cacheControl.IsNotNullOrEmpty())
			{
				if (cacheControl?.IndexOf("no-cache", StringComparison.OrdinalIgnoreCase) == -1
					&& cacheControl.Contains("no-store", StringComparison.OrdinalIgnoreCase) == false)
				{
					// Get the value of max-age.
					MatchCollection matches = (MaxAgeRegex.Matches(cacheControl));

					if (matches.Count > 0 && matches[0].Value.IsNotNullOrEmpty())
					{
                        // For "public, max-age=3600" the match is "max-age=3600", leaving "3600"
                        // and returning 3600; a value too large for int fails TryParse and leaves
                        // maxAge at 0.
                        _ = int.TryParse(matches[0].Value.Replace("max-age=", string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out int maxAge);

						return maxAge;
					}
				}
			}
			// there is no cache control, check for expires
			else if (expires.IsNotNullOrEmpty())
			{
				DateTime? parsedExpires = null;

				// Only a timestamp in exactly this layout with a trailing Z is accepted; the usual
				// HTTP-date form fails to parse and the method returns 0.
				if (expires.IsNotNullOrEmpty() && DateTime.TryParseExact(expires, "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.CurrentCulture, DateTimeStyles.AdjustToUniversal, out DateTime expiresDate))
				{
					parsedExpires = expiresDate;
				}

				if (parsedExpires.HasValue)
				{
					TimeSpan diff = (DateTime.Now - parsedExpires.Value);
					return (int)diff.TotalSeconds;
				}
			}

			return 0;
		}
		
		/// <summary>
		///		Attempt to parse the expires (or cache-control: max-age) header and work out when the response should expire.
		/// </summary>
		public int GetExpiresInSeconds(DateTime utcNow)
		{
			// The current time comes in as a parameter, so the result depends only on it and the
			// two header values.
			string cacheControl = CacheControl;
			string expires = Expires;

			// Cache-Control header takes precedence over "expires"
			if (cacheControl.IsNotNullOrEmpty())
			{
				// Either directive anywhere in the header returns 0 before max-age is looked at.
				if (cacheControl.Contains("no-cache", StringComparison.OrdinalIgnoreCase)
					|| cacheControl.Contains("no-store", StringComparison.OrdinalIgnoreCase))
				{
					return 0;
				}
				
				// Get the value of max-age.
				MatchCollection matches = (MaxAgeRegex.Matches(cacheControl));

				// Because the regex is case-sensitive, "Max-Age=60" does not match and control
				// falls through to Expires.
				if (matches.Count > 0 && matches[0].Value.IsNotNullOrEmpty())
				{
                    _ = int.TryParse(matches[0].Value.Replace("max-age=", string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out int maxAge);
					return maxAge;
				}
			}
			
			// there is no usable max-age, check for expires
			if (expires.IsNotNullOrEmpty() && DateTime.TryParse(expires, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var expiresDate))
			{
				// Expires is parsed in invariant culture and treated as UTC. A date 90 seconds
				// after utcNow gives 90; a past date goes negative and is clamped to 0, and very
				// distant dates are capped at int.MaxValue.
				return (int)Math.Clamp((expiresDate - utcNow).TotalSeconds, 0, int.MaxValue);
			}

			return 0;
		}

		/// <summary>
		///     Gets the cookie collection.  This handles some malformed cookies that .Net chokes on
		/// </summary>
		public static CookieCollection GetCookies(string cookieHeader)
		{
			CookieCollection cookies = new CookieCollection();

			if (cookieHeader.IsNullOrWhiteSpace())
			{
                return cookies;
			}

			// Splitting on both CR and LF, with empty entries removed, treats each header line as
			// its own cookie string whatever line ending was used.
			string[] parts = cookieHeader.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            foreach (string individualCookieString in parts.Where(l => !l.IsNullOrWhiteSpace()).ToArray())
			{
				try
				{
					// If the parser cannot be built for a line, the outer catch skips that line
					// and the remaining lines are still read.
					CookieParser parser = new CookieParser(individualCookieString);

					// Get is called until it returns null, so one line may yield several cookies;
					// a cookie that throws is dropped and the loop asks for the next one.
					while (true)
					{
						try
						{
							Cookie cookie = parser.Get();

							if (cookie == null)
							{
								break;
							}

							// Cookies without a name are not added.
							if (cookie.Name.IsNotNullOrEmpty())
							{
								if (cookie.Domain.IsNullOrEmpty())
								{
									// .NET6 doesn't like to set the domain to empty, so here's some reflection to work around
									// this.
                                    DomainImplicitPropertyInfo?.SetValue(cookie, true, null);
								}

								cookies.Add(cookie);
							}
						}
						catch
						{
							// ignored
						}
					}
				}
				catch
				{
					// ignored
				}
			}

			return cookies;
		}

		public string GetLocation(Uri location) 
		{
			if (location == null)
			{
				return null;
			}
			
			// An unset or UTF-8 charset returns the URI text unchanged; any other charset goes
			// through the static overload.
			if (CharacterSet.IsNullOrEmpty() || CharacterSet.Equals("utf-8", StringComparison.OrdinalIgnoreCase))
			{
				return location.OriginalString;
			}

            return GetLocation(location.OriginalString, CharacterSet);
		}

		public static string GetLocation(string location, string characterSet)
		{
			if (string.IsNullOrEmpty(location))
			{
				return null;
			}

			if (string.IsNullOrEmpty(characterSet) || characterSet.Equals("utf-8", StringComparison.OrdinalIgnoreCase))
			{
				return location;
			}

			//convert from one encoding to another
			var strBytes = Dalrotix.Core.Html.HtmlEncoding.Resolve(characterSet).GetBytes(location);
			// The text is encoded with the declared charset and those bytes are decoded as UTF-8,
			// which can recover characters whose UTF-8 bytes were earlier read in that charset.
			return Encoding.UTF8.GetString(strBytes);
		}

		public void CheckForSecurityHeaders()
		{
			// The standard header wins; the X- prefixed one is used only when the standard one is
			// absent.
			var content = GetResponseHeader("Content-Security-Policy");
			content ??= GetResponseHeader("X-Content-Security-Policy");
			ContentSecurityPolicy = content;

			XFrameOptions = GetResponseHeader("X-Frame-Options");
			XXSSProtection = GetResponseHeader("X-XSS-Protection");
            XContentTypeOptions = GetResponseHeader("X-Content-Type-Options");

            ReferrerPolicy = GetResponseHeader("Referrer-Policy");
            DocumentCompatibilityMode = GetResponseHeader("X-UA-Compatible");

            // Support for Strict Transport Security(STS).

            StrictTransportSecurity = GetResponseHeader("Strict-Transport-Security");
            // Without the header the method returns here, and the HSTS flags keep whatever values
            // they already had, since this method only ever sets them to true.
            if (string.IsNullOrEmpty(StrictTransportSecurity))
            {
                return;
            }

            HasStrictTransportSecurity = true;

            // For "max-age=31536000; includeSubDomains; preload" the three directives set both
            // flags and StrictTransportSecurityExpires to 31536000.
            string[] directives = StrictTransportSecurity.Split([';'], StringSplitOptions.RemoveEmptyEntries);
            foreach (string directive in directives)
            {
                // Directives are trimmed and then matched exactly; max-age is found with a
                // substring search.
                string directiveLowered = directive.Trim().ToLower();

                if (directiveLowered.IsNullOrWhiteSpace())
                {
                    continue;
                }

                // Continue inside the switch moves to the next directive, so matched keywords skip
                // the max-age check.
                switch (directiveLowered)
                {
                    case "preload":
                        StrictTransportSecurityPreload = true;
                        continue;

                    case "includesubdomains":
                        StrictTransportSecurityIncludeSubdomains = true;
                        continue;
                }

                // check for MAX AGE
                if (directiveLowered.Contains("max-age", StringComparison.OrdinalIgnoreCase))
                {
                    // Get the value of max-age.
                    MatchCollection matches = MaxAgeRegex.Matches(directiveLowered);

                    // Lowering the directive first lets the case-sensitive regex match "Max-Age"
                    // here; a value that fails to parse still sets the expiry to 0.
                    if (matches.Count > 0 && matches[0].Value.IsNotNullOrEmpty())
                    {
                        _ = int.TryParse(matches[0].Value.Replace("max-age=", string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out int maxAge);
                        StrictTransportSecurityExpires = maxAge;
                    }
                }
            }
		}
	}
}
