/*
 * Zips the .xlsx and .csv files found in the crawl's exports/hints folder into one archive in the
 * data directory and returns that archive's path. The work runs inside the base Export wrapper and
 * replaces any earlier archive of the same name. Update reports 5 and 10 before files are added,
 * archive events between 10 and 90, and 95 after saving.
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
    public class ExportAllHints : ExporterBase
    {
        private readonly WebsiteAuditCrawl _websiteAuditCrawl;

        /// <summary>
        /// Null arguments are rejected here, so Export can use _websiteAuditCrawl without checks.
        /// </summary>
        public ExportAllHints(ILogger logger, WebsiteAuditCrawl websiteAuditCrawl) : base(logger)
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
                    $"{url.Host.Replace(".", "_")}_all_hints_exports.zip";

                string zipFilePath = Path.Combine(dataDirectoryPath, zipName);

                try
                {
                    // Removing the old archive first means it is rebuilt from the current hint
                    // files only.
                    if (File.Exists(zipFilePath))
                        File.Delete(zipFilePath);

                    // Files are read from exports/hints under the data directory, but the archive
                    // itself is written to the data directory.
                    string hintsDirectoryPath = Path.Combine(dataDirectoryPath, "exports", "hints");
                    using (ZipArchive archive = new ZipArchive(zipFilePath))
                    {
                        Update?.Invoke(10);
                        archive.ProgressChanged += ZipOnProgressChanged;
                        FileSet files = new FileSet(hintsDirectoryPath);
                        files.Include("*");
                        foreach (LocalItem item in files.GetLocalItems())
                        {
                            if (item.IsFile)
                            {
                                // The case-sensitive match keeps only lowercase .xlsx and .csv
                                // files.
                                if (item.FullPath.EndsWith(".xlsx", StringComparison.Ordinal)
                                    || item.FullPath.EndsWith(".csv", StringComparison.Ordinal))
                                {
                                    // Shared read-write access lets files still held open
                                    // elsewhere be copied.
                                    using (Stream exportStream = File.Open(item.FullPath, FileMode.Open,
                                        FileAccess.Read,
                                        FileShare.ReadWrite))
                                    {
                                        archive.AddFile(exportStream, item.Path);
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
                    Logger.Error(ex, "Failed to export all hints {WebsiteAuditCrawlId}", _websiteAuditCrawl.Id);
                }

                // Returned even when the catch ran, so callers get the path whether or not the
                // archive was saved.
                return zipFilePath;
            });
        }

        void ZipOnProgressChanged(object sender, ZipProgressChangedEventArgs zipProgressChangedEventArgs)
        {
            int percentage = zipProgressChangedEventArgs.ProgressPercentage;
            // Only 10 to 90 is forwarded, so zip events never report below the earlier 10 or above
            // the final 95.
            if (percentage < 10 || percentage > 90)
                return;

            Update?.Invoke(percentage);
        }
    }
}
