/*
 * Imports a Dalrotix export archive, a zip with the .sbp extension, as a new finished website
 * audit holding one crawl. Import reads data.json from the archive into a WebsiteAuditCrawl and
 * rejects it if a crawl with the same TimeStamp and Url was imported before. It then inserts the
 * audit and crawl rows, creates their data directories, and extracts every other archive entry
 * into the crawl directory through the recursive ExtractItems, ExtractDirectory and ExtractFile
 * methods. Progress reaches callers through the Started, Update, Errored and Finished delegates.
 * The crawl's own process database is migrated last, and a timestamped temp folder that holds
 * data.json is removed in finally.
 */
using System;
using Newtonsoft.Json;
using Rebex.IO;
using Rebex.IO.Compression;
using Dalrotix.Common;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Configuration;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Queries;

namespace Dalrotix.Core.WebsiteAuditor
{
	internal class WebsiteAuditImporter
	{
		private readonly MainDatabaseSession _mainDatabaseSession;
		private readonly Application _application;

		/// <summary>
		/// These are public delegate fields, each invoked with ?. so unset handlers are skipped;
		/// Update carries a progress percentage that rises from 5 to 100.
		/// </summary>
		public Action Started;
		public Action<WebsiteAuditCrawl> Finished;
		public Action<int> Update;
		public Action<string> Errored;

		public WebsiteAuditImporter(MainDatabaseSession mainDatabaseSession, Application application)
		{
			if (mainDatabaseSession == null)
			{
				throw new ArgumentNullException("mainDatabaseSession");
			}
			if (application == null)
			{
				throw new ArgumentNullException("application");
			}
			_mainDatabaseSession = mainDatabaseSession;
			_application = application;
		}

		public WebsiteAuditCrawl Import(string importFilePath)
		{
			WebsiteAuditCrawl websiteAuditCrawl = null;
			_application.AddUserEvent("Imported Audit");
			Started?.Invoke();
			Update?.Invoke(5);
			// The extension check is case-sensitive and runs before the try block, so a rejected
			// file returns null without Finished being raised.
			if (!importFilePath.EndsWith(".sbp"))
			{
				Errored?.Invoke("That file isn't a Dalrotix export file!");
				return null;
			}
			// The temp folder is named after the local time to the second, so two imports started
			// in the same second share a folder.
			string dalrotixDirectoryNameSuffix = DateTime.Now.ToString("yyyyMMddHHmmss");
			string tempPath = System.IO.Path.Combine(_application.TempDirectoryPath, dalrotixDirectoryNameSuffix);
			string tempAuditFilePath = null;
			try
			{
				// Create a new Dalrotix directory in the temp folder
				if (System.IO.Directory.Exists(tempPath))
				{
					System.IO.Directory.Delete(tempPath);
				}
				tempPath.EnsureDirectoryExists();
				Update?.Invoke(10);

				// Extract the audit file data.json from the archive
				using (ZipArchive zip = new ZipArchive(importFilePath, ArchiveOpenMode.Open))
				{
					// Entries are listed with a backslash pattern first and, if that matches
					// nothing, with a forward slash, so archives written with either separator
					// work; every listing below uses the same fallback.
					ZipItemCollection items = zip.GetItems(@"\*", TraversalMode.Recursive);
					if (items.Count == 0)
					{
						items = zip.GetItems("/*", TraversalMode.Recursive);
					}
					// Only the first file entry whose name ends with data.json is extracted,
					// flattened into the temp folder root; for example, an entry at /x/data.json
					// lands at tempPath/data.json.
					foreach (ZipItem item in items)
					{
						if (item.IsFile)
						{
							string fileName = System.IO.Path.GetFileName(item.Path);
							if (!string.IsNullOrEmpty(fileName) && fileName.EndsWith("data.json"))
							{
								zip.ExtractFile(item.Path, System.IO.Path.Combine(tempPath, fileName), ActionOnExistingFiles.OverwriteAll);
								break;
							}
						}
					}
				}
				Update?.Invoke(20);

				// Read the data.json file into an WebsiteAuditCrawl object
				tempAuditFilePath = System.IO.Path.Combine(tempPath, "data.json");
				if (!System.IO.File.Exists(tempAuditFilePath))
				{
					throw new Exception("Website audit configuration file does not exist");
				}
				string auditFileContent = System.IO.File.ReadAllText(tempAuditFilePath);
				if (string.IsNullOrEmpty(auditFileContent))
				{
					throw new Exception("Website audit configuration file is empty");
				}
				websiteAuditCrawl = JsonConvert.DeserializeObject<WebsiteAuditCrawl>(auditFileContent);
				WebsiteAuditCrawl checkWebsiteAuditCrawl = _mainDatabaseSession.Query(new FetchImportedPreviousWebsiteAuditCrawlQuery(websiteAuditCrawl.TimeStamp, websiteAuditCrawl.Url));
				if (checkWebsiteAuditCrawl != null)
				{
					// The existing crawl replaces the deserialized one before the throw, so the
					// general catch below returns it and Finished reports it.
					websiteAuditCrawl = checkWebsiteAuditCrawl;
					throw new Exception("It looks like you've already imported this audit!");
				}
				Update?.Invoke(30);

				// Create a new WebsiteAudit
				WebsiteAudit websiteAudit = new WebsiteAudit();
				websiteAudit.Imported = true;
				websiteAudit.Settings = websiteAuditCrawl.Settings;
				websiteAudit.Url = websiteAuditCrawl.Url;
				websiteAudit.LatestStatus = WebsiteAuditorStatus.Finished;
				// The audit is inserted before its directory is made because the directory name is
				// built from websiteAudit.Id, which is read right after the insert.
				_mainDatabaseSession.Execute(new InsertWebsiteAuditCommand(websiteAudit));

				// Create WebsiteAudit data folder
				string websiteAuditDirectoryName = _application.CreateUniqueDirectoryPath(websiteAudit.Id);
				websiteAudit.DataDirectoryPath = System.IO.Path.Combine(_application.Settings.AuditDataDirectory, websiteAuditDirectoryName);
				Update?.Invoke(40);
				websiteAudit.DataDirectoryPath.EnsureDirectoryExists();
				websiteAudit.DataDirectoryPathExists = true;
				Update?.Invoke(50);

				// Tweak some values on the audit crawl
				websiteAuditCrawl.Imported = true;
				websiteAuditCrawl.WebsiteAuditId = websiteAudit.Id;
				websiteAuditCrawl.Status = WebsiteAuditorStatus.Finished;
				// The WebsiteAuditLogId from the exporting database is kept as ImportedId.
				websiteAuditCrawl.ImportedId = websiteAuditCrawl.WebsiteAuditLogId;
				websiteAuditCrawl.WebsiteAuditLogId = websiteAuditCrawl.WebsiteAuditLogId;
				websiteAuditCrawl.GoogleAnalyticsAccountId = 0; // this won't exist in destination DB
				websiteAuditCrawl.GoogleSearchConsoleAccountId = 0; // this won't exist in destination DB
				websiteAuditCrawl.Settings.SaveExportsPostAudit = false; // no point
				websiteAuditCrawl.Settings.SaveAuditProjectPostAudit = false; // no point
				websiteAuditCrawl.Settings.SelectedPostAuditSaveExportLocation = null; // no point
				websiteAuditCrawl.Settings.SelectedPostAuditSaveProjectLocation = null; // no point
				// The crawl row is inserted before the audit update below, because
				// LatestWebsiteAuditCrawlId takes websiteAuditCrawl.Id.
				_mainDatabaseSession.Execute(new InsertWebsiteAuditCrawlCommand(websiteAuditCrawl));

				// Now update the main WebsiteAudit record for the website
				websiteAudit.LastCrawled = websiteAuditCrawl.Finished;
				websiteAudit.LatestCompletionPercentage = websiteAuditCrawl.CompletionPercentage;
				websiteAudit.LatestNumberOfAuditedUrls = websiteAuditCrawl.NumberOfAuditedUrls;
				websiteAudit.LatestNumberOfQueuedUrls = websiteAuditCrawl.NumberOfQueuedUrls;
				websiteAudit.LatestWebsiteAuditCrawlId = websiteAuditCrawl.Id;
				_mainDatabaseSession.Execute(new UpdateWebsiteAuditCommand(websiteAudit));

				// Now create the crawl data directories in the audit data folder
				string websiteAuditCrawlDirectoryName = _application.CreateUniqueDirectoryPath(websiteAuditCrawl.Id);
				// Crawl directories nest inside the audit directory; the crawl directory holds a
				// files subfolder and the data.sb database path, which the update below stores.
				websiteAuditCrawl.DataDirectoryPath = System.IO.Path.Combine(websiteAudit.DataDirectoryPath, websiteAuditCrawlDirectoryName);
				Update?.Invoke(60);
				System.IO.Directory.CreateDirectory(websiteAuditCrawl.DataDirectoryPath);

				websiteAuditCrawl.FileDirectoryPath = System.IO.Path.Combine(websiteAuditCrawl.DataDirectoryPath, "files");
				Update?.Invoke(70);
				System.IO.Directory.CreateDirectory(websiteAuditCrawl.FileDirectoryPath);

				// and update the database reference for the audit crawl
				websiteAuditCrawl.DatabasePath = System.IO.Path.Combine(websiteAuditCrawl.DataDirectoryPath, "data.sb");
				websiteAuditCrawl.WebsiteAuditId = websiteAudit.Id;
				_mainDatabaseSession.Execute(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl));
				Update?.Invoke(80);

				// Everything is in place now, start the extraction.
				using (ZipArchive zip = new ZipArchive(importFilePath, ArchiveOpenMode.Open))
				{
					zip.Options.CompressorCount = 4;
					zip.Options.ChecksumVerificationMode = ChecksumVerificationMode.Disabled;

					// Listing starts at the root without recursion, and ExtractItems walks into
					// each directory entry itself, so each file is visited once.
					ZipItemCollection items = zip.GetItems(@"\*", TraversalMode.NonRecursive);
					if (items.Count == 0)
					{
						items = zip.GetItems("/*", TraversalMode.NonRecursive);
					}

					ExtractItems(zip, items, websiteAuditCrawl.DataDirectoryPath);
				}

				// make sure no data.json file is left in the data directory
				string auditFilePath = System.IO.Path.Combine(websiteAuditCrawl.DataDirectoryPath, "data.json");
				// ExtractFile already skips data.json entries; this removes any copy that still
				// exists in the crawl directory.
				if (System.IO.File.Exists(auditFilePath))
				{
					System.IO.File.Delete(auditFilePath);
				}
				Update?.Invoke(90);

				// Last task - calculate directory sizes
				try
				{
					// Failures while sizing are swallowed, so the import still completes without
					// DataSize being set.
					websiteAuditCrawl.DataSize = ProjectArchive.DirectorySize(websiteAuditCrawl.DataDirectoryPath);
					_mainDatabaseSession.Execute(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl));
				}
				catch
				{
					// n/m
				}
				Update?.Invoke(93);

				try
				{
					websiteAudit.DataSize = ProjectArchive.DirectorySize(websiteAudit.DataDirectoryPath);
					_mainDatabaseSession.Execute(new UpdateWebsiteAuditCommand(websiteAudit));
				}
				catch
				{
					// n/m
				}
				Update?.Invoke(95);

				// Migrate the audit crawl database and update the ids
				ProcessDatabaseSession processDatabaseSession = new ProcessDatabaseSession(websiteAuditCrawl, default(ToolType));
				processDatabaseSession.Migrate();
				processDatabaseSession.Execute(new UpdateWebsiteAuditCrawlIdsCommand(websiteAuditCrawl.Id));
				Update?.Invoke(100);

				return websiteAuditCrawl;
			}
			catch (ZipException zipException)
			{
				// Zip errors are reported through Errored and then rethrown; finally still cleans
				// up and raises Finished before the exception reaches the caller.
				Errored?.Invoke(zipException.Message);
				throw;
			}
			catch (Exception exception)
			{
				// Any other error is only reported; execution falls through to the return after
				// finally, which hands back whatever websiteAuditCrawl held at that point, or null
				// if deserialization never succeeded.
				Errored?.Invoke(exception.Message);
			}
			finally
			{
				// ensure we cleanup any temporary files
				try
				{
					// Cleanup failures are ignored so they cannot replace the import's result or
					// exception.
					if (System.IO.Directory.Exists(tempPath))
					{
						System.IO.Directory.Delete(tempPath, recursive: true);
					}
					if (!string.IsNullOrEmpty(tempAuditFilePath) && System.IO.File.Exists(tempAuditFilePath))
					{
						System.IO.File.Delete(tempAuditFilePath);
					}
				}
				catch
				{
					// don't care
				}
				Finished?.Invoke(websiteAuditCrawl);
			}
			return websiteAuditCrawl;
		}

		private void ExtractItems(ZipArchive zip, ZipItemCollection items, string dataDirectoryPath)
		{
			// Directory entries recurse through ExtractDirectory, and every file goes under the
			// same dataDirectoryPath because ExtractFile rebuilds each target from the entry's
			// full archive path.
			foreach (ZipItem item in items)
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
			// Children of a directory entry are listed without recursion by appending a wildcard
			// to its path, trying a backslash first and then a forward slash.
			ZipItemCollection items = zip.GetItems(directoryItem.Path + @"\*", TraversalMode.NonRecursive);
			if (items.Count == 0)
			{
				items = zip.GetItems(directoryItem.Path + "/*", TraversalMode.NonRecursive);
			}

			ExtractItems(zip, items, dataDirectoryPath);
		}

		private void ExtractFile(ZipArchive zip, ZipItem item, string dataDirectoryPath)
		{
			// don't extract the data.json file (again)
			string fileName = System.IO.Path.GetFileName(item.Path);
			// Entries with an empty file name are skipped as well.
			if (string.IsNullOrEmpty(fileName) || fileName.EndsWith("data.json"))
			{
				return;
			}

			// trim the first "/" from the item path
			string destinationFilePath = System.IO.Path.Combine(dataDirectoryPath, item.Path.Substring(1));

			// only extract items that resolve to a location inside the data directory
			string baseDirectoryPath = System.IO.Path.GetFullPath(dataDirectoryPath);
			// A trailing separator makes the prefix test match whole folder names; without it, a
			// base of C:\data\12 would accept C:\data\123\a.png as inside.
			if (!baseDirectoryPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
			{
				baseDirectoryPath += System.IO.Path.DirectorySeparatorChar;
			}
			// GetFullPath resolves .. segments first, so an entry such as /../x.txt resolves to
			// the data directory's parent and is skipped by the check below.
			destinationFilePath = System.IO.Path.GetFullPath(destinationFilePath);
			if (!destinationFilePath.StartsWith(baseDirectoryPath, StringComparison.OrdinalIgnoreCase))
			{
				return;
			}

			// the issue here is file items may not have their corresponding directory extracted!
			string destinationDirPath = System.IO.Path.GetDirectoryName(destinationFilePath);
			destinationDirPath.EnsureDirectoryExists();
			zip.ExtractFile(item.Path, destinationFilePath, ActionOnExistingFiles.OverwriteAll);
		}
	}
}
