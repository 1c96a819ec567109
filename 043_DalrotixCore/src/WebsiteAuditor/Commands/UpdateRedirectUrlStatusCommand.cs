using System.Text.Json.Serialization;
using Dapper;
using Dalrotix.Common.Data;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Commands;

public class UpdateRedirectUrlStatusCommand : ProcessDatabaseCommand
{
	public UpdateRedirectUrlStatusCommand(long websiteAuditCrawlId, Action<string, int, int, int> message,
		CancellationToken cancellationToken) : base(message, cancellationToken)
	{ }

	public override void Execute(IDatabaseSession databaseSession)
	{
		// Counts and id bounds come from one multi-statement query; a count of zero leaves startId
		// and maxId at zero and ends the command early.
		int numberOfEntities = 0;
		int startId = 0;
		int maxId = 0;
		// get the count and the min and max id of urls
		Query(databaseSession, (readConnection, transaction) =>
		{
			var sql = "SELECT COUNT(0) FROM UrlResource WHERE CrawlStatus = 2 AND RedirectUrlHash IS NOT NULL;";
			sql += "SELECT MIN(Id) FROM UrlResource WHERE CrawlStatus = 2 AND RedirectUrlHash IS NOT NULL;";
			sql += "SELECT MAX(Id) FROM UrlResource WHERE CrawlStatus = 2 AND RedirectUrlHash IS NOT NULL;";

			var reader = readConnection.QueryMultiple(sql, new { Status = CrawlStatus.Success });
			using (reader)
			{
				numberOfEntities = reader.ReadFirstOrDefault<int>(); ;
				if (numberOfEntities == 0)
				{
					return;
				}
				startId = reader.ReadFirstOrDefault<int>();
				maxId = reader.ReadFirstOrDefault<int>();
			}
		});

		if (numberOfEntities == 0)
		{
			return;
		}

		int numberDone = 0;
		SendMessage("Analysing URL redirects", numberDone, numberOfEntities);

		// Rows are fetched by id range, not by offset, so gaps in ids just yield empty batches.
		// With startId 10 and a batch of 5000, the first window is ids 10 to 5009.
		int batchSize = 5000;
		int endId = startId + batchSize;
		while (true)
		{
			int tempMax = endId;
			var urls = Query<RedirectUrl>(databaseSession,
				@"SELECT Id, Url, UrlHash, RedirectUrlHash, RedirectStatus
                                                            FROM UrlResource
                                                            WHERE Id >= @StartId AND Id < @EndId AND CrawlStatus = 2 AND RedirectUrlHash IS NOT NULL",
				new { StartId = startId, EndId = endId });

			startId = endId;
			endId = startId + batchSize;

			// An empty window is not the end while ids up to maxId remain; stopping only once the
			// window has passed maxId skips gaps without losing later rows.
			if (!urls.HasItems())
			{
				if (tempMax >= maxId)
				{
					break;
				}

				continue;
			}

			// Only the first hop and the hop after it are loaded per batch; a chain longer than
			// two steps stops at the last row found in the lookup.
			var hashes = urls.Select(r => r.RedirectUrlHash).Distinct().ToArray();

			var redirectUrls = Query<RedirectChainItem>(databaseSession, @"
                    SELECT UrlHash, Url, RedirectUrlHash, HttpStatus, HttpStatusDescription, RedirectStatus
                    FROM UrlResource
                    WHERE UrlHash IN @Hashes
                ", new { Hashes = hashes }).ToList();

			var redirectTargetsLookup = new Dictionary<long, RedirectChainItem>(redirectUrls.Count);
			foreach (var row in redirectUrls)
			{
				// TryAdd keeps the first row per hash, so duplicate UrlHash rows do not throw.
				redirectTargetsLookup.TryAdd(row.UrlHash, row);
			}

			var nextStepHashes = redirectUrls
				.Where(t => t.RedirectUrlHash != 0)
				.Select(t => t.RedirectUrlHash)
				.Distinct().ToArray();

			// If these hashes are not already in our lookup, fetch them
			if (nextStepHashes.Length > 0)
			{
				var nextStepRows = Query<RedirectChainItem>(databaseSession,
					@"
                        SELECT UrlHash, Url, RedirectUrlHash, HttpStatus, HttpStatusDescription, RedirectStatus
                        FROM UrlResource
                        WHERE UrlHash IN @Hashes
                    ", new { Hashes = nextStepHashes });

				foreach (var row in nextStepRows)
				{
					redirectTargetsLookup.TryAdd(row.UrlHash, row);
				}
			}

			// process in memory (no more DB queries inside the loop)
			var updateItems = new List<RedirectUpdateItem>();
			foreach (var redirectUrl in urls)
			{
				ThrowIfCancellationRequested();

				numberDone++;

				var item = ResolveChainFromLookup(redirectUrl, redirectTargetsLookup);
				updateItems.Add(item);
			}

			// Log progress less frequently to avoid UI flooding if needed
			if (numberDone > 0 && numberDone % 1000 == 0)
			{
				SendMessage($"Analysed redirects for {numberDone} URLs", numberDone, numberOfEntities);
			}

			// we have the results
			// let's update them in the database
			Execute(databaseSession, @"UPDATE UrlResource SET
                                         RedirectStatus = @RedirectStatus,
                                         FinalRedirectUrlHash = @FinalRedirectUrlHash,
                                         FinalRedirectUrl = @FinalRedirectUrl,
                                         FinalRedirectUrlStatusCode = @FinalRedirectUrlStatusCode,
                                         FinalRedirectUrlStatusDescription = @FinalRedirectUrlStatusDescription,
                                         RedirectPingPong = @RedirectPingPong,
                                         RedirectUrlStatusCode = @RedirectUrlStatusCode,
                                         RedirectCaseNormalisation = @RedirectCaseNormalisation,
                                         RedirectTrailingSlashMistmatch = @RedirectTrailingSlashMistmatch,
                                         RedirectUrlStatusDescription = @RedirectUrlStatusDescription
                                         WHERE Id = @Id", updateItems.ToList());

			redirectTargetsLookup.Clear();
			updateItems.Clear();
		}

		SendMessage($"Completed analysing redirects for {numberDone} URLs", numberDone, numberOfEntities);
	}

	/// <summary>
	/// Flags only same-host redirects whose path differs by a single trailing slash, or whose path
	/// and query differ only in letter case. A different host leaves both flags unset.
	/// </summary>
	internal static void SetRedirectUpdateItemReasonForRedirect(RedirectUpdateItem item, Uri uri, Uri redirectUri)
	{
		if (string.Equals(uri.Host, redirectUri.Host, StringComparison.Ordinal) == false)
		{
			return;
		}

		// in this instance, host matches
		string absolutePath = uri.AbsolutePath;
		int absolutePathLength = absolutePath.Length;
		string redirectUriAbsolutePath = redirectUri.AbsolutePath;
		int redirectUriAbsolutePathLength = redirectUriAbsolutePath.Length;

		// if url is subset of redirect url + trailing slash
		if (absolutePathLength == (redirectUriAbsolutePathLength - 1) &&
			redirectUriAbsolutePath.EndsWith('/'))
		{
			if (redirectUriAbsolutePath.StartsWith(absolutePath, StringComparison.Ordinal))
			{
				item.RedirectTrailingSlashMistmatch = true;
			}

			return;
		}

		// if redirect url is subset of url + trailing slash
		if (redirectUriAbsolutePathLength == (absolutePathLength - 1) && absolutePath.EndsWith('/'))
		{
			if (absolutePath.StartsWith(redirectUriAbsolutePath, StringComparison.Ordinal))
			{
				item.RedirectTrailingSlashMistmatch = true;
			}

			return;
		}

		// if paths are the same, but for case (if one is all caps, probably case normalisation, but may need to retrieve original path and compare)
		if (uri.PathAndQuery.Length == redirectUri.PathAndQuery.Length &&
			String.Equals(redirectUri.PathAndQuery.ToUpper(), uri.PathAndQuery.ToUpper(), StringComparison.Ordinal) &&
			String.Equals(redirectUri.PathAndQuery, uri.PathAndQuery, StringComparison.Ordinal) == false)
		{
			item.RedirectCaseNormalisation = true;
		}
	}

	/// <summary>
	/// Builds a redirect item by walking the redirect chain using an in-memory lookup 
	/// instead of recursive database queries.
	/// </summary>
	private static RedirectUpdateItem ResolveChainFromLookup(
		RedirectUrl source,
		Dictionary<long, RedirectChainItem> targetLookup)
	{
		// The walk is bounded by maxHops and by the visited set, so a cycle among cached rows
		// always ends the loop.
		var visitedHashes = new HashSet<long>(20);
		var currentHash = source.RedirectUrlHash;

		var hopCount = 0;
		var maxHops = 20;

		// Variables to track the final state
		RedirectChainItem? firstRedirect = null;
		RedirectChainItem? lastRedirect = null;
		var pingPong = false;

		// When the first lookup fails, lastRedirect stays null, so the final URL fields fall back to the
		// source's own RedirectUrlHash with no URL or status.
		while (hopCount < maxHops && targetLookup.TryGetValue(currentHash, out var nextRedirect))
		{
			lastRedirect = nextRedirect;
			// Capture the very first step for reporting (e.g., the result of the first redirect)
			if (hopCount == 0)
			{
				firstRedirect = lastRedirect;
			}

			// 1. Check for Hash Collision / Loop in history
			if (!visitedHashes.Add(currentHash))
			{
				pingPong = true;
				break;
			}

			// 2. Check if the redirect points directly back to the start (A -> B -> A)
			if (lastRedirect.RedirectUrlHash == source.UrlHash)
			{
				pingPong = true;
				break; // next row would be the same as source row
			}

			// A target already marked as a loop, or one with no further redirect, ends the chain
			// at that row.
			if (lastRedirect.RedirectStatus == RedirectStatus.RedirectLoop || lastRedirect.RedirectUrlHash == 0)
			{
				break;
			}

			currentHash = lastRedirect.RedirectUrlHash;
			hopCount++;
		}

		var item = new RedirectUpdateItem
		{
			Id = source.Id,
			RedirectUrlStatusCode = firstRedirect?.HttpStatus ?? 0,
			RedirectUrlStatusDescription = firstRedirect?.HttpStatusDescription,
			FinalRedirectUrlHash = lastRedirect?.UrlHash ?? source.RedirectUrlHash,
			FinalRedirectUrl = lastRedirect?.Url,
			FinalRedirectUrlStatusCode = lastRedirect?.HttpStatus ?? 0,
			FinalRedirectUrlStatusDescription = lastRedirect?.HttpStatusDescription,
			RedirectPingPong = pingPong,
			RedirectStatus = pingPong ? RedirectStatus.RedirectChainLoop : source.RedirectStatus
		};

		// Reason flags are set only for a single redirect, whose target the walk stopped at
		// without a further hop (hopCount 0); unparsable URLs leave the flags unset.
		if (hopCount == 0 && firstRedirect != null)
		{
			try
			{
				var cleanedSourceUri = new Uri(source.Url);
				var cleanedRedirectUri = new Uri(firstRedirect.Url);
				SetRedirectUpdateItemReasonForRedirect(item, cleanedSourceUri, cleanedRedirectUri);
			}
			catch
			{
				// ignored
			}
		}

		visitedHashes.Clear();
		return item;
	}


	private class RedirectChainItem
	{
		public long UrlHash { get; set; }
		public string Url { get; set; } = null!;
		public int HttpStatus { get; set; }
		public string? HttpStatusDescription { get; set; }
		public long RedirectUrlHash { get; set; }
		public bool PingPong { get; set; }
		public RedirectStatus RedirectStatus { get; set; }
	}

	private class RedirectUrlHttpStatus
	{
		public int HttpStatus { get; set; }
		public string? HttpStatusDescription { get; set; }
	}

	/// <summary>
	/// Nullable bools are written as NULL when a rule did not apply, rather than false.
	/// </summary>
	public class RedirectUpdateItem
	{
		public long Id { get; set; }
		public int RedirectUrlStatusCode { get; set; }
		public string? RedirectUrlStatusDescription { get; set; }
		[JsonConverter(typeof(NullableLongToStringConverter))]
		public long? FinalRedirectUrlHash { get; set; }
		public string? FinalRedirectUrl { get; set; }
		public int FinalRedirectUrlStatusCode { get; set; }
		public string? FinalRedirectUrlStatusDescription { get; set; }
		public bool? RedirectPingPong { get; set; }
		public bool? RedirectTrailingSlashMistmatch { get; set; }
		public bool? RedirectCaseNormalisation { get; set; }
		public RedirectStatus RedirectStatus { get; set; }
	}

	private class RedirectUrl
	{
		public long Id { get; set; }
		[JsonConverter(typeof(Json.Convertors.LongToStringConverter))]
		public long UrlHash { get; set; }
		[JsonConverter(typeof(Json.Convertors.LongToStringConverter))]
		public long RedirectUrlHash { get; set; }
		public string Url { get; set; } = null!;
		public RedirectStatus RedirectStatus { get; set; }
	}
}
