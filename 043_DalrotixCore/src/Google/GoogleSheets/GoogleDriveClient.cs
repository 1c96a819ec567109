/*
 * Builds and looks up the Google Drive folder tree that audit exports to Google Sheets are written
 * into, and creates spreadsheets inside it. CreateFolders finds or creates a top-level exports
 * folder, whose name depends on cloud or desktop mode, then a project folder, an audit folder, and
 * Hints and HTML Templates folders under the audit folder. It records each Drive id on the shared
 * FolderStructure objects, which CreateHtmlTemplateFolders later reads. Every Drive request gets
 * the same User-Agent and quota-user settings and runs through one retry loop that waits longer
 * after each retryable failure.
 */
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Services;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Google.GoogleSheets;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using File = Google.Apis.Drive.v3.Data.File;

namespace Dalrotix.Core.Google.GoogleSheets
{
    public sealed class GoogleDriveClient : GoogleApiClient
    {
        /// <summary>
        /// Supplies the project folder name, which is the audit's name or, if that is null, its
        /// URL.
        /// </summary>
        private readonly WebsiteAudit _websiteAudit;

        /// <summary>
        /// Drive v3 service bound to one user credential; every list and create request in this
        /// class is built from it.
        /// </summary>
        private readonly DriveService _service;

        /// <summary>
        /// Gets the credential from the base class's GetAuthorisedCredential before building the
        /// Drive service.
        /// </summary>
        internal GoogleDriveClient(IProcessDatabaseSession processDatabaseSession, WebsiteAuditCrawl websiteAuditCrawl, GoogleAccount googleAccount, WebsiteAudit websiteAudit) : base(processDatabaseSession, websiteAuditCrawl, googleAccount)
        {
            var credential = this.GetAuthorisedCredential();

            this._service = InitDriveService(credential);

            this._websiteAudit = websiteAudit;
        }

        /// <summary>
        /// Uses a credential the caller already holds instead of asking the base class for one.
        /// </summary>
        internal GoogleDriveClient(IProcessDatabaseSession processDatabaseSession, WebsiteAuditCrawl websiteAuditCrawl, GoogleAccount googleAccount, WebsiteAudit websiteAudit, UserCredential userCredential) : base(processDatabaseSession, websiteAuditCrawl, googleAccount)
        {
            this._service = InitDriveService(userCredential);

            this._websiteAudit = websiteAudit;
        }

        /// <summary>
        /// Needs a FolderStructure whose AuditFolder.Id has already been filled in by
        /// CreateFolders. It finds the HTML Templates folder under the audit folder, then finds or
        /// creates a folder named after the template, then a Hints folder under that. For the
        /// IssueTemplate export type it returns the Hints folder id, and for any other type it
        /// returns the template folder id. It returns null if HTML Templates is missing, and also
        /// if any exception is thrown, which is logged.
        /// </summary>
        internal string CreateHtmlTemplateFolders(FolderStructure folderStructure, GoogleSheetsExportSettings settings)
        {
            try
            {
                //Lookup Html Templates folder under Audit folder.
                var auditFolder = GetFolderFromDrive(folderStructure.HtmlTemplatesFolder.Name, folderStructure.AuditFolder.Id);
                if (auditFolder != null)
                {
                    //Lookup HTML Template folder.
                    var htmlTemplateFolder = GetFolderFromDrive(settings.HtmlTemplateName, auditFolder.Id);

                    if (htmlTemplateFolder == null) //Create HTML Template folder if it doesn't exist.
                    {
                        htmlTemplateFolder = CreateFolder(settings.HtmlTemplateName, auditFolder.Id);
                    }

                    if (htmlTemplateFolder != null)
                    {
                        var hintFolder = GetFolderFromDrive("Hints", htmlTemplateFolder.Id);
                        if (hintFolder == null)
                        {
                            hintFolder = CreateFolder("Hints", htmlTemplateFolder.Id);
                        }

                        if (settings.ExportType == GoogleSheetsExportType.IssueTemplate)
                        {
                            return hintFolder.Id;
                        }
                        else
                        {
                            return htmlTemplateFolder.Id;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                this.LogError(ex, "Error CreateHtmlTemplateFolders");
            }

            return null;
        }

        /// <summary>
        /// Walks Structure in order and finds or creates each folder under the current parent. It
        /// then moves the parent down to that folder until the audit root folder has been handled.
        /// For the built-in list this gives root → project → audit, and both Hints and HTML
        /// Templates sit under the audit folder. Each Folder.Id is set in place, so the named
        /// properties of the returned object also carry the ids.
        /// </summary>
        internal FolderStructure CreateFolders()
        {
            FolderStructure folderStructure;
            string parentId;

            // Cloud mode uses the "Dalrotix Server Exports" root, and desktop mode uses "Dalrotix
            // Exports". The two folder layouts are built the same way.
            if(DalrotixConfig.IsCloud)
            {
                folderStructure = InitServerFolderStructure();
                parentId = this.GetServerDriveFolder();
            }
            else
            {
                folderStructure = InitDesktopFolderStructure();
                parentId = this.GetDesktopDriveFolder();
            }

            var folderExistsForAudit = false;

            foreach (var folder in folderStructure.Structure)
            {
                var findFolder = GetFolderFromDrive(folder.Name, parentId);

                // A found folder with a null id is treated as not found, so a new folder is
                // created.
                if (findFolder == null || findFolder.Id == null)
                {
                    findFolder = CreateFolder(folder.Name, parentId);
                }

                // If creation also gives null, the folder's Id stays null and parentId does not
                // move, so the next folder is placed under the previous parent.
                if (findFolder != null)
                {
                    folder.Id = findFolder.Id;
                    // Once the audit root is reached, parentId stays fixed, so every later entry
                    // becomes a sibling under the audit folder rather than being nested.
                    if (!folderExistsForAudit)
                    {
                        parentId = findFolder.Id;
                        if(folder.IsAuditRootFolder)
                        {
                            folderExistsForAudit = true;
                        }
                    }
                }
            }

            return folderStructure;
        }

        /// <summary>
        /// The names and order here drive CreateFolders: project, audit, Hints, HTML Templates. The
        /// audit folder's name comes from the crawl's creation time, formatted with the invariant
        /// culture as yyyy-MM-dd HH:mm:ss, so a separate audit folder appears for each crawl.
        /// </summary>
        private FolderStructure InitDesktopFolderStructure()
        {
            var additionalFolders = new FolderStructure
            {
                AuditFolder = new FolderStructure.Folder
                {
                    Name = "Audit " + this._websiteAuditCrawl.Created.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    IsAuditRootFolder = true
                },
                HintFolder = new FolderStructure.Folder
                {
                    Name = "Hints",
                    IsHintFolder = true
                },
                HtmlTemplatesFolder = new FolderStructure.Folder
                {
                    Name = "HTML Templates",
                    IsHtmlTemplatesFolder = true
                },
            };

            // The named properties and the list entries are the same objects, so ids written
            // through Structure are visible through AuditFolder, HintFolder and
            // HtmlTemplatesFolder.
            additionalFolders.Structure = new List<FolderStructure.Folder>
            {
                new FolderStructure.Folder
                {
                    // Apostrophes are removed from the project name.
                    Name = (_websiteAudit.Name ?? _websiteAudit.Url).Replace("'",""),
                    IsProjectFolder = true
                },
                additionalFolders.AuditFolder,
                additionalFolders.HintFolder,
                additionalFolders.HtmlTemplatesFolder
            };

            return additionalFolders;
        }

        private FolderStructure InitServerFolderStructure()
        {
            var additionalFolders = new FolderStructure
            {
                AuditFolder = new FolderStructure.Folder
                {
                    Name = "Audit " + this._websiteAuditCrawl.Created.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    IsAuditRootFolder = true
                },
                HintFolder = new FolderStructure.Folder
                {
                    Name = "Hints",
                    IsHintFolder = true
                },
                HtmlTemplatesFolder = new FolderStructure.Folder
                {
                    Name = "HTML Templates",
                    IsHtmlTemplatesFolder = true
                },
            };

            additionalFolders.Structure = new List<FolderStructure.Folder>
            {
                new FolderStructure.Folder
                {
                    Name = (_websiteAudit.Name ?? _websiteAudit.Url).Replace("'",""),
                    IsProjectFolder = true
                },
                additionalFolders.AuditFolder,
                additionalFolders.HintFolder,
                additionalFolders.HtmlTemplatesFolder
            };

            return additionalFolders;
        }

        /// <summary>
        /// Escapes a value for a single-quoted Drive query string. Backslashes are doubled first,
        /// so the backslash added before a quote is not doubled again: Bob's becomes Bob\'s. A null
        /// value returns null.
        /// </summary>
        private static string EscapeQueryValue(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Looks for a folder that is not trashed, has the exact name, and has parentId among its
        /// parents. It returns null when the response or its file list is null, which includes a
        /// 404 turned into null by the retry loop. The folder name is escaped, but parentId is
        /// placed into the query as given.
        /// </summary>
        private File GetFolderFromDrive(string folderName, string parentId)
        {
            var listRequest = this._service.Files.List();
            AddUserAgentAndQuotaUser(listRequest);

            // With a page size of one, the response holds at most one folder. MinBy then picks the
            // earliest-created of what was returned.
            listRequest.PageSize = 1;
            listRequest.Fields = "nextPageToken, files(id, name, parents, createdTime)";
            listRequest.Q = $"mimeType = 'application/vnd.google-apps.folder' and name = '{EscapeQueryValue(folderName)}' and trashed = false and '{parentId}' in parents";

            var folder = DoActionWithExponentialBackoff(listRequest);

            var files = folder?.Files;
            if (files == null)
            {
                return null;
            }

            var firstFolder = files
                .MinBy(f => f.CreatedTimeDateTimeOffset);

            return firstFolder;
        }

        /// <summary>
        /// Returns the id of the "Dalrotix Exports" folder and creates it with no parent when the
        /// search finds nothing. The search has no parent condition, so a matching folder anywhere
        /// the credential can see is used.
        /// </summary>
        private string GetDesktopDriveFolder(bool initialTry = true)
        {
            try
            {
                var listRequest = this._service.Files.List();
                AddUserAgentAndQuotaUser(listRequest);

                listRequest.PageSize = 1;
                listRequest.Fields = "nextPageToken, files(id, name, parents, createdTime)";
                listRequest.Q = "mimeType = 'application/vnd.google-apps.folder' and name = 'Dalrotix Exports' and trashed = false";

                var folder = DoActionWithExponentialBackoff(listRequest);

                if (folder.Files == null || folder.Files.Count == 0)
                {
                    Log.Information("Dalrotix Desktop Exports folder search returned no results.");
                    return this.CreateFolder("Dalrotix Exports", null).Id;
                }

                var firstFolder = folder.Files
                    .MinBy(f => f.CreatedTimeDateTimeOffset);

                if (firstFolder == null)
                {
                    return this.CreateFolder("Dalrotix Exports", null).Id;
                }

                return firstFolder.Id;
            }
            catch(GoogleApiException)
            {
                if (initialTry)
                {
                    CreateFolder("Dalrotix Exports", null);
                    return GetDesktopDriveFolder(false);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Same as GetDesktopDriveFolder, but for the "Dalrotix Server Exports" folder used in
        /// cloud mode.
        /// </summary>
        private string GetServerDriveFolder(bool initialTry = true)
        {
            try
            {
                var listRequest = this._service.Files.List();
                AddUserAgentAndQuotaUser(listRequest);

                listRequest.PageSize = 1;
                listRequest.Fields = "nextPageToken, files(id, name, parents, createdTime)";
                listRequest.Q = "mimeType = 'application/vnd.google-apps.folder' and name = 'Dalrotix Server Exports' and trashed = false";

                var folder = DoActionWithExponentialBackoff(listRequest);

                if (folder.Files == null || folder.Files.Count == 0)
                {
                    Log.Information("Dalrotix Server Exports folder search returned no results.");
                    return this.CreateFolder("Dalrotix Server Exports", null).Id;
                }

                var firstFolder = folder.Files
                    .MinBy(f => f.CreatedTimeDateTimeOffset);

                if (firstFolder == null)
                {
                    return this.CreateFolder("Dalrotix Server Exports", null).Id;
                }

                return firstFolder.Id;
            }
            catch(GoogleApiException)
            {
                // A single retry only: the recursive call passes false, so a second Drive error
                // propagates to the caller.
                if (initialTry)
                {
                    CreateFolder("Dalrotix Server Exports", null);
                    return GetServerDriveFolder(false);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Create and list requests are separate types, so each has its own overload with the same
        /// body.
        /// </summary>
        private void AddUserAgentAndQuotaUser(FilesResource.CreateRequest request)
        {
            // Replaces any User-Agent on the outgoing message with this client's UserAgent value.
            // TryAddWithoutValidation accepts a value that the typed header parser would reject.
            request.ModifyRequest = (message) =>
            {
                message.Headers.UserAgent.Clear();
                message.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
            };

            // Sets the quota user to "AssignedUserId.SubscriptionId" from the license, so Drive
            // counts per-user quota per licensed user and subscription rather than per credential
            // alone.
            request.QuotaUser = $"{LicenseClientContext.SubscriptionLicense.AssignedUserId}.{LicenseClientContext.SubscriptionLicense.SubscriptionId}";
        }

        private void AddUserAgentAndQuotaUser(FilesResource.ListRequest listRequest)
        {
            listRequest.ModifyRequest = (message) =>
            {
                message.Headers.UserAgent.Clear();
                message.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
            };

            listRequest.QuotaUser = $"{LicenseClientContext.SubscriptionLicense.AssignedUserId}.{LicenseClientContext.SubscriptionLicense.SubscriptionId}";
        }

        /// <summary>
        /// Creating a file with the folder MIME type makes a Drive folder. With a null or empty
        /// parentId no parents are set, which the root exports folders depend on.
        /// </summary>
        private File CreateFolder(string name, string parentId = null)
        {
            var folderStructure = new File();
            folderStructure.Name = name;
            folderStructure.MimeType = "application/vnd.google-apps.folder";

            if (parentId.IsNotNullOrEmpty())
            {
                folderStructure.Parents = new List<string>() { parentId };
            }

            return this.CreateFile(folderStructure);
        }

        /// <summary>
        /// Creating a file with the spreadsheet MIME type makes an empty Google Sheets document,
        /// placed in parentId when one is given.
        /// </summary>
        internal File CreateSpreadsheet(string name, string parentId = null)
        {
            var spreadsheet = new File();
            spreadsheet.Name = name;
            spreadsheet.MimeType = "application/vnd.google-apps.spreadsheet";

            if (parentId.IsNotNullOrEmpty())
            {
                spreadsheet.Parents = new List<string>() { parentId };
            }

            return this.CreateFile(spreadsheet);
        }

        /// <summary>
        /// Shared by folder and spreadsheet creation. It returns null if Drive answers 404 and
        /// throws on errors that cannot be retried.
        /// </summary>
        private File CreateFile(File file)
        {
            var createRequest = this._service.Files.Create(file);
            AddUserAgentAndQuotaUser(createRequest);

            return this.DoActionWithExponentialBackoff(createRequest);
        }

        /// <summary>
        /// Finds a non-trashed spreadsheet by exact name inside parentId and returns the
        /// earliest-created match. It returns null when there is no match or on any exception,
        /// which is logged as a warning.
        /// </summary>
        internal File GetFile(string name, string parentId)
        {
            try
            {
                var listRequest = this._service.Files.List();
                AddUserAgentAndQuotaUser(listRequest);

                listRequest.PageSize = 1;
                listRequest.Fields = "nextPageToken, files(id, name, parents, trashed, explicitlyTrashed, createdTime)";
                listRequest.Q = $"mimeType = 'application/vnd.google-apps.spreadsheet' and name = '{EscapeQueryValue(name)}' and trashed = false and '{parentId}' in parents";

                var folder = DoActionWithExponentialBackoff(listRequest);

                var files = folder.Files;

                if (files.Count > 0)
                {
                    return files
                        .MinBy(f => f.CreatedTimeDateTimeOffset);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not look up Google Sheets file {FileName} in {FolderId}", name, parentId);
            }

            return null;
        }

        /// <summary>
        /// The argument is used as the entire Drive query, so callers must pass a full query
        /// expression, not just a file name. A null response makes the null-conditional comparison
        /// false.
        /// </summary>
        internal bool FileExists(string name)
        {
            var listRequest = this._service.Files.List();
            AddUserAgentAndQuotaUser(listRequest);

            listRequest.Q = name;

            return this.DoActionWithExponentialBackoff(listRequest)?.Files.Count > 0;
        }

        /// <summary>
        /// Runs the request with only the default retryable errors.
        /// </summary>
        private TResponse DoActionWithExponentialBackoff<TResponse>(DriveBaseServiceRequest<TResponse> request)
        {
            return this.DoActionWithExponentialBackoff(request, []);
        }

        /// <summary>
        /// Treats 403, 503 and 500 as worth retrying, as well as any error whose message contains
        /// "That's an error".
        /// </summary>
        internal static bool IsRetryableDriveError(GoogleApiException ex)
        {
            return ex.HttpStatusCode == HttpStatusCode.Forbidden ||
                ex.HttpStatusCode == HttpStatusCode.ServiceUnavailable ||
                ex.HttpStatusCode == HttpStatusCode.InternalServerError ||
                ex.Message.Contains("That's an error");
        }

        /// <summary>
        /// Makes at most five attempts. A 404 returns default, which is null for Drive response
        /// objects. A 401 and any status that is not retryable are rethrown at once. After a
        /// retryable failure it waits 100, 200, 400, 1000 and then 3400 ms. It waits even after the
        /// fifth failure, before throwing a plain Exception.
        /// </summary>
        private TResponse DoActionWithExponentialBackoff<TResponse>(DriveBaseServiceRequest<TResponse> request, HttpStatusCode[] otherBackoffCodes)
        {
            int timeToWait = 100,
                attempt = 1,
                mult = 1;

            while (attempt <= 5)
            {
                try
                {
                    return request.Execute();
                }
                catch (GoogleApiException ex)
                {
                    if (ex.HttpStatusCode == HttpStatusCode.NotFound)
                    {
                        return default;
                    }

                    if (ex.HttpStatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw;
                    }
                    else if (IsRetryableDriveError(ex) || otherBackoffCodes.Contains(ex.HttpStatusCode))
                    {
                        // Blocks the calling thread for the delay, since the surrounding code is
                        // synchronous.
                        Task.Delay(timeToWait).Wait();
                        // Trace: the wait goes 100→200 with mult 1→2, 200→400 with mult 2→6,
                        // 400→1000 with mult 6→24, and 1000→3400 with mult 24→120. The attempt++
                        // inside the mult update is the only place the loop counter advances.
                        timeToWait += (100 * mult);
                        mult *= (attempt++) + 1;
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            throw new Exception("Google Drive Retry Attempts Failed");
        }

        /// <summary>
        /// The base URI comes from BackendEnvironment.GoogleApi, given the public Drive v3
        /// endpoint, so requests can be routed to another backend per environment.
        /// </summary>
        private static DriveService InitDriveService(UserCredential credential)
        {
            return new DriveService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                ApplicationName = ApplicationName,
                BaseUri = Dalrotix.Common.Configuration.BackendEnvironment.GoogleApi("https://www.googleapis.com/drive/v3/")
            });
        }

        /// <summary>
        /// Contains info for target Google Drive folder structure
        /// </summary>
        public class FolderStructure
        {
            /// <summary>
            /// An ordered list walked by CreateFolders. Its order decides nesting until the entry
            /// flagged IsAuditRootFolder, and later entries become children of that folder.
            /// </summary>
            public List<Folder> Structure { get; set; }
            public Folder PrjectFolder { get; set; }
            public Folder AuditFolder { get; set; }
            public Folder HintFolder { get; set; }
            public Folder HtmlTemplatesFolder { get; set; }
            public Folder SegmentsFolder { get; set; }

            public class Folder
            {
                /// <summary>
                /// Null until CreateFolders finds or creates the folder in Drive.
                /// </summary>
                public string Id { get; set; }
                public string Name { get; set; }
                /// <summary>
                /// The only flag CreateFolders checks. It stops the parent from moving deeper after
                /// this folder.
                /// </summary>
                public bool IsAuditRootFolder { get; set; }
                public bool IsHintFolder { get; set; }
                public bool IsHtmlTemplatesFolder { get; set; }
                public bool IsSegmentsFolder { get; set; }
                public bool IsProjectFolder { get; set; }
            }
        }
    }
}
