/*
 * Handles a pre-audit form post carrying a URL, a crawl-outside-folder flag and optional HTTP
 * credentials. It builds request settings, loads the subscription license, runs a PreAuditChecker
 * against the URL, and then looks up any existing website audit stored under the normalized URL.
 * The reply is always JSON with status 200, and failures are reported inside PreAuditResults.
 */
using System;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Core.Decoding;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.UrlFilter;
using Dalrotix.Core.Http;
using Dalrotix.Core.Licensing;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.Views.ViewModels;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Models.Responses;
using Dalrotix.Core.WebsiteAuditor.PreAudit;
using Dalrotix.Core.WebsiteAuditor.Queries;

namespace Dalrotix.Core.WebsiteAuditor.Modules
{
    internal partial class WebsiteAuditorModule : BaseModule
    {
        #region Pre Audit

        private Response CheckUrlStatus(dynamic o)
        {
            var responseObject = new CheckUrlResponse();
            // This is created before the try block so the catch block always has an object to
            // write Status and Message into.
            responseObject.PreAuditResults = new PreAuditResults();

            try
            {
                var request = (string)Request.Form["url"].ToString();
                var includeSubfolder = (bool)Request.Form["crawlOutsideFolder"];

                var baseUrl = UriUtilities.Create(request);

                var requesterConfig = WebRequesterConfig.Create(_application.Settings);
                requesterConfig.HttpUsername = (string)Request.Form["httpUsername"].ToString();
                requesterConfig.HttpPassword = (string)Request.Form["httpPassword"].ToString();
                // Authentication is turned on only when both the username and the password are
                // non-empty.
                requesterConfig.IsHttpAuthenticationEnabled = requesterConfig.HttpUsername.IsNotNullOrEmpty() && requesterConfig.HttpPassword.IsNotNullOrEmpty();

                var licenseClient = IoC.Resolve<ILicenseClient>();
                // The license is stored on the module's License property, which is then passed to
                // the checker.
                License = licenseClient.GetSubscriptionLicense();

                var analysis = new PreAuditChecker(_application, Logger, License, baseUrl, includeSubfolder, requesterConfig, MainDatabaseSession);
                responseObject.PreAuditResults = analysis.Analyze(null);

                // This is set to true whatever Analyze reported.
                responseObject.PreAuditResults.RequiresCookies = true;

                var url = baseUrl.ToFullUrl();
                if (baseUrl.PathAndQuery == "/")
                    url = url.Substring(0, url.Length - 1);

                Logger.Debug("CheckUrlStatus URL = " + url);

                responseObject.WebsiteAudit = MainDatabaseSession.Query(new GetWebsiteAuditByUrlQuery((url).Trim()));

                if (responseObject.WebsiteAudit != null)
                {
                    Logger.Debug($"CheckUrlStatus WebsiteAudit Id {responseObject.WebsiteAudit.Id}");
                }
                else
                {
                    Logger.Debug($"CheckUrlStatus WebsiteAudit is NULL");
                }
            
            }
            catch (Exception ex)
            {
                // Any exception in the steps above ends up here. Results already set by Analyze
                // keep their other fields.
                responseObject.PreAuditResults.Status = "Error";
                responseObject.PreAuditResults.Message = ex.Message;
            }

            // Errors also return 200, so callers must check PreAuditResults.Status.
            return Response.AsJson(responseObject, HttpStatusCode.OK);
        }

        #endregion

    }
}
