/*
 * Scans the application data directory for numbered project directories and their numbered crawl
 * subdirectories that no database row refers to, and logs which of them are old enough to delete
 * without deleting anything. CleanUp lists the top-level directories and asks the main database
 * session whether an audit row exists for each project path. It then hands each project to one of
 * two private reporters: a whole-project report when neither the project nor any child is
 * referenced, or a per-crawl report otherwise. A crawl directory also counts as referenced when a
 * crawl row names its archive twin, which is the same relative path under the archive root.
 * Failures go through a per-run DirectoryFailureLog shared by all three methods, which logs one
 * Error per message template and writes a total at the end.
 */
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits.Queries;
using Serilog;
using Dalrotix.Core.IO;
using Dalrotix.Monitoring.Logging;

namespace Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits.Services;

public sealed class CloudOrphanedAuditDataCleaner : IOrphanedAuditDataCleaner
{
    /// <summary>
    /// Age gate in days. CleanUp turns it into a single UTC cut-off once per run, so a long walk
    /// uses the same cut-off throughout.
    /// </summary>
    public const int MinimumDirectoryAgeDays = 7;

    private readonly IMainDatabaseSession _session;
    private readonly DalrotixConfig _dalrotixConfig;
    private readonly IDirectoryAgeChecker _directoryAgeChecker;
    private readonly ILogger _logger;
    /// <summary>
    /// Replaced with a fresh instance in CleanUp before the walk starts, so the
    /// one-Error-per-template rule and the failure total reset on every run. Both reporters read
    /// it, so they must only be called after that assignment.
    /// </summary>
    private DirectoryFailureLog _directoryFailures;

    public CloudOrphanedAuditDataCleaner(
        IMainDatabaseSession session,
        DalrotixConfig dalrotixConfig,
        IDirectoryAgeChecker directoryAgeChecker,
        ILokiLogger logger)
    {
        ArgumentNullException.ThrowIfNull(session, nameof(session));
        ArgumentNullException.ThrowIfNull(dalrotixConfig, nameof(dalrotixConfig));
        ArgumentNullException.ThrowIfNull(directoryAgeChecker, nameof(directoryAgeChecker));
        ArgumentNullException.ThrowIfNull(logger, nameof(logger));

        _session = session;
        _dalrotixConfig = dalrotixConfig;
        _directoryAgeChecker = directoryAgeChecker;
        _logger = logger.ForContext(GetType());
    }

    public void CleanUp(CancellationToken cancellationToken)
    {
        // A token that is already cancelled ends the run before any file system or database work.
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        if (!Directory.Exists(_dalrotixConfig.ApplicationDataDirectory))
        {
            _logger.Fatal(
                "Application data directory does not exist: {DataDirectory}",
                _dalrotixConfig.ApplicationDataDirectory);
            return;
        }

        DirectoryInfo[] rootDirectories;
        try
        {
            var dataDirInfo = new DirectoryInfo(_dalrotixConfig.ApplicationDataDirectory);
            // Only immediate subdirectories are listed, and files at the top level are ignored.
            // Any enumeration error ends the run, because there is nothing left to walk.
            rootDirectories = dataDirInfo.GetDirectories();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error enumerating application data directory: {DataDirectory}",
                _dalrotixConfig.ApplicationDataDirectory);
            return;
        }

        // Returns before the failure log is created, so no summary is written for an empty data
        // directory.
        if (rootDirectories.Length == 0)
        {
            _logger.Warning(
                "No root directories found in application data directory: {DataDirectory}",
                _dalrotixConfig.ApplicationDataDirectory);
            return;
        }

        // Created only after all the early exits, so the summary in the finally block is written
        // only for runs that reach the walk.
        _directoryFailures = new DirectoryFailureLog();

        // The finally block writes the failure summary even when a cancellation check returns from
        // inside the loops.
        try
        {
            // Example: at noon on some day the cut-off is noon seven days earlier. A directory
            // last written six days ago is later than the cut-off and is skipped, while one
            // written exactly at the cut-off is not later and is reported.
            var ageThresholdUtc = DateTime.UtcNow - TimeSpan.FromDays(MinimumDirectoryAgeDays);

            foreach (var rootDirectory in rootDirectories)
            {
                // Checked before each project, so a stop request takes effect between directories.
                // The method returns instead of throwing, so the job logs a normal completion.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // Directories with non-numeric names are neither inspected nor reported.
                if (!IsNumericDirectory(rootDirectory.Name))
                {
                    continue;
                }

                // The lookup key is the project directory's full path.
                var websiteAuditExistsByPath = _session.Query(
                    new DoesWebsiteAuditExistByPathQuery(rootDirectory.FullName));

                // No audit row makes the project a candidate, but its children are checked first
                // because a crawl row may still point inside it.
                if (!websiteAuditExistsByPath)
                {
                    DirectoryInfo[] childDirectories;
                    try
                    {
                        childDirectories = rootDirectory.GetDirectories();
                    }
                    catch (Exception ex)
                    {
                        // The same failure handling is used throughout the walk. A directory that
                        // vanished is logged at Information, the first failure with a given
                        // template at Error, and repeats of that template at Debug. In every case
                        // this project is skipped and the walk continues with the next root.
                        if (DirectoryFailureLog.WasRemovedDuringWalk(ex))
                        {
                            _logger.Information(ex,
                                "Directory {Directory} was removed during the " +
                                "orphaned audit data walk", rootDirectory.FullName);
                        }
                        else if (_directoryFailures.IsFirst(
                            "Error enumerating child directories for orphan project: {Directory}"))
                        {
                            _logger.Error(ex,
                                "Error enumerating child directories for orphan project: {Directory}",
                                rootDirectory.FullName);
                        }
                        else
                        {
                            _logger.Debug(ex,
                                "Error enumerating child directories for orphan project: {Directory}",
                                rootDirectory.FullName);
                        }

                        continue;
                    }

                    var hasCrawlReference = false;

                    // Stops at the first numeric child that a crawl row references, either
                    // directly or through its archive twin. Later children are not checked here,
                    // because a preserved project is walked again by
                    // ReportOrphanedCrawlDirectories.
                    foreach (var childDirectory in childDirectories)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return;
                        }

                        // A non-numeric child cannot keep the project alive.
                        if (!IsNumericDirectory(childDirectory.Name))
                        {
                            continue;
                        }

                        if (_session.Query(
                            new DoesWebsiteAuditCrawlExistByPathQuery(childDirectory.FullName)))
                        {
                            hasCrawlReference = true;
                            break;
                        }

                        // A crawl row may point at the archive twin of this source directory
                        // rather than at the directory itself.
                        if (TryComputeArchiveTwinPath(
                                childDirectory.FullName,
                                _dalrotixConfig.DataDirectories,
                                out var archiveTwinPath)
                            && _session.Query(
                                new DoesWebsiteAuditCrawlExistByPathQuery(archiveTwinPath)))
                        {
                            hasCrawlReference = true;
                            break;
                        }
                    }

                    // A referenced child keeps the whole project. Its crawls are then reported one
                    // by one, so old unreferenced crawls inside an orphaned project can still be
                    // listed.
                    if (hasCrawlReference)
                    {
                        _logger.Warning(
                            "Preserving orphan project directory because a live crawl row references a child: {Directory}",
                            rootDirectory.FullName);

                        ReportOrphanedCrawlDirectories(rootDirectory, ageThresholdUtc, cancellationToken);
                    }
                    else
                    {
                        // Neither the project nor any numeric child is referenced, so the project
                        // as a whole goes through the age gate.
                        ReportOrphanProjectDirectory(rootDirectory, ageThresholdUtc);
                    }

                    continue;
                }

                // The audit row exists, so the project stays and only its crawl directories are
                // examined.
                ReportOrphanedCrawlDirectories(rootDirectory, ageThresholdUtc, cancellationToken);
            }
        }
        finally
        {
            // Writes the total only when more than one failure was counted.
            _directoryFailures.LogSummary(_logger);
        }
    }

    private void ReportOrphanProjectDirectory(DirectoryInfo projectDirectory, DateTime ageThresholdUtc)
    {
        try
        {
            // Age comes from the injected checker, not from DirectoryInfo. Any exception here is
            // caught below, so one bad project does not stop the walk.
            var lastWriteTimeUtc = _directoryAgeChecker.GetLastWriteTimeUtc(projectDirectory.FullName);

            if (lastWriteTimeUtc > ageThresholdUtc)
            {
                _logger.Warning(
                    "Skipping orphaned project directory (age gate: younger than {MinimumDirectoryAgeDays} days): {Directory}",
                    MinimumDirectoryAgeDays,
                    projectDirectory.FullName);
                return;
            }

            // Report only: this class never deletes, and this Warning is the whole outcome for an
            // old orphaned project.
            _logger.Warning("Would delete orphaned project directory: {Directory}", projectDirectory.FullName);
        }
        catch (Exception ex)
        {
            if (DirectoryFailureLog.WasRemovedDuringWalk(ex))
            {
                _logger.Information(ex,
                    "Directory {Directory} was removed during the orphaned audit data walk",
                    projectDirectory.FullName);
            }
            else if (_directoryFailures.IsFirst(
                "Error processing orphaned project directory: {Directory}"))
            {
                _logger.Error(ex, "Error processing orphaned project directory: {Directory}",
                    projectDirectory.FullName);
            }
            else
            {
                _logger.Debug(ex, "Error processing orphaned project directory: {Directory}",
                    projectDirectory.FullName);
            }
        }
    }

    private void ReportOrphanedCrawlDirectories(
        DirectoryInfo projectDirectory,
        DateTime ageThresholdUtc,
        CancellationToken cancellationToken)
    {
        DirectoryInfo[] crawlDirectories;
        try
        {
            // A failure here ends this method for this project only; CleanUp moves on to the next
            // root.
            crawlDirectories = projectDirectory.GetDirectories();
        }
        catch (Exception ex)
        {
            if (DirectoryFailureLog.WasRemovedDuringWalk(ex))
            {
                _logger.Information(ex,
                    "Directory {Directory} was removed during the orphaned audit data walk",
                    projectDirectory.FullName);
            }
            else if (_directoryFailures.IsFirst(
                "Error enumerating crawl directories for project: {Directory}"))
            {
                _logger.Error(ex, "Error enumerating crawl directories for project: {Directory}",
                    projectDirectory.FullName);
            }
            else
            {
                _logger.Debug(ex, "Error enumerating crawl directories for project: {Directory}",
                    projectDirectory.FullName);
            }
            return;
        }

        foreach (var crawlDirectory in crawlDirectories)
        {
            // Returning here leaves the remaining crawls of this project and all later projects
            // unvisited.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            if (!IsNumericDirectory(crawlDirectory.Name))
            {
                continue;
            }

            // Each numeric crawl directory is looked up by its own full path first. The archive
            // twin is tried only when that lookup misses.
            var crawlExists = _session.Query(
                new DoesWebsiteAuditCrawlExistByPathQuery(crawlDirectory.FullName));

            if (!crawlExists)
            {
                // Preserve the source directory when a crawl row points at its archive twin;
                // otherwise the age gate applies.
                if (TryComputeArchiveTwinPath(
                        crawlDirectory.FullName,
                        _dalrotixConfig.DataDirectories,
                        out var archiveTwinPath)
                    && _session.Query(new DoesWebsiteAuditCrawlExistByPathQuery(archiveTwinPath)))
                {
                    // A twin reference keeps the source directory without checking its age.
                    _logger.Information(
                        "Preserving archived crawl source directory (row points at archive twin {ArchiveTwinPath}): {Directory}",
                        archiveTwinPath,
                        crawlDirectory.FullName);
                    continue;
                }

                try
                {
                    var lastWriteTimeUtc = _directoryAgeChecker.GetLastWriteTimeUtc(crawlDirectory.FullName);

                    // A crawl written later than the cut-off is skipped. One written exactly at
                    // the cut-off is reported.
                    if (lastWriteTimeUtc > ageThresholdUtc)
                    {
                        _logger.Warning(
                            "Skipping orphaned crawl directory (age gate: younger than {MinimumDirectoryAgeDays} days): {Directory}",
                            MinimumDirectoryAgeDays,
                            crawlDirectory.FullName);
                        continue;
                    }

                    _logger.Warning("Would delete orphaned crawl directory: {Directory}", crawlDirectory.FullName);
                }
                catch (Exception ex)
                {
                    // An error here skips only this crawl directory, and the loop goes on with the
                    // next one.
                    if (DirectoryFailureLog.WasRemovedDuringWalk(ex))
                    {
                        _logger.Information(ex,
                            "Directory {Directory} was removed during the orphaned audit data walk",
                            crawlDirectory.FullName);
                    }
                    else if (_directoryFailures.IsFirst(
                        "Error processing orphaned crawl directory: {Directory}"))
                    {
                        _logger.Error(ex, "Error processing orphaned crawl directory: {Directory}",
                            crawlDirectory.FullName);
                    }
                    else
                    {
                        _logger.Debug(ex, "Error processing orphaned crawl directory: {Directory}",
                            crawlDirectory.FullName);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Computes the archive twin of a source directory: the live data root replaced by the
    /// archive root. Returns false when this is already the archive walk, when the path is
    /// not under the data root, when the result leaves the archive root, or when a path
    /// cannot be resolved.
    /// </summary>
    private static bool TryComputeArchiveTwinPath(
        string storagePath,
        IDataDirectories directories,
        out string? archiveTwinPath)
    {
        // Set first so that every false return leaves the out value null.
        archiveTwinPath = null;

        string fullStoragePath;
        string dataRoot;
        string archiveRoot;

        try
        {
            // Each path is made absolute before any comparison, so a relative value is resolved
            // against the process's current directory.
            fullStoragePath = Path.GetFullPath(storagePath);
            dataRoot = Path.GetFullPath(directories.DataDirectory);
            archiveRoot = Path.GetFullPath(directories.ArchiveDirectory);

            // Already the archive walk — nothing to twin.
            if (string.Equals(dataRoot, archiveRoot, StringComparison.Ordinal))
            {
                return false;
            }

            // Only a path under the data root can be twinned.
            if (!fullStoragePath.StartsWith(
                    dataRoot + Path.DirectorySeparatorChar,
                    StringComparison.Ordinal))
            {
                return false;
            }

            // Example: with data root /srv/data, archive root /srv/archive and source
            // /srv/data/12/345, the relative path is 12/345 and the twin is /srv/archive/12/345. A
            // source equal to the data root fails the separator-suffixed prefix check above, so
            // the root itself has no twin. Comparisons are ordinal, so paths that differ only in
            // letter case are treated as different.
            var relativePath = Path.GetRelativePath(dataRoot, fullStoragePath);
            var computedTwin = Path.GetFullPath(Path.Combine(archiveRoot, relativePath));

            // The composition must stay under the archive root.
            if (!computedTwin.StartsWith(
                    archiveRoot + Path.DirectorySeparatorChar,
                    StringComparison.Ordinal))
            {
                return false;
            }

            archiveTwinPath = computedTwin;
            return true;
        }
        catch (Exception)
        {
            // Unsafe or malformed path — the caller falls through to the default behaviour.
            return false;
        }
    }

    /// <summary>
    /// Every character must be an ASCII digit, so a name like "1a2" does not qualify.
    /// </summary>
    private static bool IsNumericDirectory(string? directoryName)
    {
        // This check is what keeps an empty name from qualifying, because All returns true on an
        // empty sequence.
        if (string.IsNullOrEmpty(directoryName))
        {
            return false;
        }

        // Only '0' to '9' pass, so other Unicode digits fail. Leading zeros are allowed, so 007
        // qualifies.
        return directoryName.All(char.IsAsciiDigit);
    }
}

/// <summary>
/// Tracks directory failures during an orphaned audit data walk and reports only the
/// first occurrence of each distinct message template at that level — the later copies
/// land as Debug.
/// </summary>
internal sealed class DirectoryFailureLog
{
    /// <summary>
    /// Keyed by message template text, not by directory. Each kind of failure therefore gets one
    /// high-level log per run, however many directories hit it.
    /// </summary>
    private readonly HashSet<string> _seenTemplates = new(StringComparer.Ordinal);
    /// <summary>
    /// Counts every call to IsFirst, whether first or repeat. Removals during the walk never call
    /// IsFirst, so they are not counted.
    /// </summary>
    private int _failureCount;

    /// <summary>
    /// A directory that disappears between enumeration and inspection is a race with a
    /// concurrent writer, not a defect, so it is reported at Information.
    /// </summary>
    public static bool WasRemovedDuringWalk(Exception exception)
        => exception is DirectoryNotFoundException or FileNotFoundException;

    /// <summary>
    /// Call it exactly once per failure, because it both counts the failure and deduplicates the
    /// template. Add returns false for a template that was already seen.
    /// </summary>
    public bool IsFirst(string messageTemplate)
    {
        _failureCount++;
        return _seenTemplates.Add(messageTemplate);
    }

    public void LogSummary(ILogger logger)
    {
        // A single failure has already been logged at full level, so the total is written only
        // when there were two or more.
        if (_failureCount > 1)
        {
            logger.Information(
                "Orphaned audit data walk had {FailureCount} directory failures",
                _failureCount);
        }
    }
}
