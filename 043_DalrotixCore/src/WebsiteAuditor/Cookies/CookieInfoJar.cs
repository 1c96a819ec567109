/*
 * Tracks the distinct cookies seen across crawled pages, keyed by a hash of the cookie name, and
 * links each page to the cookies it set. The constructor works out the site's root domain once.
 * Fill seeds the dictionary from stored cookies, Collect adds unseen ones and returns
 * page-to-cookie links, and Save writes every held cookie back. Fill must run before Collect,
 * which reads the dictionary without a null check.
 */
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Hashing;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.WebsiteAuditor.Cookies.Command;
using Dalrotix.Core.WebsiteAuditor.Cookies.Query;
using Dalrotix.Core.WebsiteAuditor.Crawl.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Dalrotix.Core.WebsiteAuditor.Cookies;

public sealed class CookieInfoJar
{
	/// <summary>
	/// Root domain plus TLD, used to flag third-party cookies; it stays empty when no TLD is
	/// configured, which turns that flag off.
	/// </summary>
	private readonly string _rootDomain;
	private Dictionary<long, CookieInfo> _cookies;

	public CookieInfoJar(IWebsiteAuditorConfiguration configuration)
	{
		var tld = configuration.Tld;
		if (!tld.IsNotNullOrEmpty())
		{
			_rootDomain = string.Empty;
			return;
		}

		var host = UriHelper.TryCreate(configuration.Url).Host;
		// Strips the configured TLD and keeps the last remaining label: host "shop.example.co.uk"
		// with TLD ".co.uk" gives "shop.example", then "example", so the root is "example.co.uk".
		host = host.EndsWith(tld, StringComparison.Ordinal) ? host.Substring(0, host.Length - tld.Length) : host.Replace(tld, string.Empty);
		var bits = host.Split('.', StringSplitOptions.RemoveEmptyEntries);
		var rootDomain = bits.LastOrDefault();
		_rootDomain = rootDomain + tld;
	}

	public void Fill(IProcessDatabaseSession processDatabaseSession)
	{
		_cookies = new Dictionary<long, CookieInfo>();

		var savedCookieInfos = processDatabaseSession.Query(new FetchCookiesQuery(false));
		foreach (var cookieInfo in savedCookieInfos)
		{
			// When name hashes repeat, the first stored record is kept.
			if (!_cookies.ContainsKey(cookieInfo.NameHash))
			{
				_cookies.Add(cookieInfo.NameHash, cookieInfo);
			}
		}
	}

	public List<UrlCookieInfo> Collect(CrawledPage crawledPage)
	{
		var urlCookieInfo = new List<UrlCookieInfo>();
		if (crawledPage.HttpWebResponse?.Cookies == null || crawledPage.HttpWebResponse.Cookies.Count == 0)
		{
			return urlCookieInfo;
		}

		foreach (Cookie pageCookie in crawledPage.HttpWebResponse.Cookies)
		{
			// '=' is removed before hashing, so names that differ only by it share one entry.
			var nameHash = StringHasher.Hash(pageCookie.Name.Replace("=", string.Empty));

			if (!_cookies.ContainsKey(nameHash))
			{
				// A past or unset expiry gives a negative span and keeps "End of Session". Each
				// unit rounds half away from zero, and values of 1 or less read as "1 ...". For
				// example, 800 days gives 2.19, so "2 Years"; 400 days gives "1 Year"; exactly 1
				// day falls through to hours as "24 Hours"; 20 seconds gives "1 Minute".
				var timeSpan = pageCookie.Expires - DateTime.UtcNow;

				var timespanText = "End of Session";
				if (timeSpan.TotalDays > 1)
				{
					if (timeSpan.TotalDays > 365)
					{
						var numberOfYears = Math.Round(timeSpan.TotalDays / 365, 0, MidpointRounding.AwayFromZero);

						if (numberOfYears > 1)
						{
							timespanText = $"{numberOfYears} Years";
						}
						else
						{
							timespanText = "1 Year";
						}
					}
					else
					{
						var days = Math.Round(timeSpan.TotalDays, 0, MidpointRounding.AwayFromZero);

						if (days > 1)
						{
							timespanText = $"{days} Days";
						}
						else
						{
							timespanText = "1 Day";
						}
					}
				}
				else if (timeSpan.TotalHours > 1)
				{
					var hours = Math.Round(timeSpan.TotalHours, 0, MidpointRounding.AwayFromZero);

					if (hours > 1)
					{
						timespanText = $"{hours} Hours";
					}
					else
					{
						timespanText = "1 Hour";
					}
				}
				else if (timeSpan.TotalMinutes > 0)
				{
					var minutes = Math.Round(timeSpan.TotalMinutes, 0, MidpointRounding.AwayFromZero);

					if (minutes > 1)
					{
						timespanText = $"{minutes} Minutes";
					}
					else
					{
						timespanText = "1 Minute";
					}
				}

				// Add it to the dictionary
				_cookies.TryAdd(nameHash, new CookieInfo
				{
					NameHash = nameHash,
					Name = pageCookie.Name,
					Domain = pageCookie.Domain,
					ExpiryTimespan = timespanText,
					ThirdParty = _rootDomain.IsNotNullOrEmpty()
								 && !pageCookie.Domain.Contains(_rootDomain, StringComparison.CurrentCultureIgnoreCase),
				});
			}

			// A link is returned for every cookie on the page, including ones already known.
			urlCookieInfo.Add(new UrlCookieInfo
			{
				NameHash = nameHash,
				UrlHash = crawledPage.UriHash
			});
		}

		return urlCookieInfo;
	}

	public void Save(IProcessDatabaseSession processDatabaseSession)
	{
		// Nothing is saved if Fill never ran or Clear has run.
		if (processDatabaseSession is null || _cookies?.Values is null)
		{
			return;
		}

		processDatabaseSession.ExecuteCommand(new SaveCookieInfoCommand(_cookies.Values));
	}

	public void Clear()
	{
		try
		{
			_cookies?.Clear();
			_cookies = null;
		}
		catch
		{
			// fail silently
		}
	}
}
