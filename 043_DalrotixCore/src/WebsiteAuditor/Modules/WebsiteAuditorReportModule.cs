/*
 * Serves the report screens for one website audit crawl over HTTP. Each route binds a request
 * model, resolves the crawl by id, and then answers from either the crawl record or the crawl's
 * process database. Answers are JSON, escaped HTML, or table markup built here. The hint routes
 * share one pattern: fetch hint definitions through HintsClient, keep those the crawl settings
 * allow, read each hint's URL count from a HintStatistics object by reflection on the hint's Id,
 * then group and sort. Migrate builds indexes, refreshes statistics and loads several caches for
 * an opened crawl, and the table routes share AddHint to draw each row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Nancy;
using Nancy.ModelBinding;
using Dalrotix.Common.Configuration;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Axe;
using Dalrotix.Core.Data;
using Dalrotix.Core.Google;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Commands;
using Dalrotix.Core.Hints.Models.Requests;
using Dalrotix.Core.Hints.Queries;
using Dalrotix.Core.HtmlTemplates;
using Dalrotix.Core.HtmlTemplates.Models;
using Dalrotix.Core.HtmlTemplates.Queries;
using Dalrotix.Core.Licensing;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.Reports;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Content.Queries;
using Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;
using Dalrotix.Core.WebsiteAuditor.Html;
using Dalrotix.Core.WebsiteAuditor.Html.Queries;
using Dalrotix.Core.WebsiteAuditor.Indexability.Queries;
using Dalrotix.Core.WebsiteAuditor.LiveView;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Models.Responses;
using Dalrotix.Core.WebsiteAuditor.Performance;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Core.WebsiteAuditor.Sitemaps.Queries;
using Dalrotix.Core.WebsiteAuditor.Updates;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Urls.Queries;
using Dalrotix.Core.WebsiteAuditor.Urls.Reporting;
using Dalrotix.Core.Wappalyzer.Queries;

namespace Dalrotix.Core.WebsiteAuditor.Modules
{
    /// <summary>
    /// Nancy module holding the report routes. Every handler that queries ProcessDatabaseSession
    /// first calls GetWebsiteAuditCrawlAndCreateDatabaseSession with the request's crawl id, so any
    /// new route that reads crawl data has to make that call before its first query.
    /// </summary>
    internal class WebsiteAuditorReportModule : BaseModule
    {
        private readonly Application _application;
        /// <summary>
        /// Map from UrlResource property names to their types, built once when the module is
        /// constructed.
        /// </summary>
        private readonly IDictionary<string, Type> _urlResourcePropertyNames;


        /// <summary>
        /// Stores the application reference and registers every route. The base class receives the
        /// main database session, the logger and the module name.
        /// </summary>
        public WebsiteAuditorReportModule(Application application, MainDatabaseSession mainDatabaseSession, ILogger logger)
            : base(mainDatabaseSession, logger, "WebsiteAuditorReport")
        {
            _application = application;
            _urlResourcePropertyNames = DynamicConverter.PropertyTypeDictionary<UrlResource>();

            // Route table of GET and POST handlers keyed by path. Each handler carries the same
            // name as its path except /GetUrlHints, which runs UrlHints.
            Get["/Url"] = Url;
            Post["/UrlByPath"] = UrlByPath;
            Get["/UrlByHash"] = UrlByHash;
            Get["/GetHint"] = GetHint;
            Get["/UrlHtml"] = UrlHtml;

            Get["/UrlScreenCaptures"] = UrlScreenCaptures;
            Get["/UrlApplications"] = UrlApplications;

            Get["/GetHintData"] = GetHintData;
            Get["/GetNestedSectionHints"] = GetNestedSectionHints;
            Get["/GetAllHints"] = GetAllHints;
            Get["/GetAllHintsWithPasses"] = GetAllHintsWithPasses;
            Get["/GetSectionHints"] = GetSectionHints;
            Get["/GetHtmlTemplateSectionHints"] = GetHtmlTemplateSectionHints;
            Get["/GetSectionHintsOrderedByIndexable"] = GetSectionHintsOrderedByIndexable;
            Get["/GetSectionHintsOrderedByNotIndexable"] = GetSectionHintsOrderedByNotIndexable;
            Get["/GetUrlHints"] = UrlHints;
            Get["/GetSectionInsights"] = GetSectionInsights;

            Get["/GetHintStatistics"] = GetHintStatistics;
            Get["/FetchDuplicateContentStatistics"] = FetchDuplicateContentStatistics;
            Post["/FetchStatusStatistics"] = FetchStatusStatistics;
            Get["/UrlSearch"] = UrlSearch;

            Get["/FetchWordCountStatistics"] = FetchWordCountStatistics;
            Get["/FetchUrlResourceSitemaps"] = FetchUrlResourceSitemaps;
            Get["/UrlRedirectChain"] = UrlRedirectChain;
            Post["/Migrate"] = Migrate;
            Post["/UrlHintsQueryResults"] = UrlHintsQueryResults;
            Get["/GetHistoricalHintData"] = GetHistoricalHintData;

            Get["/ConvertPdf"] = ConvertPdf;

            Get["/FetchHistoricalHintData"] = FetchHistoricalHintData;

            Get["/FetchSavedQueries"] = FetchSavedQueries;
            Get["/FetchSavedHtmlTemplateQueries"] = FetchSavedHtmlTemplateQueries;

            Get["/GetHtmlSourceCode"] = GetHtmlSourceCode;

            Get["/LiveView"] = LiveView;
            Get["/AccessibilityView"] = AccessibilityView;

            Get["/FetchIncomingCanonicals"] = FetchIncomingCanonicals;
            Get["/FetchCanonicals"] = FetchCanonicals;

            Get["/GetDuplicateResources"] = GetDuplicateResources;

            Get["/UrlClickPath"] = UrlClickPath;

            Get["/FileSaveName"] = FileSaveName;

            Get["/GetAllHintsByImportance"] = GetAllHintsByImportance;

            Get["/GetHtmlTemplateHintsByImportance"] = GetHtmlTemplateHintsByImportance;

            Get["/GetNestedSectionHintsTable"] = GetNestedSectionHintsTable;
            Get["/GetSectionHintsTable"] = GetSectionHintsTable;
            Get["/GetSectionHintsOrderedByIndexableTable"] = GetSectionHintsOrderedByIndexableTable;
            Get["/GetSectionHintsOrderedByNotIndexableTable"] = GetSectionHintsOrderedByNotIndexableTable;

            Get["/GetUrlPerformanceData"] = GetUrlPerformanceData;
            Get["/GetPerformanceHints"] = GetPerformanceHints;

            Post["/UpdateFixedHintMessages"] = UpdateFixedHintMessages;

            Get["/GetRobotsTxt"] = GetRobotsTxt;
        }

        /// <summary>
        /// Brings an opened crawl up to date before its report is shown, and the steps run in a
        /// fixed order. First the crawl record is read, and a Google Sheets link to an account that
        /// no longer resolves is cleared. Indexes are then built, statistics are recounted if none
        /// were stored, and 3.0 builds are rescored. Last, the crawl cache, updater, historical
        /// hint cache, HintsClient cache and saved-query cache are refreshed from the updated
        /// record. Any exception on the way is caught, and the route answers true either way.
        /// </summary>
        private Response Migrate(dynamic o)
        {
            try
            {
                // A full memory collection runs before the index building and cache loading that
                // follow.
                GCManager.ForceFullMemoryCollection();

                // The body carries only the crawl id, which is used both to open the process
                // session and to read the record.
                var request = this.Bind<WebsiteAuditCrawlRequest>();
                // Prepares ProcessDatabaseSession for this crawl. The record used below is then
                // read again by id from the main database rather than taken from this call's
                // return value.
                GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
                var websiteAuditCrawl = MainDatabaseSession.Query(new GetWebsiteAuditCrawlByIdQuery(request.WebsiteAuditCrawlId));

                // The null-conditional chain yields null when there are no settings or no Google
                // Sheets settings, and null > 0 is false. So only a stored positive account id
                // goes on to the account lookup.
                if (websiteAuditCrawl.Settings?.GoogleSheetsSettings?.GoogleAccountId > 0)
                {
                    var googleAccount = MainDatabaseSession.Query(new GetGoogleAccountByIdQuery(websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId));
                    // An account that is missing, or that comes back with Id 0, counts as a stale
                    // link. The id is reset to 0 and the folder URL dropped, and the same record
                    // is written to both databases so their copies agree.
                    if (googleAccount == null || googleAccount.Id == 0)
                    {
                        websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId = 0;
                        websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleDriveFolderUrl = null;

                        MainDatabaseSession.Execute(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl));
                        ProcessDatabaseSession.Execute(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl));
                    }
                }

                // Auditor indexes are created with false and report indexes with true. Both report
                // progress to SendProcessUpdateMessage, which discards it, and neither call can be
                // cancelled.
                ProcessDatabaseSession.ExecuteCommand(new CreateAuditorIndexesCommand(websiteAuditCrawl, false, SendProcessUpdateMessage, CancellationToken.None));
                ProcessDatabaseSession.ExecuteCommand(new CreateAuditorReportIndexesCommand(websiteAuditCrawl, true, SendProcessUpdateMessage, CancellationToken.None));

                // A CrawledUrls count of 0 is taken to mean no statistics were stored, so they are
                // recounted from the process database. The recounted values sit on the in-memory
                // record that the later steps receive.
                if (websiteAuditCrawl.HintStatistics.CrawledUrls == 0)
                {
                    websiteAuditCrawl.HintStatistics = ProcessDatabaseSession.Query(new GetHintStatisticsQuery());
                }

                // Matches versions 3.0.0 through 3.0.9 only: 3.0.9 qualifies, while 3.0.10 and
                // 3.1.0 do not. For those, scores are recalculated from the statistics and
                // settings, the statistics are stored with a progress callback that does nothing,
                // and the record is saved to both databases.
                if (websiteAuditCrawl.VersionMajor == 3 && websiteAuditCrawl.VersionMinor == 0 && websiteAuditCrawl.VersionBuild < 10)
                {
                    HintScoreCalculator.Scores(websiteAuditCrawl.HintStatistics, websiteAuditCrawl.Settings);
                    ProcessDatabaseSession.Execute(new InsertOrUpdateHintStatistics(websiteAuditCrawl, websiteAuditCrawl.HintStatistics, (message, completion, processed, total) => { }, CancellationToken.None));

                    MainDatabaseSession.Execute(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl));
                    ProcessDatabaseSession.Execute(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl));
                }

                // From here on the updated record feeds the shared caches. These calls therefore
                // come after the statistics and version work above, so the caches see the
                // refreshed values.
                UpdateWebsiteAuditCrawlCache(websiteAuditCrawl);

                var crawlUpdater = new WebsiteAuditCrawlUpdater(MainDatabaseSession, ProcessDatabaseSession, websiteAuditCrawl);
                crawlUpdater.Update();

                // Loads the static historical hint cache for this crawl id.
                // FetchHistoricalHintData and GetHistoricalHintData read from that cache later.
                var historicalHintDataCache = new HistoricalHintDataCache(ProcessDatabaseSession);
                historicalHintDataCache.LoadCache(request.WebsiteAuditCrawlId);

                // The HintsClient cache is loaded from the same record and process session that
                // were just updated.
                HintsClient.LoadCache(websiteAuditCrawl, ProcessDatabaseSession);

                // update save queries

                var isV2 = !websiteAuditCrawl.IsVersionLessThan3Dot4();
                // isV2 is true for crawls at version 3.4 or later, judged by
                // IsVersionLessThan3Dot4. It picks which form of saved-query cache is generated.
                ProcessDatabaseSession.GenerateSaveQueryCache(isV2);
            }
            catch
            {
            }

            return Response.AsJson(true);
        }

        /// <summary>
        /// Progress callback handed to the index commands. It ignores every update, so migration
        /// reports no progress to anyone.
        /// </summary>
        private void SendProcessUpdateMessage(string message, int completion, int processed, int total)
        {
        }

        /// <summary>
        /// Replaces the crawl's fixed hint messages with the posted set. Any of these throws before
        /// the lookup, so nothing is written for them: a missing body, a crawl id of 0, or a null
        /// message collection.
        /// </summary>
        public Response UpdateFixedHintMessages(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlFixedHintMessagesRequest>();

            if (request == null || request.WebsiteAuditCrawlId == 0L || request.FixedHintMessages == null)
            {
                throw new Exception("The request wasn't in the expected format");
            }

            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // The posted collection replaces the old one whole; nothing is merged, so an empty
            // collection clears every stored message.
            websiteAuditCrawl.FixedHintMessages = request.FixedHintMessages;

            // ok, now update
            MainDatabaseSession.Execute(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl));
            // The process database holds its own copy of the crawl record, so it gets the same
            // update as the main database to keep the two in step.
            ProcessDatabaseSession.Execute(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl));

            return Response.AsJson(true);
        }

        /// <summary>
        /// Returns, as JSON, the URLs in the crawl's process database that share the given
        /// normalised URL hash and content type.
        /// </summary>
        public Response GetDuplicateResources(dynamic o)
        {
            var request = this.Bind<DuplicateResourceRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var urls = ProcessDatabaseSession.Query(new GetDuplicateResourcesQuery(request.NormalisedUrlHash, request.ContentType));

            return Response.AsJson(urls);
        }

        /// <summary>
        /// Fetches the page HTML for a stored URL through UrlHtmlClient. The HTML is sent encoded,
        /// so the browser shows the markup as text instead of rendering it. Null or empty HTML
        /// gives an empty body.
        /// </summary>
        public Response GetHtmlSourceCode(dynamic o)
        {
            var request = this.Bind<UrlRequest>();

            var auditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            // The URL resource is found by numeric id; only its Url is passed on to the HTML
            // client.
            var urlResource = ProcessDatabaseSession.Query(new GetUrlResourceQuery(request.Id));

            var sourceCode = UrlHtmlClient.GetHtml(Application, auditCrawl, urlResource.Url);

            return sourceCode.IsNotNullOrEmpty() 
                ? Response.AsHtml(System.Web.HttpUtility.HtmlEncode(sourceCode)) 
                : Response.AsHtml("");
        }

        /// <summary>
        /// Resolves the URL by id and hands it to LiveViewClient together with the session, the
        /// application and the crawl. The result is returned as JSON unchanged.
        /// </summary>
        public Response LiveView(dynamic o)
        {
            var request = this.Bind<UrlRequest>();

            var auditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            var urlResource = ProcessDatabaseSession.Query(new GetUrlResourceQuery(request.Id));
            var result = LiveViewClient.GetLiveView(ProcessDatabaseSession, Application, auditCrawl, urlResource.Url);

            return Response.AsJson(result);
        }

        /// <summary>
        /// Runs accessibility results for the stored URL through AxeView.
        /// </summary>
        public Response AccessibilityView(dynamic o)
        {
            var request = this.Bind<UrlRequest>();

            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            var urlResource = ProcessDatabaseSession.Query(new GetUrlResourceQuery(request.Id));

            // Only the AxeView call sits in the try. An exception from it becomes an empty
            // AxeViewResults, so the client gets an object of the same shape, while a failure in
            // the lookups above propagates as usual.
            try
            {
                var result = AxeView.GetLiveResults(Application, websiteAuditCrawl, urlResource.Url);
                return Response.AsJson(result);
            }
            catch (Exception)
            {
                return Response.AsJson(new AxeViewResults());
            }
        }

        public Response UrlHintsQueryResults(dynamic o)
        {
            return null;
        }

        /// <summary>
        /// Turns a printed temporary PDF into the saved report. The query values are read raw from
        /// the query string: pdf is the temporary file path, websiteAuditCrawlId names the crawl,
        /// and includesCoverPage is a flag. The answer is true once the rebuild has run, or false
        /// when the name is rejected below.
        /// </summary>
        private object ConvertPdf(dynamic o)
        {
            var pdfFileName = Request.Query["pdf"];
            var id = Request.Query["websiteAuditCrawlId"];
            var includesCoverPage = Request.Query["includesCoverPage"];

            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(id);

            // Only a printed "-temp.pdf" file is taken: its save name is the same path ending in
            // ".pdf". Any other name would be its own save name and be deleted before it is read.
            if (!pdfFileName.ToString().EndsWith("-temp.pdf", StringComparison.Ordinal))
            {
                return Response.AsJson(false);
            }

            // For a temporary file named report-temp.pdf the save name is report.pdf, in the same
            // folder.
            var fileSaveName = pdfFileName.ToString().Replace("-temp.pdf", ".pdf");

            // Any earlier file at the save name is removed, so the rebuild writes to a fresh path.
            if (File.Exists(fileSaveName))
            {
                File.Delete(fileSaveName);
            }

            // Records a user event before the rebuild, so it is logged even if the rebuild later
            // throws.
            this.Application.AddUserEvent("Printed PDF Report");

            // The subscription license is resolved from the container and passed to the rebuild
            // along with the application settings.
            var license = IoC.Resolve<ILicenseClient>().GetSubscriptionLicense();

            // The cover page is kept only when the caller asked for it and the
            // ReportPrintPageNumbers setting is on. False from either side turns it off.
            includesCoverPage = includesCoverPage && Application.Settings.ReportPrintPageNumbers;

            // Rebuild reads from the temporary path and writes to the save name, which is why the
            // temporary file is deleted only afterwards.
            PdfReportBuilder.Rebuild(websiteAuditCrawl, Application.Settings, license, pdfFileName, fileSaveName, includesCoverPage);

            if (File.Exists(pdfFileName))
            {
                File.Delete(pdfFileName);
            }

            return Response.AsJson(true);
        }

        /// <summary>
        /// Suggests a download file name from the crawl's start URL. The name is the host with dots
        /// turned into underscores, an underscore, and then the local time as yyyyMMddHHmm.
        /// </summary>
        private Response FileSaveName(dynamic o)
        {
            var request = this.Bind<UrlRequest>();
            var UrlData = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId)
                .Url.ToUri();
            // For a host a.b.c the name starts with a_b_c_ and ends in twelve digits of local
            // time, down to the minute.
            var Filename = $"{UrlData.Host.Replace(".", "_")}_{DateTime.Now.ToString("yyyyMMddHHmm")}";

            return Response.AsJson(Filename);
        }

        /// <summary>
        /// Returns one URL resource, looked up by id, as a dynamic object.
        /// </summary>
        private object Url(dynamic o)
        {
            var request = this.Bind<UrlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            var urlResource = ProcessDatabaseSession.Query(new GetUrlResourceQuery(request.Id));
            // A new, empty Html replaces the stored one before conversion, so the page HTML is not
            // part of this answer; UrlHtml serves that by hash instead.
            urlResource.Html = new Core.WebsiteAuditor.Html.Html();

            return DynamicConverter.Convert(urlResource);
        }

        /// <summary>
        /// Looks up a URL resource by the path posted in the body and returns it converted by
        /// DynamicConverter. Unlike Url, the Html is left as the query returned it.
        /// </summary>
        private object UrlByPath(dynamic o)
        {
            var request = this.Bind<UrlPathRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            return DynamicConverter.Convert(ProcessDatabaseSession.Query(new GetUrlResourceByPathQuery(request.Path)));
        }

        /// <summary>
        /// Same as UrlByPath, but the URL resource is found by its URL hash.
        /// </summary>
        private object UrlByHash(dynamic o)
        {
            var request = this.Bind<UrlHashRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            return DynamicConverter.Convert(ProcessDatabaseSession.Query(new GetUrlResourceByHashQuery(request.UrlHash)));
        }

        /// <summary>
        /// Reads the stored HTML for a URL hash. The crawl's CrawlerType is passed to the query
        /// with the hash, which is why the crawl record has to be resolved first.
        /// </summary>
        private Response UrlHtml(dynamic o)
        {
            var request = this.Bind<UrlHashRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);


            var html = ProcessDatabaseSession.Query(new GetUrlHtmlQuery(request.UrlHash, websiteAuditCrawl.Settings.CrawlerType));

            return Response.AsJson(html);
        }

        /// <summary>
        /// Returns the screen captures stored for a URL hash as JSON.
        /// </summary>
        private Response UrlScreenCaptures(dynamic o)
        {
            var request = this.Bind<UrlHashRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var screenCaptures = ProcessDatabaseSession.Query(new GetUrlScreenCapturesQuery(request.UrlHash));

            return Response.AsJson(screenCaptures);
        }

        /// <summary>
        /// Returns the application data that FetchUrlApplicationsQuery finds for a URL hash.
        /// </summary>
        private Response UrlApplications(dynamic o)
        {
            var request = this.Bind<UrlHashRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var urlApplications = ProcessDatabaseSession.Query(new FetchUrlApplicationsQuery(request.UrlHash));

            return Response.AsJson(urlApplications);
        }

        /// <summary>
        /// Unlike its neighbours, the click-path query needs the crawl record itself as well as the
        /// hash.
        /// </summary>
        private Response UrlClickPath(dynamic o)
        {
            var request = this.Bind<UrlHashRequest>();

            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var clickPath = ProcessDatabaseSession.Query(new ClickPathQuery(request.UrlHash, websiteAuditCrawl));

            return Response.AsJson(clickPath);
        }

        /// <summary>
        /// Returns the redirect chain recorded for a URL hash as JSON.
        /// </summary>
        private Response UrlRedirectChain(dynamic o)
        {
            var request = this.Bind<UrlHashRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var redirectChain = ProcessDatabaseSession.Query(new GetUrlRedirectChainQuery(request.UrlHash));

            return Response.AsJson(redirectChain);
        }

        /// <summary>
        /// Only the first page of at most 100 incoming canonicals is returned. The route takes no
        /// paging values, so results past the first 100 cannot be reached through it.
        /// </summary>
        private Response FetchIncomingCanonicals(dynamic o)
        {
            var request = this.Bind<UrlHashRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            const int pageNumber = 1;
            const int numberOnEachPage = 100;

            var canonicals = ProcessDatabaseSession.Query(new FetchIncomingCanonicalsQuery(request.UrlHash, pageNumber, numberOnEachPage));

            return Response.AsJson(canonicals);
        }

        /// <summary>
        /// Same fixed first page of 100 as FetchIncomingCanonicals, but for the canonicals query.
        /// </summary>
        private Response FetchCanonicals(dynamic o)
        {
            var request = this.Bind<UrlHashRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            const int pageNumber = 1;
            const int numberOnEachPage = 100;

            var canonicals = ProcessDatabaseSession.Query(new FetchCanonicalsQuery(request.UrlHash, pageNumber, numberOnEachPage));

            return Response.AsJson(canonicals);
        }

        /// <summary>
        /// Returns, as JSON, what FetchUrlResourceSitemapsQuery finds for the URL hash.
        /// </summary>
        private Response FetchUrlResourceSitemaps(dynamic o)
        {
            var request = this.Bind<UrlHashRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var sitemaps = ProcessDatabaseSession.Query(new FetchUrlResourceSitemapsQuery(request.UrlHash));

            return Response.AsJson(sitemaps);
        }

        /// <summary>
        /// Searches the crawl's URLs by path. The text to match comes from the query parameter, and
        /// the internal parameter only has to be present to turn showInternalUrls on; its value is
        /// ignored.
        /// </summary>
        private Response UrlSearch(dynamic o)
        {
            var query = Request.Query["query"].ToString();
            var showInternalUrls = false;

            if (Request.Query["internal"] != null)
            {
                showInternalUrls = true;
            }

            // A missing websiteAuditCrawlId is coalesced to 0 and then converted from the dynamic
            // query value to int on assignment.
            int websiteAuditCrawlId = Request.Query["websiteAuditCrawlId"] ?? 0;

            GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlId);

            // Forgive the dirty, but this is quick
            List<UrlResource> urlResources = ProcessDatabaseSession.Query(new FetchUrlsByPathQuery(websiteAuditCrawlId, showInternalUrls, query));
            // Each match is cut down to an anonymous object with value set to the URL and id to
            // its record id. Three matches therefore give a urls array with three such entries.
            List<dynamic> urlPaths = new List<dynamic>();

            foreach (UrlResource urlResource in urlResources)
            {
                urlPaths.Add(new { value = urlResource.Url, id = urlResource.Id });
            }

            // The search is recorded as a user event after the query has run.
            Application.AddUserEvent("URL Search");
            return Response.AsJson(new { urls = urlPaths });
        }

        /// <summary>
        /// Returns the single hint definition that HintsClient resolves for the requested name on
        /// this crawl.
        /// </summary>
        private Response GetHint(dynamic o)
        {
            var request = this.Bind<HintRequest>();
            var hintsClient = new HintsClient(GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId));

            return Response.AsJson(hintsClient.Get(request.Name));
        }

        /// <summary>
        /// Builds the filter and columns for a hint's URL list without touching the database, and
        /// without resolving the crawl.
        /// </summary>
        private Response GetHintData(dynamic o)
        {
            var request = this.Bind<HintRequest>();

            string fieldName;
            PredicateOperator predicateOperator;

            // A name starting with Not drops those three letters and asks for the field to equal
            // 0; any other name asks for it to be greater than 0. For example, NotFoo gives field
            // Foo with Equal 0, and Foo gives Foo with GreaterThan 0.
            if (request.Name.StartsWith("Not"))
            {
                fieldName = request.Name.Substring(3);
                predicateOperator = PredicateOperator.Equal;
            }
            else
            {
                fieldName = request.Name;
                predicateOperator = PredicateOperator.GreaterThan;
            }

            var response = new HintGetResponse();
            // The predicate always compares as an integer against 0; only the field and the
            // operator change.
            response.Predicates.Add(new Predicate {
                                        Field = fieldName,
                                        DataType = FieldDataType.Integer,
                                        PredicateOperator = predicateOperator,
                                        Value = 0
                                    });
            // The columns are the ones DataBuilder picks for UrlResource for the same field the
            // predicate uses.
            response.Columns = DataBuilder.HintColumns<UrlResource>(fieldName);

            return Response.AsJson(response);
        }

        /// <summary>
        /// Section insights sorted by URL count, highest first, with ties broken by title A to Z.
        /// </summary>
        private Response GetSectionInsights(dynamic o)
        {
            var request = this.Bind<SectionHintsRequest>();
            var hintsClient = new HintsClient(GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId));

            var insights = hintsClient.FetchSectionInsights(request.SectionName);

            return Response.AsJson(insights.OrderByDescending(h => h.Urls).ThenBy(h => h.Title));
        }

        /// <summary>
        /// Per-URL hint sections. The query receives the URL id, the crawl record and the session
        /// itself.
        /// </summary>
        private Response UrlHints(dynamic o)
        {
            var request = this.Bind<SectionHintsRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var sections = ProcessDatabaseSession.Query(new UrlHintsQuery(request.Id, websiteAuditCrawl, ProcessDatabaseSession));

            return Response.AsJson(sections);
        }

        /// <summary>
        /// Hints for one section, split into two runs. Hints that hit at least one URL come first,
        /// by importance and then coverage, both highest first. Hints with no URLs follow, by
        /// importance and then title.
        /// </summary>
        private Response GetSectionHints(dynamic o)
        {
            var request = this.Bind<SectionHintsRequest>();
            var hintsClient = new HintsClient(GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId));

            List<Hint> hints;

            // The names SEO and TOP SEO select special hint sets and ignore SubSectionName. Any
            // other name is looked up as a section and subsection.
            if (request.SectionName == "SEO")
            {
                hints = hintsClient.FetchSeoRelatedHints();
            }
            else if (request.SectionName == "TOP SEO")
            {
                hints = hintsClient.FetchTopSeoHints();
            }
            else
            {
                hints = hintsClient.FetchSectionHints(request.SectionName, request.SubSectionName);
            }

            var result = new List<Hint>();

            var withUrls = hints.Where(h => h.Urls > 0).OrderByDescending(h => h.Importance).ThenByDescending(h => h.Coverage);
            result.Add(withUrls);

            var noUrls = hints.Where(h => h.Urls == 0).OrderByDescending(h => h.Importance).ThenBy(h => h.Title);
            result.Add(noUrls);

            return Response.AsJson(result);
        }

        /// <summary>
        /// Always reads the Performance section, whatever SectionName holds, and uses the request's
        /// subsection.
        /// </summary>
        private Response GetPerformanceHints(dynamic o)
        {
            var request = this.Bind<SectionHintsRequest>();
            var hintsClient = new HintsClient(GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId));

            var hints = hintsClient.FetchSectionHints("Performance", request.SubSectionName);

            var result = new List<Hint>();
            // The answer has three runs. Opportunities with URLs come first by coverage, then
            // diagnostics with URLs by coverage, then every hint without URLs by title. A hint
            // with URLs whose warning type is neither Opportunity nor Diagnostic appears in none
            // of the runs.
            result.AddRange((from h in hints where h.Urls > 0 && h.WarningType == HintWarningType.Opportunity orderby h.Coverage descending select h).ToArray<Hint>());
            result.AddRange((from h in hints where h.Urls > 0 && h.WarningType == HintWarningType.Diagnostic orderby h.Coverage descending select h).ToArray<Hint>());
            result.AddRange((from h in hints where h.Urls == 0 orderby h.Title select h).ToArray<Hint>());

            return Response.AsJson(result);
        }

        /// <summary>
        /// Chooses hints the same way GetSectionHints does, but takes the URL counts from one HTML
        /// template's statistics instead of the crawl's. The hit group is listed before the pass
        /// group, with the same sort keys as GetSectionHints.
        /// </summary>
        private Response GetHtmlTemplateSectionHints(dynamic o)
        {
            var request = this.Bind<SectionHintsRequest>();
            var auditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var hintsClient = new HintsClient(auditCrawl);

            List<Hint> hints;

            if (request.SectionName == "SEO")
            {
                hints = hintsClient.FetchSeoRelatedHints();
            }
            else if (request.SectionName == "TOP SEO")
            {
                hints = hintsClient.FetchTopSeoHints();
            }
            else
            {
                hints = hintsClient.FetchSectionHints(request.SectionName, request.SubSectionName);
            }

            var result = new List<Hint>();
            var zeroUrls = new List<Hint>();

            var hintsWithUrls = new List<Hint>();

            // The template is selected by the request's TemplateNumber in the crawl's process
            // database.
            var htmlTemplate = ProcessDatabaseSession.Query(new GetHtmlTemplateQuery(request.TemplateNumber));

            var hintStatistics = htmlTemplate.HintStatistics;
            var hintStatisticsType = hintStatistics.GetType();
            foreach (var hint in hints)
            {
                // Inclusion is judged against the template's statistics, not the crawl's, together
                // with the crawl settings.
                var canIncludeHint = HintsClient.CanIncludeHint(auditCrawl.Settings, hintStatistics, hint);
                if (canIncludeHint)
                {
                    var name = hint.Id;
                    // The hint's Id must exactly match the name of a public instance property on
                    // the statistics type; Id Foo reads property Foo. Hints with no such property
                    // are dropped.
                    var pi = hintStatisticsType.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                    if (pi == null)
                    {
                        continue;
                    }

                    // The property value is unboxed to int, so this lookup only works for
                    // properties of type int.
                    var urls = (int)pi.GetValue(hintStatistics);

                    if (urls == 0)
                    {
                        zeroUrls.Add(hint);
                    }
                    else
                    {
                        // A nonzero count from the template overwrites the hint's own Urls, so the
                        // sort and the response show the template's figure.
                        hint.Urls = urls;

                        hintsWithUrls.Add(hint);
                    }
                }
            }

            result.Add(hintsWithUrls.OrderByDescending(h => h.Importance).ThenByDescending(h => h.Coverage));
            result.Add(zeroUrls.OrderByDescending(h => h.Importance).ThenBy(h => h.Title));

            return Response.AsJson(result);
        }

        /// <summary>
        /// Splits on IndexableUrls rather than Urls. Hints hitting at least one indexable URL come
        /// first by importance and coverage; those with none follow by importance and title. The
        /// SEO special names are not recognised here.
        /// </summary>
        private Response GetSectionHintsOrderedByIndexable(dynamic o)
        {
            var request = this.Bind<SectionHintsRequest>();
            var auditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var hintsClient = new HintsClient(auditCrawl);

            var hints = hintsClient.FetchSectionHints(request.SectionName, request.SubSectionName);
            var result = new List<Hint>();

            var withUrls = hints.Where(h => h.IndexableUrls > 0).OrderByDescending(h => h.Importance).ThenByDescending(h => h.Coverage);
            result.Add(withUrls);

            var noUrls = hints.Where(h => h.IndexableUrls == 0).OrderByDescending(h => h.Importance).ThenBy(h => h.Title);
            result.Add(noUrls);

            return Response.AsJson(result);
        }

        /// <summary>
        /// Mirror of GetSectionHintsOrderedByIndexable, with the split made on NotIndexableUrls.
        /// </summary>
        private Response GetSectionHintsOrderedByNotIndexable(dynamic o)
        {
            var request = this.Bind<SectionHintsRequest>();
            var auditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var hintsClient = new HintsClient(auditCrawl);

            var hints = hintsClient.FetchSectionHints(request.SectionName, request.SubSectionName);

            var result = new List<Hint>();

            var withUrls = hints.Where(h => h.NotIndexableUrls > 0).OrderByDescending(h => h.Importance).ThenByDescending(h => h.Coverage);
            result.Add(withUrls);

            var noUrls = hints.Where(h => h.NotIndexableUrls == 0).OrderByDescending(h => h.Importance).ThenBy(h => h.Title);
            result.Add(noUrls);

            return Response.AsJson(result);
        }

        /// <summary>
        /// Builds the all-hints overview, grouped into report sections. Only hints that pass
        /// CanIncludeHint, have a statistics property named like their Id, and have a nonzero count
        /// are kept. Empty sections are dropped, each kept section gets its score from
        /// HintStatistics, and sections are ordered by how many hints they trigger, most first.
        /// </summary>
        private Response GetAllHints(dynamic o)
        {
            this.Application.AddUserEvent($"All Hints");

            var request = this.Bind<SectionHintsRequest>();
            var auditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var hintsClient = new HintsClient(auditCrawl);

            // Only entries of type Hint are considered; other hint types from FetchAllHints are
            // filtered out here.
            var hints = hintsClient.FetchAllHints().Where(h => h.Type == HintType.Hint);

            var hintStatistics = auditCrawl.HintStatistics;

            var dictionary = new Dictionary<string, List<Hint>>();
            var hintStatisticsType = hintStatistics.GetType();
            // These keys are the only buckets a hint can land in.
            dictionary.Add("Crawl Report", new List<Hint>());
            dictionary.Add("Crawl", new List<Hint>());
            dictionary.Add("Internal URLs", new List<Hint>());
            dictionary.Add("Redirects", new List<Hint>());
            dictionary.Add("Resources", new List<Hint>());
            dictionary.Add("Indexability", new List<Hint>());
            dictionary.Add("Links", new List<Hint>());
            dictionary.Add("On Page", new List<Hint>());
            dictionary.Add("Duplicate Content", new List<Hint>());
            dictionary.Add("Security", new List<Hint>());
            // the performance has a different name based on version
            if (auditCrawl.VersionMajor < 5)
            {
                dictionary.Add("Page Speed", new List<Hint>());
                dictionary.Add("Mobile Friendly", new List<Hint>());
                dictionary.Add("Front-end", new List<Hint>());
            }
            else
            {
                // Crawls at major version 5 or later get a single Performance bucket in place of
                // Page Speed and Front-end. Mobile Friendly exists in both schemes.
                dictionary.Add("Performance", new List<Hint>());
                dictionary.Add("Mobile Friendly", new List<Hint>());
            }
            dictionary.Add("Accessibility", new List<Hint>());
            dictionary.Add("XML Sitemaps", new List<Hint>());
            dictionary.Add("International", new List<Hint>());
            dictionary.Add("Organic Search Traffic", new List<Hint>());
            dictionary.Add("AMP", new List<Hint>());
            dictionary.Add("External URLs", new List<Hint>());

            var ignoredHints = auditCrawl.Settings.IgnoredHintIds;

            foreach (var hint in hints)
            {
                List<Hint> list = null;
                // A hint goes to the bucket named by its Section, or failing that by its
                // SubSection. A hint that matches neither is skipped before any statistics are
                // read.
                if (dictionary.ContainsKey(hint.Section))
                {
                    list = dictionary[hint.Section];
                }
                else if (dictionary.ContainsKey(hint.SubSection))
                {
                    list = dictionary[hint.SubSection];
                }

                if (list == null)
                    continue;

                // The crawl settings and statistics decide through CanIncludeHint whether the hint
                // goes any further.
                var canIncludeHint = HintsClient.CanIncludeHint(auditCrawl.Settings, auditCrawl.HintStatistics, hint);
                if (canIncludeHint)
                {
                    var name = hint.Id;
                    var pi = hintStatisticsType.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                    if (pi == null)
                    {
                        continue;
                    }

                    // The value is read by reflection and unboxed to int, as in the template
                    // routes. Only a nonzero count gets a hint into a bucket.
                    var urls = (int)pi.GetValue(hintStatistics);

                    if (urls != 0)
                    {
                        hint.Urls = urls;

                        // Hints in these four sections, except those in the HTML subsection, are
                        // flagged ShowIndexable. That flag later switches the whole section to
                        // show indexable counts.
                        switch (hint.Section)
                        {
                            case ("Internal URLs"):
                            case ("Links"):
                            case ("On Page"):
                            case ("Organic Search Traffic"):
                                // always show indexable for User Journey colors 
                                if (hint.SubSection != "HTML")
                                {
                                    hint.ShowIndexable = true;
                                }

                                break;

                            default:
                                break;
                        }

                        // A hint with no title gets a placeholder naming its Id, so Id Foo becomes
                        // NO TITLE FOR Foo and the row is never blank.
                        if (hint.Title.IsNullOrEmpty())
                        {
                            hint.Title = $"NO TITLE FOR {hint.Id}";
                        }

                        list.Add(hint);
                    }
                }
            }

            // Hints gathered under Crawl Report are shown under the name Crawl. That list replaces
            // the Crawl entry, and the Crawl Report key is removed, so only one Crawl section can
            // reach the response.
            dictionary["Crawl"] = dictionary["Crawl Report"];
            dictionary.Remove("Crawl Report");
            var result = new SectionHintsResponse();

            foreach (var kvp in dictionary)
            {
                if (kvp.Value.Count == 0)
                {
                    continue;
                }

                // Within a section, hints with URLs come first by importance and then coverage,
                // and hints without URLs follow by importance and then title. Triggered and Passes
                // are the sizes of those two runs.
                var hintsWithUrls = new List<Hint>();
                var withUrls = kvp.Value.Where(h => h.Urls > 0).OrderByDescending(h => h.Importance).ThenByDescending(h => h.Coverage).ToList();
                hintsWithUrls.AddRange(withUrls);

                var noUrls = kvp.Value.Where(h => h.Urls == 0).OrderByDescending(h => h.Importance).ThenBy(h => h.Title).ToList();
                hintsWithUrls.AddRange(noUrls);

                // The section link is taken from the SectionUrl of the first hint in the bucket.
                // That is safe because empty buckets were skipped just above.
                var section = new SectionHint
                              {
                                  Name = kvp.Key,
                                  Url = kvp.Value[0].SectionUrl,
                                  Hints = hintsWithUrls,
                                  Triggered = withUrls.Count,
                                  Passes = noUrls.Count
                              };

                section.ShowIndexable = section.Hints.Any(h => h.ShowIndexable);

                result.SectionHints.Add(section);

                // Scores are attached only when the crawl has statistics. Each known section name
                // maps to its own score results; Crawl, Resources and External URLs are not listed
                // and get no score.
                if (auditCrawl.HintStatistics != null)
                {
                    switch (kvp.Key)
                    {
                        case ("Accessibility"):
                            section.AddScore(auditCrawl.HintStatistics.AccessibilityScoreResults);
                            break;
                        case ("AMP"):
                            section.AddScore(auditCrawl.HintStatistics.AmpScoreResults);
                            break;
                        case ("Duplicate Content"):
                            section.AddScore(auditCrawl.HintStatistics.DuplicateContentScoreResults);
                            break;
                        case ("Front-end"):
                            // Front-end and Page Speed scores apply only before major version 5,
                            // and Performance only from version 5 on. These checks repeat the
                            // bucket choice made above.
                            if (auditCrawl.VersionMajor >= 5)
                            {
                                break;
                            }
           
                            section.AddScore(auditCrawl.HintStatistics.FrontendScoreResults);
                            break;
                        case ("Indexability"):
                            section.AddScore(auditCrawl.HintStatistics.IndexabilityScoreResults);
                            break;
                        case ("Internal URLs"):
                            section.AddScore(auditCrawl.HintStatistics.InternalUrlsScoreResults);
                            break;
                        case ("International"):
                            section.AddScore(auditCrawl.HintStatistics.InternationalScoreResults);
                            break;
                        case ("Links"):
                            section.AddScore(auditCrawl.HintStatistics.LinksScoreResults);
                            break;
                        case ("Mobile Friendly"):
                            section.AddScore(auditCrawl.HintStatistics.MobileFriendlyScoreResults);
                            break;
                        case ("On Page"):
                            section.AddScore(auditCrawl.HintStatistics.OnPageScoreResults);
                            break;
                        case ("Page Speed"):
                            if (auditCrawl.VersionMajor >= 5)
                            {
                                break;
                            }

                            section.AddScore(auditCrawl.HintStatistics.PageSpeedScoreResults);
                            break;
                        case ("Performance"):
                            if (auditCrawl.VersionMajor <= 4)
                            {
                                break;
                            }

                            // scores are the same
                            section.AddScore(auditCrawl.HintStatistics.PageSpeedScoreResults);
                            break;
                        case ("Redirects"):
                            section.AddScore(auditCrawl.HintStatistics.RedirectsScoreResults);
                            break;
                        case ("Security"):
                            section.AddScore(auditCrawl.HintStatistics.SecurityScoreResults);
                            break;
                        case ("Organic Search Traffic"):
                            section.AddScore(auditCrawl.HintStatistics.TrafficScoreResults);
                            break;
                        case ("XML Sitemaps"):
                            section.AddScore(auditCrawl.HintStatistics.XmlSitemapsScoreResults);
                            break;
                        default:
                            break;
                    }
                }
            }

            // Sections are ordered by triggered hint count, most first. OrderByDescending is
            // stable, so sections with equal counts keep their order from the loop above.
            result.SectionHints = result.SectionHints.OrderByDescending(s => s.Triggered).ToList();

            return Response.AsJson(result);
        }

        /// <summary>
        /// Flat list of every included hint with a nonzero count across all sections, with no
        /// section buckets or scores. The inclusion test, the reflection lookup, the ShowIndexable
        /// flag and the title placeholder all work as in GetAllHints.
        /// </summary>
        private Response GetAllHintsByImportance(dynamic o)
        {
            this.Application.AddUserEvent($"All Hints By Importance");

            var request = this.Bind<SectionHintsRequest>();
            var auditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var hintsClient = new HintsClient(auditCrawl);

            var hints = hintsClient.FetchAllHints().Where(h => h.Type == HintType.Hint);

            var hintStatistics = auditCrawl.HintStatistics;

            var hintsByImportanceModel = new HintsByImportanceModel();

            var hintStatisticsType = hintStatistics.GetType();

            var ignoredHints = auditCrawl.Settings.IgnoredHintIds;

            foreach (var hint in hints)
            {
                var canIncludeHint = HintsClient.CanIncludeHint(auditCrawl.Settings, auditCrawl.HintStatistics, hint);
                if (canIncludeHint)
                {
                    var name = hint.Id;
                    var pi = hintStatisticsType.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                    if (pi == null)
                    {
                        continue;
                    }

                    var urls = (int)pi.GetValue(hintStatistics);

                    if (urls != 0)
                    {
                        hint.Urls = urls;

                        switch (hint.Section)
                        {
                            case ("Internal URLs"):
                            case ("Links"):
                            case ("On Page"):
                            case ("Organic Search Traffic"):
                                // always show indexable for User Journey colors 
                                if (hint.SubSection != "HTML")
                                {
                                    hint.ShowIndexable = true;
                                }

                                break;

                            default:
                                break;
                        }

                        if (hint.Title.IsNullOrEmpty())
                        {
                            hint.Title = $"NO TITLE FOR {hint.Id}";
                        }

                        hintsByImportanceModel.Hints.Add(hint);
                    }
                }
            }

            // The list is ordered by importance and then coverage, both highest first.
            hintsByImportanceModel.Hints = hintsByImportanceModel.Hints.OrderByDescending(h => h.Importance).ThenByDescending(h => h.Coverage).ToList();

            return Response.AsJson(hintsByImportanceModel);
        }

        /// <summary>
        /// Works like GetAllHintsByImportance, but takes the counts from one HTML template's
        /// statistics, chosen by TemplateNumber.
        /// </summary>
        private Response GetHtmlTemplateHintsByImportance(dynamic o)
        {
            this.Application.AddUserEvent($"HtmlTemplate Hints By Importance");

            var request = this.Bind<HtmlTemplateRequest>();
            var auditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var hintsClient = new HintsClient(auditCrawl);

            var hints = hintsClient.FetchAllHints().Where(h => h.Type == HintType.Hint);

            var htmlTemplate = ProcessDatabaseSession.Query(new GetHtmlTemplateQuery(request.TemplateNumber));

            var hintStatistics = htmlTemplate.HintStatistics;

            var hintsByImportanceModel = new HintsByImportanceModel();

            var hintStatisticsType = hintStatistics.GetType();

            var ignoredHints = auditCrawl.Settings.IgnoredHintIds;

            foreach (var hint in hints)
            {
                // CanIncludeHint receives the template statistics and a fourth argument of true,
                // unlike the crawl-wide routes, which pass three arguments.
                var canIncludeHint = HintsClient.CanIncludeHint(auditCrawl.Settings, htmlTemplate.HintStatistics, hint, true);
                if (canIncludeHint)
                {
                    var name = hint.Id;
                    var pi = hintStatisticsType.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                    if (pi == null)
                    {
                        continue;
                    }

                    var urls = (int)pi.GetValue(hintStatistics);

                    if (urls != 0)
                    {
                        hint.Urls = urls;

                        switch (hint.Section)
                        {
                            case ("Internal URLs"):
                            case ("Links"):
                            case ("On Page"):
                            case ("Organic Search Traffic"):
                                // always show indexable for User Journey colors 
                                if (hint.SubSection != "HTML")
                                {
                                    hint.ShowIndexable = true;
                                }

                                break;

                            default:
                                break;
                        }

                        if (hint.Title.IsNullOrEmpty())
                        {
                            hint.Title = $"NO TITLE FOR {hint.Id}";
                        }

                        hintsByImportanceModel.Hints.Add(hint);
                    }
                }
            }

            hintsByImportanceModel.Hints = hintsByImportanceModel.Hints.OrderByDescending(h => h.Importance).ThenByDescending(h => h.Coverage).ToList();

            return Response.AsJson(hintsByImportanceModel);
        }

        /// <summary>
        /// Section overview that also keeps passing hints. Every hint allowed by CanIncludeHint and
        /// backed by a statistics property is listed, whatever its count. Buckets and the Crawl
        /// Report renaming match GetAllHints, but no scores are attached.
        /// </summary>
        private Response GetAllHintsWithPasses(dynamic o)
        {
            var request = this.Bind<SectionHintsRequest>();
            var auditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var hintsClient = new HintsClient(auditCrawl);

            // Hints are read in title order, so each bucket fills alphabetically before the
            // per-section sort below.
            var hints = hintsClient.FetchAllHints().Where(h => h.Type == HintType.Hint).OrderBy(h => h.Title);

            var hintStatistics = auditCrawl.HintStatistics;

            var dictionary = new Dictionary<string, List<Hint>>();
            var hintStatisticsType = hintStatistics.GetType();
            dictionary.Add("Crawl Report", new List<Hint>());
            dictionary.Add("Crawl", new List<Hint>());
            dictionary.Add("Internal URLs", new List<Hint>());
            dictionary.Add("Redirects", new List<Hint>());
            dictionary.Add("Resources", new List<Hint>());
            dictionary.Add("Indexability", new List<Hint>());
            dictionary.Add("Links", new List<Hint>());
            dictionary.Add("On Page", new List<Hint>());
            dictionary.Add("Duplicate Content", new List<Hint>());
            dictionary.Add("Security", new List<Hint>());
            // the performance has a different name based on version
            if (auditCrawl.VersionMajor < 5)
            {
                dictionary.Add("Page Speed", new List<Hint>());
                dictionary.Add("Mobile Friendly", new List<Hint>());
                dictionary.Add("Front-end", new List<Hint>());
            }
            else
            {
                dictionary.Add("Performance", new List<Hint>());
                dictionary.Add("Mobile Friendly", new List<Hint>());
            }
            dictionary.Add("Accessibility", new List<Hint>());
            dictionary.Add("XML Sitemaps", new List<Hint>());
            dictionary.Add("International", new List<Hint>());
            dictionary.Add("Organic Search Traffic", new List<Hint>());
            dictionary.Add("AMP", new List<Hint>());
            dictionary.Add("External URLs", new List<Hint>());

            foreach (var hint in hints)
            {
                List<Hint> list = null;
                if (dictionary.ContainsKey(hint.Section))
                {
                    list = dictionary[hint.Section];
                }
                else if (dictionary.ContainsKey(hint.SubSection))
                {
                    list = dictionary[hint.SubSection];
                }


                if (list == null)
                    continue;

                var canIncludeHint = HintsClient.CanIncludeHint(auditCrawl.Settings, auditCrawl.HintStatistics, hint);
                if (canIncludeHint)
                {
                    var name = hint.Id;
                    var pi = hintStatisticsType.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                    if (pi == null)
                    {
                        continue;
                    }

                    // No count is copied from the statistics here, so each hint keeps the Urls
                    // value HintsClient gave it. The property lookup above only decides whether
                    // the hint appears.
                    list.Add(hint);
                }
            }

            dictionary["Crawl"] = dictionary["Crawl Report"];
            dictionary.Remove("Crawl Report");
            var result = new SectionHintsResponse();

            foreach (var kvp in dictionary)
            {
                if (kvp.Value.Count == 0)
                {
                    continue;
                }

                // Passes counts hints at exactly 0 URLs and Triggered those above 0. Hints with 5,
                // 0 and 2 URLs give Triggered 2 and Passes 1.
                var noUrlsCount = kvp.Value.Count(h => h.Urls == 0);
                var withUrlsCount = kvp.Value.Count(h => h.Urls > 0);

                var section = new SectionHint
                              {
                                  Name = kvp.Key,
                                  Url = kvp.Value[0].SectionUrl,
                                  Hints = kvp.Value.OrderByDescending(h => h.Urls).ThenBy(h => h.Title).ToList(),
                                  Triggered = withUrlsCount,
                                  Passes = noUrlsCount,
                              };

                section.ShowIndexable = section.Hints.Any(h => h.ShowIndexable);


                result.SectionHints.Add(section);
            }

            // Sections are sorted by name A to Z, unlike GetAllHints, which sorts by triggered
            // count.
            result.SectionHints = result.SectionHints.OrderBy(s => s.Name).ToList();

            return Response.AsJson(result);
        }

        /// <summary>
        /// Breaks the section named in SectionName into its subsections. No CanIncludeHint check is
        /// made here, and each hint keeps the Urls value HintsClient set.
        /// </summary>
        private Response GetNestedSectionHints(dynamic o)
        {
            var request = this.Bind<SectionHintsRequest>();
            var auditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var hintsClient = new HintsClient(auditCrawl);

            var hints = hintsClient.FetchAllHints().Where(h => h.Type == HintType.Hint && h.Section == request.SectionName);

            // Crawls made with the HttpClient crawler drop hints marked ChromeOnly.
            if (auditCrawl.Settings.CrawlerType == CrawlerType.HttpClient)
            {
                hints = hints.Where(h => !h.ChromeOnly);
            }

            var hintStatistics = auditCrawl.HintStatistics;

            var dictionary = new Dictionary<string, List<Hint>>();
            var hintStatisticsType = hintStatistics.GetType();


            foreach (var hint in hints)
            {
                List<Hint> list = null;
                // The bucket is created before the property check. A subsection whose hints all
                // lack a property therefore ends up empty, and the Count == 0 test below skips it.
                if (!dictionary.ContainsKey(hint.SubSection))
                {
                    dictionary.Add(hint.SubSection, new List<Hint>());
                }

                list = dictionary[hint.SubSection];

                var name = hint.Id;
                var pi = hintStatisticsType.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                if (pi == null)
                {
                    continue;
                }

                list.Add(hint);
            }

            var result = new SectionHintsResponse();

            foreach (var kvp in dictionary)
            {
                if (kvp.Value.Count == 0)
                {
                    continue;
                }

                var hintsWithUrlsList = new List<Hint>();

                var withUrls = kvp.Value.Where(h => h.Urls > 0).OrderByDescending(h => h.Importance).ThenByDescending(h => h.Coverage).ToList();
                hintsWithUrlsList.AddRange(withUrls);
                var noUrls = kvp.Value.Where(h => h.Urls == 0).OrderByDescending(h => h.Importance).ThenBy(h => h.Title).ToList();
                hintsWithUrlsList.AddRange(noUrls);


                var section = new SectionHint
                              {
                                  Name = kvp.Key,
                                  Url = kvp.Value[0].SectionUrl,
                                  Hints = hintsWithUrlsList,
                                  Triggered = withUrls.Count,
                                  Passes = noUrls.Count
                              };

                section.ShowIndexable = section.Hints.Any(h => h.ShowIndexable);

                result.SectionHints.Add(section);
                // The response also totals Triggered and Passes across all subsections.
                result.Triggered += section.Triggered;
                result.Passes += section.Passes;
            }

            // Subsections are ordered by triggered count, highest first, then by name.
            result.SectionHints = result.SectionHints.OrderByDescending(s => s.Triggered).ThenBy(s => s.Name).ToList();

            return Response.AsJson(result);
        }

        /// <summary>
        /// Saved queries scoped to HTML templates, built from this crawl's process database.
        /// </summary>
        private Response FetchSavedHtmlTemplateQueries(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var builder = new HtmlTemplateSavedQueryBuilder(ProcessDatabaseSession);
            var savedQueries = builder.GetSavedQueries(request.WebsiteAuditCrawlId);

            return Response.AsJson(savedQueries);
        }

        /// <summary>
        /// Every saved query held by the crawl's process database, returned as JSON.
        /// </summary>
        private Response FetchSavedQueries(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var savedQueries = ProcessDatabaseSession.GetAllSaveQuereis();

            return Response.AsJson(savedQueries);
        }

        /// <summary>
        /// Historical hint data for the whole crawl, read from the static HistoricalHintDataCache.
        /// On a miss, when the cache gives null, the crawl session is opened, the cache is loaded
        /// for that id, and it is read again. On a hit no database work is done.
        /// </summary>
        private Response FetchHistoricalHintData(dynamic o)
        {
            var request = this.Bind<HintRequest>();
            var dictionary = HistoricalHintDataCache.GetAll(request.WebsiteAuditCrawlId);

            if (dictionary == null)
            {
                GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
                var historicalHintDataCache = new HistoricalHintDataCache(ProcessDatabaseSession);
                historicalHintDataCache.LoadCache(request.WebsiteAuditCrawlId);

                dictionary = HistoricalHintDataCache.GetAll(request.WebsiteAuditCrawlId);
            }

            return Response.AsJson(dictionary);
        }

        /// <summary>
        /// Sparkline data for one hint, read from the cache with no load attempted here. The cache
        /// is filled by Migrate and FetchHistoricalHintData.
        /// </summary>
        private Response GetHistoricalHintData(dynamic o)
        {
            var request = this.Bind<HintRequest>();

            var sparkLineData = HistoricalHintDataCache.Get(request.WebsiteAuditCrawlId, request.Name);

            for (var i = 0; i < sparkLineData.Categories.Count; i++)
            {
                // Each category string is parsed as a date and rewritten in place as the full
                // month name, a two-digit day, a four-digit year and 12-hour time with AM or PM.
                // Parse and ToString both use the current culture.
                sparkLineData.Categories[i] = DateTime.Parse(sparkLineData.Categories[i]).ToString("MMMM dd, yyyy h:mm tt");
            }

            return Response.AsJson(sparkLineData);
        }

        /// <summary>
        /// Returns the crawl record's stored hint statistics as JSON.
        /// </summary>
        private Response GetHintStatistics(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();
            var auditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            return Response.AsJson(auditCrawl.HintStatistics);
        }

        /// <summary>
        /// Returns the duplicate content statistics counted by the process database.
        /// </summary>
        private Response FetchDuplicateContentStatistics(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new FetchDuplicateStatisticsQuery()));
        }

        private Response FetchStatusStatistics(dynamic o)
        {
            var request = this.Bind<PredicateRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var predicateBuilder = new PredicateBuilder();
            // The status query receives the crawl id and null as its second argument.
            var statusStatics = ProcessDatabaseSession.Query(new FetchStatusStaticsQuery(request.WebsiteAuditCrawlId, null));

            return Response.AsJson(statusStatics);
        }

        /// <summary>
        /// Returns the word count statistics counted by the process database.
        /// </summary>
        private Response FetchWordCountStatistics(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var statistics = ProcessDatabaseSession.Query(new WordCountStatisticCountsQuery());

            return Response.AsJson(statistics);
        }

        /// <summary>
        /// Renders a section's hints as an HTML table. The returned string is turned into an HTML
        /// response by Nancy's implicit conversion from string.
        /// </summary>
        private Response GetSectionHintsTable(dynamic o)
        {
            var request = this.Bind<SectionHintsRequest>();
            var auditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            var hintsClient = new HintsClient(auditCrawl);

            // Rows are ordered by URL count, then by change in count, both highest first, then by
            // title.
            var hints = hintsClient
                        .FetchSectionHints(request.SectionName, request.SubSectionName)
                        .OrderByDescending(h => h.Urls)
                        .ThenByDescending(h => h.UrlsChange)
                        .ThenBy(h => h.Title);

            var html = new StringBuilder();

            // The Change and Trend header cells appear only when previous statistics exist. The
            // same flag goes to AddHint, so row cells line up with the header.
            var hasPreviousHintStatistics = auditCrawl.PreviousHintStatistics != null;
            html.Append("<table class=\"ui celled table very compact\">");
            html.Append("    <thead>");
            html.Append("    <tr>");
            html.Append("        <th style=\"width: 90px;\"></th>");
            html.Append("        <th style=\"width: 70px;\">URLs</th>");
            if (hasPreviousHintStatistics)
            {
                html.Append("        <th style=\"width: 80px;\">Change</th>");
                html.Append("        <th style=\"width: 100px;\">Trend</th>");

            }
            html.Append("        <th>Name</th>");
            html.Append("    </tr>");
            html.Append("    </thead>");
            html.Append("    <tbody>");

            foreach (var hint in hints)
            {
                AddHint(html, hint, hasPreviousHintStatistics, hint.Id, hint.Urls, hint.PreviousUrls);
            }

            html.Append("    </tbody>");
            html.Append("</table>");

            return html.ToString();
        }

        /// <summary>
        /// HTML form of GetNestedSectionHints. Subsections are bucketed and counted the same way,
        /// but sorted by name, and each becomes its own table inside one hints div.
        /// </summary>
        private Response GetNestedSectionHintsTable(dynamic o)
        {
            var request = this.Bind<SectionHintsRequest>();
            var auditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var hintsClient = new HintsClient(auditCrawl);

            var hints = hintsClient.FetchAllHints().Where(h => h.Type == HintType.Hint && h.Section == request.SectionName);

            if (auditCrawl.Settings.CrawlerType == CrawlerType.HttpClient)
            {
                hints = hints.Where(h => !h.ChromeOnly);
            }

            var hintStatistics = auditCrawl.HintStatistics;

            var hintsCategories = new Dictionary<string, List<Hint>>();
            var hintStatisticsType = hintStatistics.GetType();


            foreach (var hint in hints)
            {
                List<Hint> list = null;
                if (!hintsCategories.ContainsKey(hint.SubSection))
                {
                    hintsCategories.Add(hint.SubSection, new List<Hint>());
                }

                list = hintsCategories[hint.SubSection];

                var name = hint.Id;
                var pi = hintStatisticsType.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                if (pi == null)
                {
                    continue;
                }

                list.Add(hint);
            }

            var result = new SectionHintsResponse();

            foreach(var hintCategory in hintsCategories)
            {
                if (hintCategory.Value.Count == 0)
                {
                    continue;
                }

                // Passes counts hints at 0 URLs and Triggered those above 0; inside each table the
                // hints run by URL count and then title.
                var passingHintsCount = hintCategory.Value.Count(h => h.Urls == 0);
                var notPassingHintsCount = hintCategory.Value.Count(h => h.Urls > 0);

                var section = new SectionHint
                              {
                                  Name = hintCategory.Key,
                                  Url = hintCategory.Value[0].SectionUrl,
                                  Hints = hintCategory.Value.OrderByDescending(h => h.Urls).ThenBy(h => h.Title).ToList(),
                                  Triggered = notPassingHintsCount,
                                  Passes = passingHintsCount
                              };

                section.ShowIndexable = section.Hints.Any(h => h.ShowIndexable);

                result.SectionHints.Add(section);
                result.Triggered += section.Triggered;
                result.Passes += section.Passes;
            }

            result.SectionHints = result.SectionHints.OrderBy(s => s.Name).ToList();

            var auditCrawlHasHintStatistics = auditCrawl.PreviousHintStatistics != null;

            var html = new StringBuilder();
            html.Append("<div class=\"hints\">");

            foreach (var section in result.SectionHints)
            {
                html.Append("<table class=\"ui celled table very compact\">");
                // Each subsection table opens with a header row holding the subsection name.
                html.Append("<thead><tr><th colspan=\"5\">" + section.Name + "</th></tr>");
                html.Append("<tr><th style=\"width: 90px;\"></th><th style=\"width: 70px;\">URLs</th>");
                if (auditCrawlHasHintStatistics)
                {
                    html.Append("<th style=\"width: 80px;\">Change</th>");
                    html.Append("<th style=\"width: 100px;\">Trend</th>");
                }

                html.Append("<th>Name</th></tr></thead><tbody>");
               


                foreach (var hint in section.Hints)
                {
                    AddHint(html, hint, auditCrawlHasHintStatistics, hint.Id, hint.Urls, hint.PreviousUrls);
                }

                html.Append("</tbody></table>");
            }

            html.Append("</div>");


            return html.ToString();
        }

        /// <summary>
        /// Appends one table row for a hint. The status cell shows Pass for a count of 0, and Issue
        /// or Advisory for a positive count with that warning type. For any other warning type the
        /// status cell stays empty. The trend cell is always left empty, and the title fills the
        /// last cell.
        /// </summary>
        private void AddHint(StringBuilder html, Hint hint, bool hasPreviousHintStatistics, string hintId, int currentUrls, int previousUrls)
        {
            html.Append("<tr><td style=\"width: 90px;\">");

            if (currentUrls == 0)
            {
                html.Append("<span class=\"ui horizontal label green hint-label\">Pass</span>");
            }
            else if (currentUrls > 0 && hint.WarningType == HintWarningType.Issue)
            {
                html.Append("<span class=\"ui horizontal label red hint-label\">Issue</span>");
            }
            else if (currentUrls > 0 && hint.WarningType == HintWarningType.Advisory)
            {
                html.Append("<span class=\"ui horizontal label blue hint-label\">Advisory</span>");
            }

            html.Append("</td>");
            html.Append($"<td style=\"width: 70px;\">{currentUrls}</td>");

            if (hasPreviousHintStatistics)
            {
                html.Append("<td style=\"width: 80px;\">");

                // The change cell compares the current count with the previous one. Equal counts
                // show No Change. A rise shows ▲ with the difference under class negative, and a
                // drop shows ▼ with the signed difference under class positive. So 7 now and 3
                // before shows ▲ 4, and 3 now and 7 before shows ▼ -4.
                if (currentUrls == previousUrls)
                {
                    html.Append($"<span style=\"font-weight:400;\">No Change</span>");
                }
                else if (currentUrls - previousUrls > 0)
                {
                    html.Append($"<span class=\"negative\">▲ {(currentUrls - previousUrls)}</span>");
                }
                else if (currentUrls - previousUrls < 0)
                {
                    html.Append($"<span class=\"positive\">▼ {(currentUrls - previousUrls)}</span>");
                }

                html.Append("</td>");

                html.Append("<td style=\"width: 100px;\"></td>");
            }

            html.Append($"<td>" + hint.Title + "</td>");
            html.Append("</tr>");
        }

        /// <summary>
        /// Table of indexable URL counts. Rows sort by IndexableUrls, then IndexableUrlsChange,
        /// both descending, then title, and each row compares IndexableUrls with
        /// PreviousIndexableUrls.
        /// </summary>
        private Response GetSectionHintsOrderedByIndexableTable(dynamic o)
        {
            var request = this.Bind<SectionHintsRequest>();
            var auditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            var hintsClient = new HintsClient(auditCrawl);

            var hints = hintsClient
                        .FetchSectionHints(request.SectionName, request.SubSectionName)
                        .OrderByDescending(h => h.IndexableUrls)
                        .ThenByDescending(h => h.IndexableUrlsChange)
                        .ThenBy(h => h.Title);

            var html = new StringBuilder();

            var hasPreviousHintStatistics = auditCrawl.PreviousHintStatistics != null;
            html.Append("<table class=\"ui celled table very compact\">");
            html.Append("    <thead>");
            html.Append("    <tr>");
            html.Append("        <th style=\"width: 90px;\"></th>");
            html.Append("        <th style=\"width: 70px;\">URLs</th>");
            if (hasPreviousHintStatistics)
            {
                html.Append("        <th style=\"width: 80px;\">Change</th>");
                html.Append("        <th style=\"width: 100px;\">Trend</th>");

            }
            html.Append("        <th>Name</th>");
            html.Append("    </tr>");
            html.Append("    </thead>");
            html.Append("    <tbody>");

            foreach (var hint in hints)
            {
                AddHint(html, hint, hasPreviousHintStatistics, hint.Id + "Indexable", hint.IndexableUrls, hint.PreviousIndexableUrls);
            }

            html.Append("    </tbody>");
            html.Append("</table>");

            return html.ToString();
        }

        /// <summary>
        /// Table of not-indexable URL counts. It sorts and compares on NotIndexableUrls,
        /// NotIndexableUrlsChange and PreviousNotIndexableUrls.
        /// </summary>
        private Response GetSectionHintsOrderedByNotIndexableTable(dynamic o)
        {
            var request = this.Bind<SectionHintsRequest>();
            var auditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            var hintsClient = new HintsClient(auditCrawl);

            var hints = hintsClient
                        .FetchSectionHints(request.SectionName, request.SubSectionName)
                        .OrderByDescending(h => h.NotIndexableUrls)
                        .ThenByDescending(h => h.NotIndexableUrlsChange)
                        .ThenBy(h => h.Title);

            var html = new StringBuilder();

            var hasPreviousHintStatistics = auditCrawl.PreviousHintStatistics != null;
            html.Append("<table class=\"ui celled table very compact\">");
            html.Append("    <thead>");
            html.Append("    <tr>");
            html.Append("        <th style=\"width: 90px;\"></th>");
            html.Append("        <th style=\"width: 70px;\">URLs</th>");
            if (hasPreviousHintStatistics)
            {
                html.Append("        <th style=\"width: 80px;\">Change</th>");
                html.Append("        <th style=\"width: 100px;\">Trend</th>");

            }
            html.Append("        <th>Name</th>");
            html.Append("    </tr>");
            html.Append("    </thead>");
            html.Append("    <tbody>");

            foreach (var hint in hints)
            {
                AddHint(html, hint, hasPreviousHintStatistics, hint.Id + "NotIndexable", hint.NotIndexableUrls, hint.PreviousNotIndexableUrls);
            }

            html.Append("    </tbody>");
            html.Append("</table>");

            return html.ToString();
        }

        /// <summary>
        /// The URL is looked up by the request's Id, and PerformanceUrlDetailsBuilder builds the
        /// answer, which is returned exactly as the builder gives it.
        /// </summary>
        private Response GetUrlPerformanceData(dynamic o)
        {
            var request = this.Bind<SectionHintsRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var urlResource = ProcessDatabaseSession.Query(new GetUrlResourceQuery(request.Id));

            var builder = new PerformanceUrlDetailsBuilder(ProcessDatabaseSession, urlResource);
            return builder.Build();
        }

        /// <summary>
        /// Returns the robots.txt data stored for this crawl in its process database, as JSON.
        /// </summary>
        private Response GetRobotsTxt(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var robotsTxt = ProcessDatabaseSession.Query(new FetchRobotsTxtQuery(request.WebsiteAuditCrawlId));

            return Response.AsJson(robotsTxt);
        }
    }
}
