/*
 * Updates and reads the archive state columns of the WebsiteAuditCrawl and WebsiteAudit tables
 * through Dapper. The constructor opens one writeable MainDatabaseSession, and every method goes
 * through whatever session the property holds at call time. Writes run inside
 * MainDatabaseSession.Execute, whose lambda gets a connection and transaction to pass to each
 * Dapper call. Each method catches and logs its own exceptions and none rethrows them, so callers
 * never see a database failure.
 */
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Archiving;
using ILogger = Serilog.ILogger;

namespace Dalrotix.Core.Archive;

public sealed class ArchiveService
{
    private readonly ILogger _logger;

    /// <summary>
    /// The public setter lets a caller replace the session created in the constructor after
    /// construction.
    /// </summary>
    public MainDatabaseSession MainDatabaseSession { get; set; }

    public ArchiveService(ILogger logger)
    {
        this.MainDatabaseSession = MainDatabaseSessionFactory.CreateWriteableSession();
        _logger = logger;
    }

    public void ReSyncAuditArchiveStates()
    {
        try
        {
            // All six updates share one transaction. No target value is also a source value, so
            // their order does not change the result: a row at 5 becomes 3 and is not touched by
            // any later statement.
            MainDatabaseSession.Execute((connection, transaction)
                =>
            {
                _ = connection.Execute("UPDATE WebsiteAuditCrawl SET ArchiveState = 0 WHERE ArchiveState = -1", null, transaction);
                // NULL needs its own IS NULL statement because an equality comparison in SQL never
                // matches NULL.
                _ = connection.Execute("UPDATE WebsiteAuditCrawl SET ArchiveState = 0 WHERE ArchiveState IS NULL", null, transaction);

                _ = connection.Execute("UPDATE WebsiteAuditCrawl SET ArchiveState = 1 WHERE ArchiveState = 2", null, transaction);
                _ = connection.Execute("UPDATE WebsiteAuditCrawl SET ArchiveState = 3 WHERE ArchiveState = 5", null, transaction);
                _ = connection.Execute("UPDATE WebsiteAuditCrawl SET ArchiveState = 3 WHERE ArchiveState = 4", null, transaction);

                _ = connection.Execute("UPDATE WebsiteAuditCrawl SET ArchiveState = 7 WHERE ArchiveState = 8", null, transaction);
                return true;
            });
        }
        catch (Exception e)
        {
            // The failure is only logged, so the caller cannot tell whether the states were
            // re-synced.
            _logger.Error(e, "[ArchiveService] Error Re-syncing WebsiteAuditCrawls");
        }
    }

    public void UpdateWebsiteAuditCrawlState(WebsiteAuditCrawl websiteAuditCrawl)
    {
        // A null crawl throws here, before the try, so that exception reaches the caller.
        _logger.Information(
            "[ArchiveService.UpdateWebsiteAuditCrawlState] Updating {Id} WebsiteAuditCrawl Archive State",
            websiteAuditCrawl.Id);
        try
        {
            this.MainDatabaseSession.Execute((connection, transaction) =>
            {
                // Dapper binds each @name to the same-named property of websiteAuditCrawl, so only
                // these five columns change on the row whose Id matches. No other fields of the
                // object are written.
                _ = connection.Execute("UPDATE WebsiteAuditCrawl SET \n" +
                                       "CompletionPercentage = @CompletionPercentage,\n" +
                                       "ArchiveState = @ArchiveState,\n" +
                                       "AwsArchivedDateTime = @AwsArchivedDateTime,\n" +
                                       "AwsDirectoryPath = @AwsDirectoryPath,\n" +
                                       "AwsUnArchived = @AwsUnArchived\n" +
                                       "WHERE Id = @Id", websiteAuditCrawl, transaction);
                return true;
            });
            // This log is reached only when Execute returned without throwing.
            _logger.Information(
                "[ArchiveService] [ArchiveService] Updated {Id} WebsiteAuditCrawl Archive State",
                websiteAuditCrawl.Id);
        }
        catch (Exception e)
        {
            _logger.Error(e, "[ArchiveService] Error Updating {Id} WebsiteAuditCrawl Archive State",
                websiteAuditCrawl.Id);
        }
    }

    /// <summary>
    /// Returns only rows whose state is Download. On a database error the error is
    /// logged and an empty list is returned, so empty can mean either nothing pending or a failure.
    /// </summary>
    public List<WebsiteAuditCrawl> FetchWebsiteAuditCrawlsArchivedToDownload()
    {
        try
        {
            // The three nulls leave transaction, timeout and command type at their defaults.
            // Buffered makes Dapper read every row before returning.
            var query = new CommandDefinition(
                "SELECT * FROM WebsiteAuditCrawl WHERE ArchiveState = @ArchiveState",
                new { ArchiveState = AwsArchiveState.Download },
                null, null, null, CommandFlags.Buffered);
            return MainDatabaseSession.Query<WebsiteAuditCrawl>(query).AsList();
        }
        catch (Exception e)
        {
            _logger.Error(e, $"[{nameof(ArchiveService)}.{nameof(FetchWebsiteAuditCrawlsArchivedToDownload)}] Error Fetching WebsiteAuditCrawls Archived To Download");
        }

        return [];
    }

    public void UpdateWebsiteAuditState(long websiteAuditId, AwsArchiveState awsArchiveState)
    {
        try
        {
            MainDatabaseSession.Execute((connection, transaction) =>
            {
                // This writes the WebsiteAudit table, keyed by websiteAuditId. An Id that matches
                // no row updates nothing and raises no error.
                _ = connection.Execute("UPDATE WebsiteAudit SET \n" +
                                       "ArchiveState = @ArchiveState\n" +
                                       "WHERE Id = @Id", new
                                       {
                                           Id = websiteAuditId,
                                           ArchiveState = awsArchiveState
                                       }, transaction);
                return true;
            });
        }
        catch (Exception e)
        {
            _logger.Error(e, "[ArchiveService] Error Updating {Id} WebsiteAuditCrawl Archive State", websiteAuditId);
        }
    }
}
