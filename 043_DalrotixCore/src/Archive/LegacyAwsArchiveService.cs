/*
 * Reads and writes archive-related columns of WebsiteAuditCrawl and WebsiteAudit rows through a
 * writeable main-database session created when the service is constructed. Each write runs inside
 * MainDatabaseSession.Execute with the supplied transaction, and most methods log and swallow
 * errors, so callers get no signal of failure; the fetch methods return an empty list instead.
 * PromoteToCloudArchive is the exception: it tags the error with the crawl id and rethrows. It
 * changes the in-memory crawl only after the database write succeeds. The cleanup query and
 * MarkLegacyAwsArchiveCleanupOutcome form a pair, since marking LegacyAwsArchiveDataChecked as
 * non-zero drops a crawl from later fetches.
 */
using Dapper;
using Serilog;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Archiving;

namespace Dalrotix.Core.Archive
{
	public sealed class LegacyAwsArchiveService
	{
		private readonly ILogger _logger;

		/// <summary>
		/// Settable, so the session built in the constructor can be replaced after construction.
		/// </summary>
		public MainDatabaseSession MainDatabaseSession { get; set; }

		public LegacyAwsArchiveService(ILogger logger)
		{
			MainDatabaseSession = MainDatabaseSessionFactory.CreateWriteableSession();
			_logger = logger.ForContext(this.GetType());
		}

		public void ReSyncAuditArchiveStates()
		{
			try
			{
				// All six updates share one transaction. The target values (0, 1, 3, 7) never
				// appear as a source value (-1, NULL, 2, 4, 5, 8), so their order does not change
				// the result.
				MainDatabaseSession.Execute((connection, transaction) =>
				{
					connection.Execute("UPDATE WebsiteAuditCrawl SET ArchiveState = 0 WHERE ArchiveState = -1", transaction: transaction);
					// A separate statement is needed because "= -1" never matches NULL in SQL.
					connection.Execute("UPDATE WebsiteAuditCrawl SET ArchiveState = 0 WHERE ArchiveState IS NULL", transaction: transaction);
					connection.Execute("UPDATE WebsiteAuditCrawl SET ArchiveState = 1 WHERE ArchiveState = 2", transaction: transaction);
					connection.Execute("UPDATE WebsiteAuditCrawl SET ArchiveState = 3 WHERE ArchiveState = 5", transaction: transaction);
					connection.Execute("UPDATE WebsiteAuditCrawl SET ArchiveState = 3 WHERE ArchiveState = 4", transaction: transaction);
					connection.Execute("UPDATE WebsiteAuditCrawl SET ArchiveState = 7 WHERE ArchiveState = 8", transaction: transaction);

					return true;
				});
			}
			catch (Exception e)
			{
				_logger.Error(e, "Error re-syncing WebsiteAuditCrawls");
			}
		}

		public void UpdateWebsiteAuditCrawlState(WebsiteAuditCrawl websiteAuditCrawl)
		{
			_logger.Information("Updating WebsiteAuditCrawl {WebsiteAuditCrawlId} archive state", websiteAuditCrawl.Id);

			try
			{
				MainDatabaseSession.Execute((connection, transaction) =>
				{
					// Dapper binds each @name to the crawl property of the same name, so the
					// object must carry current values for all seven of them, Id included.
					connection.Execute(
						@"UPDATE WebsiteAuditCrawl SET
CompletionPercentage = @CompletionPercentage,
ArchiveState = @ArchiveState,
AwsArchivedDateTime = @AwsArchivedDateTime,
AwsDirectoryPath = @AwsDirectoryPath,
AwsUnArchived = @AwsUnArchived,
DataDirectoryPath = @DataDirectoryPath
WHERE Id = @Id", websiteAuditCrawl, transaction
					);

					return true;
				});
				
				_logger.Information("Updated WebsiteAuditCrawl {WebsiteAuditCrawlId} archive state", websiteAuditCrawl.Id);
			}
			catch (Exception e)
			{
				_logger.Error(e, "Error updating WebsiteAuditCrawl {WebsiteAuditCrawlId} archive state", websiteAuditCrawl.Id);
			}
		}

		public List<WebsiteAuditCrawl> FetchWebsiteAuditCrawlsArchivedToDownload()
		{
			_logger.Debug("Fetching WebsiteAuditCrawls archived to download");

			try
			{
				// The enum is passed as the parameter and Dapper sends it as its underlying
				// number.
				var definition = new CommandDefinition(
					@"SELECT * FROM WebsiteAuditCrawl WHERE ArchiveState = @ArchiveState",
					new
					{
						ArchiveState = AwsArchiveState.Download
					});

				// AsList gives the query's list directly when it already is one, otherwise it
				// copies the rows.
				return MainDatabaseSession.Query<WebsiteAuditCrawl>(definition).AsList();
			}
			catch (Exception e)
			{
				_logger.Error(e, "Error fetching WebsiteAuditCrawls archived to download");
			}

			// Reached only after an error has been logged, so an empty list can mean either no
			// matches or a failed query.
			return new List<WebsiteAuditCrawl>();
		}

		/// <summary>
		/// Fetches the crawls whose legacy AWS archive data has not yet been
		/// checked, limited to archive states that may still have S3 data and
		/// to crawls archived to AWS before the legacy migration date.
		/// </summary>
		public List<WebsiteAuditCrawl> FetchWebsiteAuditCrawlsForLegacyAwsCleanup()
		{
			_logger.Debug("Fetching WebsiteAuditCrawls for legacy AWS data cleanup");

			try
			{
				// Crawls whose checked flag is null or 0 come back again on each call until
				// MarkLegacyAwsArchiveCleanupOutcome stores a non-zero value. The state list mixes
				// -1, which ReSyncAuditArchiveStates rewrites to 0, with states that may still
				// have S3 data.
				var definition = new CommandDefinition(
					@"SELECT * FROM WebsiteAuditCrawl
WHERE (LegacyAwsArchiveDataChecked IS NULL OR LegacyAwsArchiveDataChecked = 0)
  AND ArchiveState IN (-1, 3, 6, 9, 10)
  AND AwsArchiveDateTime IS NOT NULL
  AND AwsArchiveDateTime < @LegacyMigrationDate",
					new
					{
						LegacyMigrationDate = new DateTime(2025, 8, 1)
					});

				return MainDatabaseSession.Query<WebsiteAuditCrawl>(definition).AsList();
			}
			catch (Exception e)
			{
				_logger.Error(e, "Error fetching WebsiteAuditCrawls for legacy AWS data cleanup");
			}

			return new List<WebsiteAuditCrawl>();
		}

		/// <summary>
		/// Persists the cleanup outcome for a crawl — ArchiveState, Status and
		/// LegacyAwsArchiveDataChecked.
		/// </summary>
		/// <param name="websiteAuditCrawl"></param>
		public void MarkLegacyAwsArchiveCleanupOutcome(WebsiteAuditCrawl websiteAuditCrawl)
		{
			_logger.Information("Marking WebsiteAuditCrawl {WebsiteAuditCrawlId} cleanup outcome ArchiveState={ArchiveState} Status={Status}",
				websiteAuditCrawl.Id, websiteAuditCrawl.ArchiveState, websiteAuditCrawl.Status);

			try
			{
				MainDatabaseSession.Execute((connection, transaction) =>
				{
					// Only these three columns are written; the caller sets ArchiveState, Status
					// and LegacyAwsArchiveDataChecked on the crawl beforehand.
					connection.Execute(
						@"UPDATE WebsiteAuditCrawl SET
ArchiveState = @ArchiveState,
Status = @Status,
LegacyAwsArchiveDataChecked = @LegacyAwsArchiveDataChecked
WHERE Id = @Id", websiteAuditCrawl, transaction
					);

					return true;
				});
			}
			catch (Exception e)
			{
				_logger.Error(e, "Error marking WebsiteAuditCrawl {WebsiteAuditCrawlId} cleanup outcome", websiteAuditCrawl.Id);
			}
		}

		/// <summary>
		/// Records a successful legacy-to-cloud archive promotion: 100% completion,
		/// ArchiveState.Downloaded, the legacy archive markers cleared,
		/// plus the archive file locations and the cloud archive state.
		/// Writes the changes to the database, then applies them to the crawl instance.
		/// </summary>
		public void PromoteToCloudArchive(WebsiteAuditCrawl websiteAuditCrawl, string archivePath, string archiveDatabasePath, string archiveFileDirectoryPath)
		{
			ArgumentNullException.ThrowIfNull(websiteAuditCrawl);
			// archiveFileDirectoryPath is not validated and may be null or blank.
			ArgumentException.ThrowIfNullOrWhiteSpace(archivePath);
			ArgumentException.ThrowIfNullOrWhiteSpace(archiveDatabasePath);

			_logger.Information("Promoting crawl {WebsiteAuditCrawlId} into the new archive system at {ArchivePath}", websiteAuditCrawl.Id, archivePath);
			
			try
			{
				MainDatabaseSession.Execute((connection, transaction) =>
				{
					// Alongside the new archive location, this clears both AWS archive timestamps,
					// ArchiveError and ArchiveSourceDeleteAt, and sets AwsUnArchived and
					// IsArchived to 1.
					connection.Execute(
						@"UPDATE WebsiteAuditCrawl
SET
    CompletionPercentage = @CompletionPercentage,
    ArchiveState = @LegacyArchiveState,
    AwsArchiveDateTime = NULL,
    AwsArchivedDateTime = NULL,
    AwsUnArchived = 1,
    IsArchived = 1,
    ArchiveLocation = @ArchiveLocation,
    ArchivedAt = @ArchivedAt,
    DataDirectoryPath = @DataDirectoryPath,
    DatabasePath = @DatabasePath,
    FileDirectoryPath = @FileDirectoryPath,
    CloudArchiveState = @CloudArchiveState,
    ArchiveError = NULL,
    ArchiveSourceDeletionStatus = @ArchiveSourceDeletionStatus,
    ArchiveSourceDeleteAt = NULL
WHERE Id = @Id",
						new
						{
							websiteAuditCrawl.Id,
							CompletionPercentage = 100,
							LegacyArchiveState = (int)AwsArchiveState.Downloaded,
							ArchiveLocation = (int)ArchiveLocation.S3,
							ArchivedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
							DataDirectoryPath = archivePath,
							DatabasePath = archiveDatabasePath,
							FileDirectoryPath = archiveFileDirectoryPath,
							CloudArchiveState = (int)CloudArchiveState.Archived,
							ArchiveSourceDeletionStatus = (int)ArchiveSourceDeletionStatus.Deleted
						},
						transaction
					);

					return true;
				});

				// These assignments mirror the SQL columns one for one and run only after the
				// write succeeds, so a failed write leaves the instance untouched.
				websiteAuditCrawl.CompletionPercentage = 100;
				websiteAuditCrawl.ArchiveState = AwsArchiveState.Downloaded;
				websiteAuditCrawl.AwsArchivedDateTime = null;
				websiteAuditCrawl.AwsArchiveDateTime = null;
				websiteAuditCrawl.AwsUnArchived = true;
				websiteAuditCrawl.IsArchived = true;
				websiteAuditCrawl.ArchiveLocation = ArchiveLocation.S3;
				websiteAuditCrawl.ArchivedAt = DateTime.Now;
				websiteAuditCrawl.DataDirectoryPath = archivePath;
				websiteAuditCrawl.DatabasePath = archiveDatabasePath;
				websiteAuditCrawl.FileDirectoryPath = archiveFileDirectoryPath;
				websiteAuditCrawl.CloudArchiveState = CloudArchiveState.Archived;
				websiteAuditCrawl.ArchiveError = null;
				websiteAuditCrawl.ArchiveSourceDeletionStatus = ArchiveSourceDeletionStatus.Deleted;
				websiteAuditCrawl.ArchiveSourceDeleteAt = null;
				
				_logger.Information("Promoted crawl {WebsiteAuditCrawlId} into the new archive system", websiteAuditCrawl.Id);
			}
			catch (Exception e)
			{
				// The id rides on the exception's Data so the handler that catches the rethrown
				// error can tell which crawl failed.
				e.Data["WebsiteAuditCrawlId"] = websiteAuditCrawl.Id;
				throw;
			}
		}

		public void UpdateWebsiteAuditState(long websiteAuditId, AwsArchiveState awsArchiveState)
		{
			_logger.Debug("Updating WebsiteAudit {WebsiteAuditId} archive state", websiteAuditId);

			try
			{
				MainDatabaseSession.Execute((connection, transaction) =>
				{
					// Updates the parent WebsiteAudit row, not a crawl, and like most methods here
					// it logs a failure without throwing.
					connection.Execute(
						@"UPDATE WebsiteAudit SET
ArchiveState = @ArchiveState
WHERE Id = @Id",
						new
						{
							Id = websiteAuditId,
							ArchiveState = awsArchiveState
						},
						transaction
					);

					return true;
				});
			}
			catch (Exception e)
			{
				_logger.Error(e, "Error updating WebsiteAudit {WebsiteAuditId} archive state", websiteAuditId);
			}
		}
	}
}
