/*
 * Checks S3 export settings and probes whether given credentials can write to a bucket.
 * TestWriteAccessAsync first requires all four parameters to be non-empty. It then splits the
 * endpoint into host part and HTTPS flag, and asks the Minio client whether the bucket exists.
 * Only when that check maps to Ok does it upload a temp file under a fixed probe key and remove
 * that object again after a successful upload. The two mapping methods turn every client outcome
 * into one S3PermissionCheckResult. The local temp file is deleted in a finally block, and a
 * failed delete is only logged.
 */
using Serilog;
using System;
using Dalrotix.Minio.Client;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrotix.Core.Exporting;

public class S3Helper
{
    /// <summary>
    /// A fixed key, so each probe writes and then removes the same object in the bucket.
    /// </summary>
    public const string PermissionProbeObjectName = ".dalrotix-permission-check";

    public static S3EndpointInfo GetS3EndpointInfo(string endpoint)
    {
        var secure = false;
        if (endpoint.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            secure = false;
        }
        else if (endpoint.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            secure = true;
        }
        else
        {
            throw new Exception("Endpoint must start with http:// or https://");
        }

        var endpointSpan = endpoint.AsSpan()[(secure ? "https://" : "http://").Length..];

        return new S3EndpointInfo(endpointSpan.ToString(), secure);
    }

    /// <summary>
    /// True only when all four are non-null and non-empty; whitespace-only strings still count as
    /// set.
    /// </summary>
    public static bool S3ExportingParametersSet(string? endpoint, string? bucket, string? accessKey, string? secretKey)
    {
        return
            string.IsNullOrEmpty(endpoint) == false &&
            string.IsNullOrEmpty(bucket) == false &&
            string.IsNullOrEmpty(accessKey) == false &&
            string.IsNullOrEmpty(secretKey) == false;
    }

    /// <summary>
    ///     Validates endpoint and credentials can reach the bucket. Uploads and removes a small probe object
    ///     to check write access.
    /// </summary>
    public static async Task<S3PermissionCheckResult> TestWriteAccessAsync(
        string? endpoint,
        string? bucket,
        string? accessKey,
        string? secretKey,
        ILogger logger,
        CancellationToken cancellationToken = default)
    {
        // The null-forgiving operators below rely on this check having passed.
        if (S3ExportingParametersSet(endpoint, bucket, accessKey, secretKey) == false)
        {
            return S3PermissionCheckResult.MissingParameters;
        }

        S3EndpointInfo endpointInfo;
        try
        {
            endpointInfo = GetS3EndpointInfo(endpoint!);
        }
        catch (Exception ex)
        {
            // A malformed endpoint is reported as ConnectionError instead of propagating the
            // exception.
            logger.Warning(ex, "Invalid S3 endpoint {S3Endpoint}", endpoint);
            return S3PermissionCheckResult.ConnectionError;
        }

        var options = new MinioApiClientOptions
        {
            Endpoint = endpointInfo.Endpoint,
            Https = endpointInfo.Secure,
            AccessKey = accessKey!,
            SecretKey = secretKey!,
        };

        using var minioApiClient = new MinioApiClient(logger, options);

        // The bucket check runs before any write, so a missing bucket or denied bucket access is
        // reported distinctly from a denied upload.
        var bucketResult = MapBucketExistsResult(await minioApiClient.BucketExistsAsync(bucket!, cancellationToken).ConfigureAwait(false));
        if (bucketResult != S3PermissionCheckResult.Ok)
        {
            return bucketResult;
        }

        string? probeFilePath = null;
        try
        {
            // GetTempFileName already creates the file on disk, so the finally block must clean it
            // up even if the write below fails.
            probeFilePath = Path.GetTempFileName();
            await File.WriteAllTextAsync(probeFilePath, "dalrotix-permission-check", cancellationToken).ConfigureAwait(false);

            var uploadResult = await minioApiClient.UploadObjectAsync(bucket!, probeFilePath, PermissionProbeObjectName, cancellationToken).ConfigureAwait(false);
            // The removal's result is ignored, so the returned status reflects only the upload.
            if (uploadResult == UploadObjectResult.Success)
            {
                await minioApiClient.RemoveObjectAsync(bucket!, PermissionProbeObjectName, cancellationToken).ConfigureAwait(false);
            }

            return MapUploadResult(uploadResult);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Unexpected error probing S3 write access to {BucketName}", bucket);
            return S3PermissionCheckResult.Error;
        }
        finally
        {
            // Wrapped so that a failure to delete cannot replace the result already being
            // returned.
            try
            {
                if (!string.IsNullOrEmpty(probeFilePath) && File.Exists(probeFilePath))
                {
                    File.Delete(probeFilePath);
                }
            }
            catch (Exception ex)
            {
                logger.Warning(ex, "Failed to delete local probe temp file {Path}", probeFilePath);
            }
        }
    }

    /// <summary>
    /// MinioClientError is folded into ConnectionError, and any unlisted value becomes Error.
    /// </summary>
    public static S3PermissionCheckResult MapUploadResult(UploadObjectResult result)
    {
        return result switch
        {
            UploadObjectResult.Success => S3PermissionCheckResult.Ok,
            UploadObjectResult.AccessDenied => S3PermissionCheckResult.WriteAccessDenied,
            UploadObjectResult.ConnectionError => S3PermissionCheckResult.ConnectionError,
            UploadObjectResult.MinioClientError => S3PermissionCheckResult.ConnectionError,
            UploadObjectResult.InvalidBucketName => S3PermissionCheckResult.InvalidBucketName,
            _ => S3PermissionCheckResult.Error,
        };
    }

    /// <summary>
    /// Access denied here becomes BucketAccessDenied, kept separate from the WriteAccessDenied that
    /// the upload step produces.
    /// </summary>
    public static S3PermissionCheckResult MapBucketExistsResult(BucketExistsResult result)
    {
        return result switch
        {
            BucketExistsResult.Exists => S3PermissionCheckResult.Ok,
            BucketExistsResult.NotFound => S3PermissionCheckResult.BucketNotFound,
            BucketExistsResult.InvalidBucketName => S3PermissionCheckResult.InvalidBucketName,
            BucketExistsResult.AccessDenied => S3PermissionCheckResult.BucketAccessDenied,
            BucketExistsResult.ConnectionError => S3PermissionCheckResult.ConnectionError,
            _ => S3PermissionCheckResult.Error,
        };
    }
}
