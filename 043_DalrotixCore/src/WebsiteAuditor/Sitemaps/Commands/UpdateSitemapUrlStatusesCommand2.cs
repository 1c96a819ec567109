/*
 * Copies crawl results from UrlResource onto sitemap URLs and rolls them up into per-sitemap
 * counts. It then flags sitemaps listed in Google Search Console and URLs that appear in more than
 * one sitemap. Execute runs these steps in a fixed order, each through the base class's Query or
 * Execute helpers. It sends a progress message and checks for cancellation before each of the two
 * main phases. The counts and the multi-sitemap check both read the CrawlStatus written by the
 * first update, so that update must come first.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading;
using Dapper;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Google.GoogleSearchConsole;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Sitemaps.Commands;

public sealed class UpdateSitemapUrlStatusesCommand2 : ProcessDatabaseCommand
{
	public UpdateSitemapUrlStatusesCommand2(
		long websiteAuditCrawlId,
		Action<string, int, int, int> message,
		CancellationToken cancellationToken
	) : base(message, cancellationToken)
	{
	}

	public override void Execute(IDatabaseSession databaseSession)
	{
		// Check if there are any sitemap URLs
		var sitemapUrlCount = 0;

		Query(databaseSession, (conn, _) =>
		{
			sitemapUrlCount = conn.ExecuteScalar<int>("SELECT COUNT(0) FROM XmlSitemapUrl;");
		});

		// When there are no sitemap URLs the method returns without sending any message, and no
		// statistics or flags are written.
		if (sitemapUrlCount == 0)
		{
			return;
		}

		// Ensure the index exists for the targeted UrlHash column
		ExecuteIndex(
			databaseSession,
			"CREATE INDEX IF NOT EXISTS idx_XmlSitemapUrl_UrlHash ON XmlSitemapUrl(UrlHash);");

		// Update the Sitemap URL statuses
		SendMessage("Analysing sitemap URLs", 0, 1);
		// Cancellation is checked only at this point and before the statistics phase, not inside
		// the SQL steps.
		ThrowIfCancellationRequested();

		Query(databaseSession, (conn, tx) =>
		{
			// Only sitemap URLs that match a UrlResource of type 0, 1 or 5 are updated. Others
			// keep their current values, and a NULL CrawlStatus is later counted as broken.
			conn.Execute(@"
                    UPDATE XmlSitemapUrl
                    SET IndexableStatus = ur.IndexableStatus,
                        CrawlStatus = ur.CrawlStatus,
                        CanonicalStatus = ur.CanonicalStatus
                    FROM UrlResource ur
                    WHERE ur.UrlHash = XmlSitemapUrl.UrlHash
                      AND ur.UrlType IN (0, 1, 5);", transaction: tx);

			// Commits here, so the copied statuses are stored before the checkpoint and before the
			// statistics step reads them.
			tx.Commit();
		});

		// A WAL checkpoint with TRUNCATE copies the write-ahead log into the main database file
		// and cuts the log back to zero bytes.
		Query(databaseSession, (c, _) => c.Execute("PRAGMA wal_checkpoint(TRUNCATE);"));

		// Update the Sitemap stats
		SendMessage("Updating Sitemap statistics", 0, 1);
		ThrowIfCancellationRequested();

		Query(databaseSession, (conn, tx) =>
		{
			// Dropping first means a temp table left behind in this connection does not make the
			// CREATE fail.
			conn.Execute(@"DROP TABLE IF EXISTS temp.tmp_sitemap_stats;", transaction: tx);

			// Builds one row per sitemap. For example, URLs with crawl statuses Success, Success,
			// NotFound, NULL and Redirect give UrlCount 2, Broken 2 and Redirected 1. A URL can
			// also count in one of the indexability columns.
			conn.Execute(@"
                    CREATE TEMP TABLE temp.tmp_sitemap_stats AS
                    SELECT
                        x.SitemapUrlHash,
                        SUM(CASE WHEN x.CrawlStatus = @Success THEN 1 ELSE 0 END) AS UrlCount,
                        SUM(CASE WHEN x.CrawlStatus IN (@NotFound, @Error, @Forbidden)
                                  OR x.CrawlStatus IS NULL THEN 1 ELSE 0 END) AS Broken,
                        SUM(CASE WHEN x.CrawlStatus = @Redirect THEN 1 ELSE 0 END) AS Redirected,
                        SUM(CASE WHEN x.IndexableStatus = @Disallowed THEN 1 ELSE 0 END) AS Disallowed,
                        SUM(CASE WHEN x.IndexableStatus IN (@Noindex, @NoindexNofollow,
                                  @CanonicalizedNoindex, @CanonicalizedNoindexNofollow) THEN 1 ELSE 0 END) AS Noindexed,
                        SUM(CASE WHEN x.IndexableStatus IN (@Canonicalized, @CanonicalizedNofollow)
                                  THEN 1 ELSE 0 END) AS Canonicalized
                    FROM XmlSitemapUrl x
                    GROUP BY x.SitemapUrlHash;",
				new
				{
					Success = (int)CrawlStatus.Success,
					NotFound = (int)CrawlStatus.NotFound,
					Error = (int)CrawlStatus.Error,
					Forbidden = (int)CrawlStatus.Forbidden,
					Redirect = (int)CrawlStatus.Redirect,
					Disallowed = (int)IndexableStatus.Disallowed,
					Noindex = (int)IndexableStatus.Noindex,
					NoindexNofollow = (int)IndexableStatus.NoindexNofollow,
					CanonicalizedNoindex = (int)IndexableStatus.CanonicalizedNoindex,
					CanonicalizedNoindexNofollow = (int)IndexableStatus.CanonicalizedNoindexNofollow,
					Canonicalized = (int)IndexableStatus.Canonicalized,
					CanonicalizedNofollow = (int)IndexableStatus.CanonicalizedNofollow
				},
				transaction: tx);

			// Sitemaps with no row in the stats table are not matched, so their counts keep
			// whatever values they already hold.
			conn.Execute(@"
                    UPDATE XmlSitemap
                    SET UrlCount = COALESCE(s.UrlCount, 0),
                        Broken = COALESCE(s.Broken, 0),
                        Redirected = COALESCE(s.Redirected, 0),
                        Disallowed = COALESCE(s.Disallowed, 0),
                        Noindexed = COALESCE(s.Noindexed, 0),
                        Canonicalized = COALESCE(s.Canonicalized, 0)
                    FROM temp.tmp_sitemap_stats s
                    WHERE XmlSitemap.SitemapUrlHash = s.SitemapUrlHash;",
				transaction: tx);

			conn.Execute("DROP TABLE IF EXISTS temp.tmp_sitemap_stats;", transaction: tx);
			tx.Commit();
		});

		// Get the XML sitemaps that are part of the search console data - and set their Found Status
		var gscSitemaps = Query<GoogleSearchConsoleSitemap>(databaseSession, "SELECT * FROM GoogleSearchConsoleSitemap");

		// Get the sitemap URL hashes
		var updates = new List<SitemapGscUpdate>();

		// Each Search Console path is hashed with UriHelper.UriHash and compared with the stored
		// SitemapUrlHash, so a path that hashes differently from the stored URL matches no
		// sitemap.
		foreach (var gscSitemap in gscSitemaps)
		{
			updates.Add(new SitemapGscUpdate
			{
				SitemapUrlHash = UriHelper.UriHash(gscSitemap.Path),
			});
		}

		// This step only sets the flag to 1 and never clears it, so flags from earlier rows stay
		// set.
		if (updates.Count > 0)
		{
			// Mark xml sitemaps as matching gsc sitemaps
			Execute(databaseSession, @"UPDATE XmlSitemap SET FoundInGoogleSearchConsole = 1
                                           WHERE SitemapUrlHash = @SitemapUrlHash", updates);
		}

		// Batch UPDATE with a temp table for multi-sitemap detection
		Query(databaseSession, (conn, tx) =>
		{
			conn.Execute("DROP TABLE IF EXISTS temp.tmp_multi_sitemap;", transaction: tx);

			// Only URLs with a CrawlStatus count. Because rows are grouped by UrlHash alone, a URL
			// listed twice in one sitemap also counts as being in multiple sitemaps.
			conn.Execute(@"
                    CREATE TEMP TABLE temp.tmp_multi_sitemap AS
                    SELECT UrlHash
                    FROM XmlSitemapUrl
                    WHERE CrawlStatus IS NOT NULL
                    GROUP BY UrlHash
                    HAVING COUNT(0) > 1;",
				transaction: tx);

			// Like the Search Console step, this only sets the flag and never resets it to 0.
			conn.Execute(@"
                    UPDATE UrlResource
                    SET FoundInMulitpleSitemaps = 1
                    FROM temp.tmp_multi_sitemap ms
                    WHERE UrlResource.UrlHash = ms.UrlHash;",
				transaction: tx);

			conn.Execute("DROP TABLE IF EXISTS temp.tmp_multi_sitemap;", transaction: tx);

			tx.Commit();
		});

		Query(databaseSession, (c, _) => c.Execute("PRAGMA wal_checkpoint(TRUNCATE);"));

		// Send a final message
		SendMessage("Completed analysing sitemap URLs", 1, 1);
	}

	/// <summary>
	/// Holds one parameter row for the Search Console update. The converter attribute applies to
	/// System.Text.Json serialisation.
	/// </summary>
	readonly record struct SitemapGscUpdate
	{
		[JsonConverter(typeof(LongToStringConverter))]
		public long SitemapUrlHash { get; init; }
	}
}
