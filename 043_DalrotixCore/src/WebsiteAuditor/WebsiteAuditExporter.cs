/*
 * Packs one website audit crawl into a single ".sbp" zip archive and returns the archive's path.
 * The crawl is first cloned through a JSON round trip, and the clone has its account identifiers,
 * local paths and credentials cleared. The scrubbed clone is written as data.json into a temporary
 * per-crawl folder, then zipped together with every readable file from the crawl's data directory.
 * Progress percentages go out through Update, and the temporary JSON and folder are removed in a
 * finally block. Callers can export to the configured temp directory, to a chosen folder, or to a
 * stream that deletes the archive once it is closed.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Rebex.IO;
using Rebex.IO.Compression;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.IO;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Exporting;
using Dalrotix.Json;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleSheets;

namespace Dalrotix.Core.WebsiteAuditor
{
    public class WebsiteAuditExporter : ExporterBase
    {
        private readonly WebsiteAuditCrawl _websiteAuditCrawl;

        public WebsiteAuditExporter(ILogger logger, WebsiteAuditCrawl websiteAuditCrawl) : base(logger)
        {
            if (logger is null)
            {
                throw new ArgumentNullException(nameof(logger));
            }

            _websiteAuditCrawl = websiteAuditCrawl ?? throw new ArgumentNullException(nameof(websiteAuditCrawl));
        }

        public string ExportTo(string saveDirectoryPath)
        {
            return Export(() =>
            {
                // The serialize/deserialize round trip makes a separate copy, so the scrubbing
                // below never changes the live _websiteAuditCrawl held by this exporter.
                var cloneCrawl = JsonHelper.Deserialize<WebsiteAuditCrawl>(JsonHelper.Serialize(_websiteAuditCrawl).AsMemory());
                var directory = Path.Combine(saveDirectoryPath, cloneCrawl.Id.ToString(CultureInfo.InvariantCulture));
                // data.json is written inside the per-crawl directory, so exports of different
                // crawls into the same directory keep their files apart.
                var jsonPath = Path.Combine(directory, "data.json");

                var uri = UriHelper.TryCreate(cloneCrawl.Url);

                // Update is invoked null-conditionally, so the export runs the same whether or not
                // a progress handler is attached.
                this.Update?.Invoke(7);
                Task.Delay(1000).Wait();

                // The host's dots become underscores and the time is Finished, or Started when
                // Finished is null. For example, host "shop.example.com" gives "shop_example_com_"
                // plus the yyyyMMddHHmm stamp and ".sbp".
                var exportName = $"{uri.Host.Replace(".", "_")}_{cloneCrawl.Finished ?? cloneCrawl.Started:yyyyMMddHHmm}.sbp";
                var exportFilePath = Path.Combine(saveDirectoryPath, exportName);

                try
                {
                    // An earlier archive with the same name is removed, so a repeated export in
                    // the same minute replaces it.
                    if (File.Exists(exportFilePath))
                    {
                        File.Delete(exportFilePath);
                    }

                    this.Update?.Invoke(10);
                    
                    directory.EnsureDirectoryExists();
                    // The source path must be read here, before DataDirectoryPath is set to null
                    // further down.
                    var source = cloneCrawl.DataDirectoryPath;

                    // When Google Analytics was enabled and valid, the exported settings still say
                    // it was used, but every account and property identifier is cleared.
                    if (
                        cloneCrawl.Settings.GoogleAnalyticsSettings is not null
                        && cloneCrawl.Settings.GoogleAnalyticsSettings.IsEnabledAndValid()
                    )
                    {
                        cloneCrawl.Settings.DoGoogleAnalytics = true;
                        cloneCrawl.Settings.GoogleAnalyticsSettings.AccountId = 0;
                        cloneCrawl.Settings.GoogleAnalyticsSettings.GA4Account = null;
                        cloneCrawl.Settings.GoogleAnalyticsSettings.GA4DataStreamId = null;
                        cloneCrawl.Settings.GoogleAnalyticsSettings.GA4Property = null;
                        cloneCrawl.Settings.GoogleAnalyticsSettings.GoogleAccountId = 0;
                    }

                    // Search Console is handled the same way: the flag stays on while the account
                    // id and site URL are cleared.
                    if (
                        cloneCrawl.Settings.GoogleSearchConsoleSettings is not null
                        && cloneCrawl.Settings.GoogleSearchConsoleSettings.GoogleAccountId > 0
                        && cloneCrawl.Settings.GoogleSearchConsoleSettings.SiteUrl.IsNotNullOrEmpty()
                    )
                    {
                        cloneCrawl.Settings.DoGoogleSearchConsole = true;
                        cloneCrawl.Settings.GoogleSearchConsoleSettings.GoogleAccountId = 0;
                        cloneCrawl.Settings.GoogleSearchConsoleSettings.SiteUrl = null;
                    }

                    cloneCrawl.Settings.GoogleSheetsSettings = new GoogleSheetsSettings();

                    // Local database ids and paths are cleared, so the exported data is not tied
                    // to this machine's storage.
                    cloneCrawl.WebsiteAuditId = 0;
                    cloneCrawl.DataDirectoryPath = null;
                    cloneCrawl.DatabasePath = null;
                    cloneCrawl.GoogleAnalyticsAccountId = 0;
                    cloneCrawl.GoogleSearchConsoleAccountId = 0;

                    cloneCrawl.Settings.ProxyPassword = string.Empty;
                    cloneCrawl.Settings.ProxyUsername = string.Empty;

                    cloneCrawl.Settings.HttpPassword = string.Empty;
                    cloneCrawl.Settings.HttpUsername = string.Empty;

                    // Serialization has to come after all the scrubbing above, or the cleared
                    // values would not reach data.json.
                    var json = JsonHelper.Serialize(cloneCrawl);

                    if (File.Exists(jsonPath))
                    {
                        File.Delete(jsonPath);
                    }

                    this.Update?.Invoke(20);
                    File.WriteAllText(jsonPath, json);

                    using var archive = new ZipArchive(exportFilePath);
                    // The JSON goes in at the archive root under the fixed entry name "data.json".
                    archive.AddFile(jsonPath, "data.json");

                    var fileSet = new FileSet(source);
                    fileSet.Include("*");

                    this.Update?.Invoke(30);

                    foreach (var localItem in fileSet.GetLocalItems())
                    {
                        // Directories, and files that vanished after enumeration, are skipped.
                        if (!localItem.IsFile || !File.Exists(localItem.FullPath))
                        {
                            continue;
                        }

                        try
                        {
                            if (!File.Exists(localItem.FullPath))
                            {
                                continue;
                            }

                            // FileShare.ReadWrite lets the export read files that another process
                            // still has open for writing.
                            using var fileStream = File.Open(localItem.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                            archive.AddFile(fileStream, localItem.Path);
                        }
                        catch
                        {
                            // Continue exporting
                        }
                    }

                    // Compression level and encryption are set on the archive before Save writes
                    // its contents.
                    archive.CompressionLevel = 5;
                    archive.EncryptionAlgorithm = EncryptionAlgorithm.None;

                    this.Update?.Invoke(50);

                    archive.Save();

                    this.Update?.Invoke(80);

                    archive.Close(ArchiveSaveAction.Sync);
                }
                catch (OperationCanceledException ex)
                {
                    // Every failure is logged and then rethrown, so no path is returned when no
                    // archive was written.
                    Logger.Information(ex, "Website Audit Export Error for {WebsiteAuditCrawlId}", _websiteAuditCrawl.Id);
                    throw;
                }
                catch (IOException ex) when (!DalrotixConfig.IsCloud)
                {
                    // IOException is logged as a warning only when not running in the cloud; in
                    // the cloud it falls through to the general handler and is logged as an error.
                    Logger.Warning(ex, "Website Audit Export Error for {WebsiteAuditCrawlId}", _websiteAuditCrawl.Id);
                    throw;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Website Audit Export Error for {WebsiteAuditCrawlId}", _websiteAuditCrawl.Id);
                    throw;
                }
                finally
                {
                    if (File.Exists(jsonPath))
                    {
                        File.Delete(jsonPath);
                    }

                    if (Directory.Exists(directory))
                    {
                        Directory.Delete(directory);
                    }
                }

                // This line runs only when the try block finished without an exception.
                this.Update?.Invoke(100);
                
                return exportFilePath;
            });
        }

        public string Export()
        {
            // Writes the archive into DalrotixConfig.TempDirectory.
            return ExportTo(DalrotixConfig.TempDirectory);
        }

        /// <summary>
        /// The caller owns the returned stream. DeleteOnClose removes the archive from disk when
        /// the stream is disposed, and FileShare.None keeps other handles off the file until then.
        /// </summary>
        [MustDisposeResource]
        public (FileStream fileStream, string fileName) ExportToStreamableFile(string exportDirectory)
        {
            var file = ExportTo(exportDirectory);
            var fileName = Path.GetFileName(file);

            var stream = new FileStream(
                file,
                FileMode.Open,
                FileAccess.Read,
                FileShare.None,
                bufferSize: 81920,
                options: FileOptions.DeleteOnClose | FileOptions.SequentialScan
            );

            return (stream, fileName);
        }

        /// <summary>
        /// Builds the same name as the archive produced by ExportTo, but from the live crawl and
        /// without exporting anything, so both name formats must be changed together.
        /// </summary>
        public string GetExportFileName()
        {
            var uri = UriHelper.TryCreate(_websiteAuditCrawl.Url);
            return $"{uri.Host.Replace(".", "_")}_{_websiteAuditCrawl.Finished ?? _websiteAuditCrawl.Started:yyyyMMddHHmm}.sbp";
        }
    }
}
