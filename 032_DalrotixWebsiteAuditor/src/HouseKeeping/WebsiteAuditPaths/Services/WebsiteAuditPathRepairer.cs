/*
 * Repairs website audit rows whose DataDirectoryPath or FileDirectoryPath is null or empty. Repair
 * fetches the candidates and passes each row to RepairAudit, which keeps the existing data path,
 * derives one from a path ending in a Files directory, or mints a new directory under a writable
 * root and re-roots missing file references in the settings JSON. It then creates the directories
 * and persists through a command whose predicate on the fetched values turns a concurrently
 * changed row into a skip. Failures are classified by markers on the exception, and cancellation
 * is checked before the fetch and before each audit.
 */
using System.Text.Json.Nodes;
using Dalrotix.Common.IO;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.HouseKeeping.WebsiteAuditPaths.Commands;
using Dalrotix.WebsiteAuditor.HouseKeeping.WebsiteAuditPaths.Queries;
using Dalrotix.WebsiteAuditor.Infrastructure;
using ILogger = Serilog.ILogger;

namespace Dalrotix.WebsiteAuditor.HouseKeeping.WebsiteAuditPaths.Services;

public sealed class WebsiteAuditPathRepairer : IWebsiteAuditPathRepairer
{
    /// <summary>
    /// The standard name of a website audit's crawl-files subdirectory.
    /// </summary>
    public const string FilesDirectoryName = "Files";

    private readonly IMainDatabaseSession _session;
    private readonly DalrotixConfig _dalrotixConfig;
    private readonly IAuditDataDirectoryProvider _auditDataDirectoryProvider;
    private readonly ILogger _logger;
    /// <summary>
    /// Directory-creation delegate. The public constructor binds it to
    /// DirectoryManager.CreateDirectory(path, null), and the internal constructor lets a caller
    /// supply a different action; every directory RepairAudit creates goes through it via
    /// CreateDirectory.
    /// </summary>
    private readonly Action<string> _createDirectory;

    // Data key used to identify directory creation exceptions and calculate whether to surface at Error level
    private const string DirectoryDataKey = "Directory";

    public WebsiteAuditPathRepairer(
        IMainDatabaseSession session,
        DalrotixConfig dalrotixConfig,
        IAuditDataDirectoryProvider auditDataDirectoryProvider,
        ILokiLogger logger)
        : this(session, dalrotixConfig, auditDataDirectoryProvider, logger, path =>
            DirectoryManager.CreateDirectory(path, null))
    {
    }

    internal WebsiteAuditPathRepairer(
        IMainDatabaseSession session,
        DalrotixConfig dalrotixConfig,
        IAuditDataDirectoryProvider auditDataDirectoryProvider,
        ILokiLogger logger,
        Action<string> createDirectory)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(dalrotixConfig);
        ArgumentNullException.ThrowIfNull(auditDataDirectoryProvider);
        ArgumentNullException.ThrowIfNull(logger);

        _session = session;
        _dalrotixConfig = dalrotixConfig;
        _auditDataDirectoryProvider = auditDataDirectoryProvider;
        _logger = logger.ForContext<WebsiteAuditPathRepairer>();
        _createDirectory = createDirectory;
    }

    /// <summary>
    /// Returns without the closing summary line when cancelled before the fetch, when the query
    /// yields null or an empty list, or when cancellation is seen between audits.
    /// </summary>
    public void Repair(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            _logger.Information("Cancellation requested before fetching; nothing done");
            return;
        }

        _logger.Information("Fetching website audits with a missing path column");
        var audits = _session.Query(new FetchWebsiteAuditsForMaintenanceQuery());

        if (audits is null)
        {
            _logger.Information("Query returned null; nothing to repair");
            return;
        }

        if (audits.Count == 0)
        {
            _logger.Information("No website audits with a missing path column; nothing to repair");
            return;
        }

        _logger.Information("Fetched {Count} website audits with a missing path column", audits.Count);

        // Each audit increments exactly one counter, so the three add up to audits.Count when the
        // loop finishes. The flags make only the first directory failure and the first general
        // failure log at Warning or Error, and repeats drop to Debug, so a root that fails for
        // every audit yields one prominent entry.
        var successCount = 0;
        var skippedCount = 0;
        var failedCount = 0;
        var loggedDirectoryFailure = false;
        var loggedAuditFailure = false;

        for (var i = 0; i < audits.Count; i++)
        {
            // Checked only between audits, so an audit already in progress finishes its directory
            // creation and database write. Here i is the number already processed, e.g. 3 of 10
            // when stopping before the fourth.
            if (cancellationToken.IsCancellationRequested)
            {
                _logger.Information("Cancellation requested after processing {Processed} of {Count} website audits; stopping", i, audits.Count);
                return;
            }

            var audit = audits[i];
            _logger.Information(
                "Processing website audit {WebsiteAuditId} ({Name}) [{Position}/{Count}]: DataDirectoryPath {DataDirectoryPath}, FileDirectoryPath {FileDirectoryPath}",
                audit.Id, audit.Name, i + 1, audits.Count, audit.DataDirectoryPath, audit.FileDirectoryPath);

            try
            {
                if (RepairAudit(audit))
                {
                    successCount++;
                }
                else
                {
                    skippedCount++;
                }
            }
            catch (Exception ex) when (ex.Data[DirectoryDataKey] is string directory)
            {
                // Only exceptions tagged by CreateDirectory reach this clause, because the filter
                // requires a string under DirectoryDataKey. The first is logged at Error on Cloud
                // and at Warning elsewhere; all later ones go to Debug on any host.
                failedCount++;
                if (loggedDirectoryFailure)
                {
                    _logger.Debug(ex, "Could not create directory {Directory} for website audit {WebsiteAuditId}", directory, audit.Id);
                }
                else if (_dalrotixConfig.IsCloud)
                {
                    loggedDirectoryFailure = true;
                    _logger.Error(ex, "Could not create directory {Directory} for website audit {WebsiteAuditId}", directory, audit.Id);
                }
                else
                {
                    loggedDirectoryFailure = true;
                    _logger.Warning(ex, "Could not create directory {Directory} for website audit {WebsiteAuditId}", directory, audit.Id);
                }
            }
            catch (Exception ex) when (DatabaseSessionFailure.WasLogged(ex))
            {
                // Matches exceptions that RepairAudit marked with
                // DatabaseSessionFailure.MarkLogged after ExecuteCommand threw. They are counted
                // and noted at Information level here, with no exception attached.
                failedCount++;
                _logger.Information("Website audit {WebsiteAuditId} ({Name}) not repaired because a database command failed", audit.Id, audit.Name);
            }
            catch (Exception ex)
            {
                // Catch-all for failures that carry neither marker, such as an exception from the
                // audit data directory provider. The first is logged at Error and the rest at
                // Debug.
                failedCount++;
                if (loggedAuditFailure)
                {
                    _logger.Debug(ex, "Error repairing website audit {WebsiteAuditId} ({Name})", audit.Id, audit.Name);
                }
                else
                {
                    loggedAuditFailure = true;
                    _logger.Error(ex, "Error repairing website audit {WebsiteAuditId} ({Name})", audit.Id, audit.Name);
                }
            }
        }

        _logger.Information(
            "Finished: {Repaired} repaired, {Skipped} skipped, {Failed} failed of {Count} website audits",
            successCount, skippedCount, failedCount, audits.Count);
    }

    /// <summary>
    /// Repairs a single website audit, returning <c>false</c> when the audit is skipped
    /// (already has both path columns populated) and <c>true</c> when repaired.
    /// </summary>
    private bool RepairAudit(WebsiteAudit audit)
    {
        // IsNullOrEmpty treats an empty string like NULL, as the query's filter does, so '' and
        // NULL columns take the same repair paths.
        var hasDataPath = !string.IsNullOrEmpty(audit.DataDirectoryPath);
        var hasFilesPath = !string.IsNullOrEmpty(audit.FileDirectoryPath);

        if (hasDataPath && hasFilesPath)
        {
            _logger.Information("Website audit {WebsiteAuditId} ({Name}) already has both path columns populated; skipping", audit.Id, audit.Name);
            return false;
        }

        string dataDirectoryPath;
        string filesDirectoryPath;
        string serializedSettings = null;
        var mintedDirectory = false;

        // The data directory comes from, in order: the existing DataDirectoryPath as is; the
        // parent of a FileDirectoryPath whose last segment is Files and whose parent is rooted;
        // otherwise a newly minted directory. Only the minted case touches SerializedSettings.
        if (hasDataPath)
        {
            dataDirectoryPath = audit.DataDirectoryPath;
            _logger.Information("Website audit {WebsiteAuditId} ({Name}): FileDirectoryPath is empty; deriving it from the existing DataDirectoryPath {DataDirectoryPath}", audit.Id, audit.Name, dataDirectoryPath);
        }
        else if (hasFilesPath && TryGetDataDirectoryFromFilesPath(audit, out var dataDirectoryFromFilesPath))
        {
            dataDirectoryPath = dataDirectoryFromFilesPath;
            _logger.Information("Website audit {WebsiteAuditId} ({Name}): DataDirectoryPath is empty; derived {DataDirectoryPath} from the existing FileDirectoryPath {FileDirectoryPath}", audit.Id, audit.Name, dataDirectoryPath, audit.FileDirectoryPath);
        }
        else
        {
            // The data directory cannot be derived, so mint a fresh directory rather than
            // guessing at an existing one; existing crawl directories are left in place.
            var auditDataDirectory = ResolveWritableAuditDataDirectory();
            // The new directory is the writable root combined with what
            // WebsiteAuditManager.CreateUniqueDirectoryPath returns for the audit id. Old crawl
            // directories stay where they were.
            dataDirectoryPath = Path.Combine(auditDataDirectory, WebsiteAuditManager.CreateUniqueDirectoryPath(audit.Id));
            mintedDirectory = true;

            _logger.Information(
                "Website audit {WebsiteAuditId} ({Name}): {Reason}; minting a new directory {DataDirectoryPath} under {RootDirectory}",
                audit.Id, audit.Name,
                hasFilesPath ? "the surviving FileDirectoryPath cannot be used to locate the data directory" : "both path columns are empty",
                dataDirectoryPath, auditDataDirectory);

            // File references in the settings are re-rooted onto the minted Files directory, which
            // is the same path computed after this branch. A null result leaves the settings
            // column as stored.
            serializedSettings = RewriteSettingsFilePaths(
                audit.SerializedSettings,
                Path.Combine(dataDirectoryPath, FilesDirectoryName),
                audit.Id);
        }

        // Always rebuilt as the data path plus Files, so in the derived case a trailing separator
        // or different casing is normalised: C:\Audits\42\files\ becomes C:\Audits\42\Files.
        filesDirectoryPath = Path.Combine(dataDirectoryPath, FilesDirectoryName);

        _logger.Information("Website audit {WebsiteAuditId} ({Name}): ensuring directories exist: {DataDirectoryPath} and {FileDirectoryPath}", audit.Id, audit.Name, dataDirectoryPath, filesDirectoryPath);
        // Both directories are created before the row is updated, so a creation failure leaves the
        // database untouched. The exception carries the failing directory for Repair's filter.
        CreateDirectory(dataDirectoryPath);
        CreateDirectory(filesDirectoryPath);

        _logger.Information("Website audit {WebsiteAuditId} ({Name}): persisting repaired paths (SerializedSettings {SettingsAction})", audit.Id, audit.Name, serializedSettings is null ? "untouched" : "rewritten");
        // The fetched column values, which may be NULL or empty, are passed as the expected
        // values, so the update lands only if neither column changed since the fetch.
        var command = new RepairWebsiteAuditPathsCommand(audit.Id, dataDirectoryPath, filesDirectoryPath, audit.DataDirectoryPath, audit.FileDirectoryPath, serializedSettings);
        try
        {
            _session.ExecuteCommand(command);
        }
        catch (Exception ex)
        {
            // Marking before rethrowing sends the exception to Repair's WasLogged clause, which
            // writes a brief Information line instead of taking the general Error path.
            DatabaseSessionFailure.MarkLogged(ex);
            throw;
        }

        // Zero rows means the predicate no longer matched, for instance because another writer
        // filled a path column. This counts as skipped, and any directories created above stay on
        // disk.
        if (command.RowsAffected == 0)
        {
            _logger.Information("Website audit {WebsiteAuditId} ({Name}): a path column changed after the fetch; repair skipped (the minted or derived directory is left for orphan cleanup)", audit.Id, audit.Name);
            return false;
        }

        _logger.Warning(
            "Repaired paths for website audit {WebsiteAuditId} ({Name}): DataDirectoryPath {OldDataDirectoryPath} -> {DataDirectoryPath}, FileDirectoryPath {OldFileDirectoryPath} -> {FileDirectoryPath}, settings rewritten: {SettingsRewritten}",
            audit.Id, audit.Name, audit.DataDirectoryPath, dataDirectoryPath, audit.FileDirectoryPath, filesDirectoryPath, serializedSettings is not null);

        if (mintedDirectory)
        {
            // Only the minted case can leave earlier crawl data elsewhere, because in the other
            // two cases the data directory comes from the audit's own stored paths.
            WarnIfCrawlsPredateRepair(audit);
        }

        return true;
    }

    private void CreateDirectory(string directory)
    {
        try
        {
            _createDirectory(directory);
        }
        catch (Exception ex)
        {
            // Tags the exception instead of wrapping it, so the original type and stack trace
            // reach Repair, whose first catch clause reads this key.
            ex.Data[DirectoryDataKey] = directory;
            throw;
        }
    }

    private void WarnIfCrawlsPredateRepair(WebsiteAudit audit)
    {
        if (audit.NumberOfCrawls > 0)
        {
            _logger.Warning(
                "Website audit {WebsiteAuditId} ({Name}) has {NumberOfCrawls} crawls whose directories predate this repair and were not moved",
                audit.Id, audit.Name, audit.NumberOfCrawls);
        }
        else
        {
            _logger.Information("Website audit {WebsiteAuditId} ({Name}) has no crawls; nothing predates the minted directory", audit.Id, audit.Name);
        }
    }

    /// <summary>
    /// Example: C:\Audits\42\Files\ is trimmed to C:\Audits\42\Files, giving leaf Files and parent
    /// C:\Audits\42, which is returned. A leaf such as Crawl or a relative parent such as Audits\42
    /// gives false, and the caller mints a directory instead.
    /// </summary>
    private bool TryGetDataDirectoryFromFilesPath(WebsiteAudit audit, out string dataDirectoryPath)
    {
        dataDirectoryPath = string.Empty;
        var filesDirectoryPath = audit.FileDirectoryPath;

        string leafName;
        string parent;
        try
        {
            var trimmed = Path.TrimEndingDirectorySeparator(filesDirectoryPath);
            leafName = Path.GetFileName(trimmed);
            parent = Path.GetDirectoryName(trimmed);
        }
        catch (Exception ex)
        {
            _logger.Information(ex, "Website audit {WebsiteAuditId} ({Name}): FileDirectoryPath {FileDirectoryPath} could not be parsed as a path", audit.Id, audit.Name, filesDirectoryPath);
            return false;
        }

        if (!string.Equals(leafName, FilesDirectoryName, StringComparison.OrdinalIgnoreCase))
        {
            _logger.Information("Website audit {WebsiteAuditId} ({Name}): FileDirectoryPath {FileDirectoryPath} leaf {Leaf} is not the canonical {FilesDirectoryName} directory", audit.Id, audit.Name, filesDirectoryPath, leafName, FilesDirectoryName);
            return false;
        }

        // A bare Files gives an empty parent, and a relative parent would resolve against the
        // process working directory, so both are rejected.
        if (string.IsNullOrEmpty(parent) || !Path.IsPathRooted(parent))
        {
            _logger.Information("Website audit {WebsiteAuditId} ({Name}): FileDirectoryPath {FileDirectoryPath} parent {Parent} is empty or not rooted", audit.Id, audit.Name, filesDirectoryPath, parent);
            return false;
        }

        dataDirectoryPath = parent;
        return true;
    }

    /// <summary>
    /// Uses the provider's configured directory when it is non-empty and
    /// DirectoryManager.IsWritable accepts it. Otherwise it returns DataDirectories.DataDirectory
    /// unchecked, so an unwritable fallback shows up later as a directory failure.
    /// </summary>
    private string ResolveWritableAuditDataDirectory()
    {
        var configured = _auditDataDirectoryProvider.GetConfiguredAuditDataDirectory();
        if (!string.IsNullOrEmpty(configured) && DirectoryManager.IsWritable(configured))
        {
            _logger.Information("Using configured audit data directory {AuditDataDirectory}", configured);
            return configured;
        }

        _logger.Warning(
            "Configured audit data directory {AuditDataDirectory} is missing or not writable; using {FallbackDataDirectory}",
            configured, _dalrotixConfig.DataDirectories.DataDirectory);
        return _dalrotixConfig.DataDirectories.DataDirectory;
    }

    /// <summary>
    /// Rewrites the <c>UrlListFiles[*].FilePath</c> and <c>XmlSitemapFiles[*].FilePath</c>
    /// entries of the stored settings JSON so each now-missing file points at the
    /// corresponding file under the new files directory.
    /// Returns the rewritten settings JSON, or <c>null</c> when nothing needed rewriting.
    /// </summary>
    private string RewriteSettingsFilePaths(string serializedSettings, string newFilesDirectoryPath, long auditId)
    {
        // Null means no rewrite, and the command reads it as leaving SerializedSettings unchanged.
        if (string.IsNullOrEmpty(serializedSettings))
        {
            _logger.Information("Website audit {WebsiteAuditId} has no serialized settings; nothing to rewrite", auditId);
            return null;
        }

        try
        {
            // A JSON array or scalar at the root casts to null here. Malformed JSON throws and
            // lands in the catch below, which also returns null.
            var root = JsonNode.Parse(serializedSettings) as JsonObject;
            if (root is null)
            {
                _logger.Information("Website audit {WebsiteAuditId} serialized settings is not a JSON object; leaving settings untouched", auditId);
                return null;
            }

            var totalRewritten = 0;

            // Each listed array is found by case-insensitive name. A missing property, or one that
            // is not an array, is skipped without affecting the other.
            foreach (var listPropertyName in FileListSettingsProperties)
            {
                var listNode = FindPropertyIgnoreCase(root, listPropertyName);
                if (listNode is not JsonArray entries)
                {
                    _logger.Information("Website audit {WebsiteAuditId} settings has no {Property} array; skipping", auditId, listPropertyName);
                    continue;
                }

                var rewritten = 0;
                foreach (var entry in entries)
                {
                    // Entries that are not objects are ignored, and only entries actually changed
                    // count toward the total.
                    if (entry is JsonObject fileObject && ReRootFilePathProperty(fileObject, newFilesDirectoryPath))
                    {
                        rewritten++;
                    }
                }

                _logger.Information("Website audit {WebsiteAuditId}: re-rooted {Rewritten} of {Total} {Property} entries onto {NewFilesDirectoryPath}", auditId, rewritten, entries.Count, listPropertyName, newFilesDirectoryPath);
                totalRewritten += rewritten;
            }

            // Returning null when nothing changed keeps the stored text as it is, since
            // ToJsonString writes compact output that may differ from it.
            if (totalRewritten == 0)
            {
                _logger.Information("Website audit {WebsiteAuditId}: no file references needed re-rooting; leaving settings untouched", auditId);
                return null;
            }

            return root.ToJsonString();
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Could not rewrite SerializedSettings for website audit {WebsiteAuditId}; leaving settings untouched", auditId);
            return null;
        }
    }

    /// <summary>
    /// If the named <c>FilePath</c> property points at a file which no longer exists,
    /// re-roots it to the same file name inside <paramref name="newFilesDirectoryPath"/>.
    /// Returns <c>true</c> when the entry was changed.
    /// </summary>
    private static bool ReRootFilePathProperty(JsonObject fileObject, string newFilesDirectoryPath)
    {
        // The FilePath key is matched ignoring case. The actual key is kept so that the rewrite
        // replaces that same property and does not add a second one.
        var filePathPropertyName = FindPropertyNameIgnoreCase(fileObject, "FilePath");
        if (filePathPropertyName is null)
        {
            return false;
        }

        // JSON null and non-string values such as numbers leave the entry unchanged.
        if (fileObject[filePathPropertyName] is not JsonValue valueNode
            || !valueNode.TryGetValue<string>(out var filePath))
        {
            return false;
        }

        if (string.IsNullOrEmpty(filePath))
        {
            return false;
        }

        // Only repair entries whose file has actually gone missing; a file
        // which still exists under its old path needs no intervention.
        if (File.Exists(filePath))
        {
            return false;
        }

        var fileName = Path.GetFileName(filePath);
        if (string.IsNullOrEmpty(fileName))
        {
            return false;
        }

        var rewrittenFilePath = Path.Combine(newFilesDirectoryPath, fileName);
        // An entry already pointing at the new location is not counted as rewritten.
        if (string.Equals(rewrittenFilePath, filePath, StringComparison.Ordinal))
        {
            return false;
        }

        fileObject[filePathPropertyName] = rewrittenFilePath;
        return true;
    }

    private static JsonNode FindPropertyIgnoreCase(JsonObject jsonObject, string propertyName)
    {
        var name = FindPropertyNameIgnoreCase(jsonObject, propertyName);
        return name is null ? null : jsonObject[name];
    }

    private static string FindPropertyNameIgnoreCase(JsonObject jsonObject, string propertyName)
    {
        foreach (var property in jsonObject)
        {
            if (string.Equals(property.Key, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                return property.Key;
            }
        }

        return null;
    }

    private static readonly string[] FileListSettingsProperties = { "UrlListFiles", "XmlSitemapFiles" };
}
