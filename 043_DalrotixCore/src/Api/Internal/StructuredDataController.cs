/*
 * Exposes two POST endpoints that run structured-data analysis and return the outcome as JSON.
 * CheckUrl fetches and renders the page through UrlSpotChecker, then parses the rendered HTML,
 * while CheckHtml parses HTML sent in the request body. Both give the parsed document and a URI to
 * StructuredDataAnalyzer with breadcrumb collection on, then attach the HTML and a table built
 * from the results. Any exception is caught and returned as IsError with its message.
 */
using Dalrotix.Api.Abstractions;
using Dalrotix.Analysers.StructuredData;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Uris;
using Dalrotix.Core.StructuredData.Requests;
using Dalrotix.Core.UrlChecker;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.HtmlParser;
using Dalrotix.HtmlParser.Abstractions;
using Microsoft.AspNetCore.Mvc;
using System;

namespace Dalrotix.Core.Api.Internal
{
    public class StructuredDataController : BaseController
    {
        [HttpPost]
        public IActionResult CheckUrl([FromBody] StructuredDataRequest request)
        {
            var response = new StructuredDataResponse();

            try
            {
                var inputUrl = UriHelper.TryCreate(request.Url);
                var settings = this.Settings;

                var urlSpotChecker = new UrlSpotChecker(this.Logger, this.LicenseClient, settings, this.License);

                // These timeouts are fixed for this endpoint and are passed alongside the
                // controller Settings rather than read from them.
                var crawlSettings = new WebsiteAuditCrawlSettings
                {
                    HttpResponseTimeout = 20,
                    JavaScriptRenderingTimeout = 10,
                };

                var results = urlSpotChecker.FetchSchemaHtml(inputUrl, crawlSettings);

                // A null resource means the fetch produced no response, so checking status or HTML
                // would be meaningless.
                if (results.UrlResource == null)
                {
                    response.IsError = true;
                    response.ErrorMessage = "URL connection failed.";
                    return Json(response);
                }

                // The status is read dynamically and compared as the string "200", so redirects
                // and every other status end here with an error.
                if (((dynamic)results.UrlResource).HttpStatus != "200")
                {
                    response.IsError = true;
                    response.ErrorMessage = $"URL returned a HTTP status of {((dynamic)results.UrlResource).HttpStatus}.";
                    return Json(response);
                }

                if (results.RenderedHtml.IsNullOrEmpty())
                {
                    response.IsError = true;
                    response.ErrorMessage = "URL didn't return any HTML.";
                    return Json(response);
                }

                var structuredDataAnalyzer = new StructuredDataAnalyzer(this.Logger,
                    new StructuredDataAnalyzerOptions { CollectBreadcrumbs = true });

                var document =
                    QueryableHtmlDocumentFactory.ToQueryableHtmlDocument(results.RenderedHtml.AsMemory(),
                        this.Logger);

                // Results gains Html and HtmlTable only after Analyse has filled it, so the table
                // is built from completed analysis.
                response.Results = structuredDataAnalyzer.Analyse(document, inputUrl);
                response.Results.Html = results.RenderedHtml;

                response.Results.HtmlTable = StructuredDataTabBuilder.Build(response.Results);
            }
            catch (Exception ex)
            {
                // Failures such as an unusable URL or parser errors still return a normal JSON
                // body, not an HTTP error.
                response.IsError = true;
                response.ErrorMessage = ex.Message;
            }

            return Json(response); ;
        }

        [HttpPost]
        public IActionResult CheckHtml([FromBody] StructuredDataRequest request)
        {
            var response = new StructuredDataResponse();

            try
            {
                var inputUrl = string.IsNullOrEmpty(request.Url) ? new Uri("https://example.com") : UriHelper.TryCreate(request.Url);

                var structuredDataAnalyzer = new StructuredDataAnalyzer(this.Logger,
                    new StructuredDataAnalyzerOptions { CollectBreadcrumbs = true });

                // Unlike CheckUrl, no logger is passed to the parser here.
                var document =
                    QueryableHtmlDocumentFactory.ToQueryableHtmlDocument(request.Html.AsMemory());

                response.Results = structuredDataAnalyzer.Analyse(document, inputUrl);
                response.Results.Html = request.Html;

                response.Results.HtmlTable = StructuredDataTabBuilder.Build(response.Results);
            }
            catch (Exception ex)
            {
                response.IsError = true;
                response.ErrorMessage = ex.Message;
            }

            return Json(response); ;
        }

    }
}
