/*
 * Scans the application data directory for project folders and their crawl subfolders whose names
 * are all digits and that no database row references. It logs which of them would be deleted, and
 * it never deletes anything. CleanUp lists the root and asks the main database session whether a
 * website audit exists for each project path. Projects with an audit row are passed to
 * ReportOrphanedCrawlDirectories. A project without an audit row is kept only if one of its
 * children is still referenced; otherwise it goes to ReportOrphanProjectDirectory. A crawl folder
 * also counts as referenced when a crawl row points at its archive counterpart, which
 * TryComputeArchiveTwinPath computes. Folders newer than the age cutoff are skipped, and
 * cancellation ends the scan by returning.
 */
namespace Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits.Services;

using Dalrotix.Core.IO;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits.Queries;

using System.IO;

public sealed class CloudOrphanedAuditDataCleaner : IOrphanedAuditDataCleaner
{
    /// <summary>
    /// Minimum age in days, measured by last write time, before a directory is reported. With a
    /// cutoff of UtcNow minus 7 days, a folder last written 3 days ago is skipped and one written 8
    /// days ago is reported.
    /// </summary>
    public const int MinimumDirectoryAgeDays = 7;

    private readonly IMainDatabaseSession _session;
    private readonly DalrotixConfig _dalrotixConfig;
    private readonly IDirectoryAgeChecker _directoryAgeChecker;
    private readonly ILokiLogger _logger;

    public CloudOrphanedAuditDataCleaner(
        IMainDatabaseSession session,
        DalrotixConfig dalrotixConfig,
        IDirectoryAgeChecker directoryAgeChecker,
        ILokiLogger logger)
    {
        // Each dependency is required, and a null argument throws ArgumentNullException before any
        // field is set.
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
        // Cancellation is honoured by returning quietly, here and at every loop step. A cancelled
        // run throws nothing and leaves the remaining directories unvisited.
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // A missing root is logged as Fatal rather than Error, and nothing is scanned.
        if (!Directory.Exists(this._dalrotixConfig.ApplicationDataDirectory))
        {
            this._logger.Fatal("[CloudOrphanedAuditDataCleaner.CleanUp] Application data directory does not exist: {DataDirectory}", this._dalrotixConfig.ApplicationDataDirectory);
            return;
        }

        DirectoryInfo[] rootDirectories;

        try
        {
            var rootInfo = new DirectoryInfo(this._dalrotixConfig.ApplicationDataDirectory);
            // Only immediate subdirectories are listed, and each is a candidate project folder.
            rootDirectories = rootInfo.GetDirectories();
        }
        catch (Exception ex)
        {
            this._logger.Error(ex, "[CloudOrphanedAuditDataCleaner.CleanUp] Error enumerating application data directory: {DataDirectory}", this._dalrotixConfig.ApplicationDataDirectory);
            return;
        }

        if (rootDirectories.Length == 0)
        {
            this._logger.Warning("[CloudOrphanedAuditDataCleaner.CleanUp] No root directories found in application data directory");
            return;
        }

        // The cutoff is computed once per run, so every directory is compared against the same
        // instant however long the scan takes.
        var ageThreshold = DateTime.UtcNow - TimeSpan.FromDays(MinimumDirectoryAgeDays);

        foreach (var projectDirectory in rootDirectories)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // A folder whose name is not all ASCII digits is never examined, so other content in
            // the data directory stays out of the scan.
            if (!IsNumericDirectory(projectDirectory.Name))
            {
                continue;
            }

            // A project with an audit row is kept, and only its unreferenced crawl subfolders are
            // candidates.
            if (this._session.Query(new DoesWebsiteAuditExistByPathQuery(projectDirectory.FullName)))
            {
                this.ReportOrphanedCrawlDirectories(projectDirectory, ageThreshold, cancellationToken);
                continue;
            }

            DirectoryInfo[] crawlDirectories;
            try
            {
                crawlDirectories = projectDirectory.GetDirectories();
            }
            catch (Exception ex)
            {
                this._logger.Error(ex, "[CloudOrphanedAuditDataCleaner.CleanUp] Error enumerating child directories for orphan project: {DirectoryPath}", projectDirectory.FullName);
                continue;
            }

            // The project has no audit row but is kept if any numbered child has a crawl row,
            // either at its own path or at its archive twin. The first match ends the search.
            var preserveProject = false;

            foreach (var childDirectory in crawlDirectories)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                if (!IsNumericDirectory(childDirectory.Name))
                {
                    continue;
                }

                if (this._session.Query(new DoesWebsiteAuditCrawlExistByPathQuery(childDirectory.FullName)))
                {
                    preserveProject = true;
                    break;
                }

                // The twin is queried only when the path maps under the archive directory, because
                // && short-circuits when TryComputeArchiveTwinPath returns false.
                if (TryComputeArchiveTwinPath(
                        childDirectory.FullName,
                        this._dalrotixConfig.DataDirectories,
                        out var archiveTwinPath) &&
                    this._session.Query(new DoesWebsiteAuditCrawlExistByPathQuery(archiveTwinPath)))
                {
                    preserveProject = true;
                    break;
                }
            }

            if (preserveProject)
            {
                this._logger.Warning("[CloudOrphanedAuditDataCleaner.CleanUp] Preserving orphan project directory because a live crawl row references a child: {DirectoryPath}", projectDirectory.FullName);
                // A preserved project still has its other unreferenced crawl folders reported one
                // by one.
                this.ReportOrphanedCrawlDirectories(projectDirectory, ageThreshold, cancellationToken);
                continue;
            }

            // This is reached only when no numbered child is referenced, which includes a project
            // with no numbered children at all.
            this.ReportOrphanProjectDirectory(projectDirectory, ageThreshold);
        }
    }

    /// <summary>
    /// Applies the age gate to a whole project folder and logs that it would be deleted. An
    /// exception from the age checker is logged and swallowed, so CleanUp moves on to the next
    /// project.
    /// </summary>
    private void ReportOrphanProjectDirectory(DirectoryInfo projectDirectory, DateTime ageThresholdUtc)
    {
        try
        {
            if (this._directoryAgeChecker.GetLastWriteTimeUtc(projectDirectory.FullName) > ageThresholdUtc)
            {
                this._logger.Warning("[CloudOrphanedAuditDataCleaner.ReportOrphanProjectDirectory] Skipping orphaned project directory (age gate: younger than {MinimumDirectoryAgeDays} days): {DirectoryPath}", MinimumDirectoryAgeDays, projectDirectory.FullName);
                return;
            }

            this._logger.Warning("[CloudOrphanedAuditDataCleaner.ReportOrphanProjectDirectory] Would delete orphaned project directory: {DirectoryPath}", projectDirectory.FullName);
        }
        catch (Exception ex)
        {
            this._logger.Error(ex, "[CloudOrphanedAuditDataCleaner.ReportOrphanProjectDirectory] Error processing orphaned project directory: {DirectoryPath}", projectDirectory.FullName);
        }
    }

    /// <summary>
    /// Reports each numbered child that is referenced neither directly nor through its archive twin
    /// and that is older than the cutoff. If listing the children fails, only this project is
    /// skipped. A failure on one child is logged, and the loop goes on.
    /// </summary>
    private void ReportOrphanedCrawlDirectories(DirectoryInfo projectDirectory, DateTime ageThresholdUtc, CancellationToken cancellationToken)
    {
        DirectoryInfo[] childDirectories;

        try
        {
            childDirectories = projectDirectory.GetDirectories();
        }
        catch (Exception ex)
        {
            this._logger.Error(ex, "[CloudOrphanedAuditDataCleaner.ReportOrphanedCrawlDirectories] Error enumerating crawl directories for project: {DirectoryPath}", projectDirectory.FullName);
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

            if (TryComputeArchiveTwinPath(
                    directory.FullName,
                    this._dalrotixConfig.DataDirectories,
                    out var archiveTwinPath) &&
                this._session.Query(new DoesWebsiteAuditCrawlExistByPathQuery(archiveTwinPath)))
            {
                this._logger.Information("[CloudOrphanedAuditDataCleaner.ReportOrphanedCrawlDirectories] Preserving archived crawl source directory (row points at archive twin {ArchiveTwinPath}): {DirectoryPath}", archiveTwinPath, directory.FullName);
                continue;
            }

            try
            {
                // A last write time later than the cutoff means the folder is younger than
                // MinimumDirectoryAgeDays.
                if (this._directoryAgeChecker.GetLastWriteTimeUtc(directory.FullName) > ageThresholdUtc)
                {
                    this._logger.Warning("[CloudOrphanedAuditDataCleaner.ReportOrphanedCrawlDirectories] Skipping orphaned crawl directory (age gate: younger than {MinimumDirectoryAgeDays} days): {DirectoryPath}", MinimumDirectoryAgeDays, directory.FullName);
                    continue;
                }

                this._logger.Warning("[CloudOrphanedAuditDataCleaner.ReportOrphanedCrawlDirectories] Would delete orphaned crawl directory: {DirectoryPath}", directory.FullName);
            }
            catch (Exception ex)
            {
                this._logger.Error(ex, "[CloudOrphanedAuditDataCleaner.ReportOrphanedCrawlDirectories] Error processing orphaned crawl directory: {DirectoryPath}", directory.FullName);
            }
        }
    }

    /// <summary>
    /// Maps a path under the data directory to the same relative path under the archive directory.
    /// For example, with data /srv/data and archive /srv/archive, the path /srv/data/12/34 gives
    /// /srv/archive/12/34. It returns false with a null result when the roots are equal, when the
    /// path is not inside the data directory, or when any path call throws.
    /// </summary>
    private static bool TryComputeArchiveTwinPath(string storagePath, IDataDirectories directories, [NotNullWhen(true)] out string? archiveTwinPath)
    {
        archiveTwinPath = null;

        try
        {
            var fullStoragePath = Path.GetFullPath(storagePath);
            var dataDirectory = Path.GetFullPath(directories.DataDirectory);
            var archiveDirectory = Path.GetFullPath(directories.ArchiveDirectory);

            // With equal roots the twin would be the input path itself, which the caller has
            // already queried.
            if (string.Equals(dataDirectory, archiveDirectory, StringComparison.Ordinal))
            {
                return false;
            }

            // The appended separator stops a sibling such as /srv/data2 from matching the
            // /srv/data prefix, and it rejects the root itself. The comparison is ordinal, so it
            // is case-sensitive.
            if (!fullStoragePath.StartsWith(dataDirectory + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                return false;
            }

            var relativePath = Path.GetRelativePath(dataDirectory, fullStoragePath);
            var twinPath = Path.GetFullPath(Path.Combine(archiveDirectory, relativePath));

            // Checks that the combined and normalised path still lies strictly beneath the archive
            // root.
            if (!twinPath.StartsWith(archiveDirectory + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                return false;
            }

            archiveTwinPath = twinPath;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Every character must be an ASCII digit. "12" passes, while "1a2", "a1" and "" do not.
    /// </summary>
    private static bool IsNumericDirectory(string directoryName)
    {
        // Empty names are rejected here because All returns true for an empty sequence.
        if (string.IsNullOrEmpty(directoryName))
        {
            return false;
        }

        return directoryName.All(char.IsAsciiDigit);
    }
}
