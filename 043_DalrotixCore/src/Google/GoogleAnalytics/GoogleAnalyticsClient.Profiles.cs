using System;
using System.Collections.Generic;
using Dalrotix.Common.Uris;

namespace Dalrotix.Core.Google.GoogleAnalytics
{
	public partial class GoogleAnalyticsClient : IGoogleAnalyticsClient
	{
		/// <summary>
		/// Gets all the Google Analytics profiles this user has permission on through the API
		/// </summary>
		/// <param name="domain">If set, a google analytics profiles is returned even if this domain is not
		///  listed under the Website URL field in Google Analytics.</param>
		///  <param name="gaCode">Google analytics code. If set, a google analytics profiles is returned even if this domain is not
		///  listed under the Website URL field in Google Analytics.</param>
		public List<GoogleAnalyticsProfile> FetchProfiles(Uri domain = null, string gaCode = null)
		{
			// One list collects the results of every search, so profiles found by the alternate
			// host form are appended to those from the first search.
			var profiles = new List<GoogleAnalyticsProfile>();
			FetchMatchingProfiles(profiles, domain, gaCode);

			if (domain != null)
			{
				if (domain.Host.StartsWith("www.", StringComparison.Ordinal))
				{
					// if they've put in www. then try again without it
					domain = UriHelper.TryCreate("http://" + domain.Host.Replace("www.", ""));
					// The tracking code is passed as null so it is matched only in the first
					// search; this repeat matches by host alone, rebuilt with http and no path.
					FetchMatchingProfiles(profiles, domain, null);
				}
				else
				{
					// if they've put nothing then try again with it
					domain = UriHelper.TryCreate("http://www." + domain.Host);
					FetchMatchingProfiles(profiles, domain, null);
				}
			}

			return profiles;
		}
	}
}
