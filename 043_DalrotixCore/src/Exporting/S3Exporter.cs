/*
 * Exports a crawl's internal URLs to a CSV file and uploads it to an S3 bucket through
 * MinioApiClient, reporting the outcome as a Result rather than an exception. DoS3ExportAsync
 * first calls ExportToFile, which adds an index to the process database and writes the file under
 * the crawl's data directory. It then uploads the file, optionally deletes the local copy and maps
 * the upload result to a user-facing message. BucketExistsAsync checks the bucket the same way
 * without exporting. Progress callbacks reach the export only through the UpdateMessage field,
 * which is read when ExportToFile runs.
 */
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Exports.Csv;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Dalrotix.Minio.Client;

namespace Dalrotix.Core.Exporting;

public sealed class S3Exporter
{
    private readonly IProcessDatabaseSession _processDatabaseSession;
    private readonly MinioApiClient _minioApiClient;
    private readonly string _bucketName;
    private readonly WebsiteAuditCrawl _websiteAuditCrawl;
    private readonly ILogger _logger;

    /// <summary>
    /// Added to the export's own UpdateMessage event in ExportToFile, so it must be set before an
    /// export starts; handlers added to this field afterwards are not seen by a running export.
    /// </summary>
    public Action<string, int, int, int> UpdateMessage;

    public S3Exporter(
        IProcessDatabaseSession processDatabaseSession,
        MinioApiClient minioApiClient,
        string bucketName,
        WebsiteAuditCrawl websiteAuditCrawl,
        ILogger logger)
    {
        _processDatabaseSession = processDatabaseSession;
        _minioApiClient = minioApiClient;
        _bucketName = bucketName;
        _websiteAuditCrawl = websiteAuditCrawl;
        _logger = logger.ForContext(GetType());
    }

    public async Task<Result<UploadObjectResult>> DoS3ExportAsync(bool deleteFileAfterUpload = true, CancellationToken cancellationToken = default)
    {
        UploadObjectResult uploadResult;
        string error;

        // The file name carries the crawl's finish time, or the current local time when the crawl
        // has none, in the form InternalUrls_yyyy_MM_dd_HH_mm_ss.csv.
        var fileName = $"InternalUrls_{_websiteAuditCrawl.Finished ?? DateTime.Now:yyyy_MM_dd_HH_mm_ss}.csv";
        string filePath;
        try
        {
            filePath = ExportToFile(fileName, cancellationToken);
        }
        catch (OperationCanceledException ex)
        {
            // Cancellation during the export returns a failure with the exception message as the
            // code, and no upload is attempted.
            return Result<UploadObjectResult>.Failure(new Error(ex.Message, "Export was cancelled"));
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to export to file for {WebsiteAuditCrawlId}", _websiteAuditCrawl.Id);
            return Result<UploadObjectResult>.Failure(new Error(ex.Message, "Failed to export to file"));
        }

        uploadResult = await UploadFileAsync(filePath, fileName, cancellationToken).ConfigureAwait(false);

        // The local file is removed whatever the upload result was; a failed delete is only logged
        // and does not change the returned result.
        if (deleteFileAfterUpload && File.Exists(filePath))
        {
            try
            {
                _logger.Information("Deleting {FileName} after upload", fileName);
                File.Delete(filePath);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to delete {FileName} after upload", fileName);
            }
        }

        if (uploadResult == UploadObjectResult.Success)
        {
            return Result<UploadObjectResult>.Success(uploadResult);
        }

        // Each failed upload result becomes an Error whose code is the enum name and whose
        // description is text for display; results not listed fall back to the generic message.
        switch (uploadResult)
        {
            case UploadObjectResult.InvalidBucketName:
                error = "The bucket name was invalid.";
                break;
            case UploadObjectResult.InvalidObjectName:
                error = "The upload object name was invalid.";
                break;
            case UploadObjectResult.EntityTooLarge:
                error = "The object to upload was too large.";
                break;
            case UploadObjectResult.AccessDenied:
                error = "Access to the bucket was denied. Please check the S3 Export settings in the audit configuration.";
                break;
            case UploadObjectResult.ConnectionError:
            case UploadObjectResult.MinioClientError:
                error = "There was a problem connecting to the bucket.";
                break;
            default:
                error = "There was a problem uploading to the S3 bucket. Please check the S3 Export settings in the audit configuration and try again. If the problem persists, please contact Dalrotix Support.";
                break;
        }

        return Result<UploadObjectResult>.Failure(new Error(uploadResult.ToString(), error));
    }

    private async Task<UploadObjectResult> UploadFileAsync(string filePath, string fileName, CancellationToken cancellationToken = default)
    {
        _logger.Information("Uploading {FileName} to S3 bucket {BucketName}", fileName, _bucketName);
        var uploadResult = await _minioApiClient.UploadObjectAsync(_bucketName, filePath, fileName, cancellationToken).ConfigureAwait(false);
        _logger.Information("Upload for {FileName} finished. Result was {Result}", fileName, uploadResult);
        return uploadResult;
    }

    internal string ExportToFile(string fileName, CancellationToken cancellationToken = default)
    {
        _logger.Information("Adding required indexes");
        // IF NOT EXISTS lets this run on every export without failing once the index exists.
        _processDatabaseSession.Execute("CREATE INDEX IF NOT EXISTS index_UrlResource_UrlType on UrlResource (UrlType)");

        var hintId = "AllInternalUrls";
        _logger.Information("Exporting {HintId} to file", hintId);

        var export = new HintExportAllUrls(_websiteAuditCrawl, _processDatabaseSession, "AllInternalUrls", true, true, cancellationToken);

        // Adds the current invocation list of UpdateMessage; a null field adds nothing.
        export.UpdateMessage += UpdateMessage;

        // Files go to exports/s3 under the crawl's data directory, which is created if missing.
        var exportPath = Path.Combine(_websiteAuditCrawl.DataDirectoryPath, "exports", "s3");
        exportPath.EnsureDirectoryExists();

        var filePath = Path.Combine(exportPath, fileName);

        export.ExportToFile(filePath);
        _logger.Information("Exported {HintId} to {FilePath}", hintId, filePath);

        return filePath;
    }

    public async Task<Result<BucketExistsResult>> BucketExistsAsync(CancellationToken cancellationToken = default)
    {
        var connectResult = await _minioApiClient.BucketExistsAsync(_bucketName, cancellationToken).ConfigureAwait(false);

        // Only Exists counts as success; NotFound and every other result become a failure with a
        // message.
        if (connectResult == BucketExistsResult.Exists)
        {
            return Result<BucketExistsResult>.Success(BucketExistsResult.Exists);
        }

        string error;
        switch (connectResult)
        {
            case BucketExistsResult.InvalidBucketName:
                error = "The bucket name is invalid.";
                break;
            case BucketExistsResult.AccessDenied:
                error = "Access to the bucket was denied. Please check the S3 Export settings in the audit configuration.";
                break;
            case BucketExistsResult.NotFound:
                error = "Bucket does not exist or cannot be found.";
                break;
            case BucketExistsResult.ConnectionError:
            case BucketExistsResult.Error:
                error = "There was a problem connecting to the bucket.";
                break;
            default:
                error = "There was a problem checking the bucket. Please check the S3 Export settings in the audit configuration and try again. If the problem persists, please contact Dalrotix Support.";
                break;
        }

        return Result<BucketExistsResult>.Failure(new Error(connectResult.ToString(), error));
    }

    /// <summary>
    /// Error.None, with both parts empty, marks the absence of an error; record equality compares
    /// values, so any Error built from two empty strings equals None.
    /// </summary>
    public sealed record Error(string Code, string Description)
    {
        public static readonly Error None = new(string.Empty, string.Empty);
    }

    public sealed class Result<T>
    {
        public bool IsSuccess { get; }
        public bool IsFailure => IsSuccess == false;
        public Error Error { get; }
        public T Value { get; }

        private Result(bool isSuccess, Error error, T value = default)
        {
            // A success must carry Error.None and a failure any other Error, so
            // Failure(Error.None) throws ArgumentException; a failure's Value is always default.
            if ((isSuccess && error != Error.None) || (isSuccess == false && error == Error.None))
            {
                throw new ArgumentException("Invalid error", nameof(error));
            }

            Value = value;
            IsSuccess = isSuccess;
            Error = error;
        }

        public static Result<T> Success(T value) => new(true, Error.None, value);
        public static Result<T> Failure(Error error) => new(false, error);
    }

}
