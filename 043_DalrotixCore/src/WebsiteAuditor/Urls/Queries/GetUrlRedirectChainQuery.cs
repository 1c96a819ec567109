/*
 * Rebuilds the redirect chain around one URL by repeatedly looking up UrlResource rows by hash. It
 * first walks backwards from the starting row and inserts each earlier hop at the front. Next it
 * adds the starting row, then walks forwards and appends each later hop. Finally it numbers the
 * hops in order.
 */
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Uris;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.WebsiteAuditor.Urls.Queries;

public sealed class GetUrlRedirectChainQuery : IDatabaseQuery<List<GetUrlRedirectChainQuery.UrlRedirect>>
{
	public sealed record UrlRedirect
	{
		public string Url { get; set; }

		/// <summary>
		/// The hash fields are written to JSON as strings by LongToStringConverter rather than as
		/// numbers.
		/// </summary>
		[JsonConverter(typeof(LongToStringConverter))]
		public long UrlHash { get; set; }

		public int RedirectPosition { get; set; }
		public int HttpStatus { get; set; }

		[JsonConverter(typeof(LongToStringConverter))]
		public long RedirectUrlHash { get; set; }

		[JsonConverter(typeof(LongToStringConverter))]
		public long ParentUrlHash { get; set; }

		[JsonConverter(typeof(LongToStringConverter))]
		public long RedirectFromUrlHash { get; set; }
		public UriSource UrlSource { get; set; }

		public string Source { get; set; }
	}

	private readonly long _urlHash;

	public GetUrlRedirectChainQuery(long urlHash)
	{
		_urlHash = urlHash;
	}

	public List<UrlRedirect> Execute(IDbConnection connection, IDbTransaction transaction)
	{
		var chain = new List<UrlRedirect>();
		// An unknown start hash yields an empty chain.
		var hash = GetUrlRedirect(connection, transaction, _urlHash);
		if (hash == null)
		{
			return chain;
		}

		// Add prior redirects
		var findPrior = hash.RedirectFromUrlHash;
		var foundLoop = false;
		// The backward walk is capped at 20 lookups. It stops at a missing row or at a row with
		// status 200. For example, if B came from A and A returned 200, A is inserted and the walk
		// ends.
		for (var i = 0; i < 20; i++)
		{
			var redirect = GetUrlRedirect(connection, transaction, findPrior);
			if (redirect == null)
			{
				break;
			}
			redirect.Source = redirect.UrlSource.ToString().SplitCamelCase();
			chain.Insert(0, redirect);

			if (redirect.HttpStatus == 200)
			{
				break;
			}

			findPrior = redirect.RedirectFromUrlHash;

			// Prior by parent
			if (findPrior == 0)
			{
				findPrior = redirect.ParentUrlHash;
			}

			if (foundLoop || findPrior == 0)
			{
				break;
			}

			// Once the next target is the start hash, that row is still fetched and inserted once
			// more before the walk breaks, so the starting URL can appear twice.
			foundLoop = _urlHash == findPrior;
		}

		// Add main url
		hash.Source = hash.UrlSource.ToString().SplitCamelCase();
		chain.Add(hash);

		// Add further redirects
		var findNext = hash.RedirectUrlHash;
		foundLoop = false;
		// The forward walk follows RedirectUrlHash under the same 20-step cap and stops when the
		// target is 0 or missing. For A→B→C with C's target 0, the chain is A, B, C.
		for (var i = 0; i < 20; i++)
		{
			var redirect = GetUrlRedirect(connection, transaction, findNext);
			if (redirect == null)
			{
				break;
			}

			redirect.Source = redirect.UrlSource.ToString().SplitCamelCase();

			chain.Add(redirect);

			findNext = redirect.RedirectUrlHash;

			if (foundLoop || findNext == 0)
			{
				break;
			}

			foundLoop = _urlHash == redirect.RedirectUrlHash;
		}

		// Assign positions
		for (var i = 0; i < chain.Count; i++)
		{
			chain[i].RedirectPosition = i;
		}

		return chain;
	}

	/// <summary>
	/// Returns null when no row has the hash, which is what ends both walks.
	/// </summary>
	private static UrlRedirect GetUrlRedirect(IDbConnection connection, IDbTransaction transaction, long urlHash)
	{
		return connection.Query<UrlRedirect>(
			"SELECT Url, UrlHash, UrlSource, HttpStatus, ParentUrlHash, RedirectUrlHash, RedirectFromUrlHash FROM UrlResource WHERE UrlHash = @UrlHash LIMIT 1",
			new { UrlHash = urlHash },
			transaction)
			.FirstOrDefault();
	}
}
