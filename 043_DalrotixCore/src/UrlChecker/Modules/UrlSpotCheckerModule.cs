/*
 * Exposes the URL spot checks as Nancy POST routes, passing "UrlSpotChecker" to BaseModule along
 * with the database session and logger. Most check routes follow one path: bind a
 * UrlSpotCheckerRequest from the request, turn its Url into a Uri with UriUtilities.Create, call
 * the matching UrlSpotChecker method with that Uri and the request's Settings, and return the
 * result as JSON. Links, Resources and Reset bind nothing and act only on the checker held by this
 * module instance.
 */
using Nancy;
using Nancy.ModelBinding;
using Newtonsoft.Json;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.UrlChecker.Requests;
using Dalrotix.Core.Utilities;

namespace Dalrotix.Core.UrlChecker.Modules
{
    internal class UrlSpotCheckerModule : BaseModule
    {
        /// <summary>
        /// The single checker shared by every route of this module instance, so Links and Resources
        /// read from the same object the check routes used.
        /// </summary>
        private UrlSpotChecker _urlChecker;

        public UrlSpotCheckerModule(Application application, MainDatabaseSession mainDatabaseSession, ILogger logger) : base(mainDatabaseSession, logger, "UrlSpotChecker")
        {
            _urlChecker = new UrlSpotChecker(application);
            // Each route name maps to one handler below; the dynamic parameter is never read by
            // any handler.
            Post["ChromeCrawler"] = ChromeCrawler;
            Post["HtmlCrawler"] = HtmlCrawler;
            Post["ServerSecurity"] = ServerSecurity;
            Post["Links"] = Links;
            Post["Resources"] = Resources;
            Post["HttpStatus"] = HttpStatus;
            Post["Reset"] = Reset;
            Post["DesktopPageSpeed"] = DesktopPageSpeed;
            Post["MobilePageSpeed"] = MobilePageSpeed;
            Post["MobileFriendlyTest"] = MobileFriendlyTest;
            Post["FetchAndRender"] = FetchAndRender;
        }

        private Response FetchAndRender(dynamic o)
        {
            var requestModel = this.Bind<UrlSpotCheckerRequest>();
            // UriUtilities.Create returns null for an empty or unparseable Url, and that null goes
            // to the checker unchanged.
            var response = _urlChecker.FetchAndRender(UriUtilities.Create(requestModel.Url), requestModel.Settings);
            return Response.AsJson(response);
        }

        private Response ChromeCrawler(dynamic o)
        {
            var requestModel = this.Bind<UrlSpotCheckerRequest>();
            var response = _urlChecker.CheckChromeCrawler(UriUtilities.Create(requestModel.Url), requestModel.Settings);
            return Response.AsJson(response);
        }

        private Response HtmlCrawler(dynamic o)
        {
            var requestModel = this.Bind<UrlSpotCheckerRequest>();
            var response = _urlChecker.CheckHtmlCrawler(UriUtilities.Create(requestModel.Url), requestModel.Settings);
            return Response.AsJson(response);
        }

        private Response ServerSecurity(dynamic o)
        {
            var requestModel = this.Bind<UrlSpotCheckerRequest>();
            var response = _urlChecker.CheckServerSecurity(UriUtilities.Create(requestModel.Url), requestModel.Settings);
            return Response.AsJson(response);
        }

        private Response DesktopPageSpeed(dynamic o)
        {
            var requestModel = this.Bind<UrlSpotCheckerRequest>();
            var response = _urlChecker.DesktopPageSpeed(UriUtilities.Create(requestModel.Url), requestModel.Settings);
            return Response.AsJson(response);
        }

        private Response MobilePageSpeed(dynamic o)
        {
            var requestModel = this.Bind<UrlSpotCheckerRequest>();
            var response = _urlChecker.MobilePageSpeed(UriUtilities.Create(requestModel.Url), requestModel.Settings);
            return Response.AsJson(response);
        }

        private Response MobileFriendlyTest(dynamic o)
        {
            var requestModel = this.Bind<UrlSpotCheckerRequest>();
            var response = _urlChecker.MobileFriendlyTest(UriUtilities.Create(requestModel.Url), requestModel.Settings);
            return Response.AsJson(response);
        }

        private Response Links(dynamic o)
        {
            // Uses no request data; the result depends only on the state of _urlChecker.
            var response = _urlChecker.GetLinks();
            return Response.AsJson(response);
        }

        private Response Resources(dynamic o)
        {
            var response = _urlChecker.GetResources();
            return Response.AsJson(response);
        }

        private Response HttpStatus(dynamic o)
        {
            var requestModel = this.Bind<UrlSpotCheckerRequest>();

            // HttpStatus is the only route that checks Url first; for an empty Url the JSON body
            // is the bare number 404, the same shape as a real status code returned below.
            if (requestModel.Url.IsNullOrEmpty())
            {
                return Response.AsJson(404);
            }

            var response = _urlChecker.HttpStatusCheck(UriUtilities.Create(requestModel.Url), requestModel.Settings);
            // Only the status code is serialized, not the whole check result.
            return Response.AsJson(response.StatusCode);
        }

        private Response Reset(dynamic o)
        {
            _urlChecker.Reset();
            // Always answers true; nothing from Reset is returned.
            return Response.AsJson(true);
        }
    }
}
