using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Common;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.IO;
using Dalrotix.Configuration;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor.WebsiteAudits;
using Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawls;
using Dalrotix.Core.IO;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Serilog;

namespace Dalrotix.Core.WebsiteAuditor;

public class ProjectArchive
{
    private readonly IMainDatabaseSession _mainDatabaseSession;

    public Action<string, int> Progress;
    public Action<string> Error;
    public Action Complete;
    public Action Started;

    public ProjectArchive(IMainDatabaseSession mainDatabaseSession)
    {
        _mainDatabaseSession = mainDatabaseSession;
    }

    /// <summary>
    /// Sets the data location for all Audits to match the current DataDirectoryPath in settings.
    /// </summary>
    public static void SyncApplicationLocation(IMainDatabaseSession mainDatabaseSession, bool force = false)
    {
        if (StaticServiceProvider.Common.DalrotixConfig.IsCloud)
        {
            return;
        }

        if (!force)
        {
            // don't bother if current settings already apply
            var settings = StaticServiceProvider.Common.SettingsHelper.Settings;

            if (settings.DataDirectoryPath.Equals(StaticServiceProvider.Common.DalrotixConfig.ApplicationDataDirectory, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // make sure app settings are set to appdata location
            settings.DataDirectoryPath = StaticServiceProvider.Common.DalrotixConfig.ApplicationDataDirectory;
            StaticServiceProvider.Common.SettingsHelper.Save(settings);
        }

        // get all the audits, in case they are e.g. on a different computer or a network drive
        var websiteAudits = mainDatabaseSession
            .Query(new FetchWebsiteAuditsQuery(5000, 1))
            .DeserializeAll();

        foreach (var websiteAudit in websiteAudits)
        {
            // get the faster version that does not check locations
            SyncWebsiteAuditLocation(mainDatabaseSession, websiteAudit, false);
        }
    }

    /// <summary>
    /// Remaps a missing audit folder to a folder of the same name under the application data
    /// directory. Nothing changes unless that local folder exists. The audit row and the rows of
    /// its active crawls (up to 1000) are updated.
    /// </summary>
    public static void SyncWebsiteAuditLocation(IMainDatabaseSession mainDatabaseSession, WebsiteAudit websiteAudit, bool force = false)
    {
        if (StaticServiceProvider.Common.DalrotixConfig.IsCloud)
        {
            return;
        }

        // database not available?
        if (websiteAudit.DataDirectoryPath.IsNullOrEmpty())
        {
            return;
        }

        var exists = Directory.Exists(websiteAudit.DataDirectoryPath);
        if (!force)
        {
            // if yes, do nothing
            if (exists)
            {
                return;
            }
        }

        // get old file path and new file path
        var favoredPath = Path.GetDirectoryName(websiteAudit.DataDirectoryPath);
        var localCospectivePath = websiteAudit.DataDirectoryPath.Replace(favoredPath, StaticServiceProvider.Common.DalrotixConfig.ApplicationDataDirectory);

        // does data overall exist?
        if (!Directory.Exists(localCospectivePath))
        {
            // no, exit
            return;
        }

        // we can fix this!

        // Update ViewModelData
        websiteAudit.DataDirectoryPath = localCospectivePath;
        websiteAudit.FileDirectoryPath = websiteAudit.FileDirectoryPath.Replace(favoredPath, StaticServiceProvider.Common.DalrotixConfig.ApplicationDataDirectory);

        if (websiteAudit.Settings.UrlListFiles is not null)
        {
            // Only the file names are kept; each source file is re-rooted under the new files
            // directory.
            foreach (UrlSourceFile file in websiteAudit.Settings.UrlListFiles)
            {
                string fileName = Path.GetFileName(file.FilePath);
                file.FilePath = Path.Combine(websiteAudit.FileDirectoryPath, fileName);
            }
        }

        if (websiteAudit.Settings.XmlSitemapFiles is not null)
        {
            foreach (UrlSourceFile file in websiteAudit.Settings.XmlSitemapFiles)
            {
                string fileName = Path.GetFileName(file.FilePath);
                file.FilePath = Path.Combine(websiteAudit.FileDirectoryPath, fileName);
            }
        }

        // Size is measured after the path is updated, so it reflects the local copy.
        websiteAudit.DataSize = DirectorySize(websiteAudit.DataDirectoryPath);

        // update ViewModel data
        websiteAudit.Serialize();

        mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(websiteAudit));

        var crawls = mainDatabaseSession
            .Query(new FetchAllActiveWebsiteAuditCrawlsQuery(websiteAudit.Id, 1000, 1))
            .DeserializeBasicUIData();

        foreach (var crawl in crawls)
        {
            crawl.DataDirectoryPath = crawl.DataDirectoryPath.Replace(favoredPath, StaticServiceProvider.Common.DalrotixConfig.ApplicationDataDirectory);
            crawl.FileDirectoryPath = crawl.FileDirectoryPath.Replace(favoredPath, StaticServiceProvider.Common.DalrotixConfig.ApplicationDataDirectory);
            crawl.DatabasePath = crawl.DatabasePath.Replace(favoredPath, StaticServiceProvider.Common.DalrotixConfig.ApplicationDataDirectory);
            crawl.DataSize = DirectorySize(crawl.DataDirectoryPath);
            
            // update ViewModel data
            crawl.Serialize();

            // Folder size is already set above; the command stores it as it is.
            mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(crawl));
        }
    }

    public void Unarchive(WebsiteAudit websiteAudit)
    {
        var settings = StaticServiceProvider.Common.SettingsHelper.Settings;
        Move(websiteAudit, settings.DataDirectoryPath, false);
    }

    public void Archive(WebsiteAudit websiteAudit, string newLocation)
    {
        Move(websiteAudit, newLocation, true);
    }

    /// <summary>
    /// Moves an audit folder into newLocation and rewrites the stored paths. The folder keeps the
    /// "dalrotix_" prefix unless the target is the configured data directory. Cloud mode does
    /// nothing.
    /// </summary>
    private void Move(WebsiteAudit websiteAudit, string newLocation, bool archive)
    {
        if (StaticServiceProvider.Common.DalrotixConfig.IsCloud)
        {
            return;
        }

        try
        {
            if (!Directory.Exists(newLocation))
            {
                // The destination parent must already exist; it is never created here.
                throw new IOException("Selected directory does not exist");
            }

            var oldPath = websiteAudit.DataDirectoryPath;

            UpdateProgress("Calculating project file size", 1);

            // Crawls are fetched before the audit path changes; their new paths are rebuilt from
            // folder names below.
            var crawls = _mainDatabaseSession
                .Query(new FetchAllActiveWebsiteAuditCrawlsQuery(websiteAudit.Id, 1000, 1))
                .DeserializeBasicUIData();

            var folderName = Path.GetFileName(websiteAudit.DataDirectoryPath).Replace("dalrotix_", string.Empty);

            string newPath;
            if (!StaticServiceProvider.Common.SettingsHelper.Settings.DataDirectoryPath.Equals(newLocation, StringComparison.OrdinalIgnoreCase))
            {
                newPath = Path.Combine(newLocation, "dalrotix_" + folderName);
            }
            else
            {
                newPath = Path.Combine(newLocation, folderName);
            }

            var originalDir = new DirectoryInfo(websiteAudit.DataDirectoryPath);
            var newDir = new DirectoryInfo(newPath);

            // On the same root drive, MoveTo renames in place. Across drives the files are copied
            // and the old folder is removed later by TryDelete.
            if (string.Equals(originalDir.Root.FullName, newDir.Root.FullName, StringComparison.OrdinalIgnoreCase))
            {
                // same drive - just move
                originalDir.MoveTo(newPath);
            }
            else
            {
                // different drive - need to copy all files
                UpdateProgress("Creating new project location", 2);
                CopyDirectory(originalDir, newDir);
            }

            // Update ViewModelata
            websiteAudit.DataDirectoryPath = newPath;
            websiteAudit.FileDirectoryPath = Path.Combine(newPath, "files");
            // Crawl folders keep their own names under the new audit folder. The database file is
            // assumed to be named data.sb.
            websiteAudit.Archived = archive;

            if (websiteAudit.Settings.UrlListFiles is not null)
            {
                foreach (UrlSourceFile file in websiteAudit.Settings.UrlListFiles)
                {
                    var fileName = Path.GetFileName(file.FilePath);
                    file.FilePath = Path.Combine(websiteAudit.FileDirectoryPath, fileName);
                }
            }

            if (websiteAudit.Settings.XmlSitemapFiles is not null)
            {
                foreach (UrlSourceFile file in websiteAudit.Settings.XmlSitemapFiles)
                {
                    var fileName = Path.GetFileName(file.FilePath);
                    file.FilePath = Path.Combine(websiteAudit.FileDirectoryPath, fileName);
                }
            }

            // update ViewModel data
            websiteAudit.Serialize();

            _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(websiteAudit));

            // update ViewModel data
            foreach (var crawlData in crawls)
            {
                var crawlFolderName = Path.GetFileName(crawlData.DataDirectoryPath);
                // Crawls whose path has no folder name are left unchanged.
                if (!string.IsNullOrEmpty(crawlFolderName))
                {
                    crawlData.DataDirectoryPath = Path.Combine(websiteAudit.DataDirectoryPath, crawlFolderName);
                    crawlData.FileDirectoryPath = Path.Combine(crawlData.DataDirectoryPath, "files");
                    crawlData.DatabasePath = Path.Combine(crawlData.DataDirectoryPath, "data.sb"); // yes this is super fragile
                    
                    crawlData.Archived = archive;
                    crawlData.Serialize();

                    _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(crawlData));
                }
            }

            // try to cleanup old folder
            FolderCleanup.TryDelete(oldPath, "Move", false, LoggerInstance.Logger.ForContext<ProjectArchive>());

            Progress?.Invoke("Completed", 100);
        }
        catch (Exception)
        {
            throw;
        }
    }

    static void UpdateFileTransferProgress(string file)
    {
    }

    void UpdateProgress(string message, int progress)
    {
    }

    /// <summary>
    /// Copies files one level at a time, overwriting existing files, then recurses into each
    /// subfolder. A file that throws during copy stops the copy, so the destination can be partial.
    /// </summary>
    void CopyDirectory(DirectoryInfo source, DirectoryInfo destination)
    {
        Directory.CreateDirectory(destination.FullName);

        // copy all the files
        foreach (var fileSource in Directory.EnumerateFiles(source.FullName, "*", SearchOption.TopDirectoryOnly))
        {
            try
            {
                var fileDestination = Path.Combine(destination.FullName, Path.GetFileName(fileSource));
                UpdateFileTransferProgress("Transferring " + destination.FullName);
                File.Copy(fileSource, fileDestination, true);
                UpdateFileTransferProgress("Transferred " + destination.FullName);
            }
            catch (Exception)
            {
                // a file that cannot be copied stops the move
                throw;
            }
        }

        // copy all subdirectories (recursively)
        foreach (var subDir in source.EnumerateDirectories("*", SearchOption.TopDirectoryOnly))
        {
            var oldSubDirName = subDir.FullName;
            var newSubDirPath = Path.Combine(destination.FullName, Path.GetFileName(oldSubDirName));
            DirectoryManager.CreateDirectory(newSubDirPath, null);

            CopyDirectory(subDir, new DirectoryInfo(newSubDirPath));
        }
    }

    /// <summary>
    /// A null path yields 0, as does a missing directory.
    /// </summary>
    public static long DirectorySize(string? directoryPath)
    {
        if (directoryPath == null)
        {
            return 0;
        }

        var dir = new DirectoryInfo(directoryPath);
        return getDirectorySize(dir);
    }

    /// <summary>
    /// Sums the sizes of all files recursively. Any file whose name contains "wal" in any case is
    /// excluded, even when "wal" is not its extension.
    /// </summary>
    static long getDirectorySize(DirectoryInfo directory)
    {
        if (!directory.Exists)
        {
            return 0;
        }

        var trueSize = 0L;

        // get all files in directory top level only, exclude the .wal files
        foreach (var file in directory.EnumerateFiles("*", SearchOption.TopDirectoryOnly))
        {
            // For some reason Path.GetExtension(file.Name) == ".wal" isn't working
            if (file.Name.IndexOf("wal", StringComparison.OrdinalIgnoreCase) <= -1)
            {
                trueSize += file.Length;
            }
        }

        // get all subdirectories
        foreach (var subDir in directory.EnumerateDirectories("*", SearchOption.TopDirectoryOnly))
        {
            trueSize += getDirectorySize(subDir);
        }

        return trueSize;
    }
}
