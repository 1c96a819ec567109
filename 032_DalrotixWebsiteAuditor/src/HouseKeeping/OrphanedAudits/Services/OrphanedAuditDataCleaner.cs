/*
 * Deletes numbered project directories and numbered crawl subdirectories under the application
 * data directory when no database row refers to them and they are at least seven days old. CleanUp
 * walks the top-level directories and queries the main database session for an audit row per
 * project path. An unreferenced project is deleted whole through TryDeleteOrphanProjectDirectory.
 * When the project or one of its children is referenced, CleanUpOrphanedCrawlDirectories deletes
 * unreferenced crawls one at a time. Deletion goes through an injected delegate, and failures pass
 * through a per-run DirectoryFailureLog that logs the first failure of each kind at Warning and
 * the rest at Debug.
 */
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits.Queries;
using Serilog;
using Dalrotix.Common.IO;
using Dalrotix.Monitoring.Logging;

namespace Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits.Services;

public sealed class OrphanedAuditDataCleaner : IOrphanedAuditDataCleaner
{
    /// <summary>
    /// Age gate in days, converted once per run into a UTC cut-off.
    /// </summary>
    public const int MinimumDirectoryAgeDays = 7;

    private readonly IMainDatabaseSession _session;
    private readonly DalrotixConfig _dalrotixConfig;
    private readonly IDirectoryAgeChecker _directoryAgeChecker;
    private readonly ILogger _logger;
    /// <summary>
    /// Receives the full directory path and this class's contextual logger. The public constructor
    /// binds it to DirectoryManager.DeleteDirectory.
    /// </summary>
    private readonly Action<string, ILogger> _deleteDirectory;
    /// <summary>
    /// Created fresh at the start of each walk, so deduplication of failure messages and the
    /// failure count reset every run.
    /// </summary>
    private DirectoryFailureLog _directoryFailures;

    public OrphanedAuditDataCleaner(
        IMainDatabaseSession session,
        DalrotixConfig dalrotixConfig,
        IDirectoryAgeChecker directoryAgeChecker,
        ILokiLogger logger)
        : this(session, dalrotixConfig, directoryAgeChecker, logger, DirectoryManager.DeleteDirectory)
    {
    }

    /// <summary>
    /// Lets a caller supply the delete action. The logger is wrapped with ForContext once, and that
    /// wrapped logger is passed to every delete call.
    /// </summary>
    internal OrphanedAuditDataCleaner(
        IMainDatabaseSession session,
        DalrotixConfig dalrotixConfig,
        IDirectoryAgeChecker directoryAgeChecker,
        ILokiLogger logger,
        Action<string, ILogger> deleteDirectory)
    {
        ArgumentNullException.ThrowIfNull(session, nameof(session));
        ArgumentNullException.ThrowIfNull(dalrotixConfig, nameof(dalrotixConfig));
        ArgumentNullException.ThrowIfNull(directoryAgeChecker, nameof(directoryAgeChecker));
        ArgumentNullException.ThrowIfNull(logger, nameof(logger));

        _session = session;
        _dalrotixConfig = dalrotixConfig;
        _directoryAgeChecker = directoryAgeChecker;
        _logger = logger.ForContext(GetType());
        _deleteDirectory = deleteDirectory;
    }

    public void CleanUp(CancellationToken cancellationToken)
    {
        // A token that is already cancelled ends the run before anything is touched.
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // A missing data directory is logged at Warning and ends the run with nothing deleted.
        if (!Directory.Exists(_dalrotixConfig.ApplicationDataDirectory))
        {
            _logger.Warning("Application data directory does not exist: {DataDirectory}",
                _dalrotixConfig.ApplicationDataDirectory);
            return;
        }

        DirectoryInfo[] rootDirectories;
        try
        {
            var dataDirInfo = new DirectoryInfo(_dalrotixConfig.ApplicationDataDirectory);
            // Any enumeration error ends the run, because there is nothing to walk.
            rootDirectories = dataDirInfo.GetDirectories();
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Error enumerating application data directory: {DataDirectory}",
                _dalrotixConfig.ApplicationDataDirectory);
            return;
        }

        // Returns before the failure log is created, so no summary is written.
        if (rootDirectories.Length == 0)
        {
            _logger.Warning("No root directories found in application data directory: {DataDirectory}",
                _dalrotixConfig.ApplicationDataDirectory);
            return;
        }

        _directoryFailures = new DirectoryFailureLog();

        // The finally block writes the failure summary even when cancellation returns from inside
        // the loops.
        try
        {
            // Example: at noon on some day the cut-off is noon seven days earlier. A directory
            // last written six days ago is kept, and one written at or before the cut-off may be
            // deleted.
            var ageThresholdUtc = DateTime.UtcNow - TimeSpan.FromDays(MinimumDirectoryAgeDays);

            foreach (var rootDirectory in rootDirectories)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // Non-numeric directories are never inspected or deleted.
                if (!IsNumericDirectory(rootDirectory.Name))
                {
                    continue;
                }

                // The lookup key is the project directory's full path.
                var websiteAuditExistsByPath = _session.Query(
                    new DoesWebsiteAuditExistByPathQuery(rootDirectory.FullName));

                // No audit row, but the children are checked before anything is deleted, because a
                // crawl row may still point inside the project.
                if (!websiteAuditExistsByPath)
                {
                    DirectoryInfo[] childDirectories;
                    try
                    {
                        childDirectories = rootDirectory.GetDirectories();
                    }
                    catch (Exception ex)
                    {
                        // A vanished directory is logged at Information, the first failure of this
                        // template at Warning, and repeats at Debug. The project is skipped, not
                        // deleted, and the walk goes on.
                        if (DirectoryFailureLog.WasRemovedDuringWalk(ex))
                        {
                            _logger.Information(ex,
                                "Directory {Directory} was removed during the orphaned audit data walk",
                                rootDirectory.FullName);
                        }
                        else if (_directoryFailures.IsFirst(
                            "Error enumerating child directories for orphan project: {Directory}"))
                        {
                            _logger.Warning(ex,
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

                    // Only a crawl row that matches a child's own full path counts here, and the
                    // first match is enough to keep the project.
                    foreach (var childDirectory in childDirectories)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return;
                        }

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
                    }

                    // Keeping the project still lets old unreferenced crawls inside it be deleted
                    // one by one.
                    if (hasCrawlReference)
                    {
                        _logger.Warning(
                            "Preserving orphan project directory because a live crawl row references a child: {Directory}",
                            rootDirectory.FullName);
                        CleanUpOrphanedCrawlDirectories(rootDirectory, ageThresholdUtc, cancellationToken);
                    }
                    else
                    {
                        // Nothing references the project at any level, so the whole directory is
                        // deleted if it passes the age gate.
                        TryDeleteOrphanProjectDirectory(rootDirectory, ageThresholdUtc);
                    }

                    continue;
                }

                // The audit row exists, so only unreferenced crawl directories inside it are
                // candidates.
                CleanUpOrphanedCrawlDirectories(rootDirectory, ageThresholdUtc, cancellationToken);
            }
        }
        finally
        {
            _directoryFailures.LogSummary(_logger);
        }
    }

    private void TryDeleteOrphanProjectDirectory(DirectoryInfo projectDirectory, DateTime ageThresholdUtc)
    {
        try
        {
            var lastWriteTimeUtc = _directoryAgeChecker.GetLastWriteTimeUtc(projectDirectory.FullName);

            // A directory written later than the cut-off is kept. One written exactly at the
            // cut-off is deleted.
            if (lastWriteTimeUtc > ageThresholdUtc)
            {
                _logger.Warning(
                    "Skipping orphaned project directory (age gate: younger than {MinimumDirectoryAgeDays} days): {Directory}",
                    MinimumDirectoryAgeDays,
                    projectDirectory.FullName);
                return;
            }

            // Deletion runs before the success log, so a delete that throws never logs Deleted. A
            // DirectoryNotFoundException or FileNotFoundException from it is reported at
            // Information as a removal during the walk.
            _deleteDirectory(projectDirectory.FullName, _logger);
            _logger.Warning("Deleted orphaned project directory: {Directory}", projectDirectory.FullName);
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
                _logger.Warning(ex,
                    "Error processing orphaned project directory: {Directory}",
                    projectDirectory.FullName);
            }
            else
            {
                _logger.Debug(ex,
                    "Error processing orphaned project directory: {Directory}",
                    projectDirectory.FullName);
            }
        }
    }

    private void CleanUpOrphanedCrawlDirectories(
        DirectoryInfo projectDirectory,
        DateTime ageThresholdUtc,
        CancellationToken cancellationToken)
    {
        DirectoryInfo[] crawlDirectories;
        try
        {
            // A failure here skips only this project's crawls; CleanUp continues with the next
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
                _logger.Warning(ex,
                    "Error enumerating crawl directories for project: {Directory}",
                    projectDirectory.FullName);
            }
            else
            {
                _logger.Debug(ex,
                    "Error enumerating crawl directories for project: {Directory}",
                    projectDirectory.FullName);
            }
            return;
        }

        foreach (var crawlDirectory in crawlDirectories)
        {
            // Cancellation stops between crawls, and directories already deleted stay deleted.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            if (!IsNumericDirectory(crawlDirectory.Name))
            {
                continue;
            }

            // Each numeric crawl directory is matched by its own full path only.
            var crawlExists = _session.Query(
                new DoesWebsiteAuditCrawlExistByPathQuery(crawlDirectory.FullName));

            if (!crawlExists)
            {
                try
                {
                    var lastWriteTimeUtc = _directoryAgeChecker.GetLastWriteTimeUtc(crawlDirectory.FullName);

                    if (lastWriteTimeUtc > ageThresholdUtc)
                    {
                        _logger.Warning(
                            "Skipping orphaned crawl directory (age gate: younger than {MinimumDirectoryAgeDays} days): {Directory}",
                            MinimumDirectoryAgeDays,
                            crawlDirectory.FullName);
                        continue;
                    }

                    // A failing delete leaves the directory for a later run and does not stop the
                    // loop.
                    _deleteDirectory(crawlDirectory.FullName, _logger);
                    _logger.Warning("Deleted orphaned crawl directory: {Directory}", crawlDirectory.FullName);
                }
                catch (Exception ex)
                {
                    // An error skips only this crawl directory, and the loop goes on with the next
                    // one.
                    if (DirectoryFailureLog.WasRemovedDuringWalk(ex))
                    {
                        _logger.Information(ex,
                            "Directory {Directory} was removed during the orphaned audit data walk",
                            crawlDirectory.FullName);
                    }
                    else if (_directoryFailures.IsFirst(
                        "Error processing orphaned crawl directory: {Directory}"))
                    {
                        _logger.Warning(ex,
                            "Error processing orphaned crawl directory: {Directory}",
                            crawlDirectory.FullName);
                    }
                    else
                    {
                        _logger.Debug(ex,
                            "Error processing orphaned crawl directory: {Directory}",
                            crawlDirectory.FullName);
                    }
                }
            }
        }
    }

    private static bool IsNumericDirectory(string? directoryName)
    {
        // This check is required, because All returns true on an empty sequence.
        if (string.IsNullOrEmpty(directoryName))
        {
            return false;
        }

        return directoryName.All(char.IsAsciiDigit);
    }
}
