/*
 * Deletes project folders and their crawl subfolders under the application data directory when
 * their names are all digits, no database row references them, and their last write is older than
 * the age cutoff. CleanUp lists the root and asks the main database session whether a website
 * audit exists for each project path. A project without an audit row is deleted whole by
 * TryDeleteOrphanProjectDirectory, unless a numbered child still has a crawl row. A project with
 * an audit row, or one preserved in that way, has its unreferenced crawl folders deleted by
 * CleanUpOrphanedCrawlDirectories. Cancellation ends the run by returning, and errors are logged
 * per directory.
 */
namespace Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits.Services;

using Dalrotix.Common.IO;
using Dalrotix.Core.IO;
using System;
using System.Threading;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits.Queries;

using System.IO;

public sealed class OrphanedAuditDataCleaner : IOrphanedAuditDataCleaner
{
    /// <summary>
    /// Minimum age in days before deletion. A folder last written 3 days ago is skipped, and one
    /// written 8 days ago may be deleted.
    /// </summary>
    public const int MinimumDirectoryAgeDays = 7;

    private readonly IMainDatabaseSession _session;
    private readonly DalrotixConfig _dalrotixConfig;
    private readonly IDirectoryAgeChecker _directoryAgeChecker;
    private readonly ILokiLogger _logger;

    public OrphanedAuditDataCleaner(
        IMainDatabaseSession session,
        DalrotixConfig dalrotixConfig,
        IDirectoryAgeChecker directoryAgeChecker,
        ILokiLogger logger)
    {
        // Each dependency is required, and a null argument throws ArgumentNullException.
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(dalrotixConfig);
        ArgumentNullException.ThrowIfNull(directoryAgeChecker);
        ArgumentNullException.ThrowIfNull(logger);

        this._session = session;
        this._dalrotixConfig = dalrotixConfig;
        this._directoryAgeChecker = directoryAgeChecker;
        this._logger = logger;
    }

    public void CleanUp(CancellationToken cancellationToken)
    {
        // Cancellation is checked here and at every loop step, and it returns quietly without
        // throwing.
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        if (!Directory.Exists(this._dalrotixConfig.ApplicationDataDirectory))
        {
            this._logger.Fatal("[OrphanedAuditDataCleaner.CleanUp] Application data directory does not exist: {DataDirectory}", this._dalrotixConfig.ApplicationDataDirectory);
            return;
        }

        DirectoryInfo[] rootDirectories;

        try
        {
            var rootInfo = new DirectoryInfo(this._dalrotixConfig.ApplicationDataDirectory);
            rootDirectories = rootInfo.GetDirectories();
        }
        catch (Exception ex)
        {
            this._logger.Error(ex, "[OrphanedAuditDataCleaner.CleanUp] Error enumerating application data directory: {DataDirectory}", this._dalrotixConfig.ApplicationDataDirectory);
            return;
        }

        if (rootDirectories.Length == 0)
        {
            this._logger.Warning("[OrphanedAuditDataCleaner.CleanUp] No root directories found in application data directory");
            return;
        }

        // The cutoff is computed once, so every directory in the run is judged against the same
        // instant.
        var ageThreshold = DateTime.UtcNow - TimeSpan.FromDays(MinimumDirectoryAgeDays);

        foreach (var projectDirectory in rootDirectories)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            if (!IsNumericDirectory(projectDirectory.Name))
            {
                continue;
            }

            // With no audit row for the project path, the whole folder becomes a deletion
            // candidate unless a numbered child is still referenced.
            if (!this._session.Query(new DoesWebsiteAuditExistByPathQuery(projectDirectory.FullName)))
            {
                DirectoryInfo[] crawlDirectories;
                try
                {
                    crawlDirectories = projectDirectory.GetDirectories();
                }
                catch (Exception ex)
                {
                    this._logger.Error(ex, "[OrphanedAuditDataCleaner.CleanUp] Error enumerating child directories for orphan project: {DirectoryPath}", projectDirectory.FullName);
                    continue;
                }

                var preserveProject = false;

                foreach (var childDirectory in crawlDirectories)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // The name check runs first, so a non-numeric child costs no database query.
                    // The first referenced child ends the search.
                    if (IsNumericDirectory(childDirectory.Name) && this._session.Query(new DoesWebsiteAuditCrawlExistByPathQuery(childDirectory.FullName)))
                    {
                        preserveProject = true;
                        break;
                    }
                }

                if (preserveProject)
                {
                    this._logger.Warning("[OrphanedAuditDataCleaner.CleanUp] Preserving orphan project directory because a live crawl row references a child: {DirectoryPath}", projectDirectory.FullName);
                    // A preserved project still has its unreferenced crawl folders cleaned one by
                    // one.
                    this.CleanUpOrphanedCrawlDirectories(projectDirectory, ageThreshold, cancellationToken);
                    continue;
                }

                // This is reached when no numbered child is referenced, including when the project
                // has no numbered children. The continue keeps an orphan project from falling
                // through to the crawl cleanup below.
                this.TryDeleteOrphanProjectDirectory(projectDirectory, ageThreshold);
                continue;
            }

            // A project with an audit row is kept, and only its unreferenced crawl folders are
            // candidates.
            this.CleanUpOrphanedCrawlDirectories(projectDirectory, ageThreshold, cancellationToken);
        }
    }

    /// <summary>
    /// Deletes a whole project folder once it passes the age gate. The success message is logged
    /// only after DeleteDirectory returns. An exception from the age check or the delete is logged
    /// and swallowed, so the next project is still visited.
    /// </summary>
    private void TryDeleteOrphanProjectDirectory(DirectoryInfo projectDirectory, DateTime ageThresholdUtc)
    {
        try
        {
            if (this._directoryAgeChecker.GetLastWriteTimeUtc(projectDirectory.FullName) > ageThresholdUtc)
            {
                this._logger.Warning("[OrphanedAuditDataCleaner.TryDeleteOrphanProjectDirectory] Skipping orphaned project directory (age gate: younger than {MinimumDirectoryAgeDays} days): {DirectoryPath}", MinimumDirectoryAgeDays, projectDirectory.FullName);
                return;
            }

            DirectoryManager.DeleteDirectory(projectDirectory.FullName, this._logger);
            this._logger.Warning("[OrphanedAuditDataCleaner.TryDeleteOrphanProjectDirectory] Deleted orphaned project directory: {DirectoryPath}", projectDirectory.FullName);
        }
        catch (Exception ex)
        {
            this._logger.Error(ex, "[OrphanedAuditDataCleaner.TryDeleteOrphanProjectDirectory] Error processing orphaned project directory: {DirectoryPath}", projectDirectory.FullName);
        }
    }

    /// <summary>
    /// Deletes each numbered child that no crawl row references and that is older than the cutoff.
    /// If listing the children fails, the whole project is skipped. A failure on one child is
    /// logged without stopping the others.
    /// </summary>
    private void CleanUpOrphanedCrawlDirectories(DirectoryInfo projectDirectory, DateTime ageThresholdUtc, CancellationToken cancellationToken)
    {
        DirectoryInfo[] childDirectories;

        try
        {
            childDirectories = projectDirectory.GetDirectories();
        }
        catch (Exception ex)
        {
            this._logger.Error(ex, "[OrphanedAuditDataCleaner.CleanUpOrphanedCrawlDirectories] Error enumerating crawl directories for project: {DirectoryPath}", projectDirectory.FullName);
            return;
        }

        foreach (var directory in childDirectories)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            if (!IsNumericDirectory(directory.Name))
            {
                continue;
            }

            if (this._session.Query(new DoesWebsiteAuditCrawlExistByPathQuery(directory.FullName)))
            {
                continue;
            }

            try
            {
                // A last write time after the cutoff means the folder is younger than
                // MinimumDirectoryAgeDays, so it is left in place.
                if (this._directoryAgeChecker.GetLastWriteTimeUtc(directory.FullName) > ageThresholdUtc)
                {
                    this._logger.Warning("[OrphanedAuditDataCleaner.CleanUpOrphanedCrawlDirectories] Skipping orphaned crawl directory (age gate: younger than {MinimumDirectoryAgeDays} days): {DirectoryPath}", MinimumDirectoryAgeDays, directory.FullName);
                    continue;
                }

                DirectoryManager.DeleteDirectory(directory.FullName, this._logger);
                this._logger.Warning("[OrphanedAuditDataCleaner.CleanUpOrphanedCrawlDirectories] Deleted orphaned crawl directory: {DirectoryPath}", directory.FullName);
            }
            catch (Exception ex)
            {
                this._logger.Error(ex, "[OrphanedAuditDataCleaner.CleanUpOrphanedCrawlDirectories] Error processing orphaned crawl directory: {DirectoryPath}", directory.FullName);
            }
        }
    }

    private static bool IsNumericDirectory(string directoryName)
    {
        // Empty names are rejected here because All returns true for an empty sequence, so an
        // empty name would otherwise pass.
        if (string.IsNullOrEmpty(directoryName))
        {
            return false;
        }

        // Every character must be an ASCII digit. "1a2" and "a1" do not pass.
        return directoryName.All(char.IsAsciiDigit);
    }
}
