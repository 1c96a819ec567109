/*
 * Imports a sample website audit, bundled as an embedded zip resource, into the main database and
 * the application data directory. Import first extracts only data.json to a timestamped temp
 * directory and deserializes it into a WebsiteAuditCrawl. It then inserts an audit, inserts the
 * crawl, updates the audit with the crawl's figures, creates the audit and crawl directories and
 * extracts the remaining files into the crawl directory. Callers follow progress through the
 * Started, Update, Errored and Finished delegates. The order matters because each directory name
 * and the audit's latest-crawl reference are read from Ids after the matching insert.
 */
using Newtonsoft.Json;
using Rebex.IO.Compression;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor.Commands;
using System;
using System.IO;

namespace Dalrotix.Core.WebsiteAuditor
{
    internal class SampleAuditImporter
    {
        private readonly MainDatabaseSession _mainDatabaseSession;
        private readonly Application _application;

        /// <summary>
        /// Optional callbacks, each invoked with ?. so an unset one is skipped; Update receives a
        /// percentage from 5 to 100 as Import advances.
        /// </summary>
        public Action Started;
        public Action<WebsiteAuditCrawl> Finished;
        public Action<int> Update;
        public Action<string> Errored;
        
        public SampleAuditImporter(MainDatabaseSession mainDatabaseSession, Application application)
        {
            if (mainDatabaseSession == null)
            {
                throw new ArgumentNullException(nameof(mainDatabaseSession));
            }

            if (application == null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            _mainDatabaseSession = mainDatabaseSession;
            _application = application;
        }

        /// <summary>
        /// Returns the imported crawl on success. On failure it raises Errored with the exception
        /// message and still returns websiteAuditCrawl, which is null if the failure came before
        /// deserialization and otherwise the partly updated object.
        /// </summary>
        public WebsiteAuditCrawl Import()
        {
            WebsiteAuditCrawl websiteAuditCrawl = null;
            Started?.Invoke();
            Update?.Invoke(5);

            var tempProjectDirectoryPath = Path.Combine(_application.TempDirectoryPath, DateTime.Now.ToString("yyyyMMddHHmmss"));
            string tempProjectFilePath = null;

            try
            {
                // create a temp directory to work with
                if (Directory.Exists(tempProjectDirectoryPath)) { Directory.Delete(tempProjectDirectoryPath); }
                tempProjectDirectoryPath.EnsureDirectoryExists();
                Update?.Invoke(10);

                // extract the data.json file into the temp directory so we can read it
                var assembly = GetType().Assembly;
                var resources = assembly.GetManifestResourceNames();

                // First pass over the archive: only the first file whose name ends with data.json
                // is extracted, flattened to its file name, and the loop stops there.
                using (var sampleZipJsonFile = "Dalrotix.Core.sample.sbp".EmbeddedResourceToStream())
                {
                    // Leave keeps the zip from closing the resource stream; the outer using block
                    // disposes it instead.
                    using (var ZipArchive = new ZipArchive(sampleZipJsonFile, ArchiveStreamCloseMode.Leave))
                    {
                        // Entries are listed with a backslash mask first and, if that yields
                        // nothing, with a forward-slash mask, so either separator style in the
                        // archive is handled.
                        var items = ZipArchive.GetItems("\\*");
                        if (items.Count == 0) { items = ZipArchive.GetItems("/*"); }

                        foreach (var zipItem in items)
                        {
                            if (zipItem.IsFile)
                            {
                                var fileName = Path.GetFileName(zipItem.Path);

                                if (!string.IsNullOrEmpty(fileName) && fileName.EndsWith("data.json"))
                                {
                                    ZipArchive.ExtractFile(zipItem.Path, Path.Combine(tempProjectDirectoryPath, fileName), ActionOnExistingFiles.OverwriteAll);
                                    break;
                                }
                            }
                        }
                    }
                }

                Update?.Invoke(20);

                // read the configuration/settings file into memory

                tempProjectFilePath = Path.Combine(tempProjectDirectoryPath, "data.json");

                // A missing or empty data.json throws, which lands in the catch block and ends the
                // import before anything is written to the database.
                if (!File.Exists(tempProjectFilePath))
                {
                    throw new Exception("Website audit configuration file does not exist");
                }

                var projectFileContents = File.ReadAllText(tempProjectFilePath);

                if (string.IsNullOrEmpty(projectFileContents))
                {
                    throw new Exception("Website audit configuration file is empty");
                }

                websiteAuditCrawl = JsonConvert.DeserializeObject<WebsiteAuditCrawl>(projectFileContents);

                Update?.Invoke(30);

                // insert the audit
                var websiteAudit = new WebsiteAudit();
                websiteAudit.Settings = websiteAuditCrawl.Settings;
                websiteAudit.Url = websiteAuditCrawl.Url;
                websiteAudit.NumberOfCrawls = 1;
                websiteAudit.Name = "Sample Audit - sample-site.example";
                websiteAudit.LatestStatus = WebsiteAuditorStatus.Finished;

                _mainDatabaseSession.Execute(new InsertWebsiteAuditCommand(websiteAudit));

                // create a directory
                var projectDirPath = _application.CreateUniqueDirectoryPath(websiteAudit.Id);
                websiteAudit.DataDirectoryPath = Path.Combine(_application.ApplicationDataDirectory, projectDirPath);
                Update?.Invoke(40);

                websiteAudit.DataDirectoryPath.EnsureDirectoryExists();
                Update?.Invoke(50);

                // insert the crawl
                websiteAuditCrawl.WebsiteAuditId = websiteAudit.Id;
                websiteAuditCrawl.Status = WebsiteAuditorStatus.Finished;
                // ImportedId keeps the log id carried in the sample file, and both Google account
                // ids are cleared to 0 before the crawl row is inserted.
                websiteAuditCrawl.ImportedId = websiteAuditCrawl.WebsiteAuditLogId;
                websiteAuditCrawl.WebsiteAuditLogId = websiteAuditCrawl.WebsiteAuditLogId;
                websiteAuditCrawl.GoogleAnalyticsAccountId = 0;
                websiteAuditCrawl.GoogleSearchConsoleAccountId = 0;
                _mainDatabaseSession.Execute(new InsertWebsiteAuditCrawlCommand(websiteAuditCrawl));

                // update the audit
                websiteAudit.LastCrawled = websiteAuditCrawl.Finished;
                websiteAudit.LatestCompletionPercentage = websiteAuditCrawl.CompletionPercentage;
                websiteAudit.LatestNumberOfAuditedUrls = websiteAuditCrawl.NumberOfAuditedUrls;
                websiteAudit.LatestNumberOfQueuedUrls = websiteAuditCrawl.NumberOfQueuedUrls;
                websiteAudit.LatestWebsiteAuditCrawlId = websiteAuditCrawl.Id;
                _mainDatabaseSession.Execute(new UpdateWebsiteAuditCommand(websiteAudit));

                // create a directory
                var crawlDirPath = _application.CreateUniqueDirectoryPath(websiteAuditCrawl.Id);
                websiteAuditCrawl.DataDirectoryPath = Path.Combine(websiteAudit.DataDirectoryPath, crawlDirPath);
                Update?.Invoke(60);

                websiteAuditCrawl.DataDirectoryPath.EnsureDirectoryExists();

                websiteAuditCrawl.DatabasePath = Path.Combine(websiteAuditCrawl.DataDirectoryPath, "data.sb");
                websiteAuditCrawl.WebsiteAuditId = websiteAudit.Id;
                _mainDatabaseSession.Execute(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl));

                Update?.Invoke(80);

                // extract the rest of the files into the project directory
                using (var sampleZipFile = "Dalrotix.Core.sample.sbp".EmbeddedResourceToStream())
                {
                    using (var ZipArchive = new ZipArchive(sampleZipFile, ArchiveStreamCloseMode.Leave))
                    {
                        var items = ZipArchive.GetItems("\\*");
                        if (items.Count == 0) { items = ZipArchive.GetItems("/*"); }

                        foreach (var zipItem in items)
                        {
                            if (zipItem.IsFile)
                            {
                                var fileName = Path.GetFileName(zipItem.Path);

                                if (!string.IsNullOrEmpty(fileName) && !fileName.EndsWith("data.json"))
                                {
                                    ZipArchive.ExtractFile(zipItem.Path, Path.Combine(websiteAuditCrawl.DataDirectoryPath, fileName), ActionOnExistingFiles.OverwriteAll);
                                }
                            }
                        }
                    }
                }

                Update?.Invoke(90);

                // update the database file
                var crawlDatabaseProcessSession = new ProcessDatabaseSession(websiteAuditCrawl, new ToolType[1]);
                crawlDatabaseProcessSession.Execute(new UpdateWebsiteAuditCrawlIdsCommand(websiteAuditCrawl.Id));

                Update?.Invoke(100);

                // The finally block still runs before this return, so the temp directory is
                // removed and Finished fires with the crawl.
                return websiteAuditCrawl;
            }
            catch (Exception ex)
            {
                Errored?.Invoke(ex.Message);
            }
            finally
            {
                // clean up the temp directory
                if (Directory.Exists(tempProjectDirectoryPath))
                {
                    Directory.Delete(tempProjectDirectoryPath, true);
                }

                if (!string.IsNullOrEmpty(tempProjectFilePath) && File.Exists(tempProjectFilePath))
                {
                    File.Delete(tempProjectFilePath);
                }

                Finished?.Invoke(websiteAuditCrawl);
            }

            return websiteAuditCrawl;
        }

        private void Zip_PasswordRequired(object sender, ZipPasswordRequiredEventArgs e)
        {
            e.Password = "ZIP_PASSWORD_PLACEHOLDER";
        }
    }
}
