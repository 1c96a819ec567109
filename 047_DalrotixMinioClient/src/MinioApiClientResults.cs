using Minio.DataModel;

namespace Dalrotix.Minio.Client;

/// <summary>
/// <see cref="MinioApiClient" /> results.
/// </summary>
public class Results<TResult, TResultStatus>
{
    /// <summary>
    /// The dataset of <see cref="TResult" />.
    /// </summary>
    public TResult Result { get; set; }

    /// <summary>
    /// The results of the operation.
    /// </summary>
    public TResultStatus ResultStatus { get; set; }

    /// <summary>
    /// Result and ResultStatus are set together; the client methods always pass a non-null
    /// collection, empty on failure.
    /// </summary>
    public Results(TResult result, TResultStatus resultStatus)
    {
        Result = result;
        ResultStatus = resultStatus;
    }
}

/// <summary>
/// Bucket exists results.
/// </summary>
public enum BucketExistsResult
{
    /// <summary>
    /// Not returned by BucketExistsAsync; if it arrives anyway, MakeBucketAsync and
    /// RemoveBucketAsync both treat it as Error.
    /// </summary>
    None = 0,                    // Unknown result.

    Exists = 1,                  // Operation successful: Bucket found.
    /// <summary>
    /// MakeBucketAsync only creates a bucket after this result.
    /// </summary>
    NotFound = 2,                // Operation successful: Didn't find a bucket - this is different than success removing a bucket.
    InvalidBucketName = 3,       // Operation failed: Invalid bucket name.
    /// <summary>
    /// MakeBucketAsync turns this into Error because MakeBucketResult has no matching value.
    /// </summary>
    ServerResponseError = 4,     // Operation failed: Non-specific server error

    ConnectionError = 100,       // Operation failed: Bucket is not accessible.
    AccessDenied = 101,          // Operation failed: Operation not permitted.
    MinioClientError = 102,      // Operation failed: MinIO issue.

    Error = 999,                 // Operation failed: Catch-all error.
}

/// <summary>
/// List bucket results.
/// </summary>
public enum ListBucketsResult
{
    None = 0,                    // Unknown result.
    Success = 1,                 // Operation successful: List of buckets found.

    InvalidBucketName = 2,       // Operation failed: Invalid bucket name.
    InvalidEndpointResponse = 3, // Operation failed: Invalid response from the endpoint.

    ConnectionError = 100,       // Operation failed: Buckets are not accessible.
    AccessDenied = 101,          // Operation failed: Listing buckets not permitted.
    MinioClientError = 102,      // Operation failed: MinIO issue.
    /// <summary>
    /// Set when an unexpected SDK exception carries the server code "AccessDenied"; AccessDenied is
    /// used for AccessDeniedException.
    /// </summary>
    PermissionDenied = 103,      // Operation failed: Permission denied.
    InvalidCredentials = 104,    // Operation failed: The access key or secret key is incorrect.

    Error = 999,                 // Operation failed: Catch-all error.
}

/// <summary>
/// List object results.
/// </summary>
public enum ListObjectsResult
{
    None = 0,                    // Unknown result.
    Success = 1,                 // Operation successful: List of objects found in bucket.

    InvalidBucketName = 2,       // Operation failed: Invalid bucket name.
    InvalidEndpointResponse = 3, // Operation failed: Invalid response from the endpoint.

    ConnectionError = 100,       // Operation failed: Bucket is not accessible.
    AccessDenied = 101,          // Operation failed: Listing objects in the bucket not permitted.
    MinioClientError = 102,      // Operation failed: MinIO issue.

    Error = 999,                 // Operation failed: Catch-all error.
}

/// <summary>
/// Make bucket results.
/// </summary>
public enum MakeBucketResult
{
    None = 0,                    // Unknown result.
    Created = 1,                 // Operation successful: Bucket created.
    /// <summary>
    /// Taken from the existence check before creation, so no create call was made.
    /// </summary>
    AlreadyExists = 2,           // Operation failed: Another bucket with the same name already exists.
    InvalidBucketName = 3,       // Operation failed: Invalid bucket name.
    /// <summary>
    /// The value 4 is not used in this enum.
    /// </summary>
    ServerRedirect = 5,          // Operation failed: Server redirection.

    ConnectionError = 100,       // Operation failed: Bucket is not accessible.
    AccessDenied = 101,          // Operation failed: Creation in the bucket not permitted.
    MinioClientError = 102,      // Operation failed: MinIO issue.

    Error = 999,                 // Operation failed: Catch-all error.
}

/// <summary>
/// Remove bucket results.
/// </summary>
public enum RemoveBucketResult
{
    None = 0,                    // Unknown result.
    Removed = 1,                 // Operation successful: Bucket removed.
    /// <summary>
    /// Taken from the existence check before removal, or from a BucketNotFoundException raised
    /// during removal.
    /// </summary>
    BucketNotFound = 2,          // Operation successful: Didn't find a bucket to remove - this is different than success removing a bucket.
    InvalidBucketName = 3,       // Operation failed: Invalid bucket name.
    /// <summary>
    /// The value 4 is not used in this enum.
    /// </summary>
    ServerResponseError = 5,     // Operation failed: Non-specific server error

    ConnectionError = 100,       // Operation failed: Bucket is not accessible.
    AccessDenied = 101,          // Operation failed: Deletion in the bucket not permitted.
    MinioClientError = 102,      // Operation failed: MinIO issue.

    Error = 999,                 // Operation failed: Catch-all error.
}

/// <summary>
/// Remove object results.
/// </summary>
public enum RemoveObjectResult
{
    None = 0,                    // Unknown result.
    Success = 1,                 // Operation successful: Object removed.

    InvalidBucketName = 2,       // Operation failed: Invalid bucket name.
    InvalidObjectName = 3,       // Operation failed: Invalid object name.

    ConnectionError = 100,       // Operation failed: Bucket is not accessible.
    AccessDenied = 101,          // Operation failed: Delete object in the bucket not permitted.
    MinioClientError = 102,      // Operation failed: MinIO issue.

    Error = 999,                 // Operation failed: Catch-all error.
}

/// <summary>
/// Upload object results.
/// </summary>
public enum UploadObjectResult
{
    None = 0,                    // Unknown result.
    Success = 1,                 // Operation successful: Object uploaded.

    InvalidBucketName = 2,       // Operation failed: Invalid bucket name.
    InvalidObjectName = 3,       // Operation failed: Invalid object name.
    EntityTooLarge = 4,          // Operation failed: Entity too large.

    ConnectionError = 100,       // Operation failed: Bucket is not accessible.
    /// <summary>
    /// Also returned when the server sends the code "AccessDenied" in an unexpected SDK exception.
    /// </summary>
    AccessDenied = 101,          // Operation failed: Put object in the bucket not permitted.
    MinioClientError = 102,      // Operation failed: MinIO issue.

    Error = 999,                 // Operation failed: Catch-all error.
}
