/*
 * Restores crawls whose legacy archives sit in Amazon S3 to local disk. Execute delegates to
 * UnArchiveAsync, which stops early when legacy archiving is disabled, S3 is unreachable or no
 * crawls are pending; otherwise it walks the pending crawls with one S3 client. For each crawl,
 * the state is saved as Downloading and the S3 folder named by the crawl id is downloaded under
 * the archive directory. The crawl is then promoted to a cloud archive, and the S3 copy is
 * deleted. A failing crawl is marked Error and the loop continues, while cancellation stops the
 * run and propagates.
 */
using Amazon.S3;
using Amazon.S3.Transfer;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Dalrotix.Core.IO;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Archiving;
using Quartz;
using System.Globalization;

namespace Dalrotix.Core.Archive.Jobs;

public sealed class LegacyAwsUnarchiveJob : AbstractLegacyAwsArchiveJob
{
    /// <summary>
    /// Database file name inside each downloaded crawl folder; its full path is handed to
    /// PromoteToCloudArchive.
    /// </summary>
    private const string DatabaseFileName = "data.sb";

    public override async Task Execute(IJobExecutionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        Logger.Information("Starting unarchive audit job execution");
        await UnArchiveAsync(context).ConfigureAwait(false);
        Logger.Information("Unarchive audit job execution completed successfully");
    }

    public async ValueTask UnArchiveAsync(IJobExecutionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        try
        {
            if (!DalrotixConfig.EnableLegacyAwsArchiving)
            {
                Logger.Information("Legacy AWS archiving is disabled, skipping unarchive operation");
                return;
            }

            Logger.Information("Audit un-archive job called");

            // Check connection before proceeding
            var canConnect = await CanConnectToAmazonS3().ConfigureAwait(false);
            // An unreachable S3 endpoint ends the run at Debug level without throwing.
            if (!canConnect)
            {
                Logger.Debug("Failed to connect to Amazon S3, aborting unarchive operation for {ServerId}", DalrotixConfig.ServerId);
                return;
            }

            Logger.Debug("Fetching WebsiteAuditCrawls to download");

            if (!TryGettingAuditsToDownload(out var auditArchivesToDownload))
            {
                Logger.Debug("No audit archives found to download");
                return;
            }

            await ProcessAuditArchivesAsync(auditArchivesToDownload, context).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through untouched. Only other exceptions get the ServerId
            // attached before the rethrow.
            throw;
        }
        catch (Exception exception)
        {
            // Carries the server id on the exception itself, so it travels with the rethrow to the
            // caller.
            exception.Data[nameof(DalrotixConfig.ServerId)] = DalrotixConfig.ServerId;
            throw;
        }
    }

    private async Task ProcessAuditArchivesAsync(List<Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawl> auditArchivesToDownload, IJobExecutionContext context)
    {
        ArgumentNullException.ThrowIfNull(auditArchivesToDownload);
        ArgumentNullException.ThrowIfNull(context);

        // One client, built from the configured keys and region, serves every crawl in this run.
        // It is disposed when the loop ends or returns.
        using var awsClient = new AmazonS3Client(DalrotixConfig.AwsAccessKey, DalrotixConfig.AwsSecretKey, GetRegion());
        foreach (var websiteAuditCrawl in auditArchivesToDownload)
        {
            // Cancellation is checked only between crawls, and a stop request here returns
            // quietly. A request that arrives mid-download surfaces instead as
            // OperationCanceledException from the transfer.
            if (context.CancellationToken.IsCancellationRequested)
            {
                Logger.Information("Cancellation requested, stopping audit archive processing");
                return;
            }

            await ProcessSingleAuditArchiveAsync(websiteAuditCrawl, awsClient, context).ConfigureAwait(false);
        }
    }

    private async Task ProcessSingleAuditArchiveAsync(Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawl websiteAuditCrawl, AmazonS3Client client, IJobExecutionContext context)
    {
        ArgumentNullException.ThrowIfNull(websiteAuditCrawl);
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(context);

        // The path is computed before the try block. A root-escape InvalidOperationException
        // therefore leaves the loop rather than marking the crawl Error.
        var archivePath = BuildCanonicalArchivePath(websiteAuditCrawl);
        var archiveDatabasePath = Path.Combine(archivePath, DatabaseFileName);

        Logger.Information("Downloading AWS Archive: {Url} {WebsiteAuditCrawlId} to {Path}", websiteAuditCrawl.Url, websiteAuditCrawl.Id, archivePath);

        try
        {
            // Reset download progress and update state
            websiteAuditCrawl.CompletionPercentage = 0;
            // Progress is zeroed and the Downloading state saved before any bytes move, so the
            // stored record reflects the transfer while it runs.
            websiteAuditCrawl.ArchiveState = AwsArchiveState.Downloading;
            LegacyAwsArchiveService.UpdateWebsiteAuditCrawlState(websiteAuditCrawl);

            await DownloadArchiveAsync(websiteAuditCrawl, archivePath, client, context).ConfigureAwait(false);
            Logger.Information("Successfully downloaded AWS Archive: {Url} {WebsiteAuditCrawlId}", websiteAuditCrawl.Url, websiteAuditCrawl.Id);

            // Promotion receives the crawl folder, its data.sb path and a Files subfolder, for
            // example <root>/12/345/data.sb and <root>/12/345/Files.
            LegacyAwsArchiveService.PromoteToCloudArchive(websiteAuditCrawl, archivePath, archiveDatabasePath, Path.Combine(archivePath, "Files"));
            // The S3 copy is deleted only after the download and the promotion both succeed. A
            // failure in any of the three steps leads to the Error state below.
            await DeleteArchiveAsync(websiteAuditCrawl, context.CancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException operationCanceledException)
        {
            // Attaches the crawl id, so the cancellation can be traced to the crawl in progress.
            operationCanceledException.Data["WebsiteAuditCrawlId"] = websiteAuditCrawl.Id;
            // Rethrow cancellation unchanged.
            throw;
        }
        catch (Exception exception)
        {
            Logger.Error(exception, "Failed to download archive for audit crawl: {Url} {WebsiteAuditCrawlId}", websiteAuditCrawl.Url, websiteAuditCrawl.Id);

            // Mark as failed
            try
            {
                websiteAuditCrawl.ArchiveState = AwsArchiveState.Error;
                LegacyAwsArchiveService.UpdateWebsiteAuditCrawlState(websiteAuditCrawl);
            }
            catch (Exception updateException)
            {
                // A failure to save the Error state is logged and swallowed, so the remaining
                // crawls still run.
                Logger.Warning(updateException, "Failed to update audit crawl state after download failure for {WebsiteAuditCrawlId}", websiteAuditCrawl.Id);
            }
        }
    }

    private async Task DownloadArchiveAsync(Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawl websiteAuditCrawl, string localDirectory, AmazonS3Client client, IJobExecutionContext context)
    {
        ArgumentNullException.ThrowIfNull(websiteAuditCrawl);
        ArgumentException.ThrowIfNullOrWhiteSpace(localDirectory);
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(context);

        try
        {
            using var transferUtility = new TransferUtility(client);
            // S3Directory is the crawl id as plain invariant digits (345, say). Every object under
            // that prefix in the bucket is fetched into localDirectory, several files at a time.
            var request = new TransferUtilityDownloadDirectoryRequest()
            {
                BucketName = BucketName,
                DownloadFilesConcurrently = true,
                LocalDirectory = localDirectory,
                S3Directory = websiteAuditCrawl.Id.ToString(CultureInfo.InvariantCulture)
            };

            // Only enable debug logging when actually needed
            if (Logger.IsEnabled(Serilog.Events.LogEventLevel.Debug))
            {
                // The progress handler is attached only when Debug logging is enabled. Only then
                // is CompletionPercentage saved during the download.
                SetupDownloadProgressLogging(request, websiteAuditCrawl);
            }

            await transferUtility.DownloadDirectoryAsync(request, context.CancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Tags any failure, cancellation included, with the crawl id before rethrowing to
            // ProcessSingleAuditArchiveAsync.
            ex.Data["WebsiteAuditCrawlId"] = websiteAuditCrawl.Id;
            throw; // Preserve original stack trace
        }
    }

    /// <summary>
    /// Builds the canonical archive destination for a crawl: the configured archive directory + the owning website
    /// audit id + the crawl id.
    /// </summary>
    internal static string BuildCanonicalArchivePath(Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawl websiteAuditCrawl)
    {
        // Resolves the archive directory from the static service collection on each call.
        // IDataDirectories must be registered, or GetRequiredService throws.
        var archiveDirectory = StaticServiceProvider.ServiceCollection.GetRequiredService<IDataDirectories>().ArchiveDirectory;
        return BuildCanonicalArchivePath(archiveDirectory, websiteAuditCrawl);
    }

    /// <summary>
    /// Overload taking the archive directory explicitly. See the other overload for the layout.
    /// </summary>
    internal static string BuildCanonicalArchivePath(string archiveDirectory, Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawl websiteAuditCrawl)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(archiveDirectory);
        ArgumentNullException.ThrowIfNull(websiteAuditCrawl);

        // Guard that the resulting path stays inside the configured archive root.
        var archiveRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(archiveDirectory));
        // Example: archive directory "/data/archive/" trims to "/data/archive". WebsiteAuditId 12
        // with crawl Id 345 then gives "/data/archive/12/345", which passes the prefix check.
        var normalizedArchivePath = Path.GetFullPath(Path.Combine(
            archiveRoot,
            websiteAuditCrawl.WebsiteAuditId.ToString(CultureInfo.InvariantCulture),
            websiteAuditCrawl.Id.ToString(CultureInfo.InvariantCulture)));
        // Appending the separator makes the check reject a sibling such as "/data/archive2". The
        // comparison is ordinal, so it is case-sensitive.
        if (!normalizedArchivePath.StartsWith(archiveRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"[LegacyAwsUnarchiveJob] Canonical archive path '{normalizedArchivePath}' escapes the archive root " +
                $"'{archiveRoot}' for crawl {websiteAuditCrawl.Id}.");
        }

        return normalizedArchivePath;
    }

    /// <summary>
    /// Returns false both when nothing is pending and when the fetch throws. A fetch error is
    /// logged only at Debug level and leaves an empty list.
    /// </summary>
    private bool TryGettingAuditsToDownload(out List<Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawl> auditArchivesToDownload)
    {
        try
        {
            Logger.Debug("Fetching website audit crawls archived for download");
            auditArchivesToDownload = LegacyAwsArchiveService.FetchWebsiteAuditCrawlsArchivedToDownload();

            // Normal idle exit: no archives to un-archive.
            if (auditArchivesToDownload.Count == 0)
            {
                Logger.Information("No WebsiteAuditCrawls found to un-archive");
                return false;
            }

            Logger.Information("Found {Count} WebsiteAuditCrawls to un-archive", auditArchivesToDownload.Count);
            return true;
        }
        catch (Exception websiteAuditCrawlExceptionWrapper)
        {
            Logger.Debug(websiteAuditCrawlExceptionWrapper, "Error occurred while fetching audit crawls to download for {ServerId}", DalrotixConfig.ServerId);
            auditArchivesToDownload = [];
            return false;
        }
    }

    private void SetupDownloadProgressLogging(TransferUtilityDownloadDirectoryRequest request, Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawl websiteAuditCrawl)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(websiteAuditCrawl);
        request.DownloadedDirectoryProgressEvent += (sender, args) =>
        {
            try
            {
                // Skip logging if no data transferred yet
                if (args.TransferredBytes == 0 || args.TotalBytes == 0)
                {
                    // Skipping zero values also keeps the division below from dividing by a zero
                    // total.
                    return;
                }

                // Decimal division keeps the fraction before rounding. 30,000 of 100,000 bytes
                // gives 30, while 34,600 gives 34.6 and rounds to 35.
                var percentage = (int)Math.Round((decimal)args.TransferredBytes / args.TotalBytes * 100, 0);

                // Only update database if percentage changed and is multiple of 10
                if (percentage % 10 == 0 && websiteAuditCrawl.CompletionPercentage != percentage)
                {
                    // Only multiples of 10 that differ from the stored value are saved. A value of
                    // 30 is written once, and a repeated 30 or a 35 is skipped.
                    websiteAuditCrawl.CompletionPercentage = percentage;
                    LegacyAwsArchiveService.UpdateWebsiteAuditCrawlState(websiteAuditCrawl);

                    Logger.Debug("Download progress {Percentage}% for {Url} {WebsiteAuditCrawlId}", percentage, websiteAuditCrawl.Url, websiteAuditCrawl.Id);
                }
            }
            catch (Exception ex)
            {
                // Don't let progress logging break the download
                Logger.Error(ex, "Error occurred during download progress logging for audit crawl: {WebsiteAuditCrawlId}", websiteAuditCrawl.Id);
            }
        };
    }
}
