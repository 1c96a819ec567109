namespace Dalrotix.Core.Statics;

/// <summary>
/// The AWS account that owns Dalrotix's archive buckets: the archive clients send it as ExpectedBucketOwner, so S3
/// refuses a bucket of the same name owned by anyone else. Set by Dalrotix__Aws__AccountId; unset, no owner is sent.
/// </summary>
public static class AwsStatics
{
    public static string? AccountId =>
        Environment.GetEnvironmentVariable("Dalrotix__Aws__AccountId") is { Length: > 0 } accountId ? accountId : null;
}
