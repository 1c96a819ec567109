/*
 * Base class for Quartz archive jobs that work with Amazon S3. Subclasses implement Execute. The
 * constructor takes the logger and config from StaticServiceProvider and builds an ArchiveService,
 * so each job instance opens its own writeable database session. CanConnectToAmazonS3 chooses or
 * creates a bucket and stores its name in BucketName. DeleteArchiveAsync then uses that stored
 * name as its target. GetRegion supplies the region for every S3 client built here.
 */
using System.Globalization;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Amazon.S3.Util;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Statics;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Archiving;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Quartz;
using ILogger = Serilog.ILogger;

namespace Dalrotix.Core.Archive.Jobs;

public abstract class AbstractArchiveJob : IJob
{
    public abstract Task Execute(IJobExecutionContext context);

    public ILogger Logger { get; }

    public ArchiveService ArchiveService { get; }

    public DalrotixConfig DalrotixConfig { get; }

    /// <summary>
    /// BucketName stays null until CanConnectToAmazonS3 stores a name. That method also resets it
    /// to null when the alternative bucket belongs to another owner.
    /// </summary>
    public string? BucketName { get; set; }

    public AbstractArchiveJob()
    {
        Logger = StaticServiceProvider.Common.Logger;
        DalrotixConfig = StaticServiceProvider.Common.DalrotixConfig;
        ArchiveService = new ArchiveService(Logger);
    }

    /// <summary>
    /// With ServerId 7, the method tries "cloud-backups-7" first. If that bucket is missing, or
    /// fails the ownership check, it moves to the alternative name with no log. An owned
    /// alternative is used. An alternative owned by someone else gives false. A missing alternative
    /// is created.
    /// </summary>
    public async ValueTask<bool> CanConnectToAmazonS3()
    {
        try
        {
            // Credentials are checked before any client is built, so missing keys return false
            // without any call to S3.
            if (DalrotixConfig.AwsAccessKey.IsNullOrEmpty()
                || DalrotixConfig.AwsSecretKey.IsNullOrEmpty()
               )
            {
                const string message = "AWS credentials missing from AwsArchiveClient when running method: CanConnectToAmazonS3";
                Logger.Fatal(new Exception(message), message);
                return false;
            }

            var bucketName = $"cloud-backups-{DalrotixConfig.ServerId}";

            using var s3Client = new AmazonS3Client(DalrotixConfig.AwsAccessKey, DalrotixConfig.AwsSecretKey, GetRegion());
            using var transferUtility = new TransferUtility(s3Client);
            if (await AmazonS3Util.DoesS3BucketExistV2Async(transferUtility.S3Client, bucketName))
            {
                // BucketOwnedByDalrotix can throw exceptions whose message lacks "denied". The
                // outer catch turns those into false.
                if (await BucketOwnedByDalrotix(transferUtility, bucketName))
                {
                    Logger?.Information($"Using S3 Bucket {bucketName}");
                    BucketName = bucketName;
                    return true;
                }
            }

            var alternativeBucketName = $"dalrotix-server-cloud-backups-{DalrotixConfig.ServerId}";
            if (await AmazonS3Util.DoesS3BucketExistV2Async(transferUtility.S3Client, alternativeBucketName))
            {
                if (await BucketOwnedByDalrotix(transferUtility, alternativeBucketName))
                {
                    Logger?.Information($"Using S3 Bucket {alternativeBucketName}");
                    BucketName = alternativeBucketName;
                    return true;
                }

                Logger?.Fatal(new Exception($"Bucket name {alternativeBucketName} exists, but is not owned by Dalrotix."),
                    $"Cloud Archive Failure: Bucket name {alternativeBucketName} exists, but is not owned by Dalrotix.");

                // The name is cleared explicitly so that a value stored by an earlier call on this
                // instance does not remain.
                BucketName = null;
                return false;
            }

            //The bucket doesn't exist so create it.
            try
            {
                // UseClientRegion creates the bucket in the region that GetRegion gave the client.
                await transferUtility.S3Client.PutBucketAsync(new PutBucketRequest
                {
                    BucketName = alternativeBucketName,
                    UseClientRegion = true
                });

                BucketName = alternativeBucketName;
            }
            catch (Exception e)
            {
                Logger?.Fatal(e,$"Cloud Archive Failure: Could not create a new bucket called {alternativeBucketName}.");
            }

            // Success is read back from BucketName. The create step sets it only when
            // PutBucketAsync returns without throwing.
            return !string.IsNullOrEmpty(BucketName);
        }
        catch (Exception e)
        {
            {
                // Any other failure, including a non-"denied" exception from the ownership check,
                // is logged as an error and reported as false.
                Logger?.Error(e,"Error occurred whilst checking can connect to amazon s3");
                return false;
            }
        }
    }

    /// <summary>
    /// Returns true when the ownership call succeeds with ExpectedBucketOwner set to
    /// AwsStatics.AccountId, or finds no ownership controls. A message containing "denied" gives
    /// false; any other exception propagates to the caller.
    /// </summary>
    public static async Task<bool> BucketOwnedByDalrotix(TransferUtility transferUtility, string originalBucketName)
    {
        try
        {
            // The response is not used; only whether the call throws matters. With
            // ExpectedBucketOwner set, S3 rejects the request when the bucket belongs to a
            // different account.
            var s3OwnershipResponse = await transferUtility.S3Client.GetBucketOwnershipControlsAsync(
                new GetBucketOwnershipControlsRequest
                {
                    BucketName = originalBucketName,
                    ExpectedBucketOwner = AwsStatics.AccountId
                });

            return true;
        }
        catch (AmazonS3Exception s3Ex) when (string.Equals(s3Ex.ErrorCode, "OwnershipControlsNotFoundError", StringComparison.Ordinal))
        {
            // The owner check passed; the bucket simply has no ownership controls configured.
            return true;
        }
        catch (Exception e) when (e.Message.IndexOf("denied", StringComparison.OrdinalIgnoreCase) >
                                  -1) //If We receive a 403 forbidden from AWS.
        {
            return false;
        }
    }

    public async ValueTask DeleteArchiveAsync(WebsiteAuditCrawl websiteAuditCrawl, CancellationToken cancellationToken = default)
    {
        // Enum values are compared numerically, so only states at or above ArchivedAndOnlineOnly
        // reach S3; lower states return with no log.
        if (websiteAuditCrawl.ArchiveState < AwsArchiveState.ArchivedAndOnlineOnly)
        {
            return;
        }

        try
        {
            Logger.Information(
                "[AbstractArchiveJob.DeleteArchiveAsync] Deleting audit in S3 Bucket: {BucketName} AuditId: {WebsiteAuditCrawlId}",
                BucketName, websiteAuditCrawl.Id);

            // A new client is built for each call and disposed when the method returns.
            using var s3Client = new AmazonS3Client(DalrotixConfig.AwsAccessKey, DalrotixConfig.AwsSecretKey,
                GetRegion());

            // The object key is the crawl Id formatted with the invariant culture, so Id 1234
            // gives the key "1234" on any server culture.
            var request = await s3Client.DeleteObjectAsync(BucketName, websiteAuditCrawl.Id.ToString(CultureInfo.InvariantCulture), cancellationToken);

            if (request.HttpStatusCode != System.Net.HttpStatusCode.OK)
            {
                Logger.Error(
                    "[AbstractArchiveJob.DeleteArchiveAsync] Failed to delete audit in S3 Bucket: {BucketName} AuditId: {WebsiteAuditCrawlId}",
                    BucketName, websiteAuditCrawl.Id);
            }
            

            Logger.Information(
                "[AbstractArchiveJob.DeleteArchiveAsync] Deleted audit in S3 Bucket: {BucketName} AuditId: {WebsiteAuditCrawlId}",
                BucketName, websiteAuditCrawl.Id);
        }
        catch (Exception e)
        {
            // Exceptions are logged and swallowed, so the caller gets no signal that the delete
            // failed.
            Logger.Error(
                e,
                "Error occurred whilst deleting audit in S3 Bucket: {BucketName} AuditId: {WebsiteAuditCrawlId}", BucketName, websiteAuditCrawl.Id);
        }
    }

    public RegionEndpoint GetRegion()
    {
        var regionString = DalrotixConfig.AwsRegion;
        // A null or empty region setting, or any exception from GetBySystemName, falls through to
        // the default endpoint below.
        if (regionString.IsNotNullOrEmpty())
        {
            try
            {
                return RegionEndpoint.GetBySystemName(regionString);
            }
            catch
            {
                //Returned below as fallback
            }
        }

        return RegionEndpoint.EUWest2; //Default to London.
    }
}
