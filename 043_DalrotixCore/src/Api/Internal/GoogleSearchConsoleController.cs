/*
 * Serves HTTP GET endpoints that read Search Console data from a Google account for a URL passed
 * in the "url" query string. Both fetch actions resolve the account id, require an authenticated
 * account and parse the URL, in that order. They then build a GoogleSearchConsoleClient from the
 * current settings and machine id. Countries come straight from CountryList with no account
 * involved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Api.Extensions;
using Dalrotix.Core.GeoLocation;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.Google.GoogleSearchConsole;
using Dalrotix.WebsiteAuditor.Contracts.GeoLocation;

namespace Dalrotix.Core.Api.Internal;

/// <summary>
/// Facilitates interactions with a Google Account Search Console.
/// </summary>
public sealed class GoogleSearchConsoleController : BaseGoogleController
{
	/// <summary>
	/// Fetches sites held in a Google account Search Console.
	/// </summary>
	[HttpGet]
	public List<GoogleSearchConsoleSite> FetchSites()
	{
		var googleAccountId = GetGoogleAccountId();

		// Zero means no account id was found, and this branch returns null rather than a list.
		if (googleAccountId == 0)
		{
			LogMissingGoogleAccountId(nameof(FetchSites));
			return null;
		}

		if (!TryGetAuthenticatedAccount(googleAccountId, out var googleAccount, nameof(FetchSites)))
		{
			return [];
		}

		var urlQuery = Request.GetQueryString("url");
		// Empty or unparsable input leaves givenUrl null, which the check below turns into a
		// logged warning and an empty list.
		var givenUrl = !string.IsNullOrEmpty(urlQuery) ? UriHelper.TryCreate(urlQuery) : null;
		if (givenUrl == null)
		{
			Logger.Warning("No usable url was supplied by the caller: {Url}", urlQuery);
			return [];
		}

		var domainUrl = UriHelper.ToDomainUri(givenUrl);

		// Create client
		var settings = GetCurrentSettings();
		var client = new GoogleSearchConsoleClient(givenUrl, settings, googleAccount, settings.MachineId, Logger);


		var tldLookup = new TldLookup(Logger);
		var tldString = tldLookup.Lookup(givenUrl);

		var lowerHost = givenUrl.Host.ToLower();
		var pos = lowerHost.LastIndexOf(tldString, StringComparison.OrdinalIgnoreCase);
		var hostWithoutTld = lowerHost[..pos];
		var urlRoot = hostWithoutTld.Split('.', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() + tldString; // used for matching Google return

		return client.FetchSites(domainUrl, urlRoot);

	}

	/// <summary>
	/// Fetches sitemaps for a given site held in a Google account Search Console.
	/// </summary>
	[HttpGet]
	public List<GoogleSearchConsoleSitemap> FetchSitemaps()
	{
		var googleAccountId = GetGoogleAccountId();

		if (googleAccountId == 0)
		{
			LogMissingGoogleAccountId(nameof(FetchSitemaps));
			return [];
		}

		if (!TryGetAuthenticatedAccount(googleAccountId, out var googleAccount, nameof(FetchSitemaps)))
		{
			return [];
		}

		var urlQuery = Request.GetQueryString("url");
		var givenUrl = !string.IsNullOrEmpty(urlQuery) ? UriHelper.TryCreate(urlQuery) : null;
		// Both null cases end in domainUrl, and this client is built from the domain rather than
		// the given URL.
		var domainUrl = givenUrl != null ? UriHelper.ToDomainUri(givenUrl) : null;
		if (domainUrl == null)
		{
			Logger.Warning("No usable url was supplied by the caller: {Url}", urlQuery);
			return [];
		}
		
		var settings = GetCurrentSettings();
		var client = new GoogleSearchConsoleClient(domainUrl, settings, googleAccount, settings.MachineId, Logger);
		return client.FetchSitemaps(domainUrl);
	}

	/// <summary>
	/// Fetches countries.
	/// </summary>
	[HttpGet]
	public List<Country> FetchCountries()
	{
		return CountryList.ThreeLetterCodesAsList();
	}
}
