/*
 * Exposes MVC actions for website audit projects (WebsiteAudit) and their crawls
 * (WebsiteAuditCrawl). They create, edit, list, count and mark these for deletion, and also handle
 * file uploads, imports, exports, pre-audit URL checks, cookie-jar storage and S3 connection
 * checks. Data is read and written through MainDatabaseSession queries and commands, and most
 * write actions load an object, change fields, call Serialize, then execute an update command.
 * Long work is handed to the shared ExporterTaskManager, whose returned task object is sent
 * straight back as JSON. Run control pairs a stored status change made through
 * UpdateWebsiteAuditStatus with a call to IAuditBackgroundServiceController. Resume,
 * ReAuditFailedUrls and ReFinishAudit end by asking that service to check for new work.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Common.Logging;
using Dalrotix.Common.Uris;
using Dalrotix.Configuration;
using Dalrotix.Core.Api.Data;
using Dalrotix.Core.Api.Extensions;
using Dalrotix.Core.Api.Requests;
using Dalrotix.Core.ContentExtraction;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Crawler.Shopify;
using Dalrotix.Core.Data;
using Dalrotix.Core.Electron;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Http;
using Dalrotix.Core.IO;
using Dalrotix.Core.Processing;
using Dalrotix.Core.SignalR;
using Dalrotix.Core.UserAgents;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Compare;
using Dalrotix.Core.WebsiteAuditor.Exports;
using Dalrotix.Core.WebsiteAuditor.Import;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Models.Responses;
using Dalrotix.Core.WebsiteAuditor.PreAudit;
using Dalrotix.Core.WebsiteAuditor.PreAudit.Models;
using Dalrotix.Core.WebsiteAuditor.Projects.Commands;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawls;
using Dalrotix.Core.WebsiteAuditor.WebsiteAudits;
using Dalrotix.Json;
using Dalrotix.License.Abstractions;
using Dalrotix.Minio.Client;
using Dalrotix.WebsiteAuditor.Abstractions.Archiving;
using Dalrotix.WebsiteAuditor.Abstractions.Auditing;
using Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Microsoft.Extensions.DependencyInjection;
using Dalrotix.WebsiteAuditor.Auditing;

namespace Dalrotix.Core.Api.Internal;

/// <summary>
/// Most actions return JSON built from database rows. Crawl and project ids usually arrive as
/// query-string values parsed with ToLong or ToInt, though some actions take a JSON or form body.
/// Live progress for running crawls comes either from WebsiteAuditorProcessStatisticsCache or from
/// a per-crawl ProcessDatabaseSession, depending on the action.
/// </summary>
public class WebsiteAuditorController : BaseController
{
    /// <summary>
    /// Used twice in BatchDeleteWebsiteAudits: as the key passed to RepeatedEventLog.ShouldLog and
    /// as the Serilog message template whose only property is the audit id.
    /// </summary>
    internal const string DeleteWebsiteAuditFailedTemplate = "Failed to delete website audit {WebsiteAuditId}";

    /// <summary>
    /// Built in the constructor with this controller's logger and config, and used for new
    /// projects, audit starts and synced project reads.
    /// </summary>
    private readonly WebsiteAuditManager _websiteAuditManager;
    /// <summary>
    /// This and the next three fields are assigned inside the task lambdas given to
    /// ExporterTaskManager, so each holds the instance that the most recent task on this controller
    /// created. ASP.NET Core creates a controller per request by default, so the fields are not
    /// shared between requests.
    /// </summary>
    private WebsiteAuditImporter? _websiteAuditImporter;
    private WebsiteAuditExporter? _websiteAuditExporter;
    private ExportAll? _exportAll;
    private ExportAllHints? _exportAllHints;
    /// <summary>
    /// A single injected instance runs both imports and exports, which is why CancelImport and
    /// CancelExport make the same Cancel call.
    /// </summary>
    private readonly ExporterTaskManager _exporterTaskManager;
    /// <summary>
    /// Answers which crawls are running and carries pause, stop, cancel, finish and terminate
    /// requests, plus the trigger that makes the background service look for queued or resumed
    /// work.
    /// </summary>
    private readonly IAuditBackgroundServiceController _auditBackgroundServiceController;
    
    public WebsiteAuditorController(ExporterTaskManager exporterTaskManager, IServiceScopeFactory serviceScopeFactory)
    {
        // The logger is tagged with the runtime controller type before it is handed to
        // WebsiteAuditManager, so the manager's entries carry the same context.
        Logger = Logger.ForContext(GetType());
        _websiteAuditManager = new WebsiteAuditManager(Logger, DalrotixConfig);
        _exporterTaskManager = exporterTaskManager;
        
        // The background-service controller is resolved through a newly created scope, and only
        // the resolved reference is kept in the field.
        using var scope = serviceScopeFactory.CreateScope();
        _auditBackgroundServiceController = scope.ServiceProvider.GetRequiredService<IAuditBackgroundServiceController>();
    }
    
    /// <summary>
    /// Always answers true. The form value is read inside a try whose failures are swallowed, so
    /// the caller never sees an error from this action.
    /// </summary>
    [HttpPost]
    public IActionResult TrackEvent([FromForm] IFormCollection form)
    {
        try
        {
            string eventName = form["event"]! ;
        }
        catch
        {
            // Ignore.
        }

        return Json(true);
    }

    /// <summary>
    /// Matches projects against the 'query' value. For each match it returns the project id, its
    /// latest crawl id, the imported flag and a display label, wrapped in a 'results' property.
    /// </summary>
    [HttpGet]
    public IActionResult ProjectSearch()
    {
        // Important - We search the MainDatabaseSession here because we display the main project here.
        string query = Request.GetQueryString("query")!;
        IImmutableList<WebsiteAudit> websiteAudits = MainDatabaseSession.Query(
            new WebsiteAuditSearchQuery(query));

        List<object> returnValue = new();

        // A null query result yields an empty results array rather than an error.
        if (websiteAudits != null)
        {
            foreach (WebsiteAudit latestAuditResult in websiteAudits)
            {
                // Imported audits are labelled by URL alone and others by name then URL; for Name
                // 'Shop' and Url U the label is 'Shop - U'.
                string displayText = latestAuditResult.Imported
                    ? $"Imported Audit - {latestAuditResult.Url}"
                    : $"{latestAuditResult.Name} - {latestAuditResult.Url}";

                returnValue.Add(new
                {
                    websiteAuditId = latestAuditResult.Id,
                    websiteAuditCrawlId = latestAuditResult.LatestWebsiteAuditCrawlId,
                    imported = latestAuditResult.Imported,
                    display = displayText
                });
            }
        }

        return Json(new
        {
            results = returnValue
        });
    }

    /// <summary>
    /// Returns the free-space details of the drive holding the data directory as a DriveDetails
    /// object. Whether that space is enough is left for the caller to decide.
    /// </summary>
    [HttpGet]
    public IActionResult HasEnoughRemainingSpace()
    {
        string dataDirectory = DataDirectories.DataDirectory;
        Drive.DriveDetails driveDetails = Drive.RemainingSpace(dataDirectory);
        return Json(driveDetails);
    }

    /// <summary>
    /// A cheap syntactic check run in a fixed order: empty string, scheme prefix, '://' separator,
    /// local-host shortcut, presence of a dot, and finally Uri.TryCreate. Every early return
    /// answers false except the local-host case.
    /// </summary>
    [HttpPost]
    public IActionResult IsUrlValid(string url)
    {
        // Edge cases
        if (string.IsNullOrEmpty(url))
        {
            return Json(false);
        }

        if (!url.StartsWith("http", StringComparison.Ordinal) && 
            !url.StartsWith("https", StringComparison.Ordinal))
        {
            return Json(false);
        }
        
        if (!url.Contains("://", StringComparison.OrdinalIgnoreCase))
        {
            return Json(false);
        }
        
        if (url.IndexOf("localhost", StringComparison.OrdinalIgnoreCase) > -1 ||
            url.IndexOf("127.0.0.1", StringComparison.OrdinalIgnoreCase) > -1)
        {
            return Json(true);
        }
        
        // Otherwise verify
        if (!url.Contains('.', StringComparison.OrdinalIgnoreCase))
        {
            return Json(false);
        }

        return Json(Uri.TryCreate(url, UriKind.Absolute, out var uriResult));
    }
    
    /// <summary>
    /// Checks the posted 'name' against existing projects. Any exception, including a failing
    /// query, is reported as 'not a duplicate' (false).
    /// </summary>
    [HttpPost]
    public IActionResult IsDuplicateWebsiteAuditName([FromForm] IFormCollection form)
    {
        try
        {
            // Important - We search the MainDatabaseSession here because we display the main project here.
            var name = form["name"];
            var isDuplicate = MainDatabaseSession.Query(new IsDuplicatWebsiteAuditNameQuery(name!));
            return Json(isDuplicate);
        }
        catch
        {
            return Json(false);
        }
    }

    /// <summary>
    /// Same as IsDuplicateWebsiteAuditName, but the 'id' form field is parsed with ToLong and
    /// passed to the query along with the name. Any failure again answers false.
    /// </summary>
    [HttpPost]
    public IActionResult IsDuplicateWebsiteAuditNameWithId([FromForm] IFormCollection form)
    {
        try
        {
            // Important - We search the MainDatabaseSession here because we display the main project here.
            var name = form["name"].ToString();
            var websiteAuditId = StringExtensions.ToLong(form["id"]);
            var isDuplicate = MainDatabaseSession.Query(new IsDuplicatWebsiteAuditNameWithIdQuery(websiteAuditId, name));
            return Json(isDuplicate);
        }
        catch
        {
            return Json(false);
        }
    }

    /// <summary>
    /// Cancels whatever the shared ExporterTaskManager is running, whether an import or an export.
    /// Errors are ignored and the answer is always true.
    /// </summary>
    [HttpGet]
    public IActionResult CancelImport()
    {
        try
        {
            this._exporterTaskManager.Cancel();
        }
        catch
        {
            // ignored
        }

        return Json(true);
    }

    /// <summary>
    /// Saves one uploaded .sbp or .sbs file into a per-day folder under the data directory's
    /// Uploads folder, then queues its import. The response is the queued task as JSON, not the
    /// import result. Validation failures return 400 or problem responses before anything is
    /// written.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> UploadAuditImportFile()
    {
        // Declared outside the try so the import lambda below captures the values set after
        // validation.
        bool isSettingsExport;
        string filePath;

        try
        {
            var files = HttpContext.Request.Form.Files;

            // Only exactly one file is processed. Zero files, or two or more, skip this block and
            // end at the 'no files' problem response at the bottom.
            if (files.Count == 1)
            {
                // The folder name is year, month and day as eight digits, formatted with the
                // invariant culture so it does not depend on the server locale.
                var destFolder = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                var uploadsDirectory = Path.Combine(DataDirectories.DataDirectory, "Uploads", destFolder);
                uploadsDirectory.EnsureDirectoryExists();
                
                // With exactly one file, this index is 0.
                var file = files[files.Count - 1];

                try
                {
                    // An empty upload is refused before anything touches the disk.
                    if (file.Length <= 0)
                    {
                        Logger.Warning("Uploaded file was empty {FileName}", file.FileName);
                        return Problem("Uploaded file was empty.");
                    }

                    string fileName = file.FileName;

                    // Trim removes every leading and trailing double quote, not just one pair.
                    if (fileName.StartsWith('"') && fileName.EndsWith('"'))
                    {
                        // Strip quotes in case.
                        fileName = fileName.Trim('\"');
                    }

                    // Path.GetFileName keeps only the part after the last directory separator the
                    // platform recognises, so 'a/b/c.sbp' becomes 'c.sbp' and folder parts cannot
                    // steer where the file is written.
                    if (fileName.Contains("/") || fileName.Contains("\\"))
                    {
                        // Strip anything marked to be a folder path, we don't want to include this
                        fileName = Path.GetFileName(fileName);
                    }

                    // On Windows a colon in a name can refer to a drive or an NTFS alternate data
                    // stream, so such names are refused outright.
                    if (OperatingSystem.IsWindows() && fileName.Contains(':'))
                    {
                        Logger.Warning("Rejected filename containing colon on Windows: {FileName}", fileName);
                        return BadRequest("Invalid filename");
                    }

                    // Extensions are compared ordinally, so '.SBP' or '.Sbs' are not recognised. A
                    // .sbp file goes to the audit importer and a .sbs file to the settings
                    // importer.
                    bool isAudit = fileName.EndsWith(".sbp", StringComparison.Ordinal);
                    isSettingsExport = fileName.EndsWith(".sbs", StringComparison.Ordinal);


                    if (!isAudit && !isSettingsExport)
                    {
                        Logger.Warning("File upload failed. Incorrect file extension: {FileName}",fileName);
                        return Problem("File upload failed. Incorrect file extension " + fileName);
                    }

                    // TryResolveWithinRoot overwrites filePath with its resolved form, and the
                    // upload is refused if that form lies outside the day's upload folder.
                    filePath = Path.Combine(uploadsDirectory, fileName);
                    if (!PathSecurity.TryResolveWithinRoot(filePath, uploadsDirectory, out filePath))
                    {
                        Logger.Warning("Rejected upload path outside upload root: {FileName}", fileName);
                        return BadRequest("Invalid filename");
                    }

                    // An earlier upload with the same name on the same day is replaced rather than
                    // kept alongside.
                    if (System.IO.File.Exists(filePath))
                    {
                        System.IO.File.Delete(filePath);
                    }

                    // The copy honours RequestAborted, so a client disconnect stops the write. The
                    // stream is disposed before the import task is queued, so the file is complete
                    // and closed when the importer opens it.
                    await using (var stream = System.IO.File.Create(filePath))
                    {
                        await file.CopyToAsync(stream, HttpContext.RequestAborted);
                    }

                    // DoImport runs this lambda as a task and passes it a handle t. Importer
                    // Update and Errored events are forwarded to t as progress and error reports,
                    // while the Finished handlers do nothing. The action returns the queued task
                    // as JSON without waiting for the import.
                    var task = _exporterTaskManager.DoImport(t =>
                    {
                        if (isSettingsExport)
                        {
                            // Settings exports use WebsiteAuditFromSettingsImporter, which takes
                            // the controller's logger, while audit files use WebsiteAuditImporter.
                            var websiteAuditFromSettingsImporter = new WebsiteAuditFromSettingsImporter(Logger);

                            websiteAuditFromSettingsImporter.Finished += crawl => { };
                            websiteAuditFromSettingsImporter.Update += progress => { t.ReportProgress(progress); };
                            websiteAuditFromSettingsImporter.Errored += message => { t.ReportError(message); };

                            return websiteAuditFromSettingsImporter.Import(filePath);
                        }
                        
                        // The audit importer is kept in the field, so it stays reachable from this
                        // controller instance while the task runs.
                        _websiteAuditImporter = new WebsiteAuditImporter();

                        _websiteAuditImporter.Finished += crawl => { };
                        _websiteAuditImporter.Update += progress =>
                        {
                            t.ReportProgress(progress);
                        };
                        _websiteAuditImporter.Errored += message => { t.ReportError(message); };

                        return _websiteAuditImporter.Import(filePath);
                    });

                    // Return JSON
                    return Json(task);

                }
                catch (Exception ex)
                {
                    // Failures after a file was chosen are logged with its name. The outer catch
                    // covers failures that happen before that, such as reading the form itself.
                    Logger.Error(ex, "An error occurred whilst processing uploaded file: {FileName}", file.FileName);
                    return Problem("Error processing Audit Import");
                }
            }
        }
        catch (Exception ex)
        {
            // Reading HttpContext.Request.Form throws for a request that is not a form post, and
            // that failure lands here.
            Logger.Error(ex, "An error occurred whilst upload an audit import for UserId {UserId}", Settings.UserId);
            return Problem("Error processing Audit Import");
        }
        
        Logger.Warning("No files found in HttpContext.Form for UserId {UserId}", Settings.UserId);
        return Problem("Uploading Audit Import failed as no files where found");
    }
    
    /// <summary>
    /// Imports a file that is already on the server, named by path in the JSON body. A null body or
    /// blank path is a 400. The response is the queued task as JSON.
    /// </summary>
    [HttpPost]
    public IActionResult Import([FromBody] ImportRequest importRequest)
    {
        if (importRequest == null || string.IsNullOrWhiteSpace(importRequest.File))
        {
            return BadRequest("Import file path is required");
        }

        Logger.Information("Importing {FileName}", importRequest.File);

        // When Cloud-hosted, the import request file must resolve to an absolute path of a real file
        // within whitelisted data directories. Without this gate authenticated users can supply
        // arbitrary server-side paths here and exfiltrate any .NET-readable file via the importer.
        var safeImportPath = importRequest.File;
        // Outside cloud mode the path is used exactly as sent. In cloud mode it must resolve
        // inside the data directory, the resolved form replaces it, and anything else is answered
        // with 403.
        if (IsCloud && !PathSecurity.TryResolveWithinRoot(importRequest.File, DataDirectories.DataDirectory, out safeImportPath))
        {
            Logger.Warning("Rejected file outside data directory: {Path}", importRequest.File);
            return StatusCode(403, "Access denied");
        }
        
        // Same importer wiring as UploadAuditImportFile, but the choice rests only on the .sbs
        // suffix. Any other extension, including none, goes to WebsiteAuditImporter.
        var task = _exporterTaskManager.DoImport(t =>
        {
            if (safeImportPath.EndsWith(".sbs", StringComparison.Ordinal))
            {
                var websiteAuditFromSettingsImporter = new WebsiteAuditFromSettingsImporter(Logger);

                websiteAuditFromSettingsImporter.Finished += crawl => { };
                websiteAuditFromSettingsImporter.Update += progress => { t.ReportProgress(progress); };
                websiteAuditFromSettingsImporter.Errored += message => { t.ReportError(message); };

                return websiteAuditFromSettingsImporter.Import(safeImportPath);
            }
            
            _websiteAuditImporter = new WebsiteAuditImporter();

            _websiteAuditImporter.Finished += crawl => { };
            _websiteAuditImporter.Update += progress =>
            {
                t.ReportProgress(progress);
            };
            _websiteAuditImporter.Errored += message => { t.ReportError(message); };

            return _websiteAuditImporter.Import(safeImportPath);
        });

        // Return JSON
        return Json(task);
    }
    
    /// <summary>
    /// Calls the same Cancel on the shared ExporterTaskManager as CancelImport. Errors are ignored
    /// and the answer is always true.
    /// </summary>
    [HttpGet]
    public IActionResult CancelExport()
    {
        try
        {
            _exporterTaskManager.Cancel();
        }
        catch
        {
            // ignored
        }

        return Json(true);
    }

    /// <summary>
    /// The crawl is loaded before the export is queued, so the lambda works on the crawl object as
    /// it was read during this request.
    /// </summary>
    [HttpPost]
    public IActionResult Export([FromBody] WebsiteAuditCrawlRequest websiteAuditCrawlRequest)
    {
        var websiteAuditCrawl = GetWebsiteAuditCrawlById(websiteAuditCrawlRequest.WebsiteAuditCrawlId);
        // DoAuditExport queues this single-audit export, while ExportAll and ExportAllHints below
        // use DoExport.
        var task = _exporterTaskManager.DoAuditExport(t =>
        {
            _websiteAuditExporter = new WebsiteAuditExporter(Logger, websiteAuditCrawl);
            _websiteAuditExporter.Errored += t.ReportError;
            // Cancellation is checked only inside this progress callback, so a cancel takes effect
            // at the exporter's next Update. The OperationCanceledException is thrown from within
            // the callback and propagates out through whatever code raised the event.
            _websiteAuditExporter.Update += progress =>
            {
                t.ReportProgress(progress);

                if (t.CancellationToken.IsCancellationRequested)
                {
                    t.CancellationToken.ThrowIfCancellationRequested();
                }
            };

            return _websiteAuditExporter.Export();
        });

        return Json(task);
    }
    
    /// <summary>
    /// Same pattern as Export, with ExportAll as the worker and DoExport as the queue call.
    /// Cancellation is likewise noticed only at the next progress update.
    /// </summary>
    [HttpPost]
    public IActionResult ExportAll([FromBody] WebsiteAuditCrawlRequest websiteAuditCrawlRequest)
    {
        var websiteAuditCrawl = GetWebsiteAuditCrawlById(websiteAuditCrawlRequest.WebsiteAuditCrawlId);
        var task = _exporterTaskManager.DoExport(t =>
        {
            _exportAll = new ExportAll(Logger, websiteAuditCrawl);
            _exportAll.Errored += t.ReportError;
            _exportAll.Update += progress =>
            {
                t.ReportProgress(progress);

                if (t.CancellationToken.IsCancellationRequested)
                {
                    t.CancellationToken.ThrowIfCancellationRequested();
                }
            };
            
            return _exportAll.Export();
        });

        return Json(task);
    }
    
    /// <summary>
    /// Takes the crawl id from the 'WebsiteAuditCrawlId' query value as an int instead of a JSON
    /// body. Otherwise it mirrors ExportAll, with ExportAllHints as the worker.
    /// </summary>
    [HttpGet]
    public IActionResult ExportAllHints()
    {
        int id = Request.GetQueryString("WebsiteAuditCrawlId")!.ToInt();
        var websiteAuditCrawl = GetWebsiteAuditCrawlById(id);
        var task = _exporterTaskManager.DoExport(t =>
        {
            _exportAllHints = new ExportAllHints(Logger, websiteAuditCrawl);
            _exportAllHints.Errored += t.ReportError;
            _exportAllHints.Update += progress =>
            {
                t.ReportProgress(progress);

                if (t.CancellationToken.IsCancellationRequested)
                {
                    t.CancellationToken.ThrowIfCancellationRequested();
                }
            };

            return _exportAllHints.Export();
        });
        
        return Json(task);
    }

    /// <summary>
    /// Renames a project and updates its description and URL. An Id of 0 or below, or an empty Name
    /// or Url, makes the action do nothing and still return 200. A missing project gives 404.
    /// </summary>
    [HttpPost]
    public IActionResult UpdateWebsiteAuditNameAndDescription([FromBody] WebsiteAuditNameRequest websiteAudit)
    {
        if (websiteAudit.Id > 0 &&
            websiteAudit.Name.IsNotNullOrEmpty() &&
            websiteAudit.Url.IsNotNullOrEmpty())
        {
            var websiteAuditFromDb = this.GetWebsiteAuditById(websiteAudit.Id);

            if (websiteAuditFromDb == null)
            {
                return this.NotFound();
            }

            websiteAuditFromDb.Name = websiteAudit.Name;
            websiteAuditFromDb.Description = websiteAudit.Description;
            // The URL is written both to the project and to its Settings, so the two copies agree
            // after the save.
            websiteAuditFromDb.Url = websiteAudit.Url;
            websiteAuditFromDb.Settings.Url = websiteAudit.Url;

            // Serialize is called on the object before the update command runs, the same order
            // used by the other write actions in this controller.
            websiteAuditFromDb.Serialize();
            this.MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(websiteAuditFromDb));
        }

        return this.Ok();
    }

    /// <summary>
    /// Saves crawl notes. An Id of 0 or below is a silent 200 and a missing crawl is a 404. The
    /// notes are copied as sent, so a null clears them.
    /// </summary>
    [HttpPost]
    public IActionResult UpdateWebsiteAuditCrawlNotes([FromBody] WebsiteAuditCrawlNotesRequest request)
    {
        if (request.Id > 0)
        {
            var websiteAuditCrawlFromDb = this.GetWebsiteAuditCrawlById(request.Id);
            
            if (websiteAuditCrawlFromDb == null)
            {
                return this.NotFound();
            }

            websiteAuditCrawlFromDb.Notes = request.Notes;

            websiteAuditCrawlFromDb.Serialize();
            this.MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawlFromDb));
        }

        return this.Ok();
    }

    /// <summary>
    /// Returns only the CrawledLog part of the crawl's stored process statistics JSON. It expects
    /// that JSON to be present on the crawl.
    /// </summary>
    [HttpGet]
    public IActionResult GetCrawlLog()
    {
        var id = Request.GetQueryString("websiteAuditCrawlId")!.ToLong();
        var crawl = this.GetWebsiteAuditCrawlById(id);

        if (crawl == null)
        {
            return this.NotFound();
        }

        var stats = JsonHelper.Deserialize<WebsiteAuditorProcessStatistics>(crawl.SerializedJobProcessStatistics!.AsMemory());
        return this.Json(stats!.CrawledLog);
    }

    /// <summary>
    /// Marks a project and all its crawls for deletion. A missing project is logged and answered
    /// with 200, and so is any exception during deletion, so the response code does not say whether
    /// anything changed.
    /// </summary>
    [HttpGet]
    public IActionResult DeleteWebsiteAudit()
    {
        var id = Request.GetQueryString("websiteAuditId")!.ToLong();
        var audit = this.GetWebsiteAuditById(id);
        
        if (audit == null)
        {
            this.Logger.ForContext<WebsiteAuditorController>()
                .ForContext("WebsiteAuditId", id)
                .Information("Website audit not found, returning early");
            return this.Ok();
        }
        
        this.Logger.ForContext<WebsiteAuditorController>()
            .ForContext("WebsiteAuditId", id)
            .Information("User Action: Delete Project");
        
        try
        {
            // Running crawl ids come from the background service and are passed on as a set. The
            // blocking decision below is made from each crawl's stored Status.
            var runningCrawlIds = _auditBackgroundServiceController.GetRunningWebsiteAuditCrawlIds().ToHashSet();
            this.Logger.ForContext<WebsiteAuditorController>()
                .ForContext("WebsiteAuditId", id)
                .Information("Starting deletion of website audit and associated crawls");
                
            this.DeleteWebsiteAuditAndCrawls(audit, runningCrawlIds);
            
            this.Logger.ForContext<WebsiteAuditorController>()
                .ForContext("WebsiteAuditId", id)
                .Information("Successfully deleted website audit and associated crawls");
        }
        catch (Exception e)
        {
            this.Logger.ForContext<WebsiteAuditorController>()
                .ForContext("WebsiteAuditId", id)
                .Error(e, "Error when deleting website audit");
        }

        return this.Ok();
    }

    /// <summary>
    /// Refuses, with a warning and no changes, when any crawl of the project has a status in
    /// WebsiteAuditorStatuses.RunningStatuses. Otherwise it sets the project and each crawl to
    /// DeleteRequested and then resyncs project tag counts. It returns nothing either way, so
    /// callers cannot tell a refusal from success.
    /// </summary>
    private void DeleteWebsiteAuditAndCrawls(WebsiteAudit websiteAudit, HashSet<long> runningWebsiteAuditCrawlIds)
    {
        Logger.Information("Starting deletion process for WebsiteAudit {WebsiteAuditId}", websiteAudit.Id);
        
        // Get crawls
        var crawls = this.MainDatabaseSession.Query<IImmutableList<WebsiteAuditCrawl>>(
            new FetchWebsiteAuditCrawlsQuery(websiteAudit.Id, 10000, 1)).DeserializeBasicUIData();
            
        // The crawls above are fetched with arguments 10000 and 1, matching the (id, pageSize,
        // page) order of FetchAllActiveWebsiteAuditCrawlsQuery. Only basic UI data is
        // deserialized, which includes the Status checked here.
        var runningStatuses = WebsiteAuditorStatuses.RunningStatuses;
        bool cannotDelete = false;
        
        // One running crawl is enough to block the whole project, and the loop stops at the first
        // one found.
        foreach (var crawl in crawls)
        {
            if (runningStatuses.Contains(crawl.Status))
            {
                this.Logger.Warning("Cannot delete WebsiteAudit {WebsiteAuditId} because it has a running crawl {WebsiteAuditCrawlId}", websiteAudit.Id, crawl.Id);
                cannotDelete = true;
                break;
            }
        }

        if (cannotDelete)
        {
            return;
        }
        
        // It's now safe to update the state
        websiteAudit.LatestStatus = WebsiteAuditorStatus.DeleteRequested;
        // The project is updated before its crawls. If a crawl update throws, the project is
        // already DeleteRequested while the remaining crawls keep their old status.
        websiteAudit.Serialize();
        Logger.Information("Updating WebsiteAudit {WebsiteAuditId} status to {NewStatus}", websiteAudit.Id, WebsiteAuditorStatus.DeleteRequested);
        
        this.MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(websiteAudit));
                
        foreach (WebsiteAuditCrawl websiteAuditCrawl in crawls)
        {
            websiteAuditCrawl.Status = WebsiteAuditorStatus.DeleteRequested;
            // SavedStatusAt records when the status changed, in local time as elsewhere in this
            // controller.
            websiteAuditCrawl.SavedStatusAt = DateTime.Now;
            websiteAuditCrawl.Serialize();
            // This uses UpdateWebsiteAuditCrawlStatusCommand rather than the full
            // UpdateWebsiteAuditCrawlCommand used by other actions here.
            this.MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlStatusCommand(websiteAuditCrawl));
        }

        // Tag counts are resynced once, after every crawl has been marked.
        this.MainDatabaseSession.ExecuteCommand(new SyncProjectTagCountsCommand());
        Logger.Information("Completed deletion process for WebsiteAudit {WebsiteAuditId}", websiteAudit.Id);
    }

    /// <summary>
    /// Marks several projects for deletion. A missing or empty id list is a 400. Otherwise the
    /// response is 200 even when some or all projects fail, because failures are caught and logged
    /// per project or for the whole batch. Only a failure in the logging around the batch reaches
    /// the outer problem response.
    /// </summary>
    [HttpPost]
    public IActionResult BatchDeleteWebsiteAudits([FromBody] BatchDeleteWebsiteAuditsRequest request)
    {
        if (request?.WebsiteAuditIds == null || request.WebsiteAuditIds.Count == 0)
        {
            return BadRequest("At least one website audit ID required");
        }

        try
        {
            Logger.Information("Starting batch delete operation for {Count} website audits", request.WebsiteAuditIds.Count);
            Logger.ForContext<WebsiteAuditorController>()
                .ForContext("WebsiteAuditIds", request.WebsiteAuditIds)
                .Information("User Action: Batch Delete Projects");
            
            try
            {
                var websiteAudits = this.FetchWebsiteAuditsByIds(request.WebsiteAuditIds);
                var runningCrawlIds = _auditBackgroundServiceController.GetRunningWebsiteAuditCrawlIds().ToHashSet();
                // ShouldLog decides for each failure whether it is written to the log, and
                // LogSuppressedCounts is called once after the loop ends.
                var deleteFailures = new RepeatedEventLog();

                foreach (var audit in websiteAudits)
                {
                    // Each project is handled in its own try, so one failing project does not stop
                    // the rest.
                    try
                    {
                        this.DeleteWebsiteAuditAndCrawls(audit, runningCrawlIds);
                    }
                    catch (Exception e)
                    {
                        if (deleteFailures.ShouldLog(Logger, DeleteWebsiteAuditFailedTemplate, e))
                        {
                            Logger.Error(e, DeleteWebsiteAuditFailedTemplate, audit.Id);
                        }
                    }
                }
                deleteFailures.LogSuppressedCounts();
            }
            catch (Exception e)
            {
                // A failure fetching the projects or the running ids is logged here, and the
                // action still logs completion and answers 200.
                this.Logger.Error(e, "Error occurred during batch delete operation for WebsiteAuditIds {WebsiteAuditIds}", request.WebsiteAuditIds);
            }

            Logger.Information("Batch delete operation completed successfully");
            return Ok();
        }
        catch (Exception e)
        {
            this.Logger.Error(e, "Failed to batch delete website audits with WebsiteAuditIds {WebsiteAuditIds}", request.WebsiteAuditIds);
            return this.Problem("Error occurred while deleting the selected website audits.");
        }
    }

    /// <summary>
    /// Deletes one crawl by id. A missing crawl gives 404, a crawl whose cloud archive is in
    /// progress gives 409, and otherwise the answer is 200.
    /// </summary>
    [HttpGet]
    public IActionResult DeleteWebsiteAuditCrawl()
    {
        var id = Request.GetQueryString("websiteAuditCrawlId")!.ToLong();
        var websiteAuditCrawl = this.GetWebsiteAuditCrawlById(id);
        
        if (websiteAuditCrawl == null)
        {
            return this.NotFound();
        }
        
        this.Logger.ForContext<WebsiteAuditorController>()
            .ForContext("WebsiteAuditCrawlId", id)
            .Information("User Action: Delete Audit");

        if (websiteAuditCrawl.CloudArchiveState == CloudArchiveState.Archiving)
        {
            Logger.Warning("Blocked - WebsiteAuditCrawlId {WebsiteAuditCrawlId} is being archived", id);
            return Conflict("Cannot delete audit while archiving is in progress. Please try again later.");
        }

        // If the background service terminated a running crawl, the action returns immediately and
        // leaves the status change to that path.
        if (_auditBackgroundServiceController.TerminateIfRunning(id))
        {
            return Ok();
        }
        
        // If we did not kill the process, try and update the status ourselves
        websiteAuditCrawl = this.GetWebsiteAuditCrawlById(id);
        // The crawl is read again after the termination attempt, so the update starts from the row
        // as now stored. If the crawl is gone by then, the request still succeeds.
        if (websiteAuditCrawl == null)
        {
            return Ok();
        }
        
        websiteAuditCrawl.SavedStatusAt = DateTime.Now;
        websiteAuditCrawl.Status = WebsiteAuditorStatus.DeleteRequested;
        // After the crawl is set to DeleteRequested, ResyncWebsiteAuditCountsCommand runs for its
        // parent project.
        this.MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl));
        this.MainDatabaseSession.ExecuteCommand(new ResyncWebsiteAuditCountsCommand(websiteAuditCrawl.WebsiteAuditId, Logger));
        return this.Ok();
    }

    /// <summary>
    /// Deletes several crawls with one batch command, skipping any id the background service
    /// reports as running. An empty list is a 400. If every id is running, the response is a
    /// problem result; otherwise it is 200.
    /// </summary>
    [HttpPost]
    public IActionResult BatchDeleteWebsiteAuditCrawls([FromBody] BatchDeleteWebsiteAuditCrawlsRequest request)
    {
        if (request.WebsiteAuditCrawlIds == null || request.WebsiteAuditCrawlIds.Count == 0)
        {
            return BadRequest("At least one website audit crawl ID required");
        }

        try
        {
            this.Logger.Information("Received batch delete request with {WebsiteAuditCrawlCount} WebsiteAuditCrawlIds {WebsiteAuditCrawlIds}",
                request.WebsiteAuditCrawlIds.Count, request.WebsiteAuditCrawlIds);
            this.Logger.ForContext<WebsiteAuditorController>()
                .ForContext("WebsiteAuditCrawlIds", request.WebsiteAuditCrawlIds)
                .Information("User Action: Batch Delete Crawls");
            
            var crawlsToDelete = new List<long>();
            var runningCrawlIds = _auditBackgroundServiceController.GetRunningWebsiteAuditCrawlIds().ToHashSet();
            
            // Example: ids [5, 6, 7] with 6 running leaves [5, 7] to delete and logs a warning for
            // 6.
            foreach (var id in request.WebsiteAuditCrawlIds)
            {
                if (!runningCrawlIds.Contains(id))
                {
                    crawlsToDelete.Add(id);
                }
                else
                {
                    this.Logger.Warning("Cannot delete WebsiteAuditCrawlId {WebsiteAuditCrawlId} as it is currently running", id);
                }
            }

            if (crawlsToDelete.Count == 0)
            {
                this.Logger.Warning("No Crawls are in a state to be deleted");
                return this.Problem("Error occurred while deleting the selected website audit crawls.");
            }
            
            this.Logger.Information("Deleting {WebsiteAuditCrawlCount} WebsiteAuditCrawlIds {WebsiteAuditCrawlIds}",
                crawlsToDelete.Count, crawlsToDelete);
            
            // After the batch command, the parent project ids for the deleted crawls are queried,
            // and ResyncWebsiteAuditCountsCommand runs for each returned id.
            this.MainDatabaseSession.ExecuteCommand(new BatchDeleteWebsiteAuditCrawlsCommand(crawlsToDelete));
            var websiteAuditIds = this.MainDatabaseSession
                .Query(new FetchWebsiteAuditsIdsQuery(crawlsToDelete));

            foreach (var id in websiteAuditIds)
            {
                this.MainDatabaseSession.ExecuteCommand(new ResyncWebsiteAuditCountsCommand(id, Logger));
            }
            
            return this.Ok();
        }
        catch (Exception e)
        {
            this.Logger.Error(e, "Failed to batch delete website audit crawls with WebsiteAuditCrawlIds {WebsiteAuditCrawlIds}", request.WebsiteAuditCrawlIds);
            return this.Problem("Error occurred while deleting the selected website audit crawls.");
        }
    }
    
    /// <summary>
    /// The only work is the GetWebsiteAuditCrawlById call. Its result is discarded and the answer
    /// is 200.
    /// </summary>
    [HttpGet]
    public IActionResult RefreshCachedWebsiteAuditCrawl()
    {
        var id = Request.GetQueryString("websiteAuditCrawlId")!.ToLong();
        _ = this.GetWebsiteAuditCrawlById(id);
        return this.Ok();
    }

    /// <summary>
    /// Replaces the crawl's print settings wholesale with the posted object. A missing crawl is a
    /// 404.
    /// </summary>
    [HttpPost]
    public IActionResult UpdateWebsiteAuditCrawlPrintSettings([FromBody] WebsiteAuditCrawlPrintSettingsRequest settingsRequest)
    {
        var websiteAuditCrawl = this.GetWebsiteAuditCrawlById(settingsRequest.Id);
        if (websiteAuditCrawl == null)
        {
            return this.NotFound();
        }
        websiteAuditCrawl.PrintSettings = settingsRequest.PrintSettings;
        websiteAuditCrawl.Serialize();
        this.MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl));

        return this.Ok();
    }

    /// <summary>
    /// Writes the posted settings to the crawl and then to its parent project. The crawl is saved
    /// first, so if the project lookup fails, the crawl keeps the new settings while the response
    /// is 404.
    /// </summary>
    [HttpPost]
    public IActionResult UpdateWebsiteAuditCrawlSettings([FromBody] WebsiteAuditCrawlSettingsRequest settingsRequest)
    {
        var websiteAuditCrawl = this.GetWebsiteAuditCrawlById(settingsRequest.Id);
        if (websiteAuditCrawl == null)
        {
            return this.NotFound();
        }
        websiteAuditCrawl.Settings = settingsRequest.Settings;
        websiteAuditCrawl.Serialize();
        this.MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl));
            
        var websiteAudit = this.GetWebsiteAuditById(websiteAuditCrawl.WebsiteAuditId);
        if (websiteAudit == null)
        {
            return this.NotFound();
        }
        websiteAudit.Settings = settingsRequest.Settings;
        websiteAudit.Serialize();
        this.MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(websiteAudit));

        return this.Ok();
    }
    
    /// <summary>
    /// Turns scheduling off for a project rather than deleting a row. Scheduled becomes false, the
    /// schedule date, last-created and interval are cleared, ScheduledStartNow is set and
    /// ScheduledStatus returns to Scheduled.
    /// </summary>
    [HttpGet]
    public IActionResult DeleteScheduledWebsiteAudit()
    {
        // In this case we first want to disable the schedule fully
        var websiteAuditId = Request.GetQueryString("websiteAuditId")!.ToLong();
        var websiteAuditFromDb = this.GetWebsiteAuditById(websiteAuditId);
        
        // Fully disable scheduling on the project
        websiteAuditFromDb.Scheduled = false;
        websiteAuditFromDb.ScheduledErrorMessage = null;
        websiteAuditFromDb.ScheduledStartNow = true;
        websiteAuditFromDb.ScheduledStatus = RecurrentAuditStatus.Scheduled;
        websiteAuditFromDb.ScheduledDateTime = null;
        websiteAuditFromDb.ScheduledLastCreated = null;
        websiteAuditFromDb.ScheduledInterval = null;

        websiteAuditFromDb.Serialize();
        this.MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(websiteAuditFromDb));
        return this.Ok();
    }

    /// <summary>
    /// Sets ApiAccess from the 'enable' query value and saves the project. When the value ends up
    /// true, HistoricalDataFetcher.BuildData runs before the response, so enabling waits for that
    /// work. The response is the updated project.
    /// </summary>
    [HttpGet]
    public IActionResult UpdateWebsiteAuditApiAccess()
    {
        // In this case we have to first get the latest (and only) version from the DB
        var websiteAuditId = Request.GetQueryString("websiteAuditId")!.ToLong();
        var websiteAuditFromDb = this.GetWebsiteAuditById(websiteAuditId);
        websiteAuditFromDb.ApiAccess = Request.GetQueryString("enable")!.ToBool();
        websiteAuditFromDb.Serialize();
        this.MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(websiteAuditFromDb));

        if (websiteAuditFromDb.ApiAccess)
        {
            // Data was just enabled - get the data
            HistoricalDataFetcher.BuildData(websiteAuditFromDb);
        }

        // Return JSON
        return this.Json(websiteAuditFromDb);
    }

    /// <summary>
    /// Flips IsFavorite, so two calls restore the original value. The response is the updated
    /// project.
    /// </summary>
    [HttpGet]
    public IActionResult MarkWebsiteAuditAsFavorite()
    {
        // In this case we have to first get the latest (and only) version from the DB
        var websiteAuditId = Request.GetQueryString("websiteAuditId")!.ToLong();
        var websiteAuditFromDb = this.GetWebsiteAuditById(websiteAuditId);
        websiteAuditFromDb.IsFavorite = !websiteAuditFromDb.IsFavorite;
        websiteAuditFromDb.Serialize();
        this.MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(websiteAuditFromDb));

        // Return JSON
        return this.Json(websiteAuditFromDb);
    }
    
    /// <summary>
    /// Saves a form-bound project after normalising its schedule fields. It inserts when Id is 0 or
    /// less and updates otherwise, and returns the saved object.
    /// </summary>
    [HttpPost]
    public IActionResult UpdateWebsiteAudit(Core.WebsiteAuditor.WebsiteAudit websiteAudit)
    {
        // Shopify header extraction is applied to the posted object before the schedule logic and
        // the save.
        CrawlerHelper.ExtractShopifyHeaders(websiteAudit);

        if (websiteAudit.Scheduled)
        {
            // Only values marked Utc are converted; Local or Unspecified values are kept as sent.
            if (websiteAudit.ScheduledDateTime.HasValue && websiteAudit.ScheduledDateTime.Value.Kind == DateTimeKind.Utc)
            {
                // Convert incoming UTC DateTime to local time
                websiteAudit.ScheduledDateTime = websiteAudit.ScheduledDateTime.Value.ToLocalTime();
            }

            // No date means starting from today, and a date in the past is moved on; both cases go
            // through SetNextRunDateTime on the project.
            if (websiteAudit.ScheduledDateTime == null)
            {
                websiteAudit.ScheduledDateTime = DateTime.Today;
                websiteAudit.SetNextRunDateTime();
            }
            else if (websiteAudit.ScheduledDateTime.Value < DateTime.Now)
            {
                websiteAudit.SetNextRunDateTime();
            }

            // For an existing project the stored row is compared after the adjustments above. So a
            // past date moved by SetNextRunDateTime also counts as a change when it now differs
            // from the stored value.
            if (websiteAudit.Id > 0)
            {
                var db = this.GetWebsiteAuditById(websiteAudit.Id);
                if (db.ScheduledDateTime != websiteAudit.ScheduledDateTime)
                {
                    // If the value has changed then we also need to
                    // clear any previously created date as the user might be wanting
                    // to start the regular audits again which will fail if we do not
                    // clear this date here
                    websiteAudit.ScheduledLastCreated = null;
                }
            }
        }
        else
        {
            // An unscheduled project has its date and last-created value cleared and its interval
            // reset to Daily.
            websiteAudit.ScheduledDateTime = null;
            websiteAudit.ScheduledLastCreated = null;
            websiteAudit.ScheduledInterval = RecurrentAuditInterval.Daily;
        }

        // When near-duplicate content is off, DoNearDuplicateContentNotSelected is set to true
        // before the save.
        if (!websiteAudit.Settings.DoNearDuplicateContent)
        {
            websiteAudit.Settings.DoNearDuplicateContentNotSelected = true;
        }

        websiteAudit.Serialize();

        if (websiteAudit.Id > 0)
        {
            this.MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(websiteAudit));
        }
        else
        {
            this.MainDatabaseSession.ExecuteCommand(new InsertWebsiteAuditCommand(websiteAudit));
        }

        // Return JSON
        return this.Json(websiteAudit);
    }
    
    /// <summary>
    /// Creates a project through WebsiteAuditManager.CreateAuditForNewProject and returns only the
    /// project from the creation result. The logged ProjectId is the id as posted, before creation.
    /// </summary>
    [HttpPost]
    public IActionResult CreateWebsiteAudit([FromBody] Core.WebsiteAuditor.WebsiteAudit websiteAudit)
    {
        if (!websiteAudit.Settings.DoNearDuplicateContent)
        {
            websiteAudit.Settings.DoNearDuplicateContentNotSelected = true;
        }

        Logger.ForContext<WebsiteAuditorController>()
            .ForContext("ProjectId", websiteAudit.Id)
            .ForContext("ProjectName", websiteAudit.Name)
            .Information("User Action: Create New Project");

        var creationResult = _websiteAuditManager.CreateAuditForNewProject(websiteAudit);
        
        // Return JSON
        return this.Json(creationResult.WebsiteAudit);
    }

    /// <summary>
    /// Saves the posted project as is and then may copy its settings onto the project's latest
    /// crawl. A missing latest crawl is not an error.
    /// </summary>
    [HttpPost]
    public IActionResult UpdateWebsiteAuditSettings([FromBody] Core.WebsiteAuditor.WebsiteAudit websiteAudit)
    {
        websiteAudit.Serialize();
        this.MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(websiteAudit));

        var websiteAuditCrawl = this.GetWebsiteAuditCrawlById(websiteAudit.LatestWebsiteAuditCrawlId);
        if (websiteAuditCrawl != null)
        {
            // Settings are copied only while the latest crawl is in one of these listed states.
            // Any other status, such as Running or Finished, leaves the crawl's settings as they
            // are.
            switch (websiteAuditCrawl.Status)
            {
                case WebsiteAuditorStatus.Creating: 
                case WebsiteAuditorStatus.Scheduled: 
                case WebsiteAuditorStatus.Queued: 
                case WebsiteAuditorStatus.PauseRequested:
                case WebsiteAuditorStatus.Paused: 
                case WebsiteAuditorStatus.StopRequested:
                case WebsiteAuditorStatus.Stopped: 
                case WebsiteAuditorStatus.Interrupted: 
                case WebsiteAuditorStatus.ConnectionInterrupted:
                    // Copy settings
                    websiteAuditCrawl.Settings = websiteAudit.Settings;

                    websiteAuditCrawl.Serialize();
                    this.MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl));
                    break;
            }
        }
        return this.Ok();
    }
    
    /// <summary>
    /// Returns a crawl with DataDirectoryExists filled in. Despite its name, the local
    /// websiteAuditId holds the crawl id read from 'websiteAuditCrawlId'.
    /// </summary>
    [HttpGet]
    public IActionResult GetWebsiteAuditCrawl()
    {
        long websiteAuditId = 0;
        try
        {
            // In this case we have to first get the latest (and only) version from the DB
            websiteAuditId = Request.GetQueryString("websiteAuditCrawlId")!.ToLong();
            var websiteAuditCrawlFromDb = this.GetWebsiteAuditCrawlById(websiteAuditId);

            // In cloud mode the directory is reported as present without touching the file system.
            if (StaticServiceProvider.Common.DalrotixConfig.IsCloud)
            {
                websiteAuditCrawlFromDb.DataDirectoryExists = true;
                return this.Json(websiteAuditCrawlFromDb);
            }

            websiteAuditCrawlFromDb.DataDirectoryExists = Directory.Exists(websiteAuditCrawlFromDb.DataDirectoryPath);

            // A missing directory triggers SyncWebsiteAuditLocation for the parent project. The
            // crawl is then reloaded, so its DataDirectoryPath reflects the sync, and the
            // directory is checked again.
            if (!websiteAuditCrawlFromDb.DataDirectoryExists)
            {
                // If the data directory doesn't exist, we should run the sync on the website audit and
                // recalculate all of the data directory paths and check them again
                var websiteAudit = this.GetWebsiteAuditById(websiteAuditCrawlFromDb.WebsiteAuditId);

                // So that we don't attempt to DB queries on a DB which might be in the process of being archived,
                // we simply pass in the WebsiteAudit object from above and then fetch a fresh version afterwards
                ProjectArchive.SyncWebsiteAuditLocation(MainDatabaseSession, websiteAudit, false);
                
                websiteAuditCrawlFromDb = this.GetWebsiteAuditCrawlById(websiteAuditId);
                websiteAuditCrawlFromDb.DataDirectoryExists = Directory.Exists(websiteAuditCrawlFromDb.DataDirectoryPath);
            }
            
            return this.Json(websiteAuditCrawlFromDb);
        }
        catch (Exception e)
        {
            // Any exception, including one from a missing crawl, is logged and answered with an
            // empty problem response.
            this.Logger.Error(e, "Exception when trying to get the website audit crawl for WebsiteAuditCrawlId {WebsiteAuditCrawlId}", websiteAuditId);
        }

        return this.Problem();
    }

    /// <summary>
    /// Returns a crawl after ResyncBrokenWebsiteAuditCrawlStatus has aligned the job status in its
    /// stored statistics with its Status. A missing crawl gives 404.
    /// </summary>
    [HttpGet]
    public IActionResult GetWebsiteAuditCrawlAndSyncState()
    {
        var websiteAuditCrawlId = Request.GetQueryString("websiteAuditCrawlId")!.ToLong();
        var websiteAuditCrawl = this.GetWebsiteAuditCrawlById(websiteAuditCrawlId);
        if (websiteAuditCrawl != null)
        {
            ResyncBrokenWebsiteAuditCrawlStatus(websiteAuditCrawl);
            return Json(websiteAuditCrawl);
        }

        return NotFound();
    }
    
    /// <summary>
    /// Returns a project after syncing its data location, checking its directory and applying
    /// crawler defaults. The location sync runs on every call here, whether or not the directory
    /// exists.
    /// </summary>
    [HttpGet]
    public IActionResult GetWebsiteAudit()
    {
        long websiteAuditId = 0;
        try
        {
            // In this case we have to first get the latest (and only) version from the DB
            websiteAuditId = Request.GetQueryString("websiteAuditId")!.ToLong();
            var websiteAuditFromDb = this.GetWebsiteAuditById(websiteAuditId);
            
            // If the data directory doesn't exist, we should run the sync on the website audit and
            // recalculate all of the data directory paths and check them again
            ProjectArchive.SyncWebsiteAuditLocation(MainDatabaseSession, websiteAuditFromDb, false);
            websiteAuditFromDb.DataDirectoryPathExists = Directory.Exists(websiteAuditFromDb.DataDirectoryPath);
            
            // SetDefaults changes only the object being returned. It reaches the database only
            // when the Shopify extraction below reports a change and the whole project is saved.
            CrawlerHelper.SetDefaults(websiteAuditFromDb.Settings);

            if (CrawlerHelper.ExtractShopifyHeaders(websiteAuditFromDb))
            {
                this.Logger.Information("Shopify custom headers extracted and updated");
                this.MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(websiteAuditFromDb));
            }

            return this.Json(websiteAuditFromDb);
        }
        catch (Exception e)
        {
            this.Logger.Error(e, "Exception when trying to get the website audit for WebsiteAuditId {WebsiteAuditId}", websiteAuditId);
        }

        return this.Problem();
    }

    /// <summary>
    /// Returns the WebsiteAuditManager sync result with defaults applied, ignored hints synced, the
    /// forms-authentication cookie flag set and Shopify headers extracted. Nothing is saved here.
    /// </summary>
    [HttpGet]
    public IActionResult GetSyncedWebsiteAudit()
    {
        long websiteAuditId = 0;
        try
        {
            // In this case we have to first get the latest (and only) version from the DB
            websiteAuditId = Request.GetQueryString("websiteAuditId")!.ToLong();
            var websiteAuditSyncResult = _websiteAuditManager.GetSyncedWebsiteAudit(websiteAuditId);

            CrawlerHelper.SetDefaults(websiteAuditSyncResult.WebsiteAudit.Settings);
            WebsiteAuditManager.SyncIgnoredHints(websiteAuditSyncResult.WebsiteAudit.Settings);

            // The flag is derived from the cookie jar at read time and is true only when at least
            // one cookie is stored for the project URL.
            var cookies = CookieJar.CopyCookies(UriHelper.TryCreate(websiteAuditSyncResult.WebsiteAudit.Url!));
            websiteAuditSyncResult.WebsiteAudit.Settings.HasFormsAuthenticationCookies = cookies != null && cookies.Count > 0;

            CrawlerHelper.ExtractShopifyHeaders(websiteAuditSyncResult.WebsiteAudit);

            return this.Json(websiteAuditSyncResult);
        }
        catch (Exception e)
        {
            this.Logger.Error(e, "Exception when trying to get the synced website audit for WebsiteAuditId {WebsiteAuditId}", websiteAuditId);
        }

        return this.Problem();
    }

    /// <summary>
    /// Pages through projects for the compare view. The page and pageSize values are passed from
    /// the query string to the query unchanged.
    /// </summary>
    [HttpGet]
    public IActionResult GetWebsiteAuditsForCompare()
    {
        int page = Request.GetQueryString("page")!.ToInt();
        int pageSize = Request.GetQueryString("pageSize")!.ToInt();
        
        var websiteAudits = this.MainDatabaseSession.Query<IImmutableList<WebsiteAudit>>(
            new FetchWebsiteAuditsForCompareQuery(pageSize, page)).DeserializeAll();

        return this.Json(websiteAudits);
    }
    
    /// <summary>
    /// Lists only the completed crawls of one project, with basic UI data deserialized.
    /// </summary>
    [HttpGet]
    public IActionResult GetWebsiteAuditCrawlsForCompare()
    {
        var websiteAuditId = Request.GetQueryString("websiteAuditId")!.ToLong();
        var crawls = WebsiteAuditCrawlExtensions.DeserializeBasicUIData(this.MainDatabaseSession.Query<IImmutableList<WebsiteAuditCrawl>>(
            new FetchCompletedWebsiteAuditCrawlsQuery(websiteAuditId)));

        return this.Json(crawls);
    }
    
    /// <summary>
    /// Guarded like the other listing endpoints: ThrowExceptionIfExternalConnection runs first,
    /// then a Forbid result is returned when IsAuthorised fails.
    /// </summary>
    [HttpGet]
    public IActionResult GetWebsiteAuditNames()
    {
        ThrowExceptionIfExternalConnection();

        if (!IsAuthorised())
        {
            return Forbid();
        }
        
        var websiteAudits = this.MainDatabaseSession.Query<IImmutableList<WebsiteAudit>>(
            new FetchWebsiteAuditsNamesQuery()).DeserializeAll();

        // User-agent strings are passed through UserAgentFixer for the response only; the
        // corrected values are not saved.
        foreach (var websiteAudit in websiteAudits)
        {
            websiteAudit.Settings.UserAgentString = UserAgentFixer.FixUserAgent(websiteAudit.Settings.UserAgentString);
        }

        return this.Json(websiteAudits);
    }
    
    /// <summary>
    /// Returns a page of full project rows with only their settings deserialized, behind the same
    /// connection and authorisation guards.
    /// </summary>
    [HttpGet]
    public IActionResult GetWebsiteAudits()
    {
        ThrowExceptionIfExternalConnection();

        if (!IsAuthorised())
        {
            return Forbid();
        }
        
        int page = Request.GetQueryString("page")!.ToInt();
        int pageSize = Request.GetQueryString("pageSize")!.ToInt();
        
        var websiteAudits = this.MainDatabaseSession.Query<IImmutableList<WebsiteAudit>>(
            new FetchWebsiteAuditsQuery(pageSize, page)).DeserializeSettings();

        return this.Json(websiteAudits);
    }

    /// <summary>
    /// Like GetWebsiteAudits, but returns the lighter WebsiteAuditListItem rows.
    /// </summary>
    [HttpGet]
    public IActionResult GetWebsiteAuditList()
    {
        ThrowExceptionIfExternalConnection();

        if (!IsAuthorised())
        {
            return Forbid();
        }

        int page = Request.GetQueryString("page")!.ToInt();
        int pageSize = Request.GetQueryString("pageSize")!.ToInt();

        var websiteAudits = this.MainDatabaseSession.Query<IImmutableList<WebsiteAuditListItem>>(
            new FetchWebsiteAuditListQuery(pageSize, page)).DeserializeSettings();

        return this.Json(websiteAudits);
    }

    /// <summary>
    /// Same row shape as GetWebsiteAuditList, but narrowed by a form-bound ProjectFilter instead of
    /// paged by the query string.
    /// </summary>
    [HttpPost]
    public IActionResult GetFilteredWebsiteAuditList(ProjectFilter projectFilter)
    {
        ThrowExceptionIfExternalConnection();

        if (!IsAuthorised())
        {
            return Forbid();
        }

        var websiteAudits = this.MainDatabaseSession.Query<IImmutableList<WebsiteAuditListItem>>(
            new FetchFilteredWebsiteAuditListQuery(projectFilter)).DeserializeSettings();

        return this.Json(websiteAudits);
    }

    /// <summary>
    /// Returns the number produced by GetWebsiteAuditNotRunningCountQuery as a bare JSON integer.
    /// </summary>
    [HttpGet]
    public IActionResult GetWebsiteAuditCount()
    {
        int count = this.MainDatabaseSession.Query<int>(new GetWebsiteAuditNotRunningCountQuery());
        return Json(count);
    }

    /// <summary>
    /// Counts projects that match the same ProjectFilter shape used by GetFilteredWebsiteAuditList.
    /// </summary>
    [HttpPost]
    public IActionResult GetFilteredWebsiteAuditCount(ProjectFilter projectFilter)
    {
        int count = this.MainDatabaseSession.Query<int>(new GetFilteredWebsiteAuditCountQuery(projectFilter));
        return Json(count);
    }

    /// <summary>
    /// Clears each crawl's serialized fields in place and returns the same list instance. It
    /// contains no yield, so the clearing happens when it is called, not when the result is
    /// enumerated.
    /// </summary>
    private static IEnumerable<WebsiteAuditCrawl> EmptySerializedFields(IImmutableList<WebsiteAuditCrawl> crawls)
    {
        foreach (var crawl in crawls)
        {
            crawl.EmptySerializedFields();
        }

        return crawls;
    }

    /// <summary>
    /// Returns one page of imported crawls with basic UI data deserialized and serialized fields
    /// cleared.
    /// </summary>
    [HttpGet]
    public IActionResult GetImportedWebsiteAudits()
    {
        int page = Request.GetQueryString("page")!.ToInt();
        int pageSize = Request.GetQueryString("pageSize")!.ToInt();
        
        var crawls = WebsiteAuditCrawlExtensions.DeserializeBasicUIData(this.MainDatabaseSession.Query<IImmutableList<WebsiteAuditCrawl>>(
            new FetchImportedWebsiteAuditsQuery(pageSize, page)));

        return this.Json(EmptySerializedFields(crawls));
    }
    
    [HttpGet]
    public IActionResult GetImportedWebsiteAuditCount()
    {
        int count = this.MainDatabaseSession.Query<int>(new GetImportedWebsiteAuditCountQuery());
        return Json(count);
    }

    /// <summary>
    /// Returns one page of a project's active crawls. It backfills missing data sizes and overlays
    /// live progress for running crawls, then clears serialized fields before responding.
    /// </summary>
    [HttpGet]
    public IActionResult GetWebsiteAuditCrawls()
    {
        var websiteAuditId = Request.GetQueryString("websiteAuditId")!.ToLong();
        int page = Request.GetQueryString("page")!.ToInt();
        int pageSize = Request.GetQueryString("pageSize")!.ToInt();
        
        var crawls = WebsiteAuditCrawlExtensions.DeserializeBasicUIData(this.MainDatabaseSession.Query<IImmutableList<WebsiteAuditCrawl>>(
            new FetchAllActiveWebsiteAuditCrawlsQuery(websiteAuditId, pageSize, page)));

        var updated = false;
        
        foreach (var crawl in crawls)
        {
            // A DataSize of null or 0 is recomputed from the crawl's directory. A crawl whose
            // directory really measures 0 is therefore recomputed on every call.
            if (crawl.DataSize == null || crawl.DataSize == 0)
            {
                crawl.DataSize = ProjectArchive.DirectorySize(crawl.DataDirectoryPath);
                updated = true;
            }

            if (crawl.Status == WebsiteAuditorStatus.Running)
            {
                // Live figures come from WebsiteAuditorProcessStatisticsCache. When nothing is
                // cached, the stored values are returned unchanged, and these figures are returned
                // only, never saved.
                var process = WebsiteAuditorProcessStatisticsCache.Get(crawl.Id);

                if (process != null)
                {
                    crawl.CompletionPercentage = process.Completion;
                    if (process.CrawledLog != null)
                    {
                        crawl.NumberOfAuditedUrls = process.CrawledLog.CrawlCount;
                        crawl.NumberOfQueuedUrls = process.CrawledLog.Scheduled;
                    }
                }
            }
        }
        
        if (updated)
        {
            // The whole page of crawls is passed as the parameter object, not just the crawls
            // recomputed above. This runs only when at least one size was recomputed.
            string sql = "UPDATE WebsiteAuditCrawl SET DataSize = @DataSize WHERE Id = @Id";
            this.MainDatabaseSession.Execute(sql, crawls);
        }

        // Will return with null serialized fields, which is consumed by Desktop App which deserializes
        // the statuses etc. As this is a very simple API it makes sense not to include serialized fields
        return this.Json(EmptySerializedFields(crawls));
    }

    /// <summary>
    /// Same as GetWebsiteAuditCrawls for WebsiteAuditCrawlListItem rows, with two differences.
    /// Running crawls read live statistics through their process database session instead of the
    /// cache, and serialized fields are left in place.
    /// </summary>
    [HttpGet]
    public IActionResult GetWebsiteAuditCrawlsList()
    {
        var websiteAuditId = Request.GetQueryString("websiteAuditId")!.ToLong();
        int page = Request.GetQueryString("page")!.ToInt();
        int pageSize = Request.GetQueryString("pageSize")!.ToInt();

        var crawls = WebsiteAuditCrawlExtensions.DeserializeBasicUIData(this.MainDatabaseSession.Query<IImmutableList<WebsiteAuditCrawlListItem>>(
            new FetchAllActiveWebsiteAuditCrawlsListQuery(websiteAuditId, pageSize, page)));

        var updated = false;

        foreach (var crawl in crawls)
        {
            if (crawl.DataSize == null || crawl.DataSize == 0)
            {
                crawl.DataSize = ProjectArchive.DirectorySize(crawl.DataDirectoryPath);
                updated = true;
            }

            if (crawl.Status == WebsiteAuditorStatus.Running)
            {
                // The crawl id is passed to GetWebsiteAudit. Its result is used to open or reuse
                // the crawl's process database session and to read statistics through
                // WebsiteAuditorProcessController.GetStatisticsById.
                var currentWebsiteAuditCrawl = GetWebsiteAudit(crawl.Id);
                var processDatabaseSession = ProcessDatabaseSession.CreateOrGet(currentWebsiteAuditCrawl, Logger);
                var process = WebsiteAuditorProcessController.GetStatisticsById(Logger, processDatabaseSession, currentWebsiteAuditCrawl, DalrotixConfig);
                if (process != null)
                {
                    crawl.CompletionPercentage = process.Completion;
                    if (process.CrawledLog != null)
                    {
                        crawl.NumberOfAuditedUrls = process.CrawledLog.CrawlCount;
                        crawl.NumberOfQueuedUrls = process.CrawledLog.Scheduled;
                    }
                }
            }
        }

        if (updated)
        {
            const string Sql = "UPDATE WebsiteAuditCrawl SET DataSize = @DataSize WHERE Id = @Id";
            this.MainDatabaseSession.Execute(Sql, crawls);
        }

        return Json(crawls);
    }

    /// <summary>
    /// The Finished filter runs after paging, so a page can hold fewer than pageSize crawls, or
    /// none, even when other pages have finished ones.
    /// </summary>
    [HttpGet]
    public IActionResult GetFinishedWebsiteAuditCrawls()
    {
        var websiteAuditId = Request.GetQueryString("websiteAuditId")!.ToLong();
        int page = Request.GetQueryString("page")!.ToInt();
        int pageSize = Request.GetQueryString("pageSize")!.ToInt();
        
        var crawls = WebsiteAuditCrawlExtensions.DeserializeBasicUIData(this.MainDatabaseSession.Query<IImmutableList<WebsiteAuditCrawl>>(
            new FetchAllActiveWebsiteAuditCrawlsQuery(websiteAuditId, pageSize, page)));
        
        return this.Json(EmptySerializedFields(crawls.Where(a => a.Status == WebsiteAuditorStatus.Finished).ToImmutableList()));
    }

    /// <summary>
    /// Brings the JobStatus text inside a crawl's stored statistics JSON in line with the crawl's
    /// Status. Null and Running crawls are skipped, and an empty statistics string means there is
    /// nothing to align.
    /// </summary>
    private void ResyncBrokenWebsiteAuditCrawlStatus(WebsiteAuditCrawl websiteAuditCrawl)
    {
        // Edge cases
        if (websiteAuditCrawl == null || websiteAuditCrawl.Status == WebsiteAuditorStatus.Running)
        {
            return;
        }

        // Any one of these signs of an incomplete run is enough to inspect the stored statistics.
        // A Finished crawl with audited URLs, 100 percent completion and crawled URLs in its hint
        // statistics is left alone.
        if (websiteAuditCrawl.NumberOfAuditedUrls == 0 ||
            websiteAuditCrawl.CompletionPercentage < 100 ||
            websiteAuditCrawl.HintStatistics.CrawledUrls == 0 || 
            websiteAuditCrawl.Status != WebsiteAuditorStatus.Finished)
        {
            if (websiteAuditCrawl.SerializedJobProcessStatistics.IsNotNullOrEmpty())
            {
                // Prob stopped while running or similar
                var stats = JsonHelper.Deserialize<WebsiteAuditorProcessStatistics>(websiteAuditCrawl
                    .SerializedJobProcessStatistics!.AsMemory());

                if (stats != null)
                {
                    var status = websiteAuditCrawl.Status.ToString();
                    // The comparison is ordinal against the enum name. For Status Stopped and a
                    // stored JobStatus of 'Running', JobStatus is rewritten to 'Stopped'.
                    if (string.Equals(status, stats.JobStatus, StringComparison.Ordinal))
                    {
                        return;
                    }

                    stats.JobStatus = status;
                    // The in-memory crawl also receives the new JSON, so callers that return it
                    // show the corrected status.
                    websiteAuditCrawl.SerializedJobProcessStatistics =
                        JsonHelper.Serialize(stats, DefaultJsonSerializerOptions.Default);
                    this.MainDatabaseSession.Execute((connection, transaction) =>
                    {
                        const string statement = "UPDATE WebsiteAuditCrawl SET SerializedJobProcessStatistics = @SerializedJobProcessStatistics WHERE Id = @Id";
                        // Only the statistics column is written. Dapper binds @Id and
                        // @SerializedJobProcessStatistics from the anonymous object's property
                        // names inside the session's transaction.
                        connection.Execute(statement, new { websiteAuditCrawl.Id, websiteAuditCrawl.SerializedJobProcessStatistics }, transaction);

                    });
                }
            }
        }
    }

    /// <summary>
    /// Counts a single project's crawls, with the project id taken from the 'websiteAuditId' query
    /// value.
    /// </summary>
    [HttpGet]
    public IActionResult GetWebsiteAuditCrawlsCount()
    {
        var websiteAuditId = Request.GetQueryString("websiteAuditId")!.ToLong();
        
        int count = this.MainDatabaseSession.Query<int>(new GetWebsiteAuditCrawlsCountQuery(websiteAuditId));
        return Json(count);
    }

    /// <summary>
    /// Returns whatever GetWebsiteAuditTabCountsQuery produces as one JSON value.
    /// </summary>
    [HttpGet]
    public IActionResult GetWebsiteAuditTabCounts()
    {
        var counts = this.MainDatabaseSession.Query(new GetWebsiteAuditTabCountsQuery());
        return Json(counts);
    }

    /// <summary>
    /// Pages through crawls that are not running, across all projects, with basic UI data
    /// deserialized.
    /// </summary>
    [HttpGet]
    public IActionResult GetAllWebsiteAuditCrawls()
    {
        int page = Request.GetQueryString("page")!.ToInt();
        int pageSize = Request.GetQueryString("pageSize")!.ToInt();

        var crawls = WebsiteAuditCrawlExtensions.DeserializeBasicUIData(this.MainDatabaseSession.Query<IImmutableList<WebsiteAuditCrawl>>(
            new FetchWebsiteAuditCrawlsNotRunningQuery(pageSize, page)));
        
        return this.Json(crawls);
    }

    /// <summary>
    /// The list-item variant of GetAllWebsiteAuditCrawls, using the same not-running filter and
    /// paging.
    /// </summary>
    [HttpGet]
    public IActionResult GetAllWebsiteAuditCrawlsList()
    {
        int page = Request.GetQueryString("page")!.ToInt();
        int pageSize = Request.GetQueryString("pageSize")!.ToInt();

        var crawls = WebsiteAuditCrawlExtensions.DeserializeBasicUIData(this.MainDatabaseSession.Query<IImmutableList<WebsiteAuditCrawlListItem>>(
            new FetchWebsiteAuditCrawlsNotRunningListQuery(pageSize, page)));

        return this.Json(crawls);
    }

    [HttpGet]
    public IActionResult GetAllWebsiteAuditCrawlsCount()
    {
        int count = this.MainDatabaseSession.Query<int>(new GetWebsiteAuditCrawlsNotRunningCountQuery());
        return Json(count);
    }

    /// <summary>
    /// Scheduled audits are returned exactly as the query produces them, with no deserialize step.
    /// </summary>
    [HttpGet]
    public IActionResult GetScheduledAudits()
    {
        var audits = this.MainDatabaseSession
            .Query(new FetchScheduledAuditsQuery());
        
        return Json(audits);
    }

    [HttpGet]
    public IActionResult GetScheduledAuditsCount()
    {
        int count = this.MainDatabaseSession.Query<int>(new FetchScheduledAuditsCountQuery());
        return Json(count);
    }

    /// <summary>
    /// This and the next two actions return bare counts of paused, running and queued crawls as
    /// JSON integers.
    /// </summary>
    [HttpGet]
    public IActionResult GetPausedWebsiteAuditCrawlsCount()
    {
        int count = this.MainDatabaseSession.Query<int>(new GetPausedWebsiteAuditCrawlsCountQuery());
        return Json(count);
    }
    
    [HttpGet]
    public IActionResult GetRunningWebsiteAuditCrawlsCount()
    {
        int count = this.MainDatabaseSession.Query<int>(new GetRunningWebsiteAuditCrawlsCountQuery());
        return Json(count);
    }

    [HttpGet]
    public IActionResult GetQueuedWebsiteAuditCrawlCount()
    {
        int count = this.MainDatabaseSession.Query<int>(new GetQueuedWebsiteAuditCrawlsCountQuery());
        return Json(count);
    }

    /// <summary>
    /// An empty or missing url is a 400. Otherwise the project stored for that URL is returned with
    /// every serialized part deserialized.
    /// </summary>
    [HttpGet]
    public IActionResult GetWebsiteAuditByUrl()
    {
        var url = Request.GetQueryString("url");
        
        if (string.IsNullOrEmpty(url))
        {
            return BadRequest();
        }

        var websiteAudit = this.MainDatabaseSession.Query<WebsiteAudit>(new GetWebsiteAuditByUrlQuery(url)).DeserializeAll();
        return Json(websiteAudit);
    }

    /// <summary>
    /// Guarded by the same external-connection and authorisation checks as the project lists.
    /// </summary>
    [HttpGet]
    public IActionResult GetRecentWebsiteAuditCrawl()
    {
        ThrowExceptionIfExternalConnection();

        if (!IsAuthorised())
        {
            return Forbid();
        }
        
        var crawls = this.MainDatabaseSession.Query(new GetRecentWebsiteAuditCrawlQuery());

        return Json(crawls);
    }

    /// <summary>
    /// Returns running crawls with their stored progress only. GetRunningWebsiteAuditsCrawl below
    /// adds live statistics and the authorisation guards.
    /// </summary>
    [HttpGet]
    public IActionResult GetRunningWebsiteAuditCrawl()
    {
        var crawls = WebsiteAuditCrawlExtensions.DeserializeAll(this.MainDatabaseSession.Query<IImmutableList<WebsiteAuditCrawl>>(
            new GetRunningWebsiteAuditCrawlQuery()));

        return this.Json(EmptySerializedFields(crawls));
    }

    [HttpGet]
    public IActionResult GetRunningWebsiteAuditsCrawl()
    {
        // Used for API
        ThrowExceptionIfExternalConnection();

        if (!IsAuthorised())
        {
            return Forbid();
        }
        
        var crawls = WebsiteAuditCrawlExtensions.DeserializeAll(this.MainDatabaseSession.Query<IImmutableList<WebsiteAuditCrawl>>(
            new GetRunningWebsiteAuditCrawlQuery()));

        // Each running crawl gets completion, audited and queued counts from its own process
        // database. When statistics are missing, the stored values stay.
        foreach (var websiteAuditCrawl in crawls)
        {
            var processDatabaseSession = ProcessDatabaseSession.CreateOrGet(websiteAuditCrawl, Logger);
            var process = WebsiteAuditorProcessController.GetStatisticsById(Logger, processDatabaseSession, websiteAuditCrawl, DalrotixConfig);
            if (process != null)
            {
                websiteAuditCrawl.CompletionPercentage = process.Completion;
                if (process.CrawledLog != null)
                {
                    websiteAuditCrawl.NumberOfAuditedUrls = process.CrawledLog.CrawlCount;
                    websiteAuditCrawl.NumberOfQueuedUrls = process.CrawledLog.Scheduled;
                }
            }
        }

        return this.Json(EmptySerializedFields(crawls));
    }

    /// <summary>
    /// Pages through paused crawls with basic UI data; unlike the interrupted list, serialized
    /// fields are kept.
    /// </summary>
    [HttpGet]
    public IActionResult GetPausedWebsiteAuditCrawls()
    {
        int page = Request.GetQueryString("page")!.ToInt();
        int pageSize = Request.GetQueryString("pageSize")!.ToInt();
        
        var crawls = WebsiteAuditCrawlExtensions.DeserializeBasicUIData(this.MainDatabaseSession.Query<IImmutableList<WebsiteAuditCrawl>>(
            new FetchPausedWebsiteAuditCrawlsQuery(pageSize, page)));

        return this.Json(crawls);
    }

    [HttpGet]
    public IActionResult GetPausedWebsiteAuditCrawlsList()
    {
        int page = Request.GetQueryString("page")!.ToInt();
        int pageSize = Request.GetQueryString("pageSize")!.ToInt();

        var crawls = WebsiteAuditCrawlExtensions.DeserializeBasicUIData(this.MainDatabaseSession.Query<IImmutableList<WebsiteAuditCrawlListItem>>(
            new FetchPausedWebsiteAuditCrawlsListQuery(pageSize, page)));

        return this.Json(crawls);
    }

    /// <summary>
    /// Pages through queued crawls with basic UI data, keeping serialized fields.
    /// </summary>
    [HttpGet]
    public IActionResult GetQueuedWebsiteAuditCrawls()
    {
        int page = Request.GetQueryString("page")!.ToInt();
        int pageSize = Request.GetQueryString("pageSize")!.ToInt();
        
        var crawls = WebsiteAuditCrawlExtensions.DeserializeBasicUIData(this.MainDatabaseSession.Query<IImmutableList<WebsiteAuditCrawl>>(
            new FetchQueuedWebsiteAuditCrawlsQuery(pageSize, page)));

        return this.Json(crawls);
    }

    /// <summary>
    /// Pages through interrupted crawls and clears their serialized fields before responding.
    /// </summary>
    [HttpGet]
    public IActionResult GetInterruptedWebsiteAuditCrawls()
    {
        int page = Request.GetQueryString("page")!.ToInt();
        int pageSize = Request.GetQueryString("pageSize")!.ToInt();
        
        var crawls = WebsiteAuditCrawlExtensions.DeserializeBasicUIData(this.MainDatabaseSession.Query<IImmutableList<WebsiteAuditCrawl>>(
            new FetchInterruptedWebsiteAuditCrawlsQuery(pageSize, page)));

        return this.Json(EmptySerializedFields(crawls));
    }
    
    /// <summary>
    /// Returns the count of interrupted crawls. The count query takes no paging arguments.
    /// </summary>
    [HttpGet]
    public IActionResult GetInterruptedWebsiteAuditCrawlCount()
    {
        _ = Request.GetQueryString("page")!.ToInt();
        _ = Request.GetQueryString("pageSize")!.ToInt();
        var count = this.MainDatabaseSession.Query(new GetInterruptedWebsiteAuditCrawlCountQuery());

        return this.Json(count);
    }
    
    /// <summary>
    /// Run-control actions share one shape: a crawl id from the query string, a 400 when it parses
    /// to 0, a user-action log entry, then a status write, a background-service call, or both.
    /// Pause writes PauseRequested and then asks the service to pause the crawl.
    /// </summary>
    [HttpPost]
    public IActionResult Pause()
    {
        int crawlId = Request.GetQueryString("websiteAuditCrawlId")!.ToInt();

        if (crawlId == 0)
        {
            return this.BadRequest();
        }
        
        this.Logger.ForContext<WebsiteAuditorController>()
            .ForContext("WebsiteAuditCrawlId", crawlId)
            .Information("User Action: Pause Audit");
        
        this.UpdateWebsiteAuditStatus(WebsiteAuditorStatus.PauseRequested, crawlId);
        _auditBackgroundServiceController.PauseAudit(crawlId);
        return this.Ok();
    }
    
    /// <summary>
    /// Writes ResumeRequested, which through UpdateWebsiteAuditStatus also clears the stored reason
    /// for stop. It then asks the service to check for new work rather than resuming a specific
    /// crawl.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Resume()
    {
        int crawlId = Request.GetQueryString("websiteAuditCrawlId")!.ToInt();

        if (crawlId == 0)
        {
            return this.BadRequest();
        }
        
        this.Logger.ForContext<WebsiteAuditorController>()
            .ForContext("WebsiteAuditCrawlId", crawlId)
            .Information("User Action: Resume Audit");

        this.UpdateWebsiteAuditStatus(WebsiteAuditorStatus.ResumeRequested, crawlId);
        await _auditBackgroundServiceController.CheckForNewAuditAsync();
        return this.Ok();
    }
    
    /// <summary>
    /// Only writes Queued; no background-service call is made here.
    /// </summary>
    [HttpGet]
    public IActionResult QueueAudit()
    {
        int crawlId = Request.GetQueryString("websiteAuditCrawlId")!.ToInt();

        if (crawlId == 0)
        {
            return this.BadRequest();
        }
        
        this.Logger.ForContext<WebsiteAuditorController>()
            .ForContext("WebsiteAuditCrawlId", crawlId)
            .Information("User Action: Queue Audit");
        
        this.UpdateWebsiteAuditStatus(WebsiteAuditorStatus.Queued, crawlId);

        return this.Ok();
    }
    
    /// <summary>
    /// CancelRequested is written before the service is told, so the stored status already reflects
    /// the request when CancelAudit is called.
    /// </summary>
    [HttpGet]
    public IActionResult Cancel()
    {
        int crawlId = Request.GetQueryString("websiteAuditCrawlId")!.ToInt();

        if (crawlId == 0)
        {
            return this.BadRequest();
        }
        
        this.Logger.ForContext<WebsiteAuditorController>()
            .ForContext("WebsiteAuditCrawlId", crawlId)
            .Information("User Action: Cancel Audit");
        
        this.UpdateWebsiteAuditStatus(WebsiteAuditorStatus.CancelRequested, crawlId);
        _auditBackgroundServiceController.CancelAudit(crawlId);
        return this.Ok();
    }
    
    /// <summary>
    /// Writes StopRequested and then calls StopAudit, in the same order as Cancel.
    /// </summary>
    [HttpGet]
    public IActionResult Stop()
    {
        int crawlId = Request.GetQueryString("websiteAuditCrawlId")!.ToInt();

        if (crawlId == 0)
        {
            return this.BadRequest();
        }
        
        this.Logger.ForContext<WebsiteAuditorController>()
            .ForContext("WebsiteAuditCrawlId", crawlId)
            .Information("User Action: Stop Audit");
        
        this.UpdateWebsiteAuditStatus(WebsiteAuditorStatus.StopRequested, crawlId);
        _auditBackgroundServiceController.StopAudit(crawlId);
        return this.Ok();
    }
    
    /// <summary>
    /// This action and Finish below call the background service without changing the stored status.
    /// </summary>
    [HttpGet]
    public IActionResult StopProcess()
    {
        int crawlId = Request.GetQueryString("websiteAuditCrawlId")!.ToInt();

        if (crawlId == 0)
        {
            return this.BadRequest();
        }
        
        this.Logger.ForContext<WebsiteAuditorController>()
            .ForContext("WebsiteAuditCrawlId", crawlId)
            .Information("User Action: Stop Audit Process");
        
        _auditBackgroundServiceController.StopCurrentAuditProcess(crawlId);
        return this.Ok();
    }
    
    [HttpGet]
    public IActionResult Finish()
    {
        int crawlId = Request.GetQueryString("websiteAuditCrawlId")!.ToInt();

        if (crawlId == 0)
        {
            return this.BadRequest();
        }
        
        this.Logger.ForContext<WebsiteAuditorController>()
            .ForContext("WebsiteAuditCrawlId", crawlId)
            .Information("User Action: Finish Running Audit");
        
        _auditBackgroundServiceController.FinishAudit(crawlId);
        return this.Ok();
    }
    
    /// <summary>
    /// Starts a new audit for an existing project and returns a StartResponse holding the project
    /// and the new crawl.
    /// </summary>
    [HttpPost]
    public IActionResult Start([FromBody] Core.WebsiteAuditor.WebsiteAudit websiteAudit)
    {
        this.Logger.ForContext<WebsiteAuditorController>()
            .ForContext("WebsiteAuditId", websiteAudit.Id)
            .Information("User Action: Start New Audit");
        
        // Convert incoming UTC DateTime to local time
        if (websiteAudit.ScheduledDateTime.HasValue && websiteAudit.ScheduledDateTime.Value.Kind == DateTimeKind.Utc)
        {
            websiteAudit.ScheduledDateTime = websiteAudit.ScheduledDateTime.Value.ToLocalTime();
        }

        // The creation result carries the project, the new crawl and any error message.
        var creationResult = _websiteAuditManager.CreateAuditForExistingProject(websiteAudit);

        // Return JSON for starting a process
        var response = new StartResponse(creationResult.WebsiteAudit, creationResult.WebsiteAuditCrawl);

        // On error the response still has status 200; IsSuccess, IsError and ErrorMessage carry
        // the failure to the client.
        if (creationResult.IsError)
        {
            response.IsSuccess = false;
            response.IsError = true;
            response.ErrorMessage = creationResult.ErrorMessage;
        }
        
        return this.Json(response);
    }

    /// <summary>
    /// Hands a crawl to WebsiteAuditManager.ReAuditFailed and then asks the background service to
    /// look for work. An id of 0 is a 400, and a crawl whose cloud archive is in progress gives
    /// 409.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> ReAuditFailedUrls()
    {
        var websiteAuditCrawlId = Request.GetQueryString("websiteAuditCrawlId")!.ToInt();

        if (websiteAuditCrawlId == 0)
        {
            return this.BadRequest();
        }
        
        this.Logger.ForContext<WebsiteAuditorController>()
            .ForContext("WebsiteAuditCrawlId", websiteAuditCrawlId)
            .Information("User Action: Re-audit Failed URLs");
        
        var websiteAuditCrawl = this.GetWebsiteAuditCrawlById(websiteAuditCrawlId);

        if (websiteAuditCrawl.CloudArchiveState == CloudArchiveState.Archiving)
        {
            Logger.Warning("Blocked - WebsiteAuditCrawlId {WebsiteAuditCrawlId} is being archived", websiteAuditCrawlId);
            return Conflict("Cannot modify audit while archiving is in progress. Please try again later.");
        }

        WebsiteAuditManager.ReAuditFailed(Logger, MainDatabaseSession, websiteAuditCrawl, DalrotixConfig);
        await _auditBackgroundServiceController.CheckForNewAuditAsync();
        return this.Ok();
    }

    /// <summary>
    /// Reopens a crawl for another pass. It resets its progress, completion, state and statistics
    /// while keeping parsed sitemaps, sets ResumeRequested and then wakes the background service.
    /// Any exception gives an empty problem response.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> ReFinishAudit()
    {
        int websiteAuditCrawlId = 0;

        try
        {
            websiteAuditCrawlId = Request.GetQueryString("websiteAuditCrawlId")!.ToInt();

            if (websiteAuditCrawlId == 0)
            {
                return this.BadRequest();
            }

            Logger.Information("User Action: Refinishing Audit {WebsiteAuditCrawlId}", websiteAuditCrawlId);

            var websiteAuditCrawl = this.GetWebsiteAuditCrawlById(websiteAuditCrawlId);

            if (websiteAuditCrawl.CloudArchiveState == CloudArchiveState.Archiving)
            {
                Logger.Warning("Blocked - WebsiteAuditCrawlId {WebsiteAuditCrawlId} is being archived", websiteAuditCrawlId);
                return Conflict("Cannot modify audit while archiving is in progress. Please try again later.");
            }

            // For the resume
            websiteAuditCrawl.SavedStatusAt = DateTime.Now;
            // The crawl goes to ResumeRequested with scheduling off and ReAuditFailedUrls set, and
            // is saved in that state before CheckForNewAuditAsync runs at the end.
            websiteAuditCrawl.Status = WebsiteAuditorStatus.ResumeRequested;
            websiteAuditCrawl.Scheduled = false;
            websiteAuditCrawl.ReAuditFailedUrls = true;
            
            // Grab progress so that we can conserve crawled discovered sitemaps if downloaded etc
            var prevSitemapProgress = websiteAuditCrawl.WebsiteAuditProgress.ParsedXmlSitemaps;
            // The sitemap list is copied before ResetStates and assigned back after it, so it
            // survives the reset whatever ResetStates does to it.
            websiteAuditCrawl.WebsiteAuditProgress.ResetStates();
            websiteAuditCrawl.WebsiteAuditProgress.ParsedXmlSitemaps = prevSitemapProgress;
            
            // Reset this to zero otherwise the website audit will finish immediately!
            websiteAuditCrawl.ProcessCompletion = 0;
            // CompletionPercentage, State and the serialized statistics are cleared together with
            // ProcessCompletion.
            websiteAuditCrawl.CompletionPercentage = 0;
            websiteAuditCrawl.State = null;
            websiteAuditCrawl.SerializedJobProcessStatistics = null;
        
            // A new crawled log is built from the crawl and the cloud flag and replaces the
            // previous one before the save.
            var logFactoryOptions = CrawledLogFactoryOptions.Create(websiteAuditCrawl, this.IsCloud);
            websiteAuditCrawl.CrawledLog = CrawledLogFactory.Create(Logger, logFactoryOptions, DalrotixConfig);
            
            // Remove the current reason for stop on process data, as well as the reason for stop on main process data.
            var processDatabaseSession = ProcessDatabaseSession.CreateOrGet(websiteAuditCrawl, Logger);
            // Statistics are deleted in the crawl's own process database, and the reason for stop
            // is removed in the main database. Both happen before the crawl row is saved.
            processDatabaseSession.ExecuteCommand(new DeleteProcessStatisticsCommand());
            this.MainDatabaseSession.ExecuteCommand(new RemoveReasonForStopCommand(websiteAuditCrawl));

            websiteAuditCrawl.Serialize();
            this.MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl));

            // When statistics for this crawl are cached, their JobStatus becomes 'Resuming', so
            // readers of the cache stop seeing the previous state.
            var process = WebsiteAuditorProcessStatisticsCache.Get(websiteAuditCrawl.Id);
            if (process != null)
            {
                process.JobStatus = "Resuming";
                WebsiteAuditorProcessStatisticsCache.Update(websiteAuditCrawl.Id, process);
            }


            await _auditBackgroundServiceController.CheckForNewAuditAsync();
            return this.Ok();
        }
        catch (Exception e)
        {
            this.Logger.ForContext<WebsiteAuditorController>()
                .ForContext("WebsiteAuditCrawlId", websiteAuditCrawlId)
                .Error(e, "Refinish Audit Error");
            
            return this.Problem();
        }
    }

    /// <summary>
    /// Turns an imported crawl into a project through WebsiteAuditImporter.ConvertToProject. The
    /// projectName query value is passed on even when it is missing.
    /// </summary>
    [HttpGet]
    public IActionResult CreateProjectFromImportedAudit()
    {
        var id = 0;
        
        try
        {
            id = Request.GetQueryString("websiteAuditCrawlId")!.ToInt();

            var projectName = Request.GetQueryString("projectName");
            
            // An id of 0 is logged together with the raw query value and refused with 400.
            if (id == 0)
            {
                Logger.Warning("Convert import to project called without a usable WebsiteAuditCrawlId for UserId {UserId}, RawWebsiteAuditCrawlId {RawWebsiteAuditCrawlId}",
                    Settings.UserId,
                    Request.GetQueryString("websiteAuditCrawlId"));
                
                return this.BadRequest();
            }

            WebsiteAuditImporter importer = new WebsiteAuditImporter();
            importer.ConvertToProject(id, projectName!);
            return Ok();
        }
        catch (Exception e)
        {
            Logger.Error(e, "Error converting import to project for WebsiteAuditCrawlId {WebsiteAuditCrawlId}", id);
        }
        
        return this.Problem("Error Converting Import to Project");
    }

    /// <summary>
    /// Returns a new project preset from user settings and the license. When the data directory
    /// does not exist, its path is set on the project alongside the false existence flag.
    /// </summary>
    [HttpGet]
    public IActionResult GetEmptyWebsiteAudit()
    {
        var websiteAudit = CreateEmptyWebsiteAudit();
        
        websiteAudit.DataDirectoryPathExists = Directory.Exists(DataDirectories.DataDirectory);

        if (!websiteAudit.DataDirectoryPathExists)
        {
            websiteAudit.DataDirectoryPath = DataDirectories.DataDirectory;
        }

        return this.Json(websiteAudit);
    }

    /// <summary>
    /// Builds an unsaved project. It applies NewWebsiteAuditDefaults from the user's settings, then
    /// license-tier limits, then the export-all choice and Google Sheets export-type sync.
    /// </summary>
    private WebsiteAudit CreateEmptyWebsiteAudit()
    {
        var websiteAudit = new WebsiteAudit();
        var settings = this.Settings;

        NewWebsiteAuditDefaults.Apply(websiteAudit.Settings, settings);

        var license = this.LicenseClientContext.GetSubscriptionLicense();
        // A missing license is treated like Lite: Lite defaults, 10000-URL limits for both Google
        // Analytics and Search Console, and 4 threads at 4 URLs per second.
        if (license == null || license.Type == LicenseType.Lite)
        {
            websiteAudit.Settings.SetLiteDefaults();
            websiteAudit.Settings.GoogleAnalyticsUrlLimit = 10000;
            websiteAudit.Settings.GoogleSearchConsoleUrlLimit = 10000;
            websiteAudit.Settings.MaximumNumberThreads = 4;
            websiteAudit.Settings.MaximumNumberUrlsPerSecond = 4;
        }
        else if (license.Type == LicenseType.Server)
        {
            // Server licenses raise the page cap to 5,000,000 and use 5 threads at 5 URLs per
            // second. Every other license gets 5 and 5, with the page cap left as the defaults set
            // it.
            websiteAudit.Settings.MaximumPagesToCrawl = 5_000_000;
            websiteAudit.Settings.MaximumNumberThreads = 5;
            websiteAudit.Settings.MaximumNumberUrlsPerSecond = 5;
        }
        else
        {
            websiteAudit.Settings.MaximumNumberThreads = 5;
            websiteAudit.Settings.MaximumNumberUrlsPerSecond = 5;
        }

        // ExportAllReports is copied from user settings after the license branch, so no tier
        // overrides it.
        websiteAudit.Settings.ExportAllReports = settings.ExportAllWebsiteAuditReports;
        websiteAudit.Settings.GoogleSheetsSettings.SyncExportTypes();

        return websiteAudit;
    }
    
    /// <summary>
    /// Fills empty user-agent, custom user-agent, custom bot user-agent and accept-language fields
    /// of a project from the user's settings. A field that already has a value, or a setting that
    /// is empty, leaves that field unchanged.
    /// </summary>
    private void UpdateDefaultWebsiteAuditSettings(WebsiteAudit websiteAudit)
    {
        var settings = this.Settings;

        if (websiteAudit.Settings.UserAgentString.IsNullOrEmpty()
            && settings.DefaultUserAgent.IsNotNullOrEmpty())
        {
            websiteAudit.Settings.UserAgentString = settings.DefaultUserAgent;
        }

        if (websiteAudit.Settings.CustomUserAgent.IsNullOrEmpty()
            && settings.CustomUserAgent.IsNotNullOrEmpty())
        {
            websiteAudit.Settings.CustomUserAgent = settings.CustomUserAgent;
        }

        if (websiteAudit.Settings.CustomBotUserAgent.IsNullOrEmpty()
            && settings.CustomBotUserAgent.IsNotNullOrEmpty())
        {
            websiteAudit.Settings.CustomBotUserAgent = settings.CustomBotUserAgent;
        }

        if (websiteAudit.Settings.AcceptLanguage.IsNullOrEmpty()
            && settings.DefaultAcceptLanguage.IsNotNullOrEmpty())
        {
            websiteAudit.Settings.AcceptLanguage = settings.DefaultAcceptLanguage;
        }
    }

    /// <summary>
    /// Saves an uploaded URL list or sitemap file into the per-day Uploads folder and returns its
    /// full path as plain text. It uses the same name cleaning, colon rule, root check and
    /// overwrite rule as UploadAuditImportFile.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> UploadUrlListOrSitemapFile()
    {
        var files = HttpContext.Request.Form.Files;

        if (files.Count > 0)
        {        
            var destFolder = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            var uploadsDirectory = Path.Combine(DataDirectories.DataDirectory, "Uploads", destFolder);
            uploadsDirectory.EnsureDirectoryExists();
            
            // At most one file is saved. The first non-empty file either returns its path or
            // returns an error, and empty files are skipped. If every file is empty, the 'no
            // files' response at the end is returned.
            foreach (var file in files)
            {
                try
                {
                    if (file.Length <= 0)
                    {
                        Logger.Warning("Uploaded file was empty {FileName}", file.FileName);
                        continue;
                    }

                    string fileName = file.FileName;

                    if (fileName.StartsWith('"') && fileName.EndsWith('"'))
                    {
                        // Strip quotes in case.
                        fileName = fileName.Trim('\"');
                    }

                    if (fileName.Contains("/") || fileName.Contains("\\"))
                    {
                        // Strip anything marked to be a folder path, we don't want to include this
                        fileName = Path.GetFileName(fileName);
                    }

                    // .csv and .txt are URL lists, and .xml and .gz are sitemaps. Matching is
                    // ordinal, so upper-case extensions are refused. Both kinds are stored the
                    // same way.
                    var isList = fileName.EndsWith(".csv", StringComparison.Ordinal)
                            || fileName.EndsWith(".txt", StringComparison.Ordinal);

                    var isSitemap = fileName.EndsWith(".xml", StringComparison.Ordinal)
                                 || fileName.EndsWith(".gz", StringComparison.Ordinal);

                    if (!isList && !isSitemap)
                    {
                        Logger.Warning("File upload failed. Incorrect file extension: {FileName}", fileName);
                        return Problem("File upload failed. Incorrect file extension " + fileName);
                    }

                    // Here the extension is checked before the colon test, the reverse of the
                    // order in UploadAuditImportFile.
                    if (OperatingSystem.IsWindows() && fileName.Contains(':'))
                    {
                        Logger.Warning("Rejected filename containing colon on Windows: {FileName}", fileName);
                        return BadRequest("Invalid filename");
                    }

                    var filePath = Path.Combine(uploadsDirectory, fileName);
                    if (!PathSecurity.TryResolveWithinRoot(filePath, uploadsDirectory, out filePath))
                    {
                        Logger.Warning("Rejected upload path outside upload root: {FileName}", fileName);
                        return BadRequest("Invalid filename");
                    }

                    if (System.IO.File.Exists(filePath))
                    {
                        System.IO.File.Delete(filePath);
                    }

                    // After the copy the response is the resolved full path as plain text, not
                    // JSON.
                    await using (var stream = System.IO.File.Create(filePath))
                    {
                        await file.CopyToAsync(stream, HttpContext.RequestAborted);
                    }

                    // Return updated file path
                    return this.Content(filePath);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "An error occurred whilst processing uploaded file: {FileName}", file.FileName);
                    return Problem("Error processing URL list");
                }
            }
        }
        
        Logger.Warning("No files found in HttpContext.Form for UserId {UserId}", Settings.UserId);
        return Problem("Uploading URL list failed as no files where found");
    }
    
    /// <summary>
    /// Runs a pre-audit check on a form-posted URL and attaches any project already stored for that
    /// URL. Every outcome, including errors, is returned as a 200 JSON CheckUrlResponse.
    /// </summary>
    [HttpPost]
    public IActionResult CheckUrlStatus([FromForm] IFormCollection form)
    {
        var checkUrlResponse = new CheckUrlResponse();
        checkUrlResponse.PreAuditResults = new PreAuditResults();
        
        // Without a subscription license, PreAuditResults carries Status 'Error' and a message,
        // and no check runs.
        this.License = LicenseClientContext.GetSubscriptionLicense();
        if (this.License == null)
        {
            checkUrlResponse.PreAuditResults = new PreAuditResults();
            checkUrlResponse.PreAuditResults.Status = "Error";
            checkUrlResponse.PreAuditResults.Message = "Dalrotix License invalid or missing. Please logout and log back in again.";
            
            Logger.Warning("License is missing subscription or user id for UserId {UserId}", Settings.UserId);
            
            return this.Json(checkUrlResponse);
        }

        string url = string.Empty; 
        try
        {
            url = form["url"]!;
            bool crawlOutsideFolder = StringExtensions.ToBool(form["crawlOutsideFolder"]);
            var originalUrl = UriHelper.TryCreate(url);

            var webRequesterConfig = Dalrotix.Core.Http.WebRequesterConfig.Create(this.Settings);
            webRequesterConfig.HttpUsername = form["httpUsername"]!;
            webRequesterConfig.HttpPassword = form["httpPassword"]!;
            // Basic authentication is enabled only when both the username and the password are
            // non-empty.
            webRequesterConfig.IsHttpAuthenticationEnabled = webRequesterConfig.HttpUsername.IsNotNullOrEmpty() &&
                                                             webRequesterConfig.HttpPassword.IsNotNullOrEmpty();

            // The URI cache is rooted at the entered URL's root, domain and TLD, with no subdomain
            // decision maker and with fragments kept.
            var uriCacheOptions = new UriCacheOptions
            {
                SubdomainDecisionMaker = null,
                RootUri = UriHelper.ToRootUri(originalUrl),
                DomainUrl = UriHelper.ToDomainUrl(originalUrl),
                DomainTld = UriHelper.Tld(originalUrl),
                IncludeFragment = true
            };

            var uriCache = new UriCache(uriCacheOptions, Logger);

            PreAuditChecker checker = new PreAuditChecker(uriCache, Logger, originalUrl, crawlOutsideFolder, webRequesterConfig);

            checkUrlResponse.PreAuditResults = checker.Analyze();
            // If we get to this point, this site likely requires cookies for any user
            checkUrlResponse.PreAuditResults.RequiresCookies = true;

            // Show the user what we've saved for them, if anything
            string? urlCheck = originalUrl?.OriginalUrl();

            // When the path and query is just '/', the last character of the original-URL string
            // is dropped before the lookup. A value ending in '/' is therefore searched for
            // without it.
            if (string.Equals(originalUrl.PathAndQuery, "/", StringComparison.OrdinalIgnoreCase))
            {
                // Passing globe URL... this is much harder to query when it's being cleaned up.
                urlCheck = urlCheck![..^1];
            }

            // The stored project for this URL, if any, is attached with every serialized part
            // deserialized.
            checkUrlResponse.WebsiteAudit = this.MainDatabaseSession.Query<WebsiteAudit>(
                new GetWebsiteAuditByUrlQuery(urlCheck.Trim()))?.DeserializeAll();
        }
        catch (Exception ex)
        {
            // Exceptions become Status 'InternalError' with the exception message, still inside a
            // 200 JSON response.
            Logger.Error(ex, "Error during CheckUrlStatus for Url {Url}", url);
            checkUrlResponse.PreAuditResults = new PreAuditResults();
            checkUrlResponse.PreAuditResults.Status = "InternalError";
            checkUrlResponse.PreAuditResults.Message = ex.Message;
        }

        // Return JSON
        return Json(checkUrlResponse);
    }
    
    /// <summary>
    /// Builds the per-audit web-request config from a PreAuditRequest, wiring HTTP Basic auth,
    /// cookie sending and custom headers.
    /// </summary>
    internal static WebRequesterConfig CreatePreAuditConfig(PreAuditRequest preAuditRequest, Settings settings)
    {
        var webRequesterConfig = WebRequesterConfig.Create(settings);
        webRequesterConfig.HttpUsername = preAuditRequest.HttpUsername;
        webRequesterConfig.HttpPassword = preAuditRequest.HttpPassword;
        webRequesterConfig.HttpAuthType = preAuditRequest.HttpAuthType;
        // A username without a password, or the reverse, leaves authentication off while both
        // values stay on the config.
        webRequesterConfig.IsHttpAuthenticationEnabled = webRequesterConfig.HttpUsername.IsNotNullOrEmpty()
                                                         && webRequesterConfig.HttpPassword.IsNotNullOrEmpty();
        webRequesterConfig.EnableCookies = preAuditRequest.SendsSavedCookies;
        webRequesterConfig.CustomHeaders = preAuditRequest.CustomHeaders;
        return webRequesterConfig;
    }

    /// <summary>
    /// Checks a URL before an audit and prepares the project the client will edit. It loads an
    /// existing project or builds a new one, aligns user agent, language, spell-check dictionary,
    /// JS rendering timeout, name and start URL, and saves some corrections. Errors are reported
    /// inside a 200 JSON response.
    /// </summary>
    [HttpPost]
    public IActionResult PreAudit(PreAuditRequest preAuditRequest)
    {
        Logger.Information("Starting PreAudit check...");
        var checkUrlResponse = new CheckUrlResponse();
        checkUrlResponse.PreAuditResults = new PreAuditResults();
        
        var license = LicenseClientContext.GetSubscriptionLicense();
        if (license == null)
        {
            Logger.Warning("PreAudit failed - license is missing subscription or user id for UserId {UserId}", Settings.UserId);
            checkUrlResponse.PreAuditResults = new PreAuditResults();
            checkUrlResponse.PreAuditResults.Status = "Error";
            checkUrlResponse.PreAuditResults.Message = "Dalrotix License invalid or missing. Please logout and log back in again.";
            return Json(checkUrlResponse);
        }

        try
        {
            Logger.Information("Starting preaudit for URL: {Url}", preAuditRequest.Url);
            var originalUrl = UriHelper.TryCreate(preAuditRequest.Url);
            
            var webRequesterConfig = CreatePreAuditConfig(preAuditRequest, this.Settings);
            
            this.License = LicenseClientContext.GetSubscriptionLicense();
            // The host test is a case-insensitive substring match, so any host containing the
            // restricted string is caught, including subdomains. Only Ninja and Server licenses
            // pass it.
            if (originalUrl!.Host.IndexOf("dalrotix.com", StringComparison.OrdinalIgnoreCase) > -1 &&
                License!.Type is not (LicenseType.Ninja or LicenseType.Server))
            {
                Logger.Warning("Attempt to audit restricted dalrotix.com URL with non-Ninja/Server license");
                // Do not crawl dalrotix.com
                checkUrlResponse.PreAuditResults = new PreAuditResults();
                checkUrlResponse.PreAuditResults.Status = "Error";
                checkUrlResponse.PreAuditResults.Message = "This site cannot be audited, it is a restricted URL!";
            }
            else
            {   
                WebsiteAudit? existingWebsiteAudit = null;
                
                // If editing existing website audit, get here for UA, etc.
                if (preAuditRequest.WebsiteAuditId > 0)
                {
                    var db = new WebsiteAuditManager(Logger, DalrotixConfig);
                    var websiteAuditSyncResult = db.GetSyncedWebsiteAudit(preAuditRequest.WebsiteAuditId);
                    existingWebsiteAudit = websiteAuditSyncResult?.WebsiteAudit;
                }
                
                // IMPORTANT: Provide a fixed user agent
                string defaultUA = !string.IsNullOrEmpty(preAuditRequest.DefaultUserAgent) 
                    ? preAuditRequest.DefaultUserAgent 
                    : webRequesterConfig.UserAgentString;
                string defaultLanguage = !string.IsNullOrEmpty(preAuditRequest.DefaultAcceptLanguage) 
                    ? preAuditRequest.DefaultAcceptLanguage 
                    : webRequesterConfig.AcceptLanguage!;

                // The requester config gets the user agent after UserAgentFixer, while defaultUA
                // itself, unfixed, is what later goes into the project settings.
                webRequesterConfig.UserAgentString = UserAgentFixer.FixUserAgent(defaultUA);
                webRequesterConfig.AcceptLanguage = defaultLanguage;

                var uriCacheOptions = new UriCacheOptions
                {
                    SubdomainDecisionMaker = null,
                    RootUri = UriHelper.ToRootUri(originalUrl!),
                    DomainUrl = UriHelper.ToDomainUrl(originalUrl!),
                    DomainTld = UriHelper.Tld(originalUrl!),
                    IncludeFragment = true
                };
                var uriCache = new UriCache(uriCacheOptions, Logger);

                Logger.Information("Running preaudit check analysis");
                PreAuditChecker checker = new PreAuditChecker(uriCache, Logger, originalUrl, preAuditRequest.CrawlOutsideFolder, webRequesterConfig);
                // Analyze receives the existing project, or null when none was loaded.
                checkUrlResponse.PreAuditResults = checker.Analyze(existingWebsiteAudit);

                // Everything below runs only for status 200. Other codes leave the response
                // without a project unless one is already attached.
                if (checkUrlResponse.PreAuditResults.StatusCode == 200)
                {
                    Logger.Information("Preaudit check successful with 200 status code");
                    
                    if (preAuditRequest.WebsiteAuditId > 0)
                    {
                        checkUrlResponse.WebsiteAudit = existingWebsiteAudit;
                    }

                    // A new project is built when no id was given or when the id matched nothing.
                    if (checkUrlResponse.WebsiteAudit == null)
                    {
                        // New!                      
                        checkUrlResponse.WebsiteAudit = CreateEmptyWebsiteAudit();
                        checkUrlResponse.WebsiteAudit.Settings.UserAgentString = defaultUA;
                        checkUrlResponse.WebsiteAudit.Settings.AcceptLanguage = defaultLanguage;
                        CrawlerHelper.SetDefaults(checkUrlResponse.WebsiteAudit.Settings);

                        // The Shopify change is saved only for a project that already has an id.
                        if (CrawlerHelper.ExtractShopifyHeaders(checkUrlResponse.WebsiteAudit) &&
                            checkUrlResponse.WebsiteAudit.Id > 0)
                        {
                            Logger.Information("Shopify custom headers extracted and updated");
                            this.MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(checkUrlResponse.WebsiteAudit));
                        }
                        
                        // If Lite then need to update some settings
                        if (license.Type == LicenseType.Lite)
                        {
                            checkUrlResponse.WebsiteAudit.Settings.SetLiteDefaults();
                        }
                        
                        // Small amount of work to just remove the poor practice links from the results
                        if (checkUrlResponse.PreAuditResults.IsWordpress)
                        {
                            // When PreAuditResults.IsWordpress is set, three exclusion patterns,
                            // one per line, are set for reply, return and comment query URLs.
                            checkUrlResponse.WebsiteAudit.Settings.ExcludedUrlList = "/*?*reply\n/*?*return\n/*?*comment\n";
                        }
                    }
                    else
                    {
                        // Make sure to update settings on record so that we will be able to access this at a later time
                        CrawlerHelper.SetDefaults(checkUrlResponse.WebsiteAudit.Settings);

                        if (CrawlerHelper.ExtractShopifyHeaders(checkUrlResponse.WebsiteAudit) &&
                            checkUrlResponse.WebsiteAudit.Id > 0)
                        {
                            Logger.Information("Shopify custom headers extracted and updated");
                            this.MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(checkUrlResponse.WebsiteAudit));
                        }

                        // If Lite then need to update some settings
                        if (license.Type == LicenseType.Lite)
                        {
                            checkUrlResponse.WebsiteAudit.Settings.SetLiteDefaults();
                        }

                        // Needed to prevent the user from loading an old audit and not aware that the UA has been changed
                        // because we shorten them!
                        checkUrlResponse.WebsiteAudit.Settings.UserAgentString = defaultUA;
                        checkUrlResponse.WebsiteAudit.Settings.AcceptLanguage = defaultLanguage;

                        // Backwards compat
                        this.UpdateDefaultWebsiteAuditSettings(checkUrlResponse.WebsiteAudit);
                        
                        // Edge case where ProjectSettings were incomplete deserialized and Url is not set, navigate on webview will NOT show pre-URL, set it here.
                        if (checkUrlResponse.WebsiteAudit.Settings.Url.IsNullOrEmpty())
                        {
                            // When the project's settings have no URL, the latest crawl's settings
                            // replace them wholesale and the project is saved.
                            var websiteAuditCrawl = this.GetWebsiteAuditCrawlById(checkUrlResponse.WebsiteAudit.LatestWebsiteAuditCrawlId);
                            checkUrlResponse.WebsiteAudit.Settings = websiteAuditCrawl!.Settings;
                            checkUrlResponse.WebsiteAudit.Serialize();
                            this.MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(checkUrlResponse.WebsiteAudit));
                        }
                    }

                    // A missing spell-checker code is derived from the accept language, with that
                    // language set to en-US when it is empty too; the resulting language is passed
                    // to GetNearestDictionary.
                    if (checkUrlResponse.WebsiteAudit.Settings.SpellCheckerLanguageCode.IsNullOrEmpty())
                    {
                        // Assign default
                        var lang = checkUrlResponse.WebsiteAudit.Settings.AcceptLanguage.IsNullOrEmpty() ? "en-US" : checkUrlResponse.WebsiteAudit.Settings.AcceptLanguage!;
                        checkUrlResponse.WebsiteAudit.Settings.AcceptLanguage = lang;
                        checkUrlResponse.WebsiteAudit.Settings.SpellCheckerLanguageCode = Dalrotix.Analysers.SpellChecker.SpellingChecker.GetNearestDictionary(lang);
                    }

                    // Override any timeout for JS rendering if detected

                    if (checkUrlResponse.PreAuditResults.JavaScriptRendering && checkUrlResponse.WebsiteAudit.Id == 0)
                    {
                        // Only projects with Id 0 get a rendering timeout here: 5 when a framework
                        // name was detected, otherwise 1.
                        if (checkUrlResponse.PreAuditResults.JavaScriptRenderingFramework.IsNotNullOrEmpty())
                        {
                            checkUrlResponse.WebsiteAudit.Settings.JavaScriptRenderingTimeout = 5;
                        }
                        else
                        {
                            checkUrlResponse.WebsiteAudit.Settings.JavaScriptRenderingTimeout = 1;
                        }
                    }
                    
                    // Update the name if necessary
                    if (!string.IsNullOrEmpty(preAuditRequest.Name))
                    {
                        checkUrlResponse.WebsiteAudit.Name = preAuditRequest.Name;
                    }

                    // We need to navigate to the redirected Url if provided
                    var auditUrl = ShopifyCrawlDefaults.ResolveAuditUrlAfterRedirect(
                        preAuditRequest.Url,
                        checkUrlResponse.PreAuditResults.RedirectedUrl);

                    // ResolveAuditUrlAfterRedirect picks the start URL from the entered and
                    // redirected URLs. This branch only chooses the log message, and the project
                    // URL is set from auditUrl either way.
                    if (!string.IsNullOrEmpty(checkUrlResponse.PreAuditResults.RedirectedUrl))
                    {
                        if (ShopifyCrawlDefaults.IsPasswordGateRedirect(checkUrlResponse.PreAuditResults.RedirectedUrl))
                        {
                            Logger.Information("Redirect landed on the storefront password gate at {RedirectedUrl}; starting from {ResolvedUrl}", checkUrlResponse.PreAuditResults.RedirectedUrl, auditUrl);
                        }
                        else
                        {
                            Logger.Information("URL was redirected to: {RedirectedUrl}", auditUrl);
                        }
                    }
                    
                    checkUrlResponse.WebsiteAudit.Url = auditUrl;
                }
                else if (checkUrlResponse.WebsiteAudit?.Settings != null)
                {
                    // For other status codes, the user agent and language are set only when a
                    // project with settings is already attached.
                    Logger.Warning("Non-200 status code received: {StatusCode}", checkUrlResponse.PreAuditResults.StatusCode);
                    checkUrlResponse.WebsiteAudit.Settings.UserAgentString = defaultUA;
                    checkUrlResponse.WebsiteAudit.Settings.AcceptLanguage = defaultLanguage;
                }
            }
        }
        catch (Exception ex)
        {
            // Failures become Status 'InternalError' with the exception message, and the URL is
            // read null-safely for the log.
            Logger.Error(ex, "Error during PreAudit for Url {Url}", preAuditRequest?.Url);
            checkUrlResponse.PreAuditResults = new PreAuditResults();
            checkUrlResponse.PreAuditResults.Status = "InternalError";
            checkUrlResponse.PreAuditResults.Message = ex.Message;
        }

        Logger.Information("PreAudit completed");
        // Return JSON
        return Json(checkUrlResponse);
    }

    /// <summary>
    /// Checks whether the entered host resolves and responds, using the requested user agent,
    /// language, headers, device type and optional cookies. When form authentication is requested,
    /// it also stores the supplied cookies in the cookie jar.
    /// </summary>
    [HttpPost]
    public IActionResult CheckHostResolution([FromBody] CheckHostResolutionRequest request)
    {
        try
        {
            var webRequesterConfig = Dalrotix.Core.Http.WebRequesterConfig.Create(this.Settings);
            webRequesterConfig.UserAgentString = UserAgentFixer.FixUserAgent(request.DefaultUserAgent);
            webRequesterConfig.AcceptLanguage = request.DefaultAcceptLanguage;
            webRequesterConfig.EnableCookies = request.RequiresFormAuthentication;
            webRequesterConfig.CustomHeaders = request.CustomHeaders;

            CookieCollection? cookieCollection = null;
            // Supplying cookies turns cookies on even when form authentication was not requested.
            if (request.Cookies.HasItems())
            {
                webRequesterConfig.EnableCookies = true;
                cookieCollection = BuildCookieCollectionFromElectronCookies(request.Cookies);
            }

            this.License = LicenseClientContext.GetSubscriptionLicense();
            var checker = new NewProjectHostResolutionChecker(Logger, webRequesterConfig, request.DeviceType);
            var result = checker.CheckResolutionStatus(request.Url!, cookieCollection, this.HttpContext.RequestAborted);

            // With form authentication requested, the jar's cookies for the URL are deleted and
            // the supplied ones added. When none were sent, cookieCollection is null and is passed
            // on as such.
            if (request.RequiresFormAuthentication)
            {
                // If we get to this point, this site likely requires cookies for any user
                result.RequiresCookies = true;

                // When the user has also selected "has form login" then we
                // can add the cookies here so we can crawl the entire site
                var detectedUri = UriHelper.TryCreate(request.Url);
                
                // Delete & existing and add currently selected Cookies
                CookieJar.DeleteCookies(detectedUri);
                CookieJar.AddCookies(detectedUri, cookieCollection);
            }

            return Json(result);
        }
        catch (Exception ex)
        {
            // On failure the response is the JSON value false instead of a result object, so
            // callers receive one of two shapes.
            Logger.Error(ex, "CheckHostResolution failed for Url {Url}", request?.Url);
        }

        return Json(false);
    }
    
    /// <summary>
    /// Converts cookies posted in the client's ElectronCookie format into a System.Net
    /// CookieCollection, one Cookie per entry, dropping entries that fail to convert.
    /// </summary>
    internal static CookieCollection BuildCookieCollectionFromElectronCookies(List<ElectronCookie> cookies)
    {
        var cookieCollection = new CookieCollection();

        foreach (var cookie in cookies)
        {
            try
            {
                var sideBarCookie = new Cookie();
                
                if (cookie.expirationDate != null)
                {
                    // This is a Unix timestamp in seconds
                    sideBarCookie.Expires = cookie.expirationDate.Value.ToDateTimeFromEpoch();
                }
                
                // ToUpper followed by an ordinal comparison makes 'true', 'True' and 'TRUE' all
                // count. Any other text, such as '1', counts as false, and a null string throws
                // and drops the cookie.
                sideBarCookie.HttpOnly = string.Equals(cookie.httpOnly.ToUpper(), "TRUE", StringComparison.Ordinal);
                sideBarCookie.Name = cookie.name;
                sideBarCookie.Path = cookie.path;
                sideBarCookie.Secure = string.Equals(cookie.secure.ToUpper(), "TRUE", StringComparison.Ordinal);
                sideBarCookie.Value = cookie.value;
                sideBarCookie.Domain = cookie.domain;
                
                // A cookie the Cookie setters reject, such as one with an empty name, throws
                // before this Add and is skipped, while the others are still added.
                cookieCollection.Add(sideBarCookie);
            }
            catch
            {
                // When cookies are in the wrong format, we just swallow them
            }
        }

        return cookieCollection;
    }

    /// <summary>
    /// Fetches robots.txt relative to the posted project URL and returns its contents and status.
    /// </summary>
    [HttpPost]
    public IActionResult RobotTxtContents([FromBody] WebsiteAudit websiteAudit)
    {
        var robotsTxtContentsResponse = new RobotsTxtContentsResponse();
        
        try
        {
            var originalUrl = UriHelper.TryCreate(websiteAudit.Url!);
            var robotsUri = UriHelper.TryCreate("robots.txt", originalUrl)!;
            // This config is built without user settings; only the project's HTTP credentials are
            // copied in.
            var webRequesterConfig = Dalrotix.Core.Http.WebRequesterConfig.Create();
            webRequesterConfig.HttpUsername = websiteAudit.Settings.HttpUsername;
            webRequesterConfig.HttpPassword = websiteAudit.Settings.HttpPassword;
            
            var content = Dalrotix.Core.Http.HttpRequester.GetString(robotsUri, webRequesterConfig);
            robotsTxtContentsResponse.Contents = content.Content;
            // Status is the text form of the status code. Any exception yields Status 'Error' with
            // no contents.
            robotsTxtContentsResponse.Status = content.StatusCode.ToString();
        }
        catch
        {
            robotsTxtContentsResponse.Status = "Error";
        }

        // Return JSON
        return Json(robotsTxtContentsResponse);
    }

    /// <summary>
    /// Builds an HTML comparison report of two crawls and returns it through HtmlResult rather than
    /// as JSON.
    /// </summary>
    [HttpPost]
    public IActionResult CompareCrawls([FromBody] CrawlCompareRequest crawlCompareRequest)
    {
        var builder = new CompareAuditReportBuilder();
        return HtmlResult(builder.Build(crawlCompareRequest.WebsiteAuditCrawlIdOne, crawlCompareRequest.WebsiteAuditCrawlIdTwo, true));
    }
    
    /// <summary>
    /// Loads a crawl, sets its status and SavedStatusAt, and saves it. This is the shared status
    /// write used by the run-control actions.
    /// </summary>
    private void UpdateWebsiteAuditStatus(WebsiteAuditorStatus auditStatus, long websiteAuditCrawlId)
    {
        var websiteAuditCrawl = GetWebsiteAuditCrawlById(websiteAuditCrawlId);
        websiteAuditCrawl.Status = auditStatus;
        websiteAuditCrawl.SavedStatusAt = DateTime.Now;

        // Resume statuses clear the reason for stop before the crawl is saved, so a resumed crawl
        // does not carry the old reason.
        if (auditStatus == WebsiteAuditorStatus.ResumeRequested ||
            auditStatus == WebsiteAuditorStatus.Resuming)
        {
            MainDatabaseSession.ExecuteCommand(new RemoveReasonForStopCommand(websiteAuditCrawl));
        }
        websiteAuditCrawl.Serialize();
        this.MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl));
    }


    /// <summary>
    /// Answers whether the cookie jar holds at least one cookie for the URL. An unparsable URL is a
    /// 400, and an exception is an empty problem response.
    /// </summary>
    [HttpGet]
    public IActionResult HasWebsiteAuditCookies()
    {
        var url = string.Empty;
        try
        {
            url = Request.GetQueryString("url");
            var originalUrl = UriHelper.TryCreate(url!);

            if (originalUrl == null)
            {
                return this.BadRequest("Invalid url");
            }

            var cookies = CookieJar.CopyCookies(originalUrl);
            return Json(cookies != null && cookies.Count > 0);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Exception when trying to check for website audit cookies for Url {Url}", url);
            return Problem();
        }
    }
    
    /// <summary>
    /// Removes every jar cookie for the URL, with the same 400 and problem handling as
    /// HasWebsiteAuditCookies.
    /// </summary>
    [HttpGet]
    public IActionResult DeleteWebsiteAuditCookies()
    {
        var url = string.Empty;
        try
        {
            url = Request.GetQueryString("url");
            var originalUrl = UriHelper.TryCreate(url!);

            if (originalUrl == null)
            {
                return this.BadRequest("Invalid url");
            }
            
            CookieJar.DeleteCookies(originalUrl);
            return Json(true);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Exception when trying to delete website audit cookies for Url {Url}", url);
            return Problem();
        }
    }
    
    
    /// <summary>
    /// Runs one content-extraction rule against posted HTML and returns the extracted values. A
    /// blank page, no matches or any exception all return false.
    /// </summary>
    [HttpPost]
    public IActionResult TestContentExtraction([FromBody] ContentExtractionTestRequest request)
    {
        try
        {
            // If HTML is blank, return false
            if (request.Html.IsNullOrEmpty())
            {
                return this.Json(false);
            }

            // The posted HTML is parsed once into a queryable document and handed to the extractor
            // together with a synthetic page.
            var document = Dalrotix.HtmlParser.QueryableHtmlDocumentFactory.ToQueryableHtmlDocument(request.Html!.AsMemory());

            // Construct item 
            var item = new ContentExtractionItem
            {
                Data = request.Data,
                Mode = request.Mode,
                Path = request.Path,
                AttributeName = request.AttributeName,
                RegexPattern = request.Regex,
                RegexIgnoreCase = request.RegexIgnoreCase,
                RegexGroup = request.RegexGroup,
                Operation = request.Operation,
                Format = request.Format,
            };

            // Add to a collection
            var items = new List<ContentExtractionItem>
            {
                item
            };

            // Create extractor
            var url = request.Url.IsNullOrEmpty() ? "https://example.com" : request.Url;
            // When no URL is sent, a fixed placeholder URL is used so the CrawledPage can be
            // built. new Uri throws for a relative or malformed URL, which ends in false.
            var extractor = ContentExtractor.Create(items, Logger, true);
            var crawledPage = new Core.Crawler.CrawledPage(new Uri(url!));

            var test = extractor.ExtractData(crawledPage, document);
            
            // If nothing was extracted, return false
            if (test.Count == 0)
            {
                // false covers both 'nothing extracted' and any exception, so the client cannot
                // tell the two apart.
                return this.Json(false);
            }

            // Otherwise return the extracted data
            return this.Json(test);
        }
        catch
        {
            return this.Json(false);
        }
    }
    
    [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "This endpoint does not inspect the request payload, but model binding still needs it.")]
    [SuppressMessage("ApiDesign", "RS0016:Add public types and members to the declared API", Justification = "Test endpoint intentionally ignores regex payload.")]
    [HttpPost]
    public IActionResult TestRegexUrlPattern([FromBody] RegexUrlPathPatternTestRequest request) => Json(true);
    
    /// <summary>
    /// Replaces all jar cookies for the URL with the posted set, deleting first so cookies absent
    /// from the request do not remain.
    /// </summary>
    [HttpPost]
    public IActionResult SaveFormsAuthenticationCookies([FromBody] SaveFormsAuthenticationCookiesRequest request)
    {
        // The cookies collection must contain all cookies
        var originalUrl = UriHelper.TryCreate(request.Url!);
                
        // Delete & existing and add currently selected Cookies
        CookieJar.DeleteCookies(originalUrl);
        var cookies = BuildCookieCollectionFromElectronCookies(request.Cookies);
        CookieJar.AddCookies(originalUrl, cookies);
        
        return Json(true);
    }

    /// <summary>
    /// Sets IsFormsAuthentication on the crawl's settings from the 'enable' query value and saves
    /// the crawl. An id of 0 is a 400.
    /// </summary>
    [HttpGet]
    public IActionResult EnableOrDisableFormsAuthentication()
    {
        var websiteAuditCrawlId = Request.GetQueryString("websiteAuditCrawlId")!.ToLong();

        if (websiteAuditCrawlId == 0)
        {
            return this.BadRequest();
        }
        
        var audit = this.GetWebsiteAuditCrawlById(websiteAuditCrawlId);
        audit.Settings.IsFormsAuthentication = Request.GetQueryString("enable")!.ToBool();
        audit.Serialize();
        this.MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(audit));

        // Disabling also deletes the jar's cookies for the crawl URL; enabling leaves the jar as
        // it is.
        if (!audit.Settings.IsFormsAuthentication)
        {
            // Clear all cookies if disabling
            CookieJar.DeleteCookies(UriHelper.TryCreate(audit.Url!));
        }

        return Ok();
    }
    
    /// <summary>
    /// Lists the buckets visible to the posted S3 credentials. Every failure returns 400 with a
    /// body of Result, Message and RequiredPermissions.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> GetS3BucketList([FromBody] GetS3BucketListRequest request)
    {
        S3EndpointInfo endpointInfo;
        try
        {
            endpointInfo = S3Helper.GetS3EndpointInfo(request.Endpoint);
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "GetS3BucketList failed: invalid endpoint {S3Endpoint}", request.Endpoint);
            // The endpoint parsing failure uses the same Result, Message and RequiredPermissions
            // shape as S3ConnectionError.
            return BadRequest(new { Result = "InvalidEndpoint", Message = "The endpoint must start with http:// or https://.", RequiredPermissions = Array.Empty<string>() });
        }
        
        try
        {
            var config = new MinioApiClientOptions
            {
                Endpoint = endpointInfo.Endpoint,
                Https = endpointInfo.Secure,
                AccessKey = request.AccessKey,
                SecretKey = request.SecretKey
            };

            // The Minio client is disposed when the action returns, and the listing honours
            // RequestAborted.
            using var minio = new MinioApiClient(Logger, config);
            var result = await minio.ListBucketsAsync(this.HttpContext.RequestAborted);

            if (result.ResultStatus == ListBucketsResult.Success)
            {
                return Json(result.Result);
            }

            // Any result other than Success is turned into a coded error the client can show.
            return BadRequest(S3ConnectionError(result.ResultStatus));
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "GetS3BucketList failed for endpoint {S3Endpoint}", request.Endpoint);
            return BadRequest(S3ConnectionError(ListBucketsResult.Error));
        }
    }

    /// <summary>
    /// Maps a bucket-listing result to a code, a message and the permissions to grant. AccessDenied
    /// and InvalidCredentials share one code, only PermissionDenied names a permission, and any
    /// unlisted result falls to the generic 'Error'.
    /// </summary>
    private static object S3ConnectionError(ListBucketsResult result)
    {
        var (code, message, requiredPermissions) = result switch
        {
            ListBucketsResult.ConnectionError => ("ConnectionError", "Could not connect to the S3 endpoint. Please check the endpoint URL.", Array.Empty<string>()),
            ListBucketsResult.AccessDenied or ListBucketsResult.InvalidCredentials => ("InvalidCredentials", "The S3 access key or secret key is incorrect.", Array.Empty<string>()),
            ListBucketsResult.PermissionDenied => ("PermissionDenied", "Connected to the endpoint, but these credentials are not permitted to list buckets.", new[] { "s3:ListAllMyBuckets" }),
            ListBucketsResult.InvalidEndpointResponse => ("InvalidEndpoint", "The endpoint did not return a valid S3 response. Please check the endpoint URL.", Array.Empty<string>()),
            _ => ("Error", "Could not connect to S3. Please check the endpoint and credentials.", Array.Empty<string>())
        };

        return new { Result = code, Message = message, RequiredPermissions = requiredPermissions };
    }

    /// <summary>
    /// Tests whether the posted credentials can write to the bucket. A null body is a 400; every
    /// check result, including failures, is a 200 JSON answer.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> TestS3Access([FromBody] TestS3AccessRequest request)
    {
        if (request == null)
        {
            return BadRequest("Request body is required.");
        }
        
        var result = await S3Helper.TestWriteAccessAsync(request.Endpoint, request.Bucket, request.AccessKey, request.SecretKey, Logger, this.HttpContext.RequestAborted);
        // Result is the enum name, Ok is true only for S3PermissionCheckResult.Ok, and the message
        // and permissions come from the two helpers below.
        return Json(new { Result = result.ToString(), Ok = result == S3PermissionCheckResult.Ok, Message = S3PermissionCheckMessage(result), RequiredPermissions = S3RequiredPermissions(result) });
    }

    private static string S3PermissionCheckMessage(S3PermissionCheckResult result)
    {
        // Any result not listed here falls to the generic message.
        return result switch
        {
            S3PermissionCheckResult.Ok => "Dalrotix can upload to this bucket.",
            S3PermissionCheckResult.MissingParameters => "An S3 endpoint, bucket, access key and secret key are all required.",
            S3PermissionCheckResult.BucketNotFound => "The selected bucket could not be found.",
            S3PermissionCheckResult.InvalidBucketName => "The bucket name is invalid.",
            S3PermissionCheckResult.WriteAccessDenied => "Connected to the bucket, but uploads are not permitted.",
            S3PermissionCheckResult.BucketAccessDenied => "Connected to the endpoint, but these credentials cannot access the bucket.",
            S3PermissionCheckResult.ConnectionError => "Could not connect to the S3 endpoint. Please check the endpoint and try again.",
            _ => "Could not verify S3 write access. Please check the S3 export settings."
        };
    }

    private static string[] S3RequiredPermissions(S3PermissionCheckResult result)
    {
        // Permissions are listed only for the two access-denied results; every other result gets
        // an empty array.
        return result == S3PermissionCheckResult.WriteAccessDenied || result == S3PermissionCheckResult.BucketAccessDenied
            ? ["s3:ListAllMyBuckets", "s3:ListBucket", "s3:PutObject", "s3:AbortMultipartUpload"]
            : [];
    }
}
