/*
 * Exposes HTTP endpoints that turn the data of one audit crawl into Google Sheets uploads, with
 * progress reported through an ExporterTask. Each export action loads the crawl by id and returns
 * NotFound when it is missing. Otherwise it hands a delegate to
 * ExporterTaskManager.DoGoogleSheetsExport and responds with that task serialized as JSON. Inside
 * the delegate the crawl's configured Google account is checked, a CSV is either generated by a
 * CsvExportBase subclass or reopened from disk, and a Sheets exporter uploads the stream. Most
 * exports split progress into a CSV half (0 to 50) and an upload half (50 to 100). The
 * _csvExporter field is shared by each delegate, its progress handlers and UploadToGoogleSheets.
 */
using Google.Apis.Sheets.v4.Data;
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Analysers.StructuredData;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.ContentExtraction;
using Dalrotix.Core.ContentExtraction.Exports;
using Dalrotix.Core.ContentExtraction.Requests;
using Dalrotix.Core.ContentSearch.Exports;
using Dalrotix.Core.ContentSearch.Requests;
using Dalrotix.Core.Google;
using Dalrotix.Core.Google.GoogleSheets;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Models.Requests;
using Dalrotix.Core.HtmlTemplates;
using Dalrotix.Core.Api.Extensions;
using Dalrotix.Core.Api.Controllers;
using Dalrotix.Core.HtmlTemplates.Queries;
using Dalrotix.Core.JavaScriptSnippets;
using Dalrotix.Core.JavaScriptSnippets.Exports;
using Dalrotix.Core.JavaScriptSnippets.Requests;
using Dalrotix.Core.JavaScriptSnippets.Queries;
using Dalrotix.Core.Reports;
using Dalrotix.WebsiteAuditor.Reporting;
using Dalrotix.Core.SignalR;
using Dalrotix.Core.StructuredData.Exports;
using Dalrotix.Core.StructuredData.Requests;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Crawl.Exports;
using Dalrotix.Core.WebsiteAuditor.Exports;
using Dalrotix.Core.WebsiteAuditor.Exports.Csv;
using Dalrotix.Core.WebsiteAuditor.Exports.Csv.DuplicateContent;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Links.Models;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Google.GoogleSheets;
using System;
using System.IO;
using System.Linq;
using System.Web;
using Google.Apis.Http;
using Dalrotix.License.Abstractions;
using System.Threading.Tasks;
using Dalrotix.Core.WebsiteAuditor.Models;
using Dalrotix.Core.Exporting;
using System.Threading;

namespace Dalrotix.Core.Api.Internal
{
    /// <summary>
    /// Members that are used but not declared here, such as ProcessDatabaseSession,
    /// MainDatabaseSession, GetAccountAndUpdateAccessToken, GetModel, Logger and
    /// DefaultGoogleAccountNotFoundErrorMessage, come from the base type chain. Every export action
    /// repeats the same steps: load the crawl, build the query or settings on the request side,
    /// then start an ExporterTask whose delegate does the account check, CSV and upload.
    /// </summary>
    public sealed class GoogleSheetsController : BaseGoogleController
    {

        // HACK - this is so we can cancel the export
        private CsvExportBase _csvExporter;

        /// <summary>
        /// Holds the ExporterTask returned by the most recent DoGoogleSheetsExport call on this
        /// instance. Every export action assigns it and then returns it as JSON, so the client gets
        /// the task object, not the upload result.
        /// </summary>
        private ExporterTask _task;

        /// <summary>
        /// The task manager is the only means this controller uses both to start exports
        /// (DoGoogleSheetsExport) and to stop them (Cancel).
        /// </summary>
        private readonly ExporterTaskManager _exporterTaskManager;
        private readonly HintExport _hintExporter; // HACK - see note above

        /// <summary>
        /// Only the task manager is injected, so _csvExporter and _task stay null until an export
        /// action assigns them.
        /// </summary>
        public GoogleSheetsController(ExporterTaskManager exporterTaskManager)
        {
            _exporterTaskManager = exporterTaskManager;
        }

        #region Explorer

        /// <summary>
        /// Asks the task manager to cancel and ignores any exception it throws, so the client
        /// receives true whether or not a task was running or the cancel succeeded. The Update
        /// handlers inside the export delegates separately poll t.CancellationToken while a CSV is
        /// being generated.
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
                // that's cool, whateva
            }

            return Json(true);
        }


        /// <summary>
        /// Exports the URL explorer grid for a crawl. The request is turned into
        /// ReportQuerySettings on the request side, and the delegate then generates the CSV with
        /// ExplorerExport and uploads it with ExportData. UrlsOnly from the request is copied into
        /// the exporter settings unchanged.
        /// </summary>
        [HttpPost]
        public IActionResult ExplorerExportToGoogleSheets([FromBody] ExplorerRequest explorerRequest)
        {

            // A null crawl ends the action with 404 before any task exists, so the delegate below
            // can rely on websiteAuditCrawl being non-null.
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            // configuration
            var settings = new ExporterSettings<UrlResource>
            {
                Name = explorerRequest.SheetName,
                WebsiteAuditCrawl = websiteAuditCrawl,
                UrlsOnly = explorerRequest.UrlsOnly
            };

            // This runs synchronously in the action, before DoGoogleSheetsExport is called, so an
            // exception while building the query surfaces as a failed HTTP request rather than as
            // an error reported on the ExporterTask.
            settings.ReportQuerySettings = WebsiteAuditorReportExplorerController.GetReportQuerySettings(explorerRequest, websiteAuditCrawl, out var hint);

            // The delegate receives the ExporterTask t and returns the upload result. Returning
            // null right after t.ReportError is how each failed precondition ends the job without
            // an upload.
            _task = _exporterTaskManager.DoGoogleSheetsExport(t =>
            {
                // The account id is read from the crawl's stored Google Sheets settings, not from
                // the request. RefreshGoogleDriveFolders is the place in this controller that
                // writes that id.
                var googleAccount = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);
                if (googleAccount == null)
                {
                    t.ReportError(DefaultGoogleAccountNotFoundErrorMessage);
                    return null;
                }

                // An account that exists but is not authenticated is reported with its own
                // AuthenticationError text, which keeps it distinct from the not-found message
                // above.
                if (!googleAccount.IsAuthenticated)
                {
                    t.ReportError(googleAccount.AuthenticationError);
                    return null;
                }

                // The exporter is stored in the shared field before its events are wired, because
                // the Update handler calls Cancel through _csvExporter rather than through a local
                // variable.
                _csvExporter = new ExplorerExport<UrlResource>(settings, websiteAuditCrawl, ProcessDatabaseSession);
                _csvExporter.Update += (progress) =>
                {
                    // CSV generation fills the first half of the bar. For example, an exporter
                    // progress of 80 is reported as 40, and 100 is reported as 50.
                    t.ReportProgress(progress / 2);
                    // Cancellation is only checked when the CSV exporter raises Update. The
                    // exporter is told to stop first, then ThrowIfCancellationRequested throws
                    // OperationCanceledException out of the handler and into whatever code raised
                    // the event.
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                // Exporter errors are forwarded to the task as they occur. The delegate itself
                // goes on to the upload with whatever stream ExportToStream returns, unless that
                // call throws.
                _csvExporter.Errored += t.ReportError;

                // The using block disposes the generated CSV stream when ExportData returns or
                // throws.
                using (var fileStream = _csvExporter.ExportToStream())
                {
                    t.ReportSheetsUploadStarted();
                    // 50 marks the boundary between the CSV half and the upload half of the
                    // progress bar.
                    t.ReportProgress(50);
                    var googleSheetsExporter = new GoogleSheetsExporter(ProcessDatabaseSession, websiteAuditCrawl, googleAccount);

                    // CellLimitReached carries a rows-imported count, which is passed to the task
                    // unchanged so the client can report a partial import.
                    googleSheetsExporter.CellLimitReached += (rowsImported) =>
                    {
                        t.ReportGoogleSheetsExportCellLimitReached(rowsImported);
                    };
                    googleSheetsExporter.Progress += (progress) => {
                        // Upload progress is mapped onto 50 to 100. For example, an upload
                        // progress of 40 gives 50 + 20 = 70.
                        var combinedProgress = 50 + progress / 2;
                        // A mapped 100 is held at 99, so completion is signalled only by the
                        // explicit ReportProgress(100) after ExportData has returned.
                        t.ReportProgress(combinedProgress == 100 ? 99 : combinedProgress);
                    };
                    // A new settings object keeps ExportType and the other options at their
                    // defaults. Only the sheet name is set, taken from the request as given with
                    // no fallback name.
                    var exportSettings = new GoogleSheetsExportSettings();
                    exportSettings.SheetName = explorerRequest.SheetName;
                    // ExportData reads the CSV from the stream and returns the upload result,
                    // which becomes the delegate's return value.
                    var result = googleSheetsExporter.ExportData(fileStream, exportSettings);

                    t.ReportProgress(100);

                    return result;
                }
            });

            return Json(_task);
        }

        /// <summary>
        /// Exports the link explorer. The flow matches the URL explorer export, but the link query
        /// settings are kept in a local and passed to LinkExplorerExport next to the exporter
        /// settings, instead of being stored in settings.ReportQuerySettings.
        /// </summary>
        [HttpPost]
        public IActionResult LinkExplorerExportToGoogleSheets([FromBody] LinkExplorerRequest explorerRequest)
        {

            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            // configuration
            var settings = new ExporterSettings<WebsiteAuditor.Links.Link>
            {
                Name = explorerRequest.SheetName,
                WebsiteAuditCrawl = websiteAuditCrawl,
            };

            // The query settings are built before the task is created, so the delegate captures a
            // finished object and does no request parsing itself.
            var querySettings = LinkExplorerController.GetReportQuerySettings(explorerRequest, websiteAuditCrawl);

            _task = _exporterTaskManager.DoGoogleSheetsExport(t =>
            {
                var googleAccount = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);
                if (googleAccount == null)
                {
                    t.ReportError(DefaultGoogleAccountNotFoundErrorMessage);
                    return null;
                }

                if (!googleAccount.IsAuthenticated)
                {
                    t.ReportError(googleAccount.AuthenticationError);
                    return null;
                }

                // A LinkExplorerExport typed on Link replaces the URL exporter. The same Update,
                // Errored and upload wiring follows.
                _csvExporter = new LinkExplorerExport<WebsiteAuditor.Links.Link>(settings, querySettings, websiteAuditCrawl, ProcessDatabaseSession);
                _csvExporter.Update += (progress) =>
                {
                    t.ReportProgress(progress / 2);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                _csvExporter.Errored += t.ReportError;

                using (var fileStream = _csvExporter.ExportToStream())
                {
                    t.ReportSheetsUploadStarted();
                    t.ReportProgress(50);
                    var googleSheetsExporter = new GoogleSheetsExporter(ProcessDatabaseSession, websiteAuditCrawl, googleAccount);
                    googleSheetsExporter.CellLimitReached += (rowsImported) =>
                    {
                        t.ReportGoogleSheetsExportCellLimitReached(rowsImported);
                    };
                    googleSheetsExporter.Progress += (progress) => {
                        var combinedProgress = 50 + progress / 2;
                        // Same mapping as the other uploads: Sheets progress p is reported as 50 +
                        // p/2, capped at 99 until the final 100.
                        t.ReportProgress(combinedProgress == 100 ? 99 : combinedProgress);
                    };
                    var exportSettings = new GoogleSheetsExportSettings();
                    exportSettings.SheetName = explorerRequest.SheetName;
                    var result = googleSheetsExporter.ExportData(fileStream, exportSettings);

                    t.ReportProgress(100);

                    return result;
                }
            });

            return Json(_task);
        }

        /// <summary>
        /// Exports the anchor text explorer. Only the query builder and the exporter type differ
        /// from the link export. Progress halving, cancellation polling and the two-phase upload
        /// are the same.
        /// </summary>
        [HttpPost]
        public IActionResult AnchorTextExplorerExportToGoogleSheets([FromBody] AnchorTextExplorerRequest explorerRequest)
        {

            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            // configuration
            var settings = new ExporterSettings<AnchorText>
            {
                Name = explorerRequest.SheetName,
                WebsiteAuditCrawl = websiteAuditCrawl,
            };

            var querySettings = AnchorTextExplorerController.GetReportQuerySettings(explorerRequest, websiteAuditCrawl);

            _task = _exporterTaskManager.DoGoogleSheetsExport(t =>
            {
                var googleAccount = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);
                if (googleAccount == null)
                {
                    t.ReportError(DefaultGoogleAccountNotFoundErrorMessage);
                    return null;
                }

                if (!googleAccount.IsAuthenticated)
                {
                    t.ReportError(googleAccount.AuthenticationError);
                    return null;
                }

                // AnchorTextExplorerExport receives both the exporter settings and the separately
                // built query settings, like the link exporter.
                _csvExporter = new AnchorTextExplorerExport<AnchorText>(settings, querySettings, websiteAuditCrawl, ProcessDatabaseSession);
                _csvExporter.Update += (progress) =>
                {
                    t.ReportProgress(progress / 2);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                _csvExporter.Errored += t.ReportError;

                using (var fileStream = _csvExporter.ExportToStream())
                {
                    t.ReportSheetsUploadStarted();
                    t.ReportProgress(50);
                    var googleSheetsExporter = new GoogleSheetsExporter(ProcessDatabaseSession, websiteAuditCrawl, googleAccount);
                    googleSheetsExporter.CellLimitReached += (rowsImported) =>
                    {
                        t.ReportGoogleSheetsExportCellLimitReached(rowsImported);
                    };
                    googleSheetsExporter.Progress += (progress) => {
                        var combinedProgress = 50 + progress / 2;
                        t.ReportProgress(combinedProgress == 100 ? 99 : combinedProgress);
                    };
                    var exportSettings = new GoogleSheetsExportSettings();
                    exportSettings.SheetName = explorerRequest.SheetName;
                    var result = googleSheetsExporter.ExportData(fileStream, exportSettings);

                    t.ReportProgress(100);

                    return result;
                }
            });

            return Json(_task);
        }

        /// <summary>
        /// Exports the rows of a single hint. It prefers a CSV of that hint already on disk and
        /// builds one with HintExport only when none is found. The upload goes through ExportHint
        /// rather than ExportData, with an optional HTML template.
        /// </summary>
        [HttpGet]
        public IActionResult HintExportToGoogleSheets()
        {
            // As a GET action, the request model is read with GetModel rather than bound from a
            // JSON body.
            var hintRequest = GetModel<HintRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(hintRequest.WebsiteAuditCrawlId);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            var hintsClient = new HintsClient(websiteAuditCrawl, LicenseType.Free);
            // LoadCache is a static call given the subscription's licence type, while the client
            // instance is constructed with LicenseType.Free. Get then resolves the hint by the
            // requested name.
            HintsClient.LoadCache(websiteAuditCrawl, ProcessDatabaseSession, LicenseClientContext.SubscriptionLicense.Type);
            // The hint is resolved before the task starts. The delegate uses it for the cache file
            // path, for HintExport and as the fallback sheet title.
            var hint = hintsClient.Get(hintRequest.Name);


            _task = _exporterTaskManager.DoGoogleSheetsExport(t =>
            {
                var googleAccount = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);
                if (googleAccount == null)
                {
                    t.ReportError(DefaultGoogleAccountNotFoundErrorMessage);
                    return null;
                }

                if (!googleAccount.IsAuthenticated)
                {
                    t.ReportError(googleAccount.AuthenticationError);
                    return null;
                }

                // fileStream stays null until either the exporter or a cached file supplies a
                // reader. The finally block releases whichever one was opened.
                StreamReader fileStream = null;
                var exportSettings = new GoogleSheetsExportSettings();
                var googleSheetsExportResult = (GoogleSheetsUploadResult)null;
                // A non-default TemplateNumber selects a template export: the HTML template is
                // queried by number so that its name and number travel with the settings. With the
                // default value the upload is a plain CSV export.
                if(hintRequest.TemplateNumber != default) 
                {
                    exportSettings.ExportType = GoogleSheetsExportType.Template;
                    var htmlTemplate = ProcessDatabaseSession.Query(new GetHtmlTemplateQuery(hintRequest.TemplateNumber));
                    exportSettings.HtmlTemplateName = htmlTemplate.Name;
                    exportSettings.HtmlTemplateNumber = hintRequest.TemplateNumber;
                }
                else
                {
                    exportSettings.ExportType = GoogleSheetsExportType.CSV;
                }
                try
                {

                    // check if file exists
                    var exportFilePath = string.Empty;
                    // Template exports use their own cache file: the hint path with ".csv"
                    // replaced by "_N.csv". For template 3, "hint.csv" becomes "hint_3.csv".
                    // string.Replace acts on every ".csv" in the path, not only on the extension.
                    if (hintRequest.TemplateNumber != default)
                    {
                        exportFilePath = CsvExportBase.GenerateHintExportFilePath(websiteAuditCrawl, hint, false);
                        exportFilePath = exportFilePath.Replace(".csv", $"_{ hintRequest.TemplateNumber }.csv");
                    }
                    else
                    {
                        exportFilePath = CsvExportBase.GenerateHintExportFilePath(websiteAuditCrawl, hint, false);
                    }

                    // If the first path is missing, a non-template export retries with the third
                    // argument set to true, which is a second variant of the hint path. A template
                    // export keeps its suffixed path and regenerates if that file is absent.
                    if (exportFilePath.IsNullOrEmpty() || !System.IO.File.Exists(exportFilePath))
                    {
                        if (hintRequest.TemplateNumber == default)
                        {
                            exportFilePath = CsvExportBase.GenerateHintExportFilePath(websiteAuditCrawl, hint, true);
                        }
                        // A HintExport is built only when neither candidate file exists. It
                        // receives the root, the template number and the export file name from the
                        // request.
                        if (exportFilePath.IsNullOrEmpty() || !System.IO.File.Exists(exportFilePath))
                        {
                            // export file to gsheet
                            _csvExporter = new HintExport(websiteAuditCrawl, ProcessDatabaseSession, hint, hintRequest.Root, hintRequest.TemplateNumber, hintRequest.ExportFileName);
                            _csvExporter.Errored += t.ReportError;
                            _csvExporter.Update += (progress) => {
                                // Same scheme as the explorer exports: HintExport progress is
                                // halved into 0 to 50, and a pending cancellation stops the
                                // exporter and then throws.
                                t.ReportProgress(progress / 2);
                                if (t.CancellationToken.IsCancellationRequested)
                                {
                                    _csvExporter.Cancel();
                                    t.CancellationToken.ThrowIfCancellationRequested();
                                }
                            };
                            _csvExporter.Errored += t.ReportError;

                            // The freshly generated CSV is read back through the reader returned
                            // here, so the cached-file branch below is skipped.
                            fileStream = _csvExporter.ExportToStream();
                        }
                    }

                    // This branch is reached when a cached file was found, or when the exporter
                    // returned no reader. The file is then opened with byte-order-mark encoding
                    // detection, and progress jumps to 25 and then 50 because no generation step
                    // ran.
                    if (fileStream == null)
                    {
                        if (!System.IO.File.Exists(exportFilePath))
                        {
                            t.ReportError("No hint data available.");
                            return null;
                        }
                        t.ReportProgress(25);
                        fileStream = new StreamReader(exportFilePath, true);
                        t.ReportProgress(50);
                    }

                    // A fixed one-second pause between preparing the reader and starting the
                    // upload. It blocks the thread that runs the delegate.
                    Thread.Sleep(1000);

                    if (fileStream != null)
                    {
                        // The upload phase is flagged to the task before the Sheets exporter is
                        // built and wired.
                        t.ReportSheetsUploadStarted();

                        var googleSheetsExporter = new GoogleSheetsExporter(ProcessDatabaseSession, websiteAuditCrawl, googleAccount);
                        googleSheetsExporter.CellLimitReached += (rowsImported) =>
                        {
                            t.ReportGoogleSheetsExportCellLimitReached(rowsImported);
                        };
                        googleSheetsExporter.Progress += (progress) => {
                            var combinedProgress = 50 + progress / 2;
                            t.ReportProgress(combinedProgress == 100 ? 99 : combinedProgress);
                        };

                        exportSettings.SheetName = hintRequest.SheetName;
                        // An empty or null sheet name in the request falls back to the hint's
                        // title.
                        if (exportSettings.SheetName.IsNullOrEmpty()) exportSettings.SheetName = hint.Title;
                        // ExportHint receives the settings prepared at the start, so the
                        // template-or-CSV choice made there decides how this hint is written.
                        googleSheetsExportResult = googleSheetsExporter.ExportHint(fileStream, exportSettings);

                        t.ReportProgress(100);
                    }
                }
                finally
                {
                    // The reader is closed and disposed whether the upload succeeded, threw, or
                    // the delegate returned null earlier, which releases the handle on the CSV
                    // file.
                    fileStream?.Close();
                    fileStream?.Dispose();
                }

                return googleSheetsExportResult;

            });

            return Json(_task);
        }


        /// <summary>
        /// The action is async only because the content extraction query settings are awaited. The
        /// export delegate itself is synchronous. A content extraction CSV already on disk is
        /// uploaded as is, so the request's filters take effect only when the file has to be
        /// generated.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> ExportContentExtractionDataToGoogleSheets([FromBody] ContentExtractionExplorerRequest explorerRequest)
        {
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            // Awaited before the task exists, so the delegate works with a completed settings
            // object and the session used to build it.
            var querySettings = await ContentExtractionReportController.GetReportQuerySettings(explorerRequest, websiteAuditCrawl, ProcessDatabaseSession);

            _task = _exporterTaskManager.DoGoogleSheetsExport(t =>
            {
                var googleAccount = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);
                if (googleAccount == null)
                {
                    t.ReportError(DefaultGoogleAccountNotFoundErrorMessage);
                    return null;
                }

                if (!googleAccount.IsAuthenticated)
                {
                    t.ReportError(googleAccount.AuthenticationError);
                    return null;
                }

                StreamReader fileStream = null;
                var exportSettings = new GoogleSheetsExportSettings();
                var googleSheetsExportResult = (GoogleSheetsUploadResult)null;
                try
                {

                    // check if file exists
                    var exportFilePath = ContentExtractionExport.GenerateExportFilePath(websiteAuditCrawl, false);

                    // Regeneration happens only when the path is empty or nothing exists there.
                    // Otherwise the existing file is opened in the null-reader branch below.
                    if (exportFilePath.IsNullOrEmpty() || !System.IO.File.Exists(exportFilePath))
                    {
                        // export file to gsheet
                        _csvExporter = new ContentExtractionExport(querySettings, websiteAuditCrawl, ProcessDatabaseSession);
                        _csvExporter.Errored += t.ReportError;
                        _csvExporter.Update += (progress) => {
                            t.ReportProgress(progress / 2);
                            if (t.CancellationToken.IsCancellationRequested)
                            {
                                _csvExporter.Cancel();
                                t.CancellationToken.ThrowIfCancellationRequested();
                            }
                        };
                        _csvExporter.Errored += t.ReportError;

                        fileStream = _csvExporter.ExportToStream();
                    }

                    // This branch also covers an exporter that returned no reader. If nothing
                    // exists at the path either, the job ends with "No data available." and no
                    // upload.
                    if (fileStream == null)
                    {
                        if (!System.IO.File.Exists(exportFilePath))
                        {
                            t.ReportError("No data available.");
                            return null;
                        }
                        t.ReportProgress(25);
                        fileStream = new StreamReader(exportFilePath, true);
                        t.ReportProgress(50);
                    }

                    Thread.Sleep(1000);

                    if (fileStream != null)
                    {
                        t.ReportSheetsUploadStarted();

                        var googleSheetsExporter = new GoogleSheetsExporter(ProcessDatabaseSession, websiteAuditCrawl, googleAccount);
                        googleSheetsExporter.CellLimitReached += (rowsImported) =>
                        {
                            t.ReportGoogleSheetsExportCellLimitReached(rowsImported);
                        };
                        googleSheetsExporter.Progress += (progress) => {
                            var combinedProgress = 50 + progress / 2;
                            t.ReportProgress(combinedProgress == 100 ? 99 : combinedProgress);
                        };
                        var sheetName = explorerRequest.SheetName;
                        // An empty request sheet name falls back to "Content Extraction Data".
                        if (sheetName.IsNullOrEmpty()) sheetName = "Content Extraction Data";
                        exportSettings.SheetName = sheetName;
                        googleSheetsExportResult = googleSheetsExporter.ExportData(fileStream, exportSettings);

                        t.ReportProgress(100);
                    }
                }
                finally
                {
                    fileStream?.Close();
                    fileStream?.Dispose();
                }


                return googleSheetsExportResult;

            });

            return Json(_task);
        }


        /// <summary>
        /// Exports bulk content search results for the whole crawl. There are no query settings,
        /// only the crawl and the session. A file already at the bulk export path is reused instead
        /// of regenerated.
        /// </summary>
        [HttpPost]
        public IActionResult ExportContentSearchBulkToGoogleSheets([FromBody] ExportRequest websiteAuditCrawlRequest)
        {
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            _task = _exporterTaskManager.DoGoogleSheetsExport(t =>
            {
                var googleAccount = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);
                if (googleAccount == null)
                {
                    t.ReportError(DefaultGoogleAccountNotFoundErrorMessage);
                    return null;
                }

                if (!googleAccount.IsAuthenticated)
                {
                    t.ReportError(googleAccount.AuthenticationError);
                    return null;
                }

                StreamReader fileStream = null;
                var exportSettings = new GoogleSheetsExportSettings();
                var googleSheetsExportResult = (GoogleSheetsUploadResult)null;
                try
                {

                    // check if file exists
                    var exportFilePath = ContentSearchBulkExport.GenerateExportFilePath(websiteAuditCrawl);

                    // The bulk path takes only the crawl, so every bulk export of the same crawl
                    // shares one cached file.
                    if (exportFilePath.IsNullOrEmpty() || !System.IO.File.Exists(exportFilePath))
                    {
                        // export file to gsheet
                        _csvExporter = new ContentSearchBulkExport(websiteAuditCrawl, ProcessDatabaseSession);
                        _csvExporter.Errored += t.ReportError;
                        _csvExporter.Update += (progress) => {
                            t.ReportProgress(progress / 2);
                            if (t.CancellationToken.IsCancellationRequested)
                            {
                                _csvExporter.Cancel();
                                t.CancellationToken.ThrowIfCancellationRequested();
                            }
                        };
                        _csvExporter.Errored += t.ReportError;

                        fileStream = _csvExporter.ExportToStream();
                    }

                    if (fileStream == null)
                    {
                        if (!System.IO.File.Exists(exportFilePath))
                        {
                            t.ReportError("No data available.");
                            return null;
                        }
                        t.ReportProgress(25);
                        fileStream = new StreamReader(exportFilePath, true);
                        t.ReportProgress(50);
                    }

                    Thread.Sleep(1000);

                    if (fileStream != null)
                    {
                        t.ReportSheetsUploadStarted();

                        var googleSheetsExporter = new GoogleSheetsExporter(ProcessDatabaseSession, websiteAuditCrawl, googleAccount);
                        googleSheetsExporter.CellLimitReached += (rowsImported) =>
                        {
                            t.ReportGoogleSheetsExportCellLimitReached(rowsImported);
                        };
                        googleSheetsExporter.Progress += (progress) => {
                            var combinedProgress = 50 + progress / 2;
                            t.ReportProgress(combinedProgress == 100 ? 99 : combinedProgress);
                        };
                        var sheetName = websiteAuditCrawlRequest.SheetName;
                        // The bulk and filtered content search exports share the fallback sheet
                        // name "Content Search Data".
                        if (sheetName.IsNullOrEmpty()) sheetName = "Content Search Data";
                        exportSettings.SheetName = sheetName;
                        googleSheetsExportResult = googleSheetsExporter.ExportData(fileStream, exportSettings);

                        t.ReportProgress(100);
                    }
                }
                finally
                {
                    fileStream?.Close();
                    fileStream?.Dispose();
                }


                return googleSheetsExportResult;

            });

            return Json(_task);
        }

        /// <summary>
        /// Exports filtered content search data. Unlike the bulk export, the CSV is regenerated
        /// from the awaited query settings on each request.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> ExportContentSearchDataToGoogleSheets([FromBody] ContentSearchExplorerRequest explorerRequest)
        {
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            // The query settings are awaited before the task is created. The builder receives the
            // session first, then the request and the crawl.
            var querySettings = await ContentSearchReportController.GetReportQuerySettings(ProcessDatabaseSession, explorerRequest, websiteAuditCrawl);

            _task = _exporterTaskManager.DoGoogleSheetsExport(t =>
            {
                var googleAccount = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);
                if (googleAccount == null)
                {
                    t.ReportError(DefaultGoogleAccountNotFoundErrorMessage);
                    return null;
                }

                if (!googleAccount.IsAuthenticated)
                {
                    t.ReportError(googleAccount.AuthenticationError);
                    return null;
                }

                StreamReader fileStream = null;
                var exportSettings = new GoogleSheetsExportSettings();
                var googleSheetsExportResult = (GoogleSheetsUploadResult)null;
                try
                {

                    // check if file exists
                    var exportFilePath = ContentSearchExport.GenerateExportFilePath(websiteAuditCrawl);
                    // A file left by an earlier export may hold other filters, so it is rebuilt.
                    if (!exportFilePath.IsNullOrEmpty() && System.IO.File.Exists(exportFilePath))
                    {
                        // File.Delete throws if the file is locked or access is denied. That
                        // exception leaves the delegate through the finally block without an
                        // upload.
                        System.IO.File.Delete(exportFilePath);
                    }

                    // After the delete above, this condition holds on every path that reaches it,
                    // so ContentSearchExport runs on each request. The null-reader branch then
                    // only handles an exporter that returned no reader.
                    if (exportFilePath.IsNullOrEmpty() || !System.IO.File.Exists(exportFilePath))
                    {
                        // export file to gsheet
                        _csvExporter = new ContentSearchExport(querySettings, websiteAuditCrawl, ProcessDatabaseSession);
                        _csvExporter.Errored += t.ReportError;
                        _csvExporter.Update += (progress) => {
                            t.ReportProgress(progress / 2);
                            if (t.CancellationToken.IsCancellationRequested)
                            {
                                _csvExporter.Cancel();
                                t.CancellationToken.ThrowIfCancellationRequested();
                            }
                        };
                        _csvExporter.Errored += t.ReportError;

                        fileStream = _csvExporter.ExportToStream();
                    }

                    if (fileStream == null)
                    {
                        if (!System.IO.File.Exists(exportFilePath))
                        {
                            t.ReportError("No data available.");
                            return null;
                        }
                        t.ReportProgress(25);
                        fileStream = new StreamReader(exportFilePath, true);
                        t.ReportProgress(50);
                    }

                    Thread.Sleep(1000);

                    if (fileStream != null)
                    {
                        t.ReportSheetsUploadStarted();

                        var googleSheetsExporter = new GoogleSheetsExporter(ProcessDatabaseSession, websiteAuditCrawl, googleAccount);
                        googleSheetsExporter.CellLimitReached += (rowsImported) =>
                        {
                            t.ReportGoogleSheetsExportCellLimitReached(rowsImported);
                        };
                        googleSheetsExporter.Progress += (progress) => {
                            var combinedProgress = 50 + progress / 2;
                            t.ReportProgress(combinedProgress == 100 ? 99 : combinedProgress);
                        };
                        var sheetName = explorerRequest.SheetName;
                        if (sheetName.IsNullOrEmpty()) sheetName = "Content Search Data";
                        exportSettings.SheetName = sheetName;
                        googleSheetsExportResult = googleSheetsExporter.ExportData(fileStream, exportSettings);

                        t.ReportProgress(100);
                    }
                }
                finally
                {
                    fileStream?.Close();
                    fileStream?.Dispose();
                }

                return googleSheetsExportResult;

            });

            return Json(_task);
        }

        /// <summary>
        /// GET export of the structured data overview. The cache check uses
        /// ContentExtractionExport.GenerateExportFilePath(websiteAuditCrawl, false), and a
        /// SchemaOverviewExport is built only when no file exists at that path.
        /// </summary>
        [HttpGet]
        public IActionResult ExportStructuredDataOverviewToGoogleSheets()
        {
            var hintRequest = GetModel<HintRequest>();
            // The HintRequest model supplies only the crawl id and the sheet name here. No hint is
            // looked up.
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(hintRequest.WebsiteAuditCrawlId);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            _task = _exporterTaskManager.DoGoogleSheetsExport(t =>
            {
                var googleAccount = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);
                if (googleAccount == null)
                {
                    t.ReportError(DefaultGoogleAccountNotFoundErrorMessage);
                    return null;
                }

                if (!googleAccount.IsAuthenticated)
                {
                    t.ReportError(googleAccount.AuthenticationError);
                    return null;
                }

                StreamReader fileStream = null;
                var exportSettings = new GoogleSheetsExportSettings();
                var googleSheetsExportResult = (GoogleSheetsUploadResult)null;
                try
                {

                    // check if file exists
                    var exportFilePath = ContentExtractionExport.GenerateExportFilePath(websiteAuditCrawl, false);

                    if (exportFilePath.IsNullOrEmpty() || !System.IO.File.Exists(exportFilePath))
                    {
                        // export file to gsheet
                        _csvExporter = new SchemaOverviewExport(websiteAuditCrawl, ProcessDatabaseSession);
                        _csvExporter.Errored += t.ReportError;
                        _csvExporter.Update += (progress) => {
                            t.ReportProgress(progress / 2);
                            if (t.CancellationToken.IsCancellationRequested)
                            {
                                _csvExporter.Cancel();
                                t.CancellationToken.ThrowIfCancellationRequested();
                            }
                        };
                        _csvExporter.Errored += t.ReportError;

                        fileStream = _csvExporter.ExportToStream();
                    }

                    if (fileStream == null)
                    {
                        if (!System.IO.File.Exists(exportFilePath))
                        {
                            t.ReportError("No data available.");
                            return null;
                        }
                        t.ReportProgress(25);
                        fileStream = new StreamReader(exportFilePath, true);
                        t.ReportProgress(50);
                    }

                    Thread.Sleep(1000);

                    if (fileStream != null)
                    {
                        t.ReportSheetsUploadStarted();

                        var googleSheetsExporter = new GoogleSheetsExporter(ProcessDatabaseSession, websiteAuditCrawl, googleAccount);
                        googleSheetsExporter.CellLimitReached += (rowsImported) =>
                        {
                            t.ReportGoogleSheetsExportCellLimitReached(rowsImported);
                        };
                        googleSheetsExporter.Progress += (progress) => {
                            var combinedProgress = 50 + progress / 2;
                            t.ReportProgress(combinedProgress == 100 ? 99 : combinedProgress);
                        };
                        var sheetName = hintRequest.SheetName;
                        // An empty sheet name falls back to "Structured Data Overview".
                        if (sheetName.IsNullOrEmpty()) sheetName = "Structured Data Overview";
                        exportSettings.SheetName = sheetName;
                        googleSheetsExportResult = googleSheetsExporter.ExportData(fileStream, exportSettings);

                        t.ReportProgress(100);
                    }
                }
                finally
                {
                    fileStream?.Close();
                    fileStream?.Dispose();
                }


                return googleSheetsExportResult;

            });

            return Json(_task);
        }

        /// <summary>
        /// Exports every hint of one section through a single ExportHintSection call, with a
        /// summary sheet. No CSV is produced in this controller, so there is no CSV half of the
        /// progress bar.
        /// </summary>
        [HttpGet]
        public IActionResult ExportHintSectionToGoogleSheets()
        {
            var hintRequest = GetModel<SectionHintsRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(hintRequest.WebsiteAuditCrawlId);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            var hintsClient = new HintsClient(websiteAuditCrawl, LicenseType.Free);
            HintsClient.LoadCache(websiteAuditCrawl, ProcessDatabaseSession, LicenseClientContext.SubscriptionLicense.Type);
            // FetchSectionHints selects the hints by section name on the request side, after
            // LoadCache has been called with the subscription's licence type.
            var hints = hintsClient.FetchSectionHints(hintRequest.SectionName);
            

            _task = _exporterTaskManager.DoGoogleSheetsExport(t =>
            {
                var googleAccount = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);
                if (googleAccount == null)
                {
                    t.ReportError(DefaultGoogleAccountNotFoundErrorMessage);
                    return null;
                }

                if (!googleAccount.IsAuthenticated)
                {
                    t.ReportError(googleAccount.AuthenticationError);
                    return null;
                }

                // The upload is flagged as started right away because there is no CSV stage to
                // wait for.
                t.ReportSheetsUploadStarted();

                var googleSheetsExporter = new GoogleSheetsExporter(ProcessDatabaseSession, websiteAuditCrawl, googleAccount);
                googleSheetsExporter.CellLimitReached += (rowsImported) =>
                {
                    t.ReportGoogleSheetsExportCellLimitReached(rowsImported);
                };
                // CombinedProgress already spans the whole job, so it is passed through one to
                // one. Only 100 is held back as 99 until ExportHintSection returns.
                googleSheetsExporter.CombinedProgress += (progress) => {
                    var combinedProgress = progress;
                    t.ReportProgress(combinedProgress == 100 ? 99 : combinedProgress);
                };

                var sheetName = hintRequest.SheetName;
                // An empty sheet name falls back to the section name.
                if (sheetName.IsNullOrEmpty()) sheetName = hintRequest.SectionName;
                var exportSettings = new GoogleSheetsExportSettings();
                exportSettings.SheetName = sheetName;
                // A summary sheet is requested for section exports and for all-hints exports.
                exportSettings.AddSummarySheet = true;
                // Same template selection as the single-hint export, so a template number applies
                // to the whole section upload.
                if (hintRequest.TemplateNumber != default)
                {
                    exportSettings.ExportType = GoogleSheetsExportType.Template;
                    var htmlTemplate = ProcessDatabaseSession.Query(new GetHtmlTemplateQuery(hintRequest.TemplateNumber));
                    exportSettings.HtmlTemplateName = htmlTemplate.Name;
                    exportSettings.HtmlTemplateNumber = hintRequest.TemplateNumber;
                }
                else
                {
                    exportSettings.ExportType = GoogleSheetsExportType.CSV;
                }
                // The section name, crawl, hint set and settings all go to the Sheets exporter,
                // whose return value becomes the task result.
                var result = googleSheetsExporter.ExportHintSection(hintRequest.SectionName, websiteAuditCrawl, hints, exportSettings);

                t.ReportProgress(100);

                return result;

            });

            return Json(_task);
        }

        /// <summary>
        /// Exports every hint in one upload. Unlike the single-hint and section exports, LoadCache
        /// here is given LicenseType.Pro instead of the subscription's licence type.
        /// </summary>
        [HttpGet]
        public IActionResult ExportAllHintsToGoogleSheets()
        {
            var hintRequest = GetModel<SectionHintsRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(hintRequest.WebsiteAuditCrawlId);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            var hintsClient = new HintsClient(websiteAuditCrawl, LicenseType.Free);
            HintsClient.LoadCache(websiteAuditCrawl, ProcessDatabaseSession, LicenseType.Pro);
            // FetchAll returns the full hint set, which the delegate passes unchanged to
            // ExportAllHintSections.
            var hints = hintsClient.FetchAll();

            _task = _exporterTaskManager.DoGoogleSheetsExport(t =>
            {
                var googleAccount = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);
                if (googleAccount == null)
                {
                    t.ReportError(DefaultGoogleAccountNotFoundErrorMessage);
                    return null;
                }

                if (!googleAccount.IsAuthenticated)
                {
                    t.ReportError(googleAccount.AuthenticationError);
                    return null;
                }

                t.ReportSheetsUploadStarted();

                var googleSheetsExporter = new GoogleSheetsExporter(ProcessDatabaseSession, websiteAuditCrawl, googleAccount);
                googleSheetsExporter.CellLimitReached += (rowsImported) =>
                {
                    t.ReportGoogleSheetsExportCellLimitReached(rowsImported);
                };
                googleSheetsExporter.CombinedProgress += (progress) => {
                    var combinedProgress = progress;
                    t.ReportProgress(combinedProgress == 100 ? 99 : combinedProgress);
                };

                var sheetName = hintRequest.SheetName;
                // An empty sheet name falls back to "All Hints".
                if (sheetName.IsNullOrEmpty()) sheetName = "All Hints";
                var exportSettings = new GoogleSheetsExportSettings();
                if (hintRequest.TemplateNumber != default)
                {
                    exportSettings.ExportType = GoogleSheetsExportType.Template;
                    var htmlTemplate = ProcessDatabaseSession.Query(new GetHtmlTemplateQuery(hintRequest.TemplateNumber));
                    exportSettings.HtmlTemplateName = htmlTemplate.Name;
                    exportSettings.HtmlTemplateNumber = hintRequest.TemplateNumber;
                }
                else
                {
                    exportSettings.ExportType = GoogleSheetsExportType.CSV;
                }
                exportSettings.SheetName = sheetName;
                exportSettings.AddSummarySheet = true;
                // The whole hint set is uploaded in one call, with the summary sheet and the
                // template or CSV type chosen above. Its result becomes the task result.
                var result = googleSheetsExporter.ExportAllHintSections(websiteAuditCrawl, hints, exportSettings);

                t.ReportProgress(100);

                return result;

            });

            return Json(_task);
        }

        /// <summary>
        /// Exports the audit summary through GoogleSheetsAuditSummaryExporter, which receives the
        /// session, the crawl and the account. The request supplies only the crawl id and a sheet
        /// name, and that name is passed on without a fallback.
        /// </summary>
        [HttpGet]
        public IActionResult ExportAuditSummaryToGoogleSheets()
        {
            var request = GetModel<WebsiteAuditCrawlSheetNameRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            _task = _exporterTaskManager.DoGoogleSheetsExport(t =>
            {
                var googleAccount = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);
                if (googleAccount == null)
                {
                    t.ReportError(DefaultGoogleAccountNotFoundErrorMessage);
                    return null;
                }

                if (!googleAccount.IsAuthenticated)
                {
                    t.ReportError(googleAccount.AuthenticationError);
                    return null;
                }

                t.ReportSheetsUploadStarted();

                var googleSheetsExporter = new GoogleSheetsAuditSummaryExporter(ProcessDatabaseSession, websiteAuditCrawl, googleAccount);
                googleSheetsExporter.CellLimitReached += (rowsImported) =>
                {
                    t.ReportGoogleSheetsExportCellLimitReached(rowsImported);
                };
                // Like the hint section exports, progress comes from CombinedProgress and is
                // passed through, capped at 99 until the call returns.
                googleSheetsExporter.CombinedProgress += (progress) => {
                    var combinedProgress = progress;
                    t.ReportProgress(combinedProgress == 100 ? 99 : combinedProgress);
                };

                var result = googleSheetsExporter.ExportAuditSummary(request.SheetName);

                t.ReportProgress(100);

                return result;

            });

            return Json(_task);
        }

        /// <summary>
        /// Exports one URL's data through GoogleSheetsUrlExporter. The URL id from the request and
        /// the controller's Logger are given to the exporter's constructor, and the sheet name goes
        /// to ExportUrl unchanged.
        /// </summary>
        [HttpGet]
        public IActionResult ExportUrlToGoogleSheets()
        {
            var request = GetModel<UrlSheetNameRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            _task = _exporterTaskManager.DoGoogleSheetsExport(t =>
            {
                var googleAccount = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);
                if (googleAccount == null)
                {
                    t.ReportError(DefaultGoogleAccountNotFoundErrorMessage);
                    return null;
                }

                if (!googleAccount.IsAuthenticated)
                {
                    t.ReportError(googleAccount.AuthenticationError);
                    return null;
                }

                t.ReportSheetsUploadStarted();

                var googleSheetsExporter = new GoogleSheetsUrlExporter(ProcessDatabaseSession, websiteAuditCrawl, googleAccount, request.UrlId, Logger);
                googleSheetsExporter.CellLimitReached += (rowsImported) =>
                {
                    t.ReportGoogleSheetsExportCellLimitReached(rowsImported);
                };
                googleSheetsExporter.CombinedProgress += (progress) => {
                    var combinedProgress = progress;
                    t.ReportProgress(combinedProgress == 100 ? 99 : combinedProgress);
                };

                var result = googleSheetsExporter.ExportUrl(request.SheetName);

                t.ReportProgress(100);

                return result;

            });

            return Json(_task);
        }

        /// <summary>
        /// Exports URLs together with their incoming links. It reuses the explorer query built from
        /// the request, with the incoming-links flag switched on.
        /// </summary>
        [HttpPost]
        public IActionResult ExplorerExportIncomingLinksToGoogleSheets([FromBody] ExplorerRequest explorerRequest)
        {

            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            // configuration
            var settings = new ExporterSettings<UrlResource>
            {
                Name = "Incoming Links", // default, we will alter this later...
                WebsiteAuditCrawl = websiteAuditCrawl
            };

            // may adjust sheet name later...
            settings.ReportQuerySettings = WebsiteAuditorReportExplorerController.GetReportQuerySettings(explorerRequest, websiteAuditCrawl, out var hint);
            // The flag is assigned after the query settings are built, so it overrides whatever
            // the request produced for it.
            settings.ReportQuerySettings.ShowIncomingLinks = true;
            // The default name is kept unless the request resolved to a hint with a non-blank
            // title. In that case the title is HTML-decoded into the name, for example "&amp;"
            // becomes "&".
            if (hint != null && !hint.Title.IsNullOrWhiteSpace())
            {
                settings.Name = "Incoming Links " + HttpUtility.HtmlDecode(hint.Title);
                // Filtered is true when the request changed columns or carries a rule. Filtered
                // and HintId are set only when a titled hint was resolved.
                settings.Filtered = explorerRequest.UpdatedColumns || explorerRequest.Rule != null;
                settings.HintId = explorerRequest.HintId;
            }

            _task = _exporterTaskManager.DoGoogleSheetsExport(t =>
            {
                var googleAccount = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);
                if (googleAccount == null)
                {
                    t.ReportError(DefaultGoogleAccountNotFoundErrorMessage);
                    return null;
                }

                if (!googleAccount.IsAuthenticated)
                {
                    t.ReportError(googleAccount.AuthenticationError);
                    return null;
                }

                // The exporter is created and wired here, but it does not run until ExportToStream
                // is evaluated as the argument of ExportData below.
                _csvExporter = new ExplorerExport<UrlResource>(settings, websiteAuditCrawl, ProcessDatabaseSession);
                _csvExporter.Update += (progress) =>
                {
                    t.ReportProgress(progress / 2);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                _csvExporter.Errored += t.ReportError;

                t.ReportSheetsUploadStarted();
                // Progress is set straight to 75 and no Progress or CellLimitReached handlers are
                // attached to this Sheets exporter. The CSV Update events raised during
                // ExportToStream still report their halved values.
                t.ReportProgress(75);

                var exportSettings = new GoogleSheetsExportSettings();
                exportSettings.SheetName = explorerRequest.SheetName;
                var googleSheetsExporter = new GoogleSheetsExporter(ProcessDatabaseSession, websiteAuditCrawl, googleAccount);
                // ExportToStream runs first, as the argument, and its reader goes straight to
                // ExportData. The uploaded sheet is named from explorerRequest.SheetName, while
                // settings.Name is what the CSV exporter receives.
                var result = googleSheetsExporter.ExportData(_csvExporter.ExportToStream(), exportSettings);

                t.ReportProgress(100);

                return result;
            });

            return Json(_task);
        }


        /// <summary>
        /// Same flow as the incoming-links export, but with ShowResourceReferences enabled and the
        /// "Incoming References" prefix on the exporter name.
        /// </summary>
        [HttpPost]
        public IActionResult ExplorerExportIncomingReferencesToGoogleSheets([FromBody] ExplorerRequest explorerRequest)
        {

            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            // configuration
            var settings = new ExporterSettings<UrlResource>
            {
                Name = "Incoming References", // default, we will alter this later...
                WebsiteAuditCrawl = websiteAuditCrawl
            };

            // may adjust sheet name later...
            settings.ReportQuerySettings = WebsiteAuditorReportExplorerController.GetReportQuerySettings(explorerRequest, websiteAuditCrawl, out var hint);
            settings.ReportQuerySettings.ShowResourceReferences = true;
            if (hint != null && !hint.Title.IsNullOrWhiteSpace())
            {
                // The HTML-decoded hint title is appended to the fixed prefix, for example
                // "Incoming References " followed by the decoded title.
                settings.Name = "Incoming References " + HttpUtility.HtmlDecode(hint.Title);
                settings.Filtered = explorerRequest.UpdatedColumns || explorerRequest.Rule != null;
                settings.HintId = explorerRequest.HintId;
            }

            _task = _exporterTaskManager.DoGoogleSheetsExport(t =>
            {
                var googleAccount = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);
                if (googleAccount == null)
                {
                    t.ReportError(DefaultGoogleAccountNotFoundErrorMessage);
                    return null;
                }

                if (!googleAccount.IsAuthenticated)
                {
                    t.ReportError(googleAccount.AuthenticationError);
                    return null;
                }

                _csvExporter = new ExplorerExport<UrlResource>(settings, websiteAuditCrawl, ProcessDatabaseSession);
                _csvExporter.Update += (progress) =>
                {
                    t.ReportProgress(progress / 2);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                _csvExporter.Errored += t.ReportError;

                t.ReportSheetsUploadStarted();
                t.ReportProgress(75);

                var exportSettings = new GoogleSheetsExportSettings();
                exportSettings.SheetName = explorerRequest.SheetName;
                var googleSheetsExporter = new GoogleSheetsExporter(ProcessDatabaseSession, websiteAuditCrawl, googleAccount);
                var result = googleSheetsExporter.ExportData(_csvExporter.ExportToStream(), exportSettings);

                t.ReportProgress(100);

                return result;
            });

            return Json(_task);
        }

        /// <summary>
        /// Exports structured data objects using the structured data report query.
        /// SchemaExplorerExport and SearchFeatureExplorerExport below run the same code, with the
        /// same request type and the same "Structured Data" exporter name.
        /// </summary>
        [HttpPost]
        public IActionResult StructuredDataExplorerExport([FromBody] StructuredDataExplorerRequest explorerRequest)
        {

            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            // configuration
            var settings = new ExporterSettings<StructuredDataObject>
            {
                Name = "Structured Data",
                WebsiteAuditCrawl = websiteAuditCrawl
            };

            // The query settings are passed to StructuredDataExplorerExport separately from the
            // ExporterSettings, which carry only the name and the crawl.
            var querySettings = StructuredDataReportController.GetReportQuerySettings(explorerRequest, websiteAuditCrawl);

            _task = _exporterTaskManager.DoGoogleSheetsExport(t =>
            {
                var googleAccount = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);
                if (googleAccount == null)
                {
                    t.ReportError(DefaultGoogleAccountNotFoundErrorMessage);
                    return null;
                }

                if (!googleAccount.IsAuthenticated)
                {
                    t.ReportError(googleAccount.AuthenticationError);
                    return null;
                }

                _csvExporter = new StructuredDataExplorerExport<StructuredDataObject>(settings, querySettings, websiteAuditCrawl, ProcessDatabaseSession);
                _csvExporter.Update += (progress) =>
                {
                    t.ReportProgress(progress / 2);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                _csvExporter.Errored += t.ReportError;

                using (var fileStream = _csvExporter.ExportToStream())
                {
                    t.ReportSheetsUploadStarted();
                    t.ReportProgress(50);
                    var googleSheetsExporter = new GoogleSheetsExporter(ProcessDatabaseSession, websiteAuditCrawl, googleAccount);
                    googleSheetsExporter.CellLimitReached += (rowsImported) =>
                    {
                        t.ReportGoogleSheetsExportCellLimitReached(rowsImported);
                    };
                    googleSheetsExporter.Progress += (progress) => {
                        var combinedProgress = 50 + progress / 2;
                        t.ReportProgress(combinedProgress == 100 ? 99 : combinedProgress);
                    };
                    var exportSettings = new GoogleSheetsExportSettings();
                    exportSettings.SheetName = explorerRequest.SheetName;
                    var result = googleSheetsExporter.ExportData(fileStream, exportSettings);

                    t.ReportProgress(100);

                    return result;
                }
            });

            return Json(_task);
        }

        /// <summary>
        /// Identical to StructuredDataExplorerExport, including the request type, the query builder
        /// and the exporter class.
        /// </summary>
        [HttpPost]
        public IActionResult SchemaExplorerExport([FromBody] StructuredDataExplorerRequest explorerRequest)
        {

            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            // configuration
            var settings = new ExporterSettings<StructuredDataObject>
            {
                Name = "Structured Data",
                WebsiteAuditCrawl = websiteAuditCrawl
            };

            var querySettings = StructuredDataReportController.GetReportQuerySettings(explorerRequest, websiteAuditCrawl);

            _task = _exporterTaskManager.DoGoogleSheetsExport(t =>
            {
                var googleAccount = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);
                if (googleAccount == null)
                {
                    t.ReportError(DefaultGoogleAccountNotFoundErrorMessage);
                    return null;
                }

                if (!googleAccount.IsAuthenticated)
                {
                    t.ReportError(googleAccount.AuthenticationError);
                    return null;
                }

                _csvExporter = new StructuredDataExplorerExport<StructuredDataObject>(settings, querySettings, websiteAuditCrawl, ProcessDatabaseSession);
                _csvExporter.Update += (progress) =>
                {
                    t.ReportProgress(progress / 2);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                _csvExporter.Errored += t.ReportError;

                using (var fileStream = _csvExporter.ExportToStream())
                {
                    t.ReportSheetsUploadStarted();
                    t.ReportProgress(50);
                    var googleSheetsExporter = new GoogleSheetsExporter(ProcessDatabaseSession, websiteAuditCrawl, googleAccount);
                    googleSheetsExporter.CellLimitReached += (rowsImported) =>
                    {
                        t.ReportGoogleSheetsExportCellLimitReached(rowsImported);
                    };
                    googleSheetsExporter.Progress += (progress) => {
                        var combinedProgress = 50 + progress / 2;
                        t.ReportProgress(combinedProgress == 100 ? 99 : combinedProgress);
                    };
                    var exportSettings = new GoogleSheetsExportSettings();
                    exportSettings.SheetName = explorerRequest.SheetName;
                    var result = googleSheetsExporter.ExportData(fileStream, exportSettings);

                    t.ReportProgress(100);

                    return result;
                }
            });

            return Json(_task);
        }

        /// <summary>
        /// Identical to StructuredDataExplorerExport. Any difference in the output must come from
        /// the request content, because the code path is the same.
        /// </summary>
        [HttpPost]
        public IActionResult SearchFeatureExplorerExport([FromBody] StructuredDataExplorerRequest explorerRequest)
        {

            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            // configuration
            var settings = new ExporterSettings<StructuredDataObject>
            {
                Name = "Structured Data",
                WebsiteAuditCrawl = websiteAuditCrawl
            };

            var querySettings = StructuredDataReportController.GetReportQuerySettings(explorerRequest, websiteAuditCrawl);

            _task = _exporterTaskManager.DoGoogleSheetsExport(t =>
            {
                var googleAccount = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);
                if (googleAccount == null)
                {
                    t.ReportError(DefaultGoogleAccountNotFoundErrorMessage);
                    return null;
                }

                if (!googleAccount.IsAuthenticated)
                {
                    t.ReportError(googleAccount.AuthenticationError);
                    return null;
                }

                _csvExporter = new StructuredDataExplorerExport<StructuredDataObject>(settings, querySettings, websiteAuditCrawl, ProcessDatabaseSession);
                _csvExporter.Update += (progress) =>
                {
                    t.ReportProgress(progress / 2);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                _csvExporter.Errored += t.ReportError;

                using (var fileStream = _csvExporter.ExportToStream())
                {
                    t.ReportSheetsUploadStarted();
                    t.ReportProgress(50);
                    var googleSheetsExporter = new GoogleSheetsExporter(ProcessDatabaseSession, websiteAuditCrawl, googleAccount);
                    googleSheetsExporter.CellLimitReached += (rowsImported) =>
                    {
                        t.ReportGoogleSheetsExportCellLimitReached(rowsImported);
                    };
                    googleSheetsExporter.Progress += (progress) => {
                        var combinedProgress = 50 + progress / 2;
                        t.ReportProgress(combinedProgress == 100 ? 99 : combinedProgress);
                    };
                    var exportSettings = new GoogleSheetsExportSettings();
                    exportSettings.SheetName = explorerRequest.SheetName;
                    var result = googleSheetsExporter.ExportData(fileStream, exportSettings);

                    t.ReportProgress(100);

                    return result;
                }
            });

            return Json(_task);
        }
        #endregion


        #region Export Settings


        /// <summary>
        /// The actions from here on share one shape: store a CsvExportBase in _csvExporter, compute
        /// where its report file lives, choose a sheet name, then return UploadToGoogleSheets. That
        /// helper decides whether the file on disk is reused or regenerated.
        /// </summary>
        [HttpGet]
        public IActionResult RedirectChainsExport()
        {
            var websiteAuditCrawlRequest = GetModel<ExportRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            _task = _exporterTaskManager.DoGoogleSheetsExport(t =>
            {
                // _csvExporter must be assigned before UploadToGoogleSheets is called, because the
                // helper uses the field whenever it has to rebuild the CSV.
                _csvExporter = new RedirectChainExport(websiteAuditCrawl, ProcessDatabaseSession);
                // The report path comes from the crawl and RedirectChainExport.ReportName. A file
                // already there is uploaded without regeneration.
                var filePath = CsvExportBase.GenerateReportExportFilePath(websiteAuditCrawl, RedirectChainExport.ReportName);

                var sheetName = websiteAuditCrawlRequest.SheetName;
                if (sheetName.IsNullOrEmpty()) sheetName = "Redirect Chains";
                // The delegate returns whatever the helper returns, including null after an
                // account or data error it has already reported.
                return UploadToGoogleSheets(t, filePath, websiteAuditCrawl, sheetName);

            });

            return Json(_task);
        }


        /// <summary>
        /// The internal, external and resources exports differ only in the ReportQueryType passed
        /// to UrlsExport.
        /// </summary>
        [HttpGet]
        public IActionResult InternalUrlsExport()
        {
            return UrlsExport(ReportQueryType.Internal);
        }


        [HttpGet]
        public IActionResult ExternalExport()
        {
            return UrlsExport(ReportQueryType.External);
        }

        [HttpGet]
        public IActionResult ResourcesExport()
        {
            return UrlsExport(ReportQueryType.Resources);

        }

        [HttpGet]
        public IActionResult UrlsExport(ReportQueryType reportQueryType)
        {
            var websiteAuditCrawlRequest = GetModel<ExportRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            _task = _exporterTaskManager.DoGoogleSheetsExport(t =>
            {
                _csvExporter = new UrlExport(reportQueryType, websiteAuditCrawl, ProcessDatabaseSession);
                // The cast reaches ReportName, which is read from UrlExport and not from the
                // CsvExportBase field type. It succeeds because the field was assigned a UrlExport
                // on the line above.
                var filePath = CsvExportBase.GenerateReportExportFilePath(websiteAuditCrawl, (_csvExporter as UrlExport).ReportName);

                var sheetName = websiteAuditCrawlRequest.SheetName;
                // Without a sheet name, the enum member name is used. For example,
                // ReportQueryType.External gives the sheet name "External".
                if (sheetName.IsNullOrEmpty()) sheetName = reportQueryType.ToString();
                return UploadToGoogleSheets(t, filePath, websiteAuditCrawl, sheetName);

            });

            return Json(_task);
        }


        [HttpGet]
        public IActionResult UncrawledUrlsExport()
        {
            var websiteAuditCrawlRequest = GetModel<ExportRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            _task = _exporterTaskManager.DoGoogleSheetsExport(t =>
            {
                _csvExporter = new UncrawledUrlsExport(websiteAuditCrawl, ProcessDatabaseSession);
                // The report file uses the fixed name "uncrawled" rather than a ReportName
                // property of the exporter.
                var filePath = CsvExportBase.GenerateReportExportFilePath(websiteAuditCrawl, "uncrawled");

                var sheetName = websiteAuditCrawlRequest.SheetName;
                if (sheetName.IsNullOrEmpty()) sheetName = "Uncrawled URLs";
                return UploadToGoogleSheets(t, filePath, websiteAuditCrawl, sheetName);

            });

            return Json(_task);
        }


        [HttpGet]
        public IActionResult CookieExport()
        {
            var websiteAuditCrawlRequest = GetModel<ExportRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            _task = _exporterTaskManager.DoGoogleSheetsExport(t =>
            {
                // Cookies go through GoogleSheetsCookieExport, with the report file name "cookie"
                // and the fallback sheet name "Cookies".
                _csvExporter = new GoogleSheetsCookieExport(websiteAuditCrawl, ProcessDatabaseSession);
                var filePath = CsvExportBase.GenerateReportExportFilePath(websiteAuditCrawl, "cookie");

                var sheetName = websiteAuditCrawlRequest.SheetName;
                if (sheetName.IsNullOrEmpty()) sheetName = "Cookies";
                return UploadToGoogleSheets(t, filePath, websiteAuditCrawl, sheetName);

            });

            return Json(_task);
        }



        /// <summary>
        /// Historical hint data is stored at audit level: the audit is loaded by the crawl's
        /// WebsiteAuditId and the path comes from GenerateProjectFilePath rather than from the
        /// crawl's report path.
        /// </summary>
        [HttpGet]
        public IActionResult HistoricalHintDataExport()
        {
            var websiteAuditCrawlRequest = GetModel<ExportRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            _task = _exporterTaskManager.DoGoogleSheetsExport(t =>
            {
                _csvExporter = new WebsiteAuditor.Exports.Csv.HistoricalHintDataExport(websiteAuditCrawl, ProcessDatabaseSession);
                var audit = GetWebsiteAuditById(websiteAuditCrawl.WebsiteAuditId);
                var filePath = CsvExportBase.GenerateProjectFilePath(audit, WebsiteAuditor.Exports.Csv.HistoricalHintDataExport.SheetName);

                // The sheet name is fixed to the exporter's SheetName constant. The request's
                // SheetName is not read in this action.
                var sheetName = WebsiteAuditor.Exports.Csv.HistoricalHintDataExport.SheetName;
                // rebuildExport true forces a new CSV even when the project file exists and also
                // sets OverwriteExistingFile. The Historical export type and the domain-name title
                // option are passed as well.
                return UploadToGoogleSheets(t, filePath, websiteAuditCrawl, sheetName, true, GoogleSheetsExportType.Historical, true);

            });

            return Json(_task);
        }


        [HttpGet]
        public IActionResult HistoricalAuditDataExport()
        {
            var websiteAuditCrawlRequest = GetModel<ExportRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            _task = _exporterTaskManager.DoGoogleSheetsExport(t =>
            {
                // HistoricDataExport also receives the Logger. Its file name (ReportFileName) and
                // its sheet name (SheetName) are separate constants.
                _csvExporter = new HistoricDataExport(websiteAuditCrawl, ProcessDatabaseSession, Logger);
                var audit = GetWebsiteAuditById(websiteAuditCrawl.WebsiteAuditId);
                var filePath = CsvExportBase.GenerateProjectFilePath(audit, HistoricDataExport.ReportFileName);

                var sheetName = HistoricDataExport.SheetName;
                return UploadToGoogleSheets(t, filePath, websiteAuditCrawl, sheetName, true, GoogleSheetsExportType.Historical, true);

            });

            return Json(_task);
        }


        [HttpGet]
        public IActionResult JsCodeCoverageExport()
        {
            var websiteAuditCrawlRequest = GetModel<ExportRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            _task = _exporterTaskManager.DoGoogleSheetsExport(t =>
            {
                _csvExporter = new JsCodeCoverageExport(websiteAuditCrawl, ProcessDatabaseSession);
                // The coverage reports use fixed file names, "js_code_coverage" here and
                // "css_code_coverage" below, and each has its own fallback sheet name.
                var filePath = CsvExportBase.GenerateReportExportFilePath(websiteAuditCrawl, "js_code_coverage");

                var sheetName = websiteAuditCrawlRequest.SheetName;
                if (sheetName.IsNullOrEmpty()) sheetName = "JavaScript Code Coverage";
                return UploadToGoogleSheets(t, filePath, websiteAuditCrawl, sheetName);

            });

            return Json(_task);
        }

        [HttpGet]
        public IActionResult CssCodeCoverageExport()
        {
            var websiteAuditCrawlRequest = GetModel<ExportRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            _task = _exporterTaskManager.DoGoogleSheetsExport(t =>
            {
                _csvExporter = new CssCodeCoverageExport(websiteAuditCrawl, ProcessDatabaseSession);
                var filePath = CsvExportBase.GenerateReportExportFilePath(websiteAuditCrawl, "css_code_coverage");

                var sheetName = websiteAuditCrawlRequest.SheetName;
                if (sheetName.IsNullOrEmpty()) sheetName = "CSS Code Coverage";
                return UploadToGoogleSheets(t, filePath, websiteAuditCrawl, sheetName);

            });

            return Json(_task);
        }

        [HttpGet]
        public IActionResult SpellingErrorsExport()
        {
            var websiteAuditCrawlRequest = GetModel<ExportRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            _task = _exporterTaskManager.DoGoogleSheetsExport(t =>
            {
                _csvExporter = new SpellingErrorsExport(websiteAuditCrawl, ProcessDatabaseSession);
                // Detailed spelling errors are cached under "spelling_errors".
                var filePath = CsvExportBase.GenerateReportExportFilePath(websiteAuditCrawl, "spelling_errors");

                var sheetName = websiteAuditCrawlRequest.SheetName;
                if (sheetName.IsNullOrEmpty()) sheetName = "Spelling Errors";
                return UploadToGoogleSheets(t, filePath, websiteAuditCrawl, sheetName);

            });

            return Json(_task);
        }

        [HttpGet]
        public IActionResult SpellingErrorsSummaryExport()
        {
            var websiteAuditCrawlRequest = GetModel<ExportRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            _task = _exporterTaskManager.DoGoogleSheetsExport(t =>
            {
                _csvExporter = new SpellingErrorsSummaryExport(websiteAuditCrawl, ProcessDatabaseSession);
                // The summary is cached under its own file name but falls back to the same
                // "Spelling Errors" sheet name as the detailed export.
                var filePath = CsvExportBase.GenerateReportExportFilePath(websiteAuditCrawl, "spelling_errors_summary");

                var sheetName = websiteAuditCrawlRequest.SheetName;
                if (sheetName.IsNullOrEmpty()) sheetName = "Spelling Errors";
                return UploadToGoogleSheets(t, filePath, websiteAuditCrawl, sheetName);

            });

            return Json(_task);

        }

        /// <summary>
        /// Only the first crawl of the pair is loaded, and the CSV exporter is a
        /// DuplicatesByPathExport built from it. The second id appears only in the file name, so
        /// crawls 4 and 9 give the report name "compare _4_9", space included.
        /// </summary>
        [HttpPost]
        public IActionResult CompareAudits([FromBody] CrawlCompareRequest crawlCompareRequest)
        {
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(crawlCompareRequest.WebsiteAuditCrawlIdOne);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            _task = _exporterTaskManager.DoGoogleSheetsExport(t =>
            {
                _csvExporter = new DuplicatesByPathExport(websiteAuditCrawl, ProcessDatabaseSession);
                var filePath = CsvExportBase.GenerateReportExportFilePath(websiteAuditCrawl, $"compare _{crawlCompareRequest.WebsiteAuditCrawlIdOne}_{crawlCompareRequest.WebsiteAuditCrawlIdTwo}");

                var sheetName = crawlCompareRequest.SheetName;
                if (sheetName.IsNullOrEmpty()) sheetName = "Compare Audits";
                return UploadToGoogleSheets(t, filePath, websiteAuditCrawl, sheetName);
            });

            return Json(_task);
        }

        [HttpGet]
        public IActionResult DuplicatesByPathExport()
        {
            var websiteAuditCrawlRequest = GetModel<ExportRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            _task = _exporterTaskManager.DoGoogleSheetsExport(t =>
            {
                _csvExporter = new DuplicatesByPathExport(websiteAuditCrawl, ProcessDatabaseSession);
                // The report name "duplicates_by_path" determines whether an earlier file is
                // reused.
                var filePath = CsvExportBase.GenerateReportExportFilePath(websiteAuditCrawl, "duplicates_by_path");

                var sheetName = websiteAuditCrawlRequest.SheetName;
                if (sheetName.IsNullOrEmpty()) sheetName = "Duplicats by Path";
                return UploadToGoogleSheets(t, filePath, websiteAuditCrawl, sheetName);
            });

            return Json(_task);

        }

        /// <summary>
        /// Unlike ExportStructuredDataOverviewToGoogleSheets, this action caches under the report
        /// name "structured_data_overview" and goes through UploadToGoogleSheets.
        /// </summary>
        [HttpGet]
        public IActionResult StructuredDataOverviewExport()
        {
            var websiteAuditCrawlRequest = GetModel<ExportRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            _task = _exporterTaskManager.DoGoogleSheetsExport(t =>
            {
                _csvExporter = new SchemaOverviewExport(websiteAuditCrawl, ProcessDatabaseSession);
                var filePath = CsvExportBase.GenerateReportExportFilePath(websiteAuditCrawl, "structured_data_overview");

                var sheetName = websiteAuditCrawlRequest.SheetName;
                if (sheetName.IsNullOrEmpty()) sheetName = "Structured Data Overview";
                return UploadToGoogleSheets(t, filePath, websiteAuditCrawl, sheetName);
            });

            return Json(_task);

        }

        /// <summary>
        /// Shared upload step for the actions above. Precondition: _csvExporter already holds the
        /// exporter for this report. The method checks the Google account, then regenerates the CSV
        /// if filePath is empty or missing or rebuildExport is true, otherwise opens the existing
        /// file, and uploads it with ExportData. It returns null after any error it reports to t.
        /// </summary>
        [HttpGet]
        public GoogleSheetsUploadResult UploadToGoogleSheets(ExporterTask t, string filePath, WebsiteAuditCrawl websiteAuditCrawl, string sheetName, bool rebuildExport = false, GoogleSheetsExportType? exportType = null, bool addTitleDomainName = false)
        {
            StreamReader fileStream = null;
            var exportSettings = new GoogleSheetsExportSettings();
            var googleSheetsExportResult = (GoogleSheetsUploadResult)null;
            try
            {

                // The account checks sit inside the try, so the finally block also runs on these
                // early returns, with fileStream still null.
                var googleAccount = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);
                if (googleAccount == null)
                {
                    t.ReportError(DefaultGoogleAccountNotFoundErrorMessage);
                    return null;
                }

                if (!googleAccount.IsAuthenticated)
                {
                    t.ReportError(googleAccount.AuthenticationError);
                    return null;
                }

                // Trace: if the file exists and rebuildExport is false, generation is skipped and
                // the cached file is opened below. If rebuildExport is true, the CSV is
                // regenerated even though the file exists.
                if (filePath.IsNullOrEmpty() || !System.IO.File.Exists(filePath) || rebuildExport)
                {
                    // Handlers are attached to the shared exporter each time a rebuild happens.
                    // The Update handler reads _csvExporter when it is raised, not when it is
                    // attached.
                    _csvExporter.Errored += t.ReportError;
                    _csvExporter.Update += (progress) => {
                        t.ReportProgress(progress / 2);
                        if (t.CancellationToken.IsCancellationRequested)
                        {
                            _csvExporter.Cancel();
                            t.CancellationToken.ThrowIfCancellationRequested();
                        }
                    };
                    fileStream = _csvExporter.ExportToStream();
                }

                // Used when nothing was generated: a missing file ends the job with "No data
                // available.". An existing file is opened with encoding detection, and progress is
                // reported as 25 and then 50.
                if (fileStream == null)
                {
                    if (!System.IO.File.Exists(filePath))
                    {
                        t.ReportError("No data available.");
                        return null;
                    }
                    t.ReportProgress(25);
                    fileStream = new StreamReader(filePath, true);
                    t.ReportProgress(50);
                }

                // The same one-second blocking pause that the explorer-region exports use before
                // starting the upload.
                Thread.Sleep(1000);

                if (fileStream != null)
                {
                    t.ReportSheetsUploadStarted();

                    var googleSheetsExporter = new GoogleSheetsExporter(ProcessDatabaseSession, websiteAuditCrawl, googleAccount);
                    googleSheetsExporter.CellLimitReached += (rowsImported) =>
                    {
                        t.ReportGoogleSheetsExportCellLimitReached(rowsImported);
                    };
                    googleSheetsExporter.Progress += (progress) => {
                        var combinedProgress = 50 + progress / 2;
                        t.ReportProgress(combinedProgress == 100 ? 99 : combinedProgress);
                    };

                    exportSettings.SheetName = sheetName;
                    // ExportType is overridden only when a value is passed. null keeps the default
                    // of a new GoogleSheetsExportSettings, which the non-historical callers rely
                    // on.
                    if(exportType != null)
                    {
                        exportSettings.ExportType = exportType.Value;
                    }
                    // A rebuild also sets OverwriteExistingFile, so callers that pass
                    // rebuildExport true get both a new CSV and the overwrite flag.
                    if(rebuildExport)
                    {
                        exportSettings.OverwriteExistingFile = true;
                    }
                    // AddTitleDomainName is always assigned. It is false unless the caller passes
                    // true, which only the historical exports do.
                    exportSettings.AddTitleDomainName = addTitleDomainName;
                    googleSheetsExportResult = googleSheetsExporter.ExportData(fileStream, exportSettings);

                    t.ReportProgress(100);
                }
            }
            finally
            {
                // The reader is released whether the upload finished, threw, or the method
                // returned early after an error.
                fileStream?.Close();
                fileStream?.Dispose();
            }

            return googleSheetsExportResult;
        }

        #endregion

        /// <summary>
        /// Creates Drive folders for the crawl's audit using the given Google account. It then
        /// stores that account id and the audit folder URL in the crawl's Sheets settings, persists
        /// the crawl, and returns the URL.
        /// </summary>
        [HttpGet]
        public IActionResult RefreshGoogleDriveFolders()
        {
            var auditCrawlId = Request.GetQueryString("websiteAuditCrawlId").ToInt();
            // The crawl id comes from the query string. A value that converts to the default is
            // rejected with 400 before any lookup.
            if (auditCrawlId == default) return BadRequest();

            // googleAccountId is not range-checked. An id with no matching account yields 404 at
            // the lookup below.
            var googleAccountId = Request.GetQueryString("googleAccountId").ToInt();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(auditCrawlId);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            // The account is read directly from the main database, not through
            // GetAccountAndUpdateAccessToken as in the exports, and its authentication state is
            // not checked here.
            var googleAccount = MainDatabaseSession.Query(new GetGoogleAccountByIdQuery(googleAccountId));
            if (googleAccount == null) return NotFound();

            var audit = GetWebsiteAuditById(websiteAuditCrawl.WebsiteAuditId);

            var googleDriveClient = new GoogleDriveClient(ProcessDatabaseSession, websiteAuditCrawl, googleAccount, audit);
            // CreateFolders uses the session, the crawl, the account and the audit. Only the audit
            // folder's id is used afterwards.
            var folders = googleDriveClient.CreateFolders();

            var fileResult = new GoogleSheetsUploadResult();
            // A new upload result carries just the audit folder id, so that GetFolderUrl can turn
            // that id into the URL stored below.
            fileResult.FolderId = folders.AuditFolder.Id;

            // The export delegates read GoogleAccountId from these settings, so storing it here
            // decides which account later exports of this crawl use.
            websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId = googleAccountId;
            websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleDriveFolderUrl = fileResult.GetFolderUrl();
            // Serialize runs after the settings are changed and before the update command, so the
            // command receives the crawl with its current settings serialized.
            websiteAuditCrawl.Serialize();
            MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl));
            return Ok(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleDriveFolderUrl);
        }

        /// <summary>
        /// Exports JavaScript snippet results. Before the task starts, the aggregated rows are
        /// labelled with the name and columns of the snippet they belong to, and rows with no label
        /// are dropped.
        /// </summary>
        [HttpPost]
        public IActionResult ExportJavaScriptSnippetDataToGoogleSheets([FromBody] JavaScriptSnippetExplorerRequest explorerRequest)
        {
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);
            if (websiteAuditCrawl == null)
            {
                return NotFound();
            }

            // Each configured snippet computes its key hash first, because the matching below
            // compares GetKeyHash() with each summary's KeyHash.
            var summaries = ProcessDatabaseSession.Query(new JavaScriptSnippetDataAggregateQuery());
            var snippets = websiteAuditCrawl.Settings.JavaScriptSnippetItems;
            foreach (var snippet in snippets)
                snippet.GenerateKeyHash();
            foreach(var result in summaries)
            {
                // The first snippet with an equal hash wins. For example, a summary whose KeyHash
                // equals that of a snippet named "Prices" gets ColumnHeader "Prices" and that
                // snippet's ColumnNames.
                var snippet = snippets.FirstOrDefault(c => c.GetKeyHash() == result.KeyHash);
                if (snippet != null)
                {
                    result.ColumnHeader = snippet.Name;
                    result.ColumnNames = snippet.ColumnNames;
                }
            }
            // Summaries with no matching snippet keep an empty or null header and are removed
            // here, as are matches whose snippet Name is empty. Only labelled rows reach the query
            // settings.
            summaries.RemoveAll(e => string.IsNullOrEmpty(e.ColumnHeader));

            // The filtered summaries shape the query settings, which JavaScriptSnippetExport uses
            // only when the CSV has to be regenerated.
            var querySettings = JavaScriptSnippetReportController.GetReportQuerySettings(explorerRequest, websiteAuditCrawl, summaries);

            _task = _exporterTaskManager.DoGoogleSheetsExport(t =>
            {
                var googleAccount = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);
                if (googleAccount == null)
                {
                    t.ReportError(DefaultGoogleAccountNotFoundErrorMessage);
                    return null;
                }

                if (!googleAccount.IsAuthenticated)
                {
                    t.ReportError(googleAccount.AuthenticationError);
                    return null;
                }

                StreamReader fileStream = null;
                var exportSettings = new GoogleSheetsExportSettings();
                var googleSheetsExportResult = (GoogleSheetsUploadResult)null;
                try
                {

                    // check if file exists
                    var exportFilePath = JavaScriptSnippetExport.GenerateExportFilePath(websiteAuditCrawl, false);

                    // A file at the path from GenerateExportFilePath(websiteAuditCrawl, false) is
                    // uploaded without regeneration, so the current summaries matter only when no
                    // file exists.
                    if (exportFilePath.IsNullOrEmpty() || !System.IO.File.Exists(exportFilePath))
                    {
                        // export file to gsheet
                        _csvExporter = new JavaScriptSnippetExport(querySettings, websiteAuditCrawl, ProcessDatabaseSession);
                        _csvExporter.Errored += t.ReportError;
                        _csvExporter.Update += (progress) => {
                            t.ReportProgress(progress / 2);
                            if (t.CancellationToken.IsCancellationRequested)
                            {
                                _csvExporter.Cancel();
                                t.CancellationToken.ThrowIfCancellationRequested();
                            }
                        };
                        _csvExporter.Errored += t.ReportError;

                        fileStream = _csvExporter.ExportToStream();
                    }

                    if (fileStream == null)
                    {
                        if (!System.IO.File.Exists(exportFilePath))
                        {
                            t.ReportError("No data available.");
                            return null;
                        }
                        t.ReportProgress(25);
                        fileStream = new StreamReader(exportFilePath, true);
                        t.ReportProgress(50);
                    }

                    Thread.Sleep(1000);

                    if (fileStream != null)
                    {
                        t.ReportSheetsUploadStarted();

                        var googleSheetsExporter = new GoogleSheetsExporter(ProcessDatabaseSession, websiteAuditCrawl, googleAccount);
                        googleSheetsExporter.CellLimitReached += (rowsImported) =>
                        {
                            t.ReportGoogleSheetsExportCellLimitReached(rowsImported);
                        };
                        googleSheetsExporter.Progress += (progress) => {
                            var combinedProgress = 50 + progress / 2;
                            t.ReportProgress(combinedProgress == 100 ? 99 : combinedProgress);
                        };
                        var sheetName = explorerRequest.SheetName;
                        // An empty sheet name falls back to "JavaScript Snippet Data".
                        if (sheetName.IsNullOrEmpty()) sheetName = "JavaScript Snippet Data";
                        exportSettings.SheetName = sheetName;
                        googleSheetsExportResult = googleSheetsExporter.ExportData(fileStream, exportSettings);

                        t.ReportProgress(100);
                    }

                    // The result is returned from inside the try. The finally block still disposes
                    // the reader before the value leaves the delegate.
                    return googleSheetsExportResult;
                }
                finally
                {
                    // Only Dispose is called here. Disposing a StreamReader also closes it and its
                    // underlying stream.
                    fileStream?.Dispose();
                }
            });

            return Json(_task);
        }

    }
}
