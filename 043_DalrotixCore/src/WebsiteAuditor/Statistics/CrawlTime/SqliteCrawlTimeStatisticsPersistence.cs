/*
 * Stores per-crawl statistics in three SQLite tables, each row tagged with the crawl id so several
 * crawls can share the tables. The constructor creates the tables if missing. Saves upsert with
 * INSERT OR REPLACE, loads read back only this crawl's rows, and ClearAsync deletes them. Database
 * calls run inside Task.Run. Every method adds the crawl id to the exception's Data before
 * rethrowing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Serilog;
using Dalrotix.Core.Http;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Statistics.CrawlTime;

/// <summary>
/// SQLite backing store for crawl-time statistics.
/// Encapsulates all crawl-specific SQLite queries.
/// </summary>
public sealed class SqliteCrawlTimeStatisticsPersistence : ICrawlTimeStatisticsPersistence, IDisposable
{
	private readonly ILogger _logger;
	private readonly IProcessDatabaseSession _databaseSession;
	/// <summary>
	/// Every insert, select and delete is scoped by this id.
	/// </summary>
	private readonly long _websiteAuditCrawlId;

	public long WebsiteAuditCrawlId => _websiteAuditCrawlId;

	public SqliteCrawlTimeStatisticsPersistence(ILogger logger, IProcessDatabaseSession databaseSession, long websiteAuditCrawlId)
	{
		_logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForContext<SqliteCrawlTimeStatisticsPersistence>();
		_databaseSession = databaseSession ?? throw new ArgumentNullException(nameof(databaseSession));
		_websiteAuditCrawlId = websiteAuditCrawlId;
		// Runs synchronously, so a schema failure surfaces as an exception from the constructor.
		EnsureTablesExist();
	}

	private void EnsureTablesExist()
	{
		try
		{
			_databaseSession.Execute(@"
                CREATE TABLE IF NOT EXISTS CrawlTimeStatistics_ResourceHash (
                    WebsiteAuditCrawlId INTEGER NOT NULL,
                    ResponseBodyHash INTEGER NOT NULL,
                    FileByteSize REAL NOT NULL,
                    NormalisedUrlHash INTEGER NOT NULL,
                    ContentType INTEGER NOT NULL,
                    Count INTEGER NOT NULL,
                    PRIMARY KEY (WebsiteAuditCrawlId, ResponseBodyHash, FileByteSize, NormalisedUrlHash, ContentType)
                )");

			// HrefLang is part of the key but nullable; SQLite treats NULL key values as distinct,
			// which is why saves write an empty string instead.
			_databaseSession.Execute(@"
                CREATE TABLE IF NOT EXISTS CrawlTimeStatistics_ContentHash (
                    WebsiteAuditCrawlId INTEGER NOT NULL,
                    Hash INTEGER NOT NULL,
                    HrefLang TEXT,
                    Type INTEGER NOT NULL,
                    UrlHashes TEXT NOT NULL,
                    PRIMARY KEY (WebsiteAuditCrawlId, Hash, Type, HrefLang)
                )");

			// One row per crawl, so saving again replaces the previous metrics.
			_databaseSession.Execute(@"
                CREATE TABLE IF NOT EXISTS CrawlTimeStatistics_Metrics (
                    WebsiteAuditCrawlId INTEGER NOT NULL PRIMARY KEY,
                    MetricsJson TEXT NOT NULL
                )");
		}
		catch (Exception ex)
		{
			// throw; keeps the original stack while carrying the crawl id for logging.
			ex.Data["WebsiteAuditCrawlId"] = _websiteAuditCrawlId;
			throw;
		}
	}

	/// <inheritdoc/>
	public async Task SaveResourceHashCountsAsync(ConcurrentDictionary<ResourceHashKey, int> resourceHashCounts, CancellationToken cancellationToken = default)
	{
		// An empty dictionary writes nothing and leaves existing rows untouched.
		if (resourceHashCounts.IsEmpty) return;

		try
		{
			// Snapshots the concurrent dictionary before the background write. Counts overwrite
			// stored rows with the same key rather than adding to them.
			var records = resourceHashCounts.Select(kvp => new
			{
				WebsiteAuditCrawlId = _websiteAuditCrawlId,
				ResponseBodyHash = kvp.Key.ResponseBodyHash,
				FileByteSize = kvp.Key.FileByteSize,
				NormalisedUrlHash = kvp.Key.NormalisedUrlHash,
				ContentType = (int)kvp.Key.ContentType,
				Count = kvp.Value
			}).ToList();

			// The token only stops the work from starting; once Execute runs it is not observed.
			await Task.Run(() =>
			{
				_databaseSession.Execute(@"
                    INSERT OR REPLACE INTO CrawlTimeStatistics_ResourceHash
                    (WebsiteAuditCrawlId, ResponseBodyHash, FileByteSize, NormalisedUrlHash, ContentType, Count)
                    VALUES (@WebsiteAuditCrawlId, @ResponseBodyHash, @FileByteSize, @NormalisedUrlHash, @ContentType, @Count)",
					records);
			}, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			ex.Data["WebsiteAuditCrawlId"] = _websiteAuditCrawlId;
			throw;
		}
	}

	/// <inheritdoc/>
	public async Task SaveContentHashUrlsAsync(ConcurrentDictionary<ContentHashKey, ConcurrentBag<long>> contentHashUrls, CancellationToken cancellationToken = default)
	{
		if (contentHashUrls.IsEmpty) return;

		try
		{
			// Null HrefLang becomes an empty string. The URL hashes are stored as a JSON array
			// such as [12,34], in whatever order the bag yields.
			var records = contentHashUrls.Select(kvp => new
			{
				WebsiteAuditCrawlId = _websiteAuditCrawlId,
				Hash = kvp.Key.Hash,
				HrefLang = kvp.Key.HrefLang ?? string.Empty,
				Type = (int)kvp.Key.Type,
				UrlHashes = System.Text.Json.JsonSerializer.Serialize(kvp.Value.ToList())
			}).ToList();

			await Task.Run(() =>
			{
				_databaseSession.Execute(@"
                    INSERT OR REPLACE INTO CrawlTimeStatistics_ContentHash
                    (WebsiteAuditCrawlId, Hash, HrefLang, Type, UrlHashes)
                    VALUES (@WebsiteAuditCrawlId, @Hash, @HrefLang, @Type, @UrlHashes)",
					records);
			}, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			ex.Data["WebsiteAuditCrawlId"] = _websiteAuditCrawlId;
			throw;
		}
	}

	/// <inheritdoc/>
	public async Task<Dictionary<ResourceHashKey, int>> LoadResourceHashCountsAsync(CancellationToken cancellationToken = default)
	{
		try
		{
			var records = await Task.Run(() =>
				_databaseSession.Query((connection, transaction) =>
					connection.Query<ResourceHashRecord>(@"
                        SELECT ResponseBodyHash, FileByteSize, NormalisedUrlHash, ContentType, Count
                        FROM CrawlTimeStatistics_ResourceHash
                        WHERE WebsiteAuditCrawlId = @WebsiteAuditCrawlId",
						new { WebsiteAuditCrawlId = _websiteAuditCrawlId }, transaction)),
				cancellationToken).ConfigureAwait(false);

			// The stored int is cast back to ContentType; duplicate keys would make ToDictionary
			// throw.
			return records.ToDictionary(
				r => new ResourceHashKey(r.ResponseBodyHash, r.FileByteSize, r.NormalisedUrlHash, (ContentType)r.ContentType),
				r => r.Count);
		}
		catch (Exception ex)
		{
			ex.Data["WebsiteAuditCrawlId"] = _websiteAuditCrawlId;
			throw;
		}
	}

	/// <inheritdoc/>
	public async Task<Dictionary<ContentHashKey, List<long>>> LoadContentHashUrlsAsync(CancellationToken cancellationToken = default)
	{
		try
		{
			var records = await Task.Run(() =>
				_databaseSession.Query((connection, transaction) =>
					connection.Query<ContentHashRecord>(@"
                        SELECT Hash, HrefLang, Type, UrlHashes
                        FROM CrawlTimeStatistics_ContentHash
                        WHERE WebsiteAuditCrawlId = @WebsiteAuditCrawlId",
						new { WebsiteAuditCrawlId = _websiteAuditCrawlId }, transaction)),
				cancellationToken).ConfigureAwait(false);

			var result = new Dictionary<ContentHashKey, List<long>>();
			foreach (var record in records)
			{
				// An empty HrefLang is mapped back to null, undoing the substitution made on save.
				var key = new ContentHashKey(
					record.Hash,
					string.IsNullOrEmpty(record.HrefLang) ? null : record.HrefLang,
					(ContentHashType)record.Type);

				// A JSON literal null yields no entry for that key; malformed JSON throws into the
				// catch below.
				var urlHashes = System.Text.Json.JsonSerializer.Deserialize<List<long>>(record.UrlHashes);
				if (urlHashes != null)
				{
					result[key] = urlHashes;
				}
			}

			return result;
		}
		catch (Exception ex)
		{
			ex.Data["WebsiteAuditCrawlId"] = _websiteAuditCrawlId;
			throw;
		}
	}

	/// <inheritdoc/>
	public async Task SaveCrawlStatisticsAsync(CrawlStatistics crawlStatistics, CancellationToken cancellationToken = default)
	{
		try
		{
			// The whole statistics object is serialised with default System.Text.Json options.
			var metricsJson = System.Text.Json.JsonSerializer.Serialize(crawlStatistics);

			await Task.Run(() =>
			{
				_databaseSession.Execute(@"
                    INSERT OR REPLACE INTO CrawlTimeStatistics_Metrics
                    (WebsiteAuditCrawlId, MetricsJson)
                    VALUES (@WebsiteAuditCrawlId, @MetricsJson)",
					new
					{
						WebsiteAuditCrawlId = _websiteAuditCrawlId,
						MetricsJson = metricsJson
					});
			}, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			ex.Data["WebsiteAuditCrawlId"] = _websiteAuditCrawlId;
			throw;
		}
	}

	/// <inheritdoc/>
	public async Task<CrawlStatistics?> LoadCrawlStatisticsAsync(CancellationToken cancellationToken = default)
	{
		try
		{
			// No row gives null from FirstOrDefault, which the next line returns as null.
			var metricsJson = (await Task.Run(() =>
				_databaseSession.Query((connection, transaction) =>
					connection.Query<string>(@"
                        SELECT MetricsJson
                        FROM CrawlTimeStatistics_Metrics
                        WHERE WebsiteAuditCrawlId = @WebsiteAuditCrawlId",
						new { WebsiteAuditCrawlId = _websiteAuditCrawlId }, transaction)),
				cancellationToken).ConfigureAwait(false)).FirstOrDefault();

			if (string.IsNullOrEmpty(metricsJson)) return null;

			return System.Text.Json.JsonSerializer.Deserialize<CrawlStatistics>(metricsJson);
		}
		catch (Exception ex)
		{
			ex.Data["WebsiteAuditCrawlId"] = _websiteAuditCrawlId;
			throw;
		}
	}

	/// <inheritdoc/>
	public async Task ClearAsync(CancellationToken cancellationToken = default)
	{
		try
		{
			await Task.Run(() =>
			{
				_databaseSession.Execute(
					"DELETE FROM CrawlTimeStatistics_ResourceHash WHERE WebsiteAuditCrawlId = @WebsiteAuditCrawlId",
					new { WebsiteAuditCrawlId = _websiteAuditCrawlId });
				_databaseSession.Execute(
					"DELETE FROM CrawlTimeStatistics_ContentHash WHERE WebsiteAuditCrawlId = @WebsiteAuditCrawlId",
					new { WebsiteAuditCrawlId = _websiteAuditCrawlId });
				_databaseSession.Execute(
					"DELETE FROM CrawlTimeStatistics_Metrics WHERE WebsiteAuditCrawlId = @WebsiteAuditCrawlId",
					new { WebsiteAuditCrawlId = _websiteAuditCrawlId });
			}, cancellationToken).ConfigureAwait(false);

			// Logged only after all three deletes complete.
			_logger.Information("Cleared all statistics data for crawl {WebsiteAuditCrawlId}", _websiteAuditCrawlId);
		}
		catch (Exception ex)
		{
			ex.Data["WebsiteAuditCrawlId"] = _websiteAuditCrawlId;
			throw;
		}
	}

	/// <summary>
	/// Does nothing; the database session passed in is not disposed here.
	/// </summary>
	public void Dispose()
	{
	}

	/// <summary>
	/// Dapper maps columns to these properties by name. The REAL FileByteSize column is read as
	/// decimal.
	/// </summary>
	private sealed class ResourceHashRecord
	{
		public long ResponseBodyHash { get; set; }
		public decimal FileByteSize { get; set; }
		public long NormalisedUrlHash { get; set; }
		public int ContentType { get; set; }
		public int Count { get; set; }
	}

	private sealed class ContentHashRecord
	{
		public long Hash { get; set; }

		public string HrefLang { get; set; } = string.Empty;

		public int Type { get; set; }

		public string UrlHashes { get; set; } = string.Empty;
	}
}
