/*
 * Wraps a single MinIO SDK client so that callers can create, check, remove and list buckets, and
 * upload, remove and list objects, without handling SDK exceptions themselves. The constructor
 * trims and validates the endpoint and credentials, then builds the one client that every
 * operation shares. MakeBucketAsync and RemoveBucketAsync first call BucketExistsAsync and
 * translate its status into their own enum, so a failure seen during the existence check returns
 * early without a second server call. Each operation catches specific SDK exceptions and turns
 * them into named statuses. Any other exception is logged at a level chosen by IsRemoteFailure and
 * returns that operation's catch-all Error value. Dispose releases the shared client once.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

using Serilog;

using Minio;
using Minio.ApiEndpoints;
using Minio.DataModel.Args;
using Minio.Exceptions;

namespace Dalrotix.Minio.Client;

/// <summary>
/// .NET Client for accessing Minio S3.
/// </summary>
public sealed class MinioApiClient : IDisposable
{
    /// <summary>
    /// Set by Dispose after the client is released, so a second Dispose call does nothing.
    /// </summary>
    private bool _isDisposed;

    /// <summary>
    /// Assigned in the constructor with this class attached as log context; every operation logs
    /// its failures through it.
    /// </summary>
    private readonly ILogger _logger;
    /// <summary>
    /// Built once in the constructor and shared by every operation; Dispose releases it.
    /// </summary>
    private readonly IMinioClient _minio;

    /// <summary>
    /// Initializes a new instance of <see cref="MinioApiClient" />.
    /// </summary>
    public MinioApiClient(ILogger logger, MinioApiClientOptions options)
    {
        // Both arguments are checked before anything is read from options, so a null argument
        // throws ArgumentNullException rather than a NullReferenceException.
        ArgumentNullException.ThrowIfNull(logger, nameof(logger));
        ArgumentNullException.ThrowIfNull(options, nameof(options));

        // The null-conditional Trim keeps a missing value as null so that ValidateOptions reports
        // it, and strips surrounding spaces, e.g. " localhost:9000 " becomes "localhost:9000"; a
        // value of only spaces trims to empty and is rejected.
        var endpoint = options.Endpoint?.Trim();
        var accessKey = options.AccessKey?.Trim();
        var secretKey = options.SecretKey?.Trim();

        // Runs before the logger and client are assigned, so invalid options throw
        // ArgumentException and no client is ever built.
        ValidateOptions(endpoint, accessKey, secretKey);

        // ForContext(GetType()) attaches this class as the source context to every event this
        // instance logs.
        _logger = logger.ForContext(GetType());

        // The null-forgiving operators rest on ValidateOptions having rejected null and empty
        // values. WithSSL picks the scheme from options.Https, which is why the endpoint itself
        // must not carry one.
        _minio = new MinioClient()
            .WithEndpoint(endpoint!)
            .WithCredentials(accessKey!, secretKey!)
            .WithSSL(options.Https)
            .Build();
    }

    /// <summary>
    /// Validate the options.
    /// </summary>
    private static void ValidateOptions(string? endpoint, string? accessKey, string? secretKey)
    {
        // Validation.
        ArgumentException.ThrowIfNullOrEmpty(endpoint);
        // ThrowIfNullOrEmpty captures the argument expression, so the exception names the failing
        // value, e.g. accessKey.
        ArgumentException.ThrowIfNullOrEmpty(accessKey);
        ArgumentException.ThrowIfNullOrEmpty(secretKey);

        // Both earlier checks passed, so endpoint is non-null and at least one character long;
        // this is what makes the [^1] index below valid.
        var endpointSpan = endpoint.AsSpan();
        if (endpointSpan.Contains("http://", StringComparison.OrdinalIgnoreCase) ||
            endpointSpan.Contains("https://", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Endpoint cannot start with 'http://' or 'https://'");
        }

        // Rejects a trailing slash, e.g. "localhost:9000/", while "localhost:9000" passes.
        if (endpointSpan[^1] == '/')
        {
            throw new ArgumentException("Endpoint cannot end with '/'");
        }
    }

    /// <summary>
    /// Creates a bucket asynchronously.
    /// </summary>
    public async Task<MakeBucketResult> MakeBucketAsync(
        string bucketName,
        CancellationToken cancellationToken = default)
    {
        // The try block covers the existence check, the switch and the create call. An exception
        // from any of these, including the one thrown in the switch's default branch, reaches the
        // catches below.
        try
        {
            // Check the status of the bucket.
            var bucketExistsStatus = await BucketExistsAsync(bucketName, cancellationToken);

            // Only NotFound falls through to creation. Every other status returns at once, and no
            // create request is sent in those cases. ServerResponseError has no counterpart in
            // MakeBucketResult, so it becomes Error.
            switch (bucketExistsStatus)
            {
                case BucketExistsResult.None:
                    return MakeBucketResult.Error;

                case BucketExistsResult.Exists:
                    return MakeBucketResult.AlreadyExists;

                case BucketExistsResult.InvalidBucketName:
                    return MakeBucketResult.InvalidBucketName;

                case BucketExistsResult.ConnectionError:
                    return MakeBucketResult.ConnectionError;

                case BucketExistsResult.AccessDenied:
                    return MakeBucketResult.AccessDenied;

                case BucketExistsResult.ServerResponseError:
                    return MakeBucketResult.Error;

                case BucketExistsResult.MinioClientError:
                    return MakeBucketResult.MinioClientError;

                case BucketExistsResult.Error:
                    return MakeBucketResult.Error;

                case BucketExistsResult.NotFound:
                    break; // (Do nothing - we can make a bucket!)

                default:
                    // This is thrown inside the try block, so the general catch below handles it.
                    // Because it is not a remote failure, it is logged at error level and the
                    // method returns Error. It can only be reached by a value outside the enum's
                    // named members, e.g. (BucketExistsResult)7.
                    throw new ArgumentOutOfRangeException(
                        $"BucketExistsResult is not valid for {bucketName} when trying to make it.");
            }

            // Make the bucket.
            var args = new MakeBucketArgs()
                .WithBucket(bucketName);

            // If this call returns without an exception, the bucket counts as created; no response
            // value is examined.
            await _minio.MakeBucketAsync(args, cancellationToken);

            return MakeBucketResult.Created;
        }
        catch (InvalidBucketNameException invalidBucketNameException)
        {
            _logger.Warning(
                invalidBucketNameException,
                "Failed to create bucket {BucketName}: invalid bucket name",
                bucketName); // We might not care too much since we can enforce this on the secrets.
            return MakeBucketResult.InvalidBucketName;
        }
        catch (ConnectionException connectionException)
        {
            _logger.Warning(
                connectionException,
                "Failed to create bucket {BucketName}: connection error",
                bucketName);
            return MakeBucketResult.ConnectionError;
        }
        catch (AccessDeniedException accessDeniedException)
        {
            _logger.Warning(
                accessDeniedException,
                "Failed to create bucket {BucketName}: access denied",
                bucketName);
            return MakeBucketResult.AccessDenied;
        }
        catch (RedirectionException redirectionException)
        {
            // RedirectionException is caught only in this method, so ServerRedirect is the one
            // status that no other operation produces.
            _logger.Warning(
                redirectionException,
                "Failed to create bucket {BucketName}: redirection error",
                bucketName);
            return MakeBucketResult.ServerRedirect;
        }
        catch (InternalClientException internalClientException)
        {
            _logger.Warning(
                internalClientException,
                "Failed to create bucket {BucketName}: internal client error",
                bucketName);
            return MakeBucketResult.MinioClientError;
        }
        catch (Exception exception)
        {
            // SDK, HTTP, timeout and cancellation failures are logged as warnings, and anything
            // else as an error. Either way the exception is swallowed, so even a cancelled token
            // ends with an Error result rather than a thrown OperationCanceledException.
            if (IsRemoteFailure(exception))
            {
                _logger.Warning(
                    exception,
                    "Failed to create bucket {BucketName}",
                    bucketName);
            }
            else
            {
                _logger.Error(
                    exception,
                    "Failed to create bucket {BucketName}",
                    bucketName);
            }
        }

        // Reached only after the general catch; every other path returns from inside the try block
        // or from a specific catch.
        return MakeBucketResult.Error;
    }

    /// <summary>
    /// Removes a bucket asynchronously.
    /// </summary>
    public async Task<RemoveBucketResult> RemoveBucketAsync(
        string bucketName,
        CancellationToken cancellationToken = default)
    {
        // Follows the same pattern as MakeBucketAsync: check first, translate the status, then act
        // only when the check allows it.
        try
        {
            // Check the status of the bucket.
            var bucketExistsStatus = await BucketExistsAsync(bucketName, cancellationToken);

            // Only Exists proceeds to removal. NotFound returns BucketNotFound at once, and unlike
            // in MakeBucketAsync, ServerResponseError keeps its own status here.
            switch (bucketExistsStatus)
            {
                case BucketExistsResult.NotFound:
                    return RemoveBucketResult.BucketNotFound;

                case BucketExistsResult.InvalidBucketName:
                    return RemoveBucketResult.InvalidBucketName;

                case BucketExistsResult.ConnectionError:
                    return RemoveBucketResult.ConnectionError;

                case BucketExistsResult.AccessDenied:
                    return RemoveBucketResult.AccessDenied;

                case BucketExistsResult.ServerResponseError:
                    return RemoveBucketResult.ServerResponseError;

                case BucketExistsResult.MinioClientError:
                    return RemoveBucketResult.MinioClientError;

                case BucketExistsResult.None:
                    return RemoveBucketResult.Error;

                case BucketExistsResult.Error:
                    return RemoveBucketResult.Error;

                case BucketExistsResult.Exists:
                    break; // (Do nothing - we can remove a bucket!)

                default:
                    // As in MakeBucketAsync, this throw is caught by the method's general catch
                    // and ends as a logged Error.
                    throw new ArgumentOutOfRangeException(
                        $"BucketExistsResult is not valid for {bucketName} when trying to remove it.");
            }


            // Remove the bucket.
            var args = new RemoveBucketArgs()
                .WithBucket(bucketName);
            // Completion without an exception counts as removal; any failure reported by the
            // server comes back as one of the exceptions caught below.
            await _minio.RemoveBucketAsync(args, cancellationToken);

            return RemoveBucketResult.Removed;
        }
        catch (InvalidBucketNameException invalidBucketNameException)
        {
            _logger.Warning(
                invalidBucketNameException,
                "Failed to remove bucket {BucketName}: invalid bucket name",
                bucketName); // We might not care too much since we can enforce this on the secrets.
            return RemoveBucketResult.InvalidBucketName;
        }
        catch (ConnectionException connectionException)
        {
            _logger.Warning(
                connectionException,
                "Failed to remove bucket {BucketName}: connection error",
                bucketName);
            return RemoveBucketResult.ConnectionError;
        }
        catch (AccessDeniedException accessDeniedException)
        {
            _logger.Warning(
                accessDeniedException,
                "Failed to remove bucket {BucketName}: access denied",
                bucketName);
            return RemoveBucketResult.AccessDenied;
        }
        catch (ErrorResponseException errorResponseException)
        {
            _logger.Warning(
                errorResponseException,
                "Failed to remove bucket {BucketName}: server error",
                bucketName);
            return RemoveBucketResult.ServerResponseError;
        }
        catch (InternalClientException internalClientException)
        {
            _logger.Warning(
                internalClientException,
                "Failed to remove bucket {BucketName}: internal client error",
                bucketName);
            return RemoveBucketResult.MinioClientError;
        }
        catch (BucketNotFoundException bucketNotFoundException)
        {
            // Produces the same status as a NotFound from the existence check, so callers get one
            // value whether the check or the removal call reported the bucket as absent.
            _logger.Warning(
                bucketNotFoundException,
                "Failed to remove bucket {BucketName}: bucket not found",
                bucketName);
            return RemoveBucketResult.BucketNotFound;
        }
        catch (Exception exception)
        {
            if (IsRemoteFailure(exception))
            {
                _logger.Warning(
                    exception,
                    "Failed to remove bucket {BucketName}",
                    bucketName);
            }
            else
            {
                _logger.Error(
                    exception,
                    "Failed to remove bucket {BucketName}",
                    bucketName);
            }
        }

        // Reached only when the general catch has run.
        return RemoveBucketResult.Error;
    }

    /// <summary>
    /// Checks the existence of a bucket asynchronously.
    /// </summary>
    public async Task<BucketExistsResult> BucketExistsAsync(
        string bucketName,
        CancellationToken cancellationToken = default)
    {
        // Called directly by callers and also by MakeBucketAsync and RemoveBucketAsync, whose
        // switches depend on every status this method can return.
        try
        {
            var args = new BucketExistsArgs()
                .WithBucket(bucketName);
            // The SDK's boolean maps to Exists or NotFound; the await is inside the try block, so
            // failures of the request reach the catches below instead of the caller.
            return await _minio.BucketExistsAsync(args, cancellationToken)
                ? BucketExistsResult.Exists
                : BucketExistsResult.NotFound;
        }
        catch (InvalidBucketNameException invalidBucketNameException)
        {
            _logger.Warning(
                invalidBucketNameException,
                "Failed to find bucket {BucketName}: invalid bucket name",
                bucketName);
            return BucketExistsResult.InvalidBucketName; // We might not care too much since we can enforce this on the secrets.
        }
        catch (ConnectionException connectionException)
        {
            _logger.Warning(
                connectionException,
                "Failed to find bucket {BucketName}: connection error",
                bucketName);
            return BucketExistsResult.ConnectionError;
        }
        catch (AccessDeniedException accessDeniedException)
        {
            _logger.Warning(
                accessDeniedException,
                "Failed to find bucket {BucketName}: access denied",
                bucketName);
            return BucketExistsResult.AccessDenied;
        }
        catch (ErrorResponseException errorResponseException)
        {
            _logger.Warning(
                errorResponseException,
                "Failed to find bucket {BucketName}: server error",
                bucketName);
            return BucketExistsResult.ServerResponseError;
        }
        catch (InternalClientException internalClientException)
        {
            _logger.Warning(
                internalClientException,
                "Failed to find bucket {BucketName}: internal client error",
                bucketName);
            return BucketExistsResult.MinioClientError;
        }
        catch (Exception exception)
        {
            // Same level choice as the other operations; the method then falls through to Error.
            if (IsRemoteFailure(exception))
            {
                _logger.Warning(
                    exception,
                    "Failed to find bucket {BucketName}",
                    bucketName);
            }
            else
            {
                _logger.Error(
                    exception,
                    "Failed to find bucket {BucketName}",
                    bucketName);
            }
        }

        // Only the general catch leads here; named failures return their own status.
        return BucketExistsResult.Error;
    }

    /// <summary>
    /// Lists the buckets asynchronously.
    /// </summary>
    public async Task<Results<Collection<global::Minio.DataModel.Bucket>, ListBucketsResult>> ListBucketsAsync(
        CancellationToken cancellationToken = default)
    {
        // Every path returns a Results pair with a non-null collection; callers must read
        // ResultStatus, because an empty Result alone cannot tell an account with no buckets from
        // a failure.
        try
        {
            var response = await _minio.ListBucketsAsync(cancellationToken);

            // A null response or null bucket list becomes an empty collection and is still
            // reported as Success.
            var buckets = response?.Buckets ?? [];

            return new Results<Collection<global::Minio.DataModel.Bucket>, ListBucketsResult>(
                buckets,
                ListBucketsResult.Success);
        }
        catch (InvalidBucketNameException invalidBucketNameException)
        {
            // Logged at error level, while the other named failures in this method log warnings.
            _logger.Error(
                invalidBucketNameException,
                "Failed to list buckets, invalid bucket name");
            return new Results<Collection<global::Minio.DataModel.Bucket>, ListBucketsResult>(
                [],
                ListBucketsResult.InvalidBucketName); // We might not care too much since we can enforce this on the secrets.
        }
        catch (ConnectionException connectionException)
        {
            _logger.Warning(
                connectionException,
                "Failed to list buckets, connection error");
            return new Results<Collection<global::Minio.DataModel.Bucket>, ListBucketsResult>(
                [],
                ListBucketsResult.ConnectionError);
        }
        catch (AccessDeniedException accessDeniedException)
        {
            _logger.Warning(
                accessDeniedException,
                "Failed to list buckets, access denied");
            return new Results<Collection<global::Minio.DataModel.Bucket>, ListBucketsResult>(
                [],
                ListBucketsResult.AccessDenied);
        }
        catch (AuthorizationException authorizationException)
        {
            // The SDK throws this for a server's InvalidAccessKeyId or SignatureDoesNotMatch.
            _logger.Warning(
                authorizationException,
                "Failed to list buckets, invalid credentials");

            return new Results<Collection<global::Minio.DataModel.Bucket>, ListBucketsResult>(
                [],
                ListBucketsResult.InvalidCredentials);
        }
        catch (UnexpectedMinioException unexpectedMinioException) when (
                        string.Equals(
                            unexpectedMinioException.Response?.Code,
                            "AccessDenied",
                            StringComparison.OrdinalIgnoreCase))
        {
            // The filter admits only an UnexpectedMinioException whose server response code equals
            // "AccessDenied" ignoring case, and reports it as PermissionDenied, which is separate
            // from AccessDeniedException's AccessDenied. Any other code, or a null Response, skips
            // this catch and is handled by a later one.
            _logger.Warning(
                unexpectedMinioException,
                "Failed to list buckets, permission denied");

            return new Results<Collection<global::Minio.DataModel.Bucket>, ListBucketsResult>(
                [],
                ListBucketsResult.PermissionDenied);
        }
        catch (MalFormedXMLException malformedXmlException)
        {
            _logger.Warning(
                malformedXmlException,
                "Failed to list buckets, server error");

            // A response body the SDK could not parse as XML is reported as
            // InvalidEndpointResponse rather than as a connection failure.
            return new Results<Collection<global::Minio.DataModel.Bucket>, ListBucketsResult>(
                [],
                ListBucketsResult.InvalidEndpointResponse);
        }
        catch (InternalClientException internalClientException)
        {
            _logger.Warning(
                internalClientException,
                "Failed to list buckets, internal client error");

            return new Results<Collection<global::Minio.DataModel.Bucket>, ListBucketsResult>(
                [],
                ListBucketsResult.MinioClientError);
        }
        catch (Exception exception)
        {
            if (IsRemoteFailure(exception))
            {
                _logger.Warning(
                    exception,
                    "Failed to list buckets");
            }
            else
            {
                _logger.Error(
                    exception,
                    "Failed to list buckets");
            }
        }

        // Reached only after the general catch, again with an empty collection so that Result is
        // never null.
        return new Results<Collection<global::Minio.DataModel.Bucket>, ListBucketsResult>(
            [],
            ListBucketsResult.Error);
    }

    /// <summary>
    /// Uploads an object from a file to a bucket asynchronously.
    /// </summary>
    public async Task<UploadObjectResult> UploadObjectAsync(
        string bucketName,
        string filePath,
        string objectName,
        CancellationToken cancellationToken = default)
    {
        // The object's content comes from the file at filePath. The objectName passed to
        // WithObject sets the key in the bucket, so the two need not match.
        try
        {
            var args = new PutObjectArgs()
                .WithBucket(bucketName)
                .WithObject(objectName)
                .WithFileName(filePath);

            // The response is checked explicitly below, because a call that does not throw still
            // counts as a failure unless the server answered 200.
            var response = await _minio.PutObjectAsync(args, cancellationToken);
            // A null response is treated as a failure and logged without an exception object,
            // because none exists on this path.
            if (response is null)
            {
                _logger.Warning(
                    "Failed to upload object {ObjectName} to bucket {BucketName}: null response from server",
                    objectName,
                    bucketName);

                return UploadObjectResult.Error;
            }

            // Only HttpStatusCode.OK counts as success. Any other code, e.g. 204, returns Error
            // and is included in the log.
            if (response.ResponseStatusCode != System.Net.HttpStatusCode.OK)
            {
                _logger.Warning(
                    "Failed to upload object {ObjectName} to bucket {BucketName}: unexpected response code from server {ResponseStatusCode}",
                    objectName,
                    bucketName,
                    response.ResponseStatusCode);

                return UploadObjectResult.Error;
            }

            return UploadObjectResult.Success;
        }
        catch (InvalidBucketNameException invalidBucketNameException)
        {
            _logger.Warning(
                invalidBucketNameException,
                "Failed to upload object {ObjectName} to bucket {BucketName}: invalid bucket name",
                objectName,
                bucketName);
            return UploadObjectResult.InvalidBucketName; // We might not care too much since we can enforce this on the secrets.
        }
        catch (InvalidObjectNameException invalidObjectNameException)
        {
            _logger.Warning(
                invalidObjectNameException,
                "Failed to upload object {ObjectName} to bucket {BucketName}: invalid object name",
                objectName,
                bucketName);
            return UploadObjectResult.InvalidObjectName; // We might not care too much since we can enforce this.
        }
        catch (EntityTooLargeException entityTooLargeException)
        {
            _logger.Warning(
                entityTooLargeException,
                "Failed to upload object {ObjectName} to bucket {BucketName}: entity too large",
                objectName,
                bucketName);
            return UploadObjectResult.EntityTooLarge;
        }
        catch (ConnectionException connectionException)
        {
            _logger.Warning(
                connectionException,
                "Failed to upload object {ObjectName} to bucket {BucketName}: connection error",
                objectName,
                bucketName);
            return UploadObjectResult.ConnectionError;
        }
        catch (AccessDeniedException accessDeniedException)
        {
            _logger.Warning(
                accessDeniedException,
                "Failed to upload object {ObjectName} to bucket {BucketName}: access denied",
                objectName,
                bucketName);
            return UploadObjectResult.AccessDenied;
        }
        catch (UnexpectedMinioException unexpectedMinioException) when (
                        string.Equals(
                            unexpectedMinioException.Response?.Code,
                            "AccessDenied",
                            StringComparison.OrdinalIgnoreCase))
        {
            // As in ListBucketsAsync, only a response code of "AccessDenied" in any case matches.
            // Here it maps to the same AccessDenied status as AccessDeniedException, so callers
            // see one value for both.
            _logger.Warning(
                unexpectedMinioException,
                "Failed to upload object {ObjectName} to bucket {BucketName}: access denied",
                objectName,
                bucketName);
            return UploadObjectResult.AccessDenied;
        }
        catch (InternalClientException internalClientException)
        {
            _logger.Warning(
                internalClientException,
                "Failed to upload object {ObjectName} to bucket {BucketName}: internal client error",
                objectName,
                bucketName);

            return UploadObjectResult.MinioClientError;
        }
        catch (Exception exception)
        {
            // An exception outside the listed types, from the SDK or from reading the file, is
            // logged and falls through to Error.
            if (IsRemoteFailure(exception))
            {
                _logger.Warning(
                    exception,
                    "Failed to upload object {ObjectName} to bucket {BucketName}",
                    objectName,
                    bucketName);
            }
            else
            {
                _logger.Error(
                    exception,
                    "Failed to upload object {ObjectName} to bucket {BucketName}",
                    objectName,
                    bucketName);
            }
        }

        // Reached only after the general catch.
        return UploadObjectResult.Error;
    }

    /// <summary>
    /// Deletes one object by bucket and key. No existence check is made first, unlike
    /// RemoveBucketAsync, so the result reflects only what the SDK call returned or threw.
    /// </summary>
    public async Task<RemoveObjectResult> RemoveObjectAsync(
        string bucketName,
        string objectName,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var args = new RemoveObjectArgs()
                .WithBucket(bucketName)
                .WithObject(objectName);

            // Completion without an exception is reported as Success; nothing is read from the
            // call's result.
            await _minio.RemoveObjectAsync(args, cancellationToken);

            return RemoveObjectResult.Success;
        }
        catch (InvalidBucketNameException invalidBucketNameException)
        {
            _logger.Warning(
                invalidBucketNameException,
                "Failed to remove object {ObjectName} from bucket {BucketName}: invalid bucket name",
                objectName,
                bucketName);
            return RemoveObjectResult.InvalidBucketName; // We might not care too much since we can enforce this on the secrets.
        }
        catch (InvalidObjectNameException invalidObjectNameException)
        {
            _logger.Warning(
                invalidObjectNameException,
                "Failed to remove object {ObjectName} from bucket {BucketName}: invalid object name",
                objectName,
                bucketName);
            return RemoveObjectResult.InvalidObjectName; // We might not care too much since we can enforce this.
        }
        catch (ConnectionException connectionException)
        {
            _logger.Warning(
                connectionException,
                "Failed to remove object {ObjectName} from bucket {BucketName}: connection error",
                objectName,
                bucketName);
            return RemoveObjectResult.ConnectionError;
        }
        catch (AccessDeniedException accessDeniedException)
        {
            _logger.Warning(
                accessDeniedException,
                "Failed to remove object {ObjectName} from bucket {BucketName}: access denied",
                objectName,
                bucketName);
            return RemoveObjectResult.AccessDenied;
        }
        catch (InternalClientException internalClientException)
        {
            _logger.Warning(
                internalClientException,
                "Failed to remove object {ObjectName} from bucket {BucketName}: internal client error",
                objectName,
                bucketName);

            return RemoveObjectResult.MinioClientError;
        }
        catch (Exception exception)
        {
            // The same level choice as the other operations, followed by the catch-all Error
            // below.
            if (IsRemoteFailure(exception))
            {
                _logger.Warning(
                    exception,
                    "Failed to remove object {ObjectName} from bucket {BucketName}",
                    objectName,
                    bucketName);
            }
            else
            {
                _logger.Error(
                    exception,
                    "Failed to remove object {ObjectName} from bucket {BucketName}",
                    objectName,
                    bucketName);
            }
        }

        return RemoveObjectResult.Error;
    }

    /// <summary>
    /// Collects the whole recursive listing of a bucket into memory and returns it together with a
    /// status, using the same Results pair as ListBucketsAsync.
    /// </summary>
    public async Task<Results<Collection<global::Minio.DataModel.Item>, ListObjectsResult>> ListObjectsAsync(
        string bucketName,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var args = new ListObjectsArgs()
                .WithBucket(bucketName)
                .WithRecursive(true); // We want all items found, even those in "sub-directories".
            
            // The listing is an async sequence, so requests are made as it is enumerated. Failures
            // therefore surface from MoveNextAsync below, still inside the try block.
            var minioItems = _minio.ListObjectsEnumAsync(args, cancellationToken);
            var items = new Collection<global::Minio.DataModel.Item>();
            // A null sequence leaves the collection empty, and the method still reports Success.
            if (minioItems is not null)
            {
                // await using disposes the enumerator even when MoveNextAsync throws. Cancellation
                // relies on the token given to ListObjectsEnumAsync, since GetAsyncEnumerator
                // receives none.
                await using var enumerator = minioItems.GetAsyncEnumerator();
                while (await enumerator.MoveNextAsync())
                {
                    var item = enumerator.Current;
                    // Items are buffered as they arrive. If enumeration fails partway, the catches
                    // return a new empty collection, so any items already gathered are discarded.
                    items.Add(item);
                }
            }

            return new Results<Collection<global::Minio.DataModel.Item>, ListObjectsResult>(
                items,
                ListObjectsResult.Success);
        }
        catch (InvalidBucketNameException invalidBucketNameException)
        {
            _logger.Warning(
                invalidBucketNameException,
                "Failed to list objects in bucket {BucketName}: invalid bucket name",
                bucketName);

            // As in the other failure branches, the collection is empty and only ResultStatus
            // tells callers what went wrong.
            return new Results<Collection<global::Minio.DataModel.Item>, ListObjectsResult>(
                [],
                ListObjectsResult.InvalidBucketName); // We might not care too much since we can enforce this on the secrets.
        }
        catch (ConnectionException connectionException)
        {
            _logger.Warning(
                connectionException,
                "Failed to list objects in bucket {BucketName}: connection error",
                bucketName);
            return new Results<Collection<global::Minio.DataModel.Item>, ListObjectsResult>(
                [],
                ListObjectsResult.ConnectionError);
        }
        catch (AccessDeniedException accessDeniedException)
        {
            _logger.Warning(
                accessDeniedException,
                "Failed to list objects in bucket {BucketName}: access denied",
                bucketName);
            return new Results<Collection<global::Minio.DataModel.Item>, ListObjectsResult>(
                [],
                ListObjectsResult.AccessDenied);
        }
        catch (MalFormedXMLException malformedXmlException)
        {
            _logger.Warning(
                malformedXmlException,
                "Failed to list objects in bucket {BucketName}: server error",
                bucketName);

            return new Results<Collection<global::Minio.DataModel.Item>, ListObjectsResult>(
                [],
                ListObjectsResult.InvalidEndpointResponse);
        }
        catch (InternalClientException internalClientException)
        {
            _logger.Warning(
                internalClientException,
                "Failed to list objects in bucket {BucketName}: internal client error",
                bucketName);

            return new Results<Collection<global::Minio.DataModel.Item>, ListObjectsResult>(
                [],
                ListObjectsResult.MinioClientError);
        }
        catch (Exception exception)
        {
            if (IsRemoteFailure(exception))
            {
                _logger.Warning(
                    exception,
                    "Failed to list objects in bucket {BucketName}",
                    bucketName);
            }
            else
            {
                _logger.Error(
                    exception,
                    "Failed to list objects in bucket {BucketName}",
                    bucketName);
            }
        }

        // Reached only after the general catch.
        return new Results<Collection<global::Minio.DataModel.Item>, ListObjectsResult>(
            [],
            ListObjectsResult.Error);
    }

    /// <summary>
    /// Determines if the exception is a remote failure.
    /// </summary>
    private static bool IsRemoteFailure(Exception exception)
        =>
        (exception is MinioException) ||
        (exception is MalFormedXMLException) ||
        (exception is HttpRequestException) ||
        (exception is TimeoutException) ||
        (exception is OperationCanceledException);

    /// <summary>
    /// Dispose the resources.
    /// </summary>
    public void Dispose()
    {
        // Guards against a second release of the shared client; repeated Dispose calls are
        // harmless.
        if (!_isDisposed)
        {
            _minio.Dispose();
            // Set only after _minio.Dispose returns, so if that call throws, the flag stays false
            // and a later Dispose tries again.
            _isDisposed = true;
        }
    }
}
