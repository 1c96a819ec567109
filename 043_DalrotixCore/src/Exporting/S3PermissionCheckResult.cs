/*
 * Permission check outcomes numbered 0 to 7, with Error at 99; None (0) is the default.
 */
namespace Dalrotix.Core.Exporting;

public enum S3PermissionCheckResult
{
    None = 0,

    Ok = 1,

    MissingParameters = 2,

    BucketNotFound = 3,

    InvalidBucketName = 4,

    WriteAccessDenied = 5,

    ConnectionError = 6,

    BucketAccessDenied = 7,

    Error = 99,
}
