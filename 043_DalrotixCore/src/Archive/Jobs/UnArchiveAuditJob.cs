/*
 * Restores archived website audit crawls from Amazon S3 into their local data directories, but
 * only when legacy AWS archiving is enabled. Execute calls UnArchiveAsync, which checks the
 * setting and S3 connectivity, fetches the crawls waiting for download and passes them to
 * ProcessAuditArchivesAsync. One S3 client serves every crawl, and the crawls are handled one
 * after another. For each crawl, the state is saved as Downloading, the S3 prefix named by the
 * crawl Id is copied into DataDirectoryPath, the state is saved as Downloaded and the S3 copy is
 * deleted. Other failures mark that crawl as Error and the loop moves on, while cancellation ends
 * the run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Transfer;
using Quartz;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Archiving;

namespace Dalrotix.Core.Archive.Jobs;

public sealed class UnArchiveAuditJob : AbstractArchiveJob
{
	/// <summary>
	/// Quartz entry point: any failure is logged as fatal and rethrown, so the scheduler records
	/// the job as failed.
	/// </summary>
	public override async Task Execute(IJobExecutionContext context)
	{
		ArgumentNullException.ThrowIfNull(context);
		try
		{
			Logger.Information("[UnarchiveAuditJob.Execute] Starting unarchive audit job execution");
			await UnArchiveAsync(context);
			Logger.Information("[UnarchiveAuditJob.Execute] Unarchive audit job execution completed successfully");
		}
		catch (Exception exception)
		{
			Logger.Fatal(exception, "Critical error during unarchive audit job execution");
			throw;
		}
	}

	public async ValueTask UnArchiveAsync(IJobExecutionContext context)
	{
		ArgumentNullException.ThrowIfNull(context);
		try
		{
			// Only an exact true value proceeds, since the is-not-true pattern also skips the run
			// if the setting is nullable and null.
			if (DalrotixConfig.EnableLegacyAwsArchiving is not true)
			{
				Logger.Information("[UnarchiveAuditJob.UnArchiveAsync] Legacy AWS archiving is disabled, skipping unarchive operation");
				return;
			}

			Logger.Information("[UnarchiveAuditJob.UnArchiveAsync] Audit un-archive job called");

			// Validate AWS S3 connection
			var canConnectToS3 = await CanConnectToAmazonS3();
			// This check runs before any crawls are fetched, so if S3 cannot be reached, no crawl
			// state is touched.
			if (!canConnectToS3)
			{
				Logger.Error("[UnarchiveAuditJob.UnArchiveAsync] Failed to connect to Amazon S3, aborting unarchive operation");
				return;
			}

			// False covers both an empty list and a failed fetch, and this method treats neither
			// as an error.
			if (!TryGettingAuditsToDownload(out var auditArchivesToDownload))
			{
				return;
			}

			await ProcessAuditArchivesAsync(auditArchivesToDownload, context);
		}
		catch (OperationCanceledException)
		{
			// Cancellation gets its own catch so it is logged as information rather than as an
			// error, and it is still rethrown.
			Logger.Information("[UnarchiveAuditJob.UnArchiveAsync] Unarchive operation was cancelled");
			throw;
		}
		catch (Exception exception)
		{
			Logger.Error(exception, "Unexpected error occurred during unarchive operation");
			throw;
		}
	}

	private async Task ProcessAuditArchivesAsync(List<WebsiteAuditCrawl> auditArchivesToDownload, IJobExecutionContext context)
	{
		ArgumentNullException.ThrowIfNull(auditArchivesToDownload);
		ArgumentNullException.ThrowIfNull(context);

		try
		{
			// The client is disposed after the loop, so it has to outlive every download and
			// delete that uses it.
			using var s3Client = new AmazonS3Client(DalrotixConfig.AwsAccessKey, DalrotixConfig.AwsSecretKey, GetRegion());
			
			foreach (var websiteAuditCrawl in auditArchivesToDownload)
			{
				// Cancellation is checked only between crawls; a download already running depends
				// on the token passed into it.
				if (context.CancellationToken.IsCancellationRequested)
				{
					Logger.Information("[UnarchiveAuditJob.ProcessAuditArchivesAsync] Cancellation requested, stopping audit archive processing");
					break;
				}

				// Non-cancellation failures are absorbed inside, so one failing crawl does not
				// stop the others.
				await ProcessSingleAuditArchiveAsync(websiteAuditCrawl, s3Client, context);
			}
		}
		catch (Exception exception)
		{
			Logger.Error(exception, "Error occurred while processing audit archives");
			throw;
		}
	}

	private async Task ProcessSingleAuditArchiveAsync(WebsiteAuditCrawl websiteAuditCrawl, AmazonS3Client client, IJobExecutionContext context)
	{
		ArgumentNullException.ThrowIfNull(websiteAuditCrawl);
		ArgumentNullException.ThrowIfNull(client);
		ArgumentNullException.ThrowIfNull(context);

		Logger.Information("[UnarchiveAuditJob.ProcessSingleAuditArchiveAsync] Downloading AWS Archive: {Url} {WebsiteAuditCrawlId} to {Path}", websiteAuditCrawl.Url, websiteAuditCrawl.Id, websiteAuditCrawl.DataDirectoryPath);

		try
		{
			// Update state to downloading
			websiteAuditCrawl.CompletionPercentage = 0;
			websiteAuditCrawl.ArchiveState = AwsArchiveState.Downloading;
			ArchiveService.UpdateWebsiteAuditCrawlState(websiteAuditCrawl);

			// Download the archived data
			await DownloadArchiveAsync(websiteAuditCrawl, client, context);

			// Update state on successful download
			websiteAuditCrawl.AwsUnArchived = true;
			websiteAuditCrawl.ArchiveState = AwsArchiveState.Downloaded;
			// Clearing the archive timestamp, together with AwsUnArchived, records that the data
			// is now local.
			websiteAuditCrawl.AwsArchiveDateTime = null;
			websiteAuditCrawl.CompletionPercentage = 100;
			// The state is saved as Downloaded before the S3 delete, so a failed delete still
			// leaves the crawl restored locally but marks it Error through the catch below.
			ArchiveService.UpdateWebsiteAuditCrawlState(websiteAuditCrawl);

			Logger.Information("[UnarchiveAuditJob.ProcessSingleAuditArchiveAsync] Successfully downloaded AWS Archive: {Url} {WebsiteAuditCrawlId}", websiteAuditCrawl.Url, websiteAuditCrawl.Id);

			// Delete archive from S3
			await DeleteArchiveAsync(websiteAuditCrawl, context.CancellationToken);
		}
		catch (OperationCanceledException)
		{
			// Cancellation skips the Error update, so a crawl cancelled mid-download keeps its
			// saved Downloading state.
			Logger.Information("[UnarchiveAuditJob.ProcessSingleAuditArchiveAsync] Download cancelled for audit crawl: {WebsiteAuditCrawlId}", websiteAuditCrawl.Id);
			throw;
		}
		catch (Exception exception)
		{
			Logger.Error(exception, "Failed to download archive for audit crawl: {WebsiteAuditCrawlUrl} {WebsiteAuditCrawlId}", websiteAuditCrawl.Url, websiteAuditCrawl.Id);
			
			// Update state to reflect failure
			try
			{
				// A failed state update is logged and swallowed so the loop can go on to the next
				// crawl.
				websiteAuditCrawl.ArchiveState = AwsArchiveState.Error;
				ArchiveService.UpdateWebsiteAuditCrawlState(websiteAuditCrawl);
			}
			catch (Exception updateException)
			{
				Logger.Error(updateException, "Failed to update audit crawl state after download failure: {WebsiteAuditCrawlId}", websiteAuditCrawl.Id);
			}
		}
	}

	private async Task DownloadArchiveAsync(WebsiteAuditCrawl websiteAuditCrawl, AmazonS3Client client, IJobExecutionContext context)
	{
		ArgumentNullException.ThrowIfNull(websiteAuditCrawl);
		ArgumentNullException.ThrowIfNull(client);
		ArgumentNullException.ThrowIfNull(context);

		try
		{
			using var transferUtility = new TransferUtility(client);
			
			// Every object under the Id prefix, for example "42" for Id 42, is written into
			// DataDirectoryPath, with files fetched in parallel.
			var downloadRequest = new TransferUtilityDownloadDirectoryRequest
			{
				BucketName = BucketName,
				DownloadFilesConcurrently = true,
				LocalDirectory = websiteAuditCrawl.DataDirectoryPath,
				S3Directory = websiteAuditCrawl.Id.ToString(CultureInfo.InvariantCulture)
			};

			await transferUtility.DownloadDirectoryAsync(downloadRequest, context.CancellationToken);
		}
		catch (Exception exception)
		{
			Logger.Error(exception, "Error during S3 download operation for audit crawl: {WebsiteAuditCrawlId}", websiteAuditCrawl.Id);
			// Rethrown so that ProcessSingleAuditArchiveAsync can mark the crawl as Error.
			throw;
		}
	}

	/// <summary>
	/// The out list is never null: a failed fetch yields an empty list together with false.
	/// </summary>
	private bool TryGettingAuditsToDownload(out List<WebsiteAuditCrawl> auditArchivesToDownload)
	{
		try
		{
			auditArchivesToDownload = ArchiveService.FetchWebsiteAuditCrawlsArchivedToDownload();

			if (auditArchivesToDownload.Count == 0)
			{
				Logger.Information("[UnarchiveAuditJob.TryGettingAuditsToDownload] No WebsiteAuditCrawls found to un-archive");
				return false;
			}

			Logger.Information("[UnarchiveAuditJob.TryGettingAuditsToDownload] Found {Count} WebsiteAuditCrawls to un-archive", auditArchivesToDownload.Count);
			return true;
		}
		catch (Exception exception)
		{
			Logger.Error(exception, "Error occurred while fetching audit crawls to download");
			auditArchivesToDownload = [];
			return false;
		}
	}
}
