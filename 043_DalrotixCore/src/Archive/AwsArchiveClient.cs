/*
 * Moves website audit crawl data between local directories and a per-server S3 bucket, using the
 * credentials and region from the server configuration. The constructor loads the keys and sets a
 * process-wide transfer switch. CanConnectToAmazonS3 then resolves the bucket into _bucketName,
 * which DeleteArchive and DownloadWebsiteAuditCrawlsAsync read, so it must run before those can
 * target a bucket. Uploads walk a directory tree into a caller-given bucket; downloads pull each
 * pending crawl's "{id}" prefix back and record progress through LegacyAwsArchiveService; deletes
 * remove a crawl's objects once it has reached the download stage. When the switch is off, most
 * operations return early as if they succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Amazon.S3.Util;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Uris;
using Dalrotix.Configuration;
using Dalrotix.Core.Reports;
using Dalrotix.Core.Statics;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Json;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;

namespace Dalrotix.Core.Archive
{
    public sealed class AwsArchiveClient
    {
        /// <summary>
        /// Only CanConnectToAmazonS3 writes this: the older bucket, the newer bucket, or null when
        /// the newer one is owned elsewhere. DeleteArchive and DownloadWebsiteAuditCrawlsAsync use
        /// it as their target, and it stays null until a bucket is found or created.
        /// </summary>
        private string _bucketName;

        private readonly Serilog.ILogger _logger;

        // These are used to access S3
        private string _awsAccessKey;

        /// <summary>
        /// Both keys stay null on a non-cloud server, which makes CanConnectToAmazonS3 return false
        /// and ExistsInS3Async throw.
        /// </summary>
        private string _awsSecretKey;

        private readonly LegacyAwsArchiveService _archiveService;

        private readonly DalrotixConfig _dalrotixConfig;

        /// <summary>
        /// True only for a cloud server whose config supplies both keys; GetAwsKeysFromServer sets
        /// it.
        /// </summary>
        public bool IsConfigured { get; private set; }

        /// <summary>
        /// Static, so all instances share it and each constructor call resets it from the current
        /// OS. It is true only on Windows, and when false the transfer methods return early without
        /// contacting S3.
        /// </summary>
        public static bool EnableTransfer { get; private set; }

        /// <summary>
        /// Supplies the fallback region in GetRegion and the retention days applied after a
        /// successful download.
        /// </summary>
        public Settings Settings { get; set; }

        public AwsArchiveClient(Serilog.ILogger logger)
        {
            _logger       = logger.ForContext(GetType());
            // Must be assigned before GetAwsKeysFromServer runs, because that method reads the
            // config through this field.
            _dalrotixConfig = StaticServiceProvider.Common.DalrotixConfig;

            Settings = StaticServiceProvider.Common.SettingsHelper.Settings;

            GetAwsKeysFromServer();

            EnableTransfer = OperatingSystem.IsWindows();

            _archiveService = new LegacyAwsArchiveService(logger);
        }

        /// <summary>
        /// Attempts to connect to S3 bucket, determined by a number of criteria (See flow overview).
        /// </summary>
        public bool CanConnectToAmazonS3()
        {
            // Checks the keys loaded at construction. On a non-cloud server they are null, so this
            // logs a fatal entry with the server id and returns false before any network call.
            if (_awsAccessKey.IsNullOrEmpty() || _awsSecretKey.IsNullOrEmpty())
            {
                _logger.Fatal(new Exception($"AWS credentials missing from {nameof(AwsArchiveClient)} when running method: {nameof(CanConnectToAmazonS3)}"),
                    "AWS credentials missing for server {ServerId}", _dalrotixConfig.ServerId);
                return false;
            }

            // With transfers off, the presence of credentials alone counts as a connection, and
            // _bucketName is left untouched.
            if (!EnableTransfer)
            {
                return true;
            }

            // Some sync methods can't be converted to async, which is why this workaround is bound to persist
            Task.Run(async () =>
            {
                // The older naming scheme is tried first. For server 7 this checks
                // "cloud-backups-7" before "dalrotix-server-cloud-backups-7", and a bucket is used
                // only if it both exists and passes the ownership check.
                var originalBucketName = $"cloud-backups-{_dalrotixConfig.ServerId}";

                // One client and transfer utility serve every check and the create call in this
                // pass, and both are disposed when the block ends.
                using var client = new AmazonS3Client(_awsAccessKey, _awsSecretKey, GetRegion());
                using var transferUtility = new TransferUtility(client);

                // 1. Try original bucket
                _logger?.Debug("Checking the S3 bucket {BucketName} exists", originalBucketName);

                var exists = await AmazonS3Util.DoesS3BucketExistV2Async(transferUtility.S3Client, originalBucketName).ConfigureAwait(false);
                if (exists)
                {
                    // An older bucket that exists but fails the ownership check is treated as
                    // absent, so the flow moves on to the newer name.
                    exists = await BucketOwnedByDalrotix(transferUtility, originalBucketName).ConfigureAwait(false);
                }

                if (exists)
                {
                    _logger?.Debug("Using S3 bucket {BucketName}", originalBucketName);
                    _bucketName = originalBucketName;
                    return;
                }

                _logger?.Debug("S3 bucket {BucketName} not found", originalBucketName);

                // 2. Try new bucket, or create it
                var newBucketName = $"dalrotix-server-cloud-backups-{_dalrotixConfig.ServerId}";
                _logger?.Debug("Checking the S3 bucket {BucketName} exists", newBucketName);

                // Unlike the older name, a foreign-owned bucket under the newer name ends the
                // search with no bucket rather than leading to a create attempt.
                if (await AmazonS3Util.DoesS3BucketExistV2Async(transferUtility.S3Client, newBucketName).ConfigureAwait(false))
                {
                    if (await BucketOwnedByDalrotix(transferUtility, newBucketName).ConfigureAwait(false))
                    {
                        _logger?.Debug("Using S3 bucket {BucketName}", newBucketName);
                        _bucketName = newBucketName;
                        return;
                    }
                    else
                    {
                        _logger?.Fatal(new Exception($"Bucket name {newBucketName} exists, but is not owned by Dalrotix."),
                            "Bucket {BucketName} exists but is not owned by Dalrotix", newBucketName);
                        // Clearing the name makes the method return false, so deletes and
                        // downloads have no bucket to target.
                        _bucketName = null;
                        return;
                    }
                }

                try
                {
                    _logger?.Debug("Creating a new S3 bucket called {BucketName}", newBucketName);
                    // UseClientRegion creates the bucket in the region the client was built with,
                    // which GetRegion supplied.
                    var putRequest1 = new PutBucketRequest
                    {
                        BucketName    = newBucketName,
                        UseClientRegion = true,
                    };

                    await transferUtility.S3Client.PutBucketAsync(putRequest1).ConfigureAwait(false);
                    _bucketName = newBucketName;
                    return;
                }
                catch (Exception e)
                {
                    // The failure is logged but not rethrown, so _bucketName keeps its earlier
                    // value; on a first call that is null and the method returns false.
                    _logger?.Fatal(e, "Could not create a new bucket called {BucketName}", newBucketName);
                    return;
                }


            }).Wait();

            // Wait above blocks the calling thread until the block finishes. Any exception
            // escaping it, such as one rethrown by BucketOwnedByDalrotix, surfaces here wrapped in
            // an AggregateException instead of as a false result.
            return !string.IsNullOrEmpty(_bucketName);
        }

        /// <summary>
        /// Sets ExpectedBucketOwner so S3 itself compares the bucket's owner with
        /// AwsStatics.AccountId. The response is discarded because only whether S3 accepts the call
        /// matters. With transfers off, every bucket counts as owned.
        /// </summary>
        private static async Task<bool> BucketOwnedByDalrotix(TransferUtility transferUtility, string originalBucketName)
        {
            if (!EnableTransfer)
            {
                return true;
            }

            try
            {
                _ = await transferUtility.S3Client.GetBucketOwnershipControlsAsync(new GetBucketOwnershipControlsRequest
                {
                    BucketName = originalBucketName,
                    ExpectedBucketOwner = AwsStatics.AccountId,
                }).ConfigureAwait(false);
                return true;
            }
            catch (AmazonS3Exception s3Ex) when (string.Equals(s3Ex.ErrorCode, "OwnershipControlsNotFoundError", StringComparison.Ordinal))
            {
                // The owner check passed; the bucket simply has no ownership controls configured.
                return true;
            }
            catch (Exception e)
            {
                // An owner mismatch comes back from S3 as an access-denied error, detected here by
                // message text, and means another account owns the bucket. Any other failure, such
                // as a network error, is rethrown into the Task.Run block of the caller.
                if (e.Message.IndexOf("denied", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    return false;
                }

                throw;
            }
        }

        /// <summary>
        /// On a non-cloud server only IsConfigured changes. The key fields keep their previous
        /// values, which are null on first construction.
        /// </summary>
        public void GetAwsKeysFromServer()
        {
            if (!_dalrotixConfig.IsCloud)
            {
                IsConfigured = false;
                return;
            }

            _awsAccessKey = _dalrotixConfig.AwsAccessKey;
            _awsSecretKey = _dalrotixConfig.AwsSecretKey;
            IsConfigured = _awsAccessKey.IsNotNullOrEmpty() && _awsSecretKey.IsNotNullOrEmpty();
        }

        /// <summary>
        /// Checks whether the archived crawl exists in S3.
        /// Tries the old bucket (cloud-backups-{serverId}) first and then
        /// the new server bucket (dalrotix-server-cloud-backups-{serverId}).
        /// Returns a tuple: whether an object was found, which bucket matched, and whether every bucket
        /// was missing entirely (so callers can tell a backup outage from "never archived").
        /// </summary>
        public async Task<(bool Exists, string? BucketUsed, bool AllBucketsMissing)> ExistsInS3Async(long crawlId, CancellationToken cancellationToken = default)
        {
            // This method does not check EnableTransfer and does not use _bucketName, so it
            // queries S3 on any OS and tries both bucket names itself. It requires a server id
            // because both names embed it.
            if (_awsAccessKey.IsNullOrEmpty() || _awsSecretKey.IsNullOrEmpty() || _dalrotixConfig.ServerId is null or 0)
            {
                throw new InvalidOperationException("AWS is not configured");
            }

            // The trailing slash limits matches to this crawl's folder, so crawl 12 does not match
            // the keys of crawl 123.
            var prefix = $"{crawlId}/";

            var bucketsToTry = new[]
            {
                $"cloud-backups-{_dalrotixConfig.ServerId}",
                $"dalrotix-server-cloud-backups-{_dalrotixConfig.ServerId}",
            };

            using var client = new AmazonS3Client(_awsAccessKey, _awsSecretKey, GetRegion());

            var missingBuckets = 0;
            foreach (var bucket in bucketsToTry)
            {
                try
                {
                    // MaxKeys of 1 is enough because only the presence of a key matters. An
                    // existing bucket with no matching keys falls through to the next bucket.
                    var response = await client.ListObjectsV2Async(new ListObjectsV2Request
                    {
                        BucketName = bucket,
                        Prefix = prefix,
                        MaxKeys = 1,
                    }, cancellationToken).ConfigureAwait(false);

                    if (response.KeyCount > 0)
                    {
                        _logger.Debug("Crawl {WebsiteAuditCrawlId} found in S3 bucket {BucketName}", crawlId, bucket);
                        return (true, bucket, false);
                    }
                }
                catch (AmazonS3Exception e) when (string.Equals(e.ErrorCode, "NoSuchBucket", StringComparison.Ordinal))
                {
                    _logger.Debug("Bucket {BucketName} does not exist", bucket);
                    // Only NoSuchBucket is counted; any other S3 error, such as access denial,
                    // propagates to the caller.
                    missingBuckets++;
                }
            }

            // If both buckets are missing the count is 2 and AllBucketsMissing is true. If one is
            // missing and the other simply holds no keys for the crawl, the count is 1 and the
            // result is (false, null, false).
            return (false, null, missingBuckets == bucketsToTry.Length);
        }

        /// <summary>
        /// Deletes all S3 objects previously uploaded for the given crawl.
        /// The crawl must already be unarchived/download-pending before calling this.
        /// </summary>
        public async Task DeleteArchive(WebsiteAuditCrawl websiteAuditCrawl)
        {
            // The state check runs before the transfer switch, so a crawl in the wrong stage
            // throws even on hosts where nothing would be deleted.
            if (websiteAuditCrawl.ArchiveState is not (Dalrotix.WebsiteAuditor.Abstractions.Archiving.AwsArchiveState.Downloading or Dalrotix.WebsiteAuditor.Abstractions.Archiving.AwsArchiveState.Downloaded))
            {
                throw new InvalidOperationException($"Crawl {websiteAuditCrawl.Id} must be in the download stage before deleting from S3 (ArchiveState: {websiteAuditCrawl.ArchiveState})");
            }

            if (!EnableTransfer)
            {
                return;
            }

            var crawlId = websiteAuditCrawl.Id;
            // Invariant formatting keeps this prefix identical to the "{id}" S3Directory that
            // downloads read.
            var prefix = crawlId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/";

            try
            {
                using var client = new AmazonS3Client(_awsAccessKey, _awsSecretKey, GetRegion());

                var keys = new List<KeyVersion>();
                string? continuationToken = null;
                // Collects every page of keys before deleting anything. S3 returns at most 1000
                // keys per page, and the continuation token is followed until IsTruncated is no
                // longer true.
                do
                {
                    var listResponse = await client.ListObjectsV2Async(new ListObjectsV2Request
                    {
                        BucketName = _bucketName,
                        Prefix = prefix,
                        ContinuationToken = continuationToken,
                    }).ConfigureAwait(false);

                    if (listResponse.S3Objects != null)
                    {
                        keys.AddRange(listResponse.S3Objects.Select(o => new KeyVersion { Key = o.Key }));
                    }

                    continuationToken = listResponse.IsTruncated == true ? listResponse.NextContinuationToken : null;
                } while (continuationToken != null);

                if (keys.Count == 0)
                {
                    _logger.Information("No objects under {Bucket}/{Prefix} for crawl {WebsiteAuditCrawlId} — nothing to delete", _bucketName, prefix, crawlId);
                    return;
                }

                var deleted = 0;
                // Batches of 1000 match the per-request key limit of S3 DeleteObjects, so 2500
                // keys go out as 1000, 1000 and 500.
                foreach (var batch in keys.Chunk(1000))
                {
                    var batchList = batch.ToList();
                    DeleteObjectsResponse response;
                    try
                    {
                        // Quiet mode makes the response list only failed keys, which is why the
                        // counting below subtracts errors from the batch size.
                        response = await client.DeleteObjectsAsync(new DeleteObjectsRequest
                        {
                            BucketName = _bucketName,
                            Objects = batchList,
                            Quiet = true,
                        }).ConfigureAwait(false);
                    }
                    catch (DeleteObjectsException ex) when (ex.Response != null)
                    {
                        // A partial failure raises DeleteObjectsException carrying the response.
                        // Taking its Response lets the per-key errors be counted and logged, and
                        // the remaining batches still run.
                        response = ex.Response;
                    }

                    // Holds the number of failed keys in the batch. With 3 failures in the final
                    // 500-key batch, deleted grows by 497, and the summary reports 2497/2500.
                    var deletedThisBatch = response.DeleteErrors?.Count ?? 0;
                    deleted += batchList.Count - deletedThisBatch;
                    if (response.DeleteErrors != null)
                    {
                        foreach (var failure in response.DeleteErrors)
                        {
                            _logger.Error("Failed to delete {BucketName}/{ObjectName} for crawl {WebsiteAuditCrawlId}: {S3ErrorCode} {S3ErrorMessage}",
                                    _bucketName, failure.Key, crawlId, failure.Code, failure.Message);
                        }
                    }
                }

                _logger.Information("Deleted {Count}/{Total} objects under {Bucket}/{Prefix} for crawl {WebsiteAuditCrawlId}",
                        deleted, keys.Count, _bucketName, prefix, crawlId);
            }
            catch (AmazonS3Exception e) when (string.Equals(e.ErrorCode, "NoSuchBucket", StringComparison.Ordinal))
            {
                // A missing bucket, like any other exception below, is logged and not thrown, so
                // callers see DeleteArchive complete normally whether or not anything was removed.
                _logger.Fatal(e, "Bucket {Bucket} does not exist (crawl {WebsiteAuditCrawlId}) — configuration error", _bucketName, crawlId);
            }
            catch (Exception e)
            {
                _logger.Error(e, "An error occurred whilst deleting archive for crawl {WebsiteAuditCrawlId} in bucket {BucketName}", crawlId, _bucketName);
            }
        }

        public async Task DownloadWebsiteAuditCrawlsAsync()
        {
            if (!EnableTransfer)
            {
                return;
            }

            _logger.Debug("Fetching WebsiteAuditCrawls to Download");
            try
            {
                // LegacyAwsArchiveService decides which crawls are returned; this method only
                // transfers them and records their state.
                var websiteAuditCrawls = _archiveService.FetchWebsiteAuditCrawlsArchivedToDownload();
                if (websiteAuditCrawls.Count == 0)
                {
                    _logger.Debug("No WebsiteAuditCrawls to Download");
                    return;
                }

                _logger.Debug("{Count} WebsiteAuditCrawls to download", websiteAuditCrawls.Count);

                // One client serves every crawl in the pass, while each crawl gets its own
                // TransferUtility, disposed after its download.
                using var client = new AmazonS3Client(_awsAccessKey, _awsSecretKey, GetRegion());
                foreach (var websiteAuditCrawl in websiteAuditCrawls)
                {
                    _logger.Debug("Downloading archived crawl {Url} {WebsiteAuditCrawlId}", websiteAuditCrawl.Url, websiteAuditCrawl.Id);
                    // Each crawl has its own try block, so a failed download is logged and the
                    // loop moves on. That crawl stays Downloading with the last saved percentage.
                    try
                    {
                        // The crawl is marked Downloading before the transfer starts, so
                        // DeleteArchive will accept it even if the download then fails.
                        websiteAuditCrawl.CompletionPercentage = 0;
                        websiteAuditCrawl.ArchiveState = Dalrotix.WebsiteAuditor.Abstractions.Archiving.AwsArchiveState.Downloading;
                        _archiveService.UpdateWebsiteAuditCrawlState(websiteAuditCrawl);

                        using (var transferUtility = new TransferUtility(client))
                        {
                            // S3Directory is the crawl id, so every key under "{id}/" is written
                            // beneath DataDirectoryPath with its relative path kept.
                            var request = new TransferUtilityDownloadDirectoryRequest
                            {
                                BucketName              = _bucketName,
                                DownloadFilesConcurrently = true,
                                LocalDirectory          = websiteAuditCrawl.DataDirectoryPath,
                                S3Directory             = websiteAuditCrawl.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            };

                            // The progress handler is attached only when Debug logging is enabled.
                            // With Debug off, CompletionPercentage stays 0 until the crawl is
                            // marked Downloaded.
                            if (_logger.IsEnabled(Serilog.Events.LogEventLevel.Debug))
                            {
                                request.DownloadedDirectoryProgressEvent += (_, args) =>
                                {
                                    // Skips events before any bytes arrive, and avoids dividing by
                                    // zero when the total is not yet known.
                                    if (args.TransferredBytes == 0 || args.TotalBytes == 0)
                                    {
                                        return;
                                    }

                                    // Only whole multiples of ten are saved. 4500 of 10000 bytes
                                    // gives 45 and is skipped, while 5000 gives 50 and is saved.
                                    // Math.Round on a decimal rounds halves to even, so 9.5%
                                    // becomes 10 and is saved.
                                    var percentage = (int)Math.Round((decimal)args.TransferredBytes / args.TotalBytes * 100, 0);
                                    if (percentage % 10 == 0)
                                    {
                                        websiteAuditCrawl.CompletionPercentage = percentage;
                                        _archiveService.UpdateWebsiteAuditCrawlState(websiteAuditCrawl);
                                        _logger.Debug("Downloaded {Percentage}% of {Url} {WebsiteAuditCrawlId}", percentage, websiteAuditCrawl.Url, websiteAuditCrawl.Id);
                                    }
                                };
                            }

                            await transferUtility.DownloadDirectoryAsync(request).ConfigureAwait(false);
                        }


                        // On success the crawl is flagged unarchived and Downloaded, and
                        // AwsArchiveDateTime becomes today's date plus ArchiveDaysDefault, for
                        // example 30 days ahead. Both the crawl and its parent audit are then
                        // updated.
                        websiteAuditCrawl.AwsUnArchived = true;
                        websiteAuditCrawl.ArchiveState = Dalrotix.WebsiteAuditor.Abstractions.Archiving.AwsArchiveState.Downloaded;
                        websiteAuditCrawl.AwsArchiveDateTime = DateTime.Today.AddDays(Settings.ArchiveDaysDefault);
                        _archiveService.UpdateWebsiteAuditCrawlState(websiteAuditCrawl);
                        _archiveService.UpdateWebsiteAuditState(websiteAuditCrawl.WebsiteAuditId, Dalrotix.WebsiteAuditor.Abstractions.Archiving.AwsArchiveState.Downloaded);

                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, "An error occurred whilst downloading {WebsiteAuditCrawlUrl}", websiteAuditCrawl.Url);
                    }
                }
            }
            catch (Exception e)
            {
                // Reached only when fetching the crawl list or creating the client fails;
                // per-crawl errors are handled inside the loop.
                _logger.Error(e, "An error occurred whilst downloading archived crawls from bucket {BucketName}", _bucketName);
            }
        }

        public static void Cancel()
        {
        }

        /// <summary>
        /// Uploads all files in directory.
        /// </summary>
        public async Task<bool> UploadFolderRecursive(string url, DirectoryInfo directory, string bucketName,
            string directoryName, Action<int> percentageDone)
        {
            if (!EnableTransfer)
            {
                return true;
            }

            // Files in the current folder are uploaded before any subfolder. The first failing
            // level stops the walk, so later subfolders are not attempted.
            if (!await UploadFiles(url, directory.GetFiles(), bucketName, directoryName, percentageDone).ConfigureAwait(false))
            {
                return false;
            }

            foreach (var subDirectory in directory.GetDirectories())
            {
                // Builds the key prefix from the parent prefix: "123" with subfolder "pages"
                // becomes "123/pages", while an empty prefix gives just "pages".
                var directoryForUploading = string.Empty;
                if (!directoryName.IsNullOrEmpty())
                {
                    directoryForUploading += directoryName + "/" + subDirectory.Name;
                }
                else
                {
                    directoryForUploading = subDirectory.Name;
                }

                // Tests the whole accumulated path, ignoring case, so "123/exports" or
                // "123/MyExports" is skipped along with everything beneath it.
                if (directoryForUploading.Contains("EXPORTS", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!await UploadFolderRecursive(url, subDirectory, bucketName, directoryForUploading, percentageDone).ConfigureAwait(false))
                {
                    return false;
                }
            }

            return true;
        }

        private async Task<bool> UploadFiles(string url, FileInfo[] files, string bucketName, string directoryName, Action<int> percentageDone)
        {
            if (!EnableTransfer)
            {
                return true;
            }

            var success = true;
            // A new client is created for each folder. A failed file is logged and the loop
            // continues, so the result is false if any file failed, but the remaining files are
            // still attempted.
            using var client = new AmazonS3Client(_awsAccessKey, _awsSecretKey, GetRegion());

            _logger.Debug("{Url} Uploading {NumberOfFiles} Files to {BucketName}", url, files.Length, bucketName);
            foreach (var file in files)
            {
                try
                {
                    _logger.Debug("{Url} Uploading {FilePath} to {BucketName}", url, file.FullName, bucketName);
                    // The sharing flags let other processes keep writing to or deleting the file
                    // while it is read for upload.
                    var strm = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                    await using (strm.ConfigureAwait(false))
                    {
                        strm.Position = 0;
                        using var transferUtility = new TransferUtility(client);
                        var mimeType = UriMimeTyperMapper.GetMimeType(file.FullName, "application/octet-stream");
                        // The final Key is assigned below from the folder prefix and the file
                        // name.
                        var uploadRequest = new TransferUtilityUploadRequest
                        {
                            InputStream = strm,
                            Key = mimeType,
                            ContentType = mimeType,
                            BucketName = bucketName,
                            StorageClass = S3StorageClass.GlacierInstantRetrieval,
                            ServerSideEncryptionMethod = ServerSideEncryptionMethod.None,
                        };

                        if (directoryName.IsNullOrEmpty())
                        {
                            uploadRequest.Key = file.Name.TrimStart('/').TrimEnd('/') ?? "";
                        }
                        else
                        {
                            // Folder "123/pages" and file "a.html" give the key
                            // "123/pages/a.html"; files at the top level use only their name.
                            uploadRequest.Key = directoryName + "/" + file.Name.TrimStart('/').TrimEnd('/');
                        }

                        await transferUtility.UploadAsync(uploadRequest).ConfigureAwait(false);
                        await uploadRequest.InputStream.DisposeAsync().ConfigureAwait(false);
                    }

                    _logger.Debug("{Url} Uploaded {FilePath} to {BucketName}", url, file.FullName, bucketName);
                }
                catch (AmazonS3Exception e)
                {
                    _logger.Error(e, "AWS File Upload Exception for {FilePath}", file.FullName);
                    success = false;
                }
                catch (Exception e)
                {
                    _logger.Error(e, "AWS File Upload Exception for {FilePath}", file.FullName);
                    success = false;
                }
            }

            return success;
        }

        private RegionEndpoint GetRegion()
        {
            var region = StaticServiceProvider.Common.DalrotixConfig.AwsRegion;
            // The config region takes precedence. The settings region is used only when the config
            // value is null, not empty, and archiving is enabled, so an empty config region skips
            // it and falls through to eu-west-2.
            if (region is null && Settings.EnableArchiving)
            {
                region = Settings.AwsRegion;
            }

            if (region.IsNotNullOrEmpty())
            {
                try
                { 
                    // A name that makes GetBySystemName throw is ignored, and the method falls
                    // back to eu-west-2.
                    return RegionEndpoint.GetBySystemName(region);
                }
                catch
                {
                    // ignore
                }
            }

            return RegionEndpoint.EUWest2;
        }
    }
}
