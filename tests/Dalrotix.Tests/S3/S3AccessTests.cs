/*
 * Starts an S3StandIn over a fresh temporary folder, then checks the write-access probe, uploads,
 * bucket checks and the bucket list against it. Buckets appear as subfolders of _root: only
 * "exports" is created, so "no-such-bucket" is missing. xUnit makes a new instance for each test,
 * so each test gets its own folder and its own server.
 */
using Dalrotix.Core.Exporting;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Minio.Client;
using Dalrotix.Stubs.S3;
using Serilog;
using Xunit;

namespace Dalrotix.Tests.S3;

/// <summary>
/// The S3 export settings check (S3Helper.TestWriteAccessAsync, behind TestS3Access) and the bucket list
/// (MinioApiClient.ListBucketsAsync, behind GetS3BucketList) against the S3 stand-in on 127.0.0.1.
/// </summary>
public sealed class S3AccessTests : IAsyncLifetime
{
    private const string AccessKey = "dalrotix-access";
    private const string SecretKey = "dalrotix-secret";

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each instance gets its own folder
    /// name.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "dalrotix-s3-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// No sinks are configured, so log events from the code under test are dropped.
    /// </summary>
    private readonly ILogger _logger = new LoggerConfiguration().CreateLogger();
    private S3StandIn _s3 = null!;

    public async Task InitializeAsync()
    {
        // The bucket folder has to exist before the server starts, for "exports" to be listed and
        // writable.
        Directory.CreateDirectory(Path.Combine(_root, "exports"));
        _s3 = await S3StandIn.StartAsync(_root, AccessKey, SecretKey);
    }

    public async Task DisposeAsync()
    {
        await _s3.DisposeAsync();
        // The server is disposed first, then the recursive delete removes the folder together with
        // anything uploaded into it.
        Directory.Delete(_root, true);
    }

    private Task<S3PermissionCheckResult> TestWriteAccess(string bucket, string accessKey = AccessKey, string? endpoint = null)
        => S3Helper.TestWriteAccessAsync(endpoint ?? "http://" + _s3.Endpoint, bucket, accessKey, SecretKey, _logger);

    /// <summary>
    /// MinioApiClient takes the endpoint without a scheme, unlike S3Helper above.
    /// </summary>
    private MinioApiClient Client(string secretKey = SecretKey)
        => new(_logger, new MinioApiClientOptions { Endpoint = _s3.Endpoint, AccessKey = AccessKey, SecretKey = secretKey });

    [Fact]
    public async Task Write_access_is_ok_and_the_probe_object_is_removed()
    {
        Assert.Equal(S3PermissionCheckResult.Ok, await TestWriteAccess("exports"));
        // An empty bucket folder shows that the probe object was deleted again after the write.
        Assert.Empty(Directory.GetFiles(Path.Combine(_root, "exports")));
    }

    [Fact]
    public async Task Uploaded_file_is_stored_in_the_bucket()
    {
        var file = Path.Combine(_root, "InternalUrls.csv");
        await File.WriteAllTextAsync(file, "Address,Status Code\nhttp://127.0.0.1/,200\n");
        using var client = Client();

        Assert.Equal(UploadObjectResult.Success, await client.UploadObjectAsync("exports", file, "audits/InternalUrls.csv"));
        // The slash in the object key becomes a nested folder, audits, inside the bucket folder.
        Assert.Equal(await File.ReadAllTextAsync(file), await File.ReadAllTextAsync(Path.Combine(_root, "exports", "audits", "InternalUrls.csv")));
    }

    [Fact]
    public async Task Missing_bucket_is_BucketNotFound_and_stops_the_auto_export()
    {
        Assert.Equal(S3PermissionCheckResult.BucketNotFound, await TestWriteAccess("no-such-bucket"));

        // The auto S3 export (AutoS3ExportsProcess) checks the bucket through S3Exporter first and saves this error on the crawl.
        using var client = Client();
        var check = await new S3Exporter(null!, client, "no-such-bucket", new WebsiteAuditCrawl(), _logger).BucketExistsAsync();
        Assert.True(check.IsFailure);
        Assert.Equal("Bucket does not exist or cannot be found.", check.Error.Description);
    }

    [Fact]
    public async Task Wrong_access_key_is_BucketAccessDenied()
        => Assert.Equal(S3PermissionCheckResult.BucketAccessDenied, await TestWriteAccess("exports", accessKey: "someone-else"));

    [Fact]
    public async Task Endpoint_without_scheme_is_a_connection_error()
        => Assert.Equal(S3PermissionCheckResult.ConnectionError, await TestWriteAccess("exports", endpoint: _s3.Endpoint));

    [Fact]
    public async Task Bucket_list_names_the_stored_buckets_and_refuses_a_wrong_secret()
    {
        using var client = Client();
        var listed = await client.ListBucketsAsync();
        Assert.Equal(ListBucketsResult.Success, listed.ResultStatus);
        Assert.Equal(["exports"], listed.Result.Select(b => b.Name));

        using var wrongSecret = Client("wrong-secret");
        var refused = await wrongSecret.ListBucketsAsync();
        Assert.Equal(ListBucketsResult.InvalidCredentials, refused.ResultStatus);
        // On refusal, Result is an empty list rather than null.
        Assert.Empty(refused.Result);
    }
}
