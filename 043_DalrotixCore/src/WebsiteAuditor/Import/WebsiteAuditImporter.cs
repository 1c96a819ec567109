/*
 * Imports an exported .sbp zip as a finished website audit. The archive's data.json is first
 * pulled into a timestamped temp folder and deserialized into a crawl, which is rejected if one
 * with the same TimeStamp and Url is already stored. Otherwise a new audit and crawl are inserted
 * into the main database, their folders are created, the remaining entries are extracted into the
 * crawl folder, sizes are recorded, and the crawl's own database is migrated when needed and given
 * the new ids. Main-database commands pass through RunLogged, whose LoggedDatabaseFailure lets the
 * catch blocks tell database failures from others. In cloud configuration the import is then
 * turned into a project with reset Google settings and a scheduled archive date.
 */
using System;
 using System.Globalization;
 using System.IO;
 using System.Security;
 using System.Text.Json;
 using Dapper;
 using Rebex.IO;
 using Rebex.IO.Compression;
using Serilog;
 using Dalrotix.Common.Extensions;
 using Dalrotix.Common.IO;
 using Dalrotix.Common.Utility;
 using Dalrotix.Core.Data;
 using Dalrotix.Core.Extensions;
 using Dalrotix.Core.IO;
 using Dalrotix.Core.Logging;
 using Dalrotix.Core.WebsiteAuditor.Commands;
 using Dalrotix.Core.WebsiteAuditor.Queries;
 using Dalrotix.Json;
 using Dalrotix.WebsiteAuditor.Abstractions.Archiving;
 using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
 using Dalrotix.WebsiteAuditor.Abstractions.Data;
 using Dalrotix.WebsiteAuditor.Auditing;
 using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleAnalytics;
 using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleSearchConsole;
 using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleSheets;
 
 namespace Dalrotix.Core.WebsiteAuditor.Import;
 
 public sealed class WebsiteAuditImporter
 {
     /// <summary>
     /// Writeable session created once per importer. Every main-database command goes through it,
     /// via RunMainCommand during Import or directly in the public ConvertToProject overloads.
     /// </summary>
     private readonly MainDatabaseSession _mainDatabaseSession;
     private readonly ILogger _logger;
     /// <summary>
     /// Progress hooks, each invoked with ?. so an unset one is skipped. Started fires at entry,
     /// Update with rising percentages from 5 to 100, Errored with a message for the user, and
     /// Finished with the crawl from the finally block.
     /// </summary>
     public System.Action Started;
     public System.Action<WebsiteAuditCrawl> Finished;
     public System.Action<int> Update;
     public System.Action<string> Errored;
     private readonly DalrotixConfig _dalrotixConfig;
     
     public WebsiteAuditImporter()
     {
         _dalrotixConfig = StaticServiceProvider.Common.DalrotixConfig;
         _mainDatabaseSession = MainDatabaseSessionFactory.CreateWriteableSession();
         _logger = LoggerInstance.Logger.ForContext<WebsiteAuditImporter>();
     }
 
     /// <summary>
     /// Returns the imported crawl on success. A rejected extension gives null, a duplicate gives
     /// the crawl already in the database, and other caught failures give whatever the local held,
     /// which is null before data.json is deserialized. A ZipException is rethrown instead.
     /// </summary>
     public WebsiteAuditCrawl Import(string? importFilePath)
     {
         WebsiteAuditCrawl? websiteAuditCrawl = default;
         
         Started?.Invoke();
        Update?.Invoke(5);
        
         // This check runs before the try block, so this path raises Errored but neither runs the
         // temp cleanup nor invokes Finished.
         if (!importFilePath.EndsWith(".sbp", StringComparison.Ordinal))
         {
             Errored?.Invoke("That file isn't a Dalrotix export file!");
             return null!;
         }
        
        // The folder is named from the local time to the second (yyyyMMddHHmmss), so imports
        // started within the same second share one folder.
        var tempDirectoryPath = Path.Combine(_dalrotixConfig.TempDirectory, DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
        
        try
        {
            // clean-up any temp files that may have got left over
            if (Directory.Exists(tempDirectoryPath))
            {
                Directory.Delete(tempDirectoryPath);
            }
            tempDirectoryPath.EnsureDirectoryExists();
            
            Update?.Invoke(10);

            // get the data.json out
            using (var zipArchive = new ZipArchive(
                       importFilePath,
                       ArchiveOpenMode.OpenExisting))
            {
                // same as below - Rebex doesn't always convert paths correctly.
                var items = zipArchive.GetItems("\\*", TraversalMode.Recursive);
                // The forward-slash pattern is tried only when the backslash one lists nothing.
                if (items.Count == 0)
                {
                    items = zipArchive.GetItems("/*", TraversalMode.Recursive);
                }

                foreach (var item in items)
                {
                    if (item.IsFile)
                    {
                        var fileName = Path.GetFileName(item.Path);
                        // Takes the first file whose name ends in data.json and writes it to the
                        // temp folder root, so an entry at some/dir/data.json lands at
                        // temp/data.json. The walk stops there.
                        if (!string.IsNullOrEmpty(fileName) && fileName.EndsWith("data.json", StringComparison.Ordinal))
                        {
                            zipArchive.ExtractFile(item.Path, Path.Combine(tempDirectoryPath, fileName), ActionOnExistingFiles.OverwriteAll);
                            break;
                        }
                    }
                }
            }
            
            Update?.Invoke(20);

            var importDataJson = Path.Combine(tempDirectoryPath, "data.json");
            // Exceptions thrown here and below reach the general catch. It logs them, passes the
            // message to Errored and lets the method return normally.
            if (!File.Exists(importDataJson))
            {
                throw new Exception("Website audit configuration file does not exist");
            }

            var configJson = File.ReadAllText(importDataJson);
            if (string.IsNullOrEmpty(configJson))
            {
                throw new Exception("Website audit configuration file is empty");
            }
            
            websiteAuditCrawl = configJson.AsMemory().Deserialize<WebsiteAuditCrawl>()!;
            
            // is this crawl already imported?
            var previouslyImportedAuditCrawl = _mainDatabaseSession.Query(
                new FetchImportedPreviousWebsiteAuditCrawlQuery(
                    websiteAuditCrawl.TimeStamp,
                    websiteAuditCrawl.Url));
            if (previouslyImportedAuditCrawl != null)
            {
                // Assigned before throwing so that Finished and the return value carry the stored
                // crawl, not the copy read from the archive.
                websiteAuditCrawl = previouslyImportedAuditCrawl;
                throw new Exception("It looks like you've already imported this audit!");
            }
            
            Update?.Invoke(30);

            var websiteAudit = new WebsiteAudit
            {
                Imported = true,
            };
            // Missing Google settings are replaced with empty objects before the settings object
            // is shared with the audit.
            if (websiteAuditCrawl.Settings.GoogleAnalyticsSettings is null)
            {
                websiteAuditCrawl.Settings.GoogleAnalyticsSettings = new GoogleAnalyticsSettings();
            }
            if (websiteAuditCrawl.Settings.GoogleSearchConsoleSettings is null)
            {
                websiteAuditCrawl.Settings.GoogleSearchConsoleSettings = new GoogleSearchConsoleSettings();
            }
            // The audit now holds the same settings object as the crawl, because the property
            // setters used on Settings above compile only for a class. So the crawl settings
            // changed further down also reach the audit's later update.
            websiteAudit.Settings = websiteAuditCrawl.Settings;
            websiteAudit.Url = websiteAuditCrawl.Url;
            websiteAudit.LatestStatus = WebsiteAuditorStatus.Finished;
            // Every insert or update in this class follows a Serialize call on the object it
            // writes.
            websiteAudit.Serialize();
            
            // Must run before the crawl fields are set, since the crawl takes websiteAudit.Id as
            // its WebsiteAuditId.
            RunMainCommand(new InsertWebsiteAuditCommand(websiteAudit));
            
            // create the Audit directory path
            var pathName = WebsiteAuditManager.GetOrCreateUniqueDirectoryPath(websiteAudit);

            var settingsHelper = StaticServiceProvider.Common.SettingsHelper;
            websiteAudit.DataDirectoryPath = Path.Combine(
                settingsHelper.Settings.AuditDataDirectory, 
                pathName);
            
            Update?.Invoke(40);
            
            // create the directory
            websiteAudit.DataDirectoryPath.EnsureDirectoryExists();
            websiteAudit.DataDirectoryPathExists = true;
            
            Update?.Invoke(50);

            // The crawl keeps its exported log id in ImportedId, drops its Google account links
            // and post-audit save options, and gets cleared archive fields with no archive date.
            websiteAuditCrawl.Imported = true;
            websiteAuditCrawl.WebsiteAuditId = websiteAudit.Id;
            websiteAuditCrawl.Status = WebsiteAuditorStatus.Finished;
            websiteAuditCrawl.SavedStatusAt = DateTime.Now;
            websiteAuditCrawl.ImportedId = websiteAuditCrawl.WebsiteAuditLogId;
            websiteAuditCrawl.WebsiteAuditLogId = websiteAuditCrawl.WebsiteAuditLogId;
            websiteAuditCrawl.GoogleAnalyticsAccountId = 0;
            websiteAuditCrawl.GoogleSearchConsoleAccountId = 0;
            websiteAuditCrawl.Settings.SaveExportsPostAudit = false;
            websiteAuditCrawl.Settings.SaveAuditProjectPostAudit = false;
            websiteAuditCrawl.Settings.SelectedPostAuditSaveExportLocation = null;
            websiteAuditCrawl.Settings.SelectedPostAuditSaveProjectLocation = null;
            SetDefaultArchiveSettings(websiteAuditCrawl, false);
            websiteAuditCrawl.Serialize();
            
            // The crawl's Id is read after this insert to become the audit's
            // LatestWebsiteAuditCrawlId.
            RunMainCommand(new InsertWebsiteAuditCrawlCommand(websiteAuditCrawl));
            
            // now update the Website Audit
            websiteAudit.LastCrawled = websiteAuditCrawl.Finished;
            websiteAudit.LatestCompletionPercentage = websiteAuditCrawl.CompletionPercentage;
            websiteAudit.LatestNumberOfAuditedUrls = websiteAuditCrawl.NumberOfAuditedUrls;
            websiteAudit.LatestNumberOfQueuedUrls = websiteAuditCrawl.NumberOfQueuedUrls;
            websiteAudit.LatestWebsiteAuditCrawlId = websiteAuditCrawl.Id;
            websiteAudit.Serialize();
            
            RunMainCommand(new UpdateWebsiteAuditCommand(websiteAudit));
            
            // create the crawl path
            var crawlPathName = WebsiteAuditManager.GetOrCreateUniqueDirectoryPath(websiteAuditCrawl);
            // The crawl layout sits under the audit folder. With audit folder A and crawl name C,
            // the paths are A/C, A/C/files and the database file A/C/data.sb.
            websiteAuditCrawl.DataDirectoryPath = Path.Combine(websiteAudit.DataDirectoryPath, crawlPathName);
            
            Update?.Invoke(60);

            DirectoryManager.CreateDirectory(websiteAuditCrawl.DataDirectoryPath);

            websiteAuditCrawl.FileDirectoryPath = Path.Combine(
                websiteAuditCrawl.DataDirectoryPath,
                "files");
            
            Update?.Invoke(70);

            DirectoryManager.CreateDirectory(websiteAuditCrawl.FileDirectoryPath);

            websiteAuditCrawl.DatabasePath = Path.Combine(
                websiteAuditCrawl.DataDirectoryPath,
                "data.sb");

            websiteAuditCrawl.WebsiteAuditId = websiteAudit.Id;
            websiteAuditCrawl.Serialize();
            
            RunMainCommand(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl, false, false));
            
            Update?.Invoke(80);

            // get everything out
            using (var zipArchive = new ZipArchive(
                       importFilePath,
                       ArchiveOpenMode.OpenExisting))
            {
                // The full extraction reopens the archive with four compressors and checksum
                // checks off. It lists only the top level and lets ExtractItems recurse into
                // directories.
                zipArchive.Options.CompressorCount = 4;
                zipArchive.Options.ChecksumVerificationMode = ChecksumVerificationMode.None;
                var importedItems = zipArchive.GetItems("\\*", TraversalMode.NonRecursive);
                if (importedItems.Count == 0)
                {
                    importedItems = zipArchive.GetItems("/*", TraversalMode.NonRecursive);
                }

                ExtractItems(zipArchive, importedItems, websiteAuditCrawl.DataDirectoryPath);
            }

            // A data.json left in the crawl folder is removed. ExtractFile already skips archive
            // entries whose names end that way.
            var dataJson = Path.Combine(websiteAuditCrawl.DataDirectoryPath, "data.json");
            if (File.Exists(dataJson))
            {
                File.Delete(dataJson);
            }
            
            Update?.Invoke(90);

            // Sizes are recorded crawl first, then audit, whose folder contains the crawl folder.
            // Each call fails on its own without stopping the import.
            TryRecordDataSize(
                _logger,
                websiteAuditCrawl.DataDirectoryPath,
                () =>
                {
                    websiteAuditCrawl.DataSize =
                        ProjectArchive.DirectorySize(websiteAuditCrawl.DataDirectoryPath);
                    websiteAuditCrawl.Serialize();
                    
                    RunMainCommand(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl, false, false));
                });
            
            Update?.Invoke(93);
            
            TryRecordDataSize(
                _logger,
                websiteAudit.DataDirectoryPath,
                () =>
                {
                    websiteAudit.DataSize = ProjectArchive.DirectorySize(websiteAudit.DataDirectoryPath);
                    websiteAudit.Serialize();
                    
                    RunMainCommand(new UpdateWebsiteAuditCommand(websiteAudit));
                });
            
            Update?.Invoke(95);

            // Back-fill the IDs (run migration if data was audited using previous version)
            var processDatabaseSession = new ProcessDatabaseSession(websiteAuditCrawl, LoggerInstance.LokiLogger);
            // These process-database calls are not wrapped by RunLogged, so a failure here reaches
            // ReportImportFailure as a plain exception and is logged.
            if (websiteAuditCrawl.WasAuditedWithPreviousVersion())
            {
                processDatabaseSession.Migrate();
            }
            // Passes the Id from this import's main-database insert, not the exported log id kept
            // in ImportedId.
            processDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlIdsCommand(websiteAuditCrawl.Id));
            
            Update?.Invoke(100);
            
            // Runs after progress reaches 100. Outside cloud configuration it returns at once.
            ConvertToProjectWhenCloudImport(websiteAudit, websiteAuditCrawl);
        }
        catch (ZipException zipEx) // from Rebex
        {
            Errored?.Invoke(zipEx.Message);
            throw;
        }
        catch (Exception ex)
        {
            // Other failures are swallowed. The message goes to Errored and the method returns the
            // crawl as it stood.
            Errored?.Invoke(ReportImportFailure(_logger, ex, importFilePath));
        }
        finally
        {
            // let's ensure that we clean up after ourselves.
            FolderCleanup.TryDelete(
                tempDirectoryPath,
                "Import",
                _dalrotixConfig.IsCloud,
                _logger);
            Finished?.Invoke(websiteAuditCrawl);
        }

        return websiteAuditCrawl;
    }

    // Records the on-disk footprint of an imported path only — the audit still completed and stays viewable, so a lost
    // size figure shows a blank rather than failing the audit. Database failures are skipped here; the disk-walk's own
    // failure is logged so the trail is not left empty.
    internal static void TryRecordDataSize(ILogger logger, string directory, Action record)
    {
        try
        {
            // If the directory walk throws, nothing is stored. If the database command fails,
            // DataSize stays set on the in-memory object even though its update did not go
            // through.
            record();
        }
            catch (LoggedDatabaseFailure)
        {
        }
        catch (Exception ex)
        {
            logger.Warning(ex, "Could not record the size of the imported folder {Directory}", directory);
        }
    }

    // Reports an import failure to the caller, logging it unless it is a database failure.
    internal static string ReportImportFailure(ILogger logger, Exception exception, string? importFilePath)
    {
        if (exception is LoggedDatabaseFailure failure)
        {
            // InnerException is never null here, because the only constructor passes the inner
            // exception, and its Message equals the wrapper's own.
            return failure.InnerException.Message;
        }

        logger.Warning(exception, "Could not import the audit file {FilePath}", importFilePath);

        return exception.Message;
    }

    private void RunMainCommand(IDatabaseCommand command)
    {
        // Wraps each main-database command of the import so that a failure arrives as
        // LoggedDatabaseFailure.
        RunLogged(() => _mainDatabaseSession.ExecuteCommand(command));
    }

    internal static void RunLogged(Action command)
    {
        try
        {
            command();
        }
        catch (Exception ex) when (ex is not ObjectDisposedException)
        {
            throw new LoggedDatabaseFailure(ex);
        }
    }

    // A failure raised while running a database command. The record-size and error-report catches use this to
    // avoid logging one failure for every level of the import it crossed.
    internal sealed class LoggedDatabaseFailure : Exception
    {
        /// <summary>
        /// Copies the inner message so the wrapper reads the same as the original failure.
        /// </summary>
        public LoggedDatabaseFailure(Exception inner)
            : base(inner.Message, inner)
        {
        }
    }

    private void ConvertToProjectWhenCloudImport(WebsiteAudit websiteAudit, WebsiteAuditCrawl websiteAuditCrawl)
    {
        if (!_dalrotixConfig.IsCloud)
        {
            return;
        }
        
        // new Uri throws for a relative or malformed Url, and during Import that lands in the
        // general catch. A crawl Url with host h gives the project name "h [Imported]".
        var uri = new Uri(websiteAuditCrawl.Url);
        
        // Passes RunMainCommand, so failures here are wrapped. The public overload passes
        // ExecuteCommand directly and lets failures reach its caller unwrapped.
        ConvertToProject(websiteAudit, websiteAuditCrawl, uri.Host + " [Imported]", RunMainCommand);
    }
    
    public void ConvertToProject(WebsiteAudit websiteAudit, WebsiteAuditCrawl websiteAuditCrawl, string projectName)
    {
        ConvertToProject(websiteAudit, websiteAuditCrawl, projectName, _mainDatabaseSession.ExecuteCommand);
    }

    private void ConvertToProject(
        WebsiteAudit websiteAudit,
        WebsiteAuditCrawl websiteAuditCrawl,
        string projectName,
        Action<IDatabaseCommand> executeCommand)
    {
        // now, convert it to a project
            websiteAudit.Name = projectName.IsNullOrEmpty() ? websiteAuditCrawl.Url : projectName;
            // The name falls back to the crawl Url when projectName IsNullOrEmpty, and the audit
            // stops counting as imported or archived.
            websiteAudit.Imported = false;
            websiteAudit.Archived = false;
            websiteAudit.AwsArchiveState = AwsArchiveState.None;

            // we need to replace with new ones
            websiteAudit.Settings.GoogleSheetsSettings = new GoogleSheetsSettings();
            websiteAudit.Settings.GoogleAnalyticsSettings = new GoogleAnalyticsSettings();
            websiteAudit.Settings.GoogleSearchConsoleSettings = new GoogleSearchConsoleSettings();
            
            websiteAudit.LatestWebsiteAuditCrawlId = websiteAuditCrawl.Id;
            websiteAudit.LastCrawled = websiteAuditCrawl.Finished;
            // Completion is forced to 100, the URL counts come from HintStatistics rather than the
            // crawl's own counters, and the audit counts as having one crawl.
            websiteAudit.LatestCompletionPercentage = 100;
            websiteAudit.LatestNumberOfAuditedUrls = websiteAuditCrawl.HintStatistics.CrawledUrls;
            websiteAudit.LatestNumberOfQueuedUrls = websiteAuditCrawl.HintStatistics.UncrawledUrls;
            websiteAudit.LatestStatus = WebsiteAuditorStatus.Finished;
            websiteAudit.NumberOfCrawls = 1;
            // Post-audit save locations that cannot be created are switched off before saving.
            RemoveNonExistentPostAuditDirectorySettings(websiteAudit.Settings);
            websiteAudit.Serialize();
            executeCommand(new UpdateWebsiteAuditCommand(websiteAudit));

            websiteAuditCrawl.Imported = false;
            // Passing true lets a cloud conversion schedule an archive date, unlike the import's
            // earlier call with false.
            SetDefaultArchiveSettings(websiteAuditCrawl, true);
            websiteAuditCrawl.Settings.GoogleSheetsSettings = new GoogleSheetsSettings();
            websiteAuditCrawl.Settings.GoogleAnalyticsSettings = new GoogleAnalyticsSettings();
            websiteAuditCrawl.Settings.GoogleSearchConsoleSettings = new GoogleSearchConsoleSettings();
            RemoveNonExistentPostAuditDirectorySettings(websiteAuditCrawl.Settings);
            websiteAuditCrawl.Serialize();
            
            executeCommand(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl, false, false));
        }

    /// <summary>
    /// Clears all AWS archive state. It also sets AwsArchiveDateTime, but only when addArchivedDate
    /// is true and the configuration is cloud.
    /// </summary>
    private void SetDefaultArchiveSettings(WebsiteAuditCrawl websiteAuditCrawl, bool addArchivedDate)
    {
        websiteAuditCrawl.ArchiveState = AwsArchiveState.None;
        websiteAuditCrawl.Archived = false;
        websiteAuditCrawl.AwsArchived = false;
        websiteAuditCrawl.AwsDirectoryPath = null;
        websiteAuditCrawl.AwsError = null;
        websiteAuditCrawl.AwsArchivePercentageDone = 0;
        websiteAuditCrawl.AwsUploadTime = 0;
        websiteAuditCrawl.AwsUnArchived = false;
        websiteAuditCrawl.AwsArchivedDateTime = null;
        websiteAuditCrawl.AwsArchiveDateTime = null;
        
        if (addArchivedDate is false)
        {
            return;
        }
        
        if (_dalrotixConfig.IsCloud is false)
        {
            return;
        }

        var config = StaticServiceProvider.Common.SettingsHelper.Settings;
        var archiveDays = config.ArchiveDaysDefault;
        // A null ScheduledInterval becomes the enum's default value, and any value without a case
        // keeps ArchiveDaysDefault. With Weekly and an ArchiveDaysIntervalWeekly of 14, the date
        // is UtcNow plus 14 days.
        switch (websiteAuditCrawl.ScheduledInterval.GetValueOrDefault())
        {
            case RecurrentAuditInterval.Fortnightly:
                archiveDays = config.ArchiveDaysIntervalFortnightly;
                break;
            case RecurrentAuditInterval.Quarterly:
                archiveDays = config.ArchiveDaysIntervalQuarterly;
                break;
            case RecurrentAuditInterval.Weekly:
                archiveDays = config.ArchiveDaysIntervalWeekly;
                break;
            case RecurrentAuditInterval.Daily:
                archiveDays = config.ArchiveDaysIntervalDays;
                break;
            case RecurrentAuditInterval.Monthly:
                archiveDays = config.ArchiveDaysIntervalMonthly;
                break;
        }
        
        // Now create the date.
        websiteAuditCrawl.AwsArchiveDateTime = DateTime.UtcNow.AddDays(archiveDays);
    }

    /// <summary>
    /// Loads the crawl, then its audit through the crawl's WebsiteAuditId, and deserializes both
    /// before converting them.
    /// </summary>
    public void ConvertToProject(long websiteAuditCrawlId, string projectName)
    {
        var websiteAuditCrawl = _mainDatabaseSession.Query(
            new GetWebsiteAuditCrawlByIdQuery(websiteAuditCrawlId));
        websiteAuditCrawl.DeserializeAll();

        var websiteAudit = _mainDatabaseSession.Query(
            new GetWebsiteAuditQuery(websiteAuditCrawl.WebsiteAuditId));
        websiteAudit.DeserializeAll();
        
        ConvertToProject(websiteAudit, websiteAuditCrawl, projectName);
    }

    private static void RemoveNonExistentPostAuditDirectorySettings(WebsiteAuditCrawlSettings settings)
    {
        // Each enabled post-audit save option is kept only if its location can be created. Any
        // exception from that attempt clears the location and disables the option.
        if (settings.SaveExportsPostAudit)
        {
            try
            {
                settings.SelectedPostAuditSaveExportLocation.EnsureDirectoryExists();
            }
            catch
            {
                settings.SelectedPostAuditSaveExportLocation = null;
                settings.SaveExportsPostAudit = false;
            }
        }
                
        if (settings.SaveAuditProjectPostAudit)
        {
            try
            {
                settings.SelectedPostAuditSaveProjectLocation.EnsureDirectoryExists();
            }
            catch
            {
                settings.SelectedPostAuditSaveProjectLocation = null;
                settings.SaveAuditProjectPostAudit = false;
            }
        }
    }
     
    /// <summary>
    /// Directories recurse through ExtractDirectory and files go to ExtractFile, while entries that
    /// are neither are ignored. Recursion depth follows the archive's folder nesting.
    /// </summary>
    private void ExtractItems(ZipArchive zip, ZipItemCollection items, string dataDirectoryPath)
    {
        foreach (var item in items)
        {
            if (item.IsDirectory)
            {
                ExtractDirectory(zip, item, dataDirectoryPath);
            }
            else if (item.IsFile)
            {
                ExtractFile(zip, item, dataDirectoryPath);
            }
        }
    }
    
    private void ExtractDirectory(ZipArchive zip, ZipItem directoryItem, string dataDirectoryPath)
    {
        // Lists the directory's direct children by appending a wildcard to its path.
        var directoryItems = zip.GetItems(directoryItem.Path + "\\*", TraversalMode.NonRecursive);

        // sometimes the sbp files will be made on Mac/Linux/I don't know, and the Rebex library doesn't do its
        // paths quite right because it uses a forward slash instead of backwards.
        // In that instance we need to retry with the forward slashes. And if that doesn't work, it's their fault!
        if (directoryItems.Count == 0)
        {
            directoryItems = zip.GetItems(directoryItem.Path + "/*", TraversalMode.NonRecursive);
        }
        
        ExtractItems(zip, directoryItems, dataDirectoryPath);
    }

    // Resolves the destination for one archive entry, keeping it within the crawl data directory. The entry's own
    // path is the untrusted input; an entry that escapes the directory is rejected, which fails this import.
    internal static string ResolveExtractionPath(string dataDirectoryPath, string entryPath)
    {
        // Leading separators are trimmed because Path.Combine returns a rooted second argument
        // unchanged, which would drop dataDirectoryPath. Both slash kinds then become the platform
        // separator, so an entry \files\a.html resolves to dataDirectoryPath/files/a.html on a
        // forward-slash platform.
        var relativePath = entryPath
            .TrimStart('/', '\\')
            .Replace('\\', Path.DirectorySeparatorChar)
            .Replace('/', Path.DirectorySeparatorChar);

        return PathSecurity.AssertWithinRoot(
            Path.Combine(dataDirectoryPath, relativePath),
            dataDirectoryPath);
    }

    private static void ExtractFile(ZipArchive zip, ZipItem item, string dataDirectoryPath)
    {
        var fileName = Path.GetFileName(item.Path);
        // Entries with no file-name part, such as a path ending in a separator, are skipped.
        if (string.IsNullOrEmpty(fileName))
        {
            return;
        }
        
        // Any name ending in data.json is kept out of the crawl folder.
        if (fileName.EndsWith("data.json", StringComparison.Ordinal))
        {
            return;
        }
        
        var combinedPath = ResolveExtractionPath(dataDirectoryPath, item.Path);
        
        // Parent folders are created here because ExtractDirectory only walks directory entries
        // and creates nothing on disk.
        Path.GetDirectoryName(combinedPath).EnsureDirectoryExists();
        
        // A file already at the destination is overwritten.
        zip.ExtractFile(item.Path, combinedPath, ActionOnExistingFiles.OverwriteAll);
    }
} 
