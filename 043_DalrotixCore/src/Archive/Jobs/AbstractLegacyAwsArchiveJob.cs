/*
 * Base for Quartz jobs that work with crawl archives in Amazon S3, sharing a logger, the static
 * config and a LegacyAwsArchiveService built in the constructor. CanConnectToAmazonS3 checks the
 * credentials and then picks a bucket. It first tries the original name, then the newer name, and
 * creates the newer one when neither exists. It stores the choice in BucketName, which
 * DeleteArchiveAsync reads, so a connect call must succeed before any delete. Both methods build
 * their client in the region from GetRegion.
 */
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Amazon.S3.Util;
using Quartz;
using Dalrotix.Core.Statics;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Archiving;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Serilog;
using System;
using System.Threading;
using System.Threading.Tasks;
using Dalrotix.Common.Extensions;

namespace Dalrotix.Core.Archive.Jobs;

public abstract class AbstractLegacyAwsArchiveJob : IJob
{
    /// <summary>
    /// Each concrete job supplies its own work here, and Quartz calls it on schedule.
    /// </summary>
    public abstract Task Execute(IJobExecutionContext context);

    public ILogger Logger { get; }
    public LegacyAwsArchiveService LegacyAwsArchiveService { get; }
    public DalrotixConfig DalrotixConfig { get; }
    /// <summary>
    /// Written only by CanConnectToAmazonS3, and set to null when the newer-name bucket belongs to
    /// another account.
    /// </summary>
    public string? BucketName { get; set; }
    

    protected AbstractLegacyAwsArchiveJob()
    {
        // ForContext(GetType()) tags log entries with the concrete subclass rather than this
        // abstract type.
        Logger = StaticServiceProvider.Common.Logger.ForContext(GetType());
        DalrotixConfig = StaticServiceProvider.Common.DalrotixConfig;
        LegacyAwsArchiveService = new LegacyAwsArchiveService(Logger);
    }

    public async ValueTask<bool> CanConnectToAmazonS3()
    {
        // Both keys are required, so no S3 client is built and no request is sent without them.
        if (DalrotixConfig.AwsAccessKey.IsNullOrEmpty() || DalrotixConfig.AwsSecretKey.IsNullOrEmpty())
        {
            Logger.Fatal(new Exception("AWS credentials missing from AwsArchiveClient when running method: CanConnectToAmazonS3"), "AWS credentials missing for {ServerId}", DalrotixConfig.ServerId);

            return false;
        }

        // "cloud-backups-{ServerId} original bucket naming
        var originalBucketName = $"cloud-backups-{DalrotixConfig.ServerId}";
        using var s3Client = new AmazonS3Client(DalrotixConfig.AwsAccessKey, DalrotixConfig.AwsSecretKey, GetRegion());

        TransferUtility transferUtility = new TransferUtility(s3Client);
        try
        {
            Logger?.Debug("Checking the S3 Bucket {BucketName} exists", originalBucketName);
            // The && short-circuits, so ownership is only queried for a bucket that exists.
            if (await (AmazonS3Util.DoesS3BucketExistV2Async(transferUtility.S3Client, originalBucketName).ConfigureAwait(false)) 
                && (await BucketOwnedByDalrotix(transferUtility, originalBucketName).ConfigureAwait(false)))
            {
                Logger?.Information("Using S3 Bucket {BucketName}", originalBucketName);

                BucketName = originalBucketName;

                return true;
            }

            // Reached both when the original bucket is absent and when it exists under another
            // account, and either way the newer name is tried next.
            Logger?.Debug("S3 Bucket {BucketName} not found", originalBucketName);

            // New bucket naming "dalrotix-server-cloud-backups-{ServerId}"
            var newBucketName = $"dalrotix-server-cloud-backups-{DalrotixConfig.ServerId}";

            Logger?.Debug("Checking the S3 Bucket {BucketName} exists", newBucketName);
            if (await AmazonS3Util.DoesS3BucketExistV2Async(transferUtility.S3Client, newBucketName).ConfigureAwait(false))
            {
                if (await BucketOwnedByDalrotix(transferUtility, newBucketName).ConfigureAwait(false))
                {
                    Logger?.Information("Using S3 Bucket {BucketName}", newBucketName);

                    BucketName = newBucketName;

                    return true;
                }

                // A newer-name bucket held by another account is a hard failure, and no creation
                // is attempted.
                Logger?.Fatal(new Exception("Bucket name " + newBucketName + " exists, but is not owned by Dalrotix."), "Bucket name {BucketName} exists, but is not owned by Dalrotix", newBucketName);       
                BucketName = null;
                return false;
            }

            try
            {
                Logger?.Debug("Creating a new S3 Bucket called {BucketName}", newBucketName);

                // UseClientRegion creates the bucket in the client's region, the one GetRegion
                // returned.
                await transferUtility.S3Client.PutBucketAsync(new PutBucketRequest
                {
                    BucketName = newBucketName,
                    UseClientRegion = true,
                }).ConfigureAwait(false);

                BucketName = newBucketName;
            }
            catch (Exception ex)
            {
                // Creation errors are logged and not rethrown, so the result comes from whether
                // BucketName was set.
                Logger?.Fatal(ex, "Could not create a new bucket called {BucketName}", newBucketName);
            }

            return !string.IsNullOrEmpty(BucketName);
        }
        finally
        {
            transferUtility.Dispose();
        }
    }

    /// <summary>
    /// Returns true if the ownership-controls call succeeds with the expected owner or finds no
    /// ownership controls. An "access denied" message means the bucket belongs to a different
    /// account, and any other error is rethrown.
    /// </summary>
    public static async Task<bool> BucketOwnedByDalrotix(TransferUtility transferUtility, string originalBucketName)
    {
        try
        {
            // With ExpectedBucketOwner set, S3 rejects the request when the bucket's owning
            // account differs from AwsStatics.AccountId.
            await transferUtility.S3Client.GetBucketOwnershipControlsAsync(new GetBucketOwnershipControlsRequest
            {
                BucketName = originalBucketName,
                ExpectedBucketOwner = AwsStatics.AccountId
            }).ConfigureAwait(false);

            return true;
        }
        catch (AmazonS3Exception s3Ex) when (string.Equals(s3Ex.ErrorCode, "OwnershipControlsNotFoundError", StringComparison.Ordinal))
        {
            // The owner check passed; the bucket simply has no ownership controls configured.
            return true;
        }
        catch (Exception ex)
        {
            // This is legit as it indicates bucket is not owned by Dalrotix account
            if (ex.Message.IndexOf("denied", StringComparison.OrdinalIgnoreCase) > -1)
            {
                return false;
            }

            // Errors other than access denied propagate out of CanConnectToAmazonS3 after its
            // finally block disposes the transfer utility.
            throw;
        }
    }

    /// <summary>
    /// Crawls in states below BackedUp have nothing stored and are skipped. BucketName must already
    /// have been set by CanConnectToAmazonS3.
    /// </summary>
    public async ValueTask DeleteArchiveAsync(WebsiteAuditCrawl websiteAuditCrawl, CancellationToken cancellationToken = default)
    {
        // Relies on the enum's numeric order, so every state ordered below BackedUp returns
        // without creating a client.
        if (websiteAuditCrawl.ArchiveState < AwsArchiveState.BackedUp)
        {
            return;
        }

        using var s3Client = new AmazonS3Client(DalrotixConfig.AwsAccessKey, DalrotixConfig.AwsSecretKey, GetRegion());

        // The null-forgiving BucketName! assumes a prior successful connect, and the crawl Id
        // identifies the objects to remove.
        await LegacyAwsArchiveDeleter.DeletePrefixAsync(s3Client, BucketName!, websiteAuditCrawl.Id, Logger, cancellationToken).ConfigureAwait(false);
    }

    public RegionEndpoint GetRegion()
    {
        var region = DalrotixConfig.AwsRegion;

        if (region.IsNotNullOrEmpty())
        {
            try
            {
                // Any exception from the lookup is swallowed and falls through to the default.
                return RegionEndpoint.GetBySystemName(region);
            }
            catch { /* swallow */ }
        }
        
        // Used when AwsRegion is null or empty, or when its lookup threw.
        return RegionEndpoint.EUWest2;
    }
}
