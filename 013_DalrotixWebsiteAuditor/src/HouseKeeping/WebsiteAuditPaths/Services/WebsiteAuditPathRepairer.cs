/*
 * Repairs website audit rows whose data or file directory column is empty, one audit at a time.
 * Repair fetches candidates with FetchWebsiteAuditsForMaintenanceQuery and passes each to
 * RepairAudit. RepairAudit keeps an existing DataDirectoryPath, derives one from a
 * FileDirectoryPath ending in Files, or mints a new directory and re-roots missing file references
 * in the settings JSON. It then creates the data and Files directories and sends one update
 * command carrying both the old and the new values. Per-audit errors are counted without stopping
 * the run, and cancellation is checked before the fetch and before each audit.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrotix.Common.IO;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.HouseKeeping.WebsiteAuditPaths.Commands;
using Dalrotix.WebsiteAuditor.HouseKeeping.WebsiteAuditPaths.Queries;

namespace Dalrotix.WebsiteAuditor.HouseKeeping.WebsiteAuditPaths.Services;

public sealed class WebsiteAuditPathRepairer : IWebsiteAuditPathRepairer
{
  /// <summary>
  /// Leaf name of every file directory this class builds. A surviving FileDirectoryPath must also
  /// end in this leaf, compared case-insensitively, for its parent to be reused as the data
  /// directory.
  /// </summary>
  public const string FilesDirectoryName = "Files";

  /// <summary>
  /// Top-level settings properties, matched case-insensitively, that hold arrays of file reference
  /// objects whose FilePath entries may be re-rooted when a directory is minted.
  /// </summary>
  private static readonly string[] FileListSettingsProperties = { "UrlListFiles", "XmlSitemapFiles" };

  private readonly IMainDatabaseSession _session;
  private readonly DalrotixConfig _dalrotixConfig;
  private readonly IAuditDataDirectoryProvider _auditDataDirectoryProvider;
  private readonly ILokiLogger _logger;

  public WebsiteAuditPathRepairer(
    IMainDatabaseSession session,
    DalrotixConfig dalrotixConfig,
    IAuditDataDirectoryProvider auditDataDirectoryProvider,
    ILokiLogger logger)
  {
    ArgumentNullException.ThrowIfNull(session);
    ArgumentNullException.ThrowIfNull(dalrotixConfig);
    ArgumentNullException.ThrowIfNull(auditDataDirectoryProvider);
    ArgumentNullException.ThrowIfNull(logger);

    _session = session;
    _dalrotixConfig = dalrotixConfig;
    _auditDataDirectoryProvider = auditDataDirectoryProvider;
    _logger = logger;
  }

  /// <summary>
  /// Fetch errors, a null or empty result and cancellation each end the run with a log entry
  /// instead of an exception.
  /// </summary>
  public void Repair(CancellationToken cancellationToken)
  {
    if (cancellationToken.IsCancellationRequested)
    {
      _logger.Information("[WebsiteAuditPathRepairer.Repair] Cancellation requested before fetching; nothing done");
      return;
    }

    _logger.Information("[WebsiteAuditPathRepairer.Repair] Fetching website audits with a missing path column");

    List<WebsiteAudit>? audits;

    try
    {
      // The query takes no cancellation token, so a request that arrives during the fetch is only
      // noticed at the first loop check.
      audits = _session.Query(new FetchWebsiteAuditsForMaintenanceQuery());
    }
    catch (Exception ex)
    {
      _logger.Error(ex, "[WebsiteAuditPathRepairer.Repair] Error fetching website audits for maintenance");
      return;
    }

    if (audits is null)
    {
      _logger.Information("[WebsiteAuditPathRepairer.Repair] Query returned null; nothing to repair");
      return;
    }

    if (audits.Count == 0)
    {
      _logger.Information("[WebsiteAuditPathRepairer.Repair] No website audits with a missing path column; nothing to repair");
      return;
    }

    _logger.Information("[WebsiteAuditPathRepairer.Repair] Fetched {Count} website audits with a missing path column", audits.Count);

    // Counters for the final summary; cancellation returns before that summary, so a cancelled run
    // never logs these totals.
    var repaired = 0;
    var skipped = 0;
    var failed = 0;

    for (var index = 0; index < audits.Count; index++)
    {
      // Checked between audits, not inside one, so an audit already in progress completes. Here
      // index equals the number already processed, e.g. 3 when stopping before the fourth.
      if (cancellationToken.IsCancellationRequested)
      {
        _logger.Information("[WebsiteAuditPathRepairer.Repair] Cancellation requested after processing {Processed} of {Count} website audits; stopping", index, audits.Count);
        return;
      }

      var audit = audits[index];

      _logger.Information(
        "[WebsiteAuditPathRepairer.Repair] Processing website audit {Id} ({Name}) [{Position}/{Count}]: DataDirectoryPath {DataDirectoryPath}, FileDirectoryPath {FileDirectoryPath}",
        audit.Id, audit.Name, index + 1, audits.Count, audit.DataDirectoryPath, audit.FileDirectoryPath);

      try
      {
        // A false result means the audit was skipped: either both columns were already filled, or
        // the update matched no row.
        if (RepairAudit(audit))
          repaired++;
        else
          skipped++;
      }
      catch (Exception ex)
      {
        // An exception from one audit, including from directory creation or the update command, is
        // counted and the loop moves on. Directories created before the failure remain on disk.
        failed++;
        _logger.Error(ex, "[WebsiteAuditPathRepairer.Repair] Error repairing website audit {Id} ({Name})", audit.Id, audit.Name);
      }
    }

    _logger.Information(
      "[WebsiteAuditPathRepairer.Repair] Finished: {Repaired} repaired, {Skipped} skipped, {Failed} failed of {Count} website audits",
      repaired, skipped, failed, audits.Count);
  }

  /// <summary>
  /// Returns <c>true</c> when the audit's path columns were repaired, <c>false</c> when it was skipped.
  /// </summary>
  private bool RepairAudit(WebsiteAudit audit)
  {
    // Uses the same null-or-empty test as the query; a whitespace-only value counts as populated
    // here.
    var dataDirectoryPopulated = !string.IsNullOrEmpty(audit.DataDirectoryPath);
    var fileDirectoryPopulated = !string.IsNullOrEmpty(audit.FileDirectoryPath);

    if (dataDirectoryPopulated && fileDirectoryPopulated)
    {
      _logger.Information("[WebsiteAuditPathRepairer.RepairAudit] Website audit {Id} ({Name}) already has both path columns populated; skipping", audit.Id, audit.Name);
      return false;
    }

    string newDataDirectoryPath;
    // Only the minting branch can set this, so in the other two branches the settings column is
    // never rewritten.
    string? newSerializedSettings = null;
    var mintedDirectory = false;

    // Minting, the last branch, also covers a FileDirectoryPath that is present but fails the
    // derivation checks, which the log reason below tells apart.
    if (dataDirectoryPopulated)
    {
      newDataDirectoryPath = audit.DataDirectoryPath;
      _logger.Information(
        "[WebsiteAuditPathRepairer.RepairAudit] Website audit {Id} ({Name}): FileDirectoryPath is empty; deriving it from the existing DataDirectoryPath {DataDirectoryPath}",
        audit.Id, audit.Name, newDataDirectoryPath);
    }
    else if (fileDirectoryPopulated && TryGetDataDirectoryFromFilesPath(audit, out var derivedDataDirectoryPath))
    {
      // Example: /srv/audits/abc/Files/ is trimmed to /srv/audits/abc/Files, its leaf Files
      // passes, so /srv/audits/abc becomes the data directory.
      newDataDirectoryPath = derivedDataDirectoryPath;
      _logger.Information(
        "[WebsiteAuditPathRepairer.RepairAudit] Website audit {Id} ({Name}): DataDirectoryPath is empty; derived {DataDirectoryPath} from the existing FileDirectoryPath {FileDirectoryPath}",
        audit.Id, audit.Name, newDataDirectoryPath, audit.FileDirectoryPath);
    }
    else
    {
      // There is no usable path to derive from; mint a new directory under a
      // writable audit data root and re-root the settings' file references onto it.
      var auditDataRoot = ResolveWritableAuditDataDirectory();
      // CreateUniqueDirectoryPath builds the directory name from the audit id, and that name is
      // joined onto the root chosen by ResolveWritableAuditDataDirectory.
      newDataDirectoryPath = Path.Combine(auditDataRoot, WebsiteAuditManager.CreateUniqueDirectoryPath(audit.Id));
      mintedDirectory = true;

      _logger.Information(
        "[WebsiteAuditPathRepairer.RepairAudit] Website audit {Id} ({Name}): {Reason}; minting a new directory {DataDirectoryPath} under {RootDirectory}",
        audit.Id, audit.Name,
        fileDirectoryPopulated
          ? "the surviving FileDirectoryPath cannot be used to locate the data directory"
          : "both path columns are empty",
        newDataDirectoryPath, auditDataRoot);

      // The settings are rewritten against the new Files directory before anything is persisted. A
      // rewrite failure yields null, so only the paths change.
      newSerializedSettings = RewriteSettingsFilePaths(audit.SerializedSettings, Path.Combine(newDataDirectoryPath, FilesDirectoryName), audit.Id);
    }

    // The file directory is always rebuilt as the chosen data directory plus Files. A derived
    // .../abc/files is therefore stored as .../abc/Files, which is a different directory on
    // case-sensitive file systems.
    var newFileDirectoryPath = Path.Combine(newDataDirectoryPath, FilesDirectoryName);

    _logger.Information(
      "[WebsiteAuditPathRepairer.RepairAudit] Website audit {Id} ({Name}): ensuring directories exist: {DataDirectoryPath} and {FileDirectoryPath}",
      audit.Id, audit.Name, newDataDirectoryPath, newFileDirectoryPath);

    // Creation runs before the update; an exception here skips the update, and Repair counts the
    // audit as failed.
    DirectoryManager.CreateDirectory(newDataDirectoryPath, _logger);
    DirectoryManager.CreateDirectory(newFileDirectoryPath, _logger);

    _logger.Information(
      "[WebsiteAuditPathRepairer.RepairAudit] Website audit {Id} ({Name}): persisting repaired paths (SerializedSettings {SettingsAction})",
      audit.Id, audit.Name, newSerializedSettings is null ? "untouched" : "rewritten");

    // The old column values travel with the new ones so the command can match the row as it was
    // fetched; RowsAffected is read after execution.
    var command = new RepairWebsiteAuditPathsCommand(
      audit.Id,
      newDataDirectoryPath,
      newFileDirectoryPath,
      audit.DataDirectoryPath,
      audit.FileDirectoryPath,
      newSerializedSettings);

    _session.ExecuteCommand(command);

    if (command.RowsAffected == 0)
    {
      // The row changed after FetchWebsiteAuditsForMaintenanceQuery ran.
      _logger.Information(
        "[WebsiteAuditPathRepairer.RepairAudit] Website audit {Id} ({Name}): a path column changed after the fetch; repair skipped (the minted or derived directory is left for orphan cleanup)",
        audit.Id, audit.Name);
      // Repair counts this as skipped rather than failed, and any rewritten settings are discarded
      // together with the paths.
      return false;
    }

    _logger.Warning(
      "[WebsiteAuditPathRepairer.RepairAudit] Repaired paths for website audit {Id} ({Name}): DataDirectoryPath {OldDataDirectoryPath} -> {DataDirectoryPath}, FileDirectoryPath {OldFileDirectoryPath} -> {FileDirectoryPath}, settings rewritten: {SettingsRewritten}",
      audit.Id, audit.Name, audit.DataDirectoryPath, newDataDirectoryPath, audit.FileDirectoryPath, newFileDirectoryPath, newSerializedSettings is not null);

    // Crawl directories are not moved by this repair, so audits that already have crawls are
    // flagged once a minted directory replaces their data directory.
    if (mintedDirectory)
      WarnIfCrawlsPredateRepair(audit);

    return true;
  }

  private void WarnIfCrawlsPredateRepair(WebsiteAudit audit)
  {
    if (audit.NumberOfCrawls > 0)
    {
      _logger.Warning(
        "[WebsiteAuditPathRepairer.WarnIfCrawlsPredateRepair] Website audit {Id} ({Name}) has {NumberOfCrawls} crawls whose directories predate this repair and were not moved",
        audit.Id, audit.Name, audit.NumberOfCrawls);
      return;
    }

    _logger.Information(
      "[WebsiteAuditPathRepairer.WarnIfCrawlsPredateRepair] Website audit {Id} ({Name}) has no crawls; nothing predates the minted directory",
      audit.Id, audit.Name);
  }

  /// <summary>
  /// Derives the audit data directory as the parent of the audit's surviving
  /// FileDirectoryPath when its leaf is <c>"Files"</c>. Parent-less or relative
  /// paths are rejected.
  /// </summary>
  private bool TryGetDataDirectoryFromFilesPath(WebsiteAudit audit, out string dataDirectoryPath)
  {
    dataDirectoryPath = string.Empty;

    var fileDirectoryPath = audit.FileDirectoryPath;

    string fileLeaf;
    string? parentDirectory;

    // Any exception while parsing returns false, which sends RepairAudit to the minting branch.
    try
    {
      // Trimming a trailing separator first makes GetFileName return the last directory name;
      // without it, /a/Files/ would yield an empty leaf.
      var trimmed = Path.TrimEndingDirectorySeparator(fileDirectoryPath);
      fileLeaf = Path.GetFileName(trimmed);
      parentDirectory = Path.GetDirectoryName(trimmed);
    }
    catch (Exception ex)
    {
      _logger.Information(ex, "[WebsiteAuditPathRepairer.TryGetDataDirectoryFromFilesPath] Website audit {Id} ({Name}): FileDirectoryPath {FileDirectoryPath} could not be parsed as a path", audit.Id, audit.Name, fileDirectoryPath);
      return false;
    }

    if (!string.Equals(fileLeaf, FilesDirectoryName, StringComparison.OrdinalIgnoreCase))
    {
      _logger.Information("[WebsiteAuditPathRepairer.TryGetDataDirectoryFromFilesPath] Website audit {Id} ({Name}): FileDirectoryPath {FileDirectoryPath} leaf {Leaf} is not the canonical {FilesDirectoryName} directory", audit.Id, audit.Name, fileDirectoryPath, fileLeaf, FilesDirectoryName);
      return false;
    }

    // A relative parent such as audits/abc from audits/abc/Files is rejected, as is a bare Files
    // that has no parent, so only absolute directories are reused.
    if (string.IsNullOrEmpty(parentDirectory) || !Path.IsPathRooted(parentDirectory))
    {
      _logger.Information(
        "[WebsiteAuditPathRepairer.TryGetDataDirectoryFromFilesPath] Website audit {Id} ({Name}): FileDirectoryPath {FileDirectoryPath} parent {Parent} is empty or not rooted",
        audit.Id, audit.Name, fileDirectoryPath, parentDirectory);
      return false;
    }

    dataDirectoryPath = parentDirectory;
    return true;
  }

  /// <summary>
  /// Resolves the writable audit data root: prefer the configured <c>AuditDataDirectory</c>,
  /// fall back to the configured data directory when that is missing or not writable.
  /// </summary>
  private string ResolveWritableAuditDataDirectory()
  {
    // The provider is queried each time a directory is minted and the result is not cached here.
    var configured = _auditDataDirectoryProvider.GetConfiguredAuditDataDirectory();

    // Writability is checked only for the configured directory; the fallback data directory is
    // returned without any check.
    if (!string.IsNullOrEmpty(configured) && DirectoryManager.IsWritable(configured))
    {
      _logger.Information("[WebsiteAuditPathRepairer.ResolveWritableAuditDataDirectory] Using configured audit data directory {AuditDataDirectory}", configured);
      return configured;
    }

    _logger.Warning(
      "[WebsiteAuditPathRepairer.ResolveWritableAuditDataDirectory] Configured audit data directory {AuditDataDirectory} is missing or not writable; using {FallbackDataDirectory}",
      configured, _dalrotixConfig.DataDirectories.DataDirectory);

    return _dalrotixConfig.DataDirectories.DataDirectory;
  }

  /// <summary>
  /// Re-roots every <c>UrlListFiles</c> / <c>XmlSitemapFiles</c> entry's <c>FilePath</c>
  /// onto the new Files directory, but only when the recorded path no longer exists
  /// on disk (a surviving valid path is left alone). Returns the serialized settings,
  /// or <c>null</c> when nothing needed rewriting so the column is left untouched.
  /// </summary>
  private string? RewriteSettingsFilePaths(string? serializedSettings, string newFilesDirectoryPath, long auditId)
  {
    if (string.IsNullOrEmpty(serializedSettings))
    {
      _logger.Information("[WebsiteAuditPathRepairer.RewriteSettingsFilePaths] Website audit {Id} has no serialized settings; nothing to rewrite", auditId);
      return null;
    }

    try
    {
      // A JSON array, scalar or null literal at the root leaves the settings alone. Invalid JSON
      // throws, is caught below, and gives the same null result.
      if (JsonNode.Parse(serializedSettings) is not JsonObject settings)
      {
        _logger.Information("[WebsiteAuditPathRepairer.RewriteSettingsFilePaths] Website audit {Id} serialized settings is not a JSON object; leaving settings untouched", auditId);
        return null;
      }

      var totalRewritten = 0;

      foreach (var settingsProperty in FileListSettingsProperties)
      {
        if (FindPropertyIgnoreCase(settings, settingsProperty) is not JsonArray fileArray)
        {
          _logger.Information("[WebsiteAuditPathRepairer.RewriteSettingsFilePaths] Website audit {Id} settings has no {Property} array; skipping", auditId, settingsProperty);
          continue;
        }

        var rewritten = 0;

        foreach (var node in fileArray)
        {
          if (node is JsonObject fileObject && ReRootFilePathProperty(fileObject, newFilesDirectoryPath))
            rewritten++;
        }

        _logger.Information(
          "[WebsiteAuditPathRepairer.RewriteSettingsFilePaths] Website audit {Id}: re-rooted {Rewritten} of {Total} {Property} entries onto {NewFilesDirectoryPath}",
          auditId, rewritten, fileArray.Count, settingsProperty, newFilesDirectoryPath);

        totalRewritten += rewritten;
      }

      // Settings are serialized only when at least one path changed, so JSON that needed no change
      // keeps its stored text. A rewritten value is compact JSON and may differ from the stored
      // text in whitespace as well.
      if (totalRewritten == 0)
      {
        _logger.Information("[WebsiteAuditPathRepairer.RewriteSettingsFilePaths] Website audit {Id}: no file references needed re-rooting; leaving settings untouched", auditId);
        return null;
      }

      return settings.ToJsonString();
    }
    catch (Exception ex)
    {
      // Any failure while parsing or rewriting drops every settings change for this audit, but the
      // path repair still proceeds.
      _logger.Error(ex, "[WebsiteAuditPathRepairer.RewriteSettingsFilePaths] Could not rewrite SerializedSettings for website audit {Id}; leaving settings untouched", auditId);
      return null;
    }
  }

  /// <summary>
  /// Re-roots a single file-reference object's <c>FilePath</c> only when the recorded
  /// path does not exist on disk. The recorded directory portion is deliberately
  /// ignored: the file name is re-joined onto the audit's new Files directory.
  /// </summary>
  private static bool ReRootFilePathProperty(JsonObject fileObject, string newFilesDirectoryPath)
  {
    // The actual key spelling is looked up so the assignment below overwrites that key instead of
    // adding a second FilePath property with different casing.
    var filePathPropertyName = FindPropertyNameIgnoreCase(fileObject, "FilePath");

    if (filePathPropertyName is null)
      return false;

    // Only a JSON string qualifies; numbers, objects, arrays and JSON null are left unchanged.
    if (fileObject[filePathPropertyName] is not JsonValue filePathValue || !filePathValue.TryGetValue<string>(out var filePath))
      return false;

    if (string.IsNullOrEmpty(filePath))
      return false;

    // A surviving valid path is preserved exactly — only a recorded path that is
    // broken (does not exist) gets re-rooted.
    if (File.Exists(filePath))
      return false;

    // Only the file name survives: /old/Files/urls.txt re-rooted onto /data/x/Files becomes
    // /data/x/Files/urls.txt. Separators are interpreted by the running platform.
    var fileName = Path.GetFileName(filePath);

    if (string.IsNullOrEmpty(fileName))
      return false;

    var newFilePath = Path.Combine(newFilesDirectoryPath, fileName);

    // Ordinal comparison: if the missing file is already recorded at the target path, nothing
    // changes and it is not counted.
    if (string.Equals(newFilePath, filePath, StringComparison.Ordinal))
      return false;

    fileObject[filePathPropertyName] = newFilePath;
    return true;
  }

  private static JsonNode? FindPropertyIgnoreCase(JsonObject jsonObject, string propertyName)
  {
    var propertyKey = FindPropertyNameIgnoreCase(jsonObject, propertyName);
    return propertyKey is null ? null : jsonObject[propertyKey];
  }

  /// <summary>
  /// Returns the first key in object order that matches ignoring case. A JsonObject can hold keys
  /// that differ only in case, and any later match is ignored.
  /// </summary>
  private static string? FindPropertyNameIgnoreCase(JsonObject jsonObject, string propertyName)
  {
    foreach (var pair in jsonObject)
    {
      if (string.Equals(pair.Key, propertyName, StringComparison.OrdinalIgnoreCase))
        return pair.Key;
    }

    return null;
  }
}
