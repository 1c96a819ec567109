/*
 * Removes one crawl's objects from a legacy S3 backup bucket, but only when legacy archiving is
 * enabled, the crawl has reached at least ArchivedAndOnlineOnly, and credentials are set.
 * DeleteCrawlArchiveAsync reuses one lazily created client and resolves the bucket once per
 * instance. It finds the bucket by probing two names built from the server id and checking that a
 * fixed account id owns it. It then hands off to the static DeletePrefixAsync, which lists every
 * key under "{crawlId}/" page by page and deletes them in batches of 1000. Past the argument
 * checks, failures are logged rather than thrown at both levels.
 */
using System.Globalization;
using Serilog;
using static Dalrotix.Common.Extensions.StringExtensions;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Util;
using Dalrotix.Common.Logging;
using Dalrotix.Core.Statics;
using Dalrotix.WebsiteAuditor.Abstractions.Archiving;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;

namespace Dalrotix.Core.Archive;

/// <summary>
/// Deletes the legacy AWS S3 archive data for a single crawl.
/// </summary>
public sealed class LegacyAwsArchiveDeleter : ILegacyAwsArchiveDeleter, IDisposable
{
	/// <summary>
	/// Doubles as the log message and as the key RepeatedEventLog groups on; the call that writes
	/// it passes bucket, key, crawl id, code and message in that order.
	/// </summary>
	internal const string KeyDeleteFailedTemplate = "Failed to delete {BucketName}/{ObjectName} for crawl {WebsiteAuditCrawlId}: {S3ErrorCode} {S3ErrorMessage}";

	/// <summary>ListObjectsV2 and DeleteObjects both accept at most 1000 keys per request.</summary>
	private const int S3DeleteObjectsBatchSize = 1000;

	private readonly ILogger _logger;
	private readonly DalrotixConfig _config;
	private readonly Func<IAmazonS3> _clientFactory;

	/// <summary>
	/// Separates "not yet looked up" from "looked up and found nothing", since a null _bucketName
	/// means both.
	/// </summary>
	private bool _bucketResolved;
	private string _bucketName;
	private IAmazonS3 _client;

	public LegacyAwsArchiveDeleter(ILogger logger, DalrotixConfig config)
		: this(logger, config, clientFactory: null)
	{
	}

	/// <summary>
	/// A null clientFactory falls back to CreateDefaultClient, which reads credentials and region
	/// from config only when the client is first needed.
	/// </summary>
	internal LegacyAwsArchiveDeleter(ILogger logger, DalrotixConfig config, Func<IAmazonS3> clientFactory)
	{
		ArgumentNullException.ThrowIfNull(logger);
		ArgumentNullException.ThrowIfNull(config);

		_logger = logger.ForContext(GetType()) ?? logger;
		_config = config;
		_clientFactory = clientFactory ?? CreateDefaultClient;
	}

	public async ValueTask DeleteCrawlArchiveAsync(Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawl crawl, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(crawl);
		
		if (!_config.EnableLegacyAwsArchiving)
		{
			return;
		}
		
		// Relies on the enum's numeric order: any state that sorts before ArchivedAndOnlineOnly
		// returns here.
		if (crawl.ArchiveState < AwsArchiveState.ArchivedAndOnlineOnly)
		{
			return;
		}
		
		// Checked before GetClient because the default factory builds the client from these two
		// keys.
		if (_config.AwsAccessKey.IsNullOrEmpty() || _config.AwsSecretKey.IsNullOrEmpty())
		{
			_logger.Warning("AWS credentials missing; cannot delete S3 archive for crawl {WebsiteAuditCrawlId}", crawl.Id);
			return;
		}
		
		try
		{
			var client = GetClient();
			var bucketName = await ResolveBucketAsync(client, cancellationToken).ConfigureAwait(false);
			
			// A null result is cached, so later crawls on this instance log this and skip without
			// probing S3 again.
			if (bucketName.IsNullOrEmpty())
			{
				_logger.Information("No Dalrotix-owned legacy backup bucket for ServerId {ServerId}; nothing to delete for crawl {WebsiteAuditCrawlId}", _config.ServerId, crawl.Id);
				return;
			}
			
			await DeletePrefixAsync(client, bucketName, crawl.Id, _logger, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			// A failure to delete S3 data orphans the archive but must not fail
			// the crawl delete itself.
			_logger.Error(ex, "Error deleting legacy S3 archive for crawl {WebsiteAuditCrawlId}", crawl.Id);
		}
	}

	/// <summary>
	/// Deletes every object under the crawl's key prefix (<c>{crawlId}/</c>).
	/// </summary>
	public static async ValueTask DeletePrefixAsync(IAmazonS3 client, string bucketName, long crawlId, ILogger logger, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(client);
		
		ArgumentException.ThrowIfNullOrEmpty(bucketName);
		
		ArgumentNullException.ThrowIfNull(logger);
		
		// The invariant culture keeps the digits plain, and the trailing slash keeps crawl 42's
		// prefix "42/" from also matching keys under "420/".
		var prefix = $"{crawlId.ToString(CultureInfo.InvariantCulture)}/";
		
		// Shared by every batch in this call; the finally block flushes its suppressed counts even
		// after the early return or an exception.
		var deleteErrorLog = new RepeatedEventLog();

		try
		{
			try
			{
				logger.Information("Deleting S3 prefix {Bucket}/{Prefix} for crawl {WebsiteAuditCrawlId}", bucketName, prefix, crawlId);
				
				// Every page is gathered before any delete, so a failure while listing deletes
				// nothing.
				var keys = new List<KeyVersion>();
				string continuationToken = null;
				
				do
				{
					var listResponse = await client.ListObjectsV2Async(
						new ListObjectsV2Request
						{
							BucketName = bucketName,
							Prefix = prefix,
							ContinuationToken = continuationToken
						}, cancellationToken).ConfigureAwait(false);

					if (listResponse.S3Objects != null)
					{
						keys.AddRange(listResponse.S3Objects.Select(o => new KeyVersion { Key = o.Key }));
					}

					// IsTruncated is nullable; only an explicit true carries on, and a null token
					// ends the loop.
					continuationToken = listResponse.IsTruncated == true ? listResponse.NextContinuationToken : null;
				}
				while (continuationToken != null);

				if (keys.Count == 0)
				{
					logger.Information("No objects under {Bucket}/{Prefix} for crawl {WebsiteAuditCrawlId} — nothing to delete", bucketName, prefix, crawlId);
					
					return;
				}

				var deleted = 0;

				// Chunk splits, for example, 2500 keys into batches of 1000, 1000 and 500.
				foreach (var batch in keys.Chunk(S3DeleteObjectsBatchSize))
				{
					DeleteObjectsResponse deleteObjectsResponse;

					try
					{
						deleteObjectsResponse = await client.DeleteObjectsAsync(
							new DeleteObjectsRequest
							{
								BucketName = bucketName,
								Objects = batch.ToList(),
								Quiet = true // Don't return details of successful deletions
							}, cancellationToken).ConfigureAwait(false);
					}
					catch (DeleteObjectsException partialFailure) when (partialFailure.Response != null)
					{
						// Per-object failures (AccessDenied, InternalError, ...) still
						// come back with a response; treat the batch as having that many
						// un-deleted objects rather than aborting the whole prefix.
						deleteObjectsResponse = partialFailure.Response;
					}

					// Quiet mode returns only the errors, so successes are the batch size minus
					// the error count; 1000 keys with 3 errors adds 997.
					var failed = deleteObjectsResponse.DeleteErrors?.Count ?? 0;
					deleted += batch.Length - failed;

					if (deleteObjectsResponse.DeleteErrors != null)
					{
						foreach (var deleteError in deleteObjectsResponse.DeleteErrors)
						{
							// Capped per error code with a suppressed-count roll-up.
							if (deleteErrorLog.ShouldLog(logger, KeyDeleteFailedTemplate, null, deleteError.Code))
							{
								logger.Error(KeyDeleteFailedTemplate, bucketName, deleteError.Key, crawlId, deleteError.Code, deleteError.Message);
							}
						}
					}
				}

				logger.Information("Deleted {Count}/{Total} objects under {Bucket}/{Prefix} for crawl {WebsiteAuditCrawlId}", deleted, keys.Count, bucketName, prefix, crawlId);
			}
			catch (AmazonS3Exception s3Ex) when (string.Equals(s3Ex.ErrorCode, "NoSuchBucket", StringComparison.Ordinal))
			{
				// A missing bucket is logged at Fatal and kept apart from the generic error below.
				logger.Fatal(s3Ex, "Bucket {Bucket} does not exist (crawl {WebsiteAuditCrawlId}) — configuration error", bucketName, crawlId);
			}
			catch (Exception ex)
			{
				logger.Error(ex, "Error occurred whilst deleting crawl {WebsiteAuditCrawlId} in S3 bucket {Bucket}", crawlId, bucketName);
			}
		}
		finally
		{
			deleteErrorLog.LogSuppressedCounts();
		}
	}

	/// <summary>
	/// Caches the outcome only once FindOwnedBucketAsync returns; if it throws, the flag stays
	/// false and the next call probes again.
	/// </summary>
	private async ValueTask<string> ResolveBucketAsync(IAmazonS3 client, CancellationToken cancellationToken)
	{
		if (_bucketResolved)
		{
			return _bucketName;
		}

		_bucketName = await FindOwnedBucketAsync(client, cancellationToken).ConfigureAwait(false);
		_bucketResolved = true;

		return _bucketName;
	}

	private async ValueTask<string> FindOwnedBucketAsync(IAmazonS3 client, CancellationToken cancellationToken)
	{
		// Candidates are tried in order and the first existing, owned one wins; ServerId 7 gives
		// "cloud-backups-7" and then "dalrotix-server-cloud-backups-7".
		foreach (var candidateBucketName in new[] { $"cloud-backups-{_config.ServerId}", $"dalrotix-server-cloud-backups-{_config.ServerId}" })
		{
			// This existence check receives no cancellation token.
			if (await AmazonS3Util.DoesS3BucketExistV2Async(client, candidateBucketName).ConfigureAwait(false))
			{
				if (await BucketOwnedByDalrotixAsync(client, candidateBucketName, cancellationToken).ConfigureAwait(false))
				{
					_logger.Debug("Using S3 bucket {BucketName}", candidateBucketName);
					
					return candidateBucketName;
				}
				else
				{
					_logger.Fatal("Bucket {BucketName} exists but is not owned by Dalrotix — skipping", candidateBucketName);
				}
			}
		}

		return null;
	}

	private static async ValueTask<bool> BucketOwnedByDalrotixAsync(IAmazonS3 client, string bucketName, CancellationToken cancellationToken)
	{
		try
		{
			// ExpectedBucketOwner makes S3 refuse the request when another account owns the
			// bucket, so reaching the next line counts as ownership; the response itself is
			// ignored.
			await client.GetBucketOwnershipControlsAsync(new GetBucketOwnershipControlsRequest { BucketName = bucketName, ExpectedBucketOwner = AwsStatics.AccountId }, cancellationToken).ConfigureAwait(false);
			return true;
		}
		catch (AmazonS3Exception s3Ex) when (string.Equals(s3Ex.ErrorCode, "OwnershipControlsNotFoundError", StringComparison.Ordinal))
		{
			// The owner check passed; the bucket simply has no ownership controls configured.
			return true;
		}
		catch (Exception ex) when (ex.Message.IndexOf("denied", StringComparison.OrdinalIgnoreCase) > -1)
		{
			// Any exception whose message contains "denied" counts as not owned. Others propagate
			// up to DeleteCrawlArchiveAsync's catch.
			return false;
		}
	}

	private IAmazonS3 GetClient()
	{
		// Built on first use and reused; after Dispose clears it, the next call builds a new one.
		return _client ??= _clientFactory();
	}

	private IAmazonS3 CreateDefaultClient()
	{
		return new AmazonS3Client(_config.AwsAccessKey, _config.AwsSecretKey, GetRegion());
	}

	private RegionEndpoint GetRegion()
	{
		// An empty or unset region, or a name whose lookup throws, falls through to EUWest2.
		if (_config.AwsRegion.IsNotNullOrEmpty())
		{
			try
			{
				return RegionEndpoint.GetBySystemName(_config.AwsRegion);
			}
			catch
			{
				// Fall through to default below
			}
		}
		
		return RegionEndpoint.EUWest2;
	}

	public void Dispose()
	{
		_client?.Dispose();
		// Clearing the field makes a second Dispose do nothing and lets GetClient create a fresh
		// client.
		_client = null;
	}
}
