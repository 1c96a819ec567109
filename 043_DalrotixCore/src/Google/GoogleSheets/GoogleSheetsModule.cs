/*
 * Exposes HTTP routes that turn website audit crawl data into Google Sheets, plus routes to cancel
 * a running export and to rebuild the crawl's Google Drive folders. Most handlers bind a request,
 * load the crawl, build their export settings at request time, and pass a work delegate to
 * ExporterTaskManager.Instance.DoGoogleSheetsExport; the ExporterTask that call returns is sent
 * back as JSON. Inside the delegate, the crawl's Google account is fetched first. A CSV exporter
 * then writes the data to a stream, or a CSV already on disk is opened, and GoogleSheetsExporter
 * uploads it. Progress is split into 0–50 for the CSV phase and 50–100 for the upload. The fields
 * _task and _csvExporter hold the latest task and CSV exporter, which CancelExport, the progress
 * handlers and UploadToGoogleSheets read back. The hint section, all-hints, audit summary and
 * single-URL exports skip the CSV phase and pass the sheets exporter's combined progress straight
 * through.
 */
using Nancy;
using Nancy.ModelBinding;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.ContentExtraction;
using Dalrotix.Core.ContentExtraction.Exports;
using Dalrotix.Core.ContentExtraction.Modules;
using Dalrotix.Core.ContentExtraction.Requests;
using Dalrotix.Core.ContentSearch;
using Dalrotix.Core.ContentSearch.Exports;
using Dalrotix.Core.ContentSearch.Modules;
using Dalrotix.Core.ContentSearch.Requests;
using Dalrotix.Core.Data;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Models.Requests;
using Dalrotix.Core.HtmlTemplates;
using Dalrotix.Core.HtmlTemplates.Queries;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy.Modules.Google;
using Dalrotix.Core.Reports;
using Dalrotix.Core.SignalR;
using Dalrotix.Core.StructuredData;
using Dalrotix.Core.StructuredData.Exports;
using Dalrotix.Core.StructuredData.Modules;
using Dalrotix.Core.StructuredData.Requests;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Crawl.Exports;
using Dalrotix.Core.WebsiteAuditor.Exports;
using Dalrotix.Core.WebsiteAuditor.Exports.Csv;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Links.Models;
using Dalrotix.Core.WebsiteAuditor.Links.Modules;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Modules;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.StructuredData;
using System;
using System.IO;
using System.Threading;
using System.Web;

namespace Dalrotix.Core.Google.GoogleSheets
{
    /// <summary>
    /// Nancy module whose constructor maps every route to a private handler; each handler returns a
    /// Response, either the task JSON, true, a status code or a folder URL string.
    /// </summary>
    internal class GoogleSheetsModule : GoogleBaseModule
    {
        /// <summary>
        /// Passed into every GoogleSheetsExporter, the explorer-style CSV exporters and the Drive
        /// client created in this module.
        /// </summary>
        private readonly Application _application;
        /// <summary>
        /// CSV exporter of the export that started most recently in this instance. Each delegate
        /// assigns it before streaming, and its Update handler reads it back to cancel, so starting
        /// a second export replaces the exporter the first one's handler would cancel.
        /// UploadToGoogleSheets needs this field set before it is called.
        /// </summary>
        private CsvExportBase _csvExporter;
        /// <summary>
        /// Task returned by the last DoGoogleSheetsExport call from this instance; serialised into
        /// each export response and cancelled by CancelExport.
        /// </summary>
        private ExporterTask _task;
        private HintExport _hintExporter;

        /// <summary>
        /// The string "GoogleSheets" goes to GoogleBaseModule together with the main database
        /// session and logger; the base class supplies
        /// GetWebsiteAuditCrawlAndCreateDatabaseSession, GetAccountAndUpdateAccessToken,
        /// ProcessDatabaseSession and MainDatabaseSession used by the handlers.
        /// </summary>
        public GoogleSheetsModule(Application application, MainDatabaseSession mainDatabaseSession, ILogger logger) : base(mainDatabaseSession, logger, "GoogleSheets")
        {
            _application = application;

            // Explorer grid exports; each binds its own request type from the POST body so the
            // current filters and columns shape the export.
            Post["ExplorerExportToGoogleSheets"] = ExplorerExportToGoogleSheets;
            Post["LinkExplorerExportToGoogleSheets"] = LinkExplorerExportToGoogleSheets;
            Post["AnchorTextExplorerExportToGoogleSheets"] = AnchorTextExplorerExportToGoogleSheets;

            // Explorer variants that switch the query to incoming links or to resource references
            // before exporting.
            Post["ExplorerExportIncomingLinksToGoogleSheets"] = ExplorerExportIncomingLinksToGoogleSheets;
            Post["ExplorerExportIncomingReferencesToGoogleSheets"] = ExplorerExportIncomingReferencesToGoogleSheets;

            // Structured data, schema, search feature, content extraction and content search
            // exports, all POST with their explorer request bodies.
            Post["StructuredDataExplorerExport"] = StructuredDataExplorerExport;
            Post["ExportContentExtractionDataToGoogleSheets"] = ExportContentExtractionDataToGoogleSheets;
            Post["ExportContentSearchDataToGoogleSheets"] = ExportContentSearchDataToGoogleSheets;
            Post["ExportStructuredDataOverviewToGoogleSheets"] = ExportStructuredDataOverviewToGoogleSheets;
            Post["SchemaExplorerExport"] = SchemaExplorerExport;
            Post["SearchFeatureExplorerExport"] = SearchFeatureExplorerExport;

            // Hint, redirect chain, audit summary and single-URL exports, bound from the GET query
            // string.
            Get["RedirectChainsExport"] = RedirectChainsExport;
            Get["HintExportToGoogleSheets"] = HintExportToGoogleSheets;
            Get["ExportHintSectionToGoogleSheets"] = ExportHintSectionToGoogleSheets;
            Get["ExportAllHintsToGoogleSheets"] = ExportAllHintsToGoogleSheets;
            Get["ExportAuditSummaryToGoogleSheets"] = ExportAuditSummaryToGoogleSheets;
            Get["ExportUrlToGoogleSheets"] = ExportUrlToGoogleSheets;

            // Cancels whatever export this instance and the task manager are running; see
            // CancelExport.
            Get["CancelExport"] = CancelExport;

            // Rebuilds the Drive folder structure for a crawl and returns the folder URL rather
            // than a task.
            Get["RefreshGoogleDriveFolders"] = RefreshGoogleDriveFolders;



            // Primary Export Endpoints
            Get["InternalUrlsExport"] = InternalUrlsExport;
            // ExternalExport and ResourcesExport share UrlsExport with InternalUrlsExport and
            // differ only in ReportQueryType; the uncrawled, cookie and structured data overview
            // routes below also end in UploadToGoogleSheets.
            Get["ExternalExport"] = ExternalExport;
            Get["ResourcesExport"] = ResourcesExport;
            Get["UncrawledUrlsExport"] = UncrawledUrlsExport;
            Get["CookieExport"] = CookieExport;
            Get["StructuredDataOverviewExport"] = StructuredDataOverviewExport;

            // Bulk content search export; it binds only an ExportRequest and, unlike the other
            // POST routes, records no user event.
            Post["ExportContentSearchBulkToGoogleSheets"] = ExportContentSearchBulkToGoogleSheets;
        }

        /// <summary>
        /// Stops the current export in two ways: through this instance's _task, and through the
        /// task manager's own Cancel, which runs even when _task is null.
        /// </summary>
        private Response CancelExport(dynamic o)
        {
            // Any exception, from binding or either Cancel call, is swallowed, so the client
            // always gets true whether or not anything was cancelled.
            try
            {
                this.Bind<ExportRequest>();
                Application.AddUniqueUserEvent($"Cancel Export");
                // _task is null until an export has started in this instance; the null-conditional
                // call skips it in that case.
                _task?.Cancel();

                ExporterTaskManager.Instance.Cancel();
            }
            catch { }

            // Constant true response; it does not report whether a task was actually found or
            // stopped.
            return Response.AsJson(true);
        }

        /// <summary>
        /// Exports the URL explorer grid. The crawl, ExporterSettings and report query settings are
        /// built here at request time and captured by the delegate, which builds the CSV into a
        /// stream and uploads it in one pass, without reusing any file on disk.
        /// </summary>
        private Response ExplorerExportToGoogleSheets(dynamic o)
        {

            Application.AddUniqueUserEvent("Export Explorer to Google Sheets");

            var explorerRequest = this.Bind<ExplorerRequest>();

            // Loaded once at request time; the delegate reads this object's
            // GoogleSheetsSettings.GoogleAccountId to pick the Google account.
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

            // Name is the requested sheet name. UrlsOnly comes from the request. The hint that
            // GetReportQuerySettings returns through its out parameter is discarded here, unlike
            // in the incoming links and references exports.
            var settings = new ExporterSettings<UrlResource>()
            {
                Name = explorerRequest.SheetName,
                WebsiteAuditCrawl = websiteAuditCrawl,
                UrlsOnly = explorerRequest.UrlsOnly,
                ReportQuerySettings = ExplorerModule.GetReportQuerySettings(explorerRequest, websiteAuditCrawl, out var _)
            };

            // The delegate receives the ExporterTask t and reports progress, errors and the upload
            // phase through it. Its return value is the upload result, and returning null after
            // ReportError ends the export without contacting Sheets.
            _task = ExporterTaskManager.Instance.DoGoogleSheetsExport(t =>
            {
                // Get the access token, refreshing if necessary.
                GoogleAccount account = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);

                // This will happen if there are multiple logins...
                if (account == null)
                {
                    t.ReportError("No authorised Google Account found.");
                    return null;
                }

                // A new CSV exporter is created per run and stored in the shared field so the
                // Update handler below can reach it.
                _csvExporter = new ExplorerExport<UrlResource>(settings, _application, websiteAuditCrawl, ProcessDatabaseSession);
                // Maps CSV progress into the first half of the bar and checks for cancellation on
                // every update.
                _csvExporter.Update += progress =>
                {
                    // Halves CSV progress, e.g. CSV at 60 reports 30, so this phase never passes
                    // 50.
                    t.ReportProgress(progress / 2);

                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        // After stopping the CSV exporter, this throws OperationCanceledException
                        // from inside the Update callback, so the export is abandoned without
                        // reaching the upload.
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                // CSV exporter errors are forwarded unchanged to the task's error report.
                _csvExporter.Errored += t.ReportError;

                GoogleSheetsUploadResult result = null;
                // The using block disposes the CSV stream even when ExportData throws or the task
                // is cancelled during upload.
                using (var sr = _csvExporter.ExportToStream())
                {
                    t.ReportSheetsUploadStarted();
                    // Pins the bar at 50 once the CSV stream is ready, before the first upload
                    // progress event arrives.
                    t.ReportProgress(50);

                    var exporter = new GoogleSheetsExporter(_application, ProcessDatabaseSession, websiteAuditCrawl, account);

                    // Forwards the number of rows imported when the sheets exporter hits its cell
                    // limit, so the task can report a partial upload.
                    exporter.CellLimitReached += rowsImported => { t.ReportGoogleSheetsExportCellLimitReached(rowsImported); };

                    exporter.Progress += progress =>
                    {
                        // Maps upload progress into 50–100: upload at 40 gives 50 + 20 = 70.
                        // Upload at 100 gives 100, which is reported as 99, so only the explicit
                        // ReportProgress(100) after ExportData returns marks completion.
                        var percentage = 50 + (progress / 2);
                        t.ReportProgress(percentage == 100 ? 99 : percentage);
                    };

                    var exportSettings = new GoogleSheetsExportSettings()
                    {
                        SheetName = explorerRequest.SheetName
                    };

                    // Reads the CSV stream and writes it to a sheet with the requested name; the
                    // result is what the delegate returns to the task.
                    result = exporter.ExportData(sr, exportSettings);

                    t.ReportProgress(100);
                }

                return result;
            });

            return Response.AsJson(_task);
        }

        /// <summary>
        /// Exports the link explorer grid; the structure matches ExplorerExportToGoogleSheets, but
        /// the query settings come from LinkExplorerModule and are passed to the CSV exporter on
        /// their own rather than through ExporterSettings.
        /// </summary>
        private Response LinkExplorerExportToGoogleSheets(dynamic o)
        {
            Application.AddUniqueUserEvent("Export Link Explorer to Google Sheets");

            var explorerRequest = this.Bind<LinkExplorerRequest>();

            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

            // Only the name and crawl go into ExporterSettings here; filtering lives in
            // querySettings.
            var settings = new ExporterSettings<Link>()
            {
                Name = explorerRequest.SheetName,
                WebsiteAuditCrawl = websiteAuditCrawl
            };

            // Computed at request time from the bound filters, so later changes in the client do
            // not affect this export.
            var querySettings = LinkExplorerModule.GetReportQuerySettings(explorerRequest, websiteAuditCrawl);

            _task = ExporterTaskManager.Instance.DoGoogleSheetsExport(t =>
            {
                // Get the access token, refreshing if necessary.
                GoogleAccount account = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);

                // This will happen if there are multiple logins...
                if (account == null)
                {
                    t.ReportError("No authorised Google Account found.");
                    return null;
                }

                // Stored in the shared field so the cancellation check in Update can stop this
                // exporter.
                _csvExporter = new LinkExplorerExport<Link>(settings, querySettings, _application, websiteAuditCrawl, ProcessDatabaseSession);
                _csvExporter.Update += progress =>
                {
                    // Same halving as the other streamed exports: CSV progress 80 reports 40.
                    t.ReportProgress(progress / 2);

                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        // Throws OperationCanceledException from the callback after cancelling the
                        // exporter, ending the run before upload.
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                _csvExporter.Errored += t.ReportError;

                GoogleSheetsUploadResult result = null;
                // The stream comes straight from the exporter and is disposed when the using block
                // exits, on success, error or cancellation.
                using (var sr = _csvExporter.ExportToStream())
                {
                    t.ReportSheetsUploadStarted();
                    // The upload phase starts at 50 regardless of the last CSV progress value.
                    t.ReportProgress(50);

                    var exporter = new GoogleSheetsExporter(_application, ProcessDatabaseSession, websiteAuditCrawl, account);

                    exporter.CellLimitReached += rowsImported => { t.ReportGoogleSheetsExportCellLimitReached(rowsImported); };

                    exporter.Progress += progress =>
                    {
                        var percentage = 50 + (progress / 2);
                        // 50 + upload/2, held at 99 until ExportData returns; e.g. upload 100
                        // gives 100, which is shown as 99.
                        t.ReportProgress(percentage == 100 ? 99 : percentage);
                    };

                    var exportSettings = new GoogleSheetsExportSettings()
                    {
                        SheetName = explorerRequest.SheetName
                    };

                    result = exporter.ExportData(sr, exportSettings);

                    t.ReportProgress(100);
                }

                return result;
            });

            return Response.AsJson(_task);
        }

        /// <summary>
        /// Exports the anchor text explorer grid in the same two-phase way, with query settings
        /// from AnchorTextExplorerModule built at request time.
        /// </summary>
        private Response AnchorTextExplorerExportToGoogleSheets(dynamic o)
        {
            Application.AddUniqueUserEvent("Export Anchor Text Explorer to Google Sheets");

            var explorerRequest = this.Bind<AnchorTextExplorerRequest>();

            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

            var settings = new ExporterSettings<AnchorText>()
            {
                Name = explorerRequest.SheetName,
                WebsiteAuditCrawl = websiteAuditCrawl
            };

            // Captured by the delegate; the crawl passed here is the same instance the exporters
            // later use.
            var querySettings = AnchorTextExplorerModule.GetReportQuerySettings(explorerRequest, websiteAuditCrawl);

            _task = ExporterTaskManager.Instance.DoGoogleSheetsExport(t =>
            {
                // Get the access token, refreshing if necessary.
                GoogleAccount account = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);

                // This will happen if there are multiple logins...
                if (account == null)
                {
                    t.ReportError("No authorised Google Account found.");
                    return null;
                }

                // Generic over AnchorText; it receives both the settings and the separately built
                // query settings.
                _csvExporter = new AnchorTextExplorerExport<AnchorText>(settings, querySettings, _application, websiteAuditCrawl, ProcessDatabaseSession);
                _csvExporter.Update += progress =>
                {
                    // Maps CSV progress to 0–50, e.g. 50 becomes 25.
                    t.ReportProgress(progress / 2);

                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        // The throw aborts ExportToStream from inside its own progress event after
                        // the exporter has been told to cancel.
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                _csvExporter.Errored += t.ReportError;

                GoogleSheetsUploadResult result = null;
                // Disposed by the using block, including when the upload is interrupted by an
                // exception.
                using (var sr = _csvExporter.ExportToStream())
                {
                    t.ReportSheetsUploadStarted();
                    t.ReportProgress(50);

                    var exporter = new GoogleSheetsExporter(_application, ProcessDatabaseSession, websiteAuditCrawl, account);

                    exporter.CellLimitReached += rowsImported => { t.ReportGoogleSheetsExportCellLimitReached(rowsImported); };

                    exporter.Progress += progress =>
                    {
                        var percentage = 50 + (progress / 2);
                        // Upload progress 20 gives 60; the computed 100 is shown as 99 until the
                        // final explicit 100.
                        t.ReportProgress(percentage == 100 ? 99 : percentage);
                    };

                    var exportSettings = new GoogleSheetsExportSettings()
                    {
                        SheetName = explorerRequest.SheetName
                    };

                    // Uploads the anchor text CSV under the requested sheet name.
                    result = exporter.ExportData(sr, exportSettings);

                    t.ReportProgress(100);
                }

                return result;
            });

            return Response.AsJson(_task);
        }

        /// <summary>
        /// Exports one hint. The hint is looked up by name at request time, and inside the delegate
        /// an existing hint CSV is reused when one of two candidate paths exists; otherwise
        /// HintExport regenerates it. The upload goes through ExportHint so the chosen hint or HTML
        /// template type applies.
        /// </summary>
        private Response HintExportToGoogleSheets(dynamic o)
        {

            Application.AddUniqueUserEvent("Export Hint to Google Sheets");

            var hintRequest = this.Bind<HintRequest>();

            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(hintRequest.WebsiteAuditCrawlId);
            var hintsClient = new HintsClient(websiteAuditCrawl);
            // Resolved before the task starts; hint feeds the file path lookup, the exporter and
            // the default sheet name.
            var hint = hintsClient.Get(hintRequest.Name);

            _task = ExporterTaskManager.Instance.DoGoogleSheetsExport(t =>
            {
                // Get the access token, refreshing if necessary.
                GoogleAccount account = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);

                // This will happen if there are multiple logins...
                if (account == null)
                {
                    t.ReportError("No authorised Google Account found.");
                    return null;
                }

                // sr stays null when a cached file is found; the block after the lookup uses that
                // null to decide to open the file from disk.
                StreamReader sr = null;
                GoogleSheetsUploadResult result = null;

                var exportSettings = new GoogleSheetsExportSettings();
                // A non-zero TemplateNumber selects the HTML template export and loads that
                // template through the process session; zero means a plain hint export.
                if (hintRequest.TemplateNumber != 0)
                {
                    exportSettings.ExportType = GoogleSheetsExportType.HtmlTemplateHint;

                    exportSettings.HtmlTemplate = ProcessDatabaseSession.Query(new GetHtmlTemplateQuery(hintRequest.TemplateNumber));
                }
                else
                {
                    exportSettings.ExportType = GoogleSheetsExportType.Hint;
                }

                try
                {

                    // First candidate location for a previously written hint CSV.
                    var filePath = CsvExportBase.GenerateHintExportFilePath(websiteAuditCrawl, hint);
                    if (filePath.IsNullOrEmpty() || !File.Exists(filePath))
                    {
                        // The second candidate comes from the same generator with its extra flag
                        // set; the lookup only falls through to regeneration when neither path has
                        // a file.
                        filePath = CsvExportBase.GenerateHintExportFilePath(websiteAuditCrawl, hint, true);

                        if (filePath.IsNullOrEmpty() || !File.Exists(filePath))
                        {
                            // Built with the request's root, template number and export file name,
                            // so a regenerated file reflects those options.
                            _csvExporter = new HintExport(Application, websiteAuditCrawl, ProcessDatabaseSession, hint, hintRequest.Root, hintRequest.TemplateNumber, hintRequest.ExportFileName);
                            _csvExporter.Errored += t.ReportError;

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

                            sr = _csvExporter.ExportToStream();
                        }
                    }

                    // sr is null when a cached file was found, or when ExportToStream returned
                    // null. In the second case filePath is the second candidate, which does not
                    // exist, so the task reports "No hint data available." and ends.
                    if (sr == null)
                    {
                        if (!File.Exists(filePath))
                        {
                            t.ReportError("No hint data available.");
                            return null;
                        }

                        // A cached file skips the CSV phase, so progress jumps to 25 while opening
                        // it and then to 50.
                        t.ReportProgress(25);
                        sr = new StreamReader(filePath);
                        t.ReportProgress(50);
                    }

                    // Every path pauses this worker for one second before the upload starts.
                    Thread.Sleep(1000);

                    // At this point sr is always non-null, because the null case either returned
                    // or opened the file.
                    if (sr != null)
                    {
                        t.ReportSheetsUploadStarted();

                        var exporter = new GoogleSheetsExporter(_application, ProcessDatabaseSession, websiteAuditCrawl, account);

                        exporter.CellLimitReached += rowsImported => { t.ReportGoogleSheetsExportCellLimitReached(rowsImported); };

                        exporter.Progress += progress =>
                        {
                            var percentage = 50 + (progress / 2);
                            t.ReportProgress(percentage == 100 ? 99 : percentage);
                        };

                        // Falls back to the hint's title when the request gives no sheet name.
                        exportSettings.SheetName = hintRequest.SheetName;
                        if (exportSettings.SheetName.IsNullOrEmpty())
                        {
                            exportSettings.SheetName = hint.Title;
                        }

                        // ExportHint uses the ExportType and any HtmlTemplate set before the try
                        // block.
                        result = exporter.ExportHint(sr, exportSettings);

                        t.ReportProgress(100);
                    }
                }
                finally
                {
                    // Runs on success, on the early "No hint data" return (sr is null then) and on
                    // cancellation, so a stream opened from disk is always released.
                    if (sr != null)
                    {
                        sr.Close();
                    }
                    sr?.Dispose();
                }

                return result;
            });

            return Response.AsJson(_task);
        }

        /// <summary>
        /// Exports content extraction data. The query settings are built at request time with the
        /// process session, and a CSV already at the crawl's content extraction path is uploaded
        /// instead of being regenerated.
        /// </summary>
        private Response ExportContentExtractionDataToGoogleSheets(dynamic o)
        {
            Application.AddUniqueUserEvent("Export Content Extraction Data to Google Sheets");

            var explorerRequest = this.Bind<ContentExtractionExplorerRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

            // Unlike most explorers, this query needs ProcessDatabaseSession to build its
            // settings.
            var querySettings = ContentExtractionReportModule.GetReportQuerySettings(explorerRequest, websiteAuditCrawl, ProcessDatabaseSession);

            _task = ExporterTaskManager.Instance.DoGoogleSheetsExport(t =>
            {

                // Get the access token, refreshing if necessary.
                GoogleAccount account = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);

                // This will happen if there are multiple logins...
                if (account == null)
                {
                    t.ReportError("No authorised Google Account found.");
                    return null;
                }

                StreamReader sr = null;
                GoogleSheetsUploadResult result = null;

                try
                {

                    // The path depends only on the crawl, so an existing file there is uploaded as
                    // is and this request's querySettings apply only when the file has to be
                    // regenerated.
                    var filePath = ContentExtractionExport.GenerateExportFilePath(websiteAuditCrawl);
                    if (filePath.IsNullOrEmpty() || !File.Exists(filePath))
                    {
                        // Regenerates the CSV from the request's query settings and makes its
                        // stream the upload source.
                        _csvExporter = new ContentExtractionExport(querySettings, _application, websiteAuditCrawl, ProcessDatabaseSession);
                        _csvExporter.Errored += t.ReportError;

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

                        sr = _csvExporter.ExportToStream();
                    }

                    // A null sr means either the file existed or the exporter produced no stream;
                    // with no file on disk the task ends with "No data available."
                    if (sr == null)
                    {
                        if (!File.Exists(filePath))
                        {
                            t.ReportError("No data available.");
                            return null;
                        }

                        // Reusing the file skips the CSV phase: 25 while opening, then 50.
                        t.ReportProgress(25);
                        sr = new StreamReader(filePath);
                        t.ReportProgress(50);
                    }

                    // Pauses one second before the upload, whichever source was chosen.
                    Thread.Sleep(1000);

                    if (sr != null)
                    {
                        t.ReportSheetsUploadStarted();

                        var exporter = new GoogleSheetsExporter(_application, ProcessDatabaseSession, websiteAuditCrawl, account);

                        exporter.CellLimitReached += rowsImported => { t.ReportGoogleSheetsExportCellLimitReached(rowsImported); };

                        exporter.Progress += progress =>
                        {
                            var percentage = 50 + (progress / 2);
                            t.ReportProgress(percentage == 100 ? 99 : percentage);
                        };

                        // The default sheet name applies when the request leaves it empty or null.
                        var sheetName = explorerRequest.SheetName;
                        if (sheetName.IsNullOrEmpty())
                        {
                            sheetName = "Content Extraction Data";
                        }

                        var exportSettings = new GoogleSheetsExportSettings()
                        {
                            SheetName = sheetName
                        };

                        // ExportData here, not ExportHint, since this is plain tabular data.
                        result = exporter.ExportData(sr, exportSettings);

                        t.ReportProgress(100);
                    }
                }
                finally
                {
                    // The stream, whether generated or opened from disk, is closed on every exit
                    // from the try.
                    if (sr != null)
                    {
                        sr.Close();
                    }
                    sr?.Dispose();
                }

                return result;
            });

            return Response.AsJson(_task);
        }

        /// <summary>
        /// Exports bulk content search data for a crawl. Only the crawl id and sheet name are read
        /// from the request, and a CSV already at the bulk export path is reused.
        /// </summary>
        private Response ExportContentSearchBulkToGoogleSheets(dynamic o)
        {
            var websiteAuditCrawlRequest= this.Bind<ExportRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);

          
            // Nothing but the crawl and the request is captured; the bulk exporter needs no query
            // settings.
            _task = ExporterTaskManager.Instance.DoGoogleSheetsExport(t =>
            {

                // Get the access token, refreshing if necessary.
                GoogleAccount account = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);

                // This will happen if there are multiple logins...
                if (account == null)
                {
                    t.ReportError("No authorised Google Account found.");
                    return null;
                }

                StreamReader sr = null;
                GoogleSheetsUploadResult result = null;

                try
                {

                    // One file per crawl; when it exists it is uploaded without regenerating.
                    var filePath = ContentSearchBulkExport.GenerateExportFilePath(websiteAuditCrawl);
                    if (filePath.IsNullOrEmpty() || !File.Exists(filePath))
                    {
                        // Regenerates the bulk CSV from the crawl alone.
                        _csvExporter = new ContentSearchBulkExport(_application, websiteAuditCrawl, ProcessDatabaseSession);
                        _csvExporter.Errored += t.ReportError;

                        _csvExporter.Update += (progress) =>
                        {
                            // CSV progress 30 reports 15.
                            t.ReportProgress(progress / 2);

                            if (t.CancellationToken.IsCancellationRequested)
                            {
                                _csvExporter.Cancel();
                                t.CancellationToken.ThrowIfCancellationRequested();
                            }
                        };
                        _csvExporter.Errored += t.ReportError;

                        sr = _csvExporter.ExportToStream();
                    }

                    // With neither a generated stream nor a file on disk, the task reports "No
                    // data available." and returns null.
                    if (sr == null)
                    {
                        if (!File.Exists(filePath))
                        {
                            t.ReportError("No data available.");
                            return null;
                        }

                        t.ReportProgress(25);
                        sr = new StreamReader(filePath);
                        t.ReportProgress(50);
                    }

                    // Both the fresh-stream and cached-file paths wait one second here.
                    Thread.Sleep(1000);

                    if (sr != null)
                    {
                        t.ReportSheetsUploadStarted();

                        var exporter = new GoogleSheetsExporter(_application, ProcessDatabaseSession, websiteAuditCrawl, account);

                        exporter.CellLimitReached += rowsImported => { t.ReportGoogleSheetsExportCellLimitReached(rowsImported); };

                        exporter.Progress += progress =>
                        {
                            var percentage = 50 + (progress / 2);
                            t.ReportProgress(percentage == 100 ? 99 : percentage);
                        };

                        // Defaults to the same sheet name as the filtered content search export.
                        var sheetName = websiteAuditCrawlRequest.SheetName;
                        if (sheetName.IsNullOrEmpty())
                        {
                            sheetName = "Content Search Data";
                        }

                        var exportSettings = new GoogleSheetsExportSettings()
                        {
                            SheetName = sheetName
                        };

                        result = exporter.ExportData(sr, exportSettings);

                        t.ReportProgress(100);
                    }
                }
                finally
                {
                    // Releases the stream on every exit path, including the early return where sr
                    // is still null.
                    if (sr != null)
                    {
                        sr.Close();
                    }
                    sr?.Dispose();
                }

                return result;
            });

            return Response.AsJson(_task);
        }

        /// <summary>
        /// Exports filtered content search results. Query settings are built at request time from
        /// the process session, and the CSV is always rebuilt because any file at the export path
        /// is deleted first.
        /// </summary>
        private Response ExportContentSearchDataToGoogleSheets(dynamic o)
        {
            Application.AddUniqueUserEvent("Export Content Search Data to Google Sheets");

            var explorerRequest = this.Bind<ContentSearchExplorerRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

            // Note the argument order: the session comes first here, unlike the content extraction
            // module's call.
            var querySettings = ContentSearchReportModule.GetReportQuerySettings(ProcessDatabaseSession, explorerRequest, websiteAuditCrawl);

            _task = ExporterTaskManager.Instance.DoGoogleSheetsExport(t =>
            {

                // Get the access token, refreshing if necessary.
                GoogleAccount account = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);

                // This will happen if there are multiple logins...
                if (account == null)
                {
                    t.ReportError("No authorised Google Account found.");
                    return null;
                }

                StreamReader sr = null;
                GoogleSheetsUploadResult result = null;

                try
                {

                    var filePath = ContentSearchExport.GenerateExportFilePath(websiteAuditCrawl);
                    // A file left by an earlier export may hold other filters, so it is rebuilt.
                    if (!filePath.IsNullOrEmpty() && File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                    // After the deletion above, the file is gone whenever the path is non-empty,
                    // so this branch always runs and the CSV is regenerated from this request's
                    // querySettings.
                    if (filePath.IsNullOrEmpty() || !File.Exists(filePath))
                    {
                        _csvExporter = new ContentSearchExport(querySettings, _application, websiteAuditCrawl, ProcessDatabaseSession);
                        _csvExporter.Errored += t.ReportError;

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

                        sr = _csvExporter.ExportToStream();
                    }

                    // Only reachable when ExportToStream returned null; the file was just deleted,
                    // so this ends with "No data available."
                    if (sr == null)
                    {
                        if (!File.Exists(filePath))
                        {
                            t.ReportError("No data available.");
                            return null;
                        }

                        t.ReportProgress(25);
                        sr = new StreamReader(filePath);
                        t.ReportProgress(50);
                    }

                    // One-second pause before the upload starts.
                    Thread.Sleep(1000);

                    if (sr != null)
                    {
                        t.ReportSheetsUploadStarted();

                        var exporter = new GoogleSheetsExporter(_application, ProcessDatabaseSession, websiteAuditCrawl, account);

                        exporter.CellLimitReached += rowsImported => { t.ReportGoogleSheetsExportCellLimitReached(rowsImported); };

                        exporter.Progress += progress =>
                        {
                            var percentage = 50 + (progress / 2);
                            t.ReportProgress(percentage == 100 ? 99 : percentage);
                        };

                        // Sheet name defaults to "Content Search Data" when empty.
                        var sheetName = explorerRequest.SheetName;
                        if (sheetName.IsNullOrEmpty())
                        {
                            sheetName = "Content Search Data";
                        }

                        var exportSettings = new GoogleSheetsExportSettings()
                        {
                            SheetName = sheetName
                        };

                        result = exporter.ExportData(sr, exportSettings);

                        t.ReportProgress(100);
                    }
                }
                finally
                {
                    // Closes the regenerated stream on success, cancellation or error.
                    if (sr != null)
                    {
                        sr.Close();
                    }
                    sr?.Dispose();
                }

                return result;
            });

            return Response.AsJson(_task);
        }

        /// <summary>
        /// POST variant of the structured data overview export. It binds a HintRequest but reads
        /// only the crawl id and sheet name, reuses an existing overview CSV, and otherwise
        /// regenerates it with StructuredDataOverviewExport.
        /// </summary>
        private Response ExportStructuredDataOverviewToGoogleSheets(dynamic o)
        {
            Application.AddUniqueUserEvent("Export Structured Data Overview to Google Sheets");

            var hintRequest = this.Bind<HintRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(hintRequest.WebsiteAuditCrawlId);

            // The delegate follows the same cached-file-or-regenerate flow as
            // UploadToGoogleSheets, written out inline.
            _task = ExporterTaskManager.Instance.DoGoogleSheetsExport(t =>
            {

                // Get the access token, refreshing if necessary.
                GoogleAccount account = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);

                // This will happen if there are multiple logins...
                if (account == null)
                {
                    t.ReportError("No authorised Google Account found.");
                    return null;
                }

                StreamReader sr = null;
                GoogleSheetsUploadResult result = null;

                try
                {

                    // Resolves the same "structured_data_overview" path as the GET
                    // StructuredDataOverviewExport route, so a file at that path is uploaded by
                    // either route.
                    var filePath = CsvExportBase.GenerateReportExportFilePath(websiteAuditCrawl, "structured_data_overview");
                    if (filePath.IsNullOrEmpty() || !File.Exists(filePath))
                    {
                        _csvExporter = new StructuredDataOverviewExport(Application, websiteAuditCrawl, ProcessDatabaseSession);
                        _csvExporter.Errored += t.ReportError;

                        _csvExporter.Update += (progress) =>
                        {
                            // CSV progress 90 reports 45.
                            t.ReportProgress(progress / 2);

                            if (t.CancellationToken.IsCancellationRequested)
                            {
                                _csvExporter.Cancel();
                                t.CancellationToken.ThrowIfCancellationRequested();
                            }
                        };
                        _csvExporter.Errored += t.ReportError;

                        sr = _csvExporter.ExportToStream();
                    }

                    // No stream and no file means the task ends with "No data available."
                    if (sr == null)
                    {
                        if (!File.Exists(filePath))
                        {
                            t.ReportError("No data available.");
                            return null;
                        }

                        t.ReportProgress(25);
                        sr = new StreamReader(filePath);
                        t.ReportProgress(50);
                    }

                    // One-second pause before the upload in both branches.
                    Thread.Sleep(1000);

                    if (sr != null)
                    {
                        t.ReportSheetsUploadStarted();

                        var exporter = new GoogleSheetsExporter(_application, ProcessDatabaseSession, websiteAuditCrawl, account);

                        exporter.CellLimitReached += rowsImported => { t.ReportGoogleSheetsExportCellLimitReached(rowsImported); };

                        exporter.Progress += progress =>
                        {
                            var percentage = 50 + (progress / 2);
                            t.ReportProgress(percentage == 100 ? 99 : percentage);
                        };

                        // Defaults to "Structured Data Overview" when the request gives no sheet
                        // name.
                        var sheetName = hintRequest.SheetName;
                        if (sheetName.IsNullOrEmpty())
                        {
                            sheetName = "Structured Data Overview";
                        }

                        var exportSettings = new GoogleSheetsExportSettings()
                        {
                            SheetName = sheetName
                        };

                        result = exporter.ExportData(sr, exportSettings);

                        t.ReportProgress(100);
                    }
                }
                finally
                {
                    // The finally block guarantees the stream is closed on every exit.
                    if (sr != null)
                    {
                        sr.Close();
                    }
                    sr?.Dispose();
                }

                return result;
            });

            return Response.AsJson(_task);
        }


        /// <summary>
        /// Exports every hint in one section through ExportHintSection, with an added summary
        /// sheet. Hints are fetched at request time, and there is no CSV phase, so the sheets
        /// exporter's CombinedProgress drives the whole bar.
        /// </summary>
        private Response ExportHintSectionToGoogleSheets(dynamic o)
        {

            Application.AddUniqueUserEvent("Export Hint Section to Google Sheets");

            var hintRequest = this.Bind<SectionHintsRequest>();

            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(hintRequest.WebsiteAuditCrawlId);
            var hintsClient = new HintsClient(websiteAuditCrawl);
            
            // Fetched before the task starts and captured; the section name is also passed to the
            // exporter below.
            var hints = hintsClient.FetchSectionHints(hintRequest.SectionName);

            _task = ExporterTaskManager.Instance.DoGoogleSheetsExport(t =>
            {

                // Get the access token, refreshing if necessary.
                GoogleAccount account = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);

                // This will happen if there are multiple logins...
                if (account == null)
                {
                    t.ReportError("No authorised Google Account found.");
                    return null;
                }


                // Reported straight away because the upload is the only phase.
                t.ReportSheetsUploadStarted();

                var exporter = new GoogleSheetsExporter(_application, ProcessDatabaseSession, websiteAuditCrawl, account);

                exporter.CellLimitReached += rowsImported => { t.ReportGoogleSheetsExportCellLimitReached(rowsImported); };

                // CombinedProgress already covers 0–100, so it is passed through except that 100
                // is held at 99 until ExportHintSection returns.
                exporter.CombinedProgress += progress =>
                {
                    t.ReportProgress(progress == 100 ? 99 : progress);
                };

                var sheetName = hintRequest.SheetName;
                if (sheetName.IsNullOrEmpty())
                {
                    // With no sheet name, the section name becomes the sheet name.
                    sheetName = hintRequest.SectionName;
                }

                var exportSettings = new GoogleSheetsExportSettings()
                {
                    SheetName = sheetName,
                    AddSummarySheet = true
                };

                // Template choice matches the single-hint export: non-zero loads the HTML
                // template, zero exports plain hints.
                if (hintRequest.TemplateNumber != 0)
                {
                    exportSettings.ExportType = GoogleSheetsExportType.HtmlTemplateHint;
                    exportSettings.HtmlTemplate = ProcessDatabaseSession.Query(new GetHtmlTemplateQuery(hintRequest.TemplateNumber));
                }
                else
                {
                    exportSettings.ExportType = GoogleSheetsExportType.Hint;
                }

                // Receives the section name, crawl, prefetched hints and settings with
                // AddSummarySheet enabled.
                var result = exporter.ExportHintSection(hintRequest.SectionName, websiteAuditCrawl, hints, exportSettings);

                t.ReportProgress(100);

                return result;
            });

            return Response.AsJson(_task);
        }

        /// <summary>
        /// Exports all hints of the crawl with a summary sheet, using ExportAllHintSections. Hints
        /// are fetched at request time, and the request's SectionName is not read.
        /// </summary>
        private Response ExportAllHintsToGoogleSheets(dynamic o)
        {

            Application.AddUniqueUserEvent("Export All Hints to Google Sheets");

            var hintRequest = this.Bind<SectionHintsRequest>();

            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(hintRequest.WebsiteAuditCrawlId);
            var hintsClient = new HintsClient(websiteAuditCrawl);

            // All hints, not one section; captured for the delegate.
            var hints = hintsClient.FetchHints();

            _task = ExporterTaskManager.Instance.DoGoogleSheetsExport(t =>
            {

                // Get the access token, refreshing if necessary.
                GoogleAccount account = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);

                // This will happen if there are multiple logins...
                if (account == null)
                {
                    t.ReportError("No authorised Google Account found.");
                    return null;
                }


                t.ReportSheetsUploadStarted();

                var exporter = new GoogleSheetsExporter(_application, ProcessDatabaseSession, websiteAuditCrawl, account);

                exporter.CellLimitReached += rowsImported => { t.ReportGoogleSheetsExportCellLimitReached(rowsImported); };

                exporter.CombinedProgress += progress =>
                {
                    // Passes combined progress through, capped at 99 until the export returns.
                    t.ReportProgress(progress == 100 ? 99 : progress);
                };

                var sheetName = hintRequest.SheetName;
                if (sheetName.IsNullOrEmpty())
                {
                    // Default sheet name when none is given.
                    sheetName = "All Hints";
                }

                var exportSettings = new GoogleSheetsExportSettings();

                // A non-zero template number switches to the HTML template hint export.
                if (hintRequest.TemplateNumber != 0)
                {
                    exportSettings.ExportType = GoogleSheetsExportType.HtmlTemplateHint;

                    exportSettings.HtmlTemplate = ProcessDatabaseSession.Query(new GetHtmlTemplateQuery(hintRequest.TemplateNumber));
                }
                else
                {
                    exportSettings.ExportType = GoogleSheetsExportType.Hint;
                }

                exportSettings.SheetName = sheetName;
                // Set after the template choice, so both export types get the summary sheet.
                exportSettings.AddSummarySheet = true;

                var result = exporter.ExportAllHintSections(websiteAuditCrawl, hints, exportSettings);

                t.ReportProgress(100);

                return result;
            });

            return Response.AsJson(_task);
        }

        /// <summary>
        /// Exports the audit summary through GoogleSheetsAuditSummaryExporter, which takes only the
        /// sheet name; progress comes from its CombinedProgress.
        /// </summary>
        private Response ExportAuditSummaryToGoogleSheets(dynamic o)
        {
            Application.AddUniqueUserEvent("Export Audit Summary to Google Sheets");

            var request = this.Bind<WebsiteAuditCrawlSheetNameRequest>();

            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var hintsClient = new HintsClient(websiteAuditCrawl);

            _task = ExporterTaskManager.Instance.DoGoogleSheetsExport(t =>
            {
                // Get the access token, refreshing if necessary.
                GoogleAccount account = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);

                // This will happen if there are multiple logins...
                if (account == null)
                {
                    t.ReportError("No authorised Google Account found.");
                    return null;
                }

                t.ReportSheetsUploadStarted();

                // A dedicated summary exporter built with the same application, session, crawl and
                // account as the data exporter.
                var exporter = new GoogleSheetsAuditSummaryExporter(_application, ProcessDatabaseSession, websiteAuditCrawl, account);

                exporter.CellLimitReached += rowsImported => { t.ReportGoogleSheetsExportCellLimitReached(rowsImported); };

                exporter.CombinedProgress += progress =>
                {
                    // Single phase: combined progress 100 is shown as 99 until ExportAuditSummary
                    // returns.
                    t.ReportProgress(progress == 100 ? 99 : progress);
                };

                // The request's sheet name is passed as is, with no default applied here.
                var result = exporter.ExportAuditSummary(request.SheetName);

                t.ReportProgress(100);

                return result;
            });

            return Response.AsJson(_task);
        }

        /// <summary>
        /// Exports the details of one URL, identified by the request's UrlId, through
        /// GoogleSheetsUrlExporter.
        /// </summary>
        private Response ExportUrlToGoogleSheets(dynamic o)
        {
            Application.AddUniqueUserEvent("Export URL to Google Sheets");

            var request = this.Bind<UrlSheetNameRequest>();

            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            _task = ExporterTaskManager.Instance.DoGoogleSheetsExport(t =>
            {
                // Get the access token, refreshing if necessary.
                GoogleAccount account = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);

                // This will happen if there are multiple logins...
                if (account == null)
                {
                    t.ReportError("No authorised Google Account found.");
                    return null;
                }

                t.ReportSheetsUploadStarted();

                // UrlId is given to the constructor, so the exporter is tied to that URL before
                // any export call.
                var exporter = new GoogleSheetsUrlExporter(_application, ProcessDatabaseSession, websiteAuditCrawl, account, request.UrlId);

                exporter.CellLimitReached += rowsImported => { t.ReportGoogleSheetsExportCellLimitReached(rowsImported); };

                exporter.CombinedProgress += progress =>
                {
                    // Combined progress, held at 99 until ExportUrl returns.
                    t.ReportProgress(progress == 100 ? 99 : progress);
                };

                // Sheet name goes through unchanged, with no default applied here.
                var result = exporter.ExportUrl(request.SheetName);

                t.ReportProgress(100);

                return result;
            });

            return Response.AsJson(_task);
        }

        #region Explorer Exports

        /// <summary>
        /// Exports the incoming links of the explorer selection. It uses the URL explorer's query
        /// settings with ShowIncomingLinks forced on and, when a hint with a title is involved,
        /// names and flags the export after that hint.
        /// </summary>
        private Response ExplorerExportIncomingLinksToGoogleSheets(dynamic o)
        {
            Application.AddUniqueUserEvent("Explorer Export Incoming Links to Google Sheets");

            var explorerRequest = this.Bind<ExplorerRequest>();

            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

            // The hint out parameter is kept here because it decides the export name below.
            var settings = new ExporterSettings<UrlResource>()
            {
                Name = "Incoming Links",
                WebsiteAuditCrawl = websiteAuditCrawl,
                ReportQuerySettings = ExplorerModule.GetReportQuerySettings(explorerRequest, websiteAuditCrawl, out var hint)
            };

            // Set after GetReportQuerySettings, so it overrides whatever the request's settings
            // had.
            settings.ReportQuerySettings.ShowIncomingLinks = true;

            // Only a hint with a non-blank title changes the name and marks filtering; otherwise
            // the name stays "Incoming Links".
            if (hint != null && !string.IsNullOrWhiteSpace(hint.Title))
            {
                // The hint title is HTML-decoded, e.g. a title "A &amp; B" gives the name
                // "Incoming Links A & B".
                settings.Name = "Incoming Links " + HttpUtility.HtmlDecode(hint.Title);
                // Filtered becomes true when the request changed the columns or carries a rule;
                // HintId is then recorded as well.
                settings.Filtered = explorerRequest.UpdatedColumns || explorerRequest.Rule != null;
                settings.HintId = explorerRequest.HintId;
            }

            _task = ExporterTaskManager.Instance.DoGoogleSheetsExport(t =>
            {
                // Get the access token, refreshing if necessary.
                GoogleAccount account = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);

                // This will happen if there are multiple logins...
                if (account == null)
                {
                    t.ReportError("No authorised Google Account found.");
                    return null;
                }

                // CSV exporter over the modified settings, kept in the shared field for the
                // cancellation check.
                _csvExporter = new ExplorerExport<UrlResource>(settings, _application, websiteAuditCrawl, ProcessDatabaseSession);
                _csvExporter.Update += progress =>
                {
                    // The halving still applies, but ExportToStream runs only when ExportData's
                    // argument is evaluated, after 75 is reported, so these values arrive after
                    // the 75.
                    t.ReportProgress(progress / 2);

                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                _csvExporter.Errored += t.ReportError;

                t.ReportSheetsUploadStarted();
                // Reported before the CSV is built; this export wires neither upload progress nor
                // the cell limit event.
                t.ReportProgress(75);

                var exportSettings = new GoogleSheetsExportSettings()
                {
                    SheetName = explorerRequest.SheetName
                };

                var sheetsExporter = new GoogleSheetsExporter(_application, ProcessDatabaseSession, websiteAuditCrawl, account);

                // ExportToStream is evaluated as the argument, so building the CSV and uploading
                // happen inside this one statement.
                var result = sheetsExporter.ExportData(_csvExporter.ExportToStream(), exportSettings);

                t.ReportProgress(100);

                return result;
            });

            return Response.AsJson(_task);
        }

        /// <summary>
        /// Same as the incoming links export, but the query is switched to resource references and
        /// the names use "Incoming References".
        /// </summary>
        private Response ExplorerExportIncomingReferencesToGoogleSheets(dynamic o)
        {
            Application.AddUniqueUserEvent("Explorer Export Incoming References to Google Sheets");

            var explorerRequest = this.Bind<ExplorerRequest>();

            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

            var settings = new ExporterSettings<UrlResource>()
            {
                Name = "Incoming References",
                WebsiteAuditCrawl = websiteAuditCrawl,
                ReportQuerySettings = ExplorerModule.GetReportQuerySettings(explorerRequest, websiteAuditCrawl, out var hint)
            };

            // Forced on after the request's settings are built, overriding them.
            settings.ReportQuerySettings.ShowResourceReferences = true;

            if (hint != null && !string.IsNullOrWhiteSpace(hint.Title))
            {
                // Uses the HTML-decoded hint title, only when the title is non-blank.
                settings.Name = "Incoming References " + HttpUtility.HtmlDecode(hint.Title);
                // True when the request updated columns or carries a rule.
                settings.Filtered = explorerRequest.UpdatedColumns || explorerRequest.Rule != null;
                settings.HintId = explorerRequest.HintId;
            }

            _task = ExporterTaskManager.Instance.DoGoogleSheetsExport(t =>
            {
                // Get the access token, refreshing if necessary.
                GoogleAccount account = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);

                // This will happen if there are multiple logins...
                if (account == null)
                {
                    t.ReportError("No authorised Google Account found.");
                    return null;
                }

                // Stored in the shared field so Update can cancel it.
                _csvExporter = new ExplorerExport<UrlResource>(settings, _application, websiteAuditCrawl, ProcessDatabaseSession);
                _csvExporter.Update += progress =>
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
                // Progress is set to 75 before any CSV work; the stream is built inside the
                // ExportData call below.
                t.ReportProgress(75);

                var exportSettings = new GoogleSheetsExportSettings()
                {
                    SheetName = explorerRequest.SheetName
                };

                var sheetsExporter = new GoogleSheetsExporter(_application, ProcessDatabaseSession, websiteAuditCrawl, account);

                // Building the CSV and uploading run in this single call chain.
                var result = sheetsExporter.ExportData(_csvExporter.ExportToStream(), exportSettings);

                t.ReportProgress(100);

                return result;
            });

            return Response.AsJson(_task);
        }

        /// <summary>
        /// Exports the structured data explorer grid. Settings use the fixed name "Structured
        /// Data", and query settings come from StructuredDataReportModule at request time.
        /// </summary>
        private Response StructuredDataExplorerExport(dynamic o)
        {
            Application.AddUniqueUserEvent("Explorer Structured Data to Google Sheets");

            var explorerRequest = this.Bind<StructuredDataExplorerRequest>();

            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

            var settings = new ExporterSettings<StructuredDataObject>()
            {
                Name = "Structured Data",
                WebsiteAuditCrawl = websiteAuditCrawl
            };

            // Built from the bound StructuredDataExplorerRequest and captured by the delegate.
            var querySettings = StructuredDataReportModule.GetReportQuerySettings(explorerRequest, websiteAuditCrawl);

            _task = ExporterTaskManager.Instance.DoGoogleSheetsExport(t =>
            {
                // Get the access token, refreshing if necessary.
                GoogleAccount account = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);

                // This will happen if there are multiple logins...
                if (account == null)
                {
                    t.ReportError("No authorised Google Account found.");
                    return null;
                }

                // Takes both settings and querySettings; it is assigned to the shared field for
                // the cancellation path.
                _csvExporter = new StructuredDataExplorerExport<StructuredDataObject>(settings, querySettings, _application, websiteAuditCrawl, ProcessDatabaseSession);
                _csvExporter.Update += progress =>
                {
                    // CSV progress 70 reports 35.
                    t.ReportProgress(progress / 2);

                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                _csvExporter.Errored += t.ReportError;

                GoogleSheetsUploadResult result = null;
                // The using block disposes the stream even if the upload fails.
                using (var sr = _csvExporter.ExportToStream())
                {
                    t.ReportSheetsUploadStarted();
                    t.ReportProgress(50);

                    var exporter = new GoogleSheetsExporter(_application, ProcessDatabaseSession, websiteAuditCrawl, account);

                    exporter.CellLimitReached += rowsImported => { t.ReportGoogleSheetsExportCellLimitReached(rowsImported); };

                    exporter.Progress += progress =>
                    {
                        var percentage = 50 + (progress / 2);
                        // Upload progress 60 gives 80; a final 100 is deferred to the explicit
                        // call after ExportData.
                        t.ReportProgress(percentage == 100 ? 99 : percentage);
                    };

                    var exportSettings = new GoogleSheetsExportSettings()
                    {
                        SheetName = explorerRequest.SheetName
                    };

                    result = exporter.ExportData(sr, exportSettings);

                    t.ReportProgress(100);
                }

                return result;
            });

            return Response.AsJson(_task);
        }

        /// <summary>
        /// Built the same way as StructuredDataExplorerExport, from the same request type, query
        /// builder and exporter; only the recorded user event differs.
        /// </summary>
        private Response SchemaExplorerExport(dynamic o)
        {
            Application.AddUniqueUserEvent("Export Schema to Google Sheets");

            var explorerRequest = this.Bind<StructuredDataExplorerRequest>();

            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

            var settings = new ExporterSettings<StructuredDataObject>()
            {
                Name = "Structured Data",
                WebsiteAuditCrawl = websiteAuditCrawl
            };

            // Same query builder as the structured data export, applied to this request's filters.
            var querySettings = StructuredDataReportModule.GetReportQuerySettings(explorerRequest, websiteAuditCrawl);

            _task = ExporterTaskManager.Instance.DoGoogleSheetsExport(t =>
            {
                // Get the access token, refreshing if necessary.
                GoogleAccount account = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);

                // This will happen if there are multiple logins...
                if (account == null)
                {
                    t.ReportError("No authorised Google Account found.");
                    return null;
                }

                // Same generic exporter type over StructuredDataObject.
                _csvExporter = new StructuredDataExplorerExport<StructuredDataObject>(settings, querySettings, _application, websiteAuditCrawl, ProcessDatabaseSession);
                _csvExporter.Update += progress =>
                {
                    // Halves CSV progress into the first half of the bar.
                    t.ReportProgress(progress / 2);

                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                _csvExporter.Errored += t.ReportError;

                GoogleSheetsUploadResult result = null;
                // Disposed on every exit from the using block.
                using (var sr = _csvExporter.ExportToStream())
                {
                    t.ReportSheetsUploadStarted();
                    t.ReportProgress(50);

                    var exporter = new GoogleSheetsExporter(_application, ProcessDatabaseSession, websiteAuditCrawl, account);

                    exporter.CellLimitReached += rowsImported => { t.ReportGoogleSheetsExportCellLimitReached(rowsImported); };

                    exporter.Progress += progress =>
                    {
                        var percentage = 50 + (progress / 2);
                        // 50 + upload/2, capped at 99 until the final report.
                        t.ReportProgress(percentage == 100 ? 99 : percentage);
                    };

                    var exportSettings = new GoogleSheetsExportSettings()
                    {
                        SheetName = explorerRequest.SheetName
                    };

                    result = exporter.ExportData(sr, exportSettings);

                    t.ReportProgress(100);
                }

                return result;
            });

            return Response.AsJson(_task);
        }

        /// <summary>
        /// Also identical in flow to StructuredDataExplorerExport; only the user event text
        /// differs.
        /// </summary>
        private Response SearchFeatureExplorerExport(dynamic o)
        {
            Application.AddUniqueUserEvent("Export Search Feature to Google Sheets");

            var explorerRequest = this.Bind<StructuredDataExplorerRequest>();

            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

            var settings = new ExporterSettings<StructuredDataObject>()
            {
                Name = "Structured Data",
                WebsiteAuditCrawl = websiteAuditCrawl
            };

            // The search feature filters arrive through the same StructuredDataExplorerRequest and
            // query builder.
            var querySettings = StructuredDataReportModule.GetReportQuerySettings(explorerRequest, websiteAuditCrawl);

            _task = ExporterTaskManager.Instance.DoGoogleSheetsExport(t =>
            {
                // Get the access token, refreshing if necessary.
                GoogleAccount account = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);

                // This will happen if there are multiple logins...
                if (account == null)
                {
                    t.ReportError("No authorised Google Account found.");
                    return null;
                }

                _csvExporter = new StructuredDataExplorerExport<StructuredDataObject>(settings, querySettings, _application, websiteAuditCrawl, ProcessDatabaseSession);
                _csvExporter.Update += progress =>
                {
                    // CSV progress 100 reports 50, meeting the pinned start of the upload phase.
                    t.ReportProgress(progress / 2);

                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                _csvExporter.Errored += t.ReportError;

                GoogleSheetsUploadResult result = null;
                // The stream is released by the using block on success, error or cancellation.
                using (var sr = _csvExporter.ExportToStream())
                {
                    t.ReportSheetsUploadStarted();
                    t.ReportProgress(50);

                    var exporter = new GoogleSheetsExporter(_application, ProcessDatabaseSession, websiteAuditCrawl, account);

                    exporter.CellLimitReached += rowsImported => { t.ReportGoogleSheetsExportCellLimitReached(rowsImported); };

                    exporter.Progress += progress =>
                    {
                        var percentage = 50 + (progress / 2);
                        // Upload progress 0 gives 50 and 100 is shown as 99 until ExportData
                        // returns.
                        t.ReportProgress(percentage == 100 ? 99 : percentage);
                    };

                    var exportSettings = new GoogleSheetsExportSettings()
                    {
                        SheetName = explorerRequest.SheetName
                    };

                    result = exporter.ExportData(sr, exportSettings);

                    t.ReportProgress(100);
                }

                return result;
            });

            return Response.AsJson(_task);
        }

        #endregion

        #region General Exports

        /// <summary>
        /// Redirect chains export. The delegate only prepares the exporter, the cached file path
        /// and the sheet name; UploadToGoogleSheets does the account check, reuse-or-regenerate and
        /// upload.
        /// </summary>
        private Response RedirectChainsExport(dynamic o)
        {
            Application.AddUniqueUserEvent("Redirect Chains Export to Google Sheets");

            var websiteAuditCrawlRequest = this.Bind<ExportRequest>();

            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);

            _task = ExporterTaskManager.Instance.DoGoogleSheetsExport(t =>
            {
                // Must be assigned before UploadToGoogleSheets runs, because that method reads the
                // CSV exporter from the field.
                _csvExporter = new RedirectChainExport(Application, websiteAuditCrawl, ProcessDatabaseSession);

                // The file name comes from RedirectChainExport.ReportName, so an existing report
                // at that path is uploaded as is.
                var filePath = CsvExportBase.GenerateReportExportFilePath(websiteAuditCrawl, RedirectChainExport.ReportName);

                var sheetName = websiteAuditCrawlRequest.SheetName;
                if (sheetName.IsNullOrEmpty())
                {
                    // Default sheet name when the request has none.
                    sheetName = "Redirect Chains";
                }

                return UploadToGoogleSheets(t, filePath, websiteAuditCrawl, sheetName);
            });

            return Response.AsJson(_task);
        }

        /// <summary>
        /// Records its own event and delegates to UrlsExport with ReportQueryType.Internal.
        /// </summary>
        private Response InternalUrlsExport(dynamic o)
        {
            Application.AddUniqueUserEvent("Internal URLs Export to Google Sheets");

            return UrlsExport(ReportQueryType.Internal);
        }

        /// <summary>
        /// Same path as the internal export, with ReportQueryType.External.
        /// </summary>
        private Response ExternalExport(dynamic o)
        {
            Application.AddUniqueUserEvent("External URLs Export to Google Sheets");

            return UrlsExport(ReportQueryType.External);
        }

        /// <summary>
        /// Same path again, with ReportQueryType.Resources.
        /// </summary>
        private Response ResourcesExport(dynamic o)
        {
            Application.AddUniqueUserEvent("Page Resources Export to Google Sheets");

            return UrlsExport(ReportQueryType.Resources);
        }

        /// <summary>
        /// Shared by the internal, external and resources routes. It binds an ExportRequest, builds
        /// a UrlExport for the given report type and hands it to UploadToGoogleSheets.
        /// </summary>
        private Response UrlsExport(ReportQueryType reportQueryType)
        {
            var websiteAuditCrawlRequest = this.Bind<ExportRequest>();

            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);

            _task = ExporterTaskManager.Instance.DoGoogleSheetsExport(t =>
            {
                // Assigned to the shared field first, because UploadToGoogleSheets reads it from
                // there.
                _csvExporter = new UrlExport(reportQueryType, Application, websiteAuditCrawl, ProcessDatabaseSession);

                // The cast back to UrlExport reaches ReportName, which gives the cached file name
                // for this report type.
                var filePath = CsvExportBase.GenerateReportExportFilePath(websiteAuditCrawl, ((UrlExport)_csvExporter).ReportName);

                var sheetName = websiteAuditCrawlRequest.SheetName;
                if (sheetName.IsNullOrEmpty())
                {
                    // With no sheet name the enum name is used, e.g. ReportQueryType.External
                    // gives the sheet name "External".
                    sheetName = reportQueryType.ToString();
                }

                return UploadToGoogleSheets(t, filePath, websiteAuditCrawl, sheetName);
            });

            return Response.AsJson(_task);
        }

        /// <summary>
        /// Uncrawled URLs export through UploadToGoogleSheets, using the "uncrawled" report file.
        /// </summary>
        private Response UncrawledUrlsExport(dynamic o)
        {
            Application.AddUniqueUserEvent("Uncrawled URLs Export to Google Sheets");

            var websiteAuditCrawlRequest = this.Bind<ExportRequest>();

            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);

            _task = ExporterTaskManager.Instance.DoGoogleSheetsExport(t =>
            {
                // Set on the field before the upload helper, which expects it there.
                _csvExporter = new UncrawledUrlsExport(Application, websiteAuditCrawl, ProcessDatabaseSession);

                // An existing file at this report path is reused rather than regenerated.
                var filePath = CsvExportBase.GenerateReportExportFilePath(websiteAuditCrawl, "uncrawled");

                var sheetName = websiteAuditCrawlRequest.SheetName;
                if (sheetName.IsNullOrEmpty())
                {
                    sheetName = "Uncrawled URLs";
                }

                return UploadToGoogleSheets(t, filePath, websiteAuditCrawl, sheetName);
            });

            return Response.AsJson(_task);
        }

        /// <summary>
        /// Cookie export through UploadToGoogleSheets, using GoogleSheetsCookieExport to regenerate
        /// when no file exists.
        /// </summary>
        private Response CookieExport(dynamic o)
        {
            Application.AddUniqueUserEvent("Uncrawled URLs Export to Google Sheets");

            var websiteAuditCrawlRequest = this.Bind<ExportRequest>();

            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);

            _task = ExporterTaskManager.Instance.DoGoogleSheetsExport(t =>
            {
                // Stored on the shared field for UploadToGoogleSheets to read.
                _csvExporter = new GoogleSheetsCookieExport(Application, websiteAuditCrawl, ProcessDatabaseSession);

                // Uses its own file name and default sheet name, separate from the uncrawled URLs
                // export.
                var filePath = CsvExportBase.GenerateReportExportFilePath(websiteAuditCrawl, "cookie");

                var sheetName = websiteAuditCrawlRequest.SheetName;
                if (sheetName.IsNullOrEmpty())
                {
                    sheetName = "Cookies";
                }

                return UploadToGoogleSheets(t, filePath, websiteAuditCrawl, sheetName);
            });

            return Response.AsJson(_task);
        }

        /// <summary>
        /// GET variant of the structured data overview export; it uses the same report path and
        /// default sheet name as ExportStructuredDataOverviewToGoogleSheets, but goes through
        /// UploadToGoogleSheets.
        /// </summary>
        private Response StructuredDataOverviewExport(dynamic o)
        {
            Application.AddUniqueUserEvent("Uncrawled URLs Export to Google Sheets");

            var websiteAuditCrawlRequest = this.Bind<ExportRequest>();

            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);

            _task = ExporterTaskManager.Instance.DoGoogleSheetsExport(t =>
            {
                // Assigned before the helper runs, since the helper uses _csvExporter when the
                // file is missing.
                _csvExporter = new StructuredDataOverviewExport(Application, websiteAuditCrawl, ProcessDatabaseSession);

                // Same report path as the POST overview export, so both routes can upload the same
                // file.
                var filePath = CsvExportBase.GenerateReportExportFilePath(websiteAuditCrawl, "structured_data_overview");

                var sheetName = websiteAuditCrawlRequest.SheetName;
                if (sheetName.IsNullOrEmpty())
                {
                    sheetName = "Structured Data Overview";
                }

                return UploadToGoogleSheets(t, filePath, websiteAuditCrawl, sheetName);
            });

            return Response.AsJson(_task);
        }

        /// <summary>
        /// Shared upload pipeline. It fetches the crawl's Google account, uses the file at filePath
        /// if it exists and otherwise streams a fresh CSV from _csvExporter, then uploads under
        /// sheetName. _csvExporter must be set by the caller first, and its events are wired only
        /// when regeneration happens.
        /// </summary>
        private GoogleSheetsUploadResult UploadToGoogleSheets(
            ExporterTask t, 
            string filePath, 
            WebsiteAuditCrawl websiteAuditCrawl, 
            string sheetName)
        {
            // A null sr after the lookup tells the following block to open the cached file
            // instead.
            StreamReader sr = null;
            GoogleSheetsUploadResult result = null;

            try
            {
                // Get the access token, refreshing if necessary.
                GoogleAccount account = GetAccountAndUpdateAccessToken(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId);

                // This will happen if there are multiple logins...
                if (account == null)
                {
                    // The error is reported and null returned; the finally block still runs with
                    // sr null.
                    t.ReportError("No authorised Google Account found.");
                    return null;
                }



                // An empty path or a missing file both lead to regeneration.
                if (filePath.IsNullOrEmpty() || !File.Exists(filePath))
                {
                    // The handlers are attached only in this branch, so a cached upload never
                    // triggers the CSV exporter's events.
                    _csvExporter.Errored += t.ReportError;

                    _csvExporter.Update += (progress) =>
                    {
                        // CSV progress 40 reports 20.
                        t.ReportProgress(progress / 2);

                        if (t.CancellationToken.IsCancellationRequested)
                        {
                            _csvExporter.Cancel();
                            // Throws from inside Update after cancelling the exporter, so
                            // ExportToStream does not complete and the finally block runs.
                            t.CancellationToken.ThrowIfCancellationRequested();
                        }
                    };

                    sr = _csvExporter.ExportToStream();
                }

                // Reached with a cached file, or when ExportToStream returned null; File.Exists
                // returns false for an empty or null path, giving "No data available."
                if (sr == null)
                {
                    if (!File.Exists(filePath))
                    {
                        t.ReportError("No data available.");
                        return null;
                    }

                    // Opening a cached file skips the CSV phase, so progress goes 25 and then 50.
                    t.ReportProgress(25);
                    sr = new StreamReader(filePath);

                    t.ReportProgress(50);
                }


                // One-second pause on the worker before the upload, on both paths.
                Thread.Sleep(1000);

                if (sr != null)
                {
                    t.ReportSheetsUploadStarted();

                    var exporter = new GoogleSheetsExporter(_application, ProcessDatabaseSession, websiteAuditCrawl, account);

                    exporter.CellLimitReached += rowsImported => { t.ReportGoogleSheetsExportCellLimitReached(rowsImported); };

                    exporter.Progress += progress =>
                    {
                        var percentage = 50 + (progress / 2);
                        // Upload progress 30 gives 65; the result 100 is shown as 99 until
                        // ExportData returns.
                        t.ReportProgress(percentage == 100 ? 99 : percentage);
                    };

                    var exportSettings = new GoogleSheetsExportSettings()
                    {
                        SheetName = sheetName
                    };

                    // The returned result becomes the delegate's return value in each caller.
                    result = exporter.ExportData(sr, exportSettings);

                    t.ReportProgress(100);
                }
            }
            finally
            {
                // Closes whichever stream was used, on success, early return or exception.
                if (sr != null)
                {
                    sr.Close();
                }
                sr?.Dispose();
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Recreates the Google Drive folder structure for a crawl and returns the audit folder's
        /// URL as the response body. It reads the crawl from the main database session instead of
        /// creating a process session.
        /// </summary>
        private Response RefreshGoogleDriveFolders(dynamic o)
        {
            // Read from the query string as a dynamic value rather than bound to a request model.
            var websiteAuditCrawlId = Request.Query["websiteAuditCrawlId"];
            // A missing or zero crawl id yields 400 Bad Request before any database access.
            if (websiteAuditCrawlId == null || websiteAuditCrawlId == 0)
            {
                return new Response()
                {
                    StatusCode = HttpStatusCode.BadRequest
                };
            }

            // Loaded through MainDatabaseSession; the crawl's settings give the Google account and
            // later receive the folder URL.
            var websiteAuditCrawl = MainDatabaseSession.Query(new GetWebsiteAuditCrawlByIdQuery(websiteAuditCrawlId));

            var websiteAuditCrawlGoogleSheetsSettings = websiteAuditCrawl.Settings.GoogleSheetsSettings;

            var googleAccount = MainDatabaseSession.Query(new GetGoogleAccountByIdQuery(websiteAuditCrawlGoogleSheetsSettings.GoogleAccountId));
            if (googleAccount == null)
            {
                // With no Google account linked to the crawl, the handler returns null instead of
                // a folder URL.
                return null;
            }

            // The parent audit is loaded because the Drive client takes it along with the crawl.
            var audit = MainDatabaseSession.Query(new GetWebsiteAuditQuery(websiteAuditCrawl.WebsiteAuditId));

            var driveClient = new GoogleDriveClient(_application, ProcessDatabaseSession, websiteAuditCrawl, googleAccount, audit);

            // Builds the folder structure; only its AuditFolder id is used below.
            var folderStructure = driveClient.CreateFolders();

            // The upload result carries only the folder id here, so GetFolderUrl can build the
            // URL.
            var result = new GoogleSheetsUploadResult
            {
                FolderId = folderStructure.AuditFolder.Id
            };

            // The URL is written onto the crawl's GoogleSheetsSettings object loaded above.
            websiteAuditCrawlGoogleSheetsSettings.GoogleDriveFolderUrl = result.GetFolderUrl();

            // The string URL becomes a Nancy Response through Nancy's implicit conversion from
            // string.
            return websiteAuditCrawlGoogleSheetsSettings.GoogleDriveFolderUrl;
        }
    }
}
