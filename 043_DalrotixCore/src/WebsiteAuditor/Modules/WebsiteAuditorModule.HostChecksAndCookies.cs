/*
 * Backs Nancy request handlers for website audits: a pre-audit host resolution check, robots.txt
 * retrieval, crawl comparison, crawl status updates, content extraction tests and per-URL cookie
 * management. Browser cookies sent as ElectronCookie lists go through
 * BuildCookieCollectionFromElectronCookies, and the resulting CookieCollection is stored in the
 * static CookieJar, keyed by URI. The host check with form authentication and
 * SaveFormsAuthenticationCookies write to that jar, while HasWebsiteAuditCookies and
 * DeleteWebsiteAuditCookies read or clear it for the same URL. Most handlers catch every exception
 * and answer with a fallback value instead of results.
 */
namespace Dalrotix.Core.WebsiteAuditor.Modules
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using Common.Extensions;
    using ContentExtraction;
    using CsQuery;
    using Data;
    using Data.Persistence;
    using Electron;
    using Exceptions;
    using Html;
    using Licensing;
    using Http;
    using Licensing.Models;
    using Machine;
    using Newtonsoft.Json;
    using global::Nancy;
    using global::Nancy.IO;
    using global::Nancy.ModelBinding;
    using global::Nancy.Responses;
    using Pagination;
    using PreAudit;
    using PreAudit.Models;
    using Rebex.Net;
    using Dalrotix.Common.Configuration;
    using Dalrotix.WebsiteAuditor.Contracts.Configuration;
    using Dalrotix.Core.Crawler;
    using Dalrotix.Core.DTO;
    using Dalrotix.Core.Execution.Machine;
    using Dalrotix.Core.Machine;
    using Dalrotix.Core.Nancy;
    using Dalrotix.Core.Report.Models;
    using Dalrotix.Core.Utilities;
    using Dalrotix.Core.WebsiteAuditor.Commands;
    using Dalrotix.Core.WebsiteAuditor.Crawl;
    using Dalrotix.Core.WebsiteAuditor.Models.Requests;
    using Dalrotix.Core.WebsiteAuditor.Models.Responses;
    using Dalrotix.Core.WebsiteAuditor.Perform;
    using Dalrotix.Core.WebsiteAuditor.Queries;

    internal partial class WebsiteAuditorModule : BaseModule
    {
        /// <summary>
        /// Any exception, including one from binding or license retrieval, discards the partial
        /// work and returns JSON false, so the caller receives either a result object or a bare
        /// boolean.
        /// </summary>
        private Response CheckHostResolution(dynamic o)
        {
            try
            {
                CheckHostResolutionRequest request = this.Bind<CheckHostResolutionRequest>();
                
                WebRequesterConfig config = WebRequesterConfig.Create(this._application.Settings);
                config.UserAgentString = request.DefaultUserAgent;
                config.AcceptLanguage = request.DefaultAcceptLanguage;
                // Cookies start enabled only for form authentication, but any supplied cookie
                // turns them on below regardless of that flag.
                config.EnableCookies = request.RequiresFormAuthentication;

                // Stays null when the request carries no cookies, and that null is what goes to
                // the checker and, under form authentication, to the jar.
                CookieCollection cookies = null;
                if (request.Cookies.HasItems())
                {
                    config.EnableCookies = true;
                    cookies = this.BuildCookieCollectionFromElectronCookies(request.Cookies);
                }

                // Set licence (always via client)
                ILicenseClient licenseClient = IoC.Resolve<ILicenseClient>();
                // The license is stored on the module as well as passed into the checker, so later
                // code on this instance sees the latest subscription.
                this.License = licenseClient.GetSubscriptionLicense();
                HostResolutionChecker resolutionChecker = new HostResolutionChecker(this._application, this.Logger, this.License, config);
                var results = resolutionChecker.CheckResolutionStatus(request.Url, cookies, request.RequiresFormAuthentication);

                // Form authentication...
                if (request.RequiresFormAuthentication)
                {
                    // Marks the result so the client knows this host needs cookies for further
                    // requests.
                    results.RequiresCookies = true;

                    // Add cookies for use with future web requests
                    var uri = UriUtilities.Create(request.Url);
                    // The URI's stored cookies are deleted before the new set is added, so the new
                    // cookies are not placed on top of an earlier set for that URI.
                    CookieJar.DeleteCookies(uri);
                    CookieJar.AddCoookies(uri, cookies);
                }

                return Response.AsJson(results);
            }
            catch
            {
            }

            return Response.AsJson(false);
        }

        /// <summary>
        /// Each cookie is converted in its own try block, so a cookie that throws is dropped and
        /// the rest are still added; an empty list gives an empty collection.
        /// </summary>
        private CookieCollection BuildCookieCollectionFromElectronCookies(List<ElectronCookie> cookies)
        {
            var value = new CookieCollection();
            foreach (var cookie in cookies)
            {
                try
                {
                    var newCookie = new Cookie();
                    if (cookie.expirationDate.HasValue)
                    {
                        // The expiration comes as an epoch value and is turned into a DateTime;
                        // without it the Cookie keeps its default expiry.
                        newCookie.Expires = cookie.expirationDate.Value.ToDateTimeFromEpoch();
                    }
                    // The flags arrive as strings: "true", "True" and "TRUE" all give true, any
                    // other text gives false, and a null flag throws so the catch drops the
                    // cookie.
                    newCookie.HttpOnly = cookie.httpOnly.ToUpper() == "TRUE";
                    newCookie.Name = cookie.name;
                    newCookie.Path = cookie.path;
                    newCookie.Secure = cookie.secure.ToUpper() == "TRUE";
                    newCookie.Value = cookie.value;
                    newCookie.Domain = cookie.domain;

                    value.Add(newCookie);
                }
                catch
                {
                }
            }
            return value;
        }

        /// <summary>
        /// The HTTP credentials come straight from the form fields, not from the bound audit model.
        /// On failure Contents stays unset and Status is "Error", so the response is always a JSON
        /// object.
        /// </summary>
        private Response RobotTxtContents(dynamic o)
        {
            var response = new RobotsTxtContentsResponse();

            try
            {
                var auditData = this.Bind<WebsiteAudit>();

                // Use the URL to get the robots file
                var startUri = UriUtilities.Create(auditData.Url);
                var robotsUri = UriUtilities.Create("robots.txt", startUri);

                // Get the settings object
                var settings = WebRequesterConfig.Create();
                settings.HttpUsername = Request.Form["httpUsername"];
                settings.HttpPassword = Request.Form["httpPassword"];

                var result = HttpRequester.GetString(robotsUri, settings);
                response.Contents = result.Content;
                // Holds the status code's enum name, not its numeric value.
                response.Status = result.StatusCode.ToString();
            }
            catch
            {
                response.Status = "Error";
            }

            return Response.AsJson(response);
        }

        private Response CompareCrawls(dynamic o)
        {
            // The user event is recorded before binding, so it is logged even when the comparison
            // later fails.
            this.Application.AddUserEvent("Compare Audits");
            
            CrawlCompareRequest request = this.Bind<CrawlCompareRequest>();
            
            CrawlCompareReport report = new CrawlCompareReport(this.MainDatabaseSession, this.Logger);

            return Response.AsJson(report.Compare(request.WebsiteAuditCrawlIdOne, request.WebsiteAuditCrawlIdTwo, true));
        }

        /// <summary>
        /// The stop reason is removed only for the two resume statuses, and that removal runs
        /// before the updated crawl is saved.
        /// </summary>
        private void UpdateWebsiteAuditStatus(WebsiteAuditorStatus auditStatus, long websiteAuditCrawlId)
        {
            WebsiteAuditCrawl websiteAuditCrawl = this.MainDatabaseSession.Query(new GetWebsiteAuditCrawlByIdQuery(websiteAuditCrawlId));
            websiteAuditCrawl.Status = auditStatus;

            if (auditStatus == WebsiteAuditorStatus.ResumeRequested ||
                auditStatus == WebsiteAuditorStatus.Resuming)
            {
                this.MainDatabaseSession.Execute(new RemoveReasonForStopCommand(websiteAuditCrawl));
            }

            this.MainDatabaseSession.Execute(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl));
        }

        private Response HasWebsiteAuditCookies(dynamic o)
        {
            try
            {
                // Answers true only for a non-null collection holding at least one cookie.
                var cookies = CookieJar.GetCookies(UriUtilities.Create((string)this.Request.Query["url"]));
                return Response.AsJson(cookies != null && cookies.Count > 0);
            }
            catch
            {
            }

            // On failure the handler returns a null Response rather than JSON false.
            return null;
        }

        private Response DeleteWebsiteAuditCookies(dynamic o)
        {
            try
            {
                var uri = UriUtilities.Create((string)this.Request.Query["url"]);
                CookieJar.DeleteCookies(uri);
                return Response.AsJson(true);
            }
            catch
            {
            }

            // A bad or missing url query value ends up here with a null Response, as in
            // HasWebsiteAuditCookies.
            return null;
        }

        private Response TestContentExtraction(dynamic d)
        {
            try
            {
                var data = this.Bind<ContentExtractionTestRequest>();

                // Validations
                if (data.Html.IsNullOrEmpty())
                {
                    // Empty input returns an empty HTML response, not the JSON false used for the
                    // other failure cases.
                    return Response.AsHtml(string.Empty);
                }

                // Sanitize
                CQ doc = CqCreator.Create(DocumentClearer.StripSuperfluousHtml(data.Html));

                // Bind the data
                var newItem = new ContentExtractionItem();
                // The request fields are copied into one extraction item, so the test runs a
                // single rule against the stripped document.
                newItem.Data = data.Data;
                newItem.Mode = data.Mode;
                newItem.Path = data.Path;
                newItem.AttributeName = data.AttributeName;
                newItem.RegexPattern = data.Regex;
                newItem.RegexIgnoreCase = data.RegexIgnoreCase;
                newItem.RegexGroup = data.RegexGroup;
                newItem.Operation = data.Operation;
                newItem.Format = data.Format;

                // Do the extraction
                var extractor = new ContentExtractor(new List<ContentExtractionItem>() {newItem}, true);
                // CrawledPage needs a URI, so a fixed placeholder is used when none is given; the
                // extraction then runs against the supplied HTML.
                var uri = new Uri(data.Url.IsNullOrEmpty() ? "https://example.com" : data.Url);
                var page = new CrawledPage(uri, false);

                var extractedData = extractor.ExtractData(page, doc);
                // An empty result gives the same JSON false as an exception, so the client cannot
                // tell them apart.
                if (extractedData.Count == 0)
                {
                    return Response.AsJson(false);
                }

                return Response.AsJson(extractedData);
            }
            catch
            {
                return Response.AsJson(false);
            }
        }

        /// <summary>
        /// Replaces the stored cookies for the URL with the converted browser cookies. There is no
        /// catch here, so a bind or URI error is left to the framework.
        /// </summary>
        private Response SaveFormsAuthenticationCookies(dynamic o)
        {
            var data = this.Bind<SaveFormsAuthenticationCookiesRequest>();
            var url = UriUtilities.Create(data.Url);
            CookieJar.DeleteCookies(url);
            var cookies = this.BuildCookieCollectionFromElectronCookies(data.Cookies);
            CookieJar.AddCoookies(url, cookies);
            
            return Response.AsJson(true);
        }
    }
}
