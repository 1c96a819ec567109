/*
 * Handles GET requests on /ExportReport by uploading one hint of a website audit crawl to Google
 * Sheets as CSV and replying with the upload result as JSON. The handler reads the hint id and
 * crawl id from the query string and loads the crawl's hints. It then refreshes the crawl's
 * configured Google account and streams the hint export into the sheets exporter.
 */
using Nancy;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Google;
using Dalrotix.Core.Google.Auth;
using Dalrotix.Core.Google.GoogleSheets;
using Dalrotix.Core.Google.SheetsValidContent;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Scripting;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Devtools;
using Dalrotix.Core.WebsiteAuditor.Exports.Csv;
using Nancy.Responses;
using System.Net.Http;
using Google;
using Google.Apis.Sheets.v4;
using Dalrotix.Core.Misc;
using Dalrotix.Core.Nancy.Responses;

namespace Dalrotix.Core.Nancy.Modules.Google
{
    class GoogleSheetsModule : GoogleBaseModule
    {
        private readonly Application _application;
        public GoogleSheetsModule(Application application, MainDatabaseSession mainDatabaseSession, ILogger logger) : base(mainDatabaseSession, logger, "GoogleSheets")
        {
            _application = application;

            // Binds the route to ExportHint.
            Get["/ExportReport"] = ExportHint;
        }
        private object ExportHint(dynamic o)
        {
            string hintId = Request.Query["hintId"];
            int websiteAuditCrawlId = Request.Query["websiteAuditCrawlId"];
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlId);

            var hintsClient = new HintsClient(crawl);
            // The cache has to be loaded before the hint lookup below.
            HintsClient.LoadCache(crawl, ProcessDatabaseSession);

            var hint = hintsClient.Get(hintId);

            // The account id comes from the crawl's own Google Sheets settings.
            var googleAccount = GetAccountAndUpdateAccessToken(crawl.Settings.GoogleSheetsSettings.GoogleAccountId);
            // A null account ends the request with no content, while a completed export returns
            // its upload result.
            if (googleAccount == null)
                return null;

            // The hint's CSV is built and uploaded as a hint sheet named after the hint, as the
            // HintExportToGoogleSheets endpoint does.
            var exporter = new GoogleSheetsExporter(_application, ProcessDatabaseSession, crawl, googleAccount);
            // The export stream stays open until the exporter has finished with it, and is
            // disposed after the response is built.
            using (var sr = new HintExport(_application, crawl, ProcessDatabaseSession, hint).ExportToStream())
            {
                return Response.AsJson(exporter.ExportHint(sr, new GoogleSheetsExportSettings { SheetName = hint.Title, ExportType = GoogleSheetsExportType.Hint }));
            }
        }
    }
}
