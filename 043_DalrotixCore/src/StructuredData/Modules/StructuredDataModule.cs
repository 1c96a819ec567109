/*
 * Serves two POST routes under the StructuredData base path that run the structured data analyzer
 * and return a StructuredDataResponse as JSON. CheckUrl fetches and renders a page through
 * UrlSpotChecker before analysis, while CheckHtml analyzes HTML posted in the request. Both parse
 * the markup with CqCreator, call Analyze, and attach the source HTML and a table built from the
 * results. Failures inside the try blocks do not leave the handlers as exceptions: they are caught
 * and reported through IsError and ErrorMessage in the JSON body.
 */
using CsQuery;
using Nancy;
using Nancy.ModelBinding;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Html;
using Dalrotix.Core.Licensing;
using Dalrotix.Core.StructuredData.Requests;
using Dalrotix.Core.StructuredData.Responses;
using Dalrotix.Core.UrlChecker;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor;
using System;
using System.Threading;

namespace Dalrotix.Core.StructuredData.Modules
{
    internal class StructuredDataModule : NancyModule
    {
        private readonly Application _application;
        private readonly ILicenseClient _licenseClient;

        /// <summary>
        /// The base path prefixes each route, so the handlers answer at /StructuredData/CheckHtml
        /// and /StructuredData/CheckUrl.
        /// </summary>
        public StructuredDataModule(Application application, ILicenseClient licenseClient) : base("StructuredData")
        {
            _application = application;
            _licenseClient = licenseClient;

            Post["/CheckHtml"] = CheckHtml;
            Post["/CheckUrl"] = CheckUrl;
        }

        private Response CheckUrl(dynamic o)
        {
            // Binding happens outside the try block, so a binding failure is not turned into an
            // error response.
            var structuredDataRequest = this.Bind<StructuredDataRequest>();

            var structuredDataResponse = new StructuredDataResponse();

            try
            {
                // Only these two timeouts are changed from the settings' defaults: 20 for the HTTP
                // response and 10 for JavaScript rendering.
                var settings = new WebsiteAuditCrawlSettings();
                settings.HttpResponseTimeout = 20;
                settings.JavaScriptRenderingTimeout = 10;
                var spotChecker = new UrlSpotChecker(_application);
                var spotCheckResults = spotChecker.FetchSchemaHtml(UriUtilities.Create(structuredDataRequest.Url), settings);

                if (spotCheckResults.UrlResource == null)
                {
                    structuredDataResponse.IsError = true;
                    structuredDataResponse.ErrorMessage = "URL connection failed.";
                    return Response.AsJson(structuredDataResponse);
                }

                // The status is compared as text, so any value other than exactly "200", such as
                // "301" or "404", is reported as an error instead of being analyzed.
                if (spotCheckResults.UrlResource.HttpStatus != "200")
                {
                    structuredDataResponse.IsError = true;
                    structuredDataResponse.ErrorMessage = $"URL returned a HTTP status of {spotCheckResults.UrlResource.HttpStatus}.";
                    return Response.AsJson(structuredDataResponse);
                }

                if (spotCheckResults.RenderedHtml.IsNullOrEmpty())
                {
                    structuredDataResponse.IsError = true;
                    structuredDataResponse.ErrorMessage = "URL didn't return any HTML.";
                    return Response.AsJson(structuredDataResponse);
                }

                // CancellationToken.None lets the analysis run to completion with no way to cancel
                // it from this handler.
                var structuredDataAnalyzer = new StructuredDataAnalyzer(CancellationToken.None);
                var cq = CqCreator.Create(spotCheckResults.RenderedHtml);

                structuredDataResponse.Results = structuredDataAnalyzer.Analyze(cq, null, null, null, true);
                structuredDataResponse.Results.Html = spotCheckResults.RenderedHtml;
                structuredDataResponse.Results.HtmlTable = StructuredDataTabBuilder.Build(structuredDataResponse.Results);
            }
            catch (Exception ex)
            {
                structuredDataResponse.IsError = true;
                structuredDataResponse.ErrorMessage = ex.Message;
            }

            // Reached after a successful analysis or a caught exception; the early returns above
            // cover the three fetch failures.
            return Response.AsJson(structuredDataResponse);
        }

        private Response CheckHtml(dynamic o)
        {
            var structuredDataRequest = this.Bind<StructuredDataRequest>();

            var structuredDataResponse = new StructuredDataResponse();

            try
            {
                var structuredDataAnalyzer = new StructuredDataAnalyzer(CancellationToken.None);
                // There is no fetch or status check here: the posted HTML goes straight to
                // parsing, and an exception from parsing or analysis is reported the same way as
                // in CheckUrl.
                var cq = CqCreator.Create(structuredDataRequest.Html);

                structuredDataResponse.Results = structuredDataAnalyzer.Analyze(cq, null, null, null, true);
                structuredDataResponse.Results.Html = structuredDataRequest.Html;
                structuredDataResponse.Results.HtmlTable = StructuredDataTabBuilder.Build(structuredDataResponse.Results);
            }
            catch (Exception ex)
            {
                structuredDataResponse.IsError = true;
                structuredDataResponse.ErrorMessage = ex.Message;
            }

            return Response.AsJson(structuredDataResponse);
        }
    }
}
