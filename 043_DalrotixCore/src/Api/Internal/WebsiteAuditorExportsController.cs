/*
 * Provides the HTTP actions behind the website auditor's export features. Most actions start an
 * export: they read a request model, load the crawl with
 * GetWebsiteAuditCrawlAndCreateDatabaseSession, and pass ExporterTaskManager.DoExport a lambda.
 * That lambda builds an exporter, wires its Update event (and often Errored) to the task object t,
 * and returns the exporter's result; the task object is then returned as JSON. Cancellation is
 * cooperative: CancelExport calls the manager's Cancel, and each Update handler checks
 * t.CancellationToken and throws once it is set. Lookup actions such as IsExportGenerated turn a
 * suffix or hint into candidate file paths and return the first one that exists on disk, or an
 * empty string. GetExport streams a finished file only if it lies inside the allowed download
 * roots and has an allowed extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.FileProviders;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Core.ContentExtraction.Exports;
using Dalrotix.Core.ContentExtraction.Requests;
using Dalrotix.Core.ContentSearch.Exports;
using Dalrotix.Core.ContentSearch.Requests;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.Core.Hints.Models.Requests;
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
using Dalrotix.Core.WebsiteAuditor.Crawl;
using Dalrotix.Core.WebsiteAuditor.Crawl.Exports;
using Dalrotix.Core.WebsiteAuditor.Exports;
using Dalrotix.Core.WebsiteAuditor.Exports.Csv;
using Dalrotix.Core.WebsiteAuditor.Exports.Csv.DuplicateContent;
using Dalrotix.Core.WebsiteAuditor.Exports.Csv.Url;
using Dalrotix.Core.WebsiteAuditor.Links.Models;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.XmlSitemaps.Generate;
using Dalrotix.License.Abstractions;

namespace Dalrotix.Core.Api.Internal
{
    /// <summary>
    /// The exporter fields below are instance state. Each action writes one of them inside its
    /// DoExport lambda and reads it back only from the Update handler of that same lambda; no
    /// action reads a field that a different action sets.
    /// </summary>
    public class WebsiteAuditorExportsController : BaseController
    {
        #region Class Variables

        /// <summary>
        /// Shared by every action that builds a CsvExportBase exporter. The Update handlers call
        /// Cancel through this field rather than through a captured local, so they act on whichever
        /// exporter the field holds at the moment cancellation is seen.
        /// </summary>
        private CsvExportBase _csvExporter;
        /// <summary>
        /// Holds the ClosedXml-based exporters. Their handlers never cancel through this field;
        /// they call the static ExcelExporterBaseClosedXml.Cancel on the type instead.
        /// </summary>
        private ExcelExporterBaseClosedXml _exporter;
        /// <summary>
        /// Written by HintExport, AmpExport and OnPageExport. All three build a HintExport exporter
        /// and cancel it through this field.
        /// </summary>
        private HintExport _hintExporter;
        /// <summary>
        /// Holds the object returned by the most recent DoExport or DoSitemapExport call. Most
        /// actions return it serialised with Json, so the client receives the task object itself.
        /// </summary>
        private ExporterTask _task;
        /// <summary>
        /// The one readonly field, set once by the constructor. Every export launch goes through
        /// it, and so does CancelExport.
        /// </summary>
        private readonly ExporterTaskManager _exporterTaskManager;
        /// <summary>
        /// Assigned only in the SQL branch of ExplorerExport, where GenerateSqlExport runs instead
        /// of an ExplorerExport.
        /// </summary>
        private Exporter<UrlResource> _urlExporter;

       #endregion

        /// <summary>
        /// The task manager arrives by constructor injection; it is the only dependency that this
        /// constructor itself receives.
        /// </summary>
        public WebsiteAuditorExportsController(ExporterTaskManager exporterTaskManager)
        {
            // ForContext(GetType()) attaches the runtime type as the Serilog source context. Every
            // later log call in this controller, including the GetExport warnings, carries that
            // context.
            Logger = Logger.ForContext(GetType());
            _exporterTaskManager = exporterTaskManager;
        }

        #region Post ExcelExporterGetters

        /// <summary>
        /// Takes no request data and calls Cancel on the manager with no arguments, so the manager
        /// decides which running export is affected. Any exception thrown by Cancel is swallowed,
        /// and the action answers true either way; the response cannot tell the client whether
        /// anything was cancelled.
        /// </summary>
        [HttpGet]
        public IActionResult CancelExport()
        {
            try
            {
                _exporterTaskManager.Cancel();
            }
            catch (Exception)
            {
            }
            return Json(true);
        }

        [HttpGet]
        public IActionResult GetExport()
        {
            // GetModel runs before the try block, so an exception while reading the model is not
            // turned into the 404 answer in the catch below.
            var request = GetModel<ExportRequest>();

            try
            {
                // The authorisation check only applies in cloud mode. When IsCloud is false, this
                // action performs no authorisation check of its own before looking at the path.
                if (IsCloud && !IsAuthorised())
                {
                    Logger.Warning("Unauthorized access attempt");
                    return Unauthorized("Authentication required");
                }

                // A null path is rejected with 400 before any path resolution or filesystem call
                // takes place.
                if (request.Path is null)
                {
                    return BadRequest("Path was null");
                }

                // Allowed roots are derived from DataDirectories on every call. The requested path
                // is resolved against them before any existence check, so a path outside the roots
                // gets 403 whether or not a file exists there. From this point on only safePath is
                // used, never the raw request string.
                var allowedRoots = Dalrotix.Core.IO.DownloadRoots.For(DataDirectories);
                if (!Dalrotix.Core.IO.PathSecurity.TryResolveWithinRoots(request.Path, allowedRoots, out var safePath))
                {
                    Logger.Warning("Rejected path outside allowed roots: {Path}", request.Path);
                    return StatusCode(403, "Access denied");
                }

                // Existence is tested before the extension. A missing file with a disallowed
                // extension therefore answers 404, not 400.
                if (!System.IO.File.Exists(safePath))
                {
                    Logger.Warning("Export {FilePath} does not exist.", safePath);
                    return NotFound("File not found");
                }

                // Path.GetExtension keeps the leading dot: "crawl_hints.xlsx" gives ".xlsx". The
                // extension is used in exactly that form both for the allow-list lookup and for
                // choosing the MIME type.
                var ext = System.IO.Path.GetExtension(safePath);
                if (!ExportFileTypes.AllowedDownloadExtensions.Contains(ext))
                {
                    Logger.Warning("Rejected disallowed extension: {Path}", safePath);
                    return BadRequest("File type not allowed");
                }

                // PhysicalFile streams the resolved file straight from disk, with the content type
                // that MimeFor chooses for its extension.
                return PhysicalFile(safePath, ExportFileTypes.MimeFor(ext));
            }
            catch (Exception exc)
            {
                // Any exception raised inside the try block is logged against the raw request
                // path, not safePath, and reported to the caller as a 404.
                Logger.Error(exc, "Failed to stream download {FilePath}.", request.Path);
                return NotFound("File not found");
            }
        }

        /// <summary>
        /// Returns { exportPath } for the first candidate file that exists, or an empty string when
        /// none do. Candidates are tried in order: the exports-root path built from the suffix,
        /// then the names mapped in the switch, then, for every case that breaks, the Excel path
        /// named by the raw suffix. For "internal" the checks are
        /// GenerateExportsRootFilePath(crawl, "internal"), GenerateFilePath(crawl,
        /// "internal_urls"), the CSV report "internal", and finally GenerateFilePath(crawl,
        /// "internal").
        /// </summary>
        [HttpPost]
        public IActionResult IsExportGenerated([FromBody]ExportRequest exportRequest)
        {
            // Every candidate path below is built from this crawl object. The two historical cases
            // build theirs from the website audit that the crawl's WebsiteAuditId points to.
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(exportRequest.WebsiteAuditCrawlId);

            // This root-level check runs for every suffix, the historical ones included, before
            // the switch is reached.
            string exportPath = ExcelExporterBaseClosedXml.GenerateExportsRootFilePath(crawl, exportRequest.Suffix);

            if (System.IO.File.Exists(exportPath))
            {
                return Json(new { exportPath });
            }

            // Some pages from the Clients LHS really only allow a CSV
            switch (exportRequest.Suffix)
            {
                // Only a CSV candidate is tried here. Its name comes from the exporter's
                // ReportName constant rather than from the suffix, so renaming that constant
                // changes what this lookup finds.
                case "redirect_chains":
                    exportPath = CsvExportBase.GenerateReportExportFilePath(crawl, RedirectChainExport.ReportName);
                    if (System.IO.File.Exists(exportPath))
                    {
                        return Json(new { exportPath });
                    }
                    break;
                // The mapped cases try the Excel name first and the CSV name second. Neither name
                // is the suffix itself: "internal" becomes "internal_urls" for Excel and stays
                // "internal" for CSV.
                case "internal":
                    exportPath = ExcelExporterBaseClosedXml.GenerateFilePath(crawl, "internal_urls");
                    if (System.IO.File.Exists(exportPath))
                    {
                        return Json(new { exportPath });
                    }
                    exportPath = CsvExportBase.GenerateReportExportFilePath(crawl, "internal");
                    if (System.IO.File.Exists(exportPath))
                    {
                        return Json(new { exportPath });
                    }

                    break;
                case "external":
                    // The Excel name here is "external_urls" and the CSV name is "external". Both
                    // must match what the external URL exporters write, or the lookup falls
                    // through.
                    exportPath = ExcelExporterBaseClosedXml.GenerateFilePath(crawl, "external_urls");
                    if (System.IO.File.Exists(exportPath))
                    {
                        return Json(new { exportPath });
                    }
                    exportPath = CsvExportBase.GenerateReportExportFilePath(crawl, "external");
                    if (System.IO.File.Exists(exportPath))
                    {
                        return Json(new { exportPath });
                    }
                    break;
                // Three different names are involved: the suffix "page-resources", the Excel name
                // "resource_urls" and the CSV name "resources".
                case "page-resources":
                    exportPath = ExcelExporterBaseClosedXml.GenerateFilePath(crawl, "resource_urls");
                    if (System.IO.File.Exists(exportPath))
                    {
                        return Json(new { exportPath });
                    }
                    exportPath = CsvExportBase.GenerateReportExportFilePath(crawl, "resources");
                    if (System.IO.File.Exists(exportPath))
                    {
                        return Json(new { exportPath });
                    }
                    break;
                case "security-urls":
                    // The suffix "security-urls" maps to the Excel name "insecure-content" and the
                    // CSV name "security_issues". Neither can be derived from the suffix.
                    exportPath = ExcelExporterBaseClosedXml.GenerateFilePath(crawl, "insecure-content");
                    if (System.IO.File.Exists(exportPath))
                    {
                        return Json(new { exportPath });
                    }
                    exportPath = CsvExportBase.GenerateReportExportFilePath(crawl, "security_issues");
                    if (System.IO.File.Exists(exportPath))
                    {
                        return Json(new { exportPath });
                    }
                    break;
                case "spelling-errors":
                    // The spelling suffixes have only an Excel candidate, with the hyphen turned
                    // into an underscore. After break, the shared check after the switch still
                    // tries the Excel name spelled exactly as the raw suffix.
                    exportPath = ExcelExporterBaseClosedXml.GenerateFilePath(crawl, "spelling_errors");
                    if (System.IO.File.Exists(exportPath))
                    {
                        return Json(new { exportPath });
                    }
                   
                    break;
                case "spelling-errors-summary":
                    exportPath = ExcelExporterBaseClosedXml.GenerateFilePath(crawl, "spelling_errors_summary");
                    if (System.IO.File.Exists(exportPath))
                    {
                        return Json(new { exportPath });
                    }
                    break;

                case "indexation":

                    // For indexation the Excel name keeps the suffix, but the CSV report is looked
                    // up as "indexability".
                    exportPath = ExcelExporterBaseClosedXml.GenerateFilePath(crawl, "indexation");
                    if (System.IO.File.Exists(exportPath))
                    {
                        return Json(new { exportPath });
                    }

                    exportPath = CsvExportBase.GenerateReportExportFilePath(crawl, "indexability");
                    if (System.IO.File.Exists(exportPath))
                    {
                        return Json(new { exportPath });
                    }
                    break;

                case "organic-traffic":
                    // "organic-traffic" is looked up only under the Excel name "traffic".
                    exportPath = ExcelExporterBaseClosedXml.GenerateFilePath(crawl, "traffic");
                    if (System.IO.File.Exists(exportPath))
                    {
                        return Json(new { exportPath });
                    }
                    break;
                case "redirects":
                    // "redirects" has only a CSV candidate, under the name "redirected_urls".
                    exportPath = CsvExportBase.GenerateReportExportFilePath(crawl, "redirected_urls");
                    if (System.IO.File.Exists(exportPath))
                    {
                        return Json(new { exportPath });
                    }
                    break;

                case "mobile-friendly":
                    // In these CSV-only cases, hyphens in the suffix are turned into underscores
                    // by hand. The default branch does no such mapping, so a new hyphenated suffix
                    // needs its own case here to be found under an underscored name.
                    exportPath = CsvExportBase.GenerateReportExportFilePath(crawl, "mobile_friendly");
                    if (System.IO.File.Exists(exportPath))
                    {
                        return Json(new { exportPath });
                    }
                    break;

                case "duplicate-content":
                    exportPath = CsvExportBase.GenerateReportExportFilePath(crawl, "duplicate_content");
                    if (System.IO.File.Exists(exportPath))
                    {
                        return Json(new { exportPath });
                    }
                    break;

                case "duplicates_by_content":
                    // This suffix is already written with underscores, so the CSV name is the same
                    // as the suffix.
                    exportPath = CsvExportBase.GenerateReportExportFilePath(crawl, "duplicates_by_content");
                    if (System.IO.File.Exists(exportPath))
                    {
                        return Json(new {exportPath});
                    }
                    break;

                case "performance":
                    // "performance", "page-speed" and "accessibility" each try one CSV report
                    // name. Only "page-speed" differs from its suffix, becoming "page_speed".
                    exportPath = CsvExportBase.GenerateReportExportFilePath(crawl, "performance");
                    if (System.IO.File.Exists(exportPath))
                    {
                        return Json(new {exportPath});
                    }
                    break;

                case "page-speed":
                    exportPath = CsvExportBase.GenerateReportExportFilePath(crawl, "page_speed");
                    if (System.IO.File.Exists(exportPath))
                    {
                        return Json(new {exportPath});
                    }
                    break;

                case "accessibility":
                    exportPath = CsvExportBase.GenerateReportExportFilePath(crawl, "accessibility");
                    if (System.IO.File.Exists(exportPath))
                    {
                        return Json(new {exportPath});
                    }
                    break;
                    
                case "xml-sitemaps":
                    // "xml-sitemaps" and the two code-coverage suffixes below have only an Excel
                    // candidate, named with underscores.
                    exportPath = ExcelExporterBaseClosedXml.GenerateFilePath(crawl, "xml_sitemaps");
                    if (System.IO.File.Exists(exportPath))
                    {
                        return Json(new {exportPath});
                    }
                    break;

                case "css-code-coverage":
                    exportPath = ExcelExporterBaseClosedXml.GenerateFilePath(crawl, "css_code_coverage");
                    if (System.IO.File.Exists(exportPath))
                    {
                        return Json(new { exportPath });
                    }
                    break;

                case "js-code-coverage":
                    exportPath = ExcelExporterBaseClosedXml.GenerateFilePath(crawl, "js_code_coverage");
                    if (System.IO.File.Exists(exportPath))
                    {
                        return Json(new { exportPath });
                    }
                    break;

                case "uncrawled-urls":
                    // "uncrawled-urls" maps to the shorter Excel name "uncrawled".
                    exportPath = ExcelExporterBaseClosedXml.GenerateFilePath(crawl, "uncrawled");
                    if (System.IO.File.Exists(exportPath))
                    {
                        return Json(new { exportPath });
                    }
                    break;

                case "content-extraction-data":
                    // Unlike the other cases, the path comes from a helper on the exporter type
                    // itself, which is called with false as its second argument.
                    exportPath = ContentExtractionExport.GenerateExportFilePath(crawl, false);
                    if (System.IO.File.Exists(exportPath))
                    {
                        return Json(new { exportPath });
                    }
                    break;
                case "content-search-data":
                    // The type is written with its full namespace because, inside this class, the
                    // plain name ContentSearchBulkExport in an expression binds to the action
                    // method of the same name below.
                    exportPath = Dalrotix.Core.ContentSearch.Exports.ContentSearchBulkExport.GenerateExportFilePath(crawl);
                    if (System.IO.File.Exists(exportPath))
                    {
                        return Json(new { exportPath });
                    }
                    break;
                case "historical-audit-data":

                    // Historical exports are located through the website audit rather than the
                    // crawl. This case returns directly, so the fallback after the switch never
                    // runs for it, and a miss answers with an empty path.
                    var ws = GetWebsiteAuditById(crawl.WebsiteAuditId);

                    exportPath = CsvExportBase.GenerateProjectFilePath(ws, Dalrotix.Core.WebsiteAuditor.Exports.Csv.HistoricDataExport.ReportFileName);
                    if (System.IO.File.Exists(exportPath))
                    {
                        return Json(new {exportPath});
                    }

                    return Json(new {exportPath = string.Empty});
                case "historical-hint-data":

                    // ws was declared with var in the previous case section. All sections of a
                    // switch share one scope, so here it is only assigned.
                    ws = GetWebsiteAuditById(crawl.WebsiteAuditId);

                    // Fully qualified because inside this class the simple name
                    // HistoricalHintDataExport would bind to the action method of that name, not
                    // to the exporter type.
                    exportPath = CsvExportBase.GenerateProjectFilePath(ws, Dalrotix.Core.WebsiteAuditor.Exports.Csv.HistoricalHintDataExport.ReportFileName);

                    if (System.IO.File.Exists(exportPath))
                    {
                        return Json(new {exportPath});
                    }

                    return Json(new {exportPath = string.Empty});

                // For an unmapped suffix, CSV is tried before Excel, which is the reverse of the
                // mapped cases; both use the suffix unchanged. Example: "cookies" checks the root
                // path, then CSV "cookies", then Excel "cookies", and after break the same Excel
                // path once more.
                default:



                    exportPath = CsvExportBase.GenerateReportExportFilePath(crawl, exportRequest.Suffix);
                    if (System.IO.File.Exists(exportPath))
                    {
                        return Json(new {exportPath});
                    }

                    exportPath = ExcelExporterBaseClosedXml.GenerateFilePath(crawl, exportRequest.Suffix);
                    if (System.IO.File.Exists(exportPath))
                    {
                        return Json(new { exportPath });
                    }

                    break;
            }

            // This is the shared fallback for every case that breaks: the Excel file named by the
            // raw suffix. For the default branch it repeats the check just made.
            exportPath = ExcelExporterBaseClosedXml.GenerateFilePath(crawl, exportRequest.Suffix);

            if (System.IO.File.Exists(exportPath))
            {
                return Json(new { exportPath });
            }


            // An empty string, not a 404, is how every lookup action in this region reports that
            // no export exists yet.
            return Json(new { exportPath = string.Empty });
        }

        /// <summary>
        /// Looks for the file generated for a single hint. With ExportFileName set, only the
        /// HTML-template paths are tried; otherwise only the plain hint export paths are. Each kind
        /// is tried first in its default form and then with the extra true argument, and the first
        /// file that exists is returned.
        /// </summary>
        [HttpPost]
        public IActionResult IsHintExportGenerated([FromBody]HintRequest hintRequest)
        {
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(hintRequest.WebsiteAuditCrawlId);
            var exportPath = string.Empty;

            var hintClient = new HintsClient(crawl);

            // LoadCache is a static call that receives the crawl, the process session and the
            // subscription licence type. It runs after the client is constructed and before Get,
            // which is the order all hint lookups in this controller follow.
            HintsClient.LoadCache(crawl, ProcessDatabaseSession, LicenseClientContext.SubscriptionLicense.Type);

            var hint = hintClient.Get(hintRequest.Name);

            if (hintRequest.ExportFileName.IsNotNullOrEmpty())
            {
                // The ExportFileName from the request is passed into the path helper, so the
                // template candidates depend on both the hint and that name.
                exportPath = CsvExportBase.GenerateHtmlTemplateHintExportFilePath(crawl, hint,
                    hintRequest.ExportFileName);
                // The IsNotNullOrEmpty guard lets a helper that returns null or empty fall through
                // to the next candidate without calling File.Exists.
                if (exportPath.IsNotNullOrEmpty() && System.IO.File.Exists(exportPath))
                {
                    return Json(new {exportPath});
                }

                exportPath = CsvExportBase.GenerateHtmlTemplateHintExportFilePath(crawl, hint,
                    hintRequest.ExportFileName, true);
                if (exportPath.IsNotNullOrEmpty() && System.IO.File.Exists(exportPath))
                {
                    return Json(new { exportPath });
                }

                // The two branches never mix: when the template paths miss, the plain hint export
                // paths are not tried.
                return Json(new { exportPath = string.Empty });
            }
            else
            {
                // Without an export file name, the plain hint export path is checked first without
                // and then with the true flag, mirroring the template branch.
                exportPath = CsvExportBase.GenerateHintExportFilePath(crawl, hint);
                if (exportPath.IsNotNullOrEmpty() && System.IO.File.Exists(exportPath))
                {
                    return Json(new {exportPath});
                }

                exportPath = CsvExportBase.GenerateHintExportFilePath(crawl, hint, true);

                if (exportPath.IsNotNullOrEmpty() && System.IO.File.Exists(exportPath))
                {
                    return Json(new { exportPath });
                }

                return Json(new { exportPath = string.Empty });
            }
        }

        /// <summary>
        /// A variant keyed on Indexable. With a value, the only candidate is the indexability hints
        /// path for that value. Without one, the only candidate is the CSV hints path from
        /// HintCsvExporter. The result is either the path found or an empty string.
        /// </summary>
        [HttpPost]
        public IActionResult IsHintExportGenerated2([FromBody]HintRequest hintRequest)
        {
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(hintRequest.WebsiteAuditCrawlId);
            var hintClient = new HintsClient(crawl);
            HintsClient.LoadCache(crawl, ProcessDatabaseSession, LicenseClientContext.SubscriptionLicense.Type);
            var hint = hintClient.Get(hintRequest.Name);
            var exportPath = string.Empty;

            if (hintRequest.Indexable != null)
            {
                exportPath =
                    ExcelExporterBaseClosedXml.GenerateIndexabilityExportsHintsFilePath(crawl, hint,
                        hintRequest.Indexable.Value);

                // If this file is missing, control falls to the shared check below, which tests
                // the same path again and then returns the empty result.
                if (System.IO.File.Exists(exportPath))
                {
                    return Json(new {exportPath});
                }
            }
            else
            {
                exportPath = Dalrotix.Core.WebsiteAuditor.Exports.HintCsvExporter.GenerateExportsHintsFilePath(crawl, hint);
            }

            // For the non-indexability case, this shared check is the only existence test; it also
            // rejects a null or empty path.
            if (exportPath.IsNotNullOrEmpty() && System.IO.File.Exists(exportPath))
            {
                return Json(new {exportPath});
            }
            else
            {
                return Json(new {exportPath = string.Empty});
            }
        }

        /// <summary>
        /// Starts the export of one hint. The request's Root, TemplateNumber and ExportFileName go
        /// to the exporter. The hint is resolved before DoExport, so the lambda captures only the
        /// resolved hint, the crawl and the request.
        /// </summary>
        [HttpGet]
        public IActionResult HintExport()
        {
            var hintRequest = GetModel<HintRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(hintRequest.WebsiteAuditCrawlId);

            var hintClient = new HintsClient(crawl);
            HintsClient.LoadCache(crawl, ProcessDatabaseSession, LicenseClientContext.SubscriptionLicense.Type);
            var hint = hintClient.Get(hintRequest.Name);

            _task = _exporterTaskManager.DoExport(t =>
            {
                Thread.Sleep(1000);
                // Inside this class, new HintExport names the exporter type, not this action: the
                // type in a new expression is looked up as a type, and methods are not considered.
                _hintExporter = new HintExport(crawl, ProcessDatabaseSession, hint, hintRequest.Root, hintRequest.TemplateNumber, hintRequest.ExportFileName);
                // Errors reported by the exporter are forwarded to the task object through
                // t.ReportError.
                _hintExporter.Errored += t.ReportError;
                // On each progress tick the handler first reports the value, then checks the
                // token. If cancellation was requested, it asks the exporter to stop and throws
                // OperationCanceledException from inside the handler, so the exception surfaces in
                // whatever code raised Update.
                _hintExporter.Update += progress =>
                {
                    t.ReportProgress(progress);

                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _hintExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };

                return _hintExporter.Generate();
            });
            // The response is the task object returned by DoExport, serialised as JSON.
            return Json(_task);
        }

        #endregion

        #region Post Exporters

        [HttpGet]
        public IActionResult HistoricalAuditDataExport()
        {
            // Only the crawl id is read from the request. HistoricDataExport also receives the
            // controller's Logger, which HistoricalHintDataExport below does not take.
            var crawlRequest = GetModel<WebsiteAuditCrawlRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(crawlRequest.WebsiteAuditCrawlId);

            _task = _exporterTaskManager.DoExport(t =>
            {
                // This assigns the shared field, so the Update handler below cancels whatever
                // exporter the field holds when cancellation is seen.
                _csvExporter = new HistoricDataExport(
                    crawl,
                    ProcessDatabaseSession,
                    Logger);
                _csvExporter.Errored += t.ReportError;
                _csvExporter.Update += progress =>
                {
                    t.ReportProgress(progress);

                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };

                return _csvExporter.Generate();
            });

            return Json(_task);
        }

        [HttpGet]
        public IActionResult HistoricalHintDataExport()
        {
            // Has the same shape as HistoricalAuditDataExport, but builds the hint-history
            // exporter, which is given only the crawl and the session.
            var crawlRequest = GetModel<WebsiteAuditCrawlRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(crawlRequest.WebsiteAuditCrawlId);

            _task = _exporterTaskManager.DoExport(t =>
            {
                _csvExporter = new HistoricalHintDataExport(
                    crawl,
                    ProcessDatabaseSession);
                _csvExporter.Errored += t.ReportError;
                _csvExporter.Update += progress =>
                {
                    t.ReportProgress(progress);

                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };

                return _csvExporter.Generate();
            });

            return Json(_task);
        }

        [HttpGet]
        public IActionResult AuditSummaryExport()
        {
            var request = GetModel<WebsiteAuditCrawlRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // The ClosedXml exporters take the crawl again in Generate(crawl). They are cancelled
            // through the static ExcelExporterBaseClosedXml.Cancel, not through an instance call.
            // Here only Update is subscribed; Errored is not.
            _task = _exporterTaskManager.DoExport(t =>
            {
                _exporter = new AuditSummaryExport(Logger, crawl, ProcessDatabaseSession);

                _exporter.Update += progress =>
                {
                    t.ReportProgress(progress);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        // Cancel is called on the type rather than on _exporter, so which exporter
                        // it affects is decided by the base type.
                        ExcelExporterBaseClosedXml.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                return _exporter.Generate(crawl);
            });

            return Json(_task);
        }

        [HttpGet]
        public IActionResult IncomingLinksForUrlExport()
        {
            // The request model is a UrlHashRequest: its UrlHash is passed as the exporter's first
            // argument, and its crawl id loads the crawl.
            var urlRequest = GetModel<UrlHashRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(urlRequest.WebsiteAuditCrawlId);

            _task = _exporterTaskManager.DoExport(t =>
            {
                // Unlike the CSV exporters, this one is also given the controller's Logger.
                _exporter = new IncomingLinksForUrlExporter(urlRequest.UrlHash, Logger, crawl, ProcessDatabaseSession);
                _exporter.Errored += t.ReportError;
                _exporter.Update += progress =>
                {
                    t.ReportProgress(progress);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        ExcelExporterBaseClosedXml.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();

                    }
                };
                return _exporter.Generate(crawl);
            });

            return Json(_task);
        }

        [HttpGet]
        public IActionResult JsCodeCoverageExport()
        {
            // A UrlHashRequest is read, but only its WebsiteAuditCrawlId is used; the exporter
            // receives just the crawl and the session.
            var request = GetModel<UrlHashRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            _task = _exporterTaskManager.DoExport(t =>
            {
                _csvExporter = new JsCodeCoverageExport(crawl, ProcessDatabaseSession);
                _csvExporter.Errored += t.ReportError;
                _csvExporter.Update += progress =>
                {
                    t.ReportProgress(progress);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                return _csvExporter.Generate();
            });
            return Json(_task);
        }

        [HttpGet]
        public IActionResult CssCodeCoverageExport()
        {
            // Same shape as JsCodeCoverageExport, built on CssCodeCoverageExport. Again only the
            // crawl id of the UrlHashRequest is used.
            var request = GetModel<UrlHashRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            _task = _exporterTaskManager.DoExport(t =>
            {
                _csvExporter = new CssCodeCoverageExport(crawl, ProcessDatabaseSession);
                _csvExporter.Errored += t.ReportError;
                _csvExporter.Update += progress =>
                {
                    t.ReportProgress(progress);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                return _csvExporter.Generate();
            });
            return Json(_task);
        }
            
        [HttpGet]
        public IActionResult IncomingReferencesForUrlExport()
        {
            // Builds IncomingLinksForUrlExporter with exactly the same arguments as
            // IncomingLinksForUrlExport above.
            var urlRequest = GetModel<UrlHashRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(urlRequest.WebsiteAuditCrawlId);

            _task = _exporterTaskManager.DoExport(t =>
            {
                _exporter = new IncomingLinksForUrlExporter(urlRequest.UrlHash, Logger, crawl, ProcessDatabaseSession);
                _exporter.Errored += t.ReportError;
                _exporter.Update += progress =>
                {
                    t.ReportProgress(progress);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        ExcelExporterBaseClosedXml.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();

                    }
                };
                return _exporter.Generate(crawl);
            });

            return Json(_task);
        }

        [HttpGet]
        public IActionResult InsecureContentExport()
        {
            var request = GetModel<WebsiteAuditCrawlRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // Both Errored and Update are subscribed before Generate(crawl) runs.
            _task = _exporterTaskManager.DoExport(t =>
            {
                _exporter = new InsecureContentExport(Logger, crawl, ProcessDatabaseSession);

                _exporter.Errored += t.ReportError;

                _exporter.Update += progress =>
                {
                    t.ReportProgress(progress);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        ExcelExporterBaseClosedXml.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                return _exporter.Generate(crawl);
            });

            return Json(_task);
        }

        [HttpGet]
        public IActionResult HintsExport()
        {
            // Reads a UrlRequest but uses only its crawl id. The HintsExport type takes no hint
            // name, unlike the single-hint HintExport.
            var request = GetModel<UrlRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            _task = _exporterTaskManager.DoExport(t =>
            {
                _exporter = new HintsExport(Logger, crawl, ProcessDatabaseSession);
                _exporter.Errored += t.ReportError;
                _exporter.Update += progress =>
                {
                    t.ReportProgress(progress);

                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        ExcelExporterBaseClosedXml.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                return _exporter.Generate(crawl);
            });

            return Json(_task);
        }

        [HttpPost]
        public IActionResult CompareCrawlsExport([FromBody]CrawlCompareRequest crawlCompareRequest)
        {
            // This action never calls GetWebsiteAuditCrawlAndCreateDatabaseSession. It passes the
            // two crawl ids straight to the exporter and uses MainDatabaseSession instead of
            // ProcessDatabaseSession. Since the exporter is built inside the lambda, errors from
            // its constructor arise there and not in the request itself.
            _task = _exporterTaskManager.DoExport(t =>
            {
                _csvExporter = new CrawlCompareExporter(crawlCompareRequest.WebsiteAuditCrawlIdOne, crawlCompareRequest.WebsiteAuditCrawlIdTwo, MainDatabaseSession, Logger);
                _csvExporter.Errored += t.ReportError;
                _csvExporter.Update += progress =>
                {
                    t.ReportProgress(progress);

                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };

                return _csvExporter.Generate();

            });

            return Json(_task);
        }

        [HttpGet]
        public IActionResult SearchTrafficExport()
        {
            var request = GetModel<WebsiteAuditCrawlRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            // Here and in LinkExport, CookieExport, InternationalExport, XmlSitemapExport,
            // DuplicateContentExport, IndexationExport, AllResourcesExport and AllExternalExport,
            // only Update is wired; none of them subscribe Errored.
            _task = _exporterTaskManager.DoExport(t =>
            {
                _exporter = new SearchTrafficExport(Logger, crawl, ProcessDatabaseSession);
                _exporter.Update += progress =>
                {
                    t.ReportProgress(progress);

                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        ExcelExporterBaseClosedXml.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                return _exporter.Generate(crawl);
            });
            return Json(_task);
        }

        [HttpGet]
        public IActionResult AmpExport()
        {
            var request = GetModel<WebsiteAuditCrawlRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            // The single-hint path is reused with the fixed hint name "AmpUrls".
            var hintClient = new HintsClient(crawl);
            HintsClient.LoadCache(crawl, ProcessDatabaseSession, LicenseClientContext.SubscriptionLicense.Type);
            var hint = hintClient.Get("AmpUrls");

            _task = _exporterTaskManager.DoExport(t =>
            {
                Thread.Sleep(1000);
                // This uses the constructor overload taking false and 0, in place of the Root,
                // TemplateNumber and ExportFileName that HintExport reads from the request.
                _hintExporter = new HintExport(crawl, ProcessDatabaseSession, hint, false, 0);
                _hintExporter.Errored += t.ReportError;
                _hintExporter.Update += progress =>
                {
                    t.ReportProgress(progress);

                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _hintExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };

                return _hintExporter.Generate();
            });

            return Json(_task);
        }

        [HttpGet]
        public IActionResult LinkExport()
        {
            var request = GetModel<WebsiteAuditCrawlRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            // LinkExport and CookieExport follow the same pattern: a ClosedXml exporter built from
            // Logger, crawl and session, then Generate(crawl).
            _task = _exporterTaskManager.DoExport(t =>
            {
                _exporter = new LinkExport(Logger, crawl, ProcessDatabaseSession);
                _exporter.Update += progress =>
                {
                    t.ReportProgress(progress);

                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        ExcelExporterBaseClosedXml.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                return _exporter.Generate(crawl);
            });
            return Json(_task);
        }

        [HttpGet]
        public IActionResult CookieExport()
        {
            var request = GetModel<WebsiteAuditCrawlRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            _task = _exporterTaskManager.DoExport(t =>
            {
                _exporter = new CookieExport(Logger, crawl, ProcessDatabaseSession);
                _exporter.Update += progress =>
                {
                    t.ReportProgress(progress);

                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        ExcelExporterBaseClosedXml.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                return _exporter.Generate(crawl);
            });
            return Json(_task);
        }

        [HttpGet]
        public IActionResult InternationalExport()
        {
            var request = GetModel<WebsiteAuditCrawlRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            // The task is kept in a local variable instead of _task. The response has the same
            // shape, but the _task field is not assigned by this action.
            var task = _exporterTaskManager.DoExport(t =>
            {
                _exporter = new InternationalExport(Logger, crawl, ProcessDatabaseSession);
                _exporter.Update += progress =>
                {
                    t.ReportProgress(progress);

                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        ExcelExporterBaseClosedXml.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                return _exporter.Generate(crawl);
            });
            return Json(task);
        }

        [HttpGet]
        public IActionResult XmlSitemapExport()
        {
            var request = GetModel<WebsiteAuditCrawlRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // This is the ClosedXml export of sitemap data through XmlSitemapExport. It is a
            // separate path from the XmlSitemap action further down, which runs
            // XmlSitemapGenerator through DoSitemapExport.
            _task = _exporterTaskManager.DoExport(t =>
            {
                _exporter = new XmlSitemapExport(Logger, crawl, ProcessDatabaseSession);
                _exporter.Update += progress =>
                {
                    t.ReportProgress(progress);

                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        ExcelExporterBaseClosedXml.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                return _exporter.Generate(crawl);
            });


            return Json(_task);
        }

        [HttpGet]
        public IActionResult DuplicateContentExport()
        {
            var request = GetModel<WebsiteAuditCrawlRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            _task = _exporterTaskManager.DoExport(t =>
            {
                // The exporter is named with its full namespace, in the same way IsExportGenerated
                // names the historical export types.
                _exporter = new Dalrotix.Core.WebsiteAuditor.Exports.DuplicateContentExport(Logger, crawl, ProcessDatabaseSession);
                _exporter.Update += progress =>
                {
                    t.ReportProgress(progress);

                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        ExcelExporterBaseClosedXml.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                return _exporter.Generate(crawl);
            });
            return Json(_task);
        }

        [HttpGet]
        public IActionResult IndexationExport()
        {
            var request = GetModel<WebsiteAuditCrawlRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            _task = _exporterTaskManager.DoExport(t =>
            {
                // The Excel file from this export is one of the names IsExportGenerated probes for
                // the "indexation" suffix.
                _exporter = new IndexationExport(Logger, crawl, ProcessDatabaseSession);
                _exporter.Update += progress =>
                {
                    t.ReportProgress(progress);

                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        ExcelExporterBaseClosedXml.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                return _exporter.Generate(crawl);
            });
            return Json(_task);
        }

        [HttpGet]
        public IActionResult UncrawledUrlsExport()
        {
            var request = GetModel<WebsiteAuditCrawlRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);


            // A CSV exporter wired only for Update; it is cancelled through _csvExporter.Cancel.
            // IsExportGenerated maps "uncrawled-urls" to the Excel name "uncrawled", not to this
            // exporter's type.
            _task = _exporterTaskManager.DoExport(t =>
            {
                _csvExporter = new UncrawledUrlsExport(crawl, ProcessDatabaseSession);

                _csvExporter.Update += progress =>
                {
                    t.ReportProgress(progress);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                return _csvExporter.Generate();
            });

            return Json(_task);
        }

        [HttpGet]
        public IActionResult AllInternalUrlsExport()
        {
            var request = GetModel<WebsiteAuditCrawlRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            _task = _exporterTaskManager.DoExport(t =>
            {
                // A local variable is used here instead of a field. On cancellation the Update
                // handler only throws; it makes no Cancel call on the exporter. Errored is
                // subscribed after Update.
                var exp = new InternalUrlsExport(Logger, crawl, ProcessDatabaseSession);
                exp.Update += progress =>
                {
                    t.ReportProgress(progress);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        t.CancellationToken.ThrowIfCancellationRequested();

                    }
                };

                exp.Errored += t.ReportError;
                return exp.Generate(crawl);
            });

            return Json(_task);
        }

        [HttpGet] public IActionResult AllResourcesExport()
        {
            var request = GetModel<WebsiteAuditCrawlRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            _task = _exporterTaskManager.DoExport(t =>
            {
                // new ResourcesExport refers to the exporter type. The ResourcesExport action
                // below is a separate member, and it calls UrlsExport rather than this method.
                _exporter = new ResourcesExport(Logger, crawl, ProcessDatabaseSession);
                _exporter.Update += progress =>
                {
                    t.ReportProgress(progress);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        ExcelExporterBaseClosedXml.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                return _exporter.Generate(crawl);
            });

            return Json(_task);
        }

        [HttpGet]
        public IActionResult AllExternalExport()
        {
            var request = GetModel<WebsiteAuditCrawlRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            _task = _exporterTaskManager.DoExport(t =>
            {
                // In the same way, new ExternalExport refers to the exporter type, not the
                // ExternalExport action that routes to UrlsExport.
                _exporter = new ExternalExport(Logger, crawl, ProcessDatabaseSession);

                _exporter.Update += progress =>
                {
                    t.ReportProgress(progress);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        ExcelExporterBaseClosedXml.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                return _exporter.Generate(crawl);
            });

            return Json(_task);
        }

        [HttpGet]
        public IActionResult UrlExport()
        {
            var urlRequest = GetModel<UrlRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(urlRequest.WebsiteAuditCrawlId);


            _task = _exporterTaskManager.DoExport(t =>
            {
                // urlRequest.Id goes to UrlExporter as its second argument, between the logger and
                // the crawl.
                _exporter = new UrlExporter(Logger, urlRequest.Id, crawl, ProcessDatabaseSession);
                _exporter.Errored += t.ReportError;
                _exporter.Update += progress =>
                {
                    t.ReportProgress(progress);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        ExcelExporterBaseClosedXml.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };

                return _exporter.Generate(crawl);
            });

            return Json(_task);
        }

        [HttpGet]
        public IActionResult SpellingErrorsExport()
        {
           // The spelling exports read a UrlHashRequest but use only its crawl id.
           // IsExportGenerated finds their output under the Excel names "spelling_errors" and
           // "spelling_errors_summary".
           var request = GetModel<UrlHashRequest>();
           var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            _task = _exporterTaskManager.DoExport(t =>
            {
                _csvExporter = new SpellingErrorsExport(crawl, ProcessDatabaseSession);
                _csvExporter.Errored += t.ReportError;
                _csvExporter.Update += progress =>
                {
                    t.ReportProgress(progress);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                return _csvExporter.Generate();
            });
            return Json(_task);
        }

        [HttpGet]
        public IActionResult SpellingErrorsSummaryExport()
        {
         // Identical in shape to SpellingErrorsExport, with the summary exporter; both Errored and
         // Update are wired.
         var request = GetModel<UrlHashRequest>();
         var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            _task = _exporterTaskManager.DoExport(t =>
            {
                _csvExporter = new SpellingErrorsSummaryExport(crawl, ProcessDatabaseSession);
                _csvExporter.Errored += t.ReportError;
                _csvExporter.Update += progress =>
                {
                    t.ReportProgress(progress);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                return _csvExporter.Generate();
            });
            return Json(_task);
        }

        [HttpGet]
        public IActionResult OnPageExport()
        {
            var request = GetModel<WebsiteAuditCrawlRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var hintClient = new HintsClient(crawl);
            HintsClient.LoadCache(crawl, ProcessDatabaseSession, LicenseClientContext.SubscriptionLicense.Type);
            // Uses the single-hint exporter with the fixed hint name "Readability", together with
            // the same false and 0 arguments as AmpExport.
            var hint = hintClient.Get("Readability");

            _task = _exporterTaskManager.DoExport(t =>
            {
                Thread.Sleep(1000);
                _hintExporter = new HintExport(crawl, ProcessDatabaseSession, hint, false, 0);
                _hintExporter.Errored += t.ReportError;
                _hintExporter.Update += progress =>
                {
                    t.ReportProgress(progress);

                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _hintExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };

                return _hintExporter.Generate();
            });

            return Json(_task);
        }
        #endregion

        #region Explorers

        /// <summary>
        /// Two modes. Without SQL, the export is driven by the explorer's rule, predicates and
        /// hint, and it produces a CSV through ExplorerExport. With SQL, the raw statement and Type
        /// go to GenerateSqlExport, and the settings object built here is not used.
        /// </summary>
        [HttpPost] public IActionResult ExplorerExport([FromBody] ExplorerRequest explorerRequest)
        {
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);
            var settings = new ExporterSettings<UrlResource>()
            {
                Name = "URLs",
                WebsiteAuditCrawl = crawl
            };

            if (explorerRequest.Sql.IsNullOrEmpty())
            {
                // Need to rewrite the SQL rule for the sitemap url hash.
                if (explorerRequest.Rule is not null)
                {
                    // Sitemap URL-hash rules are rewritten in place on explorerRequest.Rule, using
                    // the process session. This happens before query settings are derived, so
                    // GetReportQuerySettings sees the rewritten rule.
                    if (WebsiteAuditorReportExplorerController.ContainsSitemapUrlHashRule(explorerRequest.Rule))
                    {
                        WebsiteAuditorReportExplorerController.RewriteSitemapUrlHashTextRules(explorerRequest.Rule, ProcessDatabaseSession);
                    }
                }

                // Alongside the query settings, this call returns the hint matched for the
                // request, which may be null. The hint decides the export name below.
                settings.ReportQuerySettings = WebsiteAuditorReportExplorerController.GetReportQuerySettings(explorerRequest, crawl, out var hint);

                if (hint is not null && !hint.Title.IsNullOrWhiteSpace())
                {
                    // Filtered is true when the user changed columns or supplied any rule. For
                    // example, UpdatedColumns false with Rule null gives false.
                    settings.Filtered = explorerRequest.UpdatedColumns || (explorerRequest.Rule != null);
                    // The hint id comes from the request, not from the resolved hint object, and
                    // the percentile check below compares it ordinally.
                    settings.HintId = explorerRequest.HintId;

                    // Keep a special remapping for the special percentile thing
                    if (string.Equals(settings.HintId, "UrlPercentileOfOrganicVisits", StringComparison.Ordinal))
                    {
                        // Finds the first predicate on the field OrganicVisitsPercentile. Every
                        // step is null-conditional, so a missing list, predicate or value yields
                        // null, and the name is left as "URLs". Example: the title "Top &amp;
                        // pages" with value 90 becomes "Top & pages 90".
                        var predicateValue = explorerRequest.Predicates?.FirstOrDefault(p => string.Equals(p.Field, "OrganicVisitsPercentile", StringComparison.Ordinal))?.Value?.ToString();
                        if (!predicateValue.IsNullOrWhiteSpace())
                        {
                            settings.Name = $"{System.Web.HttpUtility.HtmlDecode(hint.Title)} {predicateValue}";
                        }
                    }
                    else
                    {
                        // HtmlDecode turns entities in the hint title into characters; for
                        // example, "&lt;h1&gt; missing" becomes "<h1> missing".
                        settings.Name = $"{System.Web.HttpUtility.HtmlDecode(hint.Title)}"; ;
                    }    
                }

                // A caller-supplied ExportFileName always wins, because it is applied last, after
                // any name derived from the hint.
                if (explorerRequest.ExportFileName.IsNotNullOrEmpty())
                {
                    settings.Name = explorerRequest.ExportFileName;
                }


                // The lambda captures settings only after all naming is done. ExplorerExport is
                // started with Export() rather than Generate().
                _task = _exporterTaskManager.DoExport(t =>
                {
                    _csvExporter = new ExplorerExport<UrlResource>(settings, crawl, ProcessDatabaseSession);

                    _csvExporter.Update += progress =>
                    {
                        t.ReportProgress(progress);
                        if (t.CancellationToken.IsCancellationRequested)
                        {
                            _csvExporter.Cancel();
                            t.CancellationToken.ThrowIfCancellationRequested();
                        }
                    };

                    _csvExporter.Errored += t.ReportError;

                    return _csvExporter.Export();
                });
            }
            else
            {
                _task = _exporterTaskManager.DoExport(t =>
                {
                    // In SQL mode the generic Exporter is used and is cancelled through the static
                    // ClosedXml Cancel, like the Excel exporters.
                    _urlExporter = new Exporter<UrlResource>(Logger, crawl, ProcessDatabaseSession);

                    _urlExporter.Update += progress =>
                    {
                        t.ReportProgress(progress);
                        if (t.CancellationToken.IsCancellationRequested)
                        {
                            ExcelExporterBaseClosedXml.Cancel();
                            t.CancellationToken.ThrowIfCancellationRequested();
                        }
                    };

                    _urlExporter.Errored += t.ReportError;

                    // The request's Sql text and Type are passed to GenerateSqlExport unchanged.
                    return _urlExporter.GenerateSqlExport(explorerRequest.Sql, explorerRequest.Type);
                }); 
            }


            return Json(_task);
        }

        [HttpPost] public IActionResult LinkExplorerExport([FromBody]LinkExplorerRequest explorerRequest)
        {
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);
            var settings = new ExporterSettings<Dalrotix.Core.WebsiteAuditor.Links.Link>()
            {
                Name = "Links",
                WebsiteAuditCrawl = crawl
            };

            // Query settings are built by LinkExplorerController before DoExport. An exception
            // there is thrown by this action itself, not inside the export lambda.
            var querySettings = LinkExplorerController.GetReportQuerySettings(explorerRequest, crawl);

            _task = _exporterTaskManager.DoExport(t =>
            {
                // The link explorer export is given both the settings, with the fixed name
                // "Links", and the separately built query settings, and is started with Export().
                _csvExporter = new Dalrotix.Core.WebsiteAuditor.Exports.Csv.LinkExplorerExport<Dalrotix.Core.WebsiteAuditor.Links.Link>(settings, querySettings, crawl, ProcessDatabaseSession);

                _csvExporter.Update += progress =>
                {
                    t.ReportProgress(progress);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };

                _csvExporter.Errored += t.ReportError;

                return _csvExporter.Export();
            });


            return Json(_task);
        }

        [HttpPost] public IActionResult AnchorTextExplorerExport([FromBody]AnchorTextExplorerRequest explorerRequest)
        {
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);
            var settings = new ExporterSettings<Dalrotix.Core.WebsiteAuditor.Links.AnchorText>()
            {
                Name = "Anchor Text",
                WebsiteAuditCrawl = crawl
            };

            // Same shape as the link explorer export, but the query settings come from
            // AnchorTextExplorerController and the fixed name is "Anchor Text".
            var querySettings = Dalrotix.Core.Api.Controllers.AnchorTextExplorerController.GetReportQuerySettings(explorerRequest, crawl);

            _task = _exporterTaskManager.DoExport(t =>
            {
                _csvExporter = new Dalrotix.Core.WebsiteAuditor.Exports.Csv.AnchorTextExplorerExport<Dalrotix.Core.WebsiteAuditor.Links.AnchorText>(settings, querySettings, crawl, ProcessDatabaseSession);

                _csvExporter.Update += progress =>
                {
                    t.ReportProgress(progress);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };

                _csvExporter.Errored += t.ReportError;

                return _csvExporter.Export();
            });


            return Json(_task);
        }

        [HttpPost] public IActionResult StructuredDataExplorerExport([FromBody]StructuredDataExplorerRequest explorerRequest)
        {
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);
            var settings = new ExporterSettings<Analysers.StructuredData.StructuredDataObject>()
            {
                Name = "Structured Data",
                WebsiteAuditCrawl = crawl
            };

            // Query settings come from StructuredDataReportController, which the two
            // structured-data actions below also use after replacing the predicates.
            var querySettings = StructuredDataReportController.GetReportQuerySettings(explorerRequest, crawl);

            _task = _exporterTaskManager.DoExport(t =>
            {
                _csvExporter = new StructuredDataExplorerExport<Analysers.StructuredData.StructuredDataObject>(settings, querySettings, crawl, ProcessDatabaseSession);

                _csvExporter.Update += progress =>
                {
                    t.ReportProgress(progress);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };

                _csvExporter.Errored += t.ReportError;

                return _csvExporter.Export();
            });

            return Json(_task);
        }

        /// <summary>
        /// Replaces any predicates sent by the client with exactly two equality filters, built from
        /// SearchFeature and Format. Query settings are then derived from the altered request.
        /// </summary>
        [HttpPost] public IActionResult SearchFeatureExplorerExport([FromBody]SearchFeatureExportRequest explorerRequest)
        {
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);
            var settings = new ExporterSettings<Analysers.StructuredData.StructuredDataObject>()
            {
                Name = "Structured Data",
                WebsiteAuditCrawl = crawl
            };

            var prefx = "sdo.";

            // Object explorers filter on sdo.* fields and property explorers on sdp.*. For
            // example, ExplorerType Property gives sdp.GoogleSearchFeature and sdp.Format.
            if (explorerRequest.ExplorerType == StructuredDataExplorerType.Property)
            {
                prefx = "sdp.";
            }

            // Assigning a new list discards whatever predicates the request carried, so only the
            // two filters added next remain.
            explorerRequest.Predicates = new List<Dalrotix.WebsiteAuditor.Reporting.Predicate>();

            // Push in the feature combobox.predicates.
            explorerRequest.Predicates.Add(new Dalrotix.WebsiteAuditor.Reporting.Predicate()
            {
                Field = $"{prefx}GoogleSearchFeature",
                PredicateOperator = Dalrotix.WebsiteAuditor.Reporting.PredicateOperator.Equal,
                DataType = Dalrotix.WebsiteAuditor.Reporting.FieldDataType.Text,
                Value = explorerRequest.SearchFeature
            });

            // add the format buttons.
            explorerRequest.Predicates.Add(new Dalrotix.WebsiteAuditor.Reporting.Predicate()
            {
                Field = $"{prefx}Format",
                PredicateOperator = Dalrotix.WebsiteAuditor.Reporting.PredicateOperator.Equal,
                DataType = Dalrotix.WebsiteAuditor.Reporting.FieldDataType.Integer,
                Value = (int)explorerRequest.Format
            });

            // The settings are built only after the predicates were replaced, so they see the two
            // filters added above.
            var querySettings = StructuredDataReportController.GetReportQuerySettings(explorerRequest, crawl);

            _task = _exporterTaskManager.DoExport(t =>
            {
                _csvExporter = new StructuredDataExplorerExport<Analysers.StructuredData.StructuredDataObject>(settings, querySettings, crawl, ProcessDatabaseSession);

                _csvExporter.Update += progress =>
                {
                    t.ReportProgress(progress);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };

                _csvExporter.Errored += t.ReportError;

                return _csvExporter.Export();
            });

            return Json(_task);
        }

        /// <summary>
        /// Identical to SearchFeatureExplorerExport except that the first predicate targets
        /// SchemaType; its value still comes from the request's SearchFeature property.
        /// </summary>
        [HttpPost] public IActionResult SchemaTypeExplorerExport([FromBody]SearchFeatureExportRequest explorerRequest)
        {
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);
            var settings = new ExporterSettings<Analysers.StructuredData.StructuredDataObject>()
            {
                Name = "Structured Data",
                WebsiteAuditCrawl = crawl
            };

            var prefx = "sdo.";

            if (explorerRequest.ExplorerType == StructuredDataExplorerType.Property)
            {
                prefx = "sdp.";
            }

            explorerRequest.Predicates = new List<Dalrotix.WebsiteAuditor.Reporting.Predicate>();

            // Push in the feature combobox.predicates.
            explorerRequest.Predicates.Add(new Dalrotix.WebsiteAuditor.Reporting.Predicate()
            {
                Field = $"{prefx}SchemaType",
                PredicateOperator = Dalrotix.WebsiteAuditor.Reporting.PredicateOperator.Equal,
                DataType = Dalrotix.WebsiteAuditor.Reporting.FieldDataType.Text,
                Value = explorerRequest.SearchFeature
            });

            // add the format buttons.
            explorerRequest.Predicates.Add(new Dalrotix.WebsiteAuditor.Reporting.Predicate()
            {
                Field = $"{prefx}Format",
                PredicateOperator = Dalrotix.WebsiteAuditor.Reporting.PredicateOperator.Equal,
                DataType = Dalrotix.WebsiteAuditor.Reporting.FieldDataType.Integer,
                Value = (int)explorerRequest.Format
            });

            var querySettings = StructuredDataReportController.GetReportQuerySettings(explorerRequest, crawl);

            _task = _exporterTaskManager.DoExport(t =>
            {
                _csvExporter = new StructuredDataExplorerExport<Analysers.StructuredData.StructuredDataObject>(settings, querySettings, crawl, ProcessDatabaseSession);

                _csvExporter.Update += progress =>
                {
                    t.ReportProgress(progress);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };

                _csvExporter.Errored += t.ReportError;

                return _csvExporter.Export();
            });

            return Json(_task);
        }

        /// <summary>
        /// Unlike ExplorerExport, this action has no SQL branch, no sitemap rule rewrite and no
        /// ExportFileName override. The name becomes "Incoming Links " plus the decoded hint title
        /// only when a titled hint was matched; otherwise it stays "URLs".
        /// </summary>
        [HttpPost] public IActionResult ExplorerExportIncomingLinks([FromBody]ExplorerRequest explorerRequest)
        {
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);
            var settings = new ExporterSettings<UrlResource>()
            {
                Name = "URLs",
                WebsiteAuditCrawl = crawl
            };

            settings.ReportQuerySettings = WebsiteAuditorReportExplorerController.GetReportQuerySettings(explorerRequest, crawl, out var hint);
            // Set after GetReportQuerySettings returns, so it overrides whatever value that method
            // produced.
            settings.ReportQuerySettings.ShowIncomingLinks = true;

            if (hint is not null && !hint.Title.IsNullOrWhiteSpace())
            {
                settings.Name = "Incoming Links " + System.Web.HttpUtility.HtmlDecode(hint.Title);
                settings.Filtered = explorerRequest.UpdatedColumns || (explorerRequest.Rule != null);
                settings.HintId = explorerRequest.HintId;
            }

            _task = _exporterTaskManager.DoExport(t =>
            {
                _csvExporter = new ExplorerExport<UrlResource>(settings, crawl, ProcessDatabaseSession);
                _csvExporter.Update += progress =>
                {
                    t.ReportProgress(progress);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };

                _csvExporter.Errored += t.ReportError;

                return _csvExporter.Export();
            });

            return Json(_task);
        }

        [HttpPost] public IActionResult ExplorerExportIncomingReferences([FromBody]ExplorerRequest explorerRequest)
        {
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);
            var settings = new ExporterSettings<UrlResource>()
            {
                Name = "URLs",
                WebsiteAuditCrawl = crawl
            };

            settings.ReportQuerySettings = WebsiteAuditorReportExplorerController.GetReportQuerySettings(explorerRequest, crawl, out var hint);
            // The same pattern as the incoming-links export, but it sets ShowResourceReferences
            // and uses the prefix "Incoming References ".
            settings.ReportQuerySettings.ShowResourceReferences = true;

            if (hint is not null && !hint.Title.IsNullOrWhiteSpace())
            {
                settings.Name = "Incoming References " + System.Web.HttpUtility.HtmlDecode(hint.Title);
                settings.Filtered = explorerRequest.UpdatedColumns || (explorerRequest.Rule != null);
                settings.HintId = explorerRequest.HintId;
            }

            _task = _exporterTaskManager.DoExport(t =>
            {
                _csvExporter = new ExplorerExport<UrlResource>(settings, crawl, ProcessDatabaseSession);
                _csvExporter.Update += progress =>
                {
                    t.ReportProgress(progress);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };

                _csvExporter.Errored += t.ReportError;

                return _csvExporter.Export();
            });

            return Json(_task);
        }

        #endregion

        #region New UI - Url Explorer Exports

        /// <summary>
        /// Shared by InternalUrlsExport, ExternalExport and ResourcesExport. reportQueryType comes
        /// from the caller, or from model binding when this action is requested directly. The crawl
        /// id is always read through GetModel.
        /// </summary>
        [HttpGet]
        public IActionResult UrlsExport(ReportQueryType reportQueryType)
        {
            var crawlRequest = GetModel<WebsiteAuditCrawlRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(crawlRequest.WebsiteAuditCrawlId);

            _task = _exporterTaskManager.DoExport(t =>
            {
                _csvExporter = new UrlExport(reportQueryType, crawl, ProcessDatabaseSession);
                _csvExporter.Update += progress =>
                {
                    t.ReportProgress(progress);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                _csvExporter.Errored += t.ReportError;
                return _csvExporter.Generate();
            });
            return Json(_task);
        }

        [HttpGet]
        public IActionResult InternalUrlsExport()
        {
            // Each wrapper calls UrlsExport directly, so the request model is still read inside
            // UrlsExport.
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
        public IActionResult RedirectChainsExport()
        {
            // IsExportGenerated looks up this export's CSV under RedirectChainExport.ReportName
            // for the "redirect_chains" suffix.
            var request = GetModel<WebsiteAuditCrawlRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            _task = _exporterTaskManager.DoExport(t =>
            {
                _csvExporter = new RedirectChainExport(crawl, ProcessDatabaseSession);
                _csvExporter.Update += progress =>
                {
                    t.ReportProgress(progress);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };

                _csvExporter.Errored += t.ReportError;

                return _csvExporter.Generate();
            });


            return Json(_task);
        }

        #endregion

        #region New UI - Url Details Exports

        [HttpGet]
        public IActionResult UrlIncomingLinksExport()
        {
            var urlRequest = GetModel<UrlRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(urlRequest.WebsiteAuditCrawlId);

            _task = _exporterTaskManager.DoExport(t =>
            {
                // urlRequest.Id is passed as the third constructor argument, after the crawl and
                // the session.
                _csvExporter = new UrlIncomingLinksExport(crawl, ProcessDatabaseSession, urlRequest.Id);
                _csvExporter.Errored += t.ReportError;
                _csvExporter.Update += progress =>
                {
                    t.ReportProgress(progress);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                return _csvExporter.Generate();
            });

            return Json(_task);
        }

        [HttpGet]
        public IActionResult UrlOutgoingLinksExport()
        {
            var urlRequest = GetModel<UrlRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(urlRequest.WebsiteAuditCrawlId);

            _task = _exporterTaskManager.DoExport(t =>
            {
                // Mirrors UrlIncomingLinksExport with the outgoing-links exporter and the same
                // argument order.
                _csvExporter = new UrlOutgoingLinksExport(crawl, ProcessDatabaseSession, urlRequest.Id);
                _csvExporter.Errored += t.ReportError;
                _csvExporter.Update += progress =>
                {
                    t.ReportProgress(progress);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                return _csvExporter.Generate();
            });

            return Json(_task);
        }

        #endregion

        #region New UI - Structured Data

        [HttpGet]
        public IActionResult StructuredDataOverviewExport()
        {
            // Reads a UrlRequest but gives SchemaOverviewExport only the crawl and the session.
            var request = GetModel<UrlRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            _task = _exporterTaskManager.DoExport(t =>
            {
                _csvExporter = new SchemaOverviewExport(crawl, ProcessDatabaseSession);
                _csvExporter.Errored += t.ReportError;
                _csvExporter.Update += progress =>
                {
                    t.ReportProgress(progress);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                _csvExporter.Errored += t.ReportError;
                return _csvExporter.Generate();
            });
            return Json(_task);
        }

        #endregion

        #region New UI - Duplicate Content

        [HttpGet]
        public IActionResult DuplicatesByPathExport()
        {
            var request = GetModel<WebsiteAuditCrawlRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            _task = _exporterTaskManager.DoExport(t =>
            {
                // DuplicatesByPathExport takes only the crawl and the session; its lambda has the
                // same Errored and Update wiring as the other CSV exporters.
                _csvExporter = new DuplicatesByPathExport(crawl, ProcessDatabaseSession);
                _csvExporter.Errored += t.ReportError;
                _csvExporter.Update += progress =>
                {
                    t.ReportProgress(progress);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                _csvExporter.Errored += t.ReportError;
                return _csvExporter.Generate();
            });
            return Json(_task);
        }

        #endregion

        #region New UI - Content Extraction

        /// <summary>
        /// The action is async only because the query settings are awaited before DoExport is
        /// called. The export itself is still started through the same synchronous lambda.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> ContentExtractionDataExport([FromBody] ContentExtractionExplorerRequest explorerRequest)
        {
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);
            var querySettings = await ContentExtractionReportController.GetReportQuerySettings(explorerRequest, crawl, ProcessDatabaseSession);

            _task = _exporterTaskManager.DoExport(t =>
            {
                _csvExporter = new ContentExtractionExport(querySettings, crawl, ProcessDatabaseSession);
                _csvExporter.Errored += t.ReportError;
                _csvExporter.Update += progress =>
                {
                    t.ReportProgress(progress);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                _csvExporter.Errored += t.ReportError;
                return _csvExporter.Generate();
            });

            return Json(_task);
        }

        #endregion

        #region New UI - JavaScript Snippets

        /// <summary>
        /// Matches aggregate rows from the process database to the snippet definitions in the crawl
        /// settings by key hash. It drops rows with no match, then builds the export's query
        /// settings from the rows that remain.
        /// </summary>
        [HttpPost]
        public IActionResult JavaScriptSnippetDataExport([FromBody] JavaScriptSnippetExplorerRequest explorerRequest)
        {
            // Get the crawl
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

            // The aggregate query runs against ProcessDatabaseSession in the request itself,
            // before any export starts.
            var snippets = ProcessDatabaseSession.Query(new JavaScriptSnippetDataAggregateQuery());
            
            // Get the item key hashes as they don't get persisted
            var crawlSnippetItems = crawl.Settings.JavaScriptSnippetItems;
            // GenerateKeyHash is called on every settings item first, so that GetKeyHash in the
            // loop below has a value to compare against result.KeyHash.
            crawlSnippetItems.ForEach(c => c.GenerateKeyHash());

            // Use key hashes to associate the database rows to each snippet item
            foreach (var result in snippets)
            {
                // FirstOrDefault picks the first settings item with a matching hash, so if two
                // items share a hash the earlier one names the column.
                var crawlSnippetItem = crawlSnippetItems.FirstOrDefault(c => c.GetKeyHash() == result.KeyHash);

                if (crawlSnippetItem is not null)
                {
                    result.ColumnHeader = crawlSnippetItem.Name;
                    result.ColumnNames = crawlSnippetItem.ColumnNames;
                }
            }

            // Filter out any non-matching result keys
            snippets.RemoveAll(e => string.IsNullOrEmpty(e.ColumnHeader));

            // Generate the query settings for the export
            var querySettings = JavaScriptSnippetReportController.GetReportQuerySettings(explorerRequest, crawl, snippets);

            // Worked example of the matching above: rows with hashes A, B and C, and settings
            // items for A and C, leave two rows headed by the names of items A and C. A matched
            // item with an empty Name also loses its row, because removal tests ColumnHeader.
            _task = _exporterTaskManager.DoExport(t =>
            {
                _csvExporter = new JavaScriptSnippetExport(querySettings, crawl, ProcessDatabaseSession);
                _csvExporter.Errored += t.ReportError;
                _csvExporter.Update += progress =>
                {
                    t.ReportProgress(progress);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                _csvExporter.Errored += t.ReportError;
                return _csvExporter.Generate();
            });

            return Json(_task);
        }

        #endregion

        #region New UI - Content Search

        [HttpPost]
        public async Task<IActionResult> ContentSearchDataExport([FromBody] ContentSearchExplorerRequest explorerRequest)
        {
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);
            // Like ContentExtractionDataExport, this awaits the query settings before starting the
            // export; the session is passed to the helper as its first argument.
            var querySettings = await ContentSearchReportController.GetReportQuerySettings(ProcessDatabaseSession, explorerRequest, crawl);

            _task = _exporterTaskManager.DoExport(t =>
            {
                _csvExporter = new ContentSearchExport(querySettings, crawl, ProcessDatabaseSession);
                _csvExporter.Errored += t.ReportError;
                _csvExporter.Update += progress =>
                {
                    t.ReportProgress(progress);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                _csvExporter.Errored += t.ReportError;
                return _csvExporter.Generate();
            });

            return Json(_task);
        }

        [HttpGet]
        public IActionResult ContentSearchBulkExport()
        {
            // Reads a ContentSearchExplorerRequest but uses only the crawl id, since the bulk
            // exporter takes no query settings. IsExportGenerated finds its file through the
            // "content-search-data" suffix.
            var explorerRequest = GetModel<ContentSearchExplorerRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

            _task = _exporterTaskManager.DoExport(t =>
            {
                _csvExporter = new Dalrotix.Core.ContentSearch.Exports.ContentSearchBulkExport(crawl, ProcessDatabaseSession);
                _csvExporter.Errored += t.ReportError;
                _csvExporter.Update += progress =>
                {
                    t.ReportProgress(progress);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        _csvExporter.Cancel();
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };
                _csvExporter.Errored += t.ReportError;
                return _csvExporter.Generate();
            });

            return Json(_task);
        }

        #endregion

        #region New UI - Hints

        [HttpGet]
        public IActionResult HintSectionExport()
        {
            var hintRequest = GetModel<HintRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(hintRequest.WebsiteAuditCrawlId);

            // passes hintRequest.Name to SectionHintsExporter. The task result is the output path
            // itself, under the exports root for the suffix "section_hints".
            var task = _exporterTaskManager.DoExport(t =>
            {
                var exporter = new SectionHintsExporter(Logger, hintRequest.Name, crawl, ProcessDatabaseSession);

                exporter.Update += progress =>
                {
                    t.ReportProgress(progress);
                    // ThrowIfCancellationRequested only throws when cancellation has been
                    // requested, so this single call is the whole cancellation check. No Cancel
                    // call is made on the exporter.
                    t.CancellationToken.ThrowIfCancellationRequested();
                };

                // The path is computed before Export runs, and that same string is both the export
                // target and the lambda's return value.
                string outputMessage = ExcelExporterBaseClosedXml.GenerateExportsRootFilePath(crawl, "section_hints");
                exporter.Export(outputMessage);

                return outputMessage;
            });

            return Json(task);
        }

        #endregion

        #region New UI - Search Appearance

        /// <summary>
        /// Copies generator settings from the request into an XmlSitemapGenerator inside the
        /// lambda, then runs it through SitemapExportOutcome.GenerateOrThrow. DoSitemapExport
        /// receives IsConnectedToServer, the same flag that is copied into IsDesktopConnection.
        /// </summary>
        [HttpPost]
        public IActionResult XmlSitemap([FromBody] XmlSitemapGeneratorSettingsRequest settingsRequest)
        {
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(settingsRequest.WebsiteAuditCrawlId);

            _task = _exporterTaskManager.DoSitemapExport(settingsRequest.IsConnectedToServer, t =>
            {
                var generator = new XmlSitemapGenerator(Logger, crawl, ProcessDatabaseSession);
           
                generator.Settings.ZipFiles = settingsRequest.ZipFiles;
                generator.Settings.IsDesktopConnection = settingsRequest.IsConnectedToServer;
                generator.Settings.WebsiteAuditCrawlId = settingsRequest.WebsiteAuditCrawlId;

                // CrawlSources are cast one element at a time. When HasItems is false, the
                // generator's existing CrawlSources value is left untouched.
                if (settingsRequest.CrawlSources.HasItems())
                {
                    generator.Settings.CrawlSources = settingsRequest
                        .CrawlSources.Select(cs => (CrawlSource) cs).ToList();
                }
                generator.Settings.SaveDirectoryPath = settingsRequest.SaveDirectoryPath;
                generator.Settings.IncludeDownloadsSitemap = settingsRequest.IncludeDownloadsSitemap;

                // Each Include flag gates its related settings. With IncludeLastModifiedTag false,
                // the request's UseHeaderForLastModified and DefaultLastModifiedDate are ignored.
                if (settingsRequest.IncludeLastModifiedTag)
                {
                    generator.Settings.IncludeLastModifiedTag = true;
                    generator.Settings.UseHeaderForLastModified = settingsRequest.UseHeaderForLastModified;

                    if (settingsRequest.DefaultLastModifiedDate != null)
                    {
                        generator.Settings.DefaultLastModifiedDate = settingsRequest.DefaultLastModifiedDate.Value;
                    }
                }

                if (settingsRequest.IncludeChangeFrequencyTag)
                {
                    generator.Settings.IncludeChangeFrequencyTag = true;

                    if (settingsRequest.DefaultChangeFrequency != null)
                    {
                        generator.Settings.DefaultChangeFrequency = settingsRequest.DefaultChangeFrequency.Value;
                    }

                    if(settingsRequest.UrlChangeFrequencySetting != null)
                    {
                        generator.Settings.UrlChangeFrequencySetting = settingsRequest.UrlChangeFrequencySetting.Value;
                    }

                    // A value's position in the list becomes its depth, and each value is cast to
                    // UrlChangeFrequency. For example, [0, 1, 2] gives depth 0 the frequency with
                    // value 0, depth 1 the value 1, and depth 2 the value 2.
                    if (settingsRequest.UrlDepthChangeFrequencies.HasItems())
                    {
                        generator.Settings.UrlDepthChangeFrequencies = new List<UrlDepthChangeFrequency>();

                        for (int i = 0; i < settingsRequest.UrlDepthChangeFrequencies.Count; i++)
                        {
                            generator.Settings.UrlDepthChangeFrequencies.Add(new UrlDepthChangeFrequency()
                            {
                                Depth = i,
                                ChangeFrequency = (UrlChangeFrequency) settingsRequest.UrlDepthChangeFrequencies[i]
                            });
                        }
                    }
                }

                if (settingsRequest.IncludePriorityTag)
                {
                    generator.Settings.IncludePriorityTag = true;
                    // Priorities are mapped by position in the same way. For example, [1.0, 0.8,
                    // 0.5] gives depth 0 priority 1.0, depth 1 0.8 and depth 2 0.5.
                    if (settingsRequest.UrlDepthPriorities.HasItems())
                    {
                        generator.Settings.UrlDepthPriorities = new List<UrlPriority>();

                        for (int i = 0; i < settingsRequest.UrlDepthPriorities.Count; i++)
                        {
                            generator.Settings.UrlDepthPriorities.Add(new UrlPriority()
                            {
                                Depth = i,
                                Priority = settingsRequest.UrlDepthPriorities[i]
                            });
                        }
                    }

                }

                if (settingsRequest.IncludeImages)
                {
                    generator.Settings.IncludeImages = true;
                    generator.Settings.IncludeImageTitleTag = settingsRequest.IncludeImageTitleTag;

                    if (settingsRequest.ImageCdnUrlData.IsNotNullOrEmpty())
                    {
                        // Splitting on the characters of Environment.NewLine treats each character
                        // as a separate separator. RemoveEmptyEntries drops the empty pieces
                        // between \r and \n, blank lines are filtered out, and the loop trims each
                        // entry. For example, "a\r\n  b \r\n\r\n" yields "a" and "b".
                        var splitData = settingsRequest.ImageCdnUrlData.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries)
                            .Where(l => !l.IsNullOrWhiteSpace()).ToArray();
                        generator.Settings.ImageCdnUrls = new List<string>();

                        foreach (var split in splitData)
                        {
                            generator.Settings.ImageCdnUrls.Add(split.Trim());
                        }
                    }

                    // Zero or negative values fall back to 10, so a request that leaves this field
                    // at 0 still gets a limit of 10.
                    if (settingsRequest.MaxImageIncomingReferences > 0)
                    {
                        generator.Settings.MaxImageIncomingReferences = settingsRequest.MaxImageIncomingReferences;
                    }
                    else
                    {
                        generator.Settings.MaxImageIncomingReferences = 10;
                    }
                    
                }

                // Only percent is forwarded; message, processed and total are ignored.
                // Cancellation is raised by throwing from inside this callback.
                generator.ReportProgressUpdate = (message, percent, processed, total) =>
                {
                    t.ReportProgress(percent);
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };

                // GenerateOrThrow receives three things: a setter that installs its Errored
                // handler on the generator, the generator's Generate method as a delegate, and the
                // task's cancellation token.
                return SitemapExportOutcome.GenerateOrThrow(
                    errored => generator.Errored = errored,
                    generator.Generate,
                    t.CancellationToken);
            });

            return Json(_task);

        }

        /// <summary>
        /// Builds a sitemap from an explorer query. The columns are forced to URL, LastModified and
        /// Depth, and the fixed progress steps 0, 1, 3 and 4 are reported before generation starts.
        /// No image or CrawlSources settings are copied, unlike in XmlSitemap.
        /// </summary>
        [HttpPost]
        public IActionResult ExplorerXmlSitemap([FromBody] ExplorerXmlSitemapGeneratorSettingsRequest settingsRequest)
        {
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(settingsRequest.WebsiteAuditCrawlId);

            _task = _exporterTaskManager.DoSitemapExport(settingsRequest.IsConnectedToServer, t =>
            {
                t.ReportProgress(0);

                var generator = new ExplorerXmlSitemapGenerator(crawl, Logger);
      
                // The matched hint is discarded with out _; only the query settings are kept.
                generator.Settings.ReportQuerySettings = WebsiteAuditorReportExplorerController.GetReportQuerySettings(settingsRequest, crawl, out _);
                t.ReportProgress(1);

                // Replacing Columns discards any columns in the derived settings. Each entry pairs
                // a display name with the PropertyName that is read.
                generator.Settings.ReportQuerySettings.Columns = new List<Dalrotix.Core.Reports.ExplorerColumn>();
                generator.Settings.ReportQuerySettings.Columns.Add(new Dalrotix.Core.Reports.ExplorerColumn()
                {
                    DisplayName = "URL",
                    PropertyName = "Url"
                });

                generator.Settings.ReportQuerySettings.Columns.Add(new Dalrotix.Core.Reports.ExplorerColumn()
                {
                    DisplayName = "LastModified",
                    PropertyName = "LastModified",

                });

                generator.Settings.ReportQuerySettings.Columns.Add(new Dalrotix.Core.Reports.ExplorerColumn()
                {
                    DisplayName = "Depth",
                    PropertyName = "Depth"
                });

                // SaveDirectoryPath starts as the temp directory and is replaced by the request's
                // path only outside cloud mode, so in cloud mode the request does not choose the
                // save directory. ZipFiles is true exactly in cloud mode.
                generator.Settings.SaveDirectoryPath = DataDirectories.TempDirectory;
                generator.Settings.ZipFiles = IsCloud; 
                generator.Settings.WebsiteAuditCrawlId = settingsRequest.WebsiteAuditCrawlId;
                if (!IsCloud)
                {
                    generator.Settings.SaveDirectoryPath = settingsRequest.SaveDirectoryPath;
                }

                // The last-modified, change-frequency and priority settings are copied with the
                // same gating and depth-by-position mapping as in XmlSitemap.
                if (settingsRequest.IncludeLastModifiedTag)
                {
                    generator.Settings.IncludeLastModifiedTag = true;
                    generator.Settings.UseHeaderForLastModified = settingsRequest.UseHeaderForLastModified;

                    if (settingsRequest.DefaultLastModifiedDate != null)
                    {
                        generator.Settings.DefaultLastModifiedDate = settingsRequest.DefaultLastModifiedDate.Value;
                    }
                }

                if (settingsRequest.IncludeChangeFrequencyTag)
                {
                    generator.Settings.IncludeChangeFrequencyTag = true;

                    if (settingsRequest.DefaultChangeFrequency != null)
                    {
                        generator.Settings.DefaultChangeFrequency = settingsRequest.DefaultChangeFrequency.Value;
                    }

                    if (settingsRequest.UrlChangeFrequencySetting != null)
                    {
                        generator.Settings.UrlChangeFrequencySetting = settingsRequest.UrlChangeFrequencySetting.Value;
                    }

                    if (settingsRequest.UrlDepthChangeFrequencies.HasItems())
                    {
                        generator.Settings.UrlDepthChangeFrequencies = new List<UrlDepthChangeFrequency>();

                        for (int i = 0; i < settingsRequest.UrlDepthChangeFrequencies.Count; i++)
                        {
                            generator.Settings.UrlDepthChangeFrequencies.Add(new UrlDepthChangeFrequency()
                            {
                                Depth = i,
                                ChangeFrequency = (UrlChangeFrequency)settingsRequest.UrlDepthChangeFrequencies[i]
                            });
                        }
                    }
                }

                t.ReportProgress(3);

                if (settingsRequest.IncludePriorityTag)
                {
                    generator.Settings.IncludePriorityTag = true;
                    if (settingsRequest.UrlDepthPriorities.HasItems())
                    {
                        generator.Settings.UrlDepthPriorities = new List<UrlPriority>();

                        for (int i = 0; i < settingsRequest.UrlDepthPriorities.Count; i++)
                        {
                            generator.Settings.UrlDepthPriorities.Add(new UrlPriority()
                            {
                                Depth = i,
                                Priority = settingsRequest.UrlDepthPriorities[i]
                            });
                        }
                    }
                }

                t.ReportProgress(4);

                // Progress from the generator is forwarded as reported, and cancellation is
                // checked on every update, just as in XmlSitemap.
                generator.ReportProgressUpdate = (message, percent, processed, total) =>
                {
                    if (percent > 4)
                    {
                        t.ReportProgress(percent);
                    }
                    else
                    {
                        t.ReportProgress(percent);
                    }

                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };

                return SitemapExportOutcome.GenerateOrThrow(
                    errored => generator.Errored = errored,
                    generator.Generate,
                    t.CancellationToken);
            });

            return Json(_task);

        }

        #endregion
    }
}
