/*
 * Serves Nancy routes that start background exports of a website audit crawl and routes that
 * report whether an export file already exists on disk. The exports cover URL lists, hints,
 * explorer queries, links, anchor text, structured data, content extraction and search, crawl
 * comparisons and XML sitemaps. Most export handlers bind a request model, resolve the crawl and
 * its database session, and pass a lambda to ExporterTaskManager.Instance; that lambda builds an
 * exporter, routes its Update and Errored events to the task, and returns the exporter's result,
 * while the handler returns the task object as JSON. Cancellation is cooperative: CancelExport
 * asks the manager to cancel, and the exporter's next progress callback sees the token, stops the
 * exporter and throws. The existence checks try a fixed sequence of candidate paths and return the
 * first one that exists, or an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using Nancy;
using Nancy.Extensions;
using Nancy.ModelBinding;
using Dalrotix.Common;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.ContentExtraction.Exports;
using Dalrotix.Core.ContentExtraction.Modules;
using Dalrotix.Core.ContentExtraction.Requests;
using Dalrotix.Core.ContentSearch.Exports;
using Dalrotix.Core.ContentSearch.Modules;
using Dalrotix.Core.ContentSearch.Requests;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Exports;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Models.Requests;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.Nancy.Extensions;
using Dalrotix.Core.Reports;
using Dalrotix.Core.SignalR;
using Dalrotix.Core.StructuredData.Exports;
using Dalrotix.Core.StructuredData.Modules;
using Dalrotix.Core.StructuredData.Requests;
using Dalrotix.Core.Tasks.Exports.ContentExtractionPerformance;
using Dalrotix.Core.WebsiteAuditor.Crawl;
using Dalrotix.Core.WebsiteAuditor.Crawl.Exports;
using Dalrotix.Core.WebsiteAuditor.Exports;
using Dalrotix.Core.WebsiteAuditor.Exports.Csv;
using Dalrotix.Core.WebsiteAuditor.Exports.Csv.Url;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Links.Exports;
using Dalrotix.Core.WebsiteAuditor.Links.Models;
using Dalrotix.Core.WebsiteAuditor.Links.Modules;
using StructuredDataObject = Dalrotix.StructuredData.StructuredDataObject;
using Dalrotix.Core.XmlSitemaps;
using Dalrotix.Core.Reports.Explorer;

namespace Dalrotix.Core.WebsiteAuditor.Modules
{
	/// <summary>
	/// Nancy module whose constructor maps route names to the private handlers below. Handlers
	/// share the exporter fields so a progress callback created inside a task lambda can reach the
	/// exporter that lambda built.
	/// </summary>
	internal class ExportsModule : BaseModule
	{
		#region INITIALISATION

		/// <summary>
		/// Application instance passed to the constructor. The explorer, link, anchor text,
		/// structured data and raw SQL exporters receive it, while other handlers use the
		/// Application member directly.
		/// </summary>
		private readonly Application _application;
		/// <summary>
		/// Holds the last Excel-style exporter built by a task lambda. It is a field so the Update
		/// handler can call Cancel on it; each handler that uses it overwrites it.
		/// </summary>
		private ExcelExporterBase _exporter;
		/// <summary>
		/// Holds the last CSV or explorer exporter built by a task lambda, for the same
		/// cancellation reason as the Excel exporter field.
		/// </summary>
		private CsvExportBase _csvExporter;
		/// <summary>
		/// Used only by the raw SQL branch of ExplorerExport, where the export is driven by
		/// GenerateSqlExport instead of a CsvExportBase.
		/// </summary>
		private Exporter<UrlResource> _urlExporter;
		/// <summary>
		/// Holds the task returned by the manager; most handlers assign it and then serialize it as
		/// the response body.
		/// </summary>
		private ExporterTask _task;
		/// <summary>
		/// Holds the hint exporter built by HintExport, AmpExport or OnPageExport, so their
		/// progress callbacks can cancel it.
		/// </summary>
		private HintExport _hintExporter;

		/// <summary>
		/// Only registers routes; no export work starts until a route is called. The string passed
		/// to the base constructor is handed on together with the main session and logger.
		/// </summary>
		public ExportsModule(Application application, MainDatabaseSession mainDatabaseSession, ILogger logger)
			: base(mainDatabaseSession, logger, "WebsiteAuditorExports")
		{
			this._application = application;

			// POST is used for the explorer-style exports because their requests carry query
			// settings such as predicates, columns, rules or raw SQL.
			Post["ExplorerExport"] = ExplorerExport;

			#region XML Sitemap

			Post["ExplorerXmlSitemap"] = ExplorerXmlSitemap;

			#endregion

			#region Links Explorer

			Post["LinkExplorerExport"] = LinkExplorerExport;

			#endregion

			#region Anchor Text Explorer

			Post["AnchorTextExplorerExport"] = AnchorTextExplorerExport;

			#endregion

			#region Incoming Links / References

			Post["ExplorerExportIncomingLinks"] = ExplorerExportIncomingLinks;
			Post["ExplorerExportIncomingReferences"] = ExplorerExportIncomingReferences;

			#endregion

			Post["StructuredDataExplorerExport"] = StructuredDataExplorerExport;
			Post["SearchFeatureExplorerExport"] = SearchFeatureExplorerExport;
			Post["SchemaTypeExplorerExport"] = SchemaTypeExplorerExport;

			#region EXPORTS

			// These GET routes each start one fixed report export, identified only by the crawl
			// and sometimes a URL id.
			Get["AuditSummaryExport"] = AuditSummaryExport;

			Get["InternalUrlsExport"] = InternalUrlsExport;
			Get["ExternalExport"] = ExternalExport;

			Get["RedirectChainsExport"] = RedirectChainsExport;
			Get["UncrawledUrlsExport"] = UncrawledUrlsExport;

			Get["ResourcesExport"] = ResourcesExport;

			Get["IndexationExport"] = IndexationExport;
			Get["OnPageExport"] = OnPageExport;

			Get["XmlSitemapsExport"] = XmlSitemapExport;
			Get["InternationalExport"] = InternationalExport;

			Get["LinksExport"] = LinkExport;
			Get["CookieExport"] = CookieExport;

			Get["AmpExport"] = AmpExport;

			Get["SearchTrafficExport"] = SearchTrafficExport;

			Get["UrlExport"] = UrlExport;

			Get["HintsExport"] = HintsExport;

			Get["DuplicateContentExport"] = DuplicateContentExport;

			// CancelExport takes no crawl or task id, so it acts on whatever the manager is
			// currently running.
			Get["CancelExport"] = CancelExport;
			Post["CompareCrawlsExport"] = CompareCrawlsExport;

			Get["HintExport"] = HintExport;

			Get["IncomingLinksForUrlExport"] = IncomingLinksForUrlExport;

			Get["InsecureContentExport"] = InsecureContentExport;

			#endregion

			#region IsExportGenerated

			// Polling routes: the client asks whether a file for an export already exists and gets
			// either its path or an empty string.
			Post["IsExportGenerated"] = IsExportGenerated;

			Post["IsHintExportGenerated"] = IsHintExportGenerated;
			Post["IsHintExportGenerated2"] = IsHintExportGenerated2;

			#endregion

			#region XmlSitemap

			// The sitemap route writes into a caller-supplied directory and runs through
			// DoSitemapExport rather than DoExport.
			Post["XmlSitemap"] = XmlSitemap;

			#endregion

			// The per-URL link exports identify the URL by the request's Id, not by a hash.
			Get["UrlIncomingLinksExport"] = UrlIncomingLinksExport;
			Get["UrlOutgoingLinksExport"] = UrlOutgoingLinksExport;

			Post["ContentExtractionDataExport"] = ContentExtractionDataExport;
			Post["ContentSearchDataExport"] = ContentSearchDataExport;

			Get["ContentSearchBulkExport"] = ContentSearchBulkExport;

			Get["StructuredDataOverviewExport"] = StructuredDataOverviewExport;
		}

		#endregion

		#region HELPERS

		/// <summary>
		/// Cancels the manager's running export. Any exception from binding, event logging or the
		/// cancel call is swallowed, so the client always receives true, even when nothing was
		/// running.
		/// </summary>
		private Response CancelExport(object o)
		{
			try
			{
				// The bound request is discarded; binding happens but its result is not used to
				// pick which export to cancel.
				this.Bind<ExportRequest>();
				Application.AddUniqueUserEvent("Cancel Export");
				ExporterTaskManager.Instance.Cancel();	
			}
			catch
			{
			}

			return Response.AsJson(true);
		}

		/// <summary>
		/// Returns the path of an already generated export for a crawl and suffix, or an empty
		/// string. It first tries the exports root path built from the raw suffix, then tries
		/// suffix-specific Excel and CSV names in the switch, then makes a last Excel check with
		/// the raw suffix. The first path that exists wins.
		/// </summary>
		private Response IsExportGenerated(object o)
		{
			var request = this.Bind<ExportRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			// The lower-cased suffix is used only for the event name. For "indexation" the event
			// is "Indexation Export". Path building and the switch below use the raw
			// request.Suffix, so "Internal" misses the "internal" case and goes to default.
			var suffix = request.Suffix.ToLower();
			Application.AddUniqueUserEvent($"{Char.ToUpper(suffix[0])}{suffix.Substring(1)} Export");

			// The first probe covers exports written under the shared exports root, whatever the
			// suffix.
			var filePath = ExcelExporterBase.GenerateExportsRootFilePath(websiteAuditCrawl, request.Suffix);

			if (File.Exists(filePath))
			{
				return Response.AsJson(new el<string>(filePath));
			}

			// Suffixes are matched case-sensitively. Each case maps the UI suffix to the file
			// names its exporters write, which often differ from the suffix, such as
			// "page-resources" mapping to "resource_urls" and "resources".
			switch (request.Suffix)
			{
				// Redirect chains use the exporter's own ReportName constant rather than a
				// literal, so a change to that constant is picked up here.
				case "redirect_chains":
					filePath = CsvExportBase.GenerateReportExportFilePath(websiteAuditCrawl, RedirectChainExport.ReportName);
					if (File.Exists(filePath))
					{
						return Response.AsJson(new el<string>(filePath));
					}
					break;

				// For "internal" the probes run in this order: the exports root path, the Excel
				// file "internal_urls", the CSV report "internal", and finally the last-chance
				// Excel file named "internal".
				case "internal":
					filePath = ExcelExporterBase.GenerateFilePath(websiteAuditCrawl, "internal_urls");
					if (File.Exists(filePath))
					{
						return Response.AsJson(new el<string>(filePath));
					}
					filePath = CsvExportBase.GenerateReportExportFilePath(websiteAuditCrawl, "internal");
					if (File.Exists(filePath))
					{
						return Response.AsJson(new el<string>(filePath));
					}
					break;

				case "external":
					filePath = ExcelExporterBase.GenerateFilePath(websiteAuditCrawl, "external_urls");
					if (File.Exists(filePath))
					{
						return Response.AsJson(new el<string>(filePath));
					}
					filePath = CsvExportBase.GenerateReportExportFilePath(websiteAuditCrawl, "external");
					if (File.Exists(filePath))
					{
						return Response.AsJson(new el<string>(filePath));
					}
					break;

				case "page-resources":
					filePath = ExcelExporterBase.GenerateFilePath(websiteAuditCrawl, "resource_urls");
					if (File.Exists(filePath))
					{
						return Response.AsJson(new el<string>(filePath));
					}
					filePath = CsvExportBase.GenerateReportExportFilePath(websiteAuditCrawl, "resources");
					if (File.Exists(filePath))
					{
						return Response.AsJson(new el<string>(filePath));
					}
					break;
				// Security exports use different names for the Excel form ("insecure-content") and
				// the CSV form ("security_issues").
				case "security-urls":
					filePath = ExcelExporterBase.GenerateFilePath(websiteAuditCrawl, "insecure-content");
					if (File.Exists(filePath))
					{
						return Response.AsJson(new el<string>(filePath));
					}
					filePath = CsvExportBase.GenerateReportExportFilePath(websiteAuditCrawl, "security_issues");
					if (File.Exists(filePath))
					{
						return Response.AsJson(new el<string>(filePath));
					}
					break;
				case "indexation":
					filePath = ExcelExporterBase.GenerateFilePath(websiteAuditCrawl, "indexation");
					if (File.Exists(filePath))
					{
						return Response.AsJson(new el<string>(filePath));
					}
					filePath = CsvExportBase.GenerateReportExportFilePath(websiteAuditCrawl, "indexability");
					if (File.Exists(filePath))
					{
						return Response.AsJson(new el<string>(filePath));
					}
					break;
				// Organic traffic has only an Excel candidate; if it is missing, control continues
				// to the last-chance check.
				case "organic-traffic":
					filePath = ExcelExporterBase.GenerateFilePath(websiteAuditCrawl, "traffic");
					if (File.Exists(filePath))
					{
						return Response.AsJson(new el<string>(filePath));
					}
					break;
				// Redirects through accessibility have only a CSV report candidate.
				case "redirects":
					filePath = CsvExportBase.GenerateReportExportFilePath(websiteAuditCrawl, "redirected_urls");
					if (File.Exists(filePath))
					{
						return Response.AsJson(new el<string>(filePath));
					}
					break;
				case "mobile-friendly":
					filePath = CsvExportBase.GenerateReportExportFilePath(websiteAuditCrawl, "mobile_friendly");
					if (File.Exists(filePath))
					{
						return Response.AsJson(new el<string>(filePath));
					}
					break;
				case "duplicate-content":
					filePath = CsvExportBase.GenerateReportExportFilePath(websiteAuditCrawl, "duplicate_content");
					if (File.Exists(filePath))
					{
						return Response.AsJson(new el<string>(filePath));
					}
					break;
				case "performance":
					filePath = CsvExportBase.GenerateReportExportFilePath(websiteAuditCrawl, "performance");
					if (File.Exists(filePath))
					{
						return Response.AsJson(new el<string>(filePath));
					}
					break;
				case "page-speed":
					filePath = CsvExportBase.GenerateReportExportFilePath(websiteAuditCrawl, "page_speed");
					if (File.Exists(filePath))
					{
						return Response.AsJson(new el<string>(filePath));
					}
					break;
				case "accessibility":
					filePath = CsvExportBase.GenerateReportExportFilePath(websiteAuditCrawl, "accessibility");
					if (File.Exists(filePath))
					{
						return Response.AsJson(new el<string>(filePath));
					}
					break;
				// Sitemap and uncrawled exports have only Excel candidates, under names that
				// differ from the suffix.
				case "xml-sitemaps":
					filePath = ExcelExporterBase.GenerateFilePath(websiteAuditCrawl, "xml_sitemaps");
					if (File.Exists(filePath))
					{
						return Response.AsJson(new el<string>(filePath));
					}
					break;
				case "uncrawled-urls":
					filePath = ExcelExporterBase.GenerateFilePath(websiteAuditCrawl, "uncrawled");
					if (File.Exists(filePath))
					{
						return Response.AsJson(new el<string>(filePath));
					}
					break;
				// Content extraction and content search bulk exports build their paths through
				// their exporters' own helpers, taking only the crawl, so the suffix plays no part
				// in the name.
				case "content-extraction-data":
					filePath = ContentExtractionExport.GenerateExportFilePath(websiteAuditCrawl);
					if (File.Exists(filePath))
					{
						return Response.AsJson(new el<string>(filePath));
					}
					break;
				case "content-search-data":
					// The class is named in full because this module also has a handler method
					// called ContentSearchBulkExport.
					filePath = Dalrotix.Core.ContentSearch.Exports.ContentSearchBulkExport.GenerateExportFilePath(websiteAuditCrawl);
					if (File.Exists(filePath))
					{
						return Response.AsJson(new el<string>(filePath));
					}
					break;

				// Unknown suffixes try the CSV report name first and then the Excel name, both
				// taken directly from the suffix.
				default:
					filePath = CsvExportBase.GenerateReportExportFilePath(websiteAuditCrawl, request.Suffix);
					if (File.Exists(filePath))
					{
						return Response.AsJson(new el<string>(filePath));
					}
					filePath = ExcelExporterBase.GenerateFilePath(websiteAuditCrawl, request.Suffix);
					if (File.Exists(filePath))
					{
						return Response.AsJson(new el<string>(filePath));
					}
					break;
			}

			// Ok last chance...
			filePath = ExcelExporterBase.GenerateFilePath(websiteAuditCrawl, request.Suffix);
			// Cases that fell through get one more try with the raw suffix as an Excel file name;
			// for the default case this repeats the check just made.
			if (File.Exists(filePath))
			{
				return Response.AsJson(new el<string>(filePath));
			}

			// An empty path in the wrapper is the "not generated yet" answer the client polls on.
			return Response.AsJson(new el<string>(string.Empty));
		}

		/// <summary>
		/// Reports whether a single hint's CSV export exists. The hint is loaded by name from the
		/// crawl, and each candidate path is checked for a non-empty value before File.Exists,
		/// because the path helpers may return an empty string.
		/// </summary>
		private Response IsHintExportGenerated(object o)
		{
			var request = this.Bind<HintRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
			var hintsClient = new HintsClient(websiteAuditCrawl);
			var hint = hintsClient.Get(request.Name);
			string filePath = string.Empty;

			// A named export uses only the HTML template paths and returns from inside this block,
			// so the plain hint paths below are never tried for it.
			if (request.ExportFileName.IsNotNullOrEmpty())
			{
				// Each helper is called with false and then with true, and the first existing path
				// of the two is returned.
				filePath = CsvExportBase.GenerateHtmlTemplateHintExportFilePath(websiteAuditCrawl, hint, request.ExportFileName, false);
				if (filePath.IsNotNullOrEmpty() && File.Exists(filePath))
				{
					return Response.AsJson(new el<string>(filePath));
				}

				filePath = CsvExportBase.GenerateHtmlTemplateHintExportFilePath(websiteAuditCrawl, hint, request.ExportFileName, true);
				if (filePath.IsNotNullOrEmpty() && File.Exists(filePath))
				{
					return Response.AsJson(new el<string>(filePath));
				}

				return Response.AsJson(new el<string>(string.Empty));
			}

			// Without a file name, the plain hint export paths are tried in the same
			// false-then-true order.
			filePath = CsvExportBase.GenerateHintExportFilePath(websiteAuditCrawl, hint, false);
			if (filePath.IsNotNullOrEmpty() && File.Exists(filePath))
			{
				return Response.AsJson(new el<string>(filePath));
			}

			filePath = CsvExportBase.GenerateHintExportFilePath(websiteAuditCrawl, hint, true);
			if (filePath.IsNotNullOrEmpty() && File.Exists(filePath))
			{
				return Response.AsJson(new el<string>(filePath));
			}

			return Response.AsJson(new el<string>(string.Empty));
		}

		/// <summary>
		/// Existence check for hint exports whose location depends on indexability. When Indexable
		/// has a value, the Excel indexability path for that hint is used. Otherwise the hint CSV
		/// path is used.
		/// </summary>
		private Response IsHintExportGenerated2(object o)
		{
			var request = this.Bind<HintRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
			var hintsClient = new HintsClient(websiteAuditCrawl);
			var hint = hintsClient.Get(request.Name);
			string filePath = string.Empty;

			// The Indexable branch returns early if the file exists; if it does not, the shared
			// check below tests the same path again and returns empty.
			if (request.Indexable != null)
			{
				filePath = ExcelExporterBase.GenerateIndexablityExportsHintsFilePath(websiteAuditCrawl, hint, request.Indexable.Value);
				if (File.Exists(filePath))
				{
					return Response.AsJson(new el<string>(filePath));
				}
			}
			else
			{
				// The class name is written in full to pick this exporter's static path helper; in
				// this branch existence is checked only once, below.
				filePath = Dalrotix.Core.WebsiteAuditor.Exports.HintCsvExporter.GenerateExportsHintsFilePath(websiteAuditCrawl, hint);
			}

			if (filePath.IsNotNullOrEmpty() && File.Exists(filePath))
			{
				return Response.AsJson(new el<string>(filePath));
			}

			return Response.AsJson(new el<string>(string.Empty));
		}

		/// <summary>
		/// Starts an export for one named hint. The hint is looked up before the task is created,
		/// so a lookup failure happens on the request rather than inside the task. Root,
		/// TemplateNumber and ExportFileName are passed to the exporter unchanged.
		/// </summary>
		private Response HintExport(object o)
		{
			var request = this.Bind<HintRequest>();

			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
			var hintsClient = new HintsClient(websiteAuditCrawl);
			var hint = hintsClient.Get(request.Name);

			_task = ExporterTaskManager.Instance.DoExport(t => {
				// The task waits one second before the exporter is built; AmpExport and
				// OnPageExport do the same.
				Thread.Sleep(1000);
				this._hintExporter = new HintExport(Application, websiteAuditCrawl, ProcessDatabaseSession, hint, request.Root, request.TemplateNumber, request.ExportFileName);
				this._hintExporter.Errored += t.ReportError;
				// Progress pattern shared by most handlers: report the percentage, then check the
				// token. On cancellation the exporter is told to stop and
				// ThrowIfCancellationRequested throws OperationCanceledException to end the task.
				// Cancellation is therefore seen only when the exporter raises Update.
				this._hintExporter.Update += (int progress) => {
					t.ReportProgress(progress);
					if (t.CancellationToken.IsCancellationRequested)
					{
						this._hintExporter.Cancel();
						t.CancellationToken.ThrowIfCancellationRequested();
					}
				};
				// The exporter's Generate result becomes the task's result. HintExport takes all
				// of its inputs in the constructor, so Generate gets no arguments.
				return this._hintExporter.Generate();
			});

			return Response.AsJson(_task);
		}

		/// <summary>
		/// Starts the audit summary Excel export. This exporter subscribes only to Update, so
		/// errors are not routed to t.ReportError here.
		/// </summary>
		private Response AuditSummaryExport(object o)
		{
			Application.AddUniqueUserEvent("Search Traffic Export");
			var request = this.Bind<WebsiteAuditCrawlRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			_task = ExporterTaskManager.Instance.DoExport(t => {
				// The exporter and its callbacks are created inside the task lambda, so each run
				// builds a fresh exporter and overwrites the shared field.
				_exporter = new AuditSummaryExport(Logger, websiteAuditCrawl, ProcessDatabaseSession);
				_exporter.Update += (int progress) => {
					t.ReportProgress(progress);
					if (t.CancellationToken.IsCancellationRequested)
					{
						_exporter.Cancel();
						t.CancellationToken.ThrowIfCancellationRequested();
					}
				};
				return _exporter.Generate(websiteAuditCrawl);
			});
			return Response.AsJson(_task);
		}

		/// <summary>
		/// Exports the incoming links of a single URL, which the request identifies by UrlHash.
		/// Errors are reported through the task as well as progress.
		/// </summary>
		private Response IncomingLinksForUrlExport(object o)
		{
			var urlRequest = this.Bind<UrlHashRequest>();

			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(urlRequest.WebsiteAuditCrawlId);

			_task = ExporterTaskManager.Instance.DoExport(t =>
			{
				this._exporter = new IncomingLinksForUrlExporter(urlRequest.UrlHash,Logger, websiteAuditCrawl, ProcessDatabaseSession);
				this._exporter.Errored += t.ReportError;
				this._exporter.Update += (int progress) => {
					t.ReportProgress(progress);
					if (t.CancellationToken.IsCancellationRequested)
					{
						this._exporter.Cancel();
						t.CancellationToken.ThrowIfCancellationRequested();
					}
				};
				return this._exporter.Generate(websiteAuditCrawl);
			});
			return Response.AsJson(_task);
		}

		/// <summary>
		/// Builds the same IncomingLinksForUrlExporter with the same arguments as
		/// IncomingLinksForUrlExport, so the two produce the same output for the same hash.
		/// </summary>
		private Response IncomingReferencesForUrlExport(object o)
		{
			var urlRequest = this.Bind<UrlHashRequest>();

			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(urlRequest.WebsiteAuditCrawlId);

			_task = ExporterTaskManager.Instance.DoExport(t =>
			{
				this._exporter = new IncomingLinksForUrlExporter(urlRequest.UrlHash, Logger, websiteAuditCrawl, ProcessDatabaseSession);
				this._exporter.Errored += t.ReportError;
				this._exporter.Update += (int progress) => {
					t.ReportProgress(progress);
					if (t.CancellationToken.IsCancellationRequested)
					{
						this._exporter.Cancel();
						t.CancellationToken.ThrowIfCancellationRequested();
					}
				};
				return this._exporter.Generate(websiteAuditCrawl);
			});
			return Response.AsJson(_task);
		}

		/// <summary>
		/// Starts the insecure content export for the crawl, reporting both progress and errors to
		/// the task.
		/// </summary>
		private Response InsecureContentExport(object o)
		{
			var request = this.Bind<WebsiteAuditCrawlRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			_task = ExporterTaskManager.Instance.DoExport(t =>
			{
				this._exporter = new InsecureContentExport(Logger, websiteAuditCrawl, ProcessDatabaseSession);
				this._exporter.Errored += t.ReportError;
				this._exporter.Update += (int progress) =>
				{
					t.ReportProgress(progress);
					if (t.CancellationToken.IsCancellationRequested)
					{
						this._exporter.Cancel();
						t.CancellationToken.ThrowIfCancellationRequested();
					}
				};
				return this._exporter.Generate(websiteAuditCrawl);
			});
			return Response.AsJson(_task);
		}

		/// <summary>
		/// Starts the all-hints export. Only WebsiteAuditCrawlId is read from the bound UrlRequest.
		/// </summary>
		private Response HintsExport(object o)
		{
			var request = this.Bind<UrlRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			_task = ExporterTaskManager.Instance.DoExport(t =>
			{
				this._exporter = new HintsExport(Logger, websiteAuditCrawl, ProcessDatabaseSession);
				this._exporter.Errored += t.ReportError;
				this._exporter.Update += (int progress) => {
					t.ReportProgress(progress);
					if (t.CancellationToken.IsCancellationRequested)
					{
						this._exporter.Cancel();
						t.CancellationToken.ThrowIfCancellationRequested();
					}
				};
				return this._exporter.Generate(websiteAuditCrawl);
			});
			return Response.AsJson(_task);
		}

		/// <summary>
		/// Compares two crawls. No single crawl session is created here: the exporter gets both
		/// crawl ids and the main database session, and Generate is passed null because no single
		/// crawl applies.
		/// </summary>
		private Response CompareCrawlsExport(object o)
		{
			Application.AddUniqueUserEvent("Compare Audit Export");
			var request = this.Bind<CrawlCompareRequest>();

			_task = ExporterTaskManager.Instance.DoExport(t => {
				_exporter = new CrawlCompareExporter(request.WebsiteAuditCrawlIdOne, request.WebsiteAuditCrawlIdTwo, MainDatabaseSession, Logger);
				_exporter.Errored += t.ReportError;
				_exporter.Update += (int progress) => {
					t.ReportProgress(progress);
					if (t.CancellationToken.IsCancellationRequested)
					{
						_exporter.Cancel();
						t.CancellationToken.ThrowIfCancellationRequested();
					}
				};
				return _exporter.Generate(null);
			});
			return Response.AsJson(_task);
		}

		/// <summary>
		/// Starts the search traffic export for the crawl; only progress is wired, not errors.
		/// </summary>
		private Response SearchTrafficExport(object o)
		{
			Application.AddUniqueUserEvent("Search Traffic Export");
			var request = this.Bind<WebsiteAuditCrawlRequest>();

			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			_task = ExporterTaskManager.Instance.DoExport(t => {
				this._exporter = new SearchTrafficExport(Logger, websiteAuditCrawl, ProcessDatabaseSession);
				this._exporter.Update += (int progress) => {
					t.ReportProgress(progress);
					if (t.CancellationToken.IsCancellationRequested)
					{
						this._exporter.Cancel();
						t.CancellationToken.ThrowIfCancellationRequested();
					}
				};
				return this._exporter.Generate(websiteAuditCrawl);
			});
			return Response.AsJson(_task);
		}

		/// <summary>
		/// Exports the hint named "AmpUrls" through the generic HintExport. No root, template
		/// number or file name is given, so the exporter's defaults apply.
		/// </summary>
		private Response AmpExport(object o)
		{
			Application.AddUniqueUserEvent("AMP Export");
			var request = this.Bind<WebsiteAuditCrawlRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			var hintsClient = new HintsClient(websiteAuditCrawl);
			var hint = hintsClient.Get("AmpUrls");

			_task = ExporterTaskManager.Instance.DoExport(t => {
				Thread.Sleep(1000);
				this._hintExporter = new HintExport(Application, websiteAuditCrawl, ProcessDatabaseSession, hint);
				this._hintExporter.Errored += t.ReportError;
				this._hintExporter.Update += (int progress) => {
					t.ReportProgress(progress);
					if (t.CancellationToken.IsCancellationRequested)
					{
						this._hintExporter.Cancel();
						t.CancellationToken.ThrowIfCancellationRequested();
					}
				};
				return this._hintExporter.Generate();
			});

			return Response.AsJson(_task);
		}

		/// <summary>
		/// Starts the links Excel export for the crawl, with progress and cancellation wired but
		/// not errors.
		/// </summary>
		private Response LinkExport(object o)
		{
			Application.AddUniqueUserEvent("Links Export");
			var request = this.Bind<WebsiteAuditCrawlRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			_task = ExporterTaskManager.Instance.DoExport(t => {
				this._exporter = new LinkExport(Logger, websiteAuditCrawl, ProcessDatabaseSession);
				this._exporter.Update += (int progress) => {
					t.ReportProgress(progress);
					if (t.CancellationToken.IsCancellationRequested)
					{
						this._exporter.Cancel();
						t.CancellationToken.ThrowIfCancellationRequested();
					}
				};
				return this._exporter.Generate(websiteAuditCrawl);
			});
			return Response.AsJson(_task);
		}

		/// <summary>
		/// Starts the cookie export for the crawl, with the same progress-only wiring.
		/// </summary>
		private Response CookieExport(object o)
		{
			Application.AddUniqueUserEvent("Cookie Export");
			var request = this.Bind<WebsiteAuditCrawlRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			_task = ExporterTaskManager.Instance.DoExport(t => {
				this._exporter = new CookieExport(Logger, websiteAuditCrawl, ProcessDatabaseSession);
				this._exporter.Update += (int progress) => {
					t.ReportProgress(progress);
					if (t.CancellationToken.IsCancellationRequested)
					{
						this._exporter.Cancel();
						t.CancellationToken.ThrowIfCancellationRequested();
					}
				};
				return this._exporter.Generate(websiteAuditCrawl);
			});
			return Response.AsJson(_task);
		}

		/// <summary>
		/// Unlike the other handlers, this one keeps the manager's task in a local variable,
		/// leaving the _task field as it was.
		/// </summary>
		private Response InternationalExport(object o)
		{
			Application.AddUniqueUserEvent("International Export");
			var request = this.Bind<WebsiteAuditCrawlRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			var task = ExporterTaskManager.Instance.DoExport(t => {
				this._exporter = new InternationalExport(Logger, websiteAuditCrawl, ProcessDatabaseSession);
				this._exporter.Update += (int progress) => {
					t.ReportProgress(progress);
					if (t.CancellationToken.IsCancellationRequested)
					{
						this._exporter.Cancel();
						t.CancellationToken.ThrowIfCancellationRequested();
					}
				};
				return this._exporter.Generate(websiteAuditCrawl);
			});
			return Response.AsJson(task);
		}

		/// <summary>
		/// Starts the XML sitemaps report export. This is a report on the crawl's sitemaps,
		/// separate from the sitemap generation done by XmlSitemap.
		/// </summary>
		private Response XmlSitemapExport(object o)
		{
			Application.AddUniqueUserEvent("XML Sitemaps Export");
			var request = this.Bind<WebsiteAuditCrawlRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			_task = ExporterTaskManager.Instance.DoExport(t => {
				this._exporter = new XmlSitemapExport(Logger, websiteAuditCrawl, ProcessDatabaseSession);
				this._exporter.Update += (int progress) => {
					t.ReportProgress(progress);
					if (t.CancellationToken.IsCancellationRequested)
					{
						this._exporter.Cancel();
						t.CancellationToken.ThrowIfCancellationRequested();
					}
				};
				return this._exporter.Generate(websiteAuditCrawl);
			});
			return Response.AsJson(_task);
		}

		/// <summary>
		/// Starts the duplicate content export for the crawl, with progress and cancellation wired.
		/// </summary>
		private Response DuplicateContentExport(object o)
		{
			Application.AddUniqueUserEvent("Duplicate Content Export");
			var request = this.Bind<WebsiteAuditCrawlRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			_task = ExporterTaskManager.Instance.DoExport(t => {
				this._exporter = new DuplicateContentExport(Logger, websiteAuditCrawl, ProcessDatabaseSession);
				this._exporter.Update += (int progress) => {
					t.ReportProgress(progress);
					if (t.CancellationToken.IsCancellationRequested)
					{
						this._exporter.Cancel();
						t.CancellationToken.ThrowIfCancellationRequested();
					}
				};
				return this._exporter.Generate(websiteAuditCrawl);
			});
			return Response.AsJson(_task);
		}

		/// <summary>
		/// Starts the indexation export; IsExportGenerated finds its output under "indexation" or
		/// "indexability".
		/// </summary>
		private Response IndexationExport(object o)
		{
			Application.AddUniqueUserEvent("Indexation Export");
			var request = this.Bind<WebsiteAuditCrawlRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			_task = ExporterTaskManager.Instance.DoExport(t =>
			{
				this._exporter = new IndexationExport(Logger, websiteAuditCrawl, ProcessDatabaseSession);
				this._exporter.Update += (int progress) => {
					t.ReportProgress(progress);
					if (t.CancellationToken.IsCancellationRequested)
					{
						this._exporter.Cancel();
						t.CancellationToken.ThrowIfCancellationRequested();
					}
				};
				return this._exporter.Generate(websiteAuditCrawl);
			});
			return Response.AsJson(_task);
		}

		/// <summary>
		/// Uncrawled URLs use a CSV exporter that is bound to the crawl at construction, so
		/// Generate gets no arguments.
		/// </summary>
		private Response UncrawledUrlsExport(object o)
		{
			Application.AddUniqueUserEvent("Uncrawled URLs Export");
			var request = this.Bind<WebsiteAuditCrawlRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			_task = ExporterTaskManager.Instance.DoExport(t =>
			{
				this._csvExporter = new UncrawledUrlsExport(Application, websiteAuditCrawl, ProcessDatabaseSession);
				this._csvExporter.Update += (int progress) => {
					t.ReportProgress(progress);
					if (t.CancellationToken.IsCancellationRequested)
					{
						this._csvExporter.Cancel();
						t.CancellationToken.ThrowIfCancellationRequested();
					}
				};
				return this._csvExporter.Generate();
			});
			return Response.AsJson(_task);
		}

		/// <summary>
		/// Whole-list export of internal URLs. The exporter is held in a local variable, so on
		/// cancellation the callback only throws and never calls Cancel on it.
		/// </summary>
		private Response AllInternalUrlsExport(object o)
		{
			Application.AddUniqueUserEvent("All Internal URLs Export");
			var request = this.Bind<WebsiteAuditCrawlRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			_task = ExporterTaskManager.Instance.DoExport(t =>
			{
				var exporter = new InternalUrlsExport(Logger, websiteAuditCrawl, ProcessDatabaseSession);

				exporter.Update += (int progress) => {
					t.ReportProgress(progress);
					if (t.CancellationToken.IsCancellationRequested)
					{
						t.CancellationToken.ThrowIfCancellationRequested();
					}
				};
				exporter.Errored += t.ReportError;

				return exporter.Generate(websiteAuditCrawl);
			});
			return Response.AsJson(_task);
		}

		/// <summary>
		/// Whole-list export of page resources through the Excel-style ResourcesExport, as opposed
		/// to the CSV route that goes through UrlsExport.
		/// </summary>
		private Response AllResourcesExport(object o)
		{
			Application.AddUniqueUserEvent("All Page Resources Export");
			var request = this.Bind<WebsiteAuditCrawlRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			_task = ExporterTaskManager.Instance.DoExport(t => {
				this._exporter = new ResourcesExport(Logger, websiteAuditCrawl, ProcessDatabaseSession);
				this._exporter.Update += (int progress) => {
					t.ReportProgress(progress);
					if (t.CancellationToken.IsCancellationRequested)
					{
						this._exporter.Cancel();
						t.CancellationToken.ThrowIfCancellationRequested();
					}
				};
				return this._exporter.Generate(websiteAuditCrawl);
			});
			return Response.AsJson(_task);
		}

		/// <summary>
		/// Whole-list export of external URLs through the Excel-style ExternalExport.
		/// </summary>
		private Response AllExternalExport(object o)
		{
			Application.AddUniqueUserEvent("All External URLs Export");
			var request = this.Bind<WebsiteAuditCrawlRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			_task = ExporterTaskManager.Instance.DoExport(t => {
				this._exporter = new ExternalExport(Logger, websiteAuditCrawl, ProcessDatabaseSession);
				this._exporter.Update += (int progress) => {
					t.ReportProgress(progress);
					if (t.CancellationToken.IsCancellationRequested)
					{
						this._exporter.Cancel();
						t.CancellationToken.ThrowIfCancellationRequested();
					}
				};
				return this._exporter.Generate(websiteAuditCrawl);
			});
			return Response.AsJson(_task);
		}


		/// <summary>
		/// Exports data for one URL, identified by request.Id, within the crawl; errors and
		/// progress are both reported.
		/// </summary>
		private Response UrlExport(object o)
		{
			Application.AddUniqueUserEvent("URL Export");
			var request = this.Bind<UrlRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			_task = ExporterTaskManager.Instance.DoExport(t =>
			{
				this._exporter = new UrlExporter(Logger, request.Id, websiteAuditCrawl, ProcessDatabaseSession);
				this._exporter.Errored += t.ReportError;
				this._exporter.Update += (int progress) => {
					t.ReportProgress(progress);
					if (t.CancellationToken.IsCancellationRequested)
					{
						this._exporter.Cancel();
						t.CancellationToken.ThrowIfCancellationRequested();
					}
				};
				return this._exporter.Generate(websiteAuditCrawl);
			});
			return Response.AsJson(_task);
		}

		/// <summary>
		/// The on-page export is the generic hint export for the "Readability" hint, with the same
		/// one-second delay as HintExport.
		/// </summary>
		private Response OnPageExport(object o)
		{
			Application.AddUniqueUserEvent("Onpage Export");
			var request = this.Bind<WebsiteAuditCrawlRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			var hintsClient = new HintsClient(websiteAuditCrawl);
			var hint = hintsClient.Get("Readability");

			_task = ExporterTaskManager.Instance.DoExport(t => {
				Thread.Sleep(1000);
				this._hintExporter = new HintExport(Application, websiteAuditCrawl, ProcessDatabaseSession, hint);
				this._hintExporter.Errored += t.ReportError;
				this._hintExporter.Update += (int progress) => {
					t.ReportProgress(progress);
					if (t.CancellationToken.IsCancellationRequested)
					{
						this._hintExporter.Cancel();
						t.CancellationToken.ThrowIfCancellationRequested();
					}
				};
				return this._hintExporter.Generate();
			});
			return Response.AsJson(_task);
		}

		/// <summary>
		/// Exports the URL explorer grid. With no raw SQL, it rebuilds the explorer's query
		/// settings from the request and picks a file name. With SQL, it runs the SQL through
		/// Exporter&lt;UrlResource&gt; using request.Type.
		/// </summary>
		private Response ExplorerExport(object o)
		{
			Application.AddUniqueUserEvent("Explorer Export");
			var request = this.Bind<ExplorerRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			var settings = new ExporterSettings<UrlResource>
			{
				Name = "URLs",
				WebsiteAuditCrawl = websiteAuditCrawl,
			};

			// Null or empty Sql selects the query-settings path; any other text, including
			// whitespace, goes to the SQL export.
			if (request.Sql.IsNullOrEmpty())
			{
				// The explorer's own query builder is reused, so the export has the same filters,
				// sort and columns as the grid, and the hint it resolves is returned through the
				// out parameter.
				settings.ReportQuerySettings = ExplorerModule.GetReportQuerySettings(request, websiteAuditCrawl, out Hint hint);

				if (hint != null && !string.IsNullOrWhiteSpace(hint.Title))
				{
					// The export is marked as filtered when the user changed columns or applied a
					// rule on top of the hint.
					settings.Filtered = (request.UpdatedColumns || (request.Rule != null));

					settings.HintId = request.HintId;
					// Name precedence: the default is "URLs", then the HTML-decoded hint title,
					// then ExportFileName. For the percentile hint the predicate value is
					// appended, so title "Top URLs" with value 90 gives "Top URLs 90". If that
					// predicate is missing, the name stays "URLs".
					if (settings.HintId == "UrlPercentileOfOrganicVisits")
					{
						// Finds the first predicate on OrganicVisitsPercentile; null Predicates,
						// no match or a null Value all yield null here.
						string percentileColumnValue = request.Predicates?.Where(p => p.Field == "OrganicVisitsPercentile")?.FirstOrDefault()?.Value?.ToString();
						if (!string.IsNullOrWhiteSpace(percentileColumnValue))
						{
							settings.Name = HttpUtility.HtmlDecode(hint.Title) + " " + percentileColumnValue;
						}
					}
					else
					{
						settings.Name = HttpUtility.HtmlDecode(hint.Title);
					}
				}

				// A caller-supplied file name replaces any name chosen from the hint.
				if (request.ExportFileName.IsNotNullOrEmpty())
				{
					settings.Name = request.ExportFileName;
				}

				#region QueryReportExplorerExport

				// The settings object is captured by the lambda, so the exporter sees it exactly
				// as it stood when the handler returned.
				_task = ExporterTaskManager.Instance.DoExport(t =>
				{
					this._csvExporter = new ExplorerExport<UrlResource>(settings, _application, websiteAuditCrawl, ProcessDatabaseSession);
					this._csvExporter.Update += (int progress) =>
					{
						t.ReportProgress(progress);
						if (t.CancellationToken.IsCancellationRequested)
						{
							this._csvExporter.Cancel();
							t.CancellationToken.ThrowIfCancellationRequested();
						}
					};
					this._csvExporter.Errored += t.ReportError;
					return this._csvExporter.Export();
				});

				#endregion
			}
			else
			{
				// The SQL text and type are passed through unchanged to GenerateSqlExport.
				_task = ExporterTaskManager.Instance.DoExport(t =>
				{
					this._urlExporter = new Exporter<UrlResource>(this._application, this.Logger, websiteAuditCrawl, this.ProcessDatabaseSession);
					this._urlExporter.Update += (int progress) => {
						t.ReportProgress(progress);
						if (t.CancellationToken.IsCancellationRequested)
						{
							this._urlExporter.Cancel();
							t.CancellationToken.ThrowIfCancellationRequested();
						}
					};
					this._urlExporter.Errored += t.ReportError;
					return this._urlExporter.GenerateSqlExport(request.Sql, request.Type);
				});
			}

			return Response.AsJson(_task);
		}

		/// <summary>
		/// Exports the link explorer. The query settings are computed before the task starts, so
		/// request binding and settings errors surface in the request, not the task.
		/// </summary>
		private Response LinkExplorerExport(object o)
		{
			Application.AddUniqueUserEvent("Link Explorer Export");
			var request = this.Bind<LinkExplorerRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			var settings = new ExporterSettings<Link>
			{
				Name = "Links",
				WebsiteAuditCrawl = websiteAuditCrawl,
			};

			var querySettings = LinkExplorerModule.GetReportQuerySettings(request, websiteAuditCrawl);

			#region QueryReportExplorerExport

			_task = ExporterTaskManager.Instance.DoExport(t =>
			{
				_csvExporter = new LinkExplorerExport<Link>(settings, querySettings, _application, websiteAuditCrawl, ProcessDatabaseSession);
				_csvExporter.Update += (int progress) =>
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

			#endregion
			
			return Response.AsJson(_task);
		}

		/// <summary>
		/// Same flow as the link explorer, for anchor text rows with the anchor text explorer's
		/// query settings.
		/// </summary>
		private Response AnchorTextExplorerExport(object o)
		{
			Application.AddUniqueUserEvent("Anchor Text Explorer Export");
			var request = this.Bind<AnchorTextExplorerRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			var settings = new ExporterSettings<AnchorText>
			{
				Name = "Anchor Text",
				WebsiteAuditCrawl = websiteAuditCrawl,
			};

			var querySettings = AnchorTextExplorerModule.GetReportQuerySettings(request, websiteAuditCrawl);

			#region QueryReportExplorerExport

			_task = ExporterTaskManager.Instance.DoExport(t =>
			{
				_csvExporter = new AnchorTextExplorerExport<AnchorText>(settings, querySettings, _application, websiteAuditCrawl, ProcessDatabaseSession);
				_csvExporter.Update += (int progress) =>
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

			#endregion

			return Response.AsJson(_task);
		}

		/// <summary>
		/// Structured data explorer export; the settings name is fixed at "Structured Data" and no
		/// hint or file name changes it.
		/// </summary>
		private Response StructuredDataExplorerExport(object o)
		{
			Application.AddUniqueUserEvent("Structured Data Explorer Export");
			var request = this.Bind<StructuredDataExplorerRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			var settings = new ExporterSettings<StructuredDataObject>
			{
				Name = "Structured Data",
				WebsiteAuditCrawl = websiteAuditCrawl,
			};

			var querySettings = StructuredDataReportModule.GetReportQuerySettings(request, websiteAuditCrawl);

			#region QueryReportExplorerExport

			_task = ExporterTaskManager.Instance.DoExport(t =>
			{
				_csvExporter = new StructuredDataExplorerExport<StructuredDataObject>(settings, querySettings, _application, websiteAuditCrawl, ProcessDatabaseSession);
				_csvExporter.Update += (int progress) =>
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

			#endregion

			return Response.AsJson(_task);
		}

		/// <summary>
		/// Exports structured data limited to one search feature and one format. Any predicates
		/// sent by the client are discarded and replaced with exactly these two equality filters.
		/// </summary>
		private Response SearchFeatureExplorerExport(object o)
		{
			Application.AddUniqueUserEvent("Search Feature Export");
			var request = this.Bind<SearchFeatureExportRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			var settings = new ExporterSettings<StructuredDataObject>
			{
				Name = "Structured Data",
				WebsiteAuditCrawl = websiteAuditCrawl,
			};

			// Add in predicates for search feature and format
			var tableName = "sdo.";
			// The Property explorer queries the table aliased "sdp."; every other explorer type
			// uses "sdo.". So the field becomes "sdp.GoogleSearchFeature" or
			// "sdo.GoogleSearchFeature".
			if (request.ExplorerType == StructuredDataExplorerType.Property)
			{
				tableName = "sdp.";
			}
			// The request's predicate list is replaced before GetReportQuerySettings reads it, so
			// the order matters: settings built earlier would not contain these filters.
			request.Predicates = new List<Predicate>();
			request.Predicates.Add(new Predicate
			{
				Field = tableName + "GoogleSearchFeature",
				PredicateOperator = PredicateOperator.Equal,
				DataType = FieldDataType.Text,
				Value = request.SearchFeature
			});
			// Format is compared as an integer, so the enum's numeric value goes into the query.
			request.Predicates.Add(new Predicate
			{
				Field = tableName + "Format",
				PredicateOperator = PredicateOperator.Equal,
				DataType = FieldDataType.Integer,
				Value = (int)request.Format
			});

			var querySettings = StructuredDataReportModule.GetReportQuerySettings(request, websiteAuditCrawl);

			#region QueryReportExplorerExport

			_task = ExporterTaskManager.Instance.DoExport(t =>
			{
				_csvExporter = new StructuredDataExplorerExport<StructuredDataObject>(settings, querySettings, _application, websiteAuditCrawl, ProcessDatabaseSession);
				_csvExporter.Update += (int progress) =>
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

			#endregion

			return Response.AsJson(_task);
		}

		/// <summary>
		/// Same as the search feature export, but the request's SearchFeature value is matched
		/// against the SchemaType column.
		/// </summary>
		private Response SchemaTypeExplorerExport(object o)
		{
			Application.AddUniqueUserEvent("Schema Type Export");
			var request = this.Bind<SearchFeatureExportRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			var settings = new ExporterSettings<StructuredDataObject>
			{
				Name = "Structured Data",
				WebsiteAuditCrawl = websiteAuditCrawl,
			};

			// Add in predicates for schema type and format
			var tableName = "sdo.";
			if (request.ExplorerType == StructuredDataExplorerType.Property)
			{
				tableName = "sdp.";
			}
			request.Predicates = new List<Predicate>();
			request.Predicates.Add(new Predicate
			{
				Field = tableName + "SchemaType",
				PredicateOperator = PredicateOperator.Equal,
				DataType = FieldDataType.Text,
				Value = request.SearchFeature
			});
			request.Predicates.Add(new Predicate
			{
				Field = tableName + "Format",
				PredicateOperator = PredicateOperator.Equal,
				DataType = FieldDataType.Integer,
				Value = (int)request.Format
			});

			var querySettings = StructuredDataReportModule.GetReportQuerySettings(request, websiteAuditCrawl);

			#region QueryReportExplorerExport

			_task = ExporterTaskManager.Instance.DoExport(t =>
			{
				_csvExporter = new StructuredDataExplorerExport<StructuredDataObject>(settings, querySettings, _application, websiteAuditCrawl, ProcessDatabaseSession);
				_csvExporter.Update += (int progress) =>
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

			#endregion

			return Response.AsJson(_task);
		}

		/// <summary>
		/// Explorer export that adds incoming links to the rows. The query is built as for the
		/// grid, then ShowIncomingLinks is switched on.
		/// </summary>
		private Response ExplorerExportIncomingLinks(object o)
		{
			Application.AddUniqueUserEvent("Explorer Export Incoming Links");
			var request = this.Bind<ExplorerRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			var settings = new ExporterSettings<UrlResource>
			{
				Name = "URLs",
				WebsiteAuditCrawl = websiteAuditCrawl,
			};

			settings.ReportQuerySettings = ExplorerModule.GetReportQuerySettings(request, websiteAuditCrawl, out Hint hint);
			// This is set after the settings are built, so it cannot be overridden by the request;
			// it assumes GetReportQuerySettings returned a non-null object.
			settings.ReportQuerySettings.ShowIncomingLinks = true;

			if (hint != null && !string.IsNullOrWhiteSpace(hint.Title))
			{
				// The hint title is prefixed, for example "Incoming Links Broken URLs". Unlike
				// ExplorerExport, ExportFileName is not consulted.
				settings.Name = "Incoming Links " + HttpUtility.HtmlDecode(hint.Title);
				settings.Filtered = (request.UpdatedColumns || (request.Rule != null));
				settings.HintId = request.HintId;
			}

			#region QueryReportExplorerExport

			_task = ExporterTaskManager.Instance.DoExport(t =>
			{
				_csvExporter = new ExplorerExport<UrlResource>(settings, _application, websiteAuditCrawl, ProcessDatabaseSession);
				_csvExporter.Update += (int progress) =>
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

			#endregion

			return Response.AsJson(_task);
		}

		/// <summary>
		/// Same as the incoming links export, but it switches on resource references and uses an
		/// "Incoming References " name prefix.
		/// </summary>
		private Response ExplorerExportIncomingReferences(object o)
		{
			Application.AddUniqueUserEvent("Explorer Export Incoming References");
			var request = this.Bind<ExplorerRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			var settings = new ExporterSettings<UrlResource>
			{
				Name = "URLs",
				WebsiteAuditCrawl = websiteAuditCrawl,
			};

			settings.ReportQuerySettings = ExplorerModule.GetReportQuerySettings(request, websiteAuditCrawl, out Hint hint);
			settings.ReportQuerySettings.ShowResourceReferences = true;

			if (hint != null && !string.IsNullOrWhiteSpace(hint.Title))
			{
				settings.Name = "Incoming References " + HttpUtility.HtmlDecode(hint.Title);
				settings.Filtered = (request.UpdatedColumns || (request.Rule != null));
				settings.HintId = request.HintId;
			}

			#region QueryReportExplorerExport

			_task = ExporterTaskManager.Instance.DoExport(t =>
			{
				_csvExporter = new ExplorerExport<UrlResource>(settings, _application, websiteAuditCrawl, ProcessDatabaseSession);
				_csvExporter.Update += (int progress) =>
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

			#endregion

			return Response.AsJson(_task);
		}

		/// <summary>
		/// Shared body for the internal, external and resources CSV exports; only the
		/// ReportQueryType passed in differs between them.
		/// </summary>
		private Response UrlsExport(ReportQueryType reportQueryType)
		{
			var request = this.Bind<WebsiteAuditCrawlRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			_task = ExporterTaskManager.Instance.DoExport(t =>
			{
				_csvExporter = new UrlExport(reportQueryType, Application, websiteAuditCrawl, ProcessDatabaseSession);
				_csvExporter.Update += (int progress) =>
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
			return Response.AsJson(_task);
		}

		/// <summary>
		/// The three wrappers log their own event, then delegate; the query type picks which URL
		/// set UrlExport writes.
		/// </summary>
		private Response InternalUrlsExport(object o)
		{
			Application.AddUniqueUserEvent("Internal URLs Export");
			return UrlsExport(ReportQueryType.Internal);
		}

		private Response ExternalExport(object o)
		{
			Application.AddUniqueUserEvent("External URLs Export");
			return UrlsExport(ReportQueryType.External);
		}

		private Response ResourcesExport(object o)
		{
			Application.AddUniqueUserEvent("Page Resources Export");
			return UrlsExport(ReportQueryType.Resources);
		}

		/// <summary>
		/// Redirect chain CSV export; IsExportGenerated looks for it under
		/// RedirectChainExport.ReportName.
		/// </summary>
		private Response RedirectChainsExport(object o)
		{
			Application.AddUniqueUserEvent("Redirect Chains Export");
			var request = this.Bind<WebsiteAuditCrawlRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			_task = ExporterTaskManager.Instance.DoExport(t =>
			{
				_csvExporter = new RedirectChainExport(Application, websiteAuditCrawl, ProcessDatabaseSession);
				_csvExporter.Update += (int progress) =>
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
			return Response.AsJson(_task);
		}

		/// <summary>
		/// Exports the incoming links of the URL with request.Id as a CSV file.
		/// </summary>
		private Response UrlIncomingLinksExport(object o)
		{
			Application.AddUniqueUserEvent("URL Incoming Links Export");
			var urlRequest = this.Bind<UrlRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(urlRequest.WebsiteAuditCrawlId);

			_task = ExporterTaskManager.Instance.DoExport(t =>
			{
				_csvExporter = new UrlIncomingLinksExport(Application, websiteAuditCrawl, ProcessDatabaseSession, urlRequest.Id);
				_csvExporter.Errored += t.ReportError;
				_csvExporter.Update += (int progress) =>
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
			return Response.AsJson(_task);
		}

		/// <summary>
		/// Exports the outgoing links of the URL with request.Id, using the same wiring as the
		/// incoming links export.
		/// </summary>
		private Response UrlOutgoingLinksExport(object o)
		{
			Application.AddUniqueUserEvent("URL Incoming Links Export");
			var urlRequest = this.Bind<UrlRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(urlRequest.WebsiteAuditCrawlId);

			_task = ExporterTaskManager.Instance.DoExport(t =>
			{
				_csvExporter = new UrlOutgoingLinksExport(Application, websiteAuditCrawl, ProcessDatabaseSession, urlRequest.Id);
				_csvExporter.Errored += t.ReportError;
				_csvExporter.Update += (int progress) =>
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
			return Response.AsJson(_task);
		}

		/// <summary>
		/// Structured data overview export. Errored is subscribed twice, so each error event
		/// reaches t.ReportError twice.
		/// </summary>
		private Response StructuredDataOverviewExport(object o)
		{
			Application.AddUniqueUserEvent("Search Features Export");
			var request = this.Bind<UrlRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			_task = ExporterTaskManager.Instance.DoExport(t =>
			{
				_csvExporter = new StructuredDataOverviewExport(Application, websiteAuditCrawl, ProcessDatabaseSession);
				_csvExporter.Errored += t.ReportError;
				_csvExporter.Update += (int progress) =>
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
			return Response.AsJson(_task);
		}

		/// <summary>
		/// The content extraction query settings depend on the database session as well as the
		/// request, so they are built after the crawl and session are resolved and before the task
		/// starts.
		/// </summary>
		private Response ContentExtractionDataExport(object o)
		{
			Application.AddUniqueUserEvent("Content Extraction Data Export");
			var request = this.Bind<ContentExtractionExplorerRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
			var querySettings = ContentExtractionReportModule.GetReportQuerySettings(request, websiteAuditCrawl, ProcessDatabaseSession);

			_task = ExporterTaskManager.Instance.DoExport(t =>
			{
				_csvExporter = new ContentExtractionExport(querySettings, Application, websiteAuditCrawl, ProcessDatabaseSession);
				_csvExporter.Errored += t.ReportError;
				_csvExporter.Update += (int progress) =>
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
			return Response.AsJson(_task);
		}

		/// <summary>
		/// Content search export for the current explorer query; note that this query builder takes
		/// the session as its first argument.
		/// </summary>
		private Response ContentSearchDataExport(object o)
		{
			Application.AddUniqueUserEvent("Content Search Data Export");
			var request = this.Bind<ContentSearchExplorerRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
			var querySettings = ContentSearchReportModule.GetReportQuerySettings(ProcessDatabaseSession, request, websiteAuditCrawl);

			_task = ExporterTaskManager.Instance.DoExport(t =>
			{
				_csvExporter = new ContentSearchExport(querySettings, Application, websiteAuditCrawl, ProcessDatabaseSession);
				_csvExporter.Errored += t.ReportError;
				_csvExporter.Update += (int progress) =>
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
			return Response.AsJson(_task);
		}

		/// <summary>
		/// Bulk content search export. The query settings are computed but the exporter gets only
		/// the crawl and session, so the exported rows do not depend on the request's filters.
		/// </summary>
		private Response ContentSearchBulkExport(object o)
		{
			Application.AddUniqueUserEvent("Content Search Bulk Export");
			var request = this.Bind<ContentSearchExplorerRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
			var querySettings = ContentSearchReportModule.GetReportQuerySettings(ProcessDatabaseSession, request, websiteAuditCrawl);

			_task = ExporterTaskManager.Instance.DoExport(t =>
			{
				_csvExporter = new ContentSearchBulkExport(Application, websiteAuditCrawl, ProcessDatabaseSession);
				_csvExporter.Errored += t.ReportError;
				_csvExporter.Update += (int progress) =>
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
			return Response.AsJson(_task);
		}

		/// <summary>
		/// Generates XML sitemap files from the crawl into SaveDirectoryPath. Request flags are
		/// copied onto the generator's settings, and optional values are copied only when set, so
		/// the generator's defaults apply otherwise. It runs through DoSitemapExport and reports
		/// progress through ReportProgressUpdate instead of an Update event.
		/// </summary>
		private Response XmlSitemap(object o)
		{
			Application.AddUniqueUserEvent("XML Sitemap Export");
			var settingsRequest = this.Bind<XmlSitemapGeneratorSettingsRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(settingsRequest.WebsiteAuditCrawlId);

			_task = ExporterTaskManager.Instance.DoSitemapExport(t =>
			{
				var sitemapGenerator = new XmlSitemapGenerator(websiteAuditCrawl, ProcessDatabaseSession);

				sitemapGenerator.Settings.WebsiteAuditCrawlId = settingsRequest.WebsiteAuditCrawlId;

				// Crawl sources are only overridden when the request lists some; otherwise the
				// generator keeps its own choice.
				if (settingsRequest.CrawlSources.HasItems())
				{
					sitemapGenerator.Settings.CrawlSources = settingsRequest.CrawlSources.Select(cs => (CrawlSource)cs).ToList();
				}
				sitemapGenerator.Settings.SaveDirectoryPath = settingsRequest.SaveDirectoryPath;

				sitemapGenerator.Settings.IncludeDownloadsSitemap = settingsRequest.IncludeDownloadsSitemap;

				// The header option and default date are read only when the last modified tag is
				// on; otherwise they are ignored.
				if (settingsRequest.IncludeLastModifiedTag)
				{
					sitemapGenerator.Settings.IncludeLastModifiedTag = true;
					sitemapGenerator.Settings.UseHeaderForLastModified = settingsRequest.UseHeaderForLastModified;

					if (settingsRequest.DefaultLastModifiedDate != null)
					{
						sitemapGenerator.Settings.DefaultLastModifiedDate = settingsRequest.DefaultLastModifiedDate.Value;
					}
				}

				if (settingsRequest.IncludeChangeFrequencyTag)
				{
					sitemapGenerator.Settings.IncludeChangeFrequencyTag = true;

					if (settingsRequest.DefaultChangeFrequency != null)
					{
						sitemapGenerator.Settings.DefaultChangeFrequency = settingsRequest.DefaultChangeFrequency.Value;
					}

					if (settingsRequest.UrlChangeFrequencySetting != null)
					{
						sitemapGenerator.Settings.UrlChangeFrequencySetting = settingsRequest.UrlChangeFrequencySetting.Value;
					}

					// Each list index becomes a depth. Values [2, 3, 5] map depth 0, 1 and 2 to
					// those UrlChangeFrequency values, and any deeper URLs are left to the
					// generator's rules.
					if (settingsRequest.UrlDepthChangeFrequencies.HasItems())
					{
						sitemapGenerator.Settings.UrlDepthChangeFrequencies = new List<UrlDepthChangeFrequency>();
						for (int i = 0; i < settingsRequest.UrlDepthChangeFrequencies.Count; i++)
						{
							sitemapGenerator.Settings.UrlDepthChangeFrequencies.Add(new UrlDepthChangeFrequency { Depth = i, ChangeFrequency = (UrlChangeFrequency)settingsRequest.UrlDepthChangeFrequencies[i] });
						}
					}
				}

				if (settingsRequest.IncludePriorityTag)
				{
					sitemapGenerator.Settings.IncludePriorityTag = true;

					// Priorities follow the same index-as-depth rule: [1.0, 0.8, 0.5] sets depth 0
					// to 1.0, depth 1 to 0.8 and depth 2 to 0.5.
					if (settingsRequest.UrlDepthPriorities.HasItems())
					{
						sitemapGenerator.Settings.UrlDepthPriorities = new List<UrlPriority>();
						for (int i = 0; i < settingsRequest.UrlDepthPriorities.Count; i++)
						{
							sitemapGenerator.Settings.UrlDepthPriorities.Add(new UrlPriority { Depth = i, Priority = settingsRequest.UrlDepthPriorities[i] });
						}
					}
				}

				if (settingsRequest.IncludeImages)
				{
					sitemapGenerator.Settings.IncludeImages = true;
					sitemapGenerator.Settings.IncludeImageTitleTag = settingsRequest.IncludeImageTitleTag;

					if (settingsRequest.ImageCdnUrlData.IsNotNullOrEmpty())
					{
						// The text is split on every character of Environment.NewLine, and empty
						// or whitespace-only lines are dropped. On Windows, "a\r\n  b \r\n" gives
						// "a" and "b" after trimming.
						var allImageCdnUrls = settingsRequest.ImageCdnUrlData.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();
						sitemapGenerator.Settings.ImageCdnUrls = new List<string>();
						foreach (var url in allImageCdnUrls)
						{
							sitemapGenerator.Settings.ImageCdnUrls.Add(url.Trim());
						}
					}

					// A zero or negative limit from the request falls back to 10 incoming
					// references per image.
					if (settingsRequest.MaxImageIncomingReferences > 0)
					{
						sitemapGenerator.Settings.MaxImageIncomingReferences = settingsRequest.MaxImageIncomingReferences;
					}
					else
					{
						sitemapGenerator.Settings.MaxImageIncomingReferences = 10;
					}
				}

				// Only the percentage is forwarded. On cancellation this callback just throws,
				// because the generator is not kept in a field and has no Cancel call here.
				sitemapGenerator.ReportProgressUpdate = (message, percent, processed, total) =>
				{
					t.ReportProgress(percent);
					if (t.CancellationToken.IsCancellationRequested)
					{
						t.CancellationToken.ThrowIfCancellationRequested();
					}
				};

				return sitemapGenerator.Generate();
			});
			return Response.AsJson(_task);
		}

		/// <summary>
		/// Generates a sitemap from the URL explorer's current query rather than the whole crawl.
		/// It keeps the tag and priority options of XmlSitemap but has no crawl sources, downloads
		/// sitemap or image settings.
		/// </summary>
		private Response ExplorerXmlSitemap(object o)
		{
			Application.AddUniqueUserEvent("Explorer XML Sitemap Export");
			var settingsRequest = this.Bind<ExplorerXmlSitemapGeneratorSettingsRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(settingsRequest.WebsiteAuditCrawlId);

			_task = ExporterTaskManager.Instance.DoSitemapExport(t =>
			{
				var sitemapGenerator = new ExplorerXmlSitemapGenerator(websiteAuditCrawl, ProcessDatabaseSession);

				// The explorer's filters are reused but the columns are replaced, so the query
				// returns only Url, LastModified and Depth, which are the fields the sitemap
				// needs.
				sitemapGenerator.Settings.ReportQuerySettings = ExplorerModule.GetReportQuerySettings(settingsRequest, websiteAuditCrawl, out Hint hint);
				sitemapGenerator.Settings.ReportQuerySettings.Columns = new List<ExplorerColumn>();
				sitemapGenerator.Settings.ReportQuerySettings.Columns.Add(new ExplorerColumn { DisplayName = "URL", PropertyName = "Url" });
				sitemapGenerator.Settings.ReportQuerySettings.Columns.Add(new ExplorerColumn { DisplayName = "LastModified", PropertyName = "LastModified" });
				sitemapGenerator.Settings.ReportQuerySettings.Columns.Add(new ExplorerColumn { DisplayName = "Depth", PropertyName = "Depth" });

				// The crawl id and save directory are copied directly; SaveDirectoryPath decides
				// where the files are written.
				sitemapGenerator.Settings.WebsiteAuditCrawlId = settingsRequest.WebsiteAuditCrawlId;
				sitemapGenerator.Settings.SaveDirectoryPath = settingsRequest.SaveDirectoryPath;

				// The change frequency and priority blocks below follow the same rules as in
				// XmlSitemap, including mapping list index to depth.
				if (settingsRequest.IncludeLastModifiedTag)
				{
					sitemapGenerator.Settings.IncludeLastModifiedTag = true;
					sitemapGenerator.Settings.UseHeaderForLastModified = settingsRequest.UseHeaderForLastModified;

					if (settingsRequest.DefaultLastModifiedDate != null)
					{
						sitemapGenerator.Settings.DefaultLastModifiedDate = settingsRequest.DefaultLastModifiedDate.Value;
					}
				}

				if (settingsRequest.IncludeChangeFrequencyTag)
				{
					sitemapGenerator.Settings.IncludeChangeFrequencyTag = true;

					if (settingsRequest.DefaultChangeFrequency != null)
					{
						sitemapGenerator.Settings.DefaultChangeFrequency = settingsRequest.DefaultChangeFrequency.Value;
					}

					if (settingsRequest.UrlChangeFrequencySetting != null)
					{
						sitemapGenerator.Settings.UrlChangeFrequencySetting = settingsRequest.UrlChangeFrequencySetting.Value;
					}

					if (settingsRequest.UrlDepthChangeFrequencies.HasItems())
					{
						sitemapGenerator.Settings.UrlDepthChangeFrequencies = new List<UrlDepthChangeFrequency>();
						for (int i = 0; i < settingsRequest.UrlDepthChangeFrequencies.Count; i++)
						{
							sitemapGenerator.Settings.UrlDepthChangeFrequencies.Add(new UrlDepthChangeFrequency { Depth = i, ChangeFrequency = (UrlChangeFrequency)settingsRequest.UrlDepthChangeFrequencies[i] });
						}
					}
				}

				if (settingsRequest.IncludePriorityTag)
				{
					sitemapGenerator.Settings.IncludePriorityTag = true;

					if (settingsRequest.UrlDepthPriorities.HasItems())
					{
						sitemapGenerator.Settings.UrlDepthPriorities = new List<UrlPriority>();
						for (int i = 0; i < settingsRequest.UrlDepthPriorities.Count; i++)
						{
							sitemapGenerator.Settings.UrlDepthPriorities.Add(new UrlPriority { Depth = i, Priority = settingsRequest.UrlDepthPriorities[i] });
						}
					}
				}

				// This progress callback behaves the same as the one in XmlSitemap: it reports the
				// percentage and throws when cancellation has been requested.
				sitemapGenerator.ReportProgressUpdate = (message, percent, processed, total) =>
				{
					t.ReportProgress(percent);
					if (t.CancellationToken.IsCancellationRequested)
					{
						t.CancellationToken.ThrowIfCancellationRequested();
					}
				};

				return sitemapGenerator.Generate();
			});
			return Response.AsJson(_task);
		}

		#endregion
	}
}
