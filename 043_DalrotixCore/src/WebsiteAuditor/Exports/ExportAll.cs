/*
 * Packs the crawl's spreadsheet and CSV exports into one zip archive in the crawl's data directory
 * and returns the archive's path. Export runs inside the base class's Export wrapper and deletes
 * any earlier archive with the same name. It then adds matching files from the data directory and,
 * when ShouldIncludeHistoricExports finds an exports folder in the parent directory,
 * historic_audit_data.csv from there. Progress goes out through Update: 5 and 10 before files are
 * added, the archive's own events between 10 and 90, and 95 after saving.
 */
using System;
using System.IO;
using Rebex.IO;
using Rebex.IO.Compression;
using Serilog;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Exporting;

namespace Dalrotix.Core.WebsiteAuditor.Exports
{
    public class ExportAll : ExporterBase
    {
        private readonly WebsiteAuditCrawl _websiteAuditCrawl;

        /// <summary>
        /// Throws ArgumentNullException for a null logger or crawl, so the rest of the class can
        /// use _websiteAuditCrawl without checks.
        /// </summary>
        public ExportAll(ILogger logger, WebsiteAuditCrawl websiteAuditCrawl) : base(logger)
        {
            if (logger == null)
                throw new ArgumentNullException(nameof(logger));
            if (websiteAuditCrawl == null)
                throw new ArgumentNullException(nameof(websiteAuditCrawl));

            _websiteAuditCrawl = websiteAuditCrawl;
        }

        public string Export()
        {
            string dataDirectoryPath = _websiteAuditCrawl.DataDirectoryPath;

            return Export(() =>
            {
                Update?.Invoke(5);
                var url = UriHelper.TryCreate(_websiteAuditCrawl.Url);

                string zipName =
                    $"{url.Host.Replace(".", "_")}_all_exports.zip";

                string zipFilePath = Path.Combine(dataDirectoryPath, zipName);

                var dataDirInfo = new DirectoryInfo(dataDirectoryPath);

                try
                {
                    // Deleting the old file first means the archive starts empty, so entries from
                    // an earlier run are not carried over.
                    if (File.Exists(zipFilePath))
                        File.Delete(zipFilePath);

                    using (ZipArchive archive = new ZipArchive(zipFilePath))
                    {
                        Update?.Invoke(10);
                        archive.ProgressChanged += ZipOnProgressChanged;
                        FileSet files = new FileSet(dataDirectoryPath);
                        files.Include("*");
                        foreach (LocalItem item in files.GetLocalItems())
                        {
                            if (item.IsFile)
                            {
                                // Ordinal matching is case-sensitive, so .XLSX or .CSV files are
                                // skipped. The .zip archive being written in this same directory
                                // never matches, which keeps it out of itself.
                                if (item.FullPath.EndsWith(".xlsx", StringComparison.Ordinal)
                                    || item.FullPath.EndsWith(".csv", StringComparison.Ordinal))
                                {
                                    // FileShare.ReadWrite allows files that another handle still
                                    // holds open for writing to be read into the archive.
                                    using (Stream exportStream = File.Open(item.FullPath, FileMode.Open,
                                        FileAccess.Read,
                                        FileShare.ReadWrite))
                                    {
                                        // The entry is named from item.Path rather than
                                        // item.FullPath, so the data directory's absolute path is
                                        // not stored in the archive.
                                        archive.AddFile(exportStream, item.Path);
                                    }
                                }
                            }
                        }

                        // The parent of the data directory is the folder searched for an exports
                        // subfolder holding historic data.
                        var siblingCrawlDir = dataDirInfo.Parent;
                        if (siblingCrawlDir != null
                            && ShouldIncludeHistoricExports(dataDirectoryPath))
                        {
                            var exportsFiles = new FileSet(Path.Combine(siblingCrawlDir.FullName, "exports"));
                            // Only historic_audit_data.csv is taken from the parent's exports
                            // folder, not every file in it.
                            exportsFiles.Include("historic_audit_data.csv");
                            foreach (LocalItem item in exportsFiles.GetLocalItems())
                            {
                                if (item.IsFile)
                                {
                                    if (item.FullPath.EndsWith(".xlsx", StringComparison.Ordinal)
                                        || item.FullPath.EndsWith(".csv", StringComparison.Ordinal))
                                    {
                                        using (Stream exportStream = File.Open(item.FullPath, FileMode.Open,
                                            FileAccess.Read,
                                            FileShare.ReadWrite))
                                        {
                                            archive.AddFile(exportStream, item.Path);
                                        }
                                    }
                                }
                            }
                        }

                        archive.CompressionLevel = 9;
                        archive.Save();
                        Update?.Invoke(95);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to export all exports {WebsiteAuditCrawlId}", _websiteAuditCrawl.Id);
                }

                // The path is returned after the catch as well, so a failed build is visible only
                // in the log.
                return zipFilePath;
            });
        }

        /// <summary>
        /// True only when the data directory has a parent and that parent contains an exports
        /// subdirectory.
        /// </summary>
        internal static bool ShouldIncludeHistoricExports(string dataDirectoryPath)
        {
            var siblingCrawlDir = new DirectoryInfo(dataDirectoryPath).Parent;
            return siblingCrawlDir != null
                   && Directory.Exists(Path.Combine(siblingCrawlDir.FullName, "exports"));
        }

        void ZipOnProgressChanged(object sender, ZipProgressChangedEventArgs zipProgressChangedEventArgs)
        {
            int percentage = zipProgressChangedEventArgs.ProgressPercentage;
            // Percentages outside 10 to 90 are dropped, so archive events stay between the fixed
            // 10 and 95 updates; for example, 50 is forwarded and 97 is ignored.
            if (percentage < 10 || percentage > 90)
                return;

            Update?.Invoke(percentage);
        }
    }
}
